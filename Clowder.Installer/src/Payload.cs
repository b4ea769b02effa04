/*
 * Unpacks the program files embedded in the setup into a per-user folder. It then reads a JSON
 * manifest from the update host and uses it either to fetch and start a newer setup or to replace
 * the launcher and boot loader in that folder with newer copies. Payload.Unpack must run first,
 * because CheckAsync writes into Payload.Directory, which points at the unpacked folder only after
 * a successful unpack. Every download goes through DownloadVerifiedAsync, which checks size and
 * SHA-256 against the manifest entry and deletes the file on any mismatch or error.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Clowder.Installer;

/// <summary>
/// The setup carries the real installer as an embedded archive. Running setup
/// unpacks it locally every time, so a newer setup always works from a clean
/// root instead of half-deleting and reinstalling itself.
/// </summary>
public static class Payload
{
    private const string Prefix = "payload/";
    /// <summary>
    /// Stays at the program's own folder until Unpack finishes with at least one resource; if
    /// unpacking throws part way, it is never switched to the half-written folder.
    /// </summary>
    public static string Directory { get; private set; } = AppContext.BaseDirectory;

    /// <summary>
    /// Order matters: index 0 is the launcher and index 1 the boot loader, and both files pick them
    /// by position.
    /// </summary>
    public static readonly string[] ProgramFiles =
        ["ClowderLauncher.exe", "ClowderBootLoader.exe", "ClowderBaseLoader.exe"];

    public static string SetupProgramPath => Environment.ProcessPath!;

    public static void Unpack(IProgress<double>? progress = null)
    {
        var assembly = typeof(Payload).Assembly;
        var members = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
        if (members.Length == 0) { progress?.Report(1); return; }

        // The total byte count is taken up front by opening each resource once, so progress can be
        // a fraction; for resources of 3 MB and 1 MB, the report once the first is written is
        // 0.75.
        long total = members.Sum(name => { using var s = assembly.GetManifestResourceStream(name)!; return s.Length; });
        long done = 0;
        string directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClowderSetup", "payload");
        System.IO.Directory.CreateDirectory(directory);
        foreach (var name in members)
        {
            // A name such as payload/bin/a.dll becomes bin\a.dll on Windows, so nested folders are
            // recreated below the target.
            string relative = name[Prefix.Length..].Replace('/', System.IO.Path.DirectorySeparatorChar);
            string target = System.IO.Path.Combine(directory, relative);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            using var source = assembly.GetManifestResourceStream(name)!;
            using var output = File.Create(target);
            var buffer = new byte[1024 * 1024]; int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read); done += read; progress?.Report(done / (double)total);
            }
        }
        Directory = directory;
    }
}

public sealed class ProgramManifest
{
    public ProgramEntry? Setup { get; set; }
    public ProgramEntry? Launcher { get; set; }
    public ProgramEntry? BootLoader { get; set; }
}

/// <summary>
/// An empty Url or Sha256 makes CheckAsync skip the entry, and a Size of 0 makes the size check
/// after download pass without comparing.
/// </summary>
public sealed class ProgramEntry
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Version { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>
/// The installer is already a small, separate program. Before it copies the
/// loaders it can ask the game host for the newest copies.
/// </summary>
public static class ProgramUpdates
{
    public static Uri ManifestUri { get; set; } = new("https://updates.example/launcher/programs.json");
    public const string SetupVersion = "2026.12.07.2";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Replaces the manifest address only with an absolute URI on a loopback host; anything else
    /// leaves the current address unchanged.
    /// </summary>
    public static void UseTestManifest(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback)
            ManifestUri = uri;
    }

    /// <summary>
    /// Reports go out as text plus a 0 to 1 fraction. Returns true only when a newer setup was
    /// downloaded, verified and started, which tells the caller to exit.
    /// </summary>
    public static async Task<bool> CheckAsync(Action<string, double> report, bool allowSelfUpdate)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        ProgramManifest? manifest;
        try
        {
            report("Checking for the newest Clowder launcher...", 0);
            // The manifest request gets its own 15-second limit; the client's 20-minute timeout is
            // left for the program downloads.
            using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            manifest = JsonSerializer.Deserialize<ProgramManifest>(
                await http.GetStringAsync(ManifestUri, quick.Token), Json);
        }
        catch (Exception)
        {
            return false;
        }
        if (manifest is null) return false;
        // A rerun of setup downloads its own replacement and the replacement
        // does the rest. The download happens before anything local is touched.
        if (allowSelfUpdate && manifest.Setup is { Url.Length: > 0, Sha256.Length: > 0 } update
            && IsNewer(update.Version, SetupVersion))
        {
            // Safe keeps only letters, digits and dots, so the file name stays inside the temp
            // ClowderSetup folder.
            string downloaded = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "ClowderSetup", $"ClowderSetup-{Safe(update.Version)}.exe");
            if (await DownloadVerifiedAsync(http, update, downloaded, "Downloading the newest Clowder Setup", report))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloaded, "--no-self-update")
                { UseShellExecute = true });
                return true;
            }
        }

        foreach (var (entry, file) in new[]
        { (manifest.Launcher, Payload.ProgramFiles[0]), (manifest.BootLoader, Payload.ProgramFiles[1]) })
        {
            if (entry is null || string.IsNullOrEmpty(entry.Url) || string.IsNullOrEmpty(entry.Sha256)) continue;
            string target = System.IO.Path.Combine(Payload.Directory, file);
            // Sha256Of returns upper-case hex, so the comparison ignores case; a file that already
            // matches is left alone.
            if (System.IO.File.Exists(target) && Sha256Of(target).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
            // Downloading beside the target and moving over it only after verification means a
            // failed download leaves the old file in place.
            string temporary = target + ".download";
            if (await DownloadVerifiedAsync(http, entry, temporary,
                "Downloading the newest " + (file.Contains("Launcher") ? "launcher" : "boot loader"), report))
                File.Move(temporary, target, overwrite: true);
        }
        report("Clowder is up to date.", 1);
        return false;
    }

    /// <summary>
    /// Streams the body to target, then checks the size when Size is above 0 and the hash when
    /// Sha256 is set. On a mismatch or any exception it returns false and removes the file, so
    /// target is kept only when the download is verified.
    /// </summary>
    private static async Task<bool> DownloadVerifiedAsync(HttpClient http, ProgramEntry entry, string target, string label, Action<string, double> report)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            using var response = await http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? entry.Size;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(target))
            {
                var buffer = new byte[1024 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    double p = total > 0 ? (double)done / total : 0;
                    // For 52,428,800 of 104,857,600 bytes this reports 50 of 100 MB at 0.5.
                    report($"{label}... {done / 1048576.0:F0} of {total / 1048576.0:F0} MB", p);
                }
            }
            // This runs after the using block has closed the output file, so the length and hash
            // see all of the written content.
            if ((entry.Size > 0 && new FileInfo(target).Length != entry.Size)
                || (entry.Sha256.Length > 0 && !Sha256Of(target).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)))
            { File.Delete(target); return false; }
            return true;
        }
        catch (Exception)
        {
            try { if (File.Exists(target)) File.Delete(target); } catch (IOException) { }
            return false;
        }
    }

    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Both strings need two to four numeric parts; 1.10.0 is newer than 1.9.3 because parts
    /// compare as numbers, and an unparsable version on either side gives false.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var newer) && Version.TryParse(current, out var mine) && newer > mine;

    private static string Safe(string text) => string.Concat(text.Where(c => char.IsLetterOrDigit(c) || c == '.'));
}
