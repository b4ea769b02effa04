/*
 * Finds a loader folder by testing fixed candidate folders, in order, for that loader's executable
 * and returns null when none has it. IsValid applies the same executable check to a folder that
 * was already chosen.
 */
using System.IO;
using System.Linq;

namespace Clowder.Core;

public static class LoaderLocator
{
    public static string? Find(string loaderName, string? installRoot = null)
    {
        var executable = loaderName.Equals("Windower", StringComparison.OrdinalIgnoreCase)
            ? "Windower.exe"
            : "Ashita-cli.exe";
        // For names other than the compared one, the candidates are the install root's subfolder
        // (skipped when the root is blank), then the default install root's subfolder, then a
        // fixed path. The first folder holding the executable wins.
        if (!loaderName.Equals("Windower", StringComparison.OrdinalIgnoreCase))
        {
            return new[]
            {
                string.IsNullOrWhiteSpace(installRoot) ? "" :
                    Path.Combine(installRoot, "Ashita"),
                Path.Combine(RuntimePaths.DefaultInstallRoot(false), "Ashita"),
                @"F:\ScytheSplitTest\Ashita"
            }.FirstOrDefault(folder =>
                folder.Length > 0 && File.Exists(Path.Combine(folder, executable)));
        }

        // Otherwise it tries per-user and program-files folders, then two folders at the system
        // drive root. Duplicate paths, such as both program-files folders in a 32-bit process, are
        // removed before the search.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                loaderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                loaderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                loaderName),
            Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", loaderName),
            Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", loaderName + "4")
        };
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(folder => File.Exists(Path.Combine(folder, executable)));
    }

    public static bool IsValid(string loaderName, string? folder)
    {
        // A null or blank folder is rejected before any file check.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        var executable = loaderName.Equals("Windower", StringComparison.OrdinalIgnoreCase)
            ? "Windower.exe"
            : "Ashita-cli.exe";
        return File.Exists(Path.Combine(folder, executable));
    }
}
