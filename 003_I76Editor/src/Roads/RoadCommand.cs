namespace I76.Editor.Roads;

/// <summary>
/// A whole tool step: the road ops plus the terrain it carved. Undo takes the
/// map back to the samples before it, and redoing it lands on exactly what the
/// step left.
/// </summary>
public sealed class RoadCommand : IEditCommand
{
    private RoadStore _store;
    private readonly IReadOnlyList<RoadOp> _ops;
    private readonly Dictionary<int, TileDelta> _terrain;

    public RoadCommand(string name, RoadStore store, IReadOnlyList<RoadOp> ops,
                       Dictionary<int, TileDelta>? terrain = null)
    {
        _store = store;
        _ops = ops;
        _terrain = terrain ?? new Dictionary<int, TileDelta>();
        Name = name;
    }

    public string Name { get; }
    public IReadOnlyList<RoadOp> Ops => _ops;
    /// <summary>
    /// This is a size estimate: the count of terrain samples plus a flat 64 for each op.
    /// </summary>
    public int Size => _terrain.Values.Sum(t => t.Offsets.Length) + _ops.Count * 64;

    public RoadCommand Apply()
    {
        // Apply performs the first run of the step. Redo repeats the same op order and also writes
        // the After samples.
        foreach (var op in _ops) op.Do(_store);
        return this;
    }

    public void Undo(IMapDocument doc)
    {
        // Ops are undone in reverse order because each index is only valid after the ops before it
        // have run.
        for (int i = _ops.Count - 1; i >= 0; i--) _ops[i].Undo(_store);
        // Terrain is put back after the roads, writing the Before samples recorded for each
        // offset.
        foreach (var (map, d) in _terrain)
            for (int i = 0; i < d.Offsets.Length; i++)
                doc.SetSample(map, d.Offsets[i], d.Before[i]);
    }

    public void Redo(IMapDocument doc)
    {
        foreach (var op in _ops) op.Do(_store);
        foreach (var (map, d) in _terrain)
            for (int i = 0; i < d.Offsets.Length; i++)
                doc.SetSample(map, d.Offsets[i], d.After[i]);
    }
}
