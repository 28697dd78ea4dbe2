/*
 * Creates the main window, reports a successful start once it opens, and restores system settings
 * on every shutdown route. Unhandled UI-thread exceptions are logged and shown in a crash window
 * instead of ending the app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using ExamSystem.Client.Services;
using ExamSystem.Client.Views;

namespace ExamSystem.Client;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // Startup counts as succeeded only once the window has actually opened, not when it is
            // constructed.
            desktop.MainWindow.Opened += (_, _) => StartupGuard.Succeeded();
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Put the machine back however it went down: quit, logout, or SIGTERM.
            desktop.ShutdownRequested += (_, _) => Program.RestoreSystemSettings();
            desktop.Exit += (_, _) => Program.RestoreSystemSettings();
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                CrashLog.Write("UI", e.Exception);
                // Marking the exception handled keeps the UI thread running.
                e.Handled = true;
                try
                {
                    var crash = new CrashWindow(e.Exception);
                    // The crash window uses the main window as its owner only while that window is
                    // visible; otherwise it is shown on its own, topmost.
                    if (desktop.MainWindow is { IsVisible: true } main)
                    {
                        ConfirmDialog.ShowWindow(crash, main);
                    }
                    else
                    {
                        ConfirmDialog.ShowWindow(crash);
                    }
                }
                catch (Exception nested)
                {
                    // A failure while showing the crash window is only logged, so the handler
                    // itself does not throw.
                    CrashLog.Write("CrashWindow", nested);
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
