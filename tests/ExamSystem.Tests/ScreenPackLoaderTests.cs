/*
 * Tests how ScreenPackLoader gets the exam screen. Given a signed-in ApiClient and the server-info
 * file, it downloads the pack, checks its signature against the screens public key from that file,
 * and pins that key for the server address in ScreenKeyPin. Without server info it uses the pack
 * installed beside the app. Failures come back as user-facing text in the result's Error rather
 * than as exceptions.
 */
using ExamSystem.Client.Screens;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Tests;

public class ScreenPackLoaderTests
{
    /// <summary>
    /// Returns the public half of a fresh key pair in base64, the same form as the server-info
    /// field. Tests use it wherever they need a key that did not sign the pack.
    /// </summary>
    private static string OtherKey() => Convert.ToBase64String(ScreenPackSigner.PublicKeyOf(ScreenPackSigner.CreatePrivateKey()));

    [Fact]
    public async Task A_signed_pack_loads_from_memory_and_pins_the_key()
    {
        await using var server = await StandIn.StartAsync("--ScreenPack", StandIn.PackPath);
        var info = server.Info;

        var loaded = await ScreenPackLoader.LoadAsync(await server.SignInAsync(), info);

        Assert.Null(loaded.Error);
        Assert.Equal(ScreenPackManifest.EntryPointTypeName, loaded.Pack!.GetType().FullName);
        Assert.StartsWith("server (", loaded.Source);
        // After a good load, the server's key is pinned for this base URL.
        Assert.True(ScreenKeyPin.Check(info.BaseUrl, info.ScreensPublicKeyBytes).Ok);

        // The server and address are the same but the claimed key differs, and the pin from the
        // first load makes the loader refuse with the changed-key warning.
        var changed = await ScreenPackLoader.LoadAsync(await server.SignInAsync(), info with { ScreensPublicKey = OtherKey() });
        Assert.Null(changed.Pack);
        Assert.StartsWith("The exam screen signing key for this server has CHANGED", changed.Error);
    }

    [Fact]
    public async Task A_pack_signed_with_another_key_is_refused_and_not_pinned()
    {
        await using var server = await StandIn.StartAsync("--ScreenPack", StandIn.PackPath);
        // A name of its own: the OS may hand this server a port an earlier test's server pinned.
        var info = server.Info with { Servers = [server.Info.Primary with { PublicAddress = "other-key.test" }], ScreensPublicKey = OtherKey() };

        var loaded = await ScreenPackLoader.LoadAsync(await server.SignInAsync(), info);

        Assert.StartsWith("The exam screen from the server failed its signature check.", loaded.Error);
        // The refused load left no pin behind, so the server's real key still passes for that
        // address.
        Assert.True(ScreenKeyPin.Check(info.BaseUrl, server.Info.ScreensPublicKeyBytes).Ok);
    }

    [Fact]
    public async Task An_empty_or_missing_pack_on_the_server_is_refused()
    {
        // GetTempFileName creates an empty file, so the server is given a zero-length pack.
        var empty = Path.GetTempFileName();
        await using var server = await StandIn.StartAsync("--ScreenPack", empty);
        var loaded = await ScreenPackLoader.LoadAsync(await server.SignInAsync(), server.Info);
        Assert.Equal("The server sent an empty exam screen. Tell your invigilator.", loaded.Error);

        await using var bare = await StandIn.StartAsync();
        loaded = await ScreenPackLoader.LoadAsync(await bare.SignInAsync(), bare.Info);
        Assert.Equal("Could not download the exam screen from the server: This server does not serve the exam screen.", loaded.Error);
    }

    [Fact]
    public async Task Without_a_server_info_file_the_copy_beside_the_app_is_used_or_its_absence_told()
    {
        var api = new ApiClient(new ClientSettings());
        var local = await ScreenPackLoader.LoadAsync(api, null);
        Assert.Equal("installed on this machine", local.Source);
        Assert.NotNull(local.Pack);

        var aside = StandIn.PackPath + ".aside";
        // The installed pack is moved aside to test its absence, and the finally block puts it
        // back for the other tests.
        File.Move(StandIn.PackPath, aside);
        try
        {
            var missing = await ScreenPackLoader.LoadAsync(api, null);
            Assert.Null(missing.Pack);
            Assert.StartsWith("The exam screen is missing: this machine has no TELNOTO_Server_Info.dat", missing.Error);
        }
        finally
        {
            File.Move(aside, StandIn.PackPath);
        }
    }

    [Fact]
    public void A_pin_survives_the_start_up_sweep()
    {
        var key = ScreenPackSigner.PublicKeyOf(ScreenPackSigner.CreatePrivateKey());
        ScreenKeyPin.Remember("http://pinned.test:1", key);

        // After Migrate runs, the pin must still accept its own key and still refuse another.
        LocalStore.Migrate();

        Assert.True(ScreenKeyPin.Check("http://pinned.test:1", key).Ok);
        Assert.False(ScreenKeyPin.Check("http://pinned.test:1", Convert.FromBase64String(OtherKey())).Ok);
    }
}
