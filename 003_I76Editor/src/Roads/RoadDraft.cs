using System.Numerics;

namespace I76.Editor.Roads;

/// <summary>
/// One road being drawn.
/// </summary>
public sealed class RoadDraft
{
    /// <summary>
    /// The tool state that clicks are interpreted under.
    /// </summary>
    public DrawMode Mode;

    /// <summary>Clicked control points.</summary>
    public List<Vector2> Clicks = new();

    /// <summary>
    /// Already-finished segments in the current session.  Each segment is a
    /// list of control points.
    /// </summary>
    public List<List<Vector2>> Done = new();

    /// <summary>
    /// Optional snaps at each end of the road.
    /// </summary>
    public SnapResult? Start, End;
}

/// <summary>
/// What the drawing tool would build if committed now.
/// </summary>
/// <param name="Centres">The centre points of the planned road.</param>
/// <param name="Kind">Segment kind of the drawn road.</param>
/// <param name="ExtendRoad">Index of an existing road the drawn one joins, or -1.</param>
/// <param name="ExtendAtStart">Whether that road's start is the end in question.</param>
/// <param name="StartDir">The heading at the start the drawing was built with, if any.</param>
/// <param name="EndDir">The heading at the end the drawing was built with, if any.</param>
/// <param name="Pins">Control-point index mapped to a value on an existing span.</param>
/// <param name="Closes">The drawn road ends back where it started.</param>
/// <param name="MinRadius">Smallest radius of an arc in the planned road.</param>
/// <param name="Problem">Why the road cannot be built, or null.</param>
/// <param name="Width">Width of the drawn road.</param>
public sealed record RoadPlan(
    IReadOnlyList<Vector2> Centres,
    uint Kind,
    int ExtendRoad,
    bool ExtendAtStart,
    Vector2? StartDir,
    Vector2? EndDir,
    IReadOnlyDictionary<int, float> Pins,
    bool Closes,
    float MinRadius,
    string? Problem,
    float Width = 10f);
