using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ExamSystem.Client.Services;

namespace ExamSystem.Client.Views;

/// macOS kiosk raises every window to level 25 while the exam runs, and a
/// dialog raised to the same level paints over anything opened afterwards.
public static class ConfirmDialog
{
    /// Modal is modal and means blocking: everything around this dialog loses
    /// input for as long as it is open.
    public static async Task ShowModalAsync(Window dialog, Window owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(owner);

        // This is read before any change, so the finally block puts back the owner's own value.
        var wasTopmost = owner.Topmost;
        dialog.Topmost = wasTopmost;
        // Lowering the owner is what lets the parent chain put the dialog on
        // top.
        var lowered = MacKioskOn;
        // This is decided once, so the owner is raised again only if it was lowered here, even if
        // kiosk state changes while the dialog is open.
        if (lowered)
        {
            LowerFromKiosk(owner);
        }

        try
        {
            // Win32 pairs Topmost by window rather than by z-order, and an
            // untopmost owner can take the dialog back under itself when it is
            // activated.
            if (wasTopmost)
            {
                owner.Topmost = false;
            }
            await dialog.ShowDialog(owner);
        }
        finally
        {
            // This runs even if ShowDialog throws, so the owner never stays untopmost or at level
            // 0.
            if (wasTopmost)
            {
                owner.Topmost = true;
            }
            if (lowered)
            {
                RaiseToKiosk(owner);
            }
        }
    }

    private static bool MacKioskOn =>
        OperatingSystem.IsMacOS() && MacKiosk.LiftedAboveMenuBar;

    private static void LowerFromKiosk(Window window)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        MacKiosk.SetLevel(window, MacKiosk.NormalLevel);
    }

    private static void RaiseToKiosk(Window window)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        MacKiosk.SetLevel(window, MacKiosk.KioskLevel);
    }

    /// Show a window above kiosk chrome. The best-effort TopLevel.Topmost path
    /// covers chrome we do create; macOS native chrome still needs an explicit
    /// NSWindow level.
    public static void ShowWindow(Window window, Window owner)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(owner);

        // This is set before Show so the window opens with the owner's Topmost value.
        window.Topmost = owner.Topmost;
        window.Show(owner);
        if (MacKioskOn)
        {
            RaiseToKiosk(window);
        }
        // Capture exclusion depends on Engaged, not on the menu-bar lift, so it can apply without
        // the level change.
        if (OperatingSystem.IsMacOS() && MacKiosk.Engaged)
        {
            MacKiosk.ExcludeFromCapture(window);
        }
    }

    /// For a window with no sensible owner left to borrow from: shown topmost
    /// on its own. Best effort; ShowAsync below is the fuller dialog.
    public static void ShowWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // There is no owner to copy from, so the window is forced topmost.
        window.Topmost = true;
        window.Show();
        if (MacKioskOn)
        {
            RaiseToKiosk(window);
        }
    }

    /// Contained message dialog matching the app's visual language. Returns
    /// true when confirmed (OK if okOnly).
    public static async Task<bool> ShowAsync(Window owner, string title, string message, bool okOnly = false)
    {
        if (owner is null)
        {
            // With no owner, no dialog is shown, and callers get the same answer as a cancel.
            return false;
        }
        // This stays false on Cancel or a title-bar close, even in okOnly mode.
        var result = false;
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#FFFFFF")),
            ShowInTaskbar = false
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        if (!okOnly)
        {
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(18, 8) };
            cancel.Classes.Add("ghost");
            cancel.Click += (_, _) => dialog.Close();
            buttons.Children.Add(cancel);
        }
        var confirm = new Button { Content = okOnly ? "OK" : "Confirm", Padding = new Thickness(18, 8) };
        confirm.Classes.Add("primary");
        // The result is set before Close so the awaiting caller sees it.
        confirm.Click += (_, _) => { result = true; dialog.Close(); };
        buttons.Children.Add(confirm);

        var stack = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21
        });
        stack.Children.Add(buttons);
        dialog.Content = stack;

        await ShowModalAsync(dialog, owner);
        return result;
    }
}
