// Stands in for the real screen pack (ExamClient.dll), which carries the exam's content and comes
// from the exam server. A plain screen over what the shell hands it, and nothing more.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace ExamSystem.Client.Screens;

public sealed class ScreenPack : IScreenPack
{
    public Control Create(ScreenServices services)
    {
        var panel = new StackPanel { Margin = new Thickness(40), Spacing = 12, MaxWidth = 640 };
        var state = new TextBlock { Text = "Loading…", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        panel.Children.Add(state);
        var teacher = services.Api.CurrentUser?.Role is "Teacher" or "Admin";
        _ = (teacher ? ShowRoomsAsync(services, panel, state) : ShowPaperAsync(services, panel, state))
            .ContinueWith(t => Dispatcher.UIThread.Post(() => state.Text = t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        return new ScrollViewer { Content = panel };
    }

    private static async Task ShowPaperAsync(ScreenServices services, StackPanel panel, TextBlock state)
    {
        var paper = await services.Api.GetMyPaperAsync();
        state.Text = $"{paper.ExamName}\nPaper {paper.PaperCode} · {paper.TimeAllowMin} minutes";
        state.Classes.Add("h2");

        panel.Children.Add(new TextBlock { Text = "Instructions", Classes = { "muted" } });
        panel.Children.Add(services.Media.Create(false, ct => services.Api.GetAssetAsync(paper.Instruction.Sha256, ct)));

        var answer = new TextBlock();
        var finish = new Button { Content = "Finish", Classes = { "primary" } };
        finish.Click += async (_, _) =>
        {
            finish.IsEnabled = false;
            try
            {
                var done = await services.Api.FinishSpeakingAsync();
                answer.Text = (done.AlreadyFinished ? "Already finished at " : "Finished at ")
                              + done.FinishedAt.ToLocalTime().ToString("HH:mm:ss");
            }
            catch (Exception ex)
            {
                answer.Text = ex.Message;
                finish.IsEnabled = true;
            }
        };
        panel.Children.Add(finish);
        panel.Children.Add(answer);
    }

    private static async Task ShowRoomsAsync(ScreenServices services, StackPanel panel, TextBlock state)
    {
        var rooms = await services.Api.GetRoomsAsync();
        state.Text = "Your rooms";
        state.Classes.Add("h2");
        foreach (var room in rooms)
            panel.Children.Add(new TextBlock
            {
                Text = $"{room.Code} · {room.ExamCode} · {room.Status} · {room.StudentCount} students",
            });
        panel.Children.Add(new TextBlock { Text = $"Marks not yet sent: {services.Book.PendingCount}", Classes = { "muted" } });
    }
}
