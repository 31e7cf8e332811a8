using I76.Formats.Input;

namespace I76.Game.Shell;

/// <summary>
/// A screen rectangle for pad navigation, with an optional handler for the directions pressed inside it.
/// </summary>
public readonly record struct PadRegion(NavRect Rect, System.Func<NavDir, bool> Edge = null)
{
    /// <summary>
    /// From a left, right, top, bottom tuple.
    /// </summary>
    public static PadRegion Of((int L, int R, int T, int B) r, System.Func<NavDir, bool> edge = null)
        => new(new NavRect(r.L, r.T, r.R - r.L, r.B - r.T), edge);
    /// <summary>
    /// Width and height are given directly rather than as right and bottom edges.
    /// </summary>
    public static PadRegion Of(int x, int y, int w, int h, System.Func<NavDir, bool> edge = null) => new(new NavRect(x, y, w, h), edge);
    /// <summary>
    /// Takes a Godot rectangle's position and size unchanged.
    /// </summary>
    public static PadRegion Of(Godot.Rect2I r, System.Func<NavDir, bool> edge = null) => new(new NavRect(r.Position.X, r.Position.Y, r.Size.X, r.Size.Y), edge);
}
