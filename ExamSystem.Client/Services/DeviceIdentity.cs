/*
 * Builds a stable per-machine fingerprint and an OS label. Fingerprint is computed on first read
 * and cached in a static field for the rest of the process. It joins a platform machine ID, the
 * host name and OsLabel with '|', hashes that with SHA-256 and returns hex. The machine ID comes
 * from the registry on Windows, a machine-id file on Linux or ioreg output on macOS, with the host
 * name used on any failure or empty result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ExamSystem.Client.Services;

public static class DeviceIdentity
{
    private static string? _cached;
    /// <summary>
    /// Later host name or OS changes within the same process are not picked up.
    /// </summary>
    public static string Fingerprint => _cached ??= Compute();

    public static string OsLabel
    {
        get
        {
            var os = OperatingSystem.IsWindows() ? "windows"
                : OperatingSystem.IsMacOS() ? "macos"
                : "linux";
            // For example "windows-x64" or "linux-arm64"; any OS that is neither Windows nor macOS
            // is labelled linux.
            return $"{os}-{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}";
        }
    }

    // SHA256 over the machine's stable ID + hostname + OS, never the raw values.
    // True hardware IDs (serial number, WMI UUID) need extra privileges the client
    // doesn't have under a plain user account; these three are readable by anyone.
    private static string Compute()
    {
        var raw = string.Join('|', ReadMachineId(), Environment.MachineName, OsLabel);
        // Convert.ToHexString gives 64 uppercase hex characters for the 32-byte hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // WOW64 redirection means a 32-bit process otherwise reads
                // SOFTWARE\Microsoft\Cryptography's 32-bit view, not the 64-bit one.
                var view = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? " /reg:64" : "";
                var output = RunCommand("reg", $"query HKLM\\SOFTWARE\\Microsoft\\Cryptography /v MachineGuid{view}");
                // The matching output line ends with the value, so the last whitespace-separated
                // token is taken.
                var guid = output.Split(['\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                if (!string.IsNullOrWhiteSpace(guid)) return guid;
            }
            else if (OperatingSystem.IsLinux())
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var value = File.ReadAllText(path).Trim();
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var output = RunCommand("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                var parts = line?.Split('"');
                // A line such as "IOPlatformUUID" = "ABC" splits on quotes into five parts, and
                // parts[^2] is ABC.
                if (parts is { Length: >= 4 }) return parts[^2];
            }
        }
        catch { /* fall through to the shared fallback */ }

        // When this fallback is used, the hash input holds the host name twice.
        return Environment.MachineName;
    }

    private static string RunCommand(string fileName, string arguments)
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using var process = Process.Start(info);
        if (process is null) return string.Empty;
        var output = process.StandardOutput.ReadToEnd();
        // Output is read to the end first; a process still running after 3 seconds is killed, and
        // what it wrote is still returned.
        if (!process.WaitForExit(3000)) { try { process.Kill(); } catch { } }
        return output;
    }
}
