/*
 * Closes other regular foreground apps on macOS by walking NSWorkspace's list of running
 * applications, leaving Finder, the kiosk's own bundle and any bundle the caller's predicate
 * rejects. CloseOthers makes a polite pass, waits, then force-quits whatever still matches. Sweep
 * is meant to run repeatedly and escalates across calls through _askedLastSweep, which CloseOthers
 * clears. Terminate does the filtering and messaging for both, and errors are logged to CrashLog
 * rather than thrown.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ExamSystem.Client.Services;

/// <summary>
/// Sweeps regular foreground apps, leaving the kiosk and Finder in place. Close requests go through
/// NSRunningApplication so unsaved documents can ask to save before quitting.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacApps
{
    /// <summary>
    /// Bundle identifiers that are never closed, compared case-insensitively with each app's
    /// bundleIdentifier.
    /// </summary>
    private static readonly string[] Keep =
    [
        "com.apple.finder",
        "vn.edu.examsystem.client"
    ];

    /// <summary>
    /// Process ids sent a quit request by the previous Sweep; any of them still running and
    /// matching on the next Sweep is force-quit instead of asked again.
    /// </summary>
    private static HashSet<int> _askedLastSweep = new();

    /// <summary>Returns how many apps were asked to quit before the forced pass.</summary>
    public static int CloseOthers(Func<string, bool> shouldClose)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return 0;
        }

        _askedLastSweep = new HashSet<int>();

        try
        {
            var self = Environment.ProcessId;
            // The first pass forces nothing, so each matching app only gets terminate and a chance
            // to show its save prompt; the count is of apps asked, not of apps that quit.
            var remaining = Terminate(self, shouldClose, _ => false).Count;
            if (remaining == 0)
            {
                return 0;
            }

            // Give apps a moment to quit on their own before forcing the rest.
            Thread.Sleep(1200);
            // The second pass forces every matching app still listed. The caller's thread is
            // blocked for the 1.2 second wait plus both passes.
            Terminate(self, shouldClose, _ => true);
            return remaining;
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacApps.CloseOthers", ex);
            return 0;
        }
    }

    /// <summary>A lightweight background pass for apps that open while kiosk mode is active.</summary>
    public static void Sweep(Func<string, bool> shouldClose)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            var asked = _askedLastSweep;
            // Example: one sweep asks pid 500 to quit and stores {500}. If 500 is still running at
            // the next sweep it is force-quit, while a newly opened pid 600 only gets a polite
            // request and is remembered for the sweep after.
            _askedLastSweep = Terminate(Environment.ProcessId, shouldClose, asked.Contains);
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacApps.Sweep", ex);
        }
    }

    /// <summary>Asks matching regular apps to quit, force-quitting those for which force returns true.</summary>
    private static HashSet<int> Terminate(int myPid, Func<string, bool> shouldClose, Func<int, bool> force)
    {
        var remaining = new HashSet<int>();
        var workspaceClass = objc_getClass("NSWorkspace");
        if (workspaceClass == IntPtr.Zero)
        {
            return remaining;
        }

        // The NSWorkspace results are autoreleased objects; popping the pool in finally frees them
        // at the end of each pass.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var workspace = MsgSend(workspaceClass, Sel("sharedWorkspace"));
            if (workspace == IntPtr.Zero)
            {
                return remaining;
            }

            var apps = MsgSend(workspace, Sel("runningApplications"));
            if (apps == IntPtr.Zero)
            {
                return remaining;
            }

            var count = (long)MsgSendNInt(apps, Sel("count"));
            if (count <= 0)
            {
                return remaining;
            }

            var terminate = Sel("terminate");
            var forceTerminate = Sel("forceTerminate");
            for (long i = 0; i < count; i++)
            {
                var app = MsgSendIndex(apps, Sel("objectAtIndex:"), (nint)i);
                // Only apps with the regular activation policy, the ones shown in the Dock, are
                // touched; agents and background processes are skipped.
                if (app == IntPtr.Zero ||
                    (long)MsgSendNInt(app, Sel("activationPolicy")) != Regular)
                {
                    continue;
                }

                var pid = MsgSendInt32(app, Sel("processIdentifier"));
                if (pid <= 0 || pid == myPid)
                {
                    continue;
                }

                var bundleId = ReadString(app, "bundleIdentifier");
                if (bundleId is null || Keep.Contains(bundleId, StringComparer.OrdinalIgnoreCase) ||
                    !shouldClose(bundleId))
                {
                    continue;
                }

                // The BOOL reply is ignored, so the pid is recorded whether or not AppKit accepted
                // the request.
                MsgSendBool(app, force(pid) ? forceTerminate : terminate);
                remaining.Add(pid);
            }

            return remaining;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Returns null when either the property or its UTF-8 pointer is nil; otherwise the C string is
    /// copied into a managed string.
    /// </summary>
    private static string? ReadString(IntPtr target, string selector)
    {
        var nsString = MsgSend(target, Sel(selector));
        if (nsString == IntPtr.Zero)
        {
            return null;
        }

        var utf8 = MsgSend(nsString, Sel("UTF8String"));
        return utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }

    private static IntPtr Sel(string name) => sel_registerName(name);

    // NSApplicationActivationPolicyRegular = 0.
    private const long Regular = 0;

    private const string Objc = "/usr/lib/libobjc.dylib";

    [DllImport(Objc, CharSet = CharSet.Ansi)] private static extern IntPtr objc_getClass(string name);
    [DllImport(Objc, CharSet = CharSet.Ansi)] private static extern IntPtr sel_registerName(string name);
    [DllImport(Objc)] private static extern IntPtr objc_autoreleasePoolPush();
    [DllImport(Objc)] private static extern void objc_autoreleasePoolPop(IntPtr pool);

    /// <summary>
    /// objc_msgSend has no fixed signature, so each declaration fixes one return and argument
    /// shape; NSInteger and NSUInteger are 64-bit on macOS.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr MsgSend(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr MsgSendNInt(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr MsgSendIndex(IntPtr receiver, IntPtr selector, IntPtr index);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern int MsgSendInt32(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern byte MsgSendBool(IntPtr receiver, IntPtr selector);
}
