namespace ExamSystem.Client.Services;

/// <summary>
/// The names the lockdown works with: Windows process names without ".exe", and macOS bundle ids.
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
}
