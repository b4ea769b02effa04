/*
 * Downloads one update-pack zip into the cache and extracts the manifest's pack files into the
 * game and POL folders. It then deletes game files the manifest no longer lists and verifies the
 * whole install. ApplyAsync reads the cache path that DownloadPackAsync writes, so the download
 * must come first. Hashes from Hash are uppercase hex and are compared ordinally with the
 * manifest's values. The overloads without a RemoteFile use the channel's Pack.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Clowder.Core.Client;

// Brings an installed FFXI to the Clowder release.
//
// polboot.exe and the FFXi*.dll files it has loaded are locked by Windows for as long as the game runs,
// so the pack is applied while the game is closed.
public sealed class ClientPackInstaller(ClientPaths paths, FastDownloader dl)
{
    /// <summary>
    /// Named only by the last segment of the resolved URL, so two packs with the same file name
    /// share one cache file.
    /// </summary>
    string PackPath(ClientChannel c, RemoteFile pack) => Path.Combine(paths.CacheDir, "pack", Path.GetFileName(c.Resolve(pack).LocalPath));

    public Task DownloadPackAsync(ClientChannel c, int step, int steps, IProgress<StepProgress> p, CancellationToken ct)
        => DownloadPackAsync(c, c.Pack, step, steps, p, ct);

    public async Task DownloadPackAsync(ClientChannel c, RemoteFile pack, int step, int steps, IProgress<StepProgress> p, CancellationToken ct)
    {
        var jobs = new[] { new DownloadJob(c.Resolve(pack), PackPath(c, pack), pack.Bytes, pack.Sha256) };
        // The detail text reads "Checking what is already downloaded" while CurrentFile is empty.
        var progress = new Progress<DownloadProgress>(d => p.Report(new StepProgress(step, steps,
            "Downloading the game update pack",
            d.CurrentFile.Length > 0 ? "Brings the game up to the version Clowder runs" : "Checking what is already downloaded",
            d.BytesDone, d.BytesTotal, d.BytesPerSecond, false, true)));
        await dl.DownloadAllAsync(jobs, progress, ct);
    }

    public Task ApplyAsync(ClientChannel c, ClientManifest m, int step, int steps, IProgress<StepProgress> p, CancellationToken ct)
        => ApplyAsync(c, c.Pack, m, step, steps, p, ct);

    public Task ApplyAsync(ClientChannel c, RemoteFile pack, ClientManifest m, int step, int steps, IProgress<StepProgress> p, CancellationToken ct) =>
        Task.Run(() =>
    {
        // Pack files from both trees, each paired with the folder it goes into.
        var work = m.Ffxi.Where(f => ClientManifest.IsPackFile(f)).Select(f => (dir: paths.FfxiDir, f))
            .Concat(m.Pol.Where(f => ClientManifest.IsPackFile(f)).Select(f => (dir: paths.PolDir, f))).ToList();
        var total = work.Sum(w => w.f.Bytes);
        long done = 0;

        using var zip = ZipFile.OpenRead(PackPath(c, pack));
        // Entries are looked up by file name, which must be the file's SHA-256. Duplicate names
        // make ToDictionary throw before anything is written.
        var entries = zip.Entries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        var sw = Stopwatch.StartNew();
        foreach (var (dir, f) in work)
        {
            ct.ThrowIfCancellationRequested();
            var dest = SquareClientInstaller.SafeJoin(dir, f.P);
            // Length is compared before hashing, so a wrong-sized file skips the costly hash. A
            // file that already matches is counted toward progress and left alone.
            if (File.Exists(dest) && new FileInfo(dest).Length == f.Bytes && Hash(dest) == f.Sha256) { done += f.Bytes; continue; }
            if (!entries.TryGetValue(f.Sha256, out var entry))
                throw new InvalidDataException($"The game update pack is missing {f.P}. It will be downloaded again next time.");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Clears read-only so the overwrite succeeds.
            if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
            entry.ExtractToFile(dest, overwrite: true);
            done += f.Bytes;
            // Reports at most about every 250 ms, so the last files may get no report.
            if (sw.ElapsedMilliseconds > 250) { p.Report(new StepProgress(step, steps, "Updating the game files", f.P, done, total, 0, false, true)); sw.Restart(); }
        }

        // A file the client stopped shipping in a later release must not linger. It is cleared of
        // read-only first, which Windows needs before it will delete.
        var keep = new HashSet<string>(m.Ffxi.Select(f => f.P.Replace('/', '\\')), StringComparer.OrdinalIgnoreCase);
        // Only paths that IsFfxiGameFile accepts are candidates, so the player's folders and root
        // files are never deleted. The POL folder is not pruned, and manifest paths are turned to
        // backslashes before the compare.
        foreach (var h in TreeHasher.List(paths.FfxiDir, ClientPolicy.IsFfxiGameFile).Values)
            if (!keep.Contains(h.Rel)) { File.SetAttributes(h.FullPath, FileAttributes.Normal); File.Delete(h.FullPath); }
    }, ct);

    // Everything in the manifest, not just the pack files. An interrupted install can otherwise report as
    // installed while a game file is missing.
    public Task<List<string>> VerifyAsync(ClientManifest m, int step, int steps, IProgress<StepProgress> p, CancellationToken ct) => Task.Run(() =>
    {
        var all = m.Ffxi.Select(f => (dir: paths.FfxiDir, f)).Concat(m.Pol.Select(f => (dir: paths.PolDir, f))).ToList();
        var total = all.Sum(a => a.f.Bytes);
        long done = 0;
        var bad = new System.Collections.Concurrent.ConcurrentBag<string>();
        var sw = Stopwatch.StartNew();
        var gate = new object();
        // Up to 8 files are hashed at once. done is added with Interlocked, and the stopwatch is
        // guarded by gate, so reports come from worker threads one at a time.
        Parallel.ForEach(all, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, a =>
        {
            var path = SquareClientInstaller.SafeJoin(a.dir, a.f.P);
            if (!File.Exists(path) || new FileInfo(path).Length != a.f.Bytes || Hash(path) != a.f.Sha256) bad.Add(a.f.P);
            var d = Interlocked.Add(ref done, a.f.Bytes);
            lock (gate) if (sw.ElapsedMilliseconds > 250) { p.Report(new StepProgress(step, steps, "Checking every game file", a.f.P, d, total, 0, false, true)); sw.Restart(); }
        });
        // The bag's order is not manifest order.
        var failed = bad.ToList();
        if (failed.Count == 0)
        {
            // The file hashes above say every listed file has the right content. This is the other half:
            // that the FFXI folder holds exactly those files, by count and by the tree fingerprint the
            // manifest carries.
            var expected = TreeHasher.TreeIdentity(m.Ffxi.Select(f => (f.P.Replace('/', '\\'), f.Bytes, f.Sha256)));
            // Runs only when no file failed. The on-disk game-file count must equal the manifest's
            // count, and the fingerprint built from the manifest's own entries must equal
            // FfxiTreeSha256. Either mismatch adds a single fingerprint line.
            var onDisk = TreeHasher.List(paths.FfxiDir, ClientPolicy.IsFfxiGameFile);
            if (onDisk.Count != m.Ffxi.Count || !expected.Equals(m.FfxiTreeSha256, StringComparison.OrdinalIgnoreCase))
                failed.Add($"FFXI folder fingerprint ({onDisk.Count} files, expected {m.Ffxi.Count})");
        }
        return failed;
    }, ct);

    internal static string Hash(string path)
    {
        // Uses a 1 MiB buffer with sequential scan, and FileShare.Read lets other readers open the
        // file meanwhile. The result is uppercase hex.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
    }

    public void CleanUp(ClientChannel c) => CleanUp(c, c.Pack);

    public void CleanUp(ClientChannel c, RemoteFile pack)
    {
        // A pack that cannot be deleted stays in the cache.
        try { File.Delete(PackPath(c, pack)); }
        catch (IOException) { /* next run resumes it */ }
        catch (UnauthorizedAccessException) { /* same */ }
    }
}
