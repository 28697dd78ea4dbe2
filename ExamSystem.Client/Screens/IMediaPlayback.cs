using Avalonia.Controls;

namespace ExamSystem.Client.Screens;

/// <summary>
/// Sound and video for the exam screens: a player control over bytes the screen loads itself.
/// </summary>
public interface IMediaPlayback
{
    /// <summary>True when this computer has an output the app can play through.</summary>
    bool Available { get; }

    Control Create(bool video, Func<CancellationToken, Task<byte[]>> load);
}
