using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>Where the cursor sits, and what it latched onto.</summary>
public readonly record struct SnapResult(
    Vector2 Point,
    SnapKind Kind,
    /// <summary>Store index of the road latched onto, or -1.</summary>
    int Road = -1,
    /// <summary>Road.Points index of the node latched onto, or -1.</summary>
    int Index = -1,
    /// <summary>The latched end is the start of that road.</summary>
    bool AtStart = false,
    /// <summary>The structure's stored centre and facing; the road pins to its level.</summary>
    StructureAttach.Attach? Structure = null,
    /// <summary>Why the snap is refused, when it is.</summary>
    string? Hint = null);

/// <summary>
/// Options for the cursor snap. Radius and GridSize are in world units, and AngleStep is in
/// degrees.
/// </summary>
public sealed class SnapOptions
{
    public bool Grid;
    public bool Angle = true;
    public float AngleStep = 15f;
    public float GridSize = 10f;
    /// <summary>How far the cursor reaches to latch on; the caller converts.</summary>
    public float Radius = 10f;
    public bool Structures = true;
    public bool Roads = true;
}

/// <summary>Latches the cursor onto structures, roads, the grid and the angle snap.</summary>
public static class RoadSnap
{
    public const string JunctionHint =
        "Ends on the middle of another road. The game has no junctions: "
        + "this road stays separate, and AI cars will not turn here.";

    /// <summary>
    /// What the cursor latches onto, in priority order: a structure's exit, a
    /// road's end, any point on a road, the angle snap, else the snap grid. Pass the
    /// last committed point and the direction of the last segment as
    /// <paramref name="anchor"/> and <paramref name="refDir"/>.
    /// </summary>
    public static SnapResult Snap(
        Vector2 cursor, SnapOptions o, RoadStore roads,
        IReadOnlyList<StructureAttach.Attach> structures,
        Vector2? anchor, Vector2? refDir)
    {
        float r2 = o.Radius * o.Radius;

        // 1. Structure exit.
        if (o.Structures && structures is not null)
        {
            StructureAttach.Attach? hit = null;
            // Starting at r2 means a hit must lie within Radius; at equal distance the later
            // candidate wins, because the test is <=.
            float best = r2;
            foreach (var a in structures)
            {
                // Only exits at road level can take a road.
                if (!a.RoadLevel) continue;
                // The structure stores its height in Y, so its plan position is X and Z.
                float d = Vector2.DistanceSquared(cursor, new(a.Position.X, a.Position.Z));
                if (d <= best) { best = d; hit = a; }
            }
            if (hit is { } found)
                return new(new(found.Position.X, found.Position.Z), SnapKind.Structure, Structure: found);
        }

        // 2. A road's end.
        if (o.Roads)
        {
            int br = -1, bi = -1;
            bool bAt = false;
            float best = r2;
            for (int i = 0; i < roads.Count; i++)
            {
                var pts = roads[i].Points;
                // A closed road has no free end to extend, so its ends are never offered.
                if (pts.Count < 2 || RoadBuilder.IsClosed(roads[i])) continue;
                foreach (var (idx, atStart) in new[] { (0, true), (pts.Count - 1, false) })
                {
                    float d = Vector2.DistanceSquared(cursor, pts[idx].Centre);
                    if (d <= best) { best = d; br = i; bi = idx; bAt = atStart; }
                }
            }
            if (br >= 0)
                return new(roads[br].Points[bi].Centre, SnapKind.RoadEnd,
                           Road: br, Index: bi, AtStart: bAt);

            // 3. Any point on a road: the nearest point on its centreline, with the
            // nearer node as the index. The game runs no intersection logic, so a
            // road ending there just ends, and the hint says so.
            float bestMid = r2;
            Vector2 mid = default;
            int mr = -1, mi = -1;
            for (int r = 0; r < roads.Count; r++)
            {
                var pts = roads[r].Points;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = pts[i].Centre;
                    var d = pts[i + 1].Centre - a;
                    float len2 = d.LengthSquared();
                    // A zero-length segment is skipped so the projection never divides by zero.
                    if (len2 < 1e-6f) continue;
                    float t = Math.Clamp(Vector2.Dot(cursor - a, d) / len2, 0, 1);
                    var p = a + d * t;
                    float dd = Vector2.DistanceSquared(cursor, p);
                    // The node index is whichever end of the segment the point lies nearer to: t
                    // below 0.5 picks the first node, otherwise the second.
                    if (dd < bestMid) { (bestMid, mid, mr, mi) = (dd, p, r, t < 0.5f ? i : i + 1); }
                }
            }
            if (mr >= 0)
                return new(mid, SnapKind.RoadMiddle, Road: mr, Index: mi, Hint: JunctionHint);
        }

