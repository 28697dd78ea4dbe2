using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Services;

/// <summary>
/// Where this client's files live, and a tidy-up of where they used to.
/// </summary>
public static class LocalStore
{
    /// <summary>
    /// Where this run's files live: beside the app when that folder is writable, otherwise the
    /// folder beside a macOS .app bundle, otherwise a folder under the user's documents.
    /// </summary>
    public static string AppFolder { get; } = ResolveAppFolder(AppContext.BaseDirectory, CanWrite);

    /// <summary>Where files used to live on every platform — never written by this version, only swept.</summary>
    public static string LegacyFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExamClient");

    internal static string ResolveAppFolder(string baseDir, Func<string, bool> canWrite)
    {
        // The order of preference is the app's own folder, then the folder holding a macOS bundle,
        // then Documents.
        if (canWrite(baseDir)) return baseDir;

        var app = BundleFolder(baseDir);
        if (app is not null && canWrite(app)) return app;

        // This last resort is returned without a write probe.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TELNOTO Marks");
    }

    internal static string? BundleFolder(string baseDir)
    {
        // The trailing separator is trimmed so that Name is the last folder, not empty.
        // "/Applications/Foo.app/Contents/MacOS/" yields "/Applications".
        var running = new DirectoryInfo(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var contents = running.Parent;                                     // …/Foo.app/Contents
        var owner = contents?.Parent;                                      // …/Foo.app
        return running.Name == "MacOS" && contents?.Name == "Contents"
               && owner is not null && owner.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
               ? owner.Parent?.FullName
               : null;
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The process ID in the probe name keeps two running instances from colliding on one
            // probe file.
            var probe = Path.Combine(folder, $".telnoto-write-test-{Environment.ProcessId}");
            File.WriteAllBytes(probe, []);     // no retained handle
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes what older versions left under LocalApplicationData, keeping only files still in use.
    /// </summary>
    public static void Migrate() => Wipe(LegacyFolder, StillInUse);

    /// <summary>
    /// Removes every file under <paramref name="folder"/> whose name is not in <paramref name="keep"/>,
    /// and then the folder itself if that left it empty. Returns how many files were removed.
    /// </summary>
    public static int Wipe(string folder, params string[] keep)
    {
        if (!Directory.Exists(folder)) return 0;
        // Kept names match on file name alone, ignoring case, so a kept name survives in any
        // subfolder.
        var saved = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (saved.Contains(Path.GetFileName(file))) continue;
                // A file that can't be deleted is skipped and not counted.
                try { File.Delete(file); removed++; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
            // The folder is deleted only when no file remains anywhere under it. The recursive
            // delete also takes the empty subfolders.
            if (!Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // still locked — the next run gets it
        }
        return removed;
    }

    /// <summary>
    /// Files with this name survive Migrate.
    /// </summary>
    private static readonly string[] StillInUse = [ServerInfoFile.DefaultFileName, "screens-key.json"];
}
