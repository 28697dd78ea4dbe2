/*
 * Code-behind for the sign-in card. The constructor binds named controls from the markup and wires
 * the role tabs, password reveal, Enter keys and language menu. It then either shows the saved
 * server address or a picker built from the settings' server list, and stamps every text through
 * LoginTexts. Error and status messages are kept as functions rather than strings, so
 * ApplyLanguage can run them again in a newly chosen language. With several servers listed, a
 * background probe may move the picker to one that answers, unless the user has already opened the
 * drop-down or a token exists.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Views;

/// <summary>
/// The opening screen. Before credentials it asks for the exam code the teacher
/// gave out. When a server list is available the student picks from it; otherwise
/// the address box is shown.
/// </summary>
public partial class LoginView : UserControl
{
    private readonly ApiClient _api;
    private readonly ClientSettings _settings;
    private readonly TextBox _server;
    private readonly TextBox _examCode;
    private readonly TextBox _email;
    private readonly TextBox _password;
    private readonly Button _loginButton;
    private readonly Border _errorBox;
    private readonly TextBlock _errorText;
    private readonly TextBlock _title;
    private readonly StackPanel _serverPanel;
    private readonly StackPanel _serverPickerPanel;
    private readonly ComboBox _serverPicker;
    private readonly TextBlock _serverStatus;
    /// <summary>
    /// Set whenever the picker's drop-down closes, even if the same entry was kept; it stops
    /// ProbeServersAsync from overriding the choice.
    /// </summary>
    private bool _serverPickedByHand;
    private readonly Button _studentTab;
    private readonly Button _teacherTab;
    /// <summary>
    /// Which tab is selected; PlaceRoleIndicator reads it to compute the pill's offset.
    /// </summary>
    private bool _asTeacher;
    private readonly Border _roleIndicator;
    private readonly ToggleButton _reveal;
    private readonly Control _eyeOpen;
    private readonly Control _eyeShut;
    private readonly Control _signInIdle;
    private readonly Control _signInBusy;
    /// <summary>
    /// Builds the current error text in the current language; ApplyLanguage calls it again while
    /// the error box is visible.
    /// </summary>
    private Func<string>? _errorRender;
    private Func<string>? _statusRender;
    // A short side-to-side nudge of the error box, settling back where it was.
    private static readonly Animation Shake = new()
    {
        Duration = TimeSpan.FromMilliseconds(360),
        Children =
        {
            new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0d) } },
            new KeyFrame { Cue = new Cue(0.2), Setters = { new Setter(TranslateTransform.XProperty, -8d) } },
            new KeyFrame { Cue = new Cue(0.4), Setters = { new Setter(TranslateTransform.XProperty, 8d) } },
            new KeyFrame { Cue = new Cue(0.6), Setters = { new Setter(TranslateTransform.XProperty, -5d) } },
            new KeyFrame { Cue = new Cue(0.8), Setters = { new Setter(TranslateTransform.XProperty, 5d) } },
            new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, 0d) } },
        },
    };

    /// <summary>
    /// Shared by the role indicator as its render transform; only its X is changed, and the
    /// transition below eases each change.
    /// </summary>
    private readonly TranslateTransform _roleShift = new();

    /// <summary>Raised with the signed-in user.</summary>
    public event Action<UserDto>? LoggedIn;

    public LoginView(ApiClient api, ClientSettings settings)
    {
        // Must run before the lookups below; each `!` assumes the markup declares a control with
        // that exact name.
        InitializeComponent();
        _api = api;
        _settings = settings;
        _server = this.FindControl<TextBox>("ServerBox")!;
        _examCode = this.FindControl<TextBox>("ExamCodeBox")!;
        _email = this.FindControl<TextBox>("EmailBox")!;
        _password = this.FindControl<TextBox>("PasswordBox")!;
        _loginButton = this.FindControl<Button>("LoginButton")!;
        _errorBox = this.FindControl<Border>("ErrorBox")!;
        _errorText = this.FindControl<TextBlock>("ErrorText")!;
        _title = this.FindControl<TextBlock>("TitleText")!;
        _serverPanel = this.FindControl<StackPanel>("ServerPanel")!;
        _serverPickerPanel = this.FindControl<StackPanel>("ServerPickerPanel")!;
        _serverPicker = this.FindControl<ComboBox>("ServerPicker")!;
        _serverStatus = this.FindControl<TextBlock>("ServerStatus")!;
        _studentTab = this.FindControl<Button>("StudentTab")!;
        _teacherTab = this.FindControl<Button>("TeacherTab")!;
        _roleIndicator = this.FindControl<Border>("RoleIndicator")!;
        _reveal = this.FindControl<ToggleButton>("RevealButton")!;
        _eyeOpen = this.FindControl<Control>("EyeOpen")!;
        _eyeShut = this.FindControl<Control>("EyeShut")!;
        _signInIdle = this.FindControl<Control>("SignInIdle")!;
        _signInBusy = this.FindControl<Control>("SignInBusy")!;

        // The sliding pill moves with a transition rather than snapping under the word.
        _roleShift.Transitions = new Transitions
        {
            new DoubleTransition
            {
                // Only X is animated, so every assignment to _roleShift.X eases over 280 ms
                // instead of jumping.
                Property = TranslateTransform.XProperty,
                Duration = TimeSpan.FromMilliseconds(280),
                Easing = new CubicEaseOut()
            }
        };
        _roleIndicator.RenderTransform = _roleShift;

        // The control's width is unknown until it has been laid out once.
        _studentTab.SizeChanged += (_, _) => PlaceRoleIndicator();
        _teacherTab.SizeChanged += (_, _) => PlaceRoleIndicator();

        _reveal.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as hidden. The open
            // eye shows while the password is masked and the shut eye while it is revealed.
            var show = _reveal.IsChecked == true;
            _password.RevealPassword = show;
            _eyeOpen.IsVisible = !show;
            _eyeShut.IsVisible = show;
        };

        // Adds a style class that the markup's styles can key on when StartupGuard reports
        // SafeGraphics.
        if (StartupGuard.SafeGraphics)
            Classes.Add("calm");

        // A short window cannot fit the whole login comfortably.
        SizeChanged += (_, e) => Classes.Set("short", e.NewSize.Height < 700);

        // Prefills the address box from settings; choosing a server in the picker later overwrites
        // ServerUrl.
        _server.Text = settings.ServerUrl;

        _loginButton.Click += async (_, _) => await LoginAsync();
        _studentTab.Click += (_, _) => SetRole(asTeacher: false);
        _teacherTab.Click += (_, _) => SetRole(asTeacher: true);
        // Starts on the student tab, which also clears any error and places the pill at offset 0.
        SetRole(false);

        _password.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
                await LoginAsync();
        };
        // Enter in the exam code box moves on to the email box; only Enter in the password box
        // submits.
        _examCode.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) _email.Focus();
        };

        SetUpLanguageMenu();

        this.FindControl<TextBlock>("VersionText")!.Text = AppVersion.Display + BuildTag();
        // Runs before ApplyLanguage, so the picker or address box is already chosen when the texts
        // are stamped.
        ShowServerInfo();
        ApplyLanguage();

        // Focus waits for Loaded, when the box is attached and able to take it.
        Loaded += (_, _) => _examCode.Focus();
    }

    private void SetUpLanguageMenu()
    {
        var button = this.FindControl<Button>("LanguageButton")!;
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

        // Each entry carries its own face rather than asking every row to fit the tallest one.
        var items = new System.Collections.Generic.List<(MenuItem Item, string Code)>();
        // One radio item per language. The list pairs each item with its code so Opening can tick
        // the current one.
        foreach (var (code, name) in LoginTexts.Languages)
        {
            var item = new MenuItem
            {
                Header = name,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "language"
            };
            var face = LoginTexts.FontFor(code);
            if (face != null)
                item.FontFamily = new FontFamily(face);

            item.Click += (_, _) =>
            {
                // Current must change first, because ApplyLanguage reads it for the font and every
                // text.
                LoginTexts.Current = code;
                ApplyLanguage();
            };
            items.Add((item, code));
            flyout.Items.Add(item);
        }

        flyout.Opening += (_, _) =>
        {
            // Ticks are refreshed on every open, so the mark always matches LoginTexts.Current.
            foreach (var (mi, code) in items)
                mi.IsChecked = code == LoginTexts.Current;
        };

        button.Flyout = flyout;
    }

    /// <summary>
    /// Re-stamps the whole screen in the chosen language. Only this view's font
    /// changes, so nothing else in the client is touched.
    /// </summary>
    private void ApplyLanguage()
    {
        var face = LoginTexts.FontFor(LoginTexts.Current);
        // With no face for the language, the local value is cleared and the view falls back to its
        // inherited font.
        if (face == null)
            ClearValue(FontFamilyProperty);
        else
            FontFamily = new FontFamily(face);

        // The first argument is a control name and the second a text key. The examCode, account
        // and password keys each fill two controls: a step title and a field label.
        Tx("BrandText", "brand");
        Tx("HeadlineText", "headline");
        Tx("IntroText", "intro");
        Tx("BreathText", "breath");
        Tx("BeforeText", "before");
        Tx("Step1Title", "examCode");
        Tx("Step1Note", "examCodeNote");
        Tx("Step2Title", "account");
        Tx("Step2Note", "accountNote");
        Tx("Step3Title", "password");
        Tx("Step3Note", "passwordNote");
        Tx("TeacherNoteText", "teacherNote");
        Tx("TitleText", "title");
        Tx("SubtitleText", "subtitle");
        Tx("StudentTabText", "student");
        Tx("TeacherTabText", "teacher");
        Tx("ExamCodeLabel", "examCode");
        Tx("AccountLabel", "account");
        Tx("PasswordLabel", "password");
        Tx("ServerLabel", "server");
        Tx("ServerAddressLabel", "serverAddress");
        Tx("SignInText", "signIn");
        Tx("SigningInText", "signingIn");
        this.FindControl<TextBlock>("LanguageText")!.Text = LoginTexts.NameOf(LoginTexts.Current);

        ToolTip.SetTip(this.FindControl<Button>("LanguageButton")!,
            LoginTexts.T("language"));
        ToolTip.SetTip(_reveal, LoginTexts.T("reveal"));
        // Shows the OS label and the first 12 characters of the device fingerprint, followed by an
        // ellipsis.
        this.FindControl<TextBlock>("DeviceText")!.Text =
            $"{LoginTexts.T("device")}: {DeviceIdentity.OsLabel} · id {DeviceIdentity.Fingerprint[..12]}…";

        // Words already on the card follow the chosen language. A reason keyed in one
        // language and left standing while every button switches read as a bug.
        if (_errorRender != null && _errorBox.IsVisible)
            _errorText.Text = _errorRender();
        if (_statusRender != null && _serverStatus.IsVisible)
            _serverStatus.Text = _statusRender();
    }

    private static string BuildTag()
    {
        // Returns " · " plus the value of the assembly's build-date metadata. If that value is
        // missing or blank, it returns an empty string, so the version text is left unchanged.
        var date = typeof(LoginView).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TelnotoBuildDate")?.Value;
        if (!string.IsNullOrWhiteSpace(date))
            return " · " + date;
        return "";
    }

    private void PlaceRoleIndicator()
    {
        // The teacher offset is the gap between the two tabs' left edges. For example, with the
        // student tab at X=4 and the teacher tab at X=124, the pill moves 120; on the student tab
        // the offset is 0.
        var x = _asTeacher ? _teacherTab.Bounds.X - _studentTab.Bounds.X : 0d;
        // SizeChanged can fire with sub-pixel changes, and the 0.5 threshold keeps those from
        // restarting the transition.
        if (Math.Abs(_roleShift.X - x) > 0.5)
            _roleShift.X = x;
    }

    private void SetRole(bool asTeacher)
    {
        _asTeacher = asTeacher;
        SetTabSelected(_studentTab, !asTeacher);
        SetTabSelected(_teacherTab, asTeacher);
        PlaceRoleIndicator();
        // Switching role clears any error left from the other role.
        HideError();
    }

    private void ShowServerInfo()
    {
        var load = _settings.ServerInfo;
        var info = load.Info;
        // A parsed server list replaces the free-form address box with the picker.
        if (info != null)
        {
            _serverPanel.IsVisible = false;
            ShowServerPicker(info);
            return;
        }

        _serverPickerPanel.IsVisible = false;
        // Without a list, the address box shows only when a server-info path is known. A load
        // error is shown together with that path.
        _serverPanel.IsVisible = load.Path != null;
        if (load.Error != null)
            ShowError(() => load.Error + " (file: " + load.Path + ")");
    }

    private void ShowServerPicker(ServerInfoFile info)
    {
        _serverPickerPanel.IsVisible = true;
        // Item order matches info.Servers, so SelectedIndex indexes straight into that list.
        _serverPicker.ItemsSource = info.Servers.Select(s => s.Name).ToList();
        _serverPicker.SelectionChanged += (_, _) =>
        {
            var index = _serverPicker.SelectedIndex;
            // The index is -1 when the selection is cleared, and the handler then does nothing.
            if (index < 0 || index >= info.Servers.Count)
                return;
            try
            {
                // The client is switched before settings are saved, so if UseServer throws, the
                // saved URL keeps its old value.
                _api.UseServer(info.Servers[index].BaseUrl);
                _settings.ServerUrl = info.Servers[index].BaseUrl;
                _settings.Save();
                HideError();
            }
            catch (Exception ex)
            {
                // Name and reason are captured as values, so the error can be rendered again in
                // another language with the same details.
                var name = info.Servers[index].Name;
                var reason = ex.Message;
                ShowError(() => LoginTexts.T("err.cannot_switch", name, reason));
            }
        };
        _serverPicker.DropDownClosed += (_, _) => _serverPickedByHand = true;
        // The handler is attached before this line, so selecting the first entry applies and saves
        // that server at once.
        _serverPicker.SelectedIndex = 0;
        // A single server leaves nothing to switch to, so probing happens only with two or more.
        if (info.Servers.Count > 1)
            _ = ProbeServersAsync(info);
    }

    /// <summary>
    /// Checks every listed server and, unless the user already chose one, moves the
    /// picker to the first one that answers when the current one does not.
    /// </summary>
    private async Task ProbeServersAsync(ServerInfoFile info)
    {
        var timeout = TimeSpan.FromSeconds(2);
        // All servers are probed in parallel with a two-second timeout each, so the wait is
        // roughly that of the slowest one.
        var reachable = await Task.WhenAll(info.Servers.Select(s =>
            ApiClient.ReachableAsync(s.BaseUrl, timeout, CancellationToken.None)));
        // Stops if the user picked a server while the probes ran, or if sign-in already produced a
        // token.
        if (_serverPickedByHand || _api.AccessToken != null)
            return;

        // The index is read again after the await, since the selection may have changed meanwhile.
        var current = _serverPicker.SelectedIndex;
        if (current < 0 || current >= reachable.Length)
            return;

        if (reachable[current])
        {
            var name = info.Servers[current].Name;
            Status(() => LoginTexts.T("status.responding", name), true);
            return;
        }

        // For example, with results [false, true, true] and current index 0, first is 1 and the
        // status names server 0 as the old one and server 1 as the new one.
        var first = Array.IndexOf(reachable, true);
        if (first < 0)
        {
            // No server answered; the status is shown with its flag set to false.
            Status(() => LoginTexts.T("status.none"), false);
            return;
        }

        // Setting the index fires the SelectionChanged handler, which switches the client and
        // saves the new URL.
        _serverPicker.SelectedIndex = first;
        var from = info.Servers[current].Name;
        var to = info.Servers[first].Name;
        Status(() => LoginTexts.T("status.switched", from, to), true);
    }
}
