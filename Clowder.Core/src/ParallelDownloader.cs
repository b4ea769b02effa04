/*
 * Brings a folder in line with a release's file list: each file is checked by size and SHA-256,
 * and only files that don't match are fetched, several at once. A download streams into a .partial
 * file, is verified again, and only then moved over the destination, so a failed or bad transfer
 * never replaces the existing file. All workers add to one shared byte counter through
 * Interlocked, and each step reports the running total and average speed to the optional progress
 * sink.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace Clowder.Core;

public sealed class ParallelDownloader(HttpClient http)
{
    /// <summary>
    /// Leaves two cores free but never drops below two workers; for example, 8 cores give 6 and 3
    /// cores give 2.
    /// </summary>
    public static int RecommendedConcurrency => Math.Max(2, Environment.ProcessorCount - 2);

    public async Task DownloadAsync(
        IReadOnlyList<ReleaseFile> files,
        string destinationRoot,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var total = files.Sum(file => file.Bytes);
        var done = 0L;
        var timer = Stopwatch.StartNew();

        await Parallel.ForEachAsync(
            files,
            new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = RecommendedConcurrency },
            async (file, token) =>
            {
                var destination = SafeDestination(destinationRoot, file.Path);
                if (await IsCurrentAsync(destination, file, token))
                {
                    // Files that are already current still add their full size, so done can reach
                    // total even when nothing is downloaded.
                    var current = Interlocked.Add(ref done, file.Bytes);
                    Report(progress, current, total, timer, file.Path, "Already current");
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var partial = destination + ".partial";
                // ResponseHeadersRead lets the body be streamed in chunks rather than buffered
                // whole in memory.
                using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, true);

                var buffer = new byte[256 * 1024];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    var current = Interlocked.Add(ref done, read);
                    Report(progress, current, total, timer, file.Path, "Downloading changed files");
                }

                await target.FlushAsync(token);
                // Closing releases the write handle so the partial file can be reopened for
                // hashing and then moved.
                target.Close();
                if (!await IsCurrentAsync(partial, file, token))
                {
                    throw new InvalidDataException(file.Path + " failed its SHA-256 verification.");
                }

                File.Move(partial, destination, true);
            });
    }

    public static string SafeDestination(string root, string relativePath)
    {
        // The trailing separator makes the prefix check match whole folder names, so a sibling
        // such as C:\Game2 doesn't pass for the root C:\Game.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // GetFullPath has already resolved any .. segments, so this check catches paths that end
        // up outside the root.
        if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A release path tried to leave the Clowder install folder.");
        }

        return destination;
    }

    private static async Task<bool> IsCurrentAsync(string path, ReleaseFile expected, CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        // A missing file or a size mismatch is rejected before paying for a full hash.
        if (!file.Exists || file.Length != expected.Bytes)
        {
            return false;
        }

        await using var stream = file.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void Report(
        IProgress<TransferProgress>? sink,
        long done,
        long total,
        Stopwatch timer,
        string file,
        string status)
    {
        // This is the average speed since the start, not the current rate; the 0.1 s floor avoids
        // dividing by zero on the first report.
        var bytesPerSecond = done / Math.Max(0.1, timer.Elapsed.TotalSeconds);
        sink?.Report(new TransferProgress(done, total, bytesPerSecond, file, status, false));
    }
}
