/*
 * Holds one fixed endpoint per world as a shared record instance and maps a world value to it. All
 * three use the same host and differ only in their ports.
 */
namespace Clowder.Core;

/// <summary>Networking contract for a server: view, data and auth ports,
/// plus optional profile and IRC ports.</summary>
public sealed record WorldEndpoint(ClowderWorld World, string DisplayName, string Host,
    int ViewPort, int DataPort, int AuthPort, bool SkipUpdates = false,
    string Fingerprint = "", int ProfilePort = 0, int IrcPort = 0)
{
    public static readonly WorldEndpoint World99 = new(ClowderWorld.World99,
        "Clowder 99", "play.gameworld.example", 43001, 43230, 43231);
    public static readonly WorldEndpoint World75 = new(ClowderWorld.World75,
        "Clowder 75", "play.gameworld.example", 43101, 43330, 43331);
    /// <summary>
    /// Only this endpoint sets a fingerprint and profile and IRC ports; the other two keep the
    /// empty and zero defaults.
    /// </summary>
    public static readonly WorldEndpoint WorldBase = new(ClowderWorld.WorldBase,
        "Clowder Base", "play.gameworld.example", 43201, 43430, 43431,
        Fingerprint: "SHA256:CgnyGcUrbrjaGFeVIpaOFdySJGykXWbcs4qUqmKlr6M",
        ProfilePort: 43220, IrcPort: 43240);

    /// <summary>
    /// Any value other than World75 or WorldBase falls back to World99.
    /// </summary>
    public static WorldEndpoint For(ClowderWorld world) => world switch
    {
        ClowderWorld.World75 => World75,
        ClowderWorld.WorldBase => WorldBase,
        _ => World99
    };
}
