/*
 * Puts an Avalonia window into kiosk mode on macOS and takes it out again by sending AppKit
 * messages to the shared NSApplication and the window's NSWindow. Apply picks a presentation mask
 * and window level for student or teacher mode and checks the mask. It saves the previous AppKit
 * values only on its first call, then applies the new ones. Release puts those values back, or
 * defaults where none were saved, and clears all state. The static fields are shared by every
 * call, so Apply and Release must be paired, and each public method does nothing off macOS or off
 * the Avalonia UI thread.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ExamSystem.Client.Services;

/// <summary>
/// AppKit calls for kiosk mode. Avalonia has no equivalent, so the raw libobjc entry point sends
/// messages to the window's own NSWindow and the shared NSApplication. NSApplication ties its
/// presentation options to the main thread, where the Avalonia dispatcher already lives.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKiosk
{
    /// <summary>
    /// True from the first Apply that passes the mask check until Release, even when no
    /// NSApplication or NSWindow was found.
    /// </summary>
    internal static bool Engaged => _applied;
    internal static bool LiftedAboveMenuBar => _liftedAboveMenuBar;

    /// <summary>
    /// Status bar level 25 sits above the menu bar and above normal and floating windows.
    /// </summary>
    internal const long KioskLevel = StatusWindowLevel;
    internal const long NormalLevel = 0;

    /// <summary>
    /// Values saved by the first Apply; null means nothing was saved, and Release then falls back
    /// to defaults.
    /// </summary>
    private static ulong? _prevPresentation;
    private static ulong? _prevBehavior;
    private static long? _prevLevel;
    private static ulong? _prevSharing;
    private static bool _applied;
    private static bool _liftedAboveMenuBar;

    /// <summary>
    /// -[NSApplication setPresentationOptions:] raises an Objective-C exception for combinations AppKit
    /// rejects, which would take the process down; reject those combinations before the call is made.
    /// </summary>
    internal static bool IsValidPresentationMask(ulong m)
    {
        bool Has(ulong bit) => (m & bit) != 0;

        // An option cannot be both hidden and auto-hidden; the checks below also tie menu bar
        // hiding and the disable bits to some form of Dock hiding.
        if (Has(AutoHideDock) && Has(HideDock)) return false;
        if (Has(AutoHideMenuBar) && Has(HideMenuBar)) return false;
        var anyDock = Has(HideDock) || Has(AutoHideDock);
        if (Has(HideMenuBar) && !Has(HideDock)) return false;
        if (Has(AutoHideMenuBar) && !anyDock) return false;
        if ((Has(DisableProcessSwitching) || Has(DisableForceQuit) || Has(DisableSessionTermination) ||
             Has(FullScreenNone)) &&
            !anyDock)
        {
            return false;
        }

        if (Has(AutoHideToolbar))
        {
            // Requires full screen; the menu bar alternative must be enabled to auto-hide.
            if (!Has(FullScreen) || !Has(AutoHideMenuBar))
            {
                return false;
            }
        }

        if (Has(DisableCursorLocationAssistance) && !Has(FullScreen))
        {
            return false;
        }

        // Example: KioskPresentation sets HideDock with HideMenuBar and has no toolbar or cursor
        // bits, so every check passes; TeacherPresentation passes because AutoHideDock alone
        // satisfies anyDock.
        return true;
    }

    /// <summary>
    /// Raises or lowers the window only. Presentation options (menu bar / Dock hiding) stay as they are.
    /// </summary>
    public static void SetLevel(Avalonia.Controls.Window window, long level)
    {
        // A call from another thread returns without doing anything, so callers must dispatch to
        // the UI thread first.
        if (!OperatingSystem.IsMacOS() || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        try
        {
            var nsWindow = NsWindow(window);
            if (nsWindow != IntPtr.Zero)
            {
                // Only the level changes; the saved values are untouched, so Release still
                // restores what Apply saved.
                MsgSendSetNInt(nsWindow, Sel("setLevel:"), level);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacKiosk.SetLevel", ex);
        }
    }

    /// <summary>
    /// Keeps the window out of screen capture by setting its NSWindow.sharingType to none.
    /// </summary>
    public static void ExcludeFromCapture(Avalonia.Controls.Window window)
    {
        if (!OperatingSystem.IsMacOS() || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        try
        {
            var nsWindow = NsWindow(window);
            if (nsWindow != IntPtr.Zero)
            {
                MsgSendSetNUInt(nsWindow, Sel("setSharingType:"), SharingNone);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacKiosk.ExcludeFromCapture", ex);
        }
    }

    /// <summary>
    /// Student kiosk mode hides the Dock and menu bar and lifts the window to the status bar level.
    /// Teacher mode auto-hides the Dock and keeps the window floating or at the normal level.
    /// Both modes keep the window out of full screen and out of screen capture.
    /// </summary>
    public static void Apply(Avalonia.Controls.Window window, bool teacher = false, bool topmost = true)
    {
        if (!OperatingSystem.IsMacOS() || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        var presentation = teacher ? TeacherPresentation : KioskPresentation;
        // Example: student mode gives level 25, teacher with topmost gives 3 (floating), teacher
        // without gives 0.
        var nsLevel = teacher
            ? (topmost ? FloatingWindowLevel : NormalLevel)
            : KioskLevel;
        // An invalid mask makes Apply a no-op that leaves every field as it was.
        if (!IsValidPresentationMask(presentation))
        {
            return;
        }

        try
        {
            var app = SharedApp();
            if (app != IntPtr.Zero)
            {
                // Only the first Apply saves previous values, so switching modes before Release
                // still restores the values from before kiosk mode.
                if (!_applied)
                {
                    _prevPresentation = MsgSendGetNUInt(app, Sel("presentationOptions"));
                }

                MsgSendSetNUInt(app, Sel("setPresentationOptions:"), presentation);
            }

            var nsWindow = NsWindow(window);
            if (nsWindow != IntPtr.Zero)
            {
                if (!_applied)
                {
                    _prevLevel = MsgSendGetNInt(nsWindow, Sel("level"));
                    _prevBehavior = MsgSendGetNUInt(nsWindow, Sel("collectionBehavior"));
                    _prevSharing = MsgSendGetNUInt(nsWindow, Sel("sharingType"));
                }

                // The collection behavior is replaced, not combined, by FullScreenNone, which
                // keeps the window out of native full screen.
                MsgSendSetNUInt(nsWindow, Sel("setCollectionBehavior:"), FullScreenNone);
                MsgSendSetNInt(nsWindow, Sel("setLevel:"), nsLevel);
                MsgSendSetNUInt(nsWindow, Sel("setSharingType:"), SharingNone);
            }

            _applied = true;
            // Teacher mode stays at floating or normal level, so only student mode counts as
            // lifted above the menu bar.
            _liftedAboveMenuBar = !teacher;
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacKiosk.Apply", ex);
        }
    }

    public static void Release(Avalonia.Controls.Window window)
    {
        if (!OperatingSystem.IsMacOS() || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        try
        {
            var app = SharedApp();
            if (app != IntPtr.Zero)
            {
                // Without a saved value, 0 means no presentation options.
                MsgSendSetNUInt(app, Sel("setPresentationOptions:"), _prevPresentation ?? 0);
            }

            var nsWindow = NsWindow(window);
            if (nsWindow != IntPtr.Zero)
            {
                MsgSendSetNInt(nsWindow, Sel("setLevel:"), _prevLevel ?? NormalLevel);
                MsgSendSetNUInt(nsWindow, Sel("setCollectionBehavior:"), _prevBehavior ?? 0);
                MsgSendSetNUInt(nsWindow, Sel("setSharingType:"), _prevSharing ?? 1); // NSWindowSharingReadOnly
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("MacKiosk.Release", ex);
        }
        finally
        {
            // State is cleared even when an AppKit call failed, so the next Apply saves fresh
            // values.
            _applied = false;
            _liftedAboveMenuBar = false;
            _prevPresentation = _prevBehavior = null;
            _prevLevel = null;
            _prevSharing = null;
        }
    }

    // NSApplicationPresentationOptions (AppKit).
    private const ulong AutoHideDock = 1 << 0;
    private const ulong HideDock = 1 << 1;
    private const ulong AutoHideMenuBar = 1 << 2;
    private const ulong HideMenuBar = 1 << 3;
    private const ulong DisableAppleMenu = 1 << 4;
    private const ulong DisableProcessSwitching = 1 << 5;
    private const ulong DisableForceQuit = 1 << 6;
    private const ulong DisableSessionTermination = 1 << 7;
    private const ulong DisableHideApplication = 1 << 8;
    private const ulong DisableMenuBarTransparency = 1 << 9;
    private const ulong FullScreen = 1 << 10;
    private const ulong AutoHideToolbar = 1 << 11;
    private const ulong DisableCursorLocationAssistance = 1 << 12;

    /// <summary>
    /// Student mask: hides the Dock and menu bar and disables the Apple menu, process switching,
    /// Force Quit, session termination and hiding the app.
    /// </summary>
    internal const ulong KioskPresentation =
        HideDock | HideMenuBar | DisableAppleMenu | DisableProcessSwitching |
        DisableForceQuit | DisableSessionTermination | DisableHideApplication;

    /// <summary>
    /// Teacher mask: the Dock only auto-hides and the menu bar stays, with the same actions
    /// disabled.
    /// </summary>
    internal const ulong TeacherPresentation =
        AutoHideDock | DisableAppleMenu | DisableProcessSwitching | DisableForceQuit |
        DisableSessionTermination | DisableHideApplication;

    // NSWindowCollectionBehaviorFullScreenNone (AppKit).
    private const ulong FullScreenNone = 1 << 9;

    // Window levels and sharing type (AppKit).
    private const long StatusWindowLevel = 25;             // NSWindow.Level.statusBar
    private const long FloatingWindowLevel = 3;            // NSWindow.Level.floating
    private const ulong SharingNone = 0;                   // NSWindow.SharingType.none

    private const string Objc = "/usr/lib/libobjc.dylib";

    [DllImport(Objc, CharSet = CharSet.Ansi)] private static extern IntPtr objc_getClass(string name);
    [DllImport(Objc, CharSet = CharSet.Ansi)] private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// Each objc_msgSend declaration fixes one return and argument shape; ulong and long match
    /// NSUInteger and NSInteger on 64-bit macOS.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr MsgSendRet(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern ulong MsgSendGetNUInt(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern long MsgSendGetNInt(IntPtr receiver, IntPtr selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgSendSetNUInt(IntPtr receiver, IntPtr selector, ulong arg1);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgSendSetNInt(IntPtr receiver, IntPtr selector, long arg1);

    private static IntPtr SharedApp()
    {
        var nsApplication = objc_getClass("NSApplication");
        // Returns zero when NSApplication is not registered, and callers then skip the application
        // calls.
        return nsApplication == IntPtr.Zero ? IntPtr.Zero : MsgSendRet(nsApplication, Sel("sharedApplication"));
    }

    /// <summary>
    /// Zero when the platform handle is null or not the macOS one; each caller then skips its
    /// NSWindow calls.
    /// </summary>
    private static IntPtr NsWindow(Avalonia.Controls.Window window) =>
        window.TryGetPlatformHandle() is Avalonia.Platform.IMacOSTopLevelPlatformHandle handle
            ? handle.NSWindow
            : IntPtr.Zero;

    /// <summary>
    /// sel_registerName returns the same selector for the same name on every call, so looking it up
    /// each time gives the same result.
    /// </summary>
    private static IntPtr Sel(string name) => sel_registerName(name);
}
