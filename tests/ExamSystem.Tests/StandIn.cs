/*
 * Runs the ExamServer stub inside the test process on a loopback port the OS chooses, writing its
 * server-info file to a new temporary folder. Tests get its URL, client settings aimed at it, that
 * file and its parsed contents, and ApiClients already signed in. Extra settings passed to
 * StartAsync go after the defaults.
 */
using ExamServer;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;
using Microsoft.AspNetCore.Builder;

namespace ExamSystem.Tests;

/// <summary>The stand-in exam server, in this process on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string folder) { _app = app; Folder = folder; }

    /// <summary>Where it wrote its server-info file.</summary>
    public string Folder { get; }

    /// <summary>
    /// The port is chosen only when the app starts, so the address is read back from the running
    /// app.
    /// </summary>
    public string Url => _app.Urls.First();

    public ClientSettings Settings => new() { ServerUrl = Url };

    public string InfoPath => Path.Combine(Folder, ServerInfoFile.DefaultFileName);

    /// <summary>
    /// The file is read again on every access of this property.
    /// </summary>
    public ServerInfoFile Info => ServerInfoCrypto.Read(InfoPath);

    /// <summary>The app's own copy of the pack, built beside the tests.</summary>
    public static string PackPath => Path.Combine(AppContext.BaseDirectory, ScreenPackManifest.DefaultFileName);

    public async Task<ApiClient> SignInAsync(string account = "s1", string password = "pass1", string role = "Student")
    {
        var api = new ApiClient(Settings);
        await api.LoginAsync(account, password, "EX1", role);
        return api;
    }

    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        var folder = Directory.CreateTempSubdirectory("standin").FullName;
        // The --urls value with port 0 lets the OS choose the port, and the Warning log level
        // quiets the server's output during tests.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--InfoFolder", folder, "--Logging:LogLevel:Default", "Warning", .. settings]);
        await app.StartAsync();
        return new StandIn(app, folder);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
