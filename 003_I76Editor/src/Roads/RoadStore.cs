using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Editor.Intersections;
using I76.Formats;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

// The road sections of the open mission, as the map windows draw and edit
// them. WriteTo lays the edited sections back into a map document, each
// point keeping the raw bytes it was read with.
//
// The editor's core has no window or framework dependency: the records and
// the writer live here so the editing model can be tested headlessly.
public sealed class RoadStore
{
    private readonly List<RoadEdit> _roads;

    /// <summary>
    /// The version at the last save; zero at load, so a fresh store reads clean.
    /// </summary>
    private int _saved;

    // Hold a copy of the given road records.
    public RoadStore(IEnumerable<RoadEdit> roads)
    {
        // A copy, so later changes to the given sequence leave the store untouched.
        _roads = [.. roads];
    }

    // Open the road records a mission's bytes hold.
    public static RoadStore FromMission(byte[] missionBytes)
        => new(MapDocument.Parse(missionBytes).Roads);

    public IReadOnlyList<RoadEdit> Roads => _roads;

    public int Count => _roads.Count;

    public RoadEdit this[int i] => _roads[i];
    // The count of edits made to these records; the saved flag is measured
    // against it.
    public int Version { get; private set; }

    // True when an edit has followed the last save.
    public bool Dirty => Version != _saved;

    // Mark the current version as saved.
    public void MarkSaved() => _saved = Version;

    public event Action<RoadChange>? Changed;
    // The pieces written along with the roads, if any.
    public PieceStore? Pieces { get; set; }

    // Edits change the records straight in the store and raise Changed with
    // the index and the bounds they touched.
    public void Insert(int index, RoadEdit r)
    {
        _roads.Insert(index, r);
        Touch(index, Bounds(r));
    }

    public void RemoveAt(int index)
    {
        // The record is read before removal so its bounds can still be reported.
        var r = _roads[index];
        _roads.RemoveAt(index);
        Touch(index, Bounds(r));
    }

    public void Replace(int index, RoadEdit r)
    {
        // The old and new bounds are merged so the change covers both where the record was and
        // where it now lies.
        var b = Merge(Bounds(_roads[index]), Bounds(r));
        _roads[index] = r;
        Touch(index, b);
    }

    private void Touch(int i, Vector4 b)
    {
        // Every edit bumps the version, so undoing back to the same contents still reads as dirty
        // until MarkSaved.
        Version++;
        Changed?.Invoke(new RoadChange(i, b));
    }

    // A record's bounds laid flat (min x, min y, max x, max y); a record with
    // no points bounds to an empty box.
    public static Vector4 Bounds(RoadEdit r)
    {
        // An empty record gives max below min, which Merge treats as an empty box.
        if (r.Points.Count == 0)
            return new Vector4(0, 0, -1, -1);
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (var p in r.Points)
            foreach (var w in new[] { p.Left, p.Right })
            {
                x0 = MathF.Min(x0, w.X);
                y0 = MathF.Min(y0, w.Y);
                x1 = MathF.Max(x1, w.X);
                y1 = MathF.Max(y1, w.Y);
            }
        return new Vector4(x0, y0, x1, y1);
    }

    // Two laid-flat boxes as the one holding both; a box whose max lies below
    // its min reads empty, as Bounds gives for an empty record.
    public static Vector4 Merge(Vector4 a, Vector4 b)
    {
        if (a.Z < a.X)
            return b;
        if (b.Z < b.X)
            return a;
        return new Vector4(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.Z, b.Z), MathF.Max(a.W, b.W));
    }

    // The saver's view of the records: each record's kind and its points,
    // every point's raw bytes copied.
    public List<RoadSegment> ToSegments() => _roads.Select(r => new RoadSegment(
        r.Kind,
        r.Points.Select(p => new RoadPoint(Bin.F32(p.Raw, 0), Bin.F32(p.Raw, 4), (byte[])p.Raw.Clone())).ToList())).ToList();

    // Replace a document's roads with these records, and write the pieces too.
    public void WriteTo(MapDocument doc)
    {
        // The document's roads are cleared first, so it ends up holding exactly these records in
        // store order.
        doc.Roads.Clear();
        doc.Roads.AddRange(_roads);
        Pieces?.WriteTo(doc);
    }
}
