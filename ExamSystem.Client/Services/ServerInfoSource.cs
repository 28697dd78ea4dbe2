using System;
using System.IO;
using System.Linq;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Services;

/// <summary>Outcome of reading the server-info bundle.</summary>
public sealed record ServerInfoLoad(
    ServerInfoFile? Info,
    string? Path,
    string? Error,
    bool NeedsPassphrase = false)
{
    /// <summary>
    /// Path and Error both stay null here, so a null Path tells "no file anywhere" apart from "a
    /// file was found but could not be read".
    /// </summary>
    public static readonly ServerInfoLoad NotFound = new(null, null, null);
    public bool Ok => Info is not null;
}

/// <summary>
/// Finds the server-info bundle (TELNOTO_Server_Info.dat) the invigilator hands out.
///
/// Where it can be: imported through the welcome window onto this machine
/// (the app's data folder — survives an update), beside the executable, or in
/// the bundle folder when NorteTro starts the exam app for a test. On first
/// run the welcome window asks the invigilator to pick the file, after which
/// the exam app reads the imported copy on every launch.
/// </summary>
public static class ServerInfoSource
{
    /// <summary>Where an imported copy lives — in the app's own folder under the local application data.</summary>
    public static string ImportedPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExamClient", ServerInfoFile.DefaultFileName);

    /// <summary>The locations a shared copy might be found, most-local first.</summary>
    public static System.Collections.Generic.IEnumerable<string> SearchPaths()
    {
        // Find takes the first path that exists, so this order decides precedence. An imported
        // copy always wins over one beside the executable, in the bundle folder or in the working
        // folder.
        yield return ImportedPath;
        yield return System.IO.Path.Combine(AppContext.BaseDirectory, ServerInfoFile.DefaultFileName);
        // BundleFolder can return null, and that location is then left out of the search.
        var folder = LocalStore.BundleFolder(AppContext.BaseDirectory);
        if (folder is not null) yield return System.IO.Path.Combine(folder, ServerInfoFile.DefaultFileName);
        yield return System.IO.Path.Combine(Directory.GetCurrentDirectory(), ServerInfoFile.DefaultFileName);
    }

    /// <summary>The first location that holds a file, or null when none does.</summary>
    public static string? Find() => SearchPaths().FirstOrDefault(File.Exists);

    /// <summary>Reads whatever helper file this machine has, with a readable outcome.</summary>
    /// <remarks>A protected file with no passphrase beside it is reported, not thrown.</remarks>
    public static ServerInfoLoad Load(string? passphrase = null)
    {
        var path = Find();
        if (path is null) return ServerInfoLoad.NotFound;

        try
        {
            return new ServerInfoLoad(ServerInfoCrypto.Read(path, passphrase), path, null);
        }
        catch (ServerInfoFileException ex)
        {
            // The passphrase need is passed on as a flag, so the caller can ask for one instead of
            // only showing the error.
            return new ServerInfoLoad(null, path, ex.Message, ex.NeedsPassphrase);
        }
        catch (Exception ex)
        {
            // Any other read failure becomes Error text, so Load reports read failures and does
            // not throw them.
            return new ServerInfoLoad(null, path, "Could not read the configuration file: " + ex.Message);
        }
    }

    /// <summary>Whether the nearest copy needs a passphrase before it can be read.</summary>
    public static bool NeedsPassphrase()
    {
        var path = Find();
        return path is not null && ServerInfoCrypto.NeedsPassphrase(path);
    }

    /// <summary>
    /// Checks the chosen file, then copies it into the client's data folder so the
    /// next launch finds it on its own. The chosen file is left where it is — the
    /// bundle the client opened is not changed.
    /// </summary>
    public static ServerInfoLoad Import(string sourcePath, string? passphrase = null)
    {
        try
        {
            // Decrypt first, so a wrong or missing passphrase leaves no copy behind.
            var info = ServerInfoCrypto.Read(sourcePath, passphrase);

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ImportedPath)!);
            // This skips copying the file onto itself when the imported copy is picked again,
            // because File.Copy with the same source and destination throws.
            if (System.IO.Path.GetFullPath(sourcePath) != System.IO.Path.GetFullPath(ImportedPath))
            {
                File.Copy(sourcePath, ImportedPath, overwrite: true);
            }
            // On success the path is the imported copy, which is the one the next launch finds
            // first.
            return new ServerInfoLoad(info, ImportedPath, null);
        }
        catch (ServerInfoFileException ex)
        {
            // On failure the path names the chosen file, even when the failure came from the copy
            // step.
            return new ServerInfoLoad(null, sourcePath, ex.Message, ex.NeedsPassphrase);
        }
        catch (Exception ex)
        {
            return new ServerInfoLoad(null, sourcePath, "Could not load the file: " + ex.Message);
        }
    }
}
