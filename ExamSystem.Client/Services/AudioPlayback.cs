using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ExamSystem.Client.Screens;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Backends.MiniAudio.Enums;
using SoundFlow.Structs;

namespace ExamSystem.Client.Services;

/// <summary>
/// The screen's sound, played through SoundFlow's MiniAudio backend in this process.
///
/// The output device is only opened the first time <see cref="Available"/> is asked, so a
/// screen that never plays audio never loads the native backend.
/// </summary>
public sealed class AudioPlayback : IMediaPlayback, IDisposable
{
    /// <summary>
    /// The playback device is opened with this format.
    /// </summary>
    internal static readonly AudioFormat Format = AudioFormat.Dvd;

    private readonly object _gate = new();
    private MiniAudioEngine? _engine;
    private AudioPlaybackDevice? _device;
    private bool _tried;

    public bool Available
    {
        get
        {
            lock (_gate)
            {
                // The first attempt's outcome is final; a failed open is never retried.
                if (_tried) return _device is not null;
                // Set before trying, so an open that throws is not repeated on the next call.
                _tried = true;
                try
                {
                    _engine = new MiniAudioEngine();
                    // A null device picks the system's default output.
                    _device = _engine.InitializePlaybackDevice(null, Format);
                    _device.Start();
                }
                catch (Exception)
                {
                    // A machine can run the app and yet have nothing this process can open a
                    // device on (a headless guest, a driverless one). That must read as
                    // "no audio here" and leave every other surface untouched, never as a
                    // screen that will not start.
                    _device?.Dispose();
                    _engine?.Dispose();
                    // Nulled so later calls to Available report no audio.
                    _device = null;
                    _engine = null;
                }
                return _device is not null;
            }
        }
    }

    public Control Create(bool video, Func<CancellationToken, Task<byte[]>> load)
    {
        // Checked before branching, so a null loader is rejected even when video or no audio is
        // shown.
        ArgumentNullException.ThrowIfNull(load);

        // Video is not played here: say so and let the rest of the screen carry on.
        if (video)
        {
            return new TextBlock
            {
                Text = "This paper includes a video. Video playback is not available in this app; marking is unaffected.",
                Foreground = new SolidColorBrush(Color.Parse("#B4650A")),
                FontSize = 11,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 380,
                Margin = new Thickness(2, 4),
            };
        }

        // Device plumbing failed up front (see Available): say so, and let the rest of the
        // screen carry on.
        if (!Available)
        {
            return new TextBlock
            {
                Text = "This computer cannot play audio in the app.",
                Foreground = new SolidColorBrush(Color.Parse("#B4650A")),
                FontSize = 12,
            };
        }

        // Available being true means both the engine and the device were set.
        return new AudioPanel(_engine!, _device!, load);
    }

    public void Dispose()
    {
        // Under the same lock as the first open, so disposal cannot overlap it. _tried stays true,
        // so Available reads false afterwards.
        lock (_gate)
        {
            _device?.Dispose();
            _engine?.Dispose();
            _device = null;
            _engine = null;
        }
    }
}
