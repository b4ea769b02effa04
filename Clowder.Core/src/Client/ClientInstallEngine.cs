/*
 * Installs the game client in a fixed order and, as a separate job, the add-on loader.
 * InstallGameAsync checks disk space and reads the release manifest. It then makes sure the x86
 * runtime is present and lays out the base game only when either game folder is missing. It
 * applies the update pack when the receipt's release differs or the base was just laid out, then
 * verifies every listed file and repeats the pack steps once if any fail. The receipt is written
 * only after verification passes, and InstalledRelease reads it back so a later run can skip the
 * pack. InstallAshitaAsync shares only the downloader and cache folder with the game path, and it
 * always reports itself as the last step.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Clowder.Core.Client;

// Two separate things get installed here.
//
//   InstallGameAsync         — steps 1-7. Ashita is not touched.
//   InstallAshitaAsync       — step 8. Safe any time.
//
// The receipt only exists when all seven game steps succeed, so a failed install re-runs everything and
// changes nothing that already worked.
public sealed class ClientInstallEngine
{
    /// <summary>
    /// Step count shown on every progress report. The game install reports steps 0 to 7, and the
    /// add-on loader always reports 8 of 8.
    /// </summary>
    public const int Steps = 8;
    /// <summary>
    /// 35 GiB, which is 37,580,963,840 bytes. It is compared against the drive's free space only on
    /// a fresh install.
    /// </summary>
    const long RequiredBytes = 35L * 1024 * 1024 * 1024;

    readonly ClientPaths _paths;
    readonly HttpClient _http;
    /// <summary>
    /// Built on the same HttpClient and shared by the base, pack and add-on loader downloads.
    /// </summary>
    readonly FastDownloader _dl;

    public ClientInstallEngine(ClientPaths paths, HttpClient http)
    {
        _paths = paths;
        _http = http;
        _dl = new(http);
    }

    // Null when there is no receipt or it cannot be read. A damaged receipt must not stop the launcher —
    // re-installing is what recovers it, and that cannot happen if reading it throws.
    public string? InstalledRelease()
    {
        // Only JsonException is caught, so a read error such as a locked file still throws. A
        // receipt that parses to null also yields null.
        try
        {
            return File.Exists(_paths.ReceiptFile)
                ? JsonSerializer.Deserialize<ClientReceipt>(File.ReadAllText(_paths.ReceiptFile), ClientManifest.Json)?.ReleaseId
                : null;
        }
        catch (JsonException) { return null; }
    }

    public async Task InstallGameAsync(ClientChannel channel, IProgress<StepProgress> p, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.Root);
        // Runs before the manifest fetch, so a full drive fails before any download starts.
        CheckFreeSpace();

        p.Report(new(0, Steps, "Getting ready", "Reading the game file list", 0, 0, 0, Indeterminate: true));
        var manifest = await ClientManifest.FetchAsync(_http, channel, ct);

        // This is step 1. It returns at once when the runtime is already registered or the process
        // runs under Wine.
        await EnsureVcRuntimeAsync(channel, 1, Steps, p, ct);
        var square = new SquareClientInstaller(_paths, _dl);
        // Both must be here. A half-finished run — say, a closed window — can leave one without the other.
        var needBase = !Directory.Exists(_paths.FfxiDir) || !Directory.Exists(_paths.PolDir);
        if (needBase)
        {
            await square.DownloadAsync(manifest.SquareInstaller, 2, Steps, p, ct);
            await square.UnpackAsync(manifest.SquareInstaller, 3, Steps, p, ct);
            // Pack files are left out of the total because step 6 supplies them, so the step 4 bar
            // covers only what the base installer lays out.
            var total = manifest.Ffxi.Where(f => !ClientManifest.IsPackFile(f)).Sum(f => f.Bytes);
            await square.LayOutFilesAsync(total, 4, Steps, p, ct);
        }

        var pack = new ClientPackInstaller(_paths, _dl);
        // A freshly laid-out base always gets the pack, even when the receipt already names this
        // release, because the receipt alone does not put the pack files on disk.
        if (InstalledRelease() != manifest.ReleaseId || needBase)
        {
            await pack.DownloadPackAsync(channel, 5, Steps, p, ct);
            await pack.ApplyAsync(channel, manifest, 6, Steps, p, ct);
        }

        // Step 7 is the whole install check. An interrupted download or an edited file fails it; both are
        // replaced and checked again once.
        var bad = await pack.VerifyAsync(manifest, 7, Steps, p, ct);
        // On a first failure, steps 5 and 6 run again whatever the receipt says. ApplyAsync skips
        // files that already match, so only the failing ones are rewritten. A second failure
        // throws and writes no receipt, and bad[0] is whichever failing path the parallel check
        // added first, not the first in manifest order.
        if (bad.Count > 0)
        {
            await pack.DownloadPackAsync(channel, 5, Steps, p, ct);
            await pack.ApplyAsync(channel, manifest, 6, Steps, p, ct);
            bad = await pack.VerifyAsync(manifest, 7, Steps, p, ct);
            if (bad.Count > 0)
                throw new InvalidDataException(
                    $"{bad.Count} game file(s) do not match the version Clowder runs (first: {bad[0]}). " +
                    $"Run the Clowder installer again. If it keeps happening, ask in the Clowder Discord and mention this message.");
        }

        // Written only here, after verification. Any throw above therefore leaves no receipt for
        // this release, and the next run repeats the pack and the check.
        File.WriteAllText(_paths.ReceiptFile, JsonSerializer.Serialize(new ClientReceipt(manifest.ReleaseId, DateTime.UtcNow), ClientManifest.Json));

        // After the receipt, not before it. A failure in here then costs nothing on the next launch — the
        // download is the part that takes an hour.
        square.CleanUp(removeInstaller: false);
        pack.CleanUp(channel);
        p.Report(new(7, Steps, "Game installed", "Every game file is in place and checked.", 1, 1, 0, Indeterminate: false));
    }

    // Any time, including while the client is open.
    public async Task InstallAshitaAsync(ClientChannel channel, IProgress<StepProgress> p, CancellationToken ct)
    {
        var dir = _paths.AshitaDir;
        var marker = Path.Combine(dir, ".clowder-ashita-version");
        // Both the executable and a marker holding exactly this channel's version (after trimming)
        // must exist. Otherwise the zip is fetched and unpacked again.
        if (File.Exists(Path.Combine(dir, "Ashita-cli.exe")) && File.Exists(marker) &&
            File.ReadAllText(marker).Trim() == channel.AshitaVersion) return;

        // Cached under an ashita folder, named by the last segment of the resolved URL's path.
        var zipPath = Path.Combine(_paths.CacheDir, "ashita", Path.GetFileName(channel.Resolve(channel.Ashita).LocalPath));
        var progress = new Progress<DownloadProgress>(d => p.Report(new(Steps, Steps,
            "Setting up Ashita", $"Downloading Ashita {channel.AshitaVersion}",
            d.BytesDone, d.BytesTotal, d.BytesPerSecond, false, true)));
        // A single job carrying the channel's expected size and SHA-256.
        await _dl.DownloadAllAsync([new DownloadJob(channel.Resolve(channel.Ashita), zipPath, channel.Ashita.Bytes, channel.Ashita.Sha256)], progress, ct);

        p.Report(new(Steps, Steps, "Setting up Ashita", "Unpacking Ashita", 0, 0, 0, Indeterminate: true));
        await Task.Run(() =>
        {
            // Example: entries "A/Ashita-cli.exe" and "A/config/x.ini" share one top segment and
            // all contain a slash, so the prefix is "A/" and files land directly in dir. An empty
            // zip gives a distinct count of 0 and no prefix.
            using var zip = ZipFile.OpenRead(zipPath);
            // Ashita's zips are flat, but cope with a folder the same way the game does.
            var prefix = zip.Entries.Select(x => x.FullName.Split('/')[0]).Distinct().Count() == 1
                && zip.Entries.All(x => x.FullName.Contains('/'))
                    ? zip.Entries[0].FullName.Split('/')[0] + "/"
                    : "";
            foreach (var e in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped; folders are created from
                // each file's own path instead.
                if (string.IsNullOrEmpty(e.Name)) continue;
                var rel = e.FullName[prefix.Length..];
                var local = SquareClientInstaller.SafeJoin(dir, rel);
                // config/ may hold the player's binds and login, and /scripts/ may hold their addons and
                // macros — neither is something we ship, and both can be written while the client is
                // running. Extract only what is not already there; Ashita's own config/ashita/ashita.*
                // files are always replaced.
                if (!rel.StartsWith("config/ashita/ashita.", StringComparison.OrdinalIgnoreCase) &&
                    (rel.StartsWith("config/", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("scripts/", StringComparison.OrdinalIgnoreCase)) && File.Exists(local)) continue;
                // Reached when the entry is outside config/ and scripts/, is a
                // config/ashita/ashita.* file, or has no file on disk yet. For example, an
                // existing config/boot/x.ini is kept, while config/ashita/ashita.ini and
                // plugins/a.dll are always overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                try { e.ExtractToFile(local, overwrite: true); }
                catch (IOException) when (File.Exists(local))
                {
                    // A running client keeps Ashita's executable and plugins open, so they cannot be
                    // overwritten, but Windows still lets them be renamed: the open file is moved
                    // aside and the new one written in its place.
                    File.Move(local, local + ".old", overwrite: true);
                    e.ExtractToFile(local);
                }
            }
        }, ct);

        // config/boot does not exist until the shortcut has been clicked once. Without it, Ashita will
        // not start, which looks exactly like a crash.
        Directory.CreateDirectory(Path.Combine(dir, "config", "boot"));
        // Written last, so an interrupted unpack leaves the old marker or none, and the next call
        // repeats the download and extraction.
        File.WriteAllText(marker, channel.AshitaVersion);
        try { File.Delete(zipPath); } catch (IOException) { } // will go with the next one
    }

    // Microsoft's Visual C++ runtime is a prerequisite for the game on real Windows, and it has no RID,
    // so Ashita's own packages lack it. Without it FFXiMain.dll fails to load with a Win32 error the
    // player has nothing to act on.
    //
    // Fetched from Microsoft rather than committing an unredistributable binary, and installed for the
    // whole machine; Windows asks the player for permission. Silent when the same version is already
    // there, so it costs nothing on a machine that has it.
    // Under Wine the runtime is whichever libraries ship in the prefix, and the user cannot be asked to
    // move the mouse on a Windows prompt for every game that wants one.
    static bool RunningUnderWine()
    {
        if (!OperatingSystem.IsWindows()) return false; // Wine reports as Windows
        try
        {
            // The mere presence of the key counts as Wine; its contents are not read.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wine");
            return key is not null;
        }
        catch (System.Security.SecurityException) { return false; } // cannot see a machine key -> assume plain
    }

    // Microsoft's own registration key for the x86 runtime, read from the 32-bit view.
    static bool VcRuntimeInstalled()
    {
        // Off Windows it reports the runtime as installed, which makes EnsureVcRuntimeAsync return
        // before downloading anything.
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            // The 32-bit view is opened explicitly, so a 64-bit process reads the same x86 key a
            // 32-bit one would. Both values must be DWORDs, Installed must be exactly 1 and Major
            // at least 14. A missing key gives false.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86");
            return key?.GetValue("Installed") is int installed && installed == 1 &&
                key.GetValue("Major") is int major && major >= 14;
        }
        catch (System.Security.SecurityException) { return false; }
    }

    async Task EnsureVcRuntimeAsync(ClientChannel c, int step, int steps, IProgress<StepProgress> p, CancellationToken ct)
    {
        // Checked before any progress report, so a machine that already has the runtime never sees
        // a step 1 message.
        if (VcRuntimeInstalled() || RunningUnderWine()) return;
        p.Report(new(step, steps, "Installing Microsoft's Visual C++ runtime", "Downloading from Microsoft", 0, 0, 0, Indeterminate: true));
        // Always the same cache path; File.Create below overwrites any earlier copy.
        var exe = Path.Combine(_paths.CacheDir, "vc_redist.x86.exe");
        Directory.CreateDirectory(_paths.CacheDir);

        // Comes from the signed manifest, like everything else the player elevates. A fallback covers a
        // manifest that predates this field.
        var url = string.IsNullOrEmpty(c.VcRedist.Url)
            ? new Uri("https://aka.ms/vs/17/release/vc_redist.x86.exe")
            : c.Resolve(c.VcRedist);
        // Both streams are closed before the version info is read, so the file is complete on disk
        // when it is inspected.
        await using (var s = await _http.GetStreamAsync(url, ct))
        await using (var f = File.Create(exe))
            await s.CopyToAsync(f, ct);

        // The fallback is not pinned by our signed manifest, so the signer's name is checked.
        if (!(FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The Visual C++ installer did not come from Microsoft, so it was not run.");

        // Said before the dialog appears. Without it the player is looking at a Windows prompt that
        // means nothing to them, and if the window lands anywhere but the front they never reply and
        // the bar sits at Step 1 of 8 with no way to tell why.
        p.Report(new(step, steps, "Installing Microsoft's Visual C++ runtime",
            "Windows will ask for permission. Click Yes so the game can run.", 0, 0, 0, Indeterminate: true));

        // UseShellExecute is required for the runas verb, which is what raises the Windows
        // elevation prompt.
        Process proc;
        try
        {
            proc = Process.Start(new ProcessStartInfo(exe, "/install /quiet /norestart")
            {
                UseShellExecute = true,
                Verb = "runas",
            })!;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC was declined — Win32Exception, not UnauthorizedAccessException.
            throw new InvalidOperationException("The Visual C++ install was cancelled. Ashita cannot run without it. Run the installer again and choose Yes.");
        }

        // Disposed when this method leaves, whether the wait ends, is cancelled or throws.
        using var installer = proc;
        // Cancelling ends the wait, not the installer. Any exit code outside the three listed is
        // still accepted when the registry now reports the runtime installed.
        await proc.WaitForExitAsync(ct);
        // 1638 is "already installed" and 3010 is "restart needed" — both leave the runtime there.
        if (proc.ExitCode is not (0 or 1638 or 3010) && !VcRuntimeInstalled())
            throw new InvalidOperationException($"Microsoft's Visual C++ installer stopped with code {proc.ExitCode}.");
    }

    // Checked before anything is downloaded, and only on a fresh install.
    void CheckFreeSpace()
    {
        // An existing game folder means this is an upgrade, so no check is made even on a nearly
        // full drive.
        if (Directory.Exists(_paths.FfxiDir)) return; // upgrading, not installing
        // Measures the drive that holds Root, for example C:\ for C:\Games\x. A relative Root is
        // first resolved against the current directory.
        var root = Path.GetPathRoot(Path.GetFullPath(_paths.Root))!;
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace >= RequiredBytes) return;
        // Dividing by 1.073741824e9 shows GiB, so 21,474,836,480 bytes free prints as 20 GB.
        throw new IOException($"Drive {drive.Name} has {drive.AvailableFreeSpace / 1.073741824e9:F0} GB free. " +
            $"Installing needs about 35 GB free (the finished game uses about 16 GB). Free some space, then run the installer again.");
    }
}
