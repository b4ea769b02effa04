/*
 * Updates an install from a JSON release manifest. It fetches the manifest and reads the one saved
 * by the previous update. It restores originals for overrides the new release drops and backs up
 * originals for overrides it lists. It then downloads the files and finally saves the new manifest
 * as the receipt. The receipt is written only after the download returns, so an update that throws
 * leaves the previous receipt for the next run.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;

namespace Clowder.Core;

public sealed class ReleaseUpdater
{
    private readonly HttpClient _http;
    private readonly ParallelDownloader _downloader;

    public ReleaseUpdater(HttpClient http)
    {
        _http = http;
        _downloader = new ParallelDownloader(http);
    }

    public async Task<ReleaseManifest> UpdateAsync(
        Uri manifestUri,
        string installRoot,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new TransferProgress(0, 1, 0, "release manifest",
            "Checking for updates", true));
        // A null result from deserialisation is treated as an error; HTTP and JSON failures
        // propagate from GetFromJsonAsync.
        var manifest = await _http.GetFromJsonAsync<ReleaseManifest>(
            manifestUri, cancellationToken)
            ?? throw new InvalidDataException("The release manifest was empty.");
        var receipt = Path.Combine(installRoot, ".clowder-release.json");
        var previous = ReadPrevious(receipt);
        RestoreRemovedOverrides(installRoot, previous, manifest);
        BackupOverrides(installRoot, manifest);

        await _downloader.DownloadAsync(manifest.Files, installRoot, progress, cancellationToken);
        File.WriteAllText(receipt, JsonSerializer.Serialize(manifest));
        return manifest;
    }

    /// <summary>
    /// A receipt that is not valid JSON counts as no previous release, so no originals are
    /// restored.
    /// </summary>
    private static ReleaseManifest? ReadPrevious(string receipt)
    {
        try
        {
            return File.Exists(receipt)
                ? JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(receipt))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Backs up a file only when it exists and has no backup yet, so the first original seen is
    /// kept across later updates that overwrite it again.
    /// </summary>
    private static void BackupOverrides(string installRoot, ReleaseManifest manifest)
    {
        foreach (var item in manifest.Files.Where(item => item.ReversibleOverride))
        {
            var destination = ParallelDownloader.SafeDestination(installRoot, item.Path);
            var backup = ParallelDownloader.SafeDestination(
                Path.Combine(installRoot, ".clowder-originals"), item.Path);
            if (File.Exists(destination) && !File.Exists(backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(destination, backup);
            }
        }
    }

    /// <summary>
    /// Overrides listed in the previous receipt but absent from the current manifest get their
    /// backup moved back over the installed file. The move removes the backup, so a later release
    /// that lists the override again backs the file up again.
    /// </summary>
    private static void RestoreRemovedOverrides(
        string installRoot,
        ReleaseManifest? previous,
        ReleaseManifest current)
    {
        if (previous == null)
        {
            return;
        }
        var active = current.Files.Where(item => item.ReversibleOverride)
            .Select(item => item.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in previous.Files.Where(item =>
            item.ReversibleOverride && !active.Contains(item.Path)))
        {
            var destination = ParallelDownloader.SafeDestination(installRoot, item.Path);
            var backup = ParallelDownloader.SafeDestination(
                Path.Combine(installRoot, ".clowder-originals"), item.Path);
            if (File.Exists(backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(backup, destination, overwrite: true);
            }
        }
    }
}
