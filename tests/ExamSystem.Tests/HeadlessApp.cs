using Avalonia;
using Avalonia.Headless;
using ExamSystem.Tests;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]
// The sign-in texts' language and the app's folders are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExamSystem.Tests;

/// <summary>The app's own App and styles, on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>The user's data folder (settings, pins, imported server-info) is a fresh one for the tests.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("xdg").FullName);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ExamSystem.Client.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
