using System;
using System.IO;
using System.Text;
using System.Threading;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Services;

/// <summary>
/// Somewhere for errors to go once the process isn't watching.
///
/// Failing to log must never be the thing that takes the app down, so every entry
/// point swallows its own errors.
/// </summary>
public static class CrashLog
{
    /// <summary>The log's file name inside LocalStore.AppFolder.</summary>
    public const string FileName = "crash.log";
    public static string FilePath => System.IO.Path.Combine(LocalStore.AppFolder, FileName);

    private static readonly Lock Gate = new();

    public static void Write(string source, Exception? exception)
    {
        try
        {
            // The entry is built outside the lock, so only the file append is serialized.
            var text = new StringBuilder()
                .Append("═══ ").Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"))
                .Append(" · ").Append(source)
                .Append(" · ").Append(AppVersion.Display)
                .Append(" · ").Append(DeviceIdentity.OsLabel)
                .AppendLine()
                .AppendLine(exception?.ToString() ?? "(no exception object)")
                .AppendLine();

            // The gate keeps entries from concurrent threads in this process from interleaving in
            // the file.
            using var _ = Gate.EnterScope();
            // The folder may not exist yet on the first write.
            Directory.CreateDirectory(LocalStore.AppFolder);
            File.AppendAllText(FilePath, text.ToString(), Encoding.UTF8);
        }
        catch { /* the one thing this can never be allowed to throw from */ }
    }
}
