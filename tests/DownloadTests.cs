/*
 * Tests for FastDownloader and ReleaseUpdater run against the in-memory FileServer. They read its
 * request log to see what was fetched, in which ranges and how often. The downloader uses the
 * Small options, so the 1000-byte Big file crosses the 500-byte segment threshold and is split
 * into 256-byte chunks, while the 12-byte file is fetched whole. Each test makes its own server
 * and temporary folder, so logs and files never carry over between tests.
 */
using System.Text.Json;
using Clowder.Core;
using Clowder.Core.Client;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

public class DownloadTests
{
    /// <summary>
    /// SegmentThreshold 500 splits Big but not the small file. ChunkSize 256 cuts Big's 1000 bytes
    /// into the ranges 0-255, 256-511, 512-767 and 768-999, and the last range is short.
    /// </summary>
    private static readonly DownloadOptions Small = new() { SegmentThreshold = 500, ChunkSize = 256, RetriesPerChunk = 1 };
    /// <summary>
    /// Multiplying by 7 and wrapping to a byte gives varied content, so a chunk written at the
    /// wrong offset changes the bytes and fails the comparison.
    /// </summary>
    private static readonly byte[] Big = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public async Task Small_files_come_whole_large_ones_in_ranges_and_current_ones_stay()
    {
        using var server = new FileServer();
        var small = Bytes("a small file");
        var dir = TempDir();
        // The second hash is lower-case while Sha returns upper-case hex, so the check is expected
        // to ignore case. The sub folder for the big file does not exist yet and must be created.
        var jobs = new[]
        {
            new DownloadJob(server.Add("small.bin", small), Path.Combine(dir, "small.bin"), small.Length, Sha(small)),
            new DownloadJob(server.Add("big.bin", Big), Path.Combine(dir, "sub", "big.bin"), Big.Length, Sha(Big).ToLowerInvariant()),
        };
        var reports = new List<DownloadProgress>();
        await new FastDownloader(new HttpClient(), Small).DownloadAllAsync(jobs, new SyncProgress<DownloadProgress>(reports.Add), default);

        Assert.Equal(small, File.ReadAllBytes(jobs[0].Destination));
        Assert.Equal(Big, File.ReadAllBytes(jobs[1].Destination));
        Assert.Equal(["small.bin"], server.Requests.Where(r => r.StartsWith("small")));
        Assert.Equal(["big.bin bytes=0-255", "big.bin bytes=256-511", "big.bin bytes=512-767", "big.bin bytes=768-999"],
            server.Requests.Where(r => r.StartsWith("big")).Order());
        // 1012 is the 12 small bytes plus the 1000 big ones. The speed is copied from the report
        // itself because it varies, and 2 of 2 means both jobs finished.
        Assert.Equal(new DownloadProgress(1012, 1012, reports[^1].BytesPerSecond, 2, 2, ""), reports[^1]);
        // The .chunks side file, which holds finished chunk indexes, is expected to be gone once
        // the file is complete.
        Assert.False(File.Exists(jobs[1].Destination + ".chunks"));

        // This second run covers files that are already current. The total stays at five requests
        // (one whole and four ranges), so files whose size and hash already match are skipped.
        await new FastDownloader(new HttpClient(), Small).DownloadAllAsync(jobs, null, default);
        Assert.Equal(5, server.Requests.Count);
    }

    [Fact]
    public async Task An_interrupted_segmented_download_resumes_its_missing_chunks()
    {
        using var server = new FileServer();
        var destination = Path.Combine(TempDir(), "big.bin");
        // The .part file is full size but only its first 512 bytes are filled, and .chunks lists
        // chunks 0 and 1 as done. So only chunks 2 and 3, bytes 512-999, should be requested.
        var part = new byte[Big.Length];
        Big.AsSpan(0, 512).CopyTo(part);
        File.WriteAllBytes(destination + ".part", part);
        File.WriteAllText(destination + ".chunks", "[0,1]");

        await new FastDownloader(new HttpClient(), Small).DownloadAllAsync(
            [new DownloadJob(server.Add("big.bin", Big), destination, Big.Length, Sha(Big))], null, default);

        Assert.Equal(Big, File.ReadAllBytes(destination));
        Assert.Equal(["big.bin bytes=512-767", "big.bin bytes=768-999"], server.Requests.Order());
    }

    [Fact]
    public async Task A_wrong_hash_or_a_server_ignoring_ranges_is_refused()
    {
        using var server = new FileServer();
        var destination = Path.Combine(TempDir(), "small.bin");
        // "tampered" is 8 bytes, so the size matches and only the hash differs. After the failure
        // neither the partial file nor the final file may remain.
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => new FastDownloader(new HttpClient(), Small).DownloadAllAsync(
            [new DownloadJob(server.Add("small.bin", Bytes("tampered")), destination, 8, Sha(Bytes("original")))], null, default));
        Assert.Contains("failed its check", bad.Message);
        Assert.False(File.Exists(destination + ".part"));
        Assert.False(File.Exists(destination));

        // With ranges ignored, the server answers a range request with the whole body and status
        // 200. The downloader must refuse that for the 1000-byte segmented job.
        server.IgnoreRange = true;
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new FastDownloader(new HttpClient(), Small).DownloadAllAsync(
            [new DownloadJob(server.Add("big.bin", Big), destination, Big.Length, Sha(Big))], null, default));
        Assert.Contains("did not honor a range request", refused.Message);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public async Task Release_update_fetches_changes_and_puts_back_dropped_overrides()
    {
        using var server = new FileServer();
        var root = TempDir();
        var (a, b, patch) = (Bytes("new a"), Bytes("current b"), Bytes("patched"));
        Write(root, "b.txt", "current b");
        Write(root, "data/o.dat", "original");
        // These local helpers work as a pair. File registers the content on the server and
        // describes it by size and hash, and Manifest serves a JSON release manifest listing those
        // files.
        ReleaseFile File(string path, byte[] data, bool reversible = false) => new(path, data.Length, Sha(data), server.Add(path, data), reversible);
        Uri Manifest(string name, params ReleaseFile[] files) => server.Add(name, JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest(name, false, files)));
        var updater = new ReleaseUpdater(new HttpClient());

        // b.txt already holds matching content, so it is never fetched. data/o.dat is marked
        // reversible, so its earlier content is saved under .clowder-originals before the patch is
        // written.
        await updater.UpdateAsync(Manifest("r1", File("a.txt", a), File("b.txt", b), File("data/o.dat", patch, true)), root, null, default);
        Assert.Equal("new a", System.IO.File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.Equal("patched", System.IO.File.ReadAllText(Path.Combine(root, "data", "o.dat")));
        Assert.Equal("original", System.IO.File.ReadAllText(Path.Combine(root, ".clowder-originals", "data", "o.dat")));
        Assert.Equal(0, server.Count("b.txt"));

        // r2 drops o.dat, so the saved original is put back. a.txt is already current, so its
        // request count stays at one.
        await updater.UpdateAsync(Manifest("r2", File("a.txt", a)), root, null, default);
        Assert.Equal("original", System.IO.File.ReadAllText(Path.Combine(root, "data", "o.dat")));
        Assert.Equal(1, server.Count("a.txt"));

        // A path that climbs out of the install root with .. is refused.
        var escape = await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync(Manifest("r3", File("../evil.txt", a)), root, null, default));
        Assert.Contains("leave the Clowder install folder", escape.Message);
    }
}

/// <summary>Reports on the caller's thread, in order, unlike Progress&lt;T&gt;.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
