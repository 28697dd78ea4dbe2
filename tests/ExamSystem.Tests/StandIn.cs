using ExamServer;
using ExamSystem.Client.Services;
using Microsoft.AspNetCore.Builder;

namespace ExamSystem.Tests;

/// <summary>The stand-in exam server, in this process on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string folder) { _app = app; Folder = folder; }

    /// <summary>Where it wrote its server-info file.</summary>
    public string Folder { get; }

    public string Url => _app.Urls.First();

    public ClientSettings Settings => new() { ServerUrl = Url };

    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        var folder = Directory.CreateTempSubdirectory("standin").FullName;
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--InfoFolder", folder, "--Logging:LogLevel:Default", "Warning", .. settings]);
        await app.StartAsync();
        return new StandIn(app, folder);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
