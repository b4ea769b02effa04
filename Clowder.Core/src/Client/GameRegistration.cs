/*
 * Reports whether the 32-bit registry names a given game folder, and writes those records when it
 * does not. Check combines install-folder value 0001 with the in-process server paths of two COM
 * classes. RegisterAsync writes a temporary batch script that sets both install-folder values and
 * runs the 32-bit regsvr32 on four DLLs. It starts that script elevated through cmd, waits,
 * deletes it, and then calls Check again to decide success. Reads use the 32-bit registry view,
 * matching the script's /reg:32 switch and its 32-bit regsvr32.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Clowder.Core.Client;

/// <summary>
/// Reads and writes the registry records the game looks up on startup.
/// </summary>
public static class GameRegistration
{
    /// <summary>Registry key holding the install folders: value 1000 is PlayOnline's folder, value
    /// 0001 the game's folder.</summary>
    private const string InstallFolderKey = @"SOFTWARE\PlayOnlineUS\InstallFolder";

    /// <summary>The class PlayOnline Core registers.</summary>
    private const string PolCoreClsid = "{3501F5DD-7894-42DF-866A-A2B6527D8049}";

    /// <summary>The class the game's FFXi.dll registers. Its InprocServer32 path names the game
    /// folder.</summary>
    private const string FfxiEntryClsid = "{989D790D-6236-11D4-80E9-00105A81E890}";

    /// <summary>The game folder the registry names. Null when there is no record; the folder is
    /// returned as-is, whether or not it exists.</summary>
    public static string? RegisteredFfxiFolder()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 32-bit view is read, the same view the script writes through /reg:32.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = machine.OpenSubKey(InstallFolderKey);
            // A value that is missing or not a string gives null.
            return key?.GetValue("0001") as string;
        }
        catch (SecurityException) { return null; }
    }

    /// <summary>
    /// RegisteredHere requires that value 0001 names an existing folder equal to FfxiDir, that the
    /// game class's server lives in FfxiDir, and that the core class has a server path. A record
    /// naming another existing folder gives RegisteredElsewhere whatever the class entries say;
    /// anything else gives NotRegistered.
    /// </summary>
    public static State Check(ClientPaths paths)
    {
        var registered = RegisteredFfxiFolder();
        var serversHere = ComServerFolder(FfxiEntryClsid) is { } d && SameFolder(d, paths.FfxiDir) &&
                     ComServerFolder(PolCoreClsid) is not null;

        if (registered is null || !Directory.Exists(registered)) return State.NotRegistered;
        return SameFolder(registered, paths.FfxiDir)
            ? (serversHere ? State.RegisteredHere : State.NotRegistered)
            : State.RegisteredElsewhere;
    }

    /// <summary>
    /// Writes the game's own registration by running Setup's regsvr32 calls elevated.
    /// Returns null on success, otherwise a sentence to show the person.
    /// </summary>
    public static async Task<string?> RegisterAsync(ClientPaths paths)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var pol = paths.PolDir;
        var ffxi = paths.FfxiDir;
        // Missing files are reported before elevation is requested, since regsvr32 could not
        // register them.
        if (!File.Exists(Path.Combine(ffxi, "FFXi.dll")) || !File.Exists(Path.Combine(pol, "viewer", "com", "polcore.dll")))
            return "The game files are not all there yet, so they can't be registered. Run Clowder Setup again so it can finish the game files.";

        // SystemX86 is the 32-bit system folder, so this regsvr32 registers into the 32-bit view
        // that Check reads.
        var regsvr32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "regsvr32.exe");
        // PlayOnline Core is registered first.
        var script = Path.Combine(Path.GetTempPath(), $"clowder-register-{Guid.NewGuid():N}.cmd");
        // Each path is quoted and passed through CmdPath, so spaces and % survive cmd.
        var lines = new[]
        {
            "@echo off",
            // The script is written as UTF-8, so cmd is switched to that code page before it reads
            // a path that may hold accented or other non-ASCII letters.
            "chcp 65001 >nul",
            // Both install folders: 1000 for PlayOnline, 0001 for the game.
            $@"reg add ""HKLM\{InstallFolderKey}"" /reg:32 /v 1000 /t REG_SZ /d ""{CmdPath(pol)}"" /f",
            $@"reg add ""HKLM\{InstallFolderKey}"" /reg:32 /v 0001 /t REG_SZ /d ""{CmdPath(ffxi)}"" /f",
            $@"""{regsvr32}"" /s ""{CmdPath(Path.Combine(pol, "viewer", "com", "polcore.dll"))}""",
            $@"""{regsvr32}"" /s ""{CmdPath(Path.Combine(pol, "viewer", "com", "app.dll"))}""",
            $@"""{regsvr32}"" /s ""{CmdPath(Path.Combine(ffxi, "FFXi.dll"))}""",
            $@"""{regsvr32}"" /s ""{CmdPath(Path.Combine(ffxi, "FFXiMain.dll"))}""",
        };
        await File.WriteAllLinesAsync(script, lines);
        try
        {
            // UseShellExecute with the runas verb makes Windows ask for elevation, and the hidden
            // window keeps cmd out of sight.
            var startInfo = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var proc = Process.Start(startInfo);
            if (proc is null) return "Windows did not start the registration.";
            // Success is judged below by reading the registry again, not from the process result.
            await proc.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start raises Win32Exception when the elevation prompt is declined.
            return "The registration was cancelled. Windower can't start the game without it. Press Play again and choose Yes, or switch to Ashita in Settings.";
        }
        finally
        {
            // Deleting the script is best effort; an I/O error leaves it in the temp folder
            // without hiding the result.
            try { File.Delete(script); } catch (IOException) { }
        }
        return Check(paths) == State.RegisteredHere
            ? null
            : "Windows did not accept the game registration. Switch to Ashita in Settings, or ask in the Clowder Discord.";
    }

    /// <summary>Keeps a path literal inside a batch file, where % would expand variables.</summary>
    private static string CmdPath(string path) => path.Replace("%", "%%");

    /// <summary>
    /// Returns the folder of the class's InprocServer32 default value in the 32-bit view, or null
    /// when the key, the value or read access is missing.
    /// </summary>
    private static string? ComServerFolder(string clsid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = machine.OpenSubKey($@"SOFTWARE\Classes\CLSID\{clsid}\InprocServer32");
            return key?.GetValue(null) is string path ? Path.GetDirectoryName(path) : null;
        }
        catch (SecurityException) { return null; }
    }

    /// <summary>
    /// Compares full paths without trailing backslashes and ignores case, as Windows paths do:
    /// C:\Games\ and c:\games match.
    /// </summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public enum State
    {
        RegisteredHere,
        NotRegistered,
        RegisteredElsewhere,
    }
}
