/*
 * Derives a world's short label, full name, title, lookup key, RGB colour and loader executable
 * name. Every switch falls back to the World99 values for unlisted worlds.
 */
namespace Clowder.Core;

public static class WorldInfo
{
    public static string Short(ClowderWorld w) => w switch
    {
        ClowderWorld.World75 => "75",
        ClowderWorld.WorldBase => "Base",
        _ => "99"
    };
    /// <summary>
    /// Builds on Short, so WorldBase gives "Clowder Base".
    /// </summary>
    public static string Name(ClowderWorld w) => "Clowder " + Short(w);
    public static string Title(ClowderWorld w) => w switch
    {
        ClowderWorld.World75 => "75 Server",
        ClowderWorld.WorldBase => "75 Base",
        _ => "99 Server"
    };
    /// <summary>
    /// Unlike Short, the WorldBase key is lowercase "base".
    /// </summary>
    public static string Key(ClowderWorld w) => w switch
    {
        ClowderWorld.World75 => "75",
        ClowderWorld.WorldBase => "base",
        _ => "99"
    };
    public static (byte r, byte g, byte b) Rgb(ClowderWorld w) => w switch
    {
        ClowderWorld.World75 => (242, 177, 58),
        ClowderWorld.WorldBase => (124, 200, 255),
        _ => (111, 227, 90)
    };
    /// <summary>
    /// Only WorldBase counts as retail, so only it gets the base loader.
    /// </summary>
    public static bool IsRetail(ClowderWorld w) => w == ClowderWorld.WorldBase;
    public static string LoaderFile(ClowderWorld w) =>
        IsRetail(w) ? "ClowderBaseLoader.exe" : "ClowderBootLoader.exe";
}
