/*
 * Decides which processes and macOS apps the exam client closes during lockdown, and how its
 * window behaves, starting from a built-in student or teacher policy picked by role. Resolve can
 * ask an optional pack object for policy JSON through reflection. FromJson then lays that JSON
 * over the role's default one field at a time, so any missing, null or unusable part keeps the
 * default. ShouldKill, LeavesWindow and ClosesMacApp answer per-name questions by matching trimmed
 * names without regard to case.
 */
using System.Text.Json;

namespace ExamSystem.Client.Services;

public sealed record LockdownPolicy
{
    /// <summary>
    /// Resolve looks for a method with this name on the pack. The method must be public and
    /// non-static, take one string and return a string.
    /// </summary>
    public const string PackMethodName = "LockdownPolicyJson";

    public bool KillAllWithWindows { get; init; }
    public IReadOnlyList<string> Allowed { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MacAllowed { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Protected { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> WindowHosts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Blocklist { get; init; } = Lockdown.Blocklist;
    public bool Topmost { get; init; } = true;
    public bool KeepTaskbar { get; init; }

    /// <summary>
    /// Every list except Blocklist starts empty and KillAllWithWindows is false. So the student
    /// policy kills only blocklisted processes, and ClosesMacApp returns true for every non-blank
    /// bundle id.
    /// </summary>
    public static LockdownPolicy Student { get; } = new();

    public static LockdownPolicy Teacher { get; } = new()
    {
        KillAllWithWindows = true,
        Allowed = Lockdown.TeacherAllowedProcesses,
        MacAllowed = Lockdown.TeacherAllowedMacApps,
        Protected = Lockdown.TeacherProtectedProcesses,
        WindowHosts = Lockdown.TeacherAllowedShellHosts,
        Topmost = false,
        KeepTaskbar = true,
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "teacher" or null get the student policy.
    /// </summary>
    public static bool IsTeacherRole(string? role) =>
        role is "Teacher" or "Admin";

    public static LockdownPolicy Default(string? role) =>
        IsTeacherRole(role) ? Teacher : Student;

    public static LockdownPolicy Resolve(object? pack, string? role)
    {
        var fallback = Default(role);
        if (pack is null)
            return fallback;

        try
        {
            var method = pack.GetType().GetMethod(
                PackMethodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                [typeof(string)]);
            if (method is null || method.ReturnType != typeof(string))
                return fallback;

            // A null role is passed as an empty string. Anything thrown here, including by the
            // invoked method, is caught and yields the fallback.
            var json = method.Invoke(pack, [role ?? ""]) as string;
            return string.IsNullOrWhiteSpace(json)
                ? fallback
                : FromJson(json, fallback) ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns null only for malformed JSON or a JSON null literal. Property names follow web
    /// defaults: camelCase, matched case-insensitively.
    /// </summary>
    public static LockdownPolicy? FromJson(string json, LockdownPolicy fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);

        Dto? dto;
        try { dto = JsonSerializer.Deserialize<Dto>(json, JsonOptions); }
        catch (JsonException) { return null; }
        if (dto is null)
            return null;

        // Each absent or null field keeps the fallback value. For example, {"topmost":false} over
        // the student default gives a student policy with Topmost false. An empty array is not
        // null, so it replaces the fallback list with an empty one.
        return new LockdownPolicy
        {
            KillAllWithWindows = dto.KillAllWithWindows ?? fallback.KillAllWithWindows,
            Allowed = Clean(dto.Allowed) ?? fallback.Allowed,
            MacAllowed = Clean(dto.MacAllowed) ?? fallback.MacAllowed,
            Protected = Clean(dto.Protected) ?? fallback.Protected,
            WindowHosts = Clean(dto.WindowHosts) ?? fallback.WindowHosts,
            Blocklist = Clean(dto.Blocklist) ?? fallback.Blocklist,
            Topmost = dto.Topmost ?? fallback.Topmost,
            KeepTaskbar = dto.KeepTaskbar ?? fallback.KeepTaskbar,
        };
    }

    /// <summary>
    /// Allowed and Protected are checked before Blocklist, so a name that is in an exemption list
    /// and also in Blocklist is spared. The client's own pid is never killed.
    /// </summary>
    public bool ShouldKill(string processName, bool hasVisibleWindow, int pid, int ownPid)
    {
        if (pid == ownPid || string.IsNullOrWhiteSpace(processName))
            return false;

        var normalized = processName.Trim();
        if (Has(Allowed, normalized))
            return false;
        if (Has(Protected, normalized))
            return false;
        if (Has(Blocklist, normalized))
            return true;
        // A name in no list is killed only when the policy kills all windowed processes and this
        // process has a visible window.
        return KillAllWithWindows & hasVisibleWindow;
    }

    public bool LeavesWindow(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;

        var normalized = processName.Trim();
        return Has(Allowed, normalized) || Has(WindowHosts, normalized);
    }

    public bool ClosesMacApp(string bundleId) =>
        !string.IsNullOrWhiteSpace(bundleId)
        && !Has(MacAllowed, bundleId.Trim());

    private static bool Has(IReadOnlyList<string> names, string name) =>
        names.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
    /// first spelling: [" a.exe", "A.EXE", ""] becomes ["a.exe"]. Null stays null so the caller
    /// falls back.
    /// </summary>
    private static IReadOnlyList<string>? Clean(string[]? names)
    {
        if (names is null)
            return null;

        return names
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed class Dto
    {
        public bool? KillAllWithWindows { get; set; }
        public string[]? Allowed { get; set; }
        public string[]? MacAllowed { get; set; }
        public string[]? Protected { get; set; }
        public string[]? WindowHosts { get; set; }
        public string[]? Blocklist { get; set; }
        public bool? Topmost { get; set; }
        public bool? KeepTaskbar { get; set; }
    }
}
