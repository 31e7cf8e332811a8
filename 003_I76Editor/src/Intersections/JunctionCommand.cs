using I76.Editor.Roads;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Intersections;

/// <summary>
/// What a junction edit touches: the road strips and the arm lists of the pieces.
/// </summary>
public sealed class JunctionSnapshot
{
    /// <summary>The strips the edit touches, compared by reference.</summary>
    internal HashSet<RoadEdit> Roads = new(ReferenceEqualityComparer.Instance);

    /// <summary>Each piece's connected arms, compared by reference.</summary>
    internal Dictionary<PlacedPiece, bool[]> Connected = new(ReferenceEqualityComparer.Instance);
}

/// <summary>
/// One junction pinned: the road edits and the piece operations, taken back
/// or put on again as one step.
/// </summary>
public sealed class JunctionCommand : IEditCommand
{
    private readonly RoadCommand roads;
    private readonly IReadOnlyList<PieceOp> pieceOps;
    private readonly PieceStore pieces;

    public JunctionCommand(string name, RoadCommand roads, IReadOnlyList<PieceOp> pieceOps, PieceStore pieces)
    {
        this.roads = roads;
        this.pieceOps = pieceOps;
        this.pieces = pieces;
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// Each piece operation counts as a flat 64 toward the size.
    /// </summary>
    public int Size => roads.Size + pieceOps.Count * 64;

    public IReadOnlyList<PieceOp> PieceOps => pieceOps;
    public RoadCommand Roads => roads;

    public void Undo(IMapDocument doc)
    {
        // Piece operations are taken back in reverse order, and before the roads, so that Undo
        // mirrors Redo exactly.
        for (int i = pieceOps.Count - 1; i >= 0; i--)
            pieceOps[i].Undo(pieces);
        roads.Undo(doc);
    }

    public void Redo(IMapDocument doc)
    {
        roads.Redo(doc);
        foreach (var op in pieceOps)
            op.Do(pieces);
    }
}

/// <summary>Several things taken back and put on as one.</summary>
public sealed class StepCommand : IEditCommand
{
    private readonly IReadOnlyList<IEditCommand> parts;

    public StepCommand(string name, IReadOnlyList<IEditCommand> parts)
    {
        this.parts = parts;
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// The step's size is the sum of the sizes of its parts.
    /// </summary>
    public int Size => parts.Sum(p => p.Size);

    public IReadOnlyList<IEditCommand> Parts => parts;

    public void Undo(IMapDocument doc)
    {
        // Parts are taken back from last to first, since a later part may rest on an earlier one.
        for (int i = parts.Count - 1; i >= 0; i--)
            parts[i].Undo(doc);
    }

    public void Redo(IMapDocument doc)
    {
        foreach (var part in parts)
            part.Redo(doc);
    }
}
