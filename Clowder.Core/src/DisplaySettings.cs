/*
 * Divides screen size by text scale for menu size, floored at 640×480; e.g. width 1920 at scale
 * 2.0 gives 960.
 */
namespace Clowder.Core;

public sealed record DisplaySettings(int Width, int Height, double TextScale, bool DoubleBackground)
{
    /// <summary>Internal design-space dimensions (never smaller than 640×480).</summary>
    public int MenuWidth => Math.Max(640, (int)(Width / TextScale));
    public int MenuHeight => Math.Max(480, (int)(Height / TextScale));
}
