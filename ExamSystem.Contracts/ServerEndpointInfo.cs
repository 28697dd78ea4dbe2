using System.Text.Json.Serialization;

namespace ExamSystem.Contracts;

/// <summary>
/// What a server announces about itself: its name and where to reach it.
/// </summary>
public sealed record ServerEndpointInfo(
    string Name, string Host, int Port, string? PublicAddress)
{
    /// <summary>PublicAddress when provided, else Host.</summary>
    [JsonIgnore]
    public string BaseUrl => !string.IsNullOrWhiteSpace(PublicAddress)
        ? ServerInfoFile.Normalize(PublicAddress!, Port)
        : ServerInfoFile.Normalize(Host, Port);
}
