/*
 * Holds a server list, an auth mode, issue fields and an optional base64 public key. Only the
 * constructor parameters go into JSON; the JsonIgnore properties are derived from them on each
 * read.
 */
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts;

public sealed record ServerInfoFile(
    IReadOnlyList<ServerEndpointInfo> Servers,
    string                            AuthMode,
    DateTimeOffset                    IssuedAt,
    string                            IssuedBy,
    string?                           ScreensPublicKey = null)
{
    public const string DefaultFileName = "TELNOTO_Server_Info.dat";

    [JsonIgnore]
    public bool ServesScreens =>
        !string.IsNullOrWhiteSpace(ScreensPublicKey);

    [JsonIgnore]
    public byte[] ScreensPublicKeyBytes
    {
        get
        {
            // A missing or malformed key yields an empty array rather than an exception, so a bad
            // value reads the same as none.
            if (!ServesScreens) return [];
            try
            {
                return Convert.FromBase64String(ScreensPublicKey!);
            }
            catch (FormatException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Throws on an empty list; Decrypt refuses such files, but a record built directly has no such
    /// check.
    /// </summary>
    [JsonIgnore] public ServerEndpointInfo Primary  => Servers[0];
    [JsonIgnore] public string             ServerName => Primary.Name;
    [JsonIgnore] public string             BaseUrl    => Primary.BaseUrl;
    [JsonIgnore] public bool               HasChoice  => Servers.Count > 1;
    [JsonIgnore] public bool               IsLdap     =>
        string.Equals(AuthMode, "ldap", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string PasswordHint => IsLdap
        ? "Use your school account and password."
        : "Use the account and password on the slip your invigilator handed you.";

    internal static string Normalize(string address, int port)
    {
        var trimmed = address.Trim().TrimEnd('/');
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        var colon = trimmed.LastIndexOf(':');
        // If the text after the last colon parses as an integer, it counts as an explicit port and
        // the default is not added. A colon inside an IPv6 address's brackets is not a port's.
        if (colon > 0 && int.TryParse(trimmed[(colon + 1)..], out _) &&
            trimmed.LastIndexOf(']') < colon)
            return $"http://{trimmed}";

        return $"http://{trimmed}:{port}";
    }
}
