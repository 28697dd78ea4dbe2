using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Threading;

namespace ExamSystem.Client.Services;

/// <summary>
/// The machine's lockdown while the exam screens are up, and the names it works with: Windows
/// process names without ".exe", and macOS bundle ids.
/// </summary>
public static class Lockdown
{
    /// <summary>Never left running during an exam: system tools, remote control, recording and chat.</summary>
    public static readonly IReadOnlyList<string> Blocklist =
    [
        "Taskmgr", "cmd", "powershell", "pwsh", "regedit", "mmc",
        "TeamViewer", "AnyDesk", "obs64", "SnippingTool", "ScreenClippingHost", "Discord",
    ];

    /// <summary>What a teacher may keep open beside the marking screens.</summary>
    public static readonly IReadOnlyList<string> TeacherAllowedProcesses =
    [
        "notepad", "CalculatorApp", "EXCEL", "WINWORD",
    ];

    public static readonly IReadOnlyList<string> TeacherAllowedMacApps =
    [
        "com.apple.calculator", "com.apple.TextEdit", "com.microsoft.Excel", "com.microsoft.Word",
    ];

    /// <summary>The shell and input processes that own windows and must never be killed.</summary>
    public static readonly IReadOnlyList<string> TeacherProtectedProcesses =
    [
        "explorer", "dwm", "csrss", "winlogon", "sihost", "ctfmon", "TextInputHost",
        "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "LockApp",
    ];

    /// <summary>Shell windows left as they are rather than minimized: taskbar, start menu, input.</summary>
    public static readonly IReadOnlyList<string> TeacherAllowedShellHosts =
    [
        "explorer", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "TextInputHost",
    ];

    private static DispatcherTimer? _tick;

    /// <summary>Locks the machine down by the pack's policy for this role, sweeping every couple of seconds.</summary>
    public static void Engage(Window window, object? pack, string? role)
    {
        _tick?.Stop();
        var policy = LockdownPolicy.Resolve(pack, role);
        window.Topmost = policy.Topmost;
        if (OperatingSystem.IsWindows())
        {
            LockdownRegistry.Disable();
            if (!policy.KeepTaskbar) Win32.ShowTaskbar(false);
        }
        else if (OperatingSystem.IsMacOS())
        {
            MacKiosk.Apply(window, LockdownPolicy.IsTeacherRole(role), policy.Topmost);
            MacDefaults.Disable();
            MacApps.CloseOthers(policy.ClosesMacApp);
        }

        _tick = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) =>
        {
            if (OperatingSystem.IsWindows()) Win32.Sweep(policy, window);
            else if (OperatingSystem.IsMacOS()) MacApps.Sweep(policy.ClosesMacApp);
        });
        _tick.Start();
    }

    /// <summary>Gives the machine back: the exam screens have closed.</summary>
    public static void Release(Window window)
    {
        if (_tick is null) return;
        _tick.Stop();
        _tick = null;
        window.Topmost = false;
        if (OperatingSystem.IsMacOS()) MacKiosk.Release(window);
        Program.RestoreSystemSettings();
    }

    [SupportedOSPlatform("windows")]
    internal static class Win32
    {
        public static void ShowTaskbar(bool show)
        {
            try
            {
                // The main taskbar and one on each further display.
                foreach (var name in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
                    for (var bar = FindWindowEx(0, 0, name, null); bar != 0; bar = FindWindowEx(0, bar, name, null))
                        ShowWindow(bar, show ? Show : Hide);
            }
            catch (Exception ex)
            {
                CrashLog.Write("Lockdown.ShowTaskbar", ex);
            }
        }

        /// <summary>Kills what the policy names, then minimizes the other windows it does not leave.</summary>
        public static void Sweep(LockdownPolicy policy, Window window)
        {
            var own = Environment.ProcessId;
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (policy.ShouldKill(process.ProcessName, process.MainWindowHandle != 0, process.Id, own))
                            process.Kill();
                    }
                    catch (Exception ex)
                    {
                        // Gone already, or not ours to end.
                        CrashLog.Write("Lockdown.Kill", ex);
                    }
                }
            }

            try
            {
                var ownWindow = window.TryGetPlatformHandle()?.Handle ?? 0;
                EnumWindows((handle, _) =>
                {
                    if (handle == ownWindow || !IsWindowVisible(handle) || IsIconic(handle)) return true;
                    GetWindowThreadProcessId(handle, out var pid);
                    if (pid == own) return true;
                    try
                    {
                        using var owner = Process.GetProcessById(pid);
                        if (!policy.LeavesWindow(owner.ProcessName)) ShowWindow(handle, Minimize);
                    }
                    catch (ArgumentException)
                    {
                        // The process ended between the two calls.
                    }
                    return true;
                }, 0);
            }
            catch (Exception ex)
            {
                CrashLog.Write("Lockdown.Minimize", ex);
            }
        }

        private const int Hide = 0, Show = 5, Minimize = 6;

        private delegate bool EnumWindowsProc(nint handle, nint state);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint state);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint handle);
        [DllImport("user32.dll")] private static extern bool ShowWindow(nint handle, int command);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(nint handle, out int processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint after, string className, string? windowName);
    }
}
