using System.Numerics;

namespace I76.Editor.Intersections;

/// <summary>
/// One piece variant, in local coordinates (metres). A piece's road centre line is local Z (the vector's
/// Y component), its width is local X.
/// </summary>
public sealed record PieceDef(
    string Name,          // piece name, '#'-stripped            e.g. "ita21_1"
    PieceShape Shape,
    uint Kind,            // terrain kind, 0..2 — stored mod 3
    int Variant,          // the flavour index
    IReadOnlyList<Arm> Arms,
    IReadOnlyList<Vector2[]> Polygons)
{
    /// <summary>
    /// Indexes into Arms: every arm set puts the back arm (heading pi) at 0 and, where there is
    /// one, the forward arm (heading 0) at 1. Cap and turnaround pieces have only the back arm, so
    /// Forward must not be used on them.
    /// </summary>
    public const int Back = 0, Forward = 1;

    /// <summary>The object type written for this piece's kind.</summary>
    public uint ObjectType => Kind switch { 0 => 0x50, 1 => 0x52, _ => 0x53 };

    /// <summary>The origin marker for this shape, in local coordinates.</summary>
    public Vector2 Origin { get => Shape switch
    {
        PieceShape.ForkRight => new(5, 2.73f),
        PieceShape.ForkLeft  => new(20, 2.73f),
        PieceShape.Strip     => new(5, 10),
        PieceShape.TurnAround => new(10, 10),
        _ => new(5, 5),
    }; }

    /// <summary>An end piece: strip, turnaround or cap.</summary>
    public bool IsEnd => Shape is PieceShape.Strip or PieceShape.TurnAround or PieceShape.Cap;

    /// <summary>The start-search reach in metres.</summary>
    public float Reach => Shape switch
    {
        PieceShape.ForkRight or PieceShape.ForkLeft => 14,
        PieceShape.TurnAround => 13,
        PieceShape.Strip => 10.5f,
        _ => 7.2f,
    };
}
