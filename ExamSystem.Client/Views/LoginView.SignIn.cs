/*
 * Runs the sign-in part of the login view. It checks the account, password and exam code, may
 * switch the API server, then logs in with the role of the active tab, and raises LoggedIn only if
 * the returned role fits that tab. Any failure goes to a shaking error banner as a text-producing
 * delegate. SetBusy locks the inputs and tabs while the request runs, and the finally block always
 * unlocks them.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Views;

public partial class LoginView
{
    private void Status(Func<string> text, bool ok)
    {
        // The delegate is kept in _statusRender beside the text it produced now.
        _statusRender = text;
        _serverStatus.Text = text();
        _serverStatus.Foreground = new SolidColorBrush(
            Color.Parse(ok ? "#2E7D32" : "#B4650A"));
        _serverStatus.IsVisible = true;
    }

    private async Task LoginAsync()
    {
        var email = _email.Text?.Trim() ?? "";
        var password = _password.Text ?? "";
        var examCode = _examCode.Text?.Trim();

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError(() => LoginTexts.T("err.need_account_password"));
            return;
        }

        // The exam code is checked only after account and password, so an empty form reports the
        // account error first.
        if (string.IsNullOrWhiteSpace(examCode))
        {
            ShowError(() => LoginTexts.T("err.exam_code_required"));
            _examCode.Focus();
            return;
        }

        // A typed address is only honoured while the address box is on screen.
        if (_serverPanel.IsVisible)
        {
            var typed = _server.Text?.Trim();
            // A typed address equal to the current BaseUrl skips UseServer entirely.
            if (!string.IsNullOrWhiteSpace(typed) && typed != _api.BaseUrl)
            {
                try
                {
                    _api.UseServer(typed);
                    // Saves _api.BaseUrl rather than the raw typed text, so the setting holds
                    // whatever form UseServer left.
                    _settings.ServerUrl = _api.BaseUrl;
                }
                catch (Exception)
                {
                    // Any exception from UseServer ends up here, before SetBusy, so no busy state
                    // needs undoing.
                    ShowError(() => LoginTexts.T("err.bad_server_address"));
                    return;
                }
            }
        }

        SetBusy(true);
        HideError();

        try
        {
            var user = await _api.LoginAsync(email, password, examCode,
                _asTeacher ? "Teacher" : "Student");

            // A student account has no business in the teacher app, and vice versa —
            // say so before entering rather than dumping someone into an empty shell.
            if (!MatchesSelectedRole(user.Role))
            {
                // This return still runs the finally block, so the form is unlocked again.
                var key = _asTeacher ? "err.use_student_tab" : "err.use_teacher_tab";
                ShowError(() => LoginTexts.T(key));
                return;
            }

            LoggedIn?.Invoke(user);
        }
        catch (ApiException ex)
        {
            // Describe already returns a delegate, so it is passed straight through with the tab
            // and exam code for context.
            ShowError(LoginTexts.Describe(ex, _asTeacher, examCode));
        }
        catch (HttpRequestException)
        {
            ShowError(() => LoginTexts.T("err.unreachable"));
        }
        catch (TaskCanceledException)
        {
            ShowError(() => LoginTexts.T("err.timeout"));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Admins pass either tab; otherwise the role must match the selected tab.</summary>
    private bool MatchesSelectedRole(string role)
    {
        // For example, "admin" passes on both tabs, while "Student" passes only when _asTeacher is
        // false.
        if (string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)) return true;
        return _asTeacher
            ? string.Equals(role, "Teacher", StringComparison.OrdinalIgnoreCase)
            : string.Equals(role, "Student", StringComparison.OrdinalIgnoreCase);
    }

    private void SetBusy(bool busy)
    {
        _loginButton.IsEnabled = !busy;
        _signInIdle.IsVisible = !busy;
        _signInBusy.IsVisible = busy;
        _reveal.IsEnabled = !busy;
        // Switching role mid-request would retarget one already in flight.
        _server.IsEnabled = _examCode.IsEnabled = _email.IsEnabled = _password.IsEnabled = !busy;
        _studentTab.IsEnabled = _teacherTab.IsEnabled = !busy;
    }

    /// <summary>Shows the error banner and shakes it.</summary>
    private void ShowError(Func<string> message)
    {
        _errorRender = message;
        _errorText.Text = message();
        _errorBox.IsVisible = true;
        // Not awaited, so ShowError returns without waiting for the shake.
        Shake.RunAsync(_errorBox);
    }

    private void HideError() => _errorBox.IsVisible = false;

    private void Tx(string name, string key)
    {
        var block = this.FindControl<TextBlock>(name);
        // A missing control is skipped silently.
        if (block != null)
            block.Text = LoginTexts.T(key);
    }

    /// <summary>
    /// Toggles the "selected" style class, adding it when selected is true and removing it
    /// otherwise.
    /// </summary>
    internal static void SetTabSelected(Avalonia.Controls.Button button, bool selected) =>
        button.Classes.Set("selected", selected);
}
