using Avalonia.Controls;
using ExamSystem.Client.Services;

namespace ExamSystem.Client.Views;

/// <summary>The app's one window: the sign-in screen first.</summary>
public sealed class MainWindow : Window
{
    public MainWindow()
    {
        Title = "Speaking Examination";
        Width = 1100;
        Height = 760;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var settings = ClientSettings.Load();
        Content = new LoginView(new ApiClient(settings), settings);
    }
}
