using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExamSystem.Client.Services;

public class ClientSettings
{
    public string ServerUrl { get; set; } = "http://localhost:8080";

    /// <summary>What the server is called, if it is known.</summary>
    [JsonIgnore]
    public string? ServerName => ServerInfo.Info?.ServerName;

    /// <summary>Where the server's address came from, or that none was found.</summary>
    [JsonIgnore]
    public ServerInfoLoad ServerInfo { get; private set; } = ServerInfoLoad.NotFound;

    private static string AppFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExamClient");
    private static string SettingsPath => Path.Combine(AppFolder, "settings.json");

    public static ClientSettings Load()
    {
        ClientSettings current;
        try
        {
            // A missing file, or JSON that reads as null, gives default settings.
            current = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new()
                : new();
        }
        catch
        {
            // Any read or parse failure also gives defaults instead of failing startup.
            current = new();
        }
        // Server info is applied after loading, so any info that is found overrides the saved
        // ServerUrl.
        current.ApplyServerInfo(ServerInfoSource.Load());
        return current;
    }

    /// <summary>
    /// Replacing the address and remembering where it came from are the same act.
    /// </summary>
    public void ApplyServerInfo(ServerInfoLoad load)
    {
        ServerInfo = load;
        // With no info, ServerUrl keeps its loaded or default value.
        if (load.Info is not null) ServerUrl = load.Info.BaseUrl;
    }

    public void Save()
    {
        Directory.CreateDirectory(AppFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
    }
}
