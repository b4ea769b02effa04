/*
 * Classifies a relative path as belonging to the install or to the player. IsFfxiGameFile decides
 * by top folder. It checks player roots first, then an exact list at the root, then numbered .DAT
 * files under ROM and ROMn, then extensions under sound, data, mov and the tools folders, and
 * returns false for anything else. IsPolGameFile excludes the player's folders and logs, then
 * trusts the installer baseline. Both accept either slash, and every compare ignores case.
 */
using System.Text.RegularExpressions;

namespace Clowder.Core.Client;

// The rule for what is Clowder's to verify and what belongs to the player.
// It mirrors the client's own layout.
public static partial class ClientPolicy
{
    // Folders at the top of the FFXI tree that belong to the player. Nothing under them is verified.
    static readonly HashSet<string> FfxiMutableRoots = new(StringComparer.OrdinalIgnoreCase) { "USER", "TEMP", "SYS" };

    // The files at the FFXI root that are the game's; everything else at the root is the player's.
    //
    // This is a list, not a pattern. A pattern is how sysconf.cfg and runtimecaps.hwc were missed.
    static readonly HashSet<string> FfxiRootFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "arw_e.ani", "arw_n.ani", "arw_ne.ani", "arw_nw.ani", "arw_s.ani", "arw_se.ani", "arw_sw.ani", "arw_w.ani",
        "config.sys", "FFXi.dll", "FFXiMain.dll", "FFXiResource.dll", "FFXiVersions.dll", "file.txt",
        "FTABLE.DAT", "ImeUiDll.dll", "ImeUiDll2.dll", "mousehit.ani", "mousenor.ani", "mousenor.cur",
        "oarw_e.ani", "oarw_n.ani", "oarw_ne.ani", "oarw_nw.ani", "oarw_s.ani", "oarw_se.ani", "oarw_sw.ani", "oarw_w.ani",
        "patch.cfg", "patch.rst", "patch.sin", "patch.txt", "patch.ver", "patch2.cfg",
        "polboot.exe", "polboot.exe.manifest", "signature.DAT", "VTABLE.DAT", "xinputdll.dll",
    };

    // Decides by extension, and leaves anything else as the player's. A pack carries log files, so
    // verifying blind fails on a single log line.
    static readonly HashSet<string> DataExt = new(StringComparer.OrdinalIgnoreCase) { ".bin", ".dat", ".dic", ".pfb", ".pib", ".png" };
    static readonly HashSet<string> SoundExt = new(StringComparer.OrdinalIgnoreCase) { ".bgw", ".inf", ".rme", ".rmp", ".rmw", ".spw" };
    static readonly HashSet<string> ToolExt = new(StringComparer.OrdinalIgnoreCase) { ".chm", ".dll", ".exe", ".manifest" };

    public static bool IsFfxiGameFile(string rel)
    {
        // Either separator works, so ROM/1/2.DAT and ROM\1\2.DAT are classified alike.
        var parts = rel.Split('\\', '/');
        var top = parts[0];
        // The extension of the whole path, for example .dat for data\x\y.dat.
        var extension = Path.GetExtension(rel);
        // Checked before anything else, so nothing under USER, TEMP or SYS is ever the game's.
        if (FfxiMutableRoots.Contains(top)) return false;

        // A few files at the root are the game; everything else at the root is the player's.
        if (parts.Length == 1) return FfxiRootFiles.Contains(top);

        // For example, ROM\1\2.DAT is true, ROM\2.DAT is true and ROM\a\2.DAT is false.
        if (top.Equals("ROM", StringComparison.OrdinalIgnoreCase)) return NumberedDat(parts);
        var rom = RomN().Match(top);
        if (rom.Success)
        {
            // The number after ROM, for example "3" for ROM3.
            var n = rom.Groups[1].Value;
            // These two tables sit inside each numbered ROM folder as well as beside ROM. The match has to
            // be exact, or VTABLE2.DAT, a live table, is removed and replaced.
            if (parts.Length == 2 && (parts[1].Equals($"FTABLE{n}.DAT", StringComparison.OrdinalIgnoreCase) || parts[1].Equals($"VTABLE{n}.DAT", StringComparison.OrdinalIgnoreCase))) return true;
            // For example, in ROM3 FTABLE3.DAT matches the table rule, while VTABLE2.DAT fails it
            // and then fails here because VTABLE2 is not all digits.
            return NumberedDat(parts);
        }
        // Any depth counts here; only the extension decides.
        if (SoundN().IsMatch(top)) return SoundExt.Contains(extension);

        if (top.Equals("data", StringComparison.OrdinalIgnoreCase))
        {
            // A font file is named for its UTF-8 two-byte code and has no data extension
            var font = parts.Length == 3 && parts[1].Equals("utf", StringComparison.OrdinalIgnoreCase) && parts[2].Length == 8 && parts[2].All(Uri.IsHexDigit);
            return DataExt.Contains(extension) || font;
        }
        if (top.Equals("mov", StringComparison.OrdinalIgnoreCase)) return extension.Equals(".bgw", StringComparison.OrdinalIgnoreCase) || extension.Equals(".pmv", StringComparison.OrdinalIgnoreCase);

        // Only Tools, ToolsEU and ToolsUS, at any depth, decided by extension. An unknown top
        // folder ends here as false.
        return (top.Equals("Tools", StringComparison.OrdinalIgnoreCase) || top.Equals("ToolsEU", StringComparison.OrdinalIgnoreCase) || top.Equals("ToolsUS", StringComparison.OrdinalIgnoreCase)) && ToolExt.Contains(extension);
    }

    static bool NumberedDat(string[] parts)
    {
        // Accepts FOLDER\N.DAT or FOLDER\digits\N.DAT. The folder name itself is checked by the
        // caller.
        if (parts.Length is not (2 or 3)) return false;
        if (parts.Length == 3 && !parts[1].All(char.IsAsciiDigit)) return false;
        var f = parts[^1];
        // Length > 4 rejects a bare .DAT. For example, 12.DAT is true and 12a.DAT is false.
        return f.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase) && f.Length > 4 && f[..^4].All(char.IsAsciiDigit);
    }

    // PlayOnline Viewer. usr, tmp and pub hold the player's account, settings and logs, and are never the
    // install's. Everything else counts when it is in the Square installer's baseline; otherwise only the
    // viewer, data and eu folders do.
    public static bool IsPolGameFile(string rel, bool inSquareBaseline)
    {
        // Only the top segment decides the folder rules, while .log and .bak are checked on the
        // whole path.
        var top = rel.Split('\\', '/')[0];

        // The player's account and custom data live here.
        if (top.Equals("usr", StringComparison.OrdinalIgnoreCase) || top.Equals("tmp", StringComparison.OrdinalIgnoreCase) || top.Equals("pub", StringComparison.OrdinalIgnoreCase)) return false;

        // Logs and backups are written next to the viewer, never shipped.
        if (rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) return false;

        // Once the player's folders and logs are excluded, baseline membership wins over the
        // folder rule.
        if (inSquareBaseline) return true;
        return top.Equals("viewer", StringComparison.OrdinalIgnoreCase) || top.Equals("data", StringComparison.OrdinalIgnoreCase) || top.Equals("eu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches ROM2 through ROM99, but not ROM1 or ROM100; plain ROM is handled before this.
    /// </summary>
    [GeneratedRegex(@"^ROM([2-9]|[1-9][0-9])$", RegexOptions.IgnoreCase)] private static partial Regex RomN();
    /// <summary>
    /// Matches sound and sound2 through sound9, but not sound1 or sound10.
    /// </summary>
    [GeneratedRegex(@"^sound[2-9]?$", RegexOptions.IgnoreCase)] private static partial Regex SoundN();
}
