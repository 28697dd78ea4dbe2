using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ExamSystem.Client.Services;

/// <summary>
/// Windows' virtual desktops.
///
/// The 125% check has to ask which desktop the exam window is on. A candidate
/// who has switched to another desktop must not be able to pass the check by
/// grading on a different desktop's resolution — and must not be told to "put
/// Windows back at 125%" when Windows is in fact at 125%.
///
/// This uses VirtualDesktopManager, a documented interface, by its well-known
/// coclass. Nothing here is undocumented: the version-specific interfaces that
/// other projects reverse-engineer are deliberately not used, since
/// they change every Windows release.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class VirtualDesktop
{
    private static readonly Guid ClsidVirtualDesktopManager =
        new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        /// <summary>
        /// COM calls these by vtable slot, not by name, so their order must not change. PreserveSig
        /// returns the HRESULT as a value instead of throwing it.
        /// </summary>
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out int onCurrentDesktop);

        [PreserveSig]
        int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);

        [PreserveSig]
        int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }

    /// <summary>
    /// Only a non-null manager is kept. A null from Create is not stored, so the next call tries
    /// Create again.
    /// </summary>
    private static IVirtualDesktopManager? _manager;

    /// <summary>
    /// True when <paramref name="window"/> is on a desktop other than the one the
    /// keyboard is on. False when it is here, and false when the API is missing —
    /// an old build, or a feature component that was removed. In either case the
    /// check carries on with the resolution it can see.
    /// </summary>
    public static bool IsOnAnotherDesktop(IntPtr window)
    {
        // A zero handle means there is no window yet, which is treated as being on this desktop.
        if (window == IntPtr.Zero) return false;

        try
        {
            var manager = _manager ?? (_manager = Create());
            if (manager is null) return false;

            var hr = manager.IsWindowOnCurrentVirtualDesktop(window, out var onCurrent);

            // A non-zero result — the window belongs to no managed desktop, say —
            // is not the same answer as "yes, it is on another one".
            if (hr != 0) return false;
            // onCurrent is a Win32 BOOL: zero means the window is not on the current desktop.
            return onCurrent == 0;
        }
        catch
        {
            _manager = null;   // do not keep trying through a broken interface
            return false;
        }
    }

    private static IVirtualDesktopManager? Create()
    {
        var type = Type.GetTypeFromCLSID(ClsidVirtualDesktopManager);
        // If activation fails, it throws into the caller's catch, which answers false.
        return type is null ? null : Activator.CreateInstance(type) as IVirtualDesktopManager;
    }
}
