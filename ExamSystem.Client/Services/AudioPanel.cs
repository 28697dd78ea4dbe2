using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Providers;

namespace ExamSystem.Client.Services;

/// <summary>
/// A small player for an audio file fetched from the server.
///
/// It offers play/pause, stop, back and forward by 10 seconds, a seek bar over the whole file
/// and a volume slider. Stop means "back to the start". Slider has no "dragging" event, so a
/// drag is noted on pointer-down over the seek bar and applied on pointer-up. Playback goes
/// through the <see cref="MiniAudioEngine"/> and <see cref="AudioPlaybackDevice"/> the panel
/// is given.
/// </summary>
internal sealed class AudioPanel : UserControl
{
    private const string Ink = "#1E2837";
    private const string Muted = "#6B7684";
    private const string Bad = "#C62828";

    private readonly MiniAudioEngine _engine;
    private readonly AudioPlaybackDevice _device;
    private readonly Func<CancellationToken, Task<byte[]>> _load;
    private readonly TextBlock _state = new() { FontSize = 11, Margin = new Thickness(2, 0) };
    private readonly Slider _seek, _volume;
    private readonly Button _play;
    private readonly DispatcherTimer _clock;

    /// <summary>The server bytes, fetched once and reused until the panel is released.</summary>
    private byte[]? _bytes;

    private SoundPlayer? _player;
    private StreamDataProvider? _provider;
    private MemoryStream? _stream;
    private bool _dragging, _busy;

