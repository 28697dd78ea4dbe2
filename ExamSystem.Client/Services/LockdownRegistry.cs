/*
 * Sets a fixed list of per-user registry DWORD values to their disabled setting for a lockdown,
 * and later puts them back. Before the first write, Apply saves each value's prior state to a JSON
 * file in the app folder, using null for a value that did not exist. Restore replays that
 * snapshot, deleting values that were absent, and then removes the file. Registry and file errors
 * are swallowed throughout, and both public entry points do nothing outside Windows.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace ExamSystem.Client.Services;

internal static class LockdownRegistry
{
    /// <summary>
    /// Path is a subkey under HKEY_CURRENT_USER, and Disabled is the DWORD that Disable writes
    /// there.
    /// </summary>
    private sealed record Target(string Path, string Name, int Disabled);

    private static readonly Target[] Targets =
    [
        new(@"System\GameConfigStore",
            "GameDVR_Enabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\GameDVR",
            "AppCaptureEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
            "ThreeFingerSlideEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
            "FourFingerSlideEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
            "ThreeFingerTapEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
            "FourFingerTapEnabled", 0),
    ];

    private static string StateFile =>
        Path.Combine(LocalStore.AppFolder, "lockdown-restore.json");

    public static void Disable()
    {
        if (!OperatingSystem.IsWindows())
            return;
        Apply(Targets, StateFile);
    }

    public static void Restore()
    {
        if (!OperatingSystem.IsWindows())
            return;
        Restore(StateFile);
    }

    [SupportedOSPlatform("windows")]
    private static void Apply(IReadOnlyList<Target> targets, string stateFile)
    {
        if (ReadState(stateFile) is null)
        {
            // The snapshot is taken only when no readable state file exists. This stops a second
            // Disable before Restore from recording the already-disabled values as the originals.
            // An unreadable or corrupt file counts as absent.
            var prev = new Dictionary<string, int?>(StringComparer.Ordinal);
            foreach (var t in targets)
                prev[Key(t)] = ReadDword(t.Path, t.Name);
            WriteState(stateFile, prev);
        }

        foreach (var t in targets)
            WriteDword(t.Path, t.Name, t.Disabled);
    }

    [SupportedOSPlatform("windows")]
    private static void Restore(string stateFile)
    {
        var state = ReadState(stateFile);
        if (state is null)
            return;

        foreach (var t in Targets)
        {
            // Targets missing from the snapshot are left as they are.
            if (!state.TryGetValue(Key(t), out var previous))
                continue;
            if (previous is null)
                DeleteDword(t.Path, t.Name);
            else
                WriteDword(t.Path, t.Name, previous.Value);
        }

        // Deleting the file lets the next Disable take a fresh snapshot.
        try
        {
            if (File.Exists(stateFile))
                File.Delete(stateFile);
        }
        catch { }
    }

    /// <summary>
    /// Two targets can share a path, so the key joins path and name, e.g.
    /// "System\GameConfigStore|GameDVR_Enabled".
    /// </summary>
    private static string Key(Target t) => t.Path + "|" + t.Name;

    [SupportedOSPlatform("windows")]
    internal static int? ReadDword(string path, string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            var v = key?.GetValue(name);
            // Any failure, including a missing key or a value that cannot convert to int, reads as
            // null, the same as a missing value.
            return v is null ? null : Convert.ToInt32(v);
        }
        catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    internal static void WriteDword(string path, string name, int value)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it is absent, so the write works even
            // on a fresh profile.
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    [SupportedOSPlatform("windows")]
    internal static void DeleteDword(string path, string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch { }
    }

    private static Dictionary<string, int?>? ReadState(string stateFile)
    {
        try
        {
            if (!File.Exists(stateFile))
                return null;
            return JsonSerializer.Deserialize<Dictionary<string, int?>>(
                File.ReadAllText(stateFile));
        }
        catch { return null; }
    }

    private static void WriteState(string stateFile, Dictionary<string, int?> state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
            File.WriteAllText(stateFile, JsonSerializer.Serialize(state));
        }
        catch { }
    }
}
