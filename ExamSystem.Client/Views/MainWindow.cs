using Avalonia.Controls;
using Avalonia.Threading;
using ExamSystem.Client.Screens;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Views;

/// <summary>
/// The app's one window: the sign-in screen, then the exam screens that the screen pack builds.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly ClientSettings _settings;
    private readonly ApiClient _api;
    private readonly LoginView _login;
    // One audio device for the app's life, handed to every exam screen.
    private readonly AudioPlayback _media = new();

    public MainWindow()
    {
        Title = "Speaking Examination";
        Width = 1100;
        Height = 760;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _settings = ClientSettings.Load();
        _api = new ApiClient(_settings);
        _login = new LoginView(_api, _settings);
        _login.LoggedIn += async user => await OpenScreensAsync(user);
        // SessionLost is raised on whichever thread the failed call ended on.
        _api.SessionLost += () => Dispatcher.UIThread.Post(() =>
        {
            Lockdown.Release(this);
            Content = _login;
        });
        Closed += (_, _) =>
        {
            Lockdown.Release(this);
            _media.Dispose();
        };
        Content = _login;
    }

    private async Task OpenScreensAsync(UserDto user)
    {
        var loaded = await ScreenPackLoader.LoadAsync(_api, _settings.ServerInfo.Info);
        if (loaded.Pack is not { } pack)
        {
            await ConfirmDialog.ShowAsync(this, "The exam screen could not open", loaded.Error!, okOnly: true);
            await _api.LogoutAsync();
            return;
        }

        var book = ScoreBook.ForCurrentApp(user.Account);
        book.SealKey = _api.MarksKey;
        Content = pack.Create(new ScreenServices(_api, book, _media));
        // On until the server said otherwise at sign-in.
        if (_api.LockdownEnabled)
            Lockdown.Engage(this, pack, user.Role);
    }
}