    internal AudioPanel(MiniAudioEngine engine, AudioPlaybackDevice device,
        Func<CancellationToken, Task<byte[]>> load)
    {
        _engine = engine; _device = device; _load = load;

        _play = Round("▶", "Play / pause");
        var stop = Round("■", "Stop");
        var back = Round("|◀", "Back 10 seconds");
        var forward = Round("▶|", "Forward 10 seconds");
        // The seek bar runs 0 to 1000 as thousandths of the duration, so a value of 250 on a 120 s
        // file means 30 s.
        _seek = new Slider { Minimum = 0, Maximum = 1000, Value = 0, Height = 18, Margin = new Thickness(4, 0) };
        _volume = new Slider { Minimum = 0, Maximum = 100, Value = 100, Width = 90, Height = 18 };

        _play.Click += async (_, _) => await PlayPauseAsync();
        stop.Click += (_, _) => Stop();
        back.Click += (_, _) => Nudge(-10);
        forward.Click += (_, _) => Nudge(+10);
        // A tunnelling handler runs before the slider's own bubbling handlers, so the drag flag is
        // set before the thumb starts moving.
        _seek.AddHandler(PointerPressedEvent, (_, _) => _dragging = true, RoutingStrategies.Tunnel, false);
        _seek.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            _dragging = false;
            // The Duration > 0 guard skips seeking while the length is unknown or zero.
            if (_player is { Duration: > 0 } p)
                p.Seek((float)(_seek.Value / 1000 * p.Duration));
        }, RoutingStrategies.Tunnel, false);
        // Volume maps 0..100 to 0.0..1.0. A player created later reads the slider's current value
        // when it is built.
        _volume.PropertyChanged += (_, e) =>
        {
            if (e.Property == Slider.ValueProperty && _player is not null)
                _player.Volume = (float)(_volume.Value / 100);
        };

        // The timer ticks every 250 ms and only runs while playing.
        _clock = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Tick());

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(_play); bar.Children.Add(stop);
        bar.Children.Add(back); bar.Children.Add(forward);
        bar.Children.Add(Glyph("🔊"));
        bar.Children.Add(_volume);

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#DFE4EC")), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new StackPanel
            {
                Spacing = 2, Margin = new Thickness(6, 4, 6, 6),
                Children = { _state, _seek, bar },
            },
        };
        Say("Ready", Muted);

        // Leaving the visual tree tears down playback and drops the cached bytes.
        DetachedFromVisualTree += (_, _) => Release();
    }

    private async Task PlayPauseAsync()
    {
        // _busy and the disabled button keep a second press from starting another load while the
        // fetch is awaited.
        if (_busy) return;

        // A second press is pause and resume, not a reload: the player is still on the device,
        // so all that's needed is to pause or restart it.
        if (_player?.State == PlaybackState.Playing)
        {
            _player.Pause();
            _clock.Stop();
            _play.Content = "▶";
            Say("Paused", Muted);
            return;
        }
        // A player that exists but isn't playing (paused, stopped or finished) resumes from its
        // current position without reloading.
        if (_player is not null)
        {
            _player.Play();
            _clock.Start();
            _play.Content = "❚❚";
            return;
        }

        _busy = true; _play.IsEnabled = false;
        Say("Loading…", Muted);
        try
        {
            // The bytes are fetched only when nothing is cached. This fetch cannot be cancelled.
            _bytes ??= await _load(CancellationToken.None);
            // Left the tree while the fetch was awaited: Release has run, so build no player for it.
            if (VisualRoot is null) { _bytes = null; return; }

            // Each new player gets its own read-only stream over the shared bytes.
            _stream = new MemoryStream(_bytes, writable: false);
            _provider = new StreamDataProvider(_engine, AudioPlayback.Format, _stream);
            _player = new SoundPlayer(_engine, AudioPlayback.Format, _provider)
            {
                Volume = (float)(_volume.Value / 100),
            };
            // Ended touches controls, so it is posted to the UI thread rather than run wherever
            // the event is raised.
            _player.PlaybackEnded += (_, _) => Dispatcher.UIThread.Post(Ended);

            // The player is only heard once it is on the device's mixer.
            _device.MasterMixer.AddComponent(_player);
            _player.Play();
            _clock.Start();
            _play.Content = "❚❚";
            Say("Playing", Ink);
        }
        catch (Exception ex)
        {
            // Partly built objects are torn down and _player goes back to null, so the next press
            // starts a fresh load.
            Release();
            Say(ex.GetBaseException().Message, Bad);
        }
        finally
        {
            _busy = false;
            _play.IsEnabled = true;
        }
    }

    private void Stop()
    {
        // Stopping and rewinding keeps the player on the mixer, so the next press replays from the
        // start without a reload.
        _player?.Stop();
        _player?.Seek(0);
        _clock.Stop();
        _play.Content = "▶";
        _seek.Value = 0;
        Say("Ready", Muted);
    }

    private void Nudge(int seconds)
    {
        if (_player is not { Duration: > 0 } p) return;
        // The target is clamped to the file. At 5 s, back 10 gives 0; near the end, forward stops
        // at Duration.
        p.Seek(Math.Clamp(p.Time + seconds, 0, p.Duration));
        // Tick runs now so the bar and label move at once instead of on the next tick.
        Tick();
    }

    private void Tick()
    {
        if (_player is not { } p) return;
        var duration = p.Duration;
        // While dragging, the bar is left alone so the thumb is not pulled back under the pointer.
        if (!_dragging && duration > 0)
            _seek.Value = Math.Clamp(p.Time / duration * 1000, 0, 1000);
        if (duration > 0) Say($"{Clock(p.Time)} / {Clock(duration)}", Ink);
    }

    /// <summary>
    /// Ended rewinds like Stop but reports "Finished".
    /// </summary>
    private void Ended()
    {
        _player?.Stop();
        _player?.Seek(0);
        _clock.Stop();
        _play.Content = "▶";
        _seek.Value = 0;
        Say("Finished", Muted);
    }

    private static string Clock(double seconds)
    {
        // Negative times show as 0. 75 s gives "1:15" and 3725 s gives "1:02:05".
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.Hours > 0 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    private void Say(string text, string colour)
    {
        _state.Text = text;
        _state.Foreground = new SolidColorBrush(Color.Parse(colour));
    }

    private void Release()
    {
        _clock.Stop();
        if (_player is { } p)
        {
            // In this order: stop first, then take it off the mixer, then dispose it. A failure
            // here must not escape.
            try { p.Stop(); } catch (Exception) { }
            try { _device.MasterMixer.RemoveComponent(p); } catch (Exception) { }
            try { p.Dispose(); } catch (Exception) { }
        }
        _player = null;
        // The provider and the stream are disposed after the player that reads from them.
        _provider?.Dispose(); _provider = null;
        _stream?.Dispose(); _stream = null;
        // With the bytes dropped, the next play fetches them from the server again.
        _bytes = null;
    }

    /// <summary>The round, ghost-style transport buttons.</summary>
    private static Button Round(string glyph, string tip) => new()
    {
        Content = glyph, FontSize = 12,
        Width = 30, Height = 26, Padding = new Thickness(0),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand),
        Classes = { "ghost" },
        [ToolTip.TipProperty] = tip,
    };

    private static TextBlock Glyph(string text) =>
        new() { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
}
