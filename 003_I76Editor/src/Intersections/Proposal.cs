using System.Numerics;
using I76.Formats.Mission.Edit;
using I76.Editor.Roads;

namespace I76.Editor.Intersections;

/// <summary>A road strip that meets the junction piece at one or two of its arms.</summary>
public sealed record Pass(
    RoadEdit Road,
    PassKind Kind,
    int ArmA,
    int ArmB = -1,
    bool AtStart = false)
{
    /// <summary>
    /// Set only where this strip's end meets arm A; null otherwise.
    /// </summary>
    public (Vector2 P, Vector2 Out)? AtA { get; init; }
    public (Vector2 P, Vector2 Out)? AtB { get; init; }
}

/// <summary>A further piece placed together with the junction.</summary>
public sealed record ExtraPiece(PieceDef Def, PiecePose Pose);

/// <summary>A junction piece proposed at a crossing; <c>Describe</c> names it for the user.</summary>
public sealed record Proposal(
    PieceDef Def,
    PiecePose Pose,
    Vector2 Centre,
    IReadOnlyList<Pass> Passes)
{
    /// <summary>
    /// Empty by default, so Describe adds nothing when there are no extras.
    /// </summary>
    public IReadOnlyList<ExtraPiece> Extras { get; init; } = Array.Empty<ExtraPiece>();

    public string Describe
    {
        get
        {
            // An unknown shape falls back to the bare piece name.
            string shape = Def.Shape switch
            {
                PieceShape.T => $"T junction ({Def.Name})",
                PieceShape.X => $"X crossing ({Def.Name})",
                PieceShape.ForkRight => $"fork to the right ({Def.Name})",
                PieceShape.ForkLeft => $"fork to the left ({Def.Name})",
                _ => Def.Name
            };
            // Only the first extra's name is shown, even when there are several J strips.
            string extra = Extras.Count > 0
                ? $", the dirt road on {(Extras.Count == 1 ? "a J strip" : $"{Extras.Count} J strips")} ({Extras[0].Def.Name})"
                : "";
            return shape + extra;
        }
    }
}
