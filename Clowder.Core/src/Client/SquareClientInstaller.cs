/*
 * Recovers the base game from the retail installer parts the manifest lists. DownloadAsync fetches
 * every part into the cache, UnpackAsync opens each part (a zip archive) into one folder of the
 * cache, and LayOutFilesAsync moves the unpacked game, viewer and card-game folders to FfxiDir,
 * PolDir and TetraDir. CleanUp deletes the unpacked folder, and the parts too when asked.
 */
using System.IO.Compression;

namespace Clowder.Core.Client;

public sealed class SquareClientInstaller(ClientPaths paths, FastDownloader dl)
{
    string PartsDir => Path.Combine(paths.CacheDir, "installer");
    string UnpackDir => Path.Combine(paths.CacheDir, "installer-unpacked");

    /// <summary>Named by the last segment of the part's URL path.</summary>
    string PartPath(InstallerPart part) => Path.Combine(PartsDir, Path.GetFileName(new Uri(part.Url).LocalPath));

    public async Task DownloadAsync(IReadOnlyList<InstallerPart> parts, int step, int steps, IProgress<StepProgress> p, CancellationToken ct)
    {
        var jobs = parts.Select(part => new DownloadJob(new Uri(part.Url), PartPath(part), part.Bytes, part.Sha256)).ToList();
        var progress = new Progress<DownloadProgress>(d => p.Report(new StepProgress(step, steps,
            "Downloading the game", $"Installer part {Math.Min(d.FilesDone + 1, d.FilesTotal)} of {d.FilesTotal}",
            d.BytesDone, d.BytesTotal, d.BytesPerSecond, false, true)));
        await dl.DownloadAllAsync(jobs, progress, ct);
    }

    public Task UnpackAsync(IReadOnlyList<InstallerPart> parts, int step, int steps, IProgress<StepProgress> p, CancellationToken ct) => Task.Run(() =>
    {
        // A folder left by an interrupted unpack is started over.
        if (Directory.Exists(UnpackDir)) Directory.Delete(UnpackDir, recursive: true);
        var archives = new List<ZipArchive>();
        try
        {
            // Opened one by one inside the try, so a part that fails to open still closes the earlier ones.
            foreach (var part in parts) archives.Add(ZipFile.OpenRead(PartPath(part)));
            var total = archives.Sum(a => a.Entries.Sum(e => e.Length));
            long done = 0;
            foreach (var entry in archives.SelectMany(a => a.Entries))
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var target = SafeJoin(UnpackDir, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                done += entry.Length;
                p.Report(new StepProgress(step, steps, "Unpacking the game installer", entry.Name, done, total, 0, false, true));
            }
        }
        finally { archives.ForEach(a => a.Dispose()); }
    }, ct);

    /// <summary>
    /// Moves each of the unpacked game, viewer and card-game folders, wherever it lies in the
    /// unpacked tree, to its place under GameRoot.
    /// </summary>
    public Task LayOutFilesAsync(long total, int step, int steps, IProgress<StepProgress> p, CancellationToken ct) => Task.Run(() =>
    {
        long done = 0;
        foreach (var target in new[] { paths.FfxiDir, paths.PolDir, paths.TetraDir })
        {
            var source = Directory.EnumerateDirectories(UnpackDir, Path.GetFileName(target), SearchOption.AllDirectories).FirstOrDefault();
            if (source is null) continue;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList())
            {
                ct.ThrowIfCancellationRequested();
                var dest = SafeJoin(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                done += new FileInfo(file).Length;
                File.Move(file, dest, overwrite: true);
                p.Report(new StepProgress(step, steps, "Laying out the game files", Path.GetFileName(dest), done, total, 0, false, true));
            }
        }
    }, ct);

    public void CleanUp(bool removeInstaller)
    {
        foreach (var folder in removeInstaller ? new[] { UnpackDir, PartsDir } : [UnpackDir])
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (IOException) { /* the next run clears it */ }
            catch (UnauthorizedAccessException) { /* same */ }
        }
    }

    /// <summary>Joins a path written with either slash under root, refusing one that would leave it.</summary>
    public static string SafeJoin(string root, string relativePath)
        => ParallelDownloader.SafeDestination(root, relativePath.Replace('\\', '/'));
}
