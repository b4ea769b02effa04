/*
 * Holds the fixed rectangles of every clickable or status area on the launcher's 1536×1024 skin
 * images, one set per skin, and the scale used to draw a skin on screen. For returns World99's set
 * for World99 and World75's set for every other world. ScaleToFit picks a scale, and callers
 * multiply plate coordinates by that scale to place the rectangles on screen.
 */
namespace Clowder.Core;

public readonly record struct PlateRect(double X, double Y, double Width, double Height);

/// <summary>
/// Every click target lives here, in the plate's own pixel space.
/// </summary>
public sealed record SkinLayout(
    PlateRect Username,
    PlateRect Password,
    PlateRect PasswordEye,
    PlateRect Checkbox,
    PlateRect RememberHit,
    PlateRect Addons,
    PlateRect Play,
    PlateRect Minimize,
    PlateRect Close,
    PlateRect LoginStatus,
    PlateRect MapStatus,
    PlateRect PlayersStatus,
    PlateRect Progress,
    PlateRect StatusText,
    PlateRect WorldSwitch)
{
    public const double PlateWidth = 1536;
    public const double PlateHeight = 1024;

    /// <summary>
    /// 1536 × 0.46875 = 720 and 1024 × 0.46875 = 480, so the preferred size is 720×480.
    /// </summary>
    public const double PreferredScale = 0.46875;

    public static readonly SkinLayout World99 = new(
        Username: new(813, 281, 554, 50),
        Password: new(812, 419, 555, 48),
        PasswordEye: new(1386, 405, 102, 74),
        Checkbox: new(831, 519, 37, 37),
        RememberHit: new(815, 505, 345, 65),
        Addons: new(1185, 500, 310, 80),
        Play: new(765, 580, 745, 180),
        Minimize: new(1360, 0, 90, 82),
        Close: new(1445, 0, 85, 82),
        LoginStatus: new(405, 805, 125, 80),
        MapStatus: new(855, 805, 125, 80),
        PlayersStatus: new(1400, 805, 90, 80),
        Progress: new(82, 911, 1370, 51),
        StatusText: new(80, 876, 1375, 25),
        WorldSwitch: new(835, 75, 600, 125));

    /// <summary>
    /// Matches World99 except for a one-pixel change in Username, Password and Checkbox.
    /// </summary>
    public static readonly SkinLayout World75 = new(
        Username: new(812, 281, 554, 50),
        Password: new(812, 419, 554, 48),
        PasswordEye: new(1386, 405, 102, 74),
        Checkbox: new(831, 519, 37, 36),
        RememberHit: new(815, 505, 345, 65),
        Addons: new(1185, 500, 310, 80),
        Play: new(765, 580, 745, 180),
        Minimize: new(1360, 0, 90, 82),
        Close: new(1445, 0, 85, 82),
        LoginStatus: new(405, 805, 125, 80),
        MapStatus: new(855, 805, 125, 80),
        PlayersStatus: new(1400, 805, 90, 80),
        Progress: new(82, 911, 1370, 51),
        StatusText: new(80, 876, 1375, 25),
        WorldSwitch: new(835, 75, 600, 125));

    /// <summary>
    /// Every world other than World99, WorldBase included, uses the World75 layout.
    /// </summary>
    public static SkinLayout For(ClowderWorld world) => world == ClowderWorld.World99 ? World99 : World75;

    /// <summary>
    /// Shrinks the plate to fit the available area but never enlarges it past PreferredScale. For
    /// example, 600×400 gives min(0.390625, 0.390625) = 0.390625, while 1000×800 gives 0.651 and
    /// 0.781, which is capped to 0.46875.
    /// </summary>
    public static double ScaleToFit(double availableWidth, double availableHeight) =>
        Math.Min(PreferredScale, Math.Min(availableWidth / PlateWidth, availableHeight / PlateHeight));

    /// <summary>
    /// Returns the endpoint's auth port and data port unchanged, as a pair.
    /// </summary>
    public static (int AuthPort, int DataPort) StatusPorts(WorldEndpoint endpoint) => (endpoint.AuthPort, endpoint.DataPort);
}
