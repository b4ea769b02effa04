/*
 * Holds the file list for one release and fetches it. FetchAsync downloads the file the channel's
 * Manifest entry points at. It hashes the raw bytes with SHA-256 and compares them to the
 * channel's fingerprint before parsing, so an altered or cut-off download is never deserialized.
 * After parsing, it requires at least one installer part and one game file. The Json options are
 * shared with the channel parse. IsPackFile sorts manifest entries by their source.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clowder.Core.Client;

/// <summary>The unpacked game files a launcher client must keep.</summary>
public sealed class ClientManifest
{
  public int Schema { get; set; } = 1;
  public string ReleaseId { get; set; } = "";

  /// <summary>When this manifest was created.</summary>
  public DateTime CreatedUtc { get; set; }

  public string ClientVersion { get; set; } = "";
  public string PolVersion { get; set; } = "";

  /// <summary>Fingerprint of the sorted game tree as path, size and content fingerprint lines.</summary>
  public string FfxiTreeSha256 { get; set; } = "";

  /// <summary>The untouched retail installer files the client is recovered from.</summary>
  public List<InstallerPart> SquareInstaller { get; set; } = [];

  /// <summary>Thousands of files, so the manifest stays a plain array.</summary>
  public List<ManifestFile> Ffxi { get; set; } = [];
  public List<ManifestFile> Pol { get; set; } = [];

  /// <summary>
  /// Writes camelCase and reads names with case ignored, so "releaseId" and "ReleaseId" both bind.
  /// Null properties are left out when writing.
  /// </summary>
  public static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  /// <summary>
  /// Downloads the manifest the channel points at and checks it against the fingerprint
  /// in that channel. A manifest without the installer recovery data cannot build a client.
  /// </summary>
  public static async Task<ClientManifest> FetchAsync(HttpClient http, ClientChannel channel, CancellationToken ct)
  {
    var bytes = await http.GetByteArrayAsync(channel.Resolve(channel.Manifest), ct);
    // ToHexString gives uppercase text, and the case-insensitive comparison below still matches a
    // lowercase fingerprint in the channel.
    var sha = Convert.ToHexString(SHA256.HashData(bytes));
    if (!sha.Equals(channel.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidDataException(
        "The game file list did not match its fingerprint, so nothing was changed. Try again in a few minutes.");
    }

    // The bytes are parsed directly as UTF-8 JSON. A document that is just "null" lands in the
    // empty-list error.
    var manifest = JsonSerializer.Deserialize<ClientManifest>(bytes, Json)
      ?? throw new InvalidDataException("The game file list was empty.");
    // Only installer parts and game files are required; an empty viewer list still passes.
    if (manifest.SquareInstaller.Count == 0 || manifest.Ffxi.Count == 0)
      throw new InvalidDataException("The game file list is incomplete, so nothing was changed.");
    return manifest;
  }

  /// <summary>
  /// True for files whose source is a downloaded pack ("pack" or "scythe").
  /// </summary>
  public static bool IsPackFile(ManifestFile f)
  {
    // Case is ignored, so "Pack" also counts; any other source returns false.
    return f.Src.Equals("pack", StringComparison.OrdinalIgnoreCase)
      || f.Src.Equals("scythe", StringComparison.OrdinalIgnoreCase);
  }
}

public sealed record ManifestFile(string P, long Bytes, string Sha256, string Src);

/// <summary>
/// Each installer part carries a location, size and fingerprint, like RemoteFile, but as a
/// positional record.
/// </summary>
public sealed record InstallerPart(string Url, long Bytes, string Sha256);

/// <summary>
/// What the launcher works out at startup: whether an installed client is current, and whether
/// its Ashita needs an update.
/// </summary>
public sealed record ClientUpdateCheck(
  ClientChannel Channel,
  string InstalledRelease,
  bool GameUpdateNeeded,
  bool AshitaUpdateNeeded,
  bool UsesExistingGame);
