/*
 * Creates P-256 key pairs, signs a whole screen-pack assembly and checks such signatures, with
 * private keys as PKCS#8 bytes, public keys as SubjectPublicKeyInfo bytes and signatures as Base64
 * text. PublicKeyOf turns a private key into the bytes that Verify and Fingerprint take, and Sign
 * produces the string that Verify checks. Each method creates and disposes its own ECDsa instance,
 * so no state is shared between calls.
 */
using System.Security.Cryptography;

namespace ExamSystem.Contracts;

/// <summary>
/// ECDSA P-256 with SHA-256 over the whole screen-pack assembly.
/// </summary>
public static class ScreenPackSigner
{
    public static byte[] CreatePrivateKey()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return ec.ExportPkcs8PrivateKey();
    }

    public static byte[] PublicKeyOf(byte[] pkcs8PrivateKey)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        return ec.ExportSubjectPublicKeyInfo();
    }

    public static string Sign(byte[] pkcs8PrivateKey, ReadOnlySpan<byte> assembly)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        return Convert.ToBase64String(ec.SignData(assembly, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Verifies against a <b>SubjectPublicKeyInfo</b> — what <c>ECDsa.ExportSubjectPublicKeyInfo()</c>
    /// produces. A malformed key or signature gives false.
    /// </summary>
    public static bool Verify(byte[] subjectPublicKeyInfo, ReadOnlySpan<byte> assembly, string signature)
    {
        // An empty key or blank signature gives false before any parsing.
        if (subjectPublicKeyInfo.Length == 0 || string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            // Bad Base64 or an unreadable key is caught below and gives false instead of throwing.
            return ec.VerifyData(assembly, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    public static string Fingerprint(byte[] subjectPublicKeyInfo)
    {
        if (subjectPublicKeyInfo.Length == 0) return "(chưa có khoá)";
        // Keeps the first 16 hex characters of the SHA-256, which is 64 bits.
        var hex = Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo))[..16];
        // Splits them into four hyphen-joined groups of four, for example "0123-4567-89ab-cdef".
        return string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
