/*
 * Serializes a ServerInfoFile to JSON and seals it with AES-GCM into a fixed binary layout: an
 * 8-byte header (magic, format version, flags), a 16-byte salt, a 12-byte nonce, a 16-byte tag,
 * then the ciphertext. The key comes from PBKDF2 over either the caller's passphrase or the
 * built-in key, and the header is bound in as associated data. Write and Read wrap Encrypt and
 * Decrypt with file I/O. NeedsPassphrase inspects only the header, so a caller can ask for a
 * password before calling Read. Decrypt reports malformed, wrongly keyed or altered input as
 * ServerInfoFileException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExamSystem.Contracts;

public static class ServerInfoCrypto
{
    /// <summary>
    /// Fills header bytes 0 to 5; bytes 6 and 7 carry the version and the flags.
    /// </summary>
    private static readonly byte[] Magic = "SPKSRV"u8.ToArray();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Decrypt rejects any file whose header byte 6 holds a different value.
    /// </summary>
    private const byte FormatVersion = 3;
    private const int HeaderSize = 8;
    private const int SaltSize   = 16;
    private const int NonceSize  = 12;
    private const int TagSize    = 16;
    private const int KeySize    = 32;
    /// <summary>
    /// The same count applies to the built-in key, so files with and without a password cost the
    /// same to derive.
    /// </summary>
    private const int Iterations = 200_000;

    /// <summary>
    /// Bit 0 of header byte 7, set only when a non-empty passphrase was used.
    /// </summary>
    private const byte FlagPassphrase = 1 << 0;

    /// <summary>Used when the server writes the file without a password.
    /// Anybody can make one from this source and rewrite the payload, so
    /// it protects against corruption and casual editing — a password
    /// is what stops determined tampering.</summary>
    private const string BuiltInObfuscationKey = "<built-in-obfuscation-key>";

    public static void Write(string path, ServerInfoFile info,
                             string? passphrase = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(info);

        var bytes = Encrypt(info, passphrase);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Writing a temp file beside the target and then moving it over the target means the
        // target is replaced only after the whole file has been written.
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, bytes);
        File.Move(tempPath, path, overwrite: true);
    }

    public static byte[] Encrypt(ServerInfoFile info,
                                 string? passphrase = null)
    {
        ArgumentNullException.ThrowIfNull(info);

        // An empty string counts as no passphrase, matching DeriveKey, so such a file is flagged
        // unprotected and opens with the built-in key.
        var protectedWithPassphrase = !string.IsNullOrEmpty(passphrase);

        // The header is the AEAD's associated data, so the on-disk
        // version and flag cannot be edited without breaking the tag.
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[6] = FormatVersion;
        header[7] = protectedWithPassphrase ? FlagPassphrase : (byte)0;

        // A fresh salt and nonce on each call make two encryptions of the same info differ, and
        // give each file its own derived key.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);

        var plain = JsonSerializer.SerializeToUtf8Bytes(info, Json);
        // GCM does not pad, so the ciphertext is exactly as long as the JSON.
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        using (var aes = new AesGcm(DeriveKey(passphrase, salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, associatedData: header);

        // The total is 52 fixed bytes plus the JSON, so a 200-byte payload gives a 252-byte file;
        // the append order below must match the slicing in Decrypt.
        var output = new byte[HeaderSize + SaltSize + NonceSize + TagSize + cipher.Length];
        var offset = 0;
        Append(output, ref offset, header);
        Append(output, ref offset, salt);
        Append(output, ref offset, nonce);
        Append(output, ref offset, tag);
        Append(output, ref offset, cipher);

        return output;
    }

    public static ServerInfoFile Read(string path, string? passphrase = null)
    {
        if (!File.Exists(path))
            throw new ServerInfoFileException($"File “{Path.GetFileName(path)}” not found.");

        byte[] bytes;
        try
        {
            // Only I/O failures are wrapped here; format and key problems come from Decrypt.
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException ex)
        {
            throw new ServerInfoFileException("Could not read the file: " + ex.Message, ex);
        }

        return Decrypt(bytes, passphrase);
    }

    /// <summary>
    /// Returns false for a missing, unreadable, short or foreign file and does not check the
    /// version, so false only means no password prompt is called for.
    /// </summary>
    public static bool NeedsPassphrase(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[HeaderSize];
            var read = stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false);
            return read >= HeaderSize && HasMagic(header) && (header[7] & FlagPassphrase) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static ServerInfoFile Decrypt(byte[] bytes,
                                         string? passphrase = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        const int MinimumLength =
            HeaderSize + SaltSize + NonceSize + TagSize;
        // At least one ciphertext byte must follow the 52 fixed bytes; serialized JSON is never
        // empty.
        if (bytes.Length <= MinimumLength)
            throw new ServerInfoFileException("The server configuration file is truncated or malformed.");
        
        var header = bytes.AsSpan(0, HeaderSize);
        if (!HasMagic(header))
            throw new ServerInfoFileException("This is not an Exam System server configuration file.");

        if (header[6] != FormatVersion)
            throw new ServerInfoFileException(
                $"The configuration file is version {header[6]}; this app only reads version " +
                $"{FormatVersion}. Update the exam app, or export the file again from the server.");

        var protectedWithPassphrase = (header[7] & FlagPassphrase) != 0;
        // This check comes before the costly key derivation, and the flag tells the caller to
        // prompt for a password and retry.
        if (protectedWithPassphrase && string.IsNullOrEmpty(passphrase))
            throw new ServerInfoFileException(
                "This configuration file is password protected. Ask your invigilator.")
            { NeedsPassphrase = true };

        var offset = HeaderSize;
        var salt  = bytes.AsSpan(offset, SaltSize);  offset += SaltSize;
        var nonce = bytes.AsSpan(offset, NonceSize); offset += NonceSize;
        var tag   = bytes.AsSpan(offset, TagSize);   offset += TagSize;
        // The ciphertext is whatever follows the tag, so its length is never stored.
        var cipher = bytes.AsSpan(offset);

        var plain = new byte[cipher.Length];
        try
        {
            // A file written without a password opens under the built-in key, whatever is passed.
            using var aes = new AesGcm(DeriveKey(protectedWithPassphrase ? passphrase : null, salt.ToArray()), TagSize);
            // A wrong key, an edited header byte, a changed salt or any altered ciphertext byte
            // all fail the tag check alike and land in the catch below.
            aes.Decrypt(nonce, cipher, tag, plain, associatedData: header);
        }
        catch (CryptographicException ex)
        {
            // NeedsPassphrase stays set for protected files, so a wrong password can be asked for
            // again.
            throw new ServerInfoFileException(
                protectedWithPassphrase
                    ? "Wrong password, or the configuration file has been tampered with."
                    : "The configuration file has been tampered with or is corrupted. " +
                      "Ask your invigilator for a fresh copy.", ex)
            { NeedsPassphrase = protectedWithPassphrase };
        }

        ServerInfoFile info;
        try
        {
            // A JSON null literal deserializes to null and is reported as an empty file; that
            // exception is not a JsonException, so the catch below does not rewrap it.
            info = JsonSerializer.Deserialize<ServerInfoFile>(plain, Json)
                   ?? throw new ServerInfoFileException("The configuration file is empty.");
        }
        catch (JsonException ex)
        {
            throw new ServerInfoFileException(
                "The configuration file contents could not be read.", ex);
        }

        // Guarantees that Servers[0] exists for Primary and the properties built on it.
        if (info.Servers.Count == 0)
            throw new ServerInfoFileException(
                "The configuration file lists no server. Export it again from the server app.");

        return info;
    }

    /// <summary>
    /// The length check comes first because the slice would throw on a shorter span.
    /// </summary>
    private static bool HasMagic(ReadOnlySpan<byte> header) =>
        header.Length >= Magic.Length &&
        header[..Magic.Length].SequenceEqual(Magic);

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 yields 32 bytes, an AES-256 key; a null or empty passphrase falls
    /// back to the built-in key.
    /// </summary>
    private static byte[] DeriveKey(string? passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(string.IsNullOrEmpty(passphrase)
                ? BuiltInObfuscationKey
                : passphrase!),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

    /// <summary>
    /// Copies the source at offset and advances offset past it, so successive calls lay the fields
    /// end to end.
    /// </summary>
    private static void Append(byte[] target, ref int offset, ReadOnlySpan<byte> source)
    {
        source.CopyTo(target.AsSpan(offset));
        offset += source.Length;
    }
}
