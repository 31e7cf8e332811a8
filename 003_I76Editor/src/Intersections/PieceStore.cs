using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Intersections;

/// <summary>Minimal damage rectangle for <see cref="PieceStore.Changed"/>: the world-XZ union of the touched pieces.</summary>
public readonly record struct PieceChange(PlacedPiece Piece, Vector4 Bounds);

/// <summary>
/// Reversibility for piece edits. Snap writes yaw+position into another piece, so a <c>List</c> insert
/// is not enough — the editor wraps ops in its <c>CommandStack</c>.
/// </summary>
public abstract record PieceOp
{
    public sealed record Insert(int Index, PlacedPiece Piece) : PieceOp;

    public sealed record Remove(int Index, PlacedPiece Piece) : PieceOp;

    public sealed record Replace(int Index, PlacedPiece Before, PlacedPiece After) : PieceOp;

    public void Do(PieceStore s)
    {
        // Do and Undo must mirror each other exactly. Insert is undone by RemoveAt at the same
        // index, which holds only if the list is in the same state as right after Do.
        switch (this)
        {
            case Insert a: s.Insert(a.Index, a.Piece); break;
            case Remove a: s.RemoveAt(a.Index); break;
            case Replace a: s.Replace(a.Index, a.After); break;
        }
    }

    public void Undo(PieceStore s)
    {
        switch (this)
        {
            case Insert a: s.RemoveAt(a.Index); break;
            case Remove a: s.Insert(a.Index, a.Piece); break;
            // Undo restores Before at the same index. Ids are kept by Remake, so WriteTo still
            // finds the file slot.
            case Replace a: s.Replace(a.Index, a.Before); break;
        }
    }
}

/// <summary>
/// Authored pieces, in file order.
/// </summary>
public sealed class PieceStore
{
    private int _saved;
    private readonly List<PlacedPiece> _items = new();
    private int _nextId = 1;
    /// <summary>
    /// Holds the Ids of recognised pieces in load order. WriteTo pairs the n-th recognised object
    /// in the document with the n-th entry here.
    /// </summary>
    private readonly List<int> _fileOrder = new();

    public PieceStore() { }

    // A name alone is not enough: an object can carry a piece's name and still be another type,
    // so the type is checked before the name is looked up.
    public PieceStore(IEnumerable<MapObject> objects)
    {
        foreach (MapObject o in objects)
        {
            PieceDef? def = Recognise(o);
            if (def is not null)
            {
                // The store keeps a clone, so edits reach the document only through WriteTo.
                _items.Add(new PlacedPiece(_nextId++, def, o.Clone(), true));
            }
        }
        // Taken after the loop so only recognised objects get a slot. Non-piece objects never
        // consume an entry.
        _fileOrder = _items.Select(p => p.Id).ToList();
    }

    public static PieceDef? Recognise(MapObject o) => PieceCatalogue.IsPieceType(o.ObjectType) ? PieceCatalogue.Lookup(o.Name) : null;

    public IReadOnlyList<PlacedPiece> Items => _items;

    public int Count => _items.Count;

    public PlacedPiece this[int i] => _items[i];

    /// <summary>Monotonic change counter; back in step with the last save ↔ <see cref="Dirty"/> false again (empty-stack rule).</summary>
    public int Version { get; private set; }

    public bool Dirty => Version != _saved;

    public void MarkSaved() => _saved = Version;

    public event Action<PieceChange>? Changed;

    public PlacedPiece Make(PieceDef def, PiecePose pose, float y) =>
        new(_nextId++, def, MapObject.Create(def.Name, def.ObjectType, new Vector3(pose.Origin.X, y, pose.Origin.Y), pose.Yaw, 0u), false);

    /// <summary>
    /// Keeps the old Id and FromFile, so a replaced file piece is written back in its original slot
    /// rather than appended.
    /// </summary>
    public PlacedPiece Remake(PlacedPiece old, PieceDef def, PiecePose pose, float y) =>
        new(old.Id, def, MapObject.Create(def.Name, def.ObjectType, new Vector3(pose.Origin.X, y, pose.Origin.Y), pose.Yaw, 0u), old.FromFile);

    public void Insert(int index, PlacedPiece p)
    {
        // Clamped so an out-of-range index appends or prepends instead of throwing.
        _items.Insert(Math.Clamp(index, 0, _items.Count), p);
        Version++;
        Changed?.Invoke(new PieceChange(p, p.Bounds));
    }

    public void RemoveAt(int index)
    {
        PlacedPiece p = _items[index];
        _items.RemoveAt(index);
        Version++;
        Changed?.Invoke(new PieceChange(p, p.Bounds));
    }

    public void Replace(int index, PlacedPiece p)
    {
        PlacedPiece old = _items[index];
        _items[index] = p;
        Version++;
        // Reports the union of the old and new bounds, so both the vacated area and the new area
        // are redrawn.
        Changed?.Invoke(new PieceChange(p, RoadsBounds(old.Bounds, p.Bounds)));
    }

    // Union of both: invalidating only the new bounds leaves the old footprint painted in black
    private static Vector4 RoadsBounds(Vector4 a, Vector4 b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Z, b.Z), Math.Max(a.W, b.W));

    /// <summary>
    /// Rewrites <paramref name="doc"/>'s Objects: editor-placed pieces go at the end.
    /// Pieces from the file go back to their original position; pose read-through to Data still holds.
    /// What round-trip must <em>not</em> do is rewrite those from the Def — field order and the
    /// unknown block belong to the file.
    /// </summary>
    // Everything Spin wrote during drag rewrites Data; regenerating from the stored Def would have thrown it away.
    // Pieces that came in from the file go back to where they were on disk — an intersection is
    // usually threaded between non-piece objects, and appending would have reordered the whole list.
    public void WriteTo(MapDocument doc)
    {
        var stored = _items.Where(p => p.FromFile).ToDictionary(p => p.Id);
        int next = 0;
        var output = new List<MapObject>();
        var written = new List<int>();
        foreach (MapObject o in doc.Objects)
        {
            // Non-piece objects pass through unchanged and in order.
            if (Recognise(o) is null)
            {
                output.Add(o);
                continue;
            }
            // Recognised objects beyond the loaded count get Id -1, which matches nothing and so
            // is dropped.
            int id = next < _fileOrder.Count ? _fileOrder[next] : -1;
            next++;
            // A file piece removed from the store is absent from the dictionary, so its object is
            // left out of the output.
            if (stored.TryGetValue(id, out PlacedPiece? p))
            {
                output.Add(p.Data.Clone());
                written.Add(id);
            }
        }
        // New pieces follow every file object, in store order.
        foreach (PlacedPiece p in _items.Where(p => !p.FromFile))
        {
            output.Add(p.Data.Clone());
        }
        // Output is built fully before the document is cleared, so a failure in the loop leaves
        // Objects untouched.
        doc.Objects.Clear();
        doc.Objects.AddRange(output);
        // The document now holds only the file pieces just written, so the pairing follows it.
        _fileOrder.Clear();
        _fileOrder.AddRange(written);
    }
}
