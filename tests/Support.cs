/*
 * Shared test support. FileServer serves registered byte arrays over HTTP on a loopback port and
 * logs every request, ToLoopback reroutes an HttpClient's requests to it, and Make builds
 * temporary folders, files, zips and upper-case SHA-256 hex. Tests register content with Add, then
 * use the returned Uri or let ToLoopback rewrite real-looking URLs. They read Requests or Count to
 * see what was fetched.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Clowder.Tests;

/// <summary>Serves files from memory on 127.0.0.1, honouring Range requests unless told not to, and logs each request.</summary>
public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _files = new();
    /// <summary>
    /// Each entry is the path, plus a space and the Range header when one was sent, for example
    /// "big.bin bytes=0-255".
    /// </summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    public bool IgnoreRange { get; set; }
    public Uri Base { get; }

    public FileServer()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is then stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Base = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Base.ToString());
        _listener.Start();
        // The accept loop serves each request on its own task, so chunk requests can overlap. When
        // the listener closes, GetContextAsync throws and the loop ends.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try { var context = await _listener.GetContextAsync(); _ = Task.Run(() => Serve(context)); }
                catch (Exception) { return; }
            }
        });
    }

    public Uri Add(string path, byte[] content) { _files[path] = content; return new Uri(Base, path); }

    /// <summary>
    /// Compares only the part before the first space, so ranged requests count toward their file.
    /// </summary>
    public int Count(string path) => Requests.Count(r => r.Split(' ')[0] == path);

    private void Serve(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        var range = context.Request.Headers["Range"];
        // The request is logged before the lookup, so requests for unknown paths also count.
        Requests.Enqueue(range is null ? path : path + " " + range);
        using var response = context.Response;
        if (!_files.TryGetValue(path, out var data)) { response.StatusCode = 404; return; }
        long from = 0, to = data.Length - 1;
        if (range is not null && !IgnoreRange)
        {
            // Parses "bytes=from-to" and clamps the end to the last byte, so bytes=768-1023 on a
            // 1000-byte file serves 768-999.
            var ends = range["bytes=".Length..].Split('-');
            (from, to) = (long.Parse(ends[0]), Math.Min(long.Parse(ends[1]), data.Length - 1));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
        }
        response.ContentLength64 = to - from + 1;
        // A write failure is swallowed so that a closed connection does not fault the serving
        // task.
        try { response.OutputStream.Write(data, (int)from, (int)(to - from + 1)); }
        catch (HttpListenerException) { }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Sends every request, whatever its host, to the loopback server instead.</summary>
public sealed class ToLoopback(Uri server) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = server.Host, Port = server.Port }.Uri;
        return base.SendAsync(request, ct);
    }
}

public static class Make
{
    public static string TempDir()
    {
        // A new GUID folder for each call keeps tests apart. The folders are not removed
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "clowder-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Returns upper-case hex, as Convert.ToHexString produces.
    /// </summary>
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written to the
        // stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// Creates any missing parent folders and returns the full path.
    /// </summary>
    public static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
