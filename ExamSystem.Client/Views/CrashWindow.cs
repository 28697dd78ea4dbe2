/*
 * Builds a resizable dialog reporting an unrecoverable exception: a header naming the crash log
 * file path, a read-only box holding the full exception text, and a Close button, laid out in a
 * DockPanel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ExamSystem.Client.Views;

public sealed class CrashWindow : Window
{
    public CrashWindow(Exception exception)
    {
        Title = "Something went wrong";
        Width = 720;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        var button = new Button
        {
            Content = "Close",
            Classes = { "primary" },
            Padding = new Thickness(24, 8),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Close only dismisses this window; nothing here ends the app.
        button.Click += (_, _) => Close();

        // Exception.ToString() includes the type, message, stack trace and inner exceptions, so
        // the whole chain can be selected and copied.
        var details = new TextBox
        {
            Text = exception.ToString(),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
            FontSize = 11
        };

        var body = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Spacing = 6 };
        header.Children.Add(new TextBlock
        {
            Text = "The exam app hit an error it could not recover from on this screen.",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock
        {
            Text = "Tell your invigilator. The details below were also saved to:",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new SelectableTextBlock
        {
            Text = Services.CrashLog.FilePath,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#1F4E9C")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Details must be added last: DockPanel's default LastChildFill gives the final child the
        // space between header and button, so reordering these Add calls changes the layout.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(button, Dock.Bottom);
        button.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(header);
        body.Children.Add(button);
        body.Children.Add(details);
        Content = body;
    }
}
