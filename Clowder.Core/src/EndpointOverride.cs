/*
 * Reads clowder-hosts.json from a given directory and turns its entries into endpoint overrides,
 * each checked before it can replace a built-in default. AccountApi, ClientChannel and
 * SettingsFile quietly return their default when the file is missing, the JSON is malformed or the
 * value fails its check. Load instead throws InvalidDataException for an empty file or a world
 * entry with a bad host, port or update bypass. The file is read again on every call, so no state
 * is kept between calls.
 */
namespace Clowder.Core;

/// <summary>One world's entry of clowder-hosts.json.</summary>
public sealed record EndpointOverride(string Host, int ViewPort, int DataPort, int AuthPort, bool SkipUpdates = false);

public sealed record EndpointOverrideFile(
    EndpointOverride World99,
    EndpointOverride World75,
    string? AccountApi = null,
    string? ClientChannel = null,
    string? SettingsFile = null,
    EndpointOverride? WorldBase = null);

public static class EndpointOverrides
{
    public static Uri AccountApi(string directory, Uri fallback)
    {
        var path = Path.Combine(directory, "clowder-hosts.json");
        if (!File.Exists(path)) return fallback;
        try
        {
            var raw = System.Text.Json.JsonSerializer.Deserialize<EndpointOverrideFile>(File.ReadAllText(path))?.AccountApi;
            return raw is { Length: > 0 } && Uri.TryCreate(raw, UriKind.Absolute, out var url) && url.IsLoopback ? url : fallback;
        }
        catch (System.Text.Json.JsonException) { return fallback; }
    }

    public static Uri ClientChannel(string directory, Uri fallback)
    {
        // Matches the bare host or a subdomain; the leading dot stops a name such as
        // "xgame-host.example" from matching.
        static bool Ours(string h) => h.Equals("game-host.example", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith(".game-host.example", StringComparison.OrdinalIgnoreCase);

        var raw = Read(directory)?.ClientChannel;
        // The override must be absolute, use HTTPS and sit on the project's host; anything else
        // returns fallback.
        return raw is { Length: > 0 } && Uri.TryCreate(raw, UriKind.Absolute, out var url)
            && url.Scheme == Uri.UriSchemeHttps && Ours(url.Host)
            ? url : fallback;
    }

    /// <summary>
    /// True only when a valid override exists and differs from the default URL, so an override
    /// equal to that default also reports false.
    /// </summary>
    public static bool HasClientChannel(string directory)
        => ClientChannel(directory, new Uri("https://game-host.example/launcher/client-current.json"))
            != new Uri("https://game-host.example/launcher/client-current.json");

    public static string? SettingsFile(string directory)
    {
        var raw = Read(directory)?.SettingsFile;
        // Relative paths are refused and give null, as does a missing or empty value.
        return raw is { Length: > 0 } && Path.IsPathFullyQualified(raw) ? raw : null;
    }

    static EndpointOverrideFile? Read(string directory)
    {
        var path = Path.Combine(directory, "clowder-hosts.json");
        if (!File.Exists(path)) return null;
        // Malformed JSON gives null, which the callers treat as no override.
        try { return System.Text.Json.JsonSerializer.Deserialize<EndpointOverrideFile>(File.ReadAllText(path)); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static WorldEndpoint Load(string launcherDirectory, ClowderWorld world)
    {
        var fallback = WorldEndpoint.For(world);
        var path = Path.Combine(launcherDirectory, "clowder-hosts.json");
        if (!File.Exists(path)) return fallback;

        // Unlike the other readers, this does not catch malformed JSON, so a JsonException reaches
        // the caller.
        var file = System.Text.Json.JsonSerializer.Deserialize<EndpointOverrideFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("clowder-hosts.json is empty.");
        // Any world other than World75 and WorldBase reads the World99 entry.
        var requested = world switch
        {
            ClowderWorld.World75 => file.World75,
            ClowderWorld.WorldBase => file.WorldBase,
            _ => file.World99,
        };
        // A missing entry keeps the built-in endpoint for that world.
        if (requested is null) return fallback;

        if (string.IsNullOrWhiteSpace(requested.Host)
            || !ValidPort(requested.ViewPort)
            || !ValidPort(requested.DataPort)
            || !ValidPort(requested.AuthPort))
            throw new InvalidDataException("clowder-hosts.json contains an invalid host or port.");
        if (requested.SkipUpdates && !IsLoopbackHost(requested.Host))
            throw new InvalidDataException("Update bypass is allowed only for a local loopback test server.");

        // Only host, ports and the bypass flag are copied onto the default, so its other members
        // are kept.
        return fallback with
        {
            Host = requested.Host,
            ViewPort = requested.ViewPort,
            DataPort = requested.DataPort,
            AuthPort = requested.AuthPort,
            SkipUpdates = requested.SkipUpdates,
        };
    }

    /// <summary>
    /// Ports run from 1 to 65535, so 0 and negative values are rejected.
    /// </summary>
    static bool ValidPort(int port) => port is > 0 and <= 65535;

    static bool IsLoopbackHost(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host is "127.0.0.1" or "::1";
}
