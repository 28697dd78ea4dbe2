using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.Win32;
using ExamSystem.Client.Services;

namespace ExamSystem.Client;

internal static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Before anything else: migrate the local data store.
        LocalStore.Migrate();
        // Anything the previous session left engaged (kill -9, power loss): a
        // system with Task Manager blocked must never survive a restart.
        RestoreSystemSettings();
        // The process may end here without reaching the finally block, so settings are restored
        // inside the handler.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            CrashLog.Write("AppDomain", e.ExceptionObject as Exception);
            RestoreSystemSettings();
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.Write("Task", e.Exception);
            // Marking it observed means these exceptions are only logged.
            e.SetObserved();
        };
        // On one normal exit, restore runs from several handlers and the finally block, so it must
        // cope with being repeated.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RestoreSystemSettings();
        // This must run before BuildAvaloniaApp, which reads SafeGraphics.
        StartupGuard.Begin(args);
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Main", ex);
            StartupGuard.ReportFatal(ex); // arms safe-graphics for the next launch
            throw;
        }
        finally
        {
            RestoreSystemSettings();
        }
    }

    // Best-effort return of shared per-user state.
    internal static void RestoreSystemSettings()
    {
        // Every failure is swallowed so restore neither replaces the exception being handled nor
        // stops the handlers that follow.
        try
        {
            LockdownRegistry.Restore();
            // Engage may have hidden the taskbar; a dead session can't show it again.
            if (OperatingSystem.IsWindows())
            {
                Lockdown.Win32.ShowTaskbar(true);
            }
            if (OperatingSystem.IsMacOS())
            {
                MacDefaults.Restore();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("RestoreSystemSettings", ex);
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

        // A previous launch died in graphics init: skip the GPU path for
        // this launch; a clean launch clears the mark.
        if (StartupGuard.SafeGraphics)
        {
            // Each list holds a single entry, which leaves no GPU mode to fall back to.
            builder = builder.With(new Win32PlatformOptions
            {
                RenderingMode = [Win32RenderingMode.Software],
                CompositionMode = [Win32CompositionMode.RedirectionSurface]
            });
        }

        return builder;
    }
}
