namespace I76.Editor;

/// <summary>The changed samples of one tile: offsets with their values before and after.</summary>
public sealed record TileDelta(int[] Offsets, ushort[] Before, ushort[] After);

/// <summary>Sparse per-tile deltas: only samples that changed are stored,
/// so undo cost and memory scale with the brush footprint, not the map size.</summary>
public sealed class StrokeCommand : IEditCommand
{
    private readonly Dictionary<int, TileDelta> _tiles;

    public StrokeCommand(string name, Dictionary<int, TileDelta> tiles)
    {
        _tiles = tiles;
        Name = name;
    }

    public string Name { get; }

    public IReadOnlyDictionary<int, TileDelta> Tiles => _tiles;

    /// <summary>
    /// Counted in changed samples, not bytes; this is the unit the stack's budget uses.
    /// </summary>
    public int Size => _tiles.Values.Sum(t => t.Offsets.Length);

    public void Undo(IMapDocument doc)
    {
        foreach (var (tile, d) in _tiles)
            for (int i = 0; i < d.Offsets.Length; i++) doc.SetSample(tile, d.Offsets[i], d.Before[i]);
    }

    public void Redo(IMapDocument doc)
    {
        foreach (var (tile, d) in _tiles)
            for (int i = 0; i < d.Offsets.Length; i++) doc.SetSample(tile, d.Offsets[i], d.After[i]);
    }
}

/// <summary>One whole map mood (the viewer's Ext block, fog and sky colours) as an undoable step:
/// the change steps back like any other. A mood is sixteen bytes, so a command per
/// change is free.</summary>
public sealed class LookCommand : IEditCommand
{
    private readonly I76.Formats.Mission.MapLook _before, _after;

    public LookCommand(string name, I76.Formats.Mission.MapLook before, I76.Formats.Mission.MapLook after)
    { Name = name; _before = before; _after = after; }

    public string Name { get; }
    /// <summary>
    /// A mood change costs one unit of budget, however large the stroke sizes around it are.
    /// </summary>
    public int Size => 1;
    public void Undo(IMapDocument doc) { if (doc is TerrainDocument td) td.SetLook(_before); }
    public void Redo(IMapDocument doc) { if (doc is TerrainDocument td) td.SetLook(_after); }
}

/// <summary>A finite undo history with a hard memory budget.</summary>
public sealed class UndoStack
{
    private readonly List<IEditCommand> _done = new();
    private readonly Stack<IEditCommand> _undone = new();
    private readonly int _limit;
    private long _size;

    /// <summary>
    /// The limit is in the commands' Size units, which for strokes means changed samples.
    /// </summary>
    public UndoStack(IMapDocument start, int limit = 6_000_000)
    {
        _limit = limit;
        Doc = start;
    }

    /// <summary>The document a record is acted on. Settable: opening another map
    /// swaps this stack's document in place rather than building a new stack for it,
    /// which left the stack a record was undone against behind whenever the viewer
    /// was disposed anywhere but exactly between stacks.</summary>
    public IMapDocument Doc { get; set; }

    public bool CanUndo => _done.Count > 0;
    public bool CanRedo => _undone.Count > 0;
    public int Count => _done.Count;

    /// <summary>The record Ctrl+Z would take back, named for the Edit menu ("Undo Raise"). Null
    /// when there is nothing to undo — the menu says so instead of guessing.</summary>
    public string? NextUndo => _done.Count > 0 ? _done[^1].Name : null;

    /// <summary>The record Ctrl+Y would replay, for the same menu.</summary>
    public string? NextRedo => _undone.Count > 0 ? _undone.Peek().Name : null;

    public void Push(IEditCommand c)
    {
        // A new edit discards the redo branch.
        _undone.Clear();
        _done.Add(c);
        _size += c.Size;
        // Drops the oldest records first, but always keeps the newest one, even if that single
        // record alone is over the budget.
        while (_size > _limit && _done.Count > 1)
        {
            _size -= _done[0].Size;
            _done.RemoveAt(0);
        }
    }

    public bool Undo()
    {
        if (_done.Count == 0) return false;
        var c = _done[^1];
        _done.RemoveAt(_done.Count - 1);
        // The size leaves the budget while the record sits on the redo side, and comes back on
        // Redo without re-trimming.
        _size -= c.Size;
        c.Undo(Doc);
        _undone.Push(c);
        return true;
    }

    public bool Redo()
    {
        if (_undone.Count == 0) return false;
        var c = _undone.Pop();
        c.Redo(Doc);
        _done.Add(c);
        _size += c.Size;
        return true;
    }

    public void Clear()
    {
        _done.Clear();
        _undone.Clear();
        _size = 0;
    }
}

/// <summary>Builds a sparse recorded command from before/after full snapshots.
/// (The diff is cheap and happens once per stroke.)</summary>
public static class SnapshotCommand
{
    public static StrokeCommand? Between(string name, ushort[] before, ushort[] after)
    {
        var tiles = new Dictionary<int, TileDelta>();
        // The tile count comes from before's length; after is assumed to be at least as long.
        for (int t = 0; t < before.Length / (128 * 128); t++)
        {
            List<int> idx = new();
            for (int i = 0; i < 128 * 128; i++)
                if (before[t * 128 * 128 + i] != after[t * 128 * 128 + i]) idx.Add(i);
            if (idx.Count == 0) continue;
            tiles[t] = new TileDelta(idx.ToArray(),
                idx.Select(i => before[t * 128 * 128 + i]).ToArray(),
                idx.Select(i => after[t * 128 * 128 + i]).ToArray());
        }
        // Null when the snapshots are equal, so an edit that changed nothing leaves no undo
        // record.
        return tiles.Count == 0 ? null : new StrokeCommand(name, tiles);
    }
}
