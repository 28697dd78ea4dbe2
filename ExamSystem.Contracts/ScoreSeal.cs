using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExamSystem.Contracts;

/// <summary>
/// Seals a candidate's mark sheet in one file, encrypted and authenticated with AES-GCM under a
/// register key. An examiner's P-256 key can also sign the mark sheet inside the seal.
/// A recovery copy is the same seal under a key derived from a passphrase.
/// </summary>
public static class ScoreSeal
{
    /// <summary>What the file is called.</summary>
    public const string FileExtension = ".spkmark";

    /// <summary>What a recovery copy, sealed with a passphrase, is called.</summary>
    public const string RecoveryExtension = ".spkrec";

    // MAGIC(7) VERSION(1) NONCE(12) TAG(16) CIPHERTEXT(n).
    // MAGIC‖VERSION is the associated data of the tag.
    private static readonly byte[] Magic = "SPKMARK"u8.ToArray();
    private const byte FormatVersion = 1;
    /// <summary>
    /// Seven magic bytes plus one version byte; the version sits at header[^1], index 7.
    /// </summary>
    private const int HeaderSize = 8;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int SaltSize = 16;
    /// <summary>
    /// Changing Iterations, SaltSize or KeySize leaves existing recovery copies unopenable, because
    /// the key must be derived again exactly as it was.
    /// </summary>
    private const int Iterations = 200_000;

