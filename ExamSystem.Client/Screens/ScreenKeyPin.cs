using System.Text.Json;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Screens;

/// Trust-on-first-use pinning of the signing key a given school's screen server hands out.
public static class ScreenKeyPin
{
    /// The verdict of a pinning check.
    public sealed record Verdict(bool Ok, string? Message);

    /// Check a server's key against the pin, without changing anything. Used when the key is
    /// arriving INSIDE a pack, where the caller still needs to verify the signature before it
    /// is allowed to commit to the pin.
    public static Verdict Check(string baseUrl, byte[] publicKey)
    {
        var pins = Read();
        if (!pins.TryGetValue(baseUrl, out var stored)) return new(true, null);

        return stored == Convert.ToBase64String(publicKey)
            ? new(true, null)
            : new(false, "The exam screen signing key for this server has CHANGED since this " +
                         "machine last connected. Either the school issued a new key, or this " +
                         "machine is talking to a different server. Do not continue — tell " +
                         "your invigilator. (fingerprint now " +
                         ScreenPackSigner.Fingerprint(publicKey) + "; pinned " +
                         ScreenPackSigner.Fingerprint(Decode(stored)) + ")");
    }

    /// Only call this once the key has been proven by a signature that verified.
    public static void Remember(string baseUrl, byte[] publicKey)
    {
        var pins = Read();
        pins[baseUrl] = Convert.ToBase64String(publicKey);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PinPath)!);
            File.WriteAllText(PinPath, JsonSerializer.Serialize(pins));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unpinned server is asked again next time; that must not stop this exam.
        }
    }

    private static string PinPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ExamClient", "screens-key.json");

    private static Dictionary<string, string> Read()
    {
        try
        {
            return !File.Exists(PinPath)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PinPath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return [];
        }
    }

    private static byte[] Decode(string base64)
    {
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return []; }
    }
}
