/*
 * Fetches a list of files into place, counting every byte received in one shared counter that a
 * quarter-second ticker turns into smoothed speed and progress reports. A file that already
 * matches is skipped; otherwise it is written to a .part file, hashed, and moved over the
 * destination. Large files are split into fixed chunks that concurrent workers write by offset,
 * and a .chunks JSON list of finished chunk numbers lets a later run resume. Small files stream in
 * one request. Every request first takes a slot from one semaphore shared by all files, and a
 * failed attempt subtracts its bytes before retrying with growing delays.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Clowder.Core.Client;

/// <summary>Downloads many files onto many connections and checks each one before using it.</summary>
public sealed class FastDownloader(HttpClient http, DownloadOptions? options = null)
{
    private readonly HttpClient _http = http;
    private readonly DownloadOptions _opt = options ?? new DownloadOptions();
    /// <summary>
    /// Caps open requests across all files and chunks together; every request takes a slot before
    /// sending and returns it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _connections = new(options?.MaxConnections ?? new DownloadOptions().MaxConnections);
    /// <summary>
    /// Bytes received across the batch, changed only through Interlocked and reduced again when an
    /// attempt fails, so a retried piece is not counted twice.
    /// </summary>
    private long _bytesDone;
    /// <summary>
    /// A request that delivers no data for this many seconds is abandoned as stalled; each read
    /// restarts the timer.
    /// </summary>
    private const int StallSeconds = 20;

    /// <summary>
    /// Downloads <paramref name="jobs"/> and reports progress through <paramref name="progress"/>.
    /// </summary>
    public async Task DownloadAllAsync(IReadOnlyList<DownloadJob> jobs, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // The total is the sum of declared lengths, and skipped complete files add their full
        // length to the counter, so progress still reaches the total.
        var total = jobs.Sum(j => j.Length);
        var filesDone = 0;
        var current = "";
        // Reset here because the counter belongs to the instance rather than to this call.
        _bytesDone = 0;
        var sw = Stopwatch.StartNew();
        var lastBytes = 0L;
        var lastT = 0.0;
        var speed = 0.0;

        // Speed is bytes over time, not over files: a ticker measures the byte counter.
        using var ticker = new CancellationTokenSource();
        var report = Task.Run(async () =>
        {
            while (!ticker.IsCancellationRequested)
            {
                try { await Task.Delay(250, ticker.Token); } catch (OperationCanceledException) { }
                var t = sw.Elapsed.TotalSeconds;
                var now = Interlocked.Read(ref _bytesDone);
                // Rate since the last tick; the 0.001 floor avoids a division by zero when two
                // ticks read the same time.
                var bps = (now - lastBytes) / Math.Max(0.001, t - lastT);
                // Moving average that gives the newest sample one fifth of the weight: a speed of
                // 100 B/s followed by a 200 B/s sample gives 80 + 40 = 120 B/s.
                speed = speed == 0 ? bps : (speed * 0.8) + (bps * 0.2); // smooth it a little
                lastBytes = now;
                lastT = t;
                progress?.Report(new DownloadProgress(now, total, speed, Volatile.Read(ref filesDone), jobs.Count, current));
            }
        });

        try
        {
            // Up to MaxConcurrentFiles files run at once; the first exception or cancellation
            // stops the rest and is raised after the finally block runs.
            await Parallel.ForEachAsync(jobs, new ParallelOptions { MaxDegreeOfParallelism = _opt.MaxConcurrentFiles, CancellationToken = ct },
                async (job, token) =>
                {
                    // Names the last file started; with several files in flight, only one of them
                    // is shown.
                    current = Path.GetFileName(job.Destination);
                    await DownloadOneAsync(job, token).ConfigureAwait(false);
                    Interlocked.Increment(ref filesDone);
                }).ConfigureAwait(false);
        }
        finally
        {
            // Stopping and awaiting the ticker ensures none of its reports can arrive after the
            // final one below.
            ticker.Cancel();
            await report.ConfigureAwait(false);
            // The final report has an empty file name and is sent even when the batch failed or
            // was cancelled.
            progress?.Report(new DownloadProgress(Interlocked.Read(ref _bytesDone), total, speed, filesDone, jobs.Count, ""));
        }
    }

    /// <summary>Downloads one file. A finished file with the right size and hash is left alone.</summary>
    public async Task DownloadOneAsync(DownloadJob job, CancellationToken ct)
    {
        // A destination of the right length is hashed when a hash is given, and a match counts it
        // as done with no request. Convert.ToHexString gives uppercase, so the expected hash is
        // uppercased before comparing.
        if (File.Exists(job.Destination) && new FileInfo(job.Destination).Length == job.Length &&
            (job.Sha256 is null || await HashFileAsync(job.Destination, ct) == job.Sha256.ToUpperInvariant()))
        {
            Interlocked.Add(ref _bytesDone, job.Length);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.Destination))!);

        // Data lands in the .part file and reaches the destination only after the check, so a
        // half-written file never sits under the real name.
        var part = job.Destination + ".part";
        var state = job.Destination + ".chunks";

        // Files of at least SegmentThreshold bytes are split into chunks; smaller ones use a
        // single request.
        if (job.Length >= _opt.SegmentThreshold)
            await DownloadSegmentedAsync(job, part, state, ct).ConfigureAwait(false);
        else
            await DownloadSingleAsync(job, part, ct).ConfigureAwait(false);

        if (job.Sha256 is not null)
        {
            var actual = await HashFileAsync(part, ct).ConfigureAwait(false);
            if (actual != job.Sha256.ToUpperInvariant())
            {
                // Both files are removed so the next run starts from nothing instead of resuming
                // the bad data.
                File.Delete(part);
                File.Delete(state);
                throw new InvalidDataException($"{Path.GetFileName(job.Destination)} failed its check (expected {job.Sha256}, got {actual}). It will be downloaded again next time.");
            }
        }

        // Overwrites any existing destination, such as an older copy that failed the size or hash
        // test above.
        File.Move(part, job.Destination, true);
        File.Delete(state);
    }

    /// <summary>Pulls one file piece by piece on many connections, each writing its own place in one file.</summary>
    private async Task DownloadSegmentedAsync(DownloadJob job, string part, string state, CancellationToken ct)
    {
        // Ceiling division: 10 bytes with ChunkSize 4 gives (10 + 3) / 4 = 3 chunks.
        var chunkCount = (int)((job.Length + _opt.ChunkSize - 1) / _opt.ChunkSize);
        var done = LoadState(state, chunkCount, part, job.Length);
        // Chunks already recorded count toward progress immediately, so a resumed file starts
        // part-way.
        foreach (var i in done) Interlocked.Add(ref _bytesDone, ChunkLength(i, job.Length));

        // The part file is sized to the full length up front so chunks can be written at their
        // offsets in any order; an existing file of the right size keeps its data for resuming.
        using (var create = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            if (create.Length != job.Length) create.SetLength(job.Length);

        // All workers share one asynchronous handle, and RandomAccess writes take explicit
        // offsets, so no shared file position is involved.
        using var handle = File.OpenHandle(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, FileOptions.Asynchronous);
        var todo = new ConcurrentQueue<int>(Enumerable.Range(0, chunkCount).Where(i => !done.Contains(i)));
        var saveLock = new object();
        // Workers number half of MaxConnections, at least 2, but never more than the chunks left:
        // MaxConnections 16 with 3 chunks left gives min(8, 3) = 3.
        var workers = Math.Min(Math.Max(2, _opt.MaxConnections / 2), Math.Max(1, todo.Count));
        async Task Worker()
        {
            while (todo.TryDequeue(out var i))
            {
                var from = i * _opt.ChunkSize;
                var len = ChunkLength(i, job.Length);
                await WithRetryAsync(async () =>
                                     {
                                         await _connections.WaitAsync(ct).ConfigureAwait(false);
                                         try { await FetchRangeAsync(job.Url, handle, from, len, ct).ConfigureAwait(false); }
                                         finally { _connections.Release(); }
                                     },
                                     onFail: () => Interlocked.Add(ref _bytesDone, 0),
                                     ct).ConfigureAwait(false);
                // The lock guards the HashSet, which is not thread-safe, and the state file, which
                // each save rewrites whole. A chunk is recorded only after its bytes are written,
                // so an interruption at worst fetches it again.
                lock (saveLock)
                {
                    done.Add(i);
                    SaveState(state, done);
                }
            }
        }
        // A worker's failure that outlasts its retries surfaces here, and chunks finished by then
        // stay recorded for the next run.
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Worker())).ConfigureAwait(false);
    }

    /// <summary>Fetches bytes [from, from+len) and writes them at the same place in the file.</summary>
    private async Task FetchRangeAsync(Uri url, SafeFileHandle handle, long from, long len, CancellationToken ct)
    {
        // A connection that stops moving shows no error, so each read carries its own deadline.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This deadline covers the response headers and is pushed back after each read below.
        stall.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The end of a Range header is inclusive: from 0 with len 4 asks for bytes 0 to 3.
        req.Headers.Range = new RangeHeaderValue(from, from + len - 1);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
        // 200 means the server sent the whole file; writing it at our offset would fill the chunk with
        // garbage.
        if (resp.StatusCode != HttpStatusCode.PartialContent)
            throw new HttpRequestException($"Server did not honor a range request ({(int)resp.StatusCode}).");

        await using var s = await resp.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
        var buf = new byte[256 * 1024];
        long written = 0;
        try
        {
            int n;
            while ((n = await s.ReadAsync(buf, stall.Token).ConfigureAwait(false)) > 0)
            {
                stall.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
                // Writing past len would overwrite the next chunk's bytes.
                if (written + n > len) throw new InvalidDataException("Server sent more data than requested.");
                // The write uses ct rather than the stall token, so a slow disk is not mistaken
                // for a stalled connection.
                await RandomAccess.WriteAsync(handle, buf.AsMemory(0, n), from + written, ct).ConfigureAwait(false);
                written += n;
                Interlocked.Add(ref _bytesDone, n);
            }
            if (written != len) throw new IOException($"Connection ended early ({written} of {len} bytes).");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation that did not come from the caller is the stall timer. Its bytes are
            // taken back off the counter, and it is rethrown as an IOException so WithRetryAsync
            // retries it.
            Interlocked.Add(ref _bytesDone, -written);
            throw new IOException($"No data for {StallSeconds} s on one piece; retrying it.");
        }
        catch { Interlocked.Add(ref _bytesDone, -written); throw; }
    }

    /// <summary>Small files are one request each.</summary>
    private async Task DownloadSingleAsync(DownloadJob job, string part, CancellationToken ct)
    {
        await WithRetryAsync(async () =>
        {
            // The slot is held for the whole transfer and released in the finally block below.
            await _connections.WaitAsync(ct).ConfigureAwait(false);
            long written = 0;
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
            try
            {
                using var resp = await _http.GetAsync(job.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                await using var s = await resp.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
                // FileMode.Create truncates, so each retry rewrites the part file from the start.
                await using var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                var buf = new byte[256 * 1024];
                int n;
                while ((n = await s.ReadAsync(buf, stall.Token).ConfigureAwait(false)) > 0)
                {
                    stall.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
                    await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    written += n;
                    Interlocked.Add(ref _bytesDone, n);
                }
                // Any length mismatch, short or long, is retried like a broken connection.
                if (written != job.Length) throw new IOException($"{Path.GetFileName(job.Destination)}: got {written} of {job.Length} bytes.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Interlocked.Add(ref _bytesDone, -written);
                throw new IOException($"No data for {StallSeconds} s; retrying.");
            }
            catch
            {
                Interlocked.Add(ref _bytesDone, -written);
                throw;
            }
            finally { _connections.Release(); }
        }, onFail: () => { }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Retries only network, I/O and timeout failures, and only while attempts remain and the
    /// caller has not cancelled; anything else is thrown at once. The wait is 2^attempt seconds:
    /// with RetriesPerChunk 3, attempt 1 waits 2 s, attempt 2 waits 4 s, and attempt 3's failure is
    /// thrown.
    /// </summary>
    private async Task WithRetryAsync(Func<Task> action, Action onFail, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { await action().ConfigureAwait(false); return; }
            catch (Exception ex) when (attempt < _opt.RetriesPerChunk && !ct.IsCancellationRequested &&
                                       (ex is HttpRequestException or IOException or TaskCanceledException))
            {
                onFail();
                // The delay honours ct, so cancelling during a back-off ends it at once.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Every chunk is ChunkSize long except the last: chunk 2 of a 10-byte file with ChunkSize 4 is
    /// min(4, 10 - 8) = 2 bytes.
    /// </summary>
    private long ChunkLength(int i, long total) => Math.Min(_opt.ChunkSize, total - i * _opt.ChunkSize);

    /// <summary>
    /// Recorded chunks count only when a part file of the exact length exists. Numbers outside 0 to
    /// chunkCount - 1 are dropped, and malformed JSON means starting with an empty set.
    /// </summary>
    private static HashSet<int> LoadState(string state, int chunkCount, string part, long length)
    {
        try
        {
            if (File.Exists(state) && File.Exists(part) && new FileInfo(part).Length == length)
                return (JsonSerializer.Deserialize<int[]>(File.ReadAllText(state)) ?? []).Where(i => i >= 0 && i < chunkCount).ToHashSet();
        }
        catch (JsonException) { }
        return [];
    }

    private static void SaveState(string state, HashSet<int> done)
    {
        // The list goes to a temporary file that then replaces the old one, so an interruption
        // mid-write leaves the previous list instead of a truncated one.
        var tmp = state + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(done.OrderBy(i => i)));
        File.Move(tmp, state, true);
    }

    /// <summary>
    /// Returns the SHA-256 digest as uppercase hex, the form every comparison in this class
    /// expects.
    /// </summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest);
    }
}

/// <summary>One file to fetch: where from, where to, its length and, when known, its SHA-256.</summary>
public sealed record DownloadJob(Uri Url, string Destination, long Length, string? Sha256);

/// <summary>A snapshot of a batch: bytes so far and in all, smoothed speed, files, and the file last started.</summary>
public sealed record DownloadProgress(long BytesDone, long BytesTotal, double BytesPerSecond, int FilesDone, int FilesTotal, string CurrentFile);

public sealed class DownloadOptions
{
    /// <summary>Open requests across every file and chunk at once.</summary>
    public int MaxConnections { get; set; } = 16;
    public int MaxConcurrentFiles { get; set; } = 4;
    /// <summary>Files of at least this many bytes are fetched in ranged chunks.</summary>
    public long SegmentThreshold { get; set; } = 32L * 1024 * 1024;
    public long ChunkSize { get; set; } = 8L * 1024 * 1024;
    public int RetriesPerChunk { get; set; } = 3;
}
