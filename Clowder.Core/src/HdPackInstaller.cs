/*
 * Brings a game folder's overlay packs in line with a catalog and a set of wanted pack ids.
 * ApplyAsync adds required packs to the wanted set and keeps only one pack per group. It then
 * deletes unwanted overlay folders, fetches checked archives through DownloadAsync, unpacks each
 * into a temporary folder with ExtractPack and swaps it in. Finally it rewrites the overlay list
 * in pivot.ini and saves the JSON state file. LoadState is the shared starting point: it drops any
 * recorded pack whose folder is gone, so every later step works from what is really on disk.
 * EnsureRequiredAsync calls ApplyAsync only when a required pack, the loader DLL or a list entry
 * is missing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Clowder.Core.Client;

namespace Clowder.Core;

/// <summary>
/// Installs the HD data packs (shared/char/zone/weather/seasons/weapons/mounts) into
/// Ashita's polplugins\DATs folder and keeps config\pivot\pivot.ini in step.
/// </summary>
public sealed class HdPackInstaller
{
    /// <summary>
    /// Root folder of the game loader; every path below is built from it.
    /// </summary>
    private readonly string _ashita;
    private readonly HttpClient _http;

    public HdPackInstaller(string ashitaFolder, HttpClient http)
    {
        _ashita = ashitaFolder;
        _http = http;
    }

    private string StateFile => Path.Combine(_ashita, "config", "pivot", "clowder-packs.json");
    private string PivotIni => Path.Combine(_ashita, "config", "pivot", "pivot.ini");
    private string PivotDll => Path.Combine(_ashita, "polplugins", "pivot.dll");
    private string DatRoot => Path.Combine(_ashita, "polplugins", "DATs");
    /// <summary>
    /// Downloads are cached beside this root, not inside it. For C:\Games\Ashita\ the trailing
    /// separator is trimmed and the parent C:\Games is taken, giving C:\Games\_downloads\packs. A
    /// root with no parent falls back to the root itself.
    /// </summary>
    private string CacheDir => Path.Combine(Path.GetDirectoryName(_ashita.TrimEnd('\\', '/')) ?? _ashita, "_downloads", "packs");

    // True once anything we installed is actually on disk — the real test, because the
    // state file can outlive the folders when the player wipes the game installation.
    public static bool AnyInstalled(string ashitaFolder)
    {
        if (string.IsNullOrWhiteSpace(ashitaFolder)) return false;
        // A throwaway installer is built only to reuse LoadState, which has already dropped
        // entries whose folders are missing. The DLL check then also catches a wiped plugin
        // folder.
        var state = new HdPackInstaller(ashitaFolder, new HttpClient()).LoadState();
        return state.Installed.Count > 0 && File.Exists(Path.Combine(ashitaFolder, "polplugins", "pivot.dll"));
    }

    public HdPackState LoadState()
    {
        var state = new HdPackState();
        try
        {
            // A missing file keeps the empty default state, and a JSON body of null also falls
            // back to a fresh state.
            if (File.Exists(StateFile))
                state = JsonSerializer.Deserialize<HdPackState>(File.ReadAllText(StateFile), HdPackCatalog.Json) ?? new();
        }
        catch (JsonException)
        {
            // A corrupt state file would otherwise hide every pack behind a red
            // "failed to install" row forever. Dropping it just means repair re-lays
            // everything down, which is exactly what a corrupt file needs anyway.
            state = new();
        }
        // Anything in the state that is no longer on disk is not installed any more.
        state.Installed.RemoveAll(p => !Directory.Exists(Path.Combine(DatRoot, p.Overlay)));
        return state;
    }

    /// <summary>
    /// Makes the on-disk state match <paramref name="wanted"/>. Packs turned off here
    /// are removed and stop loading on the next run.
    /// </summary>
    public async Task ApplyAsync(HdPackCatalog catalog, IReadOnlyCollection<string> wanted,
        IProgress<(string Status, double Progress)>? progress, CancellationToken ct)
    {
        // Ids are compared case-insensitively throughout, so ids that differ only in case count as
        // one pack.
        var want = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
        // Required packs are forced on whatever the caller passed, but link-only entries are never
        // installed.
        foreach (var p in catalog.Packs.Where(p => p.Required && !p.LinkOnly)) want.Add(p.Id);

        // Only one pack per group may be on; the first one in the catalog wins.
        foreach (var group in catalog.Packs.Where(p => p.Group is not null && want.Contains(p.Id)).GroupBy(p => p.Group!, StringComparer.OrdinalIgnoreCase))
            foreach (var extra in group.Skip(1)) want.Remove(extra.Id);

        // Changes to the state are made in memory and written only at the end. If a later step
        // throws, deletions already done go unrecorded, but the next LoadState drops those entries
        // anyway because their folders are gone.
        var state = LoadState();
        // The overlay root must exist before pack folders are moved into it.
        Directory.CreateDirectory(DatRoot);

        // ToList takes a snapshot, so entries can be removed inside the loop. For example,
        // installed {a, b} with want {a} deletes b's folder and its state row.
        foreach (var p in state.Installed.Where(p => !want.Contains(p.Id)).ToList())
        {
            progress?.Report(("Removing " + Display(catalog, p.Id), 0));
            DeleteFolder(Path.Combine(DatRoot, p.Overlay));
            state.Installed.Remove(p);
        }

        // Download only what is wanted and not already installed with the same hash.
        var toInstall = catalog.Packs.Where(p => !p.LinkOnly && want.Contains(p.Id)
            && !IsDevCopy(p.Overlay)   // a copy you wired up by hand is never ours to re-download
            && !state.Installed.Any(i => i.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase)
                                      && i.Sha256.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))).ToList();

        // A hand-placed dev copy counts as installed. Keep it in the state rather than
        // leaving it unknown.
        foreach (var p in catalog.Packs.Where(p => !p.LinkOnly && want.Contains(p.Id) && IsDevCopy(p.Overlay))
                     .Where(p => !state.Installed.Any(i => i.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase))))
            state.Installed.Add(new InstalledPack { Id = p.Id, Overlay = p.Overlay, Sha256 = "dev", Priority = p.Priority });

        // XIPivot is what makes the packs matter. Only needed once anything actually goes on.
        if (toInstall.Count > 0 || state.Installed.Count > 0)
        {
            // The plugin is fetched when its DLL is missing or the recorded version differs from
            // the catalog's. A catalog without a plugin entry skips this step.
            var pivot = catalog.Pivot;
            if (pivot is not null && (!File.Exists(PivotDll) || state.PivotVersion != pivot.Version))
            {
                progress?.Report(("Setting up XIPivot (loads the packs without touching your game files)", 0.0));
                // Only pivot.dll is taken from the archive. It is matched by file name at any
                // depth, the first match wins and everything else in the archive is ignored.
                var zip = await DownloadAsync(pivot.Url, pivot.Bytes, pivot.Sha256, "XIPivot", progress, ct);
                using var archive = ZipFile.OpenRead(zip);
                var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals("pivot.dll", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The XIPivot download has no pivot.dll in it.");
                Directory.CreateDirectory(Path.GetDirectoryName(PivotDll)!);
                entry.ExtractToFile(PivotDll, overwrite: true);
                state.PivotVersion = pivot.Version;
            }
        }

        // Packs are fetched and swapped in one at a time. If a run is cancelled partway, packs
        // already swapped in stay on disk but are missing from the state file, so a later run
        // downloads them again.
        foreach (var pack in toInstall)
        {
            var zip = await DownloadAsync(pack.Url, pack.Bytes, pack.Sha256, pack.Name, progress, ct);
            progress?.Report(("Unpacking " + pack.Name, 1.0));
            // Unpack beside the live folder, then swap it in. A killed extraction must
            // never leave a half-written pack behind that XIPivot then hands to the game.
            var final = Path.Combine(DatRoot, pack.Overlay);
            var temp = final + ".installing";
            // Clears leftovers from an earlier killed extraction before unpacking again.
            DeleteFolder(temp);
            // Required packs also keep the root table files; see ExtractPack.
            await Task.Run(() => ExtractPack(zip, temp, pack.Required), ct);
            DeleteFolder(final);
            // Directory.Move needs the target to be absent, which is why the old folder is deleted
            // just before.
            Directory.Move(temp, final);

            // Any older row for the same id is replaced, so the state holds one row per pack with
            // the new hash.
            state.Installed.RemoveAll(i => i.Id.Equals(pack.Id, StringComparison.OrdinalIgnoreCase));
            state.Installed.Add(new InstalledPack { Id = pack.Id, Overlay = pack.Overlay, Sha256 = pack.Sha256, Priority = pack.Priority });
            try { File.Delete(zip); } catch (IOException) { }   // the cache is a bonus, not a requirement
        }

        // Written every time, not only when something changed: if the ini went missing,
        // nothing would be scanned and the game would quietly load from its own files.
        WritePivotIni(state, catalog);
        // Saved after the ini, so the file records exactly the packs the loop finished.
        SaveState(state);

        progress?.Report(("Done", 1.0));
    }

    /// <summary>
    /// A pack folder holding a ".clowder-dev" marker is a copy placed by hand; it is
    /// treated as present and never downloaded over.
    /// </summary>
    private bool IsDevCopy(string overlay)
        => !string.IsNullOrWhiteSpace(overlay)
           && File.Exists(Path.Combine(DatRoot, overlay, ".clowder-dev"));

    /// <summary>
    /// Makes sure Required packs are present and present in XIPivot's overlay list,
    /// without touching anything else (so a pack the player turned off stays off).
    /// </summary>
    public async Task<bool> EnsureRequiredAsync(HdPackCatalog catalog,
        IProgress<(string Status, double Progress)>? progress, CancellationToken ct)
    {
        // Link-only packs are never installed, so they are left out here just as in ApplyAsync.
        var required = catalog.Packs.Where(p => p.Required && !p.LinkOnly).ToList();
        // With no required packs there is nothing to repair, and false reports that no work was
        // done.
        if (required.Count == 0) return false;

        var state = LoadState();
        // A required pack counts as present only when its recorded hash matches, so a hash change
        // in the catalog forces a fresh download.
        var allPresent = required.All(p => IsDevCopy(p.Overlay)   // a hand-placed copy is "present" but never in our state
            || state.Installed.Any(i => i.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase)
                                     && i.Sha256.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase)));
        // A catalog with no plugin entry counts as ready. Otherwise both the DLL and a matching
        // recorded version are needed.
        var pivotReady = catalog.Pivot is null
            || (File.Exists(PivotDll) && state.PivotVersion == catalog.Pivot.Version);
        // Reads the overlay list as it stands on disk, which catches an ini that was edited or
        // reset by hand.
        var inList = PivotOverlays();
        var listed = required.All(p => inList.Contains(p.Overlay));

        // All three checks must hold to skip work. Any single gap triggers a full ApplyAsync with
        // the current installs kept.
        if (allPresent && pivotReady && listed) return false;

        // Everything currently wanted stays wanted; only the Required ones are forced on.
        await ApplyAsync(catalog, state.Installed.Select(i => i.Id).ToList(), progress, ct);
        // True tells the caller that an apply ran.
        return true;
    }


    /// <summary>
    /// Collects the folder names listed in the [overlays] section. Only lines whose key parses as
    /// an integer count, so "0=foo" gives foo while "debug_log=false" is skipped. A missing ini
    /// gives an empty set.
    /// </summary>
    private HashSet<string> PivotOverlays()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(PivotIni)) return set;

        var inBlock = false;
        foreach (var raw in File.ReadAllLines(PivotIni))
        {
            var line = raw.Trim();
            // Every section header resets the flag, so only lines between [overlays] and the next
            // header are read.
            if (line.StartsWith('[')) { inBlock = line.Equals("[overlays]", StringComparison.OrdinalIgnoreCase); continue; }
            var eq = line.IndexOf('=');
            if (inBlock && eq > 0 && int.TryParse(line[..eq].Trim(), out _)) set.Add(line[(eq + 1)..].Trim());
        }
        return set;
    }

    // ------------------------------------------------------------------ download

    private async Task<string> DownloadAsync(string url, long bytes, string sha, string label,
        IProgress<(string Status, double Progress)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheDir);
        // The cache file is named after the last segment of the URL path, so .../hd.zip becomes
        // CacheDir\hd.zip.
        var dest = Path.Combine(CacheDir, Path.GetFileName(new Uri(url).LocalPath));
        var downloader = new FastDownloader(_http);
        // Byte counts become a fraction from 0 to 1, and an unknown total is reported as 0.
        var report = new Progress<DownloadProgress>(d =>
            progress?.Report(("Downloading " + label, d.BytesTotal > 0 ? (double)d.BytesDone / d.BytesTotal : 0)));
        // A blank catalog hash is passed as null rather than as an empty string.
        await downloader.DownloadAllAsync(new[]
            { new DownloadJob(new Uri(url), dest, bytes, string.IsNullOrWhiteSpace(sha) ? null : sha) }, report, ct);
        return dest;
    }

    // ------------------------------------------------------------------ unpack / XIPivot ini

    /// <summary>
    /// Unpacks one downloaded pack. Each entry is kept from its first game folder
    /// (ROM..., sound...) down; anything outside those folders is dropped, and nothing
    /// may be written outside the destination.
    ///
    /// Only when <paramref name="withTables"/> is set, a FTABLE.DAT/VTABLE.DAT lying
    /// directly beside the game folders in the archive is kept as well, at the root of
    /// the destination.
    /// </summary>
    private static void ExtractPack(string zip, string dest, bool withTables)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The trailing separator makes the prefix test below reject a sibling such as dest2, which
        // merely starts with the same text.
        var full = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;

        // Where the game folders sit inside the archive; a table file counts only beside them.
        string? strip = null;
        // The first pass finds the path above the first game folder that has something beneath it.
        // For example, pack/ROM/1/2.DAT gives "pack", the only place a root table is accepted.
        foreach (var entry in archive.Entries)
        {
            var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var idx = Array.FindIndex(parts, IsGameFolder);
            // A game folder name in the last position is a file, not a folder, so it does not set
            // the prefix.
            if (idx >= 0 && idx < parts.Length - 1) { strip = string.Join('/', parts[..idx]); break; }
        }

        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue;     // directory entry

            var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var start = Array.FindIndex(parts, IsGameFolder);
            string[] rel;
            // Everything from the first ROM or sound segment on is kept, so pack/ROM2/x.DAT lands
            // at dest/ROM2/x.DAT.
            if (start >= 0) rel = parts[start..];
            else if (withTables && strip is not null && IsRootTable(entry.Name)
                     && string.Join('/', parts[..^1]).Equals(strip, StringComparison.OrdinalIgnoreCase))
                rel = new[] { entry.Name };
            else continue;

            // GetFullPath resolves any ".." segments before the containment check.
            var target = Path.GetFullPath(Path.Combine(new[] { dest }.Concat(rel).ToArray()));
            // Entries that resolve outside dest are skipped without error.
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// This is a prefix match, so ROM2, ROM3, sound2 and any other segment starting with these
    /// letters all count as game folders.
    /// </summary>
    private static bool IsGameFolder(string part)
        => part.StartsWith("ROM", StringComparison.OrdinalIgnoreCase)
        || part.StartsWith("sound", StringComparison.OrdinalIgnoreCase);

    private static bool IsRootTable(string name)
        => name.Equals("FTABLE.DAT", StringComparison.OrdinalIgnoreCase)
        || name.Equals("VTABLE.DAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites only the [overlays] block of pivot.ini, numbered from "0" with no gaps.
    /// Comment lines in the block stay at its top; everything outside the block
    /// (settings, cache, comments) is left as it is.
    /// </summary>
    private void WritePivotIni(HdPackState state, HdPackCatalog catalog)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PivotIni)!);
        // A missing ini starts from a default layout with an empty overlay section between
        // settings and cache.
        var lines = File.Exists(PivotIni) ? File.ReadAllLines(PivotIni).ToList() : new List<string>
        {
            "[settings]", "debug_log=false", "", "[overlays]", "", "[cache]", "enabled=false", "max_age=600", "size=128"
        };

        var start = lines.FindIndex(l => l.Trim().Equals("[overlays]", StringComparison.OrdinalIgnoreCase));
        // An ini without an [overlays] header gets one appended after a blank line.
        if (start < 0) { lines.Add(""); lines.Add("[overlays]"); start = lines.Count - 1; }
        // The block ends at the next section header, or at the end of the file.
        var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;

        // Keep overlay entries in the block that are not ours — a pack folder the player
        // dropped in by hand is not part of the catalog, and re-downloading is impossible.
        var required = new HashSet<string>(catalog.Packs.Where(p => p.Required).Select(p => p.Overlay), StringComparer.OrdinalIgnoreCase);
        // The old block lines are kept here until the new block is built.
        var others = lines.GetRange(start + 1, end - start - 1);
        // Lines naming any catalog or installed overlay are never copied over. Such an overlay is
        // written again below only if it is in the installed state, so a removed pack drops out of
        // the list.
        var known = new HashSet<string>(catalog.Packs.Select(p => p.Overlay).Concat(state.Installed.Select(i => i.Overlay)), StringComparer.OrdinalIgnoreCase);

        // Required packs go first, then hand-placed folders, then the rest by priority.
        int i = 0;
        // Comment lines from the old block are kept at its top. Every other non-overlay line in
        // the block is dropped.
        var block = others.Where(l => l.TrimStart().StartsWith(';')).ToList();
        // Required packs come first, ordered by priority.
        foreach (var p in state.Installed.Where(p => required.Contains(p.Overlay)).OrderBy(p => p.Priority))
            block.Add($"{i++}={p.Overlay}");
        foreach (var l in others)
        {
            var eq = l.IndexOf('=');
            if (eq > 0 && int.TryParse(l[..eq].Trim(), out _)) // an overlay entry, not "debug_log=false"
            {
                var folder = l[(eq + 1)..].Trim();
                // A foreign entry is kept only while its folder still exists, and it is
                // renumbered. For example, "7=mine" after two required packs becomes "2=mine".
                if (folder.Length > 0 && !known.Contains(folder) && Directory.Exists(Path.Combine(DatRoot, folder)))
                    block.Add($"{i++}={folder}");
            }
        }
        // The remaining installed packs follow, by priority and then by id, so equal priorities
        // always come out in the same order.
        foreach (var p in state.Installed.Where(p => !required.Contains(p.Overlay)).OrderBy(p => p.Priority).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
            block.Add($"{i++}={p.Overlay}");

        // A blank line separates the block from the next section.
        block.Add("");
        lines.RemoveRange(start + 1, end - start - 1);
        // The old block is swapped for the new one in place, leaving every line outside it
        // untouched.
        lines.InsertRange(start + 1, block);
        File.WriteAllLines(PivotIni, lines);
    }

    private void SaveState(HdPackState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        // Uses the same JSON options as the catalog, so LoadState reads the file back with
        // identical settings.
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state, HdPackCatalog.Json));
    }

    /// <summary>
    /// Falls back to the raw id when the catalog no longer lists the pack.
    /// </summary>
    private static string Display(HdPackCatalog c, string id)
        => c.Packs.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;

    private static void DeleteFolder(string path)
    {
        // Does nothing when the folder is absent, so callers can clear paths unconditionally.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }
}
