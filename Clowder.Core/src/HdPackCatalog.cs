/*
 * Describes the texture-pack catalogue served as JSON and the local record of installed packs.
 * FetchAsync downloads the catalogue and deserializes it with the shared Json options. It then
 * refuses the whole catalogue if any downloadable pack or the Pivot plugin URL is not HTTPS on
 * game-host.example or one of its subdomains. Link-only packs skip that check. HdPackState and
 * InstalledPack record what was installed and the SHA-256 each came from.
 */
using System.Text.Json;

namespace Clowder.Core;

/// <summary>What is installed, with the digest each came from.</summary>
public sealed class HdPackState
{
    public string? PivotVersion { get; set; }
    public List<InstalledPack> Installed { get; set; } = new();
}

public sealed class InstalledPack
{
    public string Id { get; set; } = "";
    public string Overlay { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public int Priority { get; set; } = 50;
}

/// <summary>
/// One available pack. A link-only pack is not downloaded; its
/// <c>InfoUrl</c> is shown instead.
/// </summary>
public sealed class HdPack
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Group { get; set; }
    public long Bytes { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Overlay { get; set; } = "";
    public int Priority { get; set; } = 50;
    public bool LinkOnly { get; set; }
    public string? InfoUrl { get; set; }
    public bool Required { get; set; }
}

public sealed class PivotPlugin
{
    public string Version { get; set; } = "";
    public long Bytes { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class HdPackCatalog
{
    /// <summary>
    /// Used for both reading and writing: camelCase names, case-insensitive matching on read,
    /// indented output, and null properties left out when written.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public const string DefaultUrl = "https://game-host.example/launcher/packs.json";

    public PivotPlugin? Pivot { get; set; }

    /// <summary>Opaque to this library -- carried across for the launcher's
    /// own reader to parse.</summary>
    public JsonElement? AddonCatalog { get; set; }
    /// <summary>
    /// Starts empty, so catalogue JSON without a packs property still loops cleanly in FetchAsync.
    /// </summary>
    public List<HdPack> Packs { get; set; } = new();

    /// <summary>
    /// Descriptions of addons, keyed case-insensitively by name. Read into this dictionary rather
    /// than a new one, so the keying holds for a fetched catalogue too.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> AddonDescriptions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the catalogue from where it is hosted. It is refused unless
    /// every pack that is not link-only, and the XIPivot download, are
    /// served over HTTPS from our own host.
    /// </summary>
    public static async Task<HdPackCatalog> FetchAsync(
        HttpClient http, Uri? url, CancellationToken ct)
    {
        // A null url means the default catalogue address.
        url ??= new(DefaultUrl);
        // A JSON body of null deserializes to null and is replaced by an empty catalogue with no
        // packs and no plugin.
        var catalog = JsonSerializer.Deserialize<HdPackCatalog>(
            await http.GetStringAsync(url, ct), Json) ?? new();
        foreach (var p in catalog.Packs)
        {
            // A link-only item is only linked to, never fetched.
            if (p.LinkOnly) continue;
            // One bad entry refuses the whole catalogue rather than dropping just that pack.
            if (!IsOurs(p.Url))
                throw new InvalidDataException($"The pack \"{p.Name}\" does not come from game-host.example, so it was not offered.");
        }
        // A catalogue without a Pivot entry passes, because only a plugin URL that is present gets
        // checked.
        if (catalog.Pivot is { } plugin && !IsOurs(plugin.Url))
            throw new InvalidDataException("The XIPivot download does not come from game-host.example.");
        return catalog;
    }
    internal static bool IsOurs(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttps
           && (u.Host.Equals("game-host.example", StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith(".game-host.example", StringComparison.OrdinalIgnoreCase));
}
