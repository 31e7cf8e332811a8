/*
 * Builds a point-query mask of ground where vegetation must not be placed, from a mission's roads,
 * placed objects and navigation paths. Each of the four shape kinds keeps a list plus a grid that
 * maps cell keys to indices in that list. An Add call appends the shape and records its index in
 * every cell under its bounds, grown by a reach. Queries read only the cell containing the point,
 * so that reach sets how far away a shape can still be found. MaxClearance is init-only, so every
 * insert uses the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats.Assembly;

namespace I76.Formats.Vegetation;

/// <summary>
/// Where vegetation may not grow: road quads, oriented footprints, path lines and discs,
/// each bucketed on a grid of <see cref="Cell"/> units. Every entry is inserted with
/// <see cref="MaxClearance"/> of reach, so queries with larger clearances can miss.
/// </summary>
public sealed class VegMask
{
    /// <summary>
    /// Grid cell size in world units, shared by insertion and lookup through Key.
    /// </summary>
    public const float Cell = 16f;

    /// <summary>
    /// Corners run in order around the perimeter; QuadDistance splits the quad along the A–C
    /// diagonal.
    /// </summary>
    private readonly record struct Quad(Vector2 A, Vector2 B, Vector2 C, Vector2 D);
    /// <summary>
    /// U is a unit axis and the V axis is U turned a quarter turn; the half extents are measured
    /// along each.
    /// </summary>
    private readonly record struct Box(Vector2 Centre, Vector2 U, float HalfU, float HalfV, float Margin);
    private readonly record struct Seg(Vector2 A, Vector2 B, float Radius);
    private readonly record struct Disc(Vector2 Centre, float Radius);

    private readonly List<Quad> _quads = new();
    private readonly List<Box> _boxes = new();
    private readonly List<Seg> _segs = new();
    private readonly List<Disc> _discs = new();
    /// <summary>
    /// Cells that hold nothing have no key, so lookups go through TryGetValue.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _quadGrid = new();
    private readonly Dictionary<(int, int), List<int>> _boxGrid = new();
    private readonly Dictionary<(int, int), List<int>> _segGrid = new();
    private readonly Dictionary<(int, int), List<int>> _discGrid = new();

    /// <summary>The largest clearance a query may ask for; entries reach this far into neighbouring cells.</summary>
    public float MaxClearance { get; init; } = 8f;

    public int Roads => _quads.Count;
    public int Footprints => _boxes.Count;
    public int Lines => _segs.Count;

    /// <summary>
    /// Floor rather than a cast, so x = -0.5 lands in cell -1 and not in cell 0 beside x = 0.5.
    /// </summary>
    private static (int, int) Key(float x, float z)
        => ((int)MathF.Floor(x / Cell), (int)MathF.Floor(z / Cell));

    /// <summary>Registers an entry in every cell its grown bounds touch; an absurdly large one
    /// (over 65536 cells) is skipped.</summary>
    private void Insert(Dictionary<(int, int), List<int>> grid, Vector2 min, Vector2 max, float reach, int index)
    {
        var (x0, z0) = Key(min.X - reach, min.Y - reach);
        var (x1, z1) = Key(max.X + reach, max.Y + reach);
        // Computed in long so a huge span cannot overflow; a skipped entry still counts in its
        // list but sits in no cell, so no query finds it.
        if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 65536L) return;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                if (!grid.TryGetValue((x, z), out var list))
                    grid[(x, z)] = list = new List<int>();
                list.Add(index);
            }
    }

    public void AddRoadQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        _quads.Add(new Quad(a, b, c, d));
        // The bounds are the axis-aligned box of the four corners.
        Insert(_quadGrid, Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d)), Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d)),
            MaxClearance, _quads.Count - 1);
    }

    public void AddFootprint(Vector2 centre, Vector2 axisU, float halfU, float halfV, float margin = 0f)
    {
        // A near-zero axis falls back to +X so Normalize never divides by zero.
        axisU = axisU.LengthSquared() < 1e-8f ? Vector2.UnitX : Vector2.Normalize(axisU);
        _boxes.Add(new Box(centre, axisU, halfU, halfV, margin));
        // The half-diagonal bounds the box at any rotation, e.g. halfU 3 and halfV 4 give r = 5
        // plus the margin.
        float r = MathF.Sqrt(halfU * halfU + halfV * halfV) + margin;
        Insert(_boxGrid, centre - new Vector2(r), centre + new Vector2(r), MaxClearance, _boxes.Count - 1);
    }

    public void AddLine(IReadOnlyList<Vector2> points, float radius)
    {
        // A list of fewer than two points adds nothing; each consecutive pair becomes one segment.
        for (int i = 0; i + 1 < points.Count; i++)
        {
            _segs.Add(new Seg(points[i], points[i + 1], radius));
            // The radius joins the reach because the bounds are those of the bare segment.
            Insert(_segGrid, Vector2.Min(points[i], points[i + 1]), Vector2.Max(points[i], points[i + 1]),
                radius + MaxClearance, _segs.Count - 1);
        }
    }

    public void AddDisc(Vector2 centre, float radius)
    {
        _discs.Add(new Disc(centre, radius));
        Insert(_discGrid, centre - new Vector2(radius), centre + new Vector2(radius), MaxClearance, _discs.Count - 1);
    }

    /// <summary>Distance to the nearest road quad in this cell, at most <paramref name="cap"/>; 0 inside one.</summary>
    public float RoadDistance(Vector2 p, float cap)
    {
        // Starting at cap means a missing cell or no nearer quad yields cap.
        float best = cap;
        if (!_quadGrid.TryGetValue(Key(p.X, p.Y), out var list)) return best;
        foreach (int i in list)
        {
            float d = QuadDistance(_quads[i], p);
            if (d < best)
            {
                best = d;
                if (d <= 0f) return 0f;
            }
        }
        return best;
    }

    public bool Blocked(Vector2 p, float road, float footprint, float line, bool discs = true)
    {
        var key = Key(p.X, p.Y);
        // A zero or negative road clearance skips the road test.
        if (road > 0f && RoadDistance(p, road) < road) return true;

        if (_boxGrid.TryGetValue(key, out var boxes))
            foreach (int i in boxes)
            {
                Box b = _boxes[i];
                Vector2 d = p - b.Centre;
                float along = MathF.Abs(Vector2.Dot(d, b.U));
                // This is the projection on U's perpendicular (-U.Y, U.X); padding both extents
                // gives square padded corners, not rounded ones.
                float across = MathF.Abs(d.X * -b.U.Y + d.Y * b.U.X);
                float pad = footprint + b.Margin;
                if (along < b.HalfU + pad && across < b.HalfV + pad) return true;
            }

        if (_segGrid.TryGetValue(key, out var segs))
            foreach (int i in segs)
            {
                Seg s = _segs[i];
                if (SegDistance(s.A, s.B, p) < s.Radius + line) return true;
            }

        // With discs false, disc entries are ignored; otherwise discs are padded by the footprint
        // clearance.
        if (discs && _discGrid.TryGetValue(key, out var discList))
            foreach (int i in discList)
                if (Vector2.Distance(_discs[i].Centre, p) < _discs[i].Radius + footprint) return true;

        return false;
    }

    public static float SegDistance(Vector2 a, Vector2 b, Vector2 p)
    {
        Vector2 ab = b - a;
        float len2 = ab.LengthSquared();
        // The projection is clamped to the segment, e.g. a=(0,0), b=(10,0), p=(15,3) gives t = 1
        // and a distance of √34 ≈ 5.83; a zero-length segment is treated as point a.
        float t = len2 < 1e-12f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static float QuadDistance(Quad q, Vector2 p)
    {
        // A point on or inside either triangle is inside the quad.
        if (InTri(q.A, q.B, q.C, p) || InTri(q.A, q.C, q.D, p)) return 0f;
        return MathF.Min(MathF.Min(SegDistance(q.A, q.B, p), SegDistance(q.B, q.C, p)),
                         MathF.Min(SegDistance(q.C, q.D, p), SegDistance(q.D, q.A, p)));
    }

    private static bool InTri(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
    {
        float d1 = Cross(b - a, p - a);
        float d2 = Cross(c - b, p - b);
        float d3 = Cross(a - c, p - c);
        // Mixed signs mean the point is outside; zeros count as inside, and either winding works.
        bool neg = d1 < 0f || d2 < 0f || d3 < 0f;
        bool pos = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(neg & pos);
    }

    /// <summary>The mask of one mission: its roads, the ground footprints of its placed models
    /// (discs where no model is known), and its navigation paths.</summary>
    public static VegMask ForMission(MissionWorld world, ModelAssembler assembler)
    {
        // Drops height, since the mask lives on the X–Z plane.
        Vector2 XZ(Vector3 v) => new(v.X, v.Z);

        var mask = new VegMask { MaxClearance = 8f };

        // Consecutive points of a road piece form the quad Right, Left, next Left, next Right, in
        // perimeter order.
        foreach (var piece in I76.Formats.Assembly.Roads.Build(world.Mission, world.BilinearHeight))
            for (int i = 0; i + 1 < piece.Points.Length; i++)
                mask.AddRoadQuad(XZ(piece.Points[i].Right), XZ(piece.Points[i].Left),
                                 XZ(piece.Points[i + 1].Left), XZ(piece.Points[i + 1].Right));

        // Definitions are keyed case-insensitively, and a null from Assemble is also stored, so a
        // failed definition is not assembled again.
        var models = new Dictionary<string, AssembledModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var placement in world.Placements.Concat(world.LinePlacements))
        {
            if (placement.Refused) continue;
            Vector3 pos = world.GroundedPosition(placement);
            // Type 1 gets a radius-6 disc and no footprint; keyword objects with a definition get
            // a radius-4 disc and their footprints too; placements without a definition get only
            // the disc.
            if (placement.Object.ObjectType == 1u || placement.Object.IsKeyword || placement.Definition == null)
            {
                mask.AddDisc(XZ(pos), placement.Object.ObjectType == 1u ? 6f : 4f);
                if (placement.Definition == null || placement.Object.ObjectType == 1u) continue;
            }
            if (!models.TryGetValue(placement.Definition, out var model))
                models[placement.Definition] = model = assembler.Assemble(placement.Definition);
            // A definition that failed to assemble still blocks a radius-4 disc.
            if (model == null)
                mask.AddDisc(XZ(pos), 4f);
            else
                foreach (var box in GroundFootprints.Parts(world, placement, pos, model))
                    mask.AddFootprint(box.Centre, box.AxisU, box.HalfU, box.HalfV);
        }

        // A mission without FSM tables or paths adds no lines; each path becomes a polyline of
        // radius 2.5 over its X and Z.
        var paths = world.Mission.GetFsmTables()?.Paths;
        if (paths != null)
            foreach (var path in paths)
                mask.AddLine([.. path.Points.Select(q => new Vector2(q.X, q.Z))], 2.5f);

        return mask;
    }
}
