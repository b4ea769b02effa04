/*
 * Holds the channel file and fetches it. FetchAsync downloads the channel with a cache-busting
 * query and parses it with the manifest's shared JSON options. It refuses a channel that lacks a
 * release id, manifest URL or pack URL, then records the URL it came from in BaseUri. Resolve
 * turns each RemoteFile URL into an absolute Uri, resolving relative ones against BaseUri. So
 * Resolve gives the right answer only on a channel returned by FetchAsync; otherwise BaseUri keeps
 * its default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clowder.Core.Client;

/// <summary>
/// The small channel file the launcher reads on every run.
/// Most of the time it only fetches this and the per file manifest.
/// </summary>
public sealed class ClientChannel
{
  public const string DefaultUrl = "https://downloads.example/launcher/client-current.json";

  public string ReleaseId { get; set; } = "";

  public RemoteFile Manifest { get; set; } = new();
  public RemoteFile Pack { get; set; } = new();

  /// <summary>Optional Ashita tree for the game folder provider path.</summary>
  public RemoteFile Ashita { get; set; } = new();
  public string AshitaVersion { get; set; } = "";

  /// <summary>Microsoft Visual C++ x64 redistributable, run silently during first install.</summary>
  public RemoteFile VcRedist { get; set; } = new();

  /// <summary>Releases that can update into this one without a full download.</summary>
  public List<UpdatePack> UpdatePacks { get; set; } = [];

  /// <summary>
  /// Left out of the JSON because the fetch sets it from the URL the channel was downloaded from.
  /// </summary>
  [JsonIgnore]
  public Uri BaseUri { get; set; } = new(DefaultUrl);

  /// <summary>
  /// Downloads the channel file. It must name both a manifest and a pack.
  /// A placeholder from an unpublished release is refused outright.
  /// </summary>
  public static async Task<ClientChannel> FetchAsync(HttpClient http, Uri url, CancellationToken ct)
  {
    // The same as the launcher channel: skip any in-between cache
    // and take bytes only this response carries.
    var separator = string.IsNullOrEmpty(url.Query) ? "?" : "&";
    // The separator is picked so the extra parameter stays valid: "...json" becomes
    // "...json?t=<ticks>", while "...json?x=1" becomes "...json?x=1&t=<ticks>".
    var where = new Uri(url.ToString() + separator + "t=" + DateTime.UtcNow.Ticks);
    var bytes = await http.GetByteArrayAsync(where, ct);
    var channel = JsonSerializer.Deserialize<ClientChannel>(bytes, ClientManifest.Json)
      ?? throw new InvalidDataException("The game download information was empty.");

    // A placeholder with blank or missing fields still parses, with every field at its default, so
    // blank values are checked here. Ashita, the redistributable and the update packs may stay
    // blank.
    if (string.IsNullOrWhiteSpace(channel.ReleaseId)
      || string.IsNullOrWhiteSpace(channel.Manifest.Url)
      || string.IsNullOrWhiteSpace(channel.Pack.Url))
    {
      throw new InvalidDataException(
        "The game download on downloads.example is not ready yet, so nothing was changed."
        + " Try again later or ask in the Clowder Discord.");
    }

    // The URL stored is the plain one without the timestamp, and relative files are resolved
    // against it.
    channel.BaseUri = url;
    return channel;
  }

  /// <summary>Resolves a file location, allowing relative paths next to the channel file.</summary>
  public Uri Resolve(RemoteFile file)
  {
    // Any URL starting with "http", case ignored, counts as absolute. Anything else is relative:
    // "client-7.pack" next to ".../launcher/client-current.json" becomes
    // ".../launcher/client-7.pack".
    return file.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
      ? new Uri(file.Url)
      : new Uri(BaseUri, file.Url);
  }
}

/// <summary>A smaller pack that updates into this release from named older ones.</summary>
public sealed class UpdatePack
{
  public string From { get; set; } = "";
  public RemoteFile Pack { get; set; } = new();
}

/// <summary>A remote file named only by location, size and fingerprint.</summary>
public sealed class RemoteFile
{
  public string Url { get; set; } = "";
  public long Bytes { get; set; }
  /// <summary>
  /// Hex text; ClientManifest.FetchAsync compares the manifest's fingerprint with case ignored.
  /// </summary>
  public string Sha256 { get; set; } = "";
}
