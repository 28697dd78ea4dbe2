using System;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.IO;
using Avalonia;

namespace ExamSystem.Client.Services;

/// <summary>
/// Safety net for the exam app.
///
/// Avalonia's own startup-failure dialog shows hex error codes, and if the crash
/// happens before its window can start the candidate sees nothing at all. Here the
/// failure becomes a plain message and a saved report, never a hex code.
///
/// It also catches the quiet failure mode: the process exits before any managed
/// code runs — a bad runtimeconfig.json, a broken or missing native
/// library — or the window opens but paints nothing. A marker written at the start
/// is removed only once startup completes, so a launch that reaches neither leaves
/// the marker behind and the next one starts in safe graphics mode.
/// </summary>
internal static class StartupGuard
{
    /// <summary>
    /// These are the Win32 error icon and topmost flags, so the box is not hidden behind other
    /// windows.
    /// </summary>
    private const uint MessageBoxOkError = 0x00000010 | 0x00040000;

    private static string MarkerPath => System.IO.Path.Combine(LocalStore.AppFolder, "startup.pending");
    private static string SafeFlagPath => System.IO.Path.Combine(LocalStore.AppFolder, "graphics-safe.flag");

    /// <summary>True when this run draws with Avalonia's software renderer instead of the GPU.</summary>
    public static bool SafeGraphics { get; private set; }

    /// <summary>Call this first, before anything that can fail.</summary>
    public static void Begin(string[] args)
    {
        try
        {
            // --gpu puts the GPU back for good (use it when this flag was set by
            // mistake, or once a driver fault has been fixed).
            if (args.Any(a => string.Equals(a, "--gpu", StringComparison.OrdinalIgnoreCase)))
            {
                // Deleting the flag only sticks when no marker is left and --safe-graphics is not
                // also given. Otherwise the flag is written again a few lines below, in this same
                // call.
                TryDelete(SafeFlagPath);
            }

            var forcedSafe = args.Any(a => string.Equals(a, "--safe-graphics", StringComparison.OrdinalIgnoreCase));
            // The marker is read before this run writes its own, so only a marker left by an
            // earlier launch counts as a failure.
            var previousFailed = File.Exists(MarkerPath);

            // The flag outlives this run. Only --gpu removes it, so after one failed start every
            // later launch stays in safe mode.
            if (forcedSafe || previousFailed)
            {
                Directory.CreateDirectory(LocalStore.AppFolder);
                File.WriteAllText(SafeFlagPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — " +
                    (forcedSafe ? "--safe-graphics" : "the previous start did not reach the window"));
            }

            // Safe mode applies only on Windows. On other systems the flag can exist but is
            // ignored.
            SafeGraphics = OperatingSystem.IsWindows() && File.Exists(SafeFlagPath);

            Directory.CreateDirectory(LocalStore.AppFolder);
            // Succeeded deletes this marker. If the process dies first, the next Begin finds the
            // marker.
            File.WriteAllText(MarkerPath, DateTime.Now.ToString("O"));
        }
        catch (Exception)
        {
            // The safety net must never be the thing that stops the app from starting.
        }
    }

    /// <summary>Call this after Avalonia has its window up.</summary>
    public static void Succeeded() => TryDelete(MarkerPath);

    /// <summary>Shows why the app could not open. A message box rather than an Avalonia window, because the failure may be in Avalonia itself.</summary>
    public static void ReportFatal(Exception exception)
    {
        // MessageBoxW comes from user32, so on other systems nothing is shown.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var text =
                "The exam app could not start on this computer.\n\n" +
                exception.GetType().Name + ": " + exception.Message + "\n\n" +
                "A report was saved to:\n" + CrashLog.FilePath + "\n\n" +
                "Open the app again — it will start in safe graphics mode. " +
                "If it still does not open, show this message to your invigilator.";

            // A zero owner handle means the box has no parent window, which is needed when no
            // window may exist yet.
            MessageBoxW(IntPtr.Zero, text, "Speaking Examination", MessageBoxOkError);
        }
        catch (Exception)
        {
            // Nowhere left to report to. The crash log already holds the detail.
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Failures are swallowed so that cleanup can never stop startup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }
}
