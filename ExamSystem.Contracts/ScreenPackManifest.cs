using System.Security.Cryptography;

namespace ExamSystem.Contracts;

/// <summary>
/// Describes the client screen pack a server offers: its file name, length, SHA-256,
/// build time and optional signature.
/// </summary>
public sealed record ScreenPackManifest(
    string FileName,
    long Length,
    string Sha256,
    DateTimeOffset BuiltAt,
    string? Signature)
{
    /// <summary>The pack's default file name.</summary>
    public const string DefaultFileName = "ExamClient.dll";

    /// <summary>
    /// The entry point, as a METADATA NAME — the form every reflection API on a Type accepts,
    /// so <c>GetType(name)</c> resolves it as written.
    /// </summary>
    public const string EntryPointTypeName = "ExamSystem.Client.Screens.ScreenPack";

    /// <summary>
    /// Lowercase hex of the 32-byte SHA-256 digest, so always 64 characters.
    /// </summary>
    public static string HashOf(ReadOnlySpan<byte> assembly) =>
        Convert.ToHexStringLower(SHA256.HashData(assembly));
}
