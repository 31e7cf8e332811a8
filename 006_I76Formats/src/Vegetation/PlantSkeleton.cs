using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>A flat frond: a quad along <c>Dir</c>, <c>Size</c> wide in the <c>Up</c> plane. The fan pads (<c>iris</c>, <c>fern</c>, <c>gorse</c>, <c>aloe</c>).</summary>
public readonly record struct Leaf(Vector3 Pos, Vector3 Dir, Vector3 Up, float Size, int Depth);

/// <summary>A flat organic padel along a stem or limb: a quad <c>Length</c> along <c>Dir</c>, <c>Width</c> across, normal <c>Normal</c>.</summary>
public readonly record struct Pad(Vector3 Base, Vector3 Dir, Vector3 Normal, float Length, float Width, int Depth);

/// <summary>A small bloom or fruit cap — a tuft at a stem tip, not a fan. <c>Size</c> is its half-extent.</summary>
public readonly record struct Knob(Vector3 Pos, Vector3 Dir, float Size);

/// <summary>A materialised plant instance: the segments, leaves, pads and knobs one instance draws.</summary>
public sealed class PlantSkeleton
{
    public List<Segment> Segments { get; } = [];
    public List<Leaf> Leaves { get; } = [];
    public List<Pad> Pads { get; } = [];
    public List<Knob> Knobs { get; } = [];

    /// <summary>
    /// Grows a box over every part, padding each point by its radius or half-size so the box covers
    /// thickness as well as centre lines.
    /// </summary>
    public (Vector3 Min, Vector3 Max) Bounds()
    {
        // Starts inverted so the first point added sets both corners.
        var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
        void Add(Vector3 p, float r) { mn = Vector3.Min(mn, p - new Vector3(r)); mx = Vector3.Max(mx, p + new Vector3(r)); }
        foreach (var s in Segments) { Add(s.A, s.Ra); Add(s.B, s.Rb); }
        foreach (var l in Leaves) Add(l.Pos, l.Size * 0.5f);
        // A pad is bounded at its base and tip only, each padded by half its width.
        foreach (var p in Pads) { Add(p.Base, p.Width * 0.5f); Add(p.Base + p.Dir * p.Length, p.Width * 0.5f); }
        foreach (var k in Knobs) Add(k.Pos, k.Size);
        // An empty skeleton returns a zero box instead of the inverted sentinels.
        return Segments.Count + Leaves.Count + Pads.Count + Knobs.Count == 0 ? (Vector3.Zero, Vector3.Zero) : (mn, mx);
    }
}
