/*
 * Exercises the whole main window against StandIn servers. Each window opens as the app would,
 * reading a server-info file copied to the imported location, and signs in through its LoginView.
 * The tests then check what replaces the sign-in view and whether the window is kept topmost.
 * Helpers come from LoginViewTests through a static import, and UntilAsync pumps the dispatcher
 * while network calls finish. Topmost is checked for a student's exam screen, for a teacher, with
 * lockdown turned off, for a pack's policy, and after a return to sign-in.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ExamSystem.Client.Services;
using ExamSystem.Client.Views;
using static ExamSystem.Tests.LoginViewTests;

namespace ExamSystem.Tests;

public class MainWindowTests
{
    public MainWindowTests() => LoginTexts.Current = "en";

    /// <summary>The window as the app opens it, beside the stand-in's server-info file.</summary>
    internal static MainWindow Open(StandIn server)
    {
        // The copy overwrites the imported path, so each new MainWindow reads the current test's
        // server-info file rather than one left behind by an earlier test.
        Directory.CreateDirectory(Path.GetDirectoryName(ServerInfoSource.ImportedPath)!);
        File.Copy(server.InfoPath, ServerInfoSource.ImportedPath, overwrite: true);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    internal static void SignIn(MainWindow window, string account, string password, bool teacher = false)
    {
        var login = (LoginView)window.Content!;
        if (teacher) Click(login, "TeacherTab");
        Type(login, "ExamCodeBox", "EX1");
        Type(login, "EmailBox", account);
        Type(login, "PasswordBox", password);
        Click(login, "LoginButton");
    }

    internal static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    [AvaloniaFact]
    public async Task A_student_gets_the_packs_screen_and_is_back_at_sign_in_when_the_session_is_lost()
    {
        await using var server = await StandIn.StartAsync("--ScreenPack", StandIn.PackPath, "--AccessTokenSeconds", "1");
        var window = Open(server);

        SignIn(window, "s1", "pass1");
        // This text appears once the pack screen lists the paper, which shows the student got past
        // sign-in.
        await UntilAsync(() => All<TextBlock>(window).Any(t => t.Text == "English Speaking (demo)\nPaper P1 · 10 minutes"));
        Assert.True(window.Topmost);

        // A second client signs in as s1 and logs out, then the test waits 1.3 seconds, longer
        // than the 1-second token lifetime set above. Pressing Finish after this must return the
        // window to sign-in.
        var elsewhere = await server.SignInAsync();
        await elsewhere.LogoutAsync();
        await Task.Delay(1300);
        All<Button>(window).Single(b => Equals(b.Content, "Finish")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await UntilAsync(() => window.Content is LoginView);
        Assert.False(window.Topmost);
    }

    [AvaloniaFact]
    public async Task A_teachers_window_and_one_signed_in_with_lockdown_off_stay_beneath_others()
    {
        await using var server = await StandIn.StartAsync("--ScreenPack", StandIn.PackPath);
        var teacher = Open(server);
        SignIn(teacher, "t1", "teach1", teacher: true);
        await UntilAsync(() => All<TextBlock>(teacher).Any(t => t.Text == "Your rooms"));
        Assert.False(teacher.Topmost);

        await using var relaxed = await StandIn.StartAsync("--ScreenPack", StandIn.PackPath, "--Lockdown", "false");
        var student = Open(relaxed);
        SignIn(student, "s1", "pass1");
        await UntilAsync(() => All<Button>(student).Any(b => Equals(b.Content, "Finish")));
        Assert.False(student.Topmost);
    }

    [AvaloniaFact]
    public void The_packs_policy_can_keep_a_teacher_on_top_until_release()
    {
        var window = new Window();
        window.Show();

        // Engaging lockdown for the Teacher role with a policy-bearing pack sets Topmost, and
        // Release clears it again.
        Lockdown.Engage(window, new LockdownPolicyTests.PackWithPolicy(), "Teacher");
        Assert.True(window.Topmost);

        Lockdown.Release(window);
        Assert.False(window.Topmost);
    }

    [AvaloniaFact]
    public async Task A_pack_that_does_not_load_is_explained_and_the_user_signed_out()
    {
        // This server is started without --ScreenPack, so it has no exam screen to serve and the
        // sign-in ends in a dialog owned by the window.
        await using var server = await StandIn.StartAsync();
        var window = Open(server);

        SignIn(window, "s1", "pass1");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var dialog = window.OwnedWindows[0];
        Assert.Contains(All<TextBlock>(dialog), t => t.Text!.StartsWith("Could not download the exam screen from the server"));
        All<Button>(dialog).Single(b => Equals(b.Content, "OK")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Pressing OK closes the dialog, and the window must then be back at LoginView.
        await UntilAsync(() => window.OwnedWindows.Count == 0);
        Assert.IsType<LoginView>(window.Content);
    }
}