        var pt = cursor;
        var kind = SnapKind.None;

        // 4. Angle snap: hold a multiple of the step from the reference direction,
        // with the length rounded to the grid when the grid is on.
        if (o.Angle && anchor is { } last)
        {
            var delta = cursor - last;
            float len = delta.Length();
            if (len > 1e-3f)
            {
                // The angle is measured from +Y toward +X (Atan2 of x over y), and with no
                // reference direction it counts from +Y.
                float refA = refDir is { } d && d.LengthSquared() > 1e-9f
                    ? MathF.Atan2(d.X, d.Y) : 0;
                float ang = MathF.Atan2(delta.X, delta.Y) - refA;
                float step = o.AngleStep * MathF.PI / 180f;
                // With a step of 15 degrees, a bearing of 22 degrees from the reference rounds to
                // 15 and one of 23 rounds to 30.
                ang = MathF.Round(ang / step) * step + refA;
                if (o.Grid)
                {
                    // Rounded to the grid, but never below one grid step.
                    len = MathF.Max(o.GridSize, MathF.Round(len / o.GridSize) * o.GridSize);
                }
                pt = last + new Vector2(MathF.Sin(ang), MathF.Cos(ang)) * len;
                kind = SnapKind.Angle;
            }
        }
        else if (o.Grid)
        {
            // Grid snap applies only when the angle snap is off or has no anchor.
            pt = new(MathF.Round(cursor.X / o.GridSize) * o.GridSize,
                     MathF.Round(cursor.Y / o.GridSize) * o.GridSize);
            kind = SnapKind.Grid;
        }
        return new(pt, kind);
    }

    /// <summary>
    /// Where a new road's path crosses an existing road's centreline. Crossings
    /// within 2 of the path's own ends are left out, and one within 4 of the last
    /// crossing found is not counted again.
    /// </summary>
    public static List<Vector2> Crossings(
        IReadOnlyList<Vector2> path, RoadStore roads, int ignoreRoad = -1)
    {
        var hits = new List<Vector2>();
        if (path.Count < 2) return hits;
        // Roads whose bounds miss the path's are skipped whole.
        float x0 = path.Min(p => p.X) - 1, z0 = path.Min(p => p.Y) - 1;
        float x1 = path.Max(p => p.X) + 1, z1 = path.Max(p => p.Y) + 1;
        for (int ri = 0; ri < roads.Count; ri++)
        {
            if (ri == ignoreRoad) continue;
            var b = RoadStore.Bounds(roads[ri]);
            // Bounds is read as minimum X, minimum Z, maximum X, maximum Z in X, Y, Z, W, against
            // the path box padded by one unit.
            if (b.Z < x0 || b.X > x1 || b.W < z0 || b.Y > z1) continue;
            var pts = roads[ri].Points;
            for (int i = 0; i + 1 < pts.Count; i++)
                for (int k = 0; k + 1 < path.Count; k++)
                {
                    if (!Intersect(path[k], path[k + 1],
                                   pts[i].Centre, pts[i + 1].Centre, out var p)) continue;
                    if (Vector2.Distance(p, path[0]) <= 2f
                        || Vector2.Distance(p, path[^1]) <= 2f) continue;
                    // Only the crossing found just before is compared, so repeats that are not
                    // consecutive can still be added twice.
                    if (hits.Count == 0 || Vector2.Distance(hits[^1], p) > 4f) hits.Add(p);
                }
        }
        return hits;
    }

    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 p)
    {
        p = default;
        var r = b - a;
        var s = d - c;
        float den = r.X * s.Y - r.Y * s.X;
        // Parallel or zero-length segments are treated as not crossing.
        if (MathF.Abs(den) < 1e-6f) return false;
        var w = c - a;
        float t = (w.X * s.Y - w.Y * s.X) / den;
        float u = (w.X * r.Y - w.Y * r.X) / den;
        // t and u are the positions along each segment, so both must lie in 0 to 1 for the
        // segments themselves to meet.
        if (t < 0 || t > 1 || u < 0 || u > 1) return false;
        p = a + r * t;
        return true;
    }
}
