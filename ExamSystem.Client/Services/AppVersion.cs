namespace ExamSystem.Client.Services;

/// <summary>This build's version, as the server checks it at sign-in and as people read it.</summary>
public static class AppVersion
{
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string Display => "Version " + Current;
}
