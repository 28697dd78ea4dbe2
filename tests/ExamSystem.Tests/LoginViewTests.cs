/*
 * Drives the sign-in view in Avalonia's headless test platform. Each test shows a LoginView inside
 * a real Window, presses buttons and fills boxes by control name, then checks the texts and
 * visibility that result. Clicks are raised as routed events directly rather than as pointer
 * input. Steps that wait on the network are awaited by pumping the UI dispatcher until a condition
 * holds. Some tests sign in against a StandIn server or against a loopback port with nothing
 * listening.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ExamSystem.Client.Services;
using ExamSystem.Client.Views;
using ExamSystem.Contracts;

namespace ExamSystem.Tests;

public class LoginViewTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test and keeps
    /// the English strings asserted below. A test that switches language, such as the language-tab
    /// test, cannot carry its texts into the next one.
    /// </summary>
    public LoginViewTests() => LoginTexts.Current = "en";

    internal static LoginView Show(ClientSettings settings)
    {
        var view = new LoginView(new ApiClient(settings), settings);
        // The view is hosted in a shown window so that layout and size-dependent behaviour run. A
        // height of 760 keeps the welcome steps visible, which the short-window test relies on
        // before it shrinks the window to 600.
        new Window { Content = view, Width = 1000, Height = 760 }.Show();
        return view;
    }

    /// <summary>
    /// Because of the null-forgiving operator, a wrong control name surfaces later as a
    /// NullReferenceException where the result is used, not as a lookup failure here.
    /// </summary>
    internal static T Find<T>(LoginView view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>
    /// The click event is raised on the button itself, so its handlers start synchronously on the
    /// test thread. Any work they await on the network continues only when the dispatcher is
    /// pumped.
    /// </summary>
    internal static void Click(LoginView view, string name) =>
        Find<Button>(view, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    internal static void Type(LoginView view, string name, string text) => Find<TextBox>(view, name).Text = text;

    /// <summary>Runs the UI queue until done, for what awaits the network.</summary>
    internal static async Task UntilAsync(Func<bool> done)
    {
        // The loop runs at most 200 rounds with a 25 ms pause each, about five seconds before it
        // gives up. Each round runs the queued dispatcher jobs so that continuations posted back
        // to the UI thread can execute.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        // The condition is checked again after the loop so that a timeout fails the test here,
        // instead of letting later assertions read a half-finished state.
        Assert.True(done());
    }

    /// <summary>The error a sign-in ends with, once the form is usable again.</summary>
    internal static async Task<string> ErrorAsync(LoginView view)
    {
        // Waiting for both the visible error and a re-enabled sign-in button means the text read
        // is the one left once the form has left its busy state.
        await UntilAsync(() => Find<Border>(view, "ErrorBox").IsVisible && Find<Button>(view, "LoginButton").IsEnabled);
        return Find<TextBlock>(view, "ErrorText").Text!;
    }

    internal static string ClosedPortUrl()
    {
        // Binding to port 0 lets the OS pick a free loopback port. Stopping the listener at once
        // leaves a port number with nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [AvaloniaFact]
    public void Sign_in_asks_for_account_and_password_then_for_the_exam_code()
    {
        var view = Show(new ClientSettings());

        // With every box empty, the click fails validation inside the view and shows the error at
        // once, so no dispatcher pumping is needed.
        Click(view, "LoginButton");
        Assert.Equal("Please enter both your account and password.", Find<TextBlock>(view, "ErrorText").Text);
        Assert.True(Find<Border>(view, "ErrorBox").IsVisible);

        Type(view, "EmailBox", "s1");
        // A password of only spaces counts as missing and gets the same message as an empty one.
        Type(view, "PasswordBox", "   ");
        Click(view, "LoginButton");
        Assert.Equal("Please enter both your account and password.", Find<TextBlock>(view, "ErrorText").Text);

        Type(view, "PasswordBox", "pw");
        Click(view, "LoginButton");
        // StartsWith leaves room for whatever follows the first sentence of the exam-code message.
        Assert.StartsWith("Enter the exam code.", Find<TextBlock>(view, "ErrorText").Text);
    }

    [AvaloniaFact]
    public async Task Sign_in_without_a_server_says_unreachable_and_frees_the_form()
    {
        // The server address points at the closed port from ClosedPortUrl, so the sign-in request
        // has nothing to connect to.
        var view = Show(new ClientSettings { ServerUrl = ClosedPortUrl() });
        Type(view, "ExamCodeBox", "EX1");
        Type(view, "EmailBox", "s1");
        Type(view, "PasswordBox", "pw");

        Click(view, "LoginButton");

        Assert.StartsWith("Could not reach the exam server.", await ErrorAsync(view));
        Assert.True(Find<TextBox>(view, "EmailBox").IsEnabled);
        // SignInIdle and SignInBusy are the two states of the button's content, and after the
        // failure the idle one must be showing again.
        Assert.True(Find<Control>(view, "SignInIdle").IsVisible);
        Assert.False(Find<Control>(view, "SignInBusy").IsVisible);
    }

    [AvaloniaFact]
    public void Language_tabs_and_eye_switch_what_they_say()
    {
        var view = Show(new ClientSettings());
        // The empty-field error is triggered first so that the language switch can be seen
        // retranslating a message that is already on screen.
        Click(view, "LoginButton");

        // The second item of the language flyout switches every text asserted below, including the
        // error shown before the switch.
        var menu = (MenuFlyout)Find<Button>(view, "LanguageButton").Flyout!;
        ((MenuItem)menu.Items[1]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal("Kỳ thi Nói", Find<TextBlock>(view, "TitleText").Text);
        Assert.Equal("Đăng nhập", Find<TextBlock>(view, "SignInText").Text);
        Assert.Equal("Tiếng Việt", Find<TextBlock>(view, "LanguageText").Text);
        Assert.Equal("Vui lòng nhập cả tài khoản và mật khẩu.", Find<TextBlock>(view, "ErrorText").Text);

        Click(view, "TeacherTab");
        Assert.Contains("selected", Find<Button>(view, "TeacherTab").Classes);
        Assert.DoesNotContain("selected", Find<Button>(view, "StudentTab").Classes);
        // Switching to the teacher tab also hides the earlier error.
        Assert.False(Find<Border>(view, "ErrorBox").IsVisible);

        // Setting IsChecked directly, with no click, still reveals the password and swaps the two
        // eye icons.
        Find<ToggleButton>(view, "RevealButton").IsChecked = true;
        Assert.True(Find<TextBox>(view, "PasswordBox").RevealPassword);
        Assert.True(Find<Control>(view, "EyeShut").IsVisible);
        Assert.False(Find<Control>(view, "EyeOpen").IsVisible);
    }

    [AvaloniaFact]
    public void A_short_window_drops_the_welcome_steps()
    {
        var view = Show(new ClientSettings());
        var window = (Window)view.Parent!;
        // Running the pending jobs lets layout compute the size-dependent visibility before the
        // first check.
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<StackPanel>(view, "Steps").IsVisible);

        // Shrinking the window from 760 to 600 hides Steps and tightens the form's spacing to 8,
        // as the assertions below check.
        window.Height = 600;
        Dispatcher.UIThread.RunJobs();

        Assert.False(Find<StackPanel>(view, "Steps").IsVisible);
        Assert.Equal(8, Find<StackPanel>(view, "Form").Spacing);
    }

    [AvaloniaFact]
    public void Server_file_fills_the_picker_or_shows_its_error_and_the_address_box()
    {
        var listed = new ClientSettings();
        // A parsed file with two endpoints fills the picker with their names in order, and the
        // manual address panel stays hidden.
        listed.ApplyServerInfo(new ServerInfoLoad(new ServerInfoFile(
            [new ServerEndpointInfo("Hall A", "127.0.0.1", 1, null), new ServerEndpointInfo("Hall B", "127.0.0.1", 2, null)],
            "local", DateTimeOffset.Now, "tests"), "info.dat", null));
        var view = Show(listed);
        Assert.Equal(["Hall A", "Hall B"], (IEnumerable<string>)Find<ComboBox>(view, "ServerPicker").ItemsSource!);
        Assert.False(Find<StackPanel>(view, "ServerPanel").IsVisible);

        var broken = new ClientSettings();
        // This load carries no file, only an error message. The view shows the message with
        // "(file: info.dat)" appended, shows the address box, and hides the picker.
        broken.ApplyServerInfo(new ServerInfoLoad(null, "info.dat", "The configuration file has been tampered with."));
        view = Show(broken);
        Assert.Equal("The configuration file has been tampered with. (file: info.dat)", Find<TextBlock>(view, "ErrorText").Text);
        Assert.True(Find<StackPanel>(view, "ServerPanel").IsVisible);
        Assert.False(Find<StackPanel>(view, "ServerPickerPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task Signing_in_against_the_stand_in_says_why_not_or_raises_LoggedIn()
    {
        // await using disposes the in-process server when the test ends, even if an assertion
        // fails.
        await using var server = await StandIn.StartAsync();
        var view = Show(server.Settings);
        UserDto? signedIn = null;
        view.LoggedIn += user => signedIn = user;
        Type(view, "ExamCodeBox", "EX1");
        Type(view, "EmailBox", "s1");
        Type(view, "PasswordBox", "wrong");

        Click(view, "LoginButton");
        // The wrong password must end in the rejection message with the form usable again, so that
        // the second attempt can be made in the same view.
        Assert.Equal("Account or password is incorrect.", await ErrorAsync(view));

        Type(view, "PasswordBox", "pass1");
        Click(view, "LoginButton");
        // Success is observed only through the LoggedIn event, which carries the signed-in user.
        await UntilAsync(() => signedIn is not null);
        Assert.Equal("s1", signedIn!.Account);
    }

    [AvaloniaFact]
    public async Task The_picker_moves_off_a_dead_server_to_one_that_answers()
    {
        await using var server = await StandIn.StartAsync();
        var live = new Uri(server.Url);
        var dead = new Uri(ClosedPortUrl());
        var settings = new ClientSettings();
        // The dead endpoint is listed first, and the live one second.
        settings.ApplyServerInfo(new ServerInfoLoad(new ServerInfoFile(
            [new ServerEndpointInfo("Old hall", dead.Host, dead.Port, null), new ServerEndpointInfo("Stand-in", live.Host, live.Port, null)],
            "local", DateTimeOffset.Now, "tests"), "info.dat", null));
        var view = Show(settings);
        var status = Find<TextBlock>(view, "ServerStatus");

        // The status line becomes visible only once the view has dealt with the dead server, so
        // the test waits on its visibility.
        await UntilAsync(() => status.IsVisible);

        Assert.Equal("“Old hall” is not running — switched to “Stand-in”.", status.Text);
        // Index 1 is the entry for the live server.
        Assert.Equal(1, Find<ComboBox>(view, "ServerPicker").SelectedIndex);
    }
}
