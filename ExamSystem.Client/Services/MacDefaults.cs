/*
 * Disable and Restore are a pair linked by a marker file in the backup folder. Disable exports the
 * three domains only when the marker is absent, so a second Disable cannot overwrite the saved
 * originals with already-disabled values. Restore does nothing until the marker exists. Every
 * change goes through Run, which starts /usr/bin/defaults or killall and swallows its own errors.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace ExamSystem.Client.Services;

/// <summary>
/// Turns off the macOS gestures a student could otherwise use to leave the kiosk: the Mission Control,
/// App Exposé, Show Desktop and Launchpad gestures and the trackpad swipe and pinch gestures. It writes a
/// few Dock and trackpad defaults, exports the prior values under the app's data folder first and imports
/// that copy again on restore.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacDefaults
{
    /// <summary>
    /// The Dock domain must stay first: Disable skips the first entry when it writes the trackpad
    /// keys.
    /// </summary>
    private static readonly string[] Domains =
    [
        "com.apple.dock",
        "com.apple.AppleMultitouchTrackpad",
        "com.apple.driver.AppleBluetoothMultitouch.trackpad"
    ];

    private static readonly (string Key, string Type, string Value)[] DockKeys =
    [
        ("showMissionControlGestureEnabled", "-bool", "false"),
        ("showAppExposeGestureEnabled", "-bool", "false"),
        ("showDesktopGestureEnabled", "-bool", "false"),
        ("showLaunchpadGestureEnabled", "-bool", "false")
    ];

    private static readonly string[] TrackpadKeys =
    [
        "TrackpadThreeFingerHorizSwipeGesture",
        "TrackpadFourFingerHorizSwipeGesture",
        "TrackpadThreeFingerVertSwipeGesture",
        "TrackpadFourFingerVertSwipeGesture",
        "TrackpadFourFingerPinchGesture"
    ];

    private static string BackupFolder => Path.Combine(LocalStore.AppFolder, "mac-gesture-backup");

    private static string MarkerFile => Path.Combine(BackupFolder, "applied.marker");

    public static void Disable()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            // Exports run before any write, so the backup holds the values from before Disable.
            if (!File.Exists(MarkerFile))
            {
                Directory.CreateDirectory(BackupFolder);
                foreach (var domain in Domains)
                {
                    Run("/usr/bin/defaults", ["export", domain, Path.Combine(BackupFolder, domain + ".plist")]);
                }
                File.WriteAllText(MarkerFile, DateTimeOffset.UtcNow.ToString("O"));
            }

            foreach (var (key, type, value) in DockKeys)
            {
                Run("/usr/bin/defaults", ["write", "com.apple.dock", key, type, value]);
            }

            // Each trackpad gesture key in both trackpad domains is written as the integer 0.
            foreach (var domain in Domains.Skip(1))
            {
                foreach (var key in TrackpadKeys)
                {
                    Run("/usr/bin/defaults", ["write", domain, key, "-int", "0"]);
                }
            }

            // Restarting the Dock makes it pick up the new gesture values.
            Run("/usr/bin/killall", ["Dock"]);
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacDefaults.Disable", ex);
        }
    }

    public static void Restore()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            if (!File.Exists(MarkerFile))
            {
                return;
            }

            foreach (var domain in Domains)
            {
                var backup = Path.Combine(BackupFolder, domain + ".plist");
                // A domain whose export file is missing is left unchanged.
                if (File.Exists(backup))
                {
                    Run("/usr/bin/defaults", ["import", domain, backup]);
                }
            }

            Run("/usr/bin/killall", ["Dock"]);
            // The marker is removed only after the imports, so the next Disable takes a fresh
            // backup.
            File.Delete(MarkerFile);
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacDefaults.Restore", ex);
        }
    }

    /// <summary>
    /// ArgumentList passes each argument as is, so paths need no quoting.
    /// </summary>
    private static void Run(string file, string[] args)
    {
        try
        {
            var info = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info);
            // Waits at most 5 seconds and never checks the exit code, so callers cannot tell
            // whether a command succeeded.
            process?.WaitForExit(5000);
        }
        catch
        {
        }
    }
}
