using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Screens;

/// <summary>
/// What the exam screens are given. The candidate's own files stay in the
/// shell; a pack only ever sees this.
/// </summary>
public sealed record ScreenServices(ApiClient Api, ScoreBook Book, IMediaPlayback Media);

/// <summary>
/// What a pack's entry type implements: the exam screens, built on what the shell hands over.
/// </summary>
public interface IScreenPack
{
    Control Create(ScreenServices services);
}

/// <summary>
/// Obtains the exam screens — the part carrying the exam's content and flow.
///
/// Every screen host asks this one loader, so the rule lives in one place: the
/// server's copy is loaded from memory after its signature is checked, and only
/// when the server does not serve the screens does the loader fall back to the
/// copy on disk. Nothing is written to disk and nothing is installed.
/// </summary>
public static class ScreenPackLoader
{
    /// <returns>
    /// The pack, or the reason there is none. It is async because downloading the
    /// pack is; callers on the UI thread should not block on it.
    /// </returns>
    public static async Task<Result> LoadAsync(
        ApiClient api, ServerInfoFile? info, System.Threading.CancellationToken ct = default)
    {
        if (info is null)
            return LoadLocal("this machine has no TELNOTO_Server_Info.dat (the invigilator copies it next to the app)");

        if (!info.ServesScreens)
            return LoadLocal("the server does not serve the exam screen");

        // From here on every failure returns an error and never falls back to the local copy.
        var publicKey = info.ScreensPublicKeyBytes;
        if (publicKey.Length == 0)
            return new Result(null, "server", "The server configuration file carries a damaged key. Ask your invigilator for a fresh copy.");

        // The same machine that has already held this server's screens must not be
        // handed a different key afterwards.
        var pin = ScreenKeyPin.Check(info.BaseUrl, publicKey);
        // The pin is checked before downloading, so a changed key stops the process before any
        // bytes arrive.
        if (!pin.Ok) return new Result(null, "server", pin.Message);

        byte[] bytes;
        string signature;
        try
        {
            (bytes, signature) = await api.GetScreenPackAsync(ct);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or ApiException)
        {
            return new Result(null, "server", "Could not download the exam screen from the server: " + Explain(ex));
        }

        if (bytes.Length == 0)
            return new Result(null, "server", "The server sent an empty exam screen. Tell your invigilator.");

        // The signature is checked before ContractCheck parses the bytes and before Assembly.Load
        // runs anything from them.
        if (!ScreenPackSigner.Verify(publicKey, bytes, signature))
            return new Result(null, "server", "The exam screen from the server failed its signature check. Do not continue — tell your invigilator.");

        // Checking first means a pack newer than this app reports the member it needs, instead of
        // failing later inside the exam page.
        var missing = ContractCheck.MissingMember(bytes);
        if (missing != null)
            return new Result(null, "server",
                $"The exam app on this computer is older than the exam screen on the server (the screen needs “{missing}”, " +
                "which this app does not have). Ask your invigilator to copy the current exam app onto this computer.");

        try
        {
            // Assembly.Load takes the bytes from memory, so nothing is written to disk.
            var pack = Instantiate(System.Reflection.Assembly.Load(bytes));

            // Earned only by a pack that loaded, so a mismatched pack never
            // locks a server out.
            ScreenKeyPin.Remember(info.BaseUrl, publicKey);
            // Integer division rounds down: 150,000 bytes shows as 146 KB, and anything under
            // 1,024 bytes shows as 0 KB.
            return new Result(pack, $"server ({bytes.Length / 1024} KB, in memory)", null);
        }
        catch (Exception ex) when (ex is System.BadImageFormatException or TypeLoadException
                                     or MissingMethodException or InvalidCastException or System.Reflection.TargetInvocationException)
        {
            // Exceptions outside this filter are not caught here and reach the caller.
            return new Result(null, "server", $"The exam screen from the server does not match this app version ({ex.GetType().Name}). Tell your invigilator.");
        }
    }

    private static Result LoadLocal(string why)
    {
        // The local copy has a fixed name and place. Unlike the server copy, it gets no signature,
        // pin or contract check.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, ScreenPackManifest.DefaultFileName);
        if (!System.IO.File.Exists(path))
            return new Result(null, "local",
                $"The exam screen is missing: {why}, and there is no ExamClient.dll next to the app. Tell your invigilator.");

        try
        {
            var pack = Instantiate(System.Reflection.Assembly.LoadFrom(path));
            return new Result(pack, "installed on this machine", null);
        }
        catch (Exception ex)
        {
            return new Result(null, "local", "The exam screen on this machine could not be loaded: " + ex.Message);
        }
    }

    private static IScreenPack Instantiate(System.Reflection.Assembly assembly)
    {
        // A pack must define exactly this full type name. Any other name throws a
        // TypeLoadException.
        var type = assembly.GetType(ScreenPackManifest.EntryPointTypeName)
                   ?? throw new TypeLoadException("The pack has no type “ExamSystem.Client.Screens.ScreenPack”.");
        // A type that does not implement this app's IScreenPack throws InvalidCastException. A
        // missing public parameterless constructor throws MissingMethodException, and a
        // constructor that throws is wrapped in TargetInvocationException. That is why LoadAsync
        // filters for these.
        return (IScreenPack)Activator.CreateInstance(type)!;
    }

    private static string Explain(Exception ex) => ex switch
    {
        TaskCanceledException => "the server did not answer in time",
        ApiException api      => api.Message,
        _                     => ex.Message
    };

    /// <summary>What the loader found.</summary>
    public sealed record Result(IScreenPack? Pack, string Source, string? Error)
    {
        public bool Ok => Pack is not null;
    }
}
