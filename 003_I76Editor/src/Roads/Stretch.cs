using System.Numerics;
using I76.Editor.Objects;

namespace I76.Editor.Roads;

/// <summary>A requested start, what was wanted, where it would end, and what a road from there is.</summary>
public sealed class StretchQuery
{
    /// <summary>Every road built-up has one.</summary>
    public required IReadOnlyList<CatalogueItem> Catalogue { get; init; }
    /// <summary>Which one to build.  Note that the three arms are separate built-ups (<see cref="RoadParts"/>).</summary>
    public required BuildMode Mode { get; init; }
    /// <summary>Where the new road starts.  If it isn't already on road, the road first runs to here along the ground.</summary>
    public required Vector2 Start { get; init; }
    /// <summary>Roughly where it should head.  As close an approximation, as the road's turning allows.</summary>
    public required Vector2 Aim { get; init; }
    /// <summary>The ground's height at a place.</summary>
    public required Func<Vector2, float> Ground { get; init; }
    /// <summary>Only this one, if it's wanted and possible.  Else the fewest pieces of any.</summary>
    public CatalogueItem? Only { get; init; }
    /// <summary>The heading an arm built from another has already got.</summary>
    public Vector2? Heading { get; init; }
    /// <summary>The level the track's already at <see cref="Start"/>, where it meets off-road.</summary>
    public float? StartHeight { get; init; }
    /// <summary>The steepest the new road may be - the ground's, by default: seven centimetres a metre.</summary>
    public float MaxGrade { get; init; } = 0.07f;
    /// <summary>What the map is.  The road never reaches past it.</summary>
    public Func<Vector2, bool>? OnMap { get; init; }
}

/// <summary>
///     A road someone has asked for, worked out before anything is set down.
///     How many built-up pieces it needs, where it finishes, and how high.
/// </summary>
public sealed record StretchPlan(BuildMode Mode, Vector2 Start, Vector2 End, Vector2 Dir, float Run,
    float StartHeight, float EndHeight, IReadOnlyList<StretchPiece> Pieces, Tiling Tiling,
    string Summary, IReadOnlyList<string> Warnings, string? Problem,
    IReadOnlyList<Vector2> Samples, IReadOnlyList<float> Deck, IReadOnlyList<float> Ground)
{
    /// <summary>Extra remarks about the plan; none by default.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Which way it leaves <see cref="Start"/> - along the road's own <c>+Y</c>.</summary>
    public float Yaw => MathF.Atan2(Dir.X, Dir.Y);

    /// <summary>+1.0 is up a metre every metre.</summary>
    public float Grade => Run > 0f ? (EndHeight - StartHeight) / Run : 0f;

    /// <summary>True when there is no problem and at least one piece.</summary>
    public bool Ok => Problem is null && Pieces.Count > 0;
}