    /// <summary>
    /// Web defaults write camelCase names (by, at, sig, score) and read them case-insensitively.
    /// The envelope inside existing seals depends on these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A fresh key for a register that has none yet.</summary>
    public static byte[] CreateKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>A fresh P-256 signing key, PKCS#8.</summary>
    public static byte[] CreateSigningKey()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return ec.ExportPkcs8PrivateKey();
    }

    /// <summary>The SubjectPublicKeyInfo that <see cref="Open"/> verifies a signature against.</summary>
    public static byte[] PublicKeyOf(byte[] pkcs8PrivateKey)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        return ec.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Seal a mark sheet. <paramref name="at"/> defaults to the current UTC time.
    ///
    /// <paramref name="signingKey"/> signs the mark sheet inside the seal: PKCS#8 from
    /// <see cref="CreateSigningKey"/>, or null/empty for an unsigned record marked as the candidate's.
    /// </summary>
    public static byte[] Seal(string scoreJson, byte[] key, byte[]? signingKey = null,
        DateTimeOffset? at = null)
    {
        ArgumentNullException.ThrowIfNull(scoreJson);
        RequireKey(key);

        // A null or empty signing key gives an unsigned record marked Candidate.
        var scorer = signingKey is { Length: > 0 } ? SealAuthor.Server : SealAuthor.Candidate;
        string? sig = null;
        if (signingKey is { Length: > 0 })
        {
            using var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(signingKey, out _);
            // The signature covers the exact UTF-8 bytes of scoreJson. Score is stored as a
            // string, not as nested JSON, so those bytes come back unchanged on open.
            sig = Convert.ToBase64String(
                ec.SignData(Encoding.UTF8.GetBytes(scoreJson), HashAlgorithmName.SHA256));
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new Envelope(
                scorer.ToString(),
                At: at ?? DateTimeOffset.UtcNow,
                Sig: sig,
                Score: scoreJson),
            Json);

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        // The header is passed as associated data, so altering the magic or version byte also
        // fails the tag.
        header[^1] = FormatVersion;

        // A fresh random nonce for every seal, since one register key seals many files and GCM
        // must not reuse a nonce under the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[payload.Length];
        var tag = new byte[TagSize];
        using (var gcm = new AesGcm(key, TagSize))
            gcm.Encrypt(nonce, payload, cipher, tag, header);

        // 8 + 12 + 16 + payload, so a 200-byte payload makes a 236-byte file.
        var file = new byte[header.Length + NonceSize + TagSize + cipher.Length];
        var offset = 0;
        Append(file, ref offset, header);
        Append(file, ref offset, nonce);
        Append(file, ref offset, tag);
        Append(file, ref offset, cipher);
        return file;
    }

    /// <summary>
    /// Open a seal. <see cref="SealBrokenException"/> for a file that is not a seal, was sealed at a
    /// version this program does not read, or whose contents no longer match their tag.
    /// </summary>
    public static OpenedSeal Open(ReadOnlySpan<byte> file, byte[] key, byte[]? publicKey = null)
    {
        RequireKey(key);
        // The shortest accepted file is 36 bytes, a seal with empty ciphertext. That still fails
        // later, as empty JSON.
        if (file.Length < HeaderSize + NonceSize + TagSize)
            throw new SealBrokenException("the file is too short to be a sealed mark sheet");

        var header = file[..HeaderSize];
        if (!header[..Magic.Length].SequenceEqual(Magic))
            throw new SealBrokenException("this is not a sealed mark sheet");
        // Checked before decryption so a file from another format version reports its version
        // rather than a broken tag.
        if (header[^1] != FormatVersion)
            throw new SealBrokenException(
                $"sealed with format version {header[^1]}, this program reads version {FormatVersion}");

        var nonce = file.Slice(HeaderSize, NonceSize);
        var tag = file.Slice(HeaderSize + NonceSize, TagSize);
        var cipher = file[(HeaderSize + NonceSize + TagSize)..];
        // GCM ciphertext is exactly as long as the plaintext.
        var plain = new byte[cipher.Length];

        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(nonce, cipher, tag, plain, header);
        }
        catch (CryptographicException)
        {
            throw new SealBrokenException(
                "the seal is broken — the file was modified, or it belongs to another server");
        }

        Envelope? envelope;
        try { envelope = JsonSerializer.Deserialize<Envelope>(plain, Json); }
        catch (JsonException ex)
        {
            throw new SealBrokenException("the sealed content is not readable: " + ex.Message);
        }
        if (envelope is null || envelope.Score is null)
            throw new SealBrokenException("the sealed content has no mark sheet in it");

        // The author comes from the sealed text: "Server" in any letter case, and anything else
        // counts as Candidate.
        var by = string.Equals(envelope.By, "Server", StringComparison.OrdinalIgnoreCase)
            ? SealAuthor.Server : SealAuthor.Candidate;
        return new OpenedSeal(envelope.Score, by, envelope.At, VerifySignature(envelope, publicKey));
    }

    private static SealSignature VerifySignature(Envelope envelope, byte[]? publicKey)
    {
        if (string.IsNullOrEmpty(envelope.Sig)) return SealSignature.None;
        // A signed record opened without a public key is Invalid, not None, so it does not pass as
        // unsigned.
        if (publicKey is not { Length: > 0 }) return SealSignature.Invalid;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ec.VerifyData(
                Encoding.UTF8.GetBytes(envelope.Score),
                Convert.FromBase64String(envelope.Sig),
                HashAlgorithmName.SHA256)
                ? SealSignature.Verified
                : SealSignature.Invalid;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // A badly encoded key or a non-Base64 signature reports Invalid instead of throwing.
            return SealSignature.Invalid;
        }
    }

    /// <summary>
    /// The same register sealed under a key derived from a passphrase (PBKDF2-SHA256);
    /// the random salt is written in front of the seal.
    /// </summary>
    public static byte[] SealForRecovery(string scoreJson, string passphrase, DateTimeOffset? at = null)
    {
        ArgumentNullException.ThrowIfNull(scoreJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Recovery copies are always unsigned and marked Candidate.
        var inner = Seal(scoreJson, DeriveKey(passphrase, salt), at: at);

        var outer = new byte[salt.Length + inner.Length];
        salt.CopyTo(outer, 0);
        inner.CopyTo(outer, salt.Length);
        return outer;
    }

    /// <summary>The other half of <see cref="SealForRecovery"/>. A wrong passphrase is a BROKEN seal.</summary>
    public static OpenedSeal OpenRecovery(ReadOnlySpan<byte> file, string passphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        // Salt plus at least one byte. Open then requires 36 more, so 52 bytes is the real
        // minimum.
        if (file.Length <= SaltSize)
            throw new SealBrokenException("the file is too short to be a recovery copy");

        var key = DeriveKey(passphrase, file[..SaltSize].ToArray());
        // No public key is passed, so any signature found in a recovery copy reads as Invalid.
        return Open(file[SaltSize..], key);
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    private static void RequireKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeySize)
            throw new ArgumentException($"the marks key must be {KeySize} bytes", nameof(key));
    }

    private static void Append(byte[] target, ref int offset, ReadOnlySpan<byte> value)
    {
        value.CopyTo(target.AsSpan(offset));
        offset += value.Length;
    }

    // The sealed payload. Sig is the Base64 signature over UTF-8(Score).
    private sealed record Envelope(
        string By,
        DateTimeOffset At,
        string? Sig,
        string Score);
}
