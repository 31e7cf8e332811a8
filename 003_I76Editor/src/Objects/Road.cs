using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Objects;

/// <summary>
///     A road decoded for hit-testing: a centre-line polyline plus a half-width at each vertex, with
///     a bounding box for cheap pruning. Built once from a <see cref="RoadEdit" /> rather than walked
///     on every query.
/// </summary>
public sealed class RoadPolyline
{
    /// <summary>Decode a road's centre line, half-widths and bounds.</summary>
    /// <param name="index">The road's position in the mission list, for mapping a hit back to it.</param>
    /// <param name="road">The road as edited.</param>
    public RoadPolyline(int index, RoadEdit road)
    {
        Index = index;
        Kind = road.Kind;
        Centres = [.. road.Points.Select(p => p.Centre)];
        HalfWidths = [.. road.Points.Select(p => Vector2.Distance(p.Left, p.Right) / 2f)];

        // Start the box inverted so the first widened vertex sets both corners; with no vertices
        // the bounds stay inverted and every range test in RoadGeometry skips the road.
        Vector2 min = new(float.MaxValue);
        Vector2 max = new(float.MinValue);

        for (int i = 0; i < Centres.Length; i++)
        {
            // Widen by the half-width on both axes, so a square of that size around each centre
            // fits inside the box; e.g. centre (10, 4) with half-width 3 adds (7, 1) to (13, 7).
            min = Vector2.Min(min, Centres[i] - new Vector2(HalfWidths[i]));
            max = Vector2.Max(max, Centres[i] + new Vector2(HalfWidths[i]));
        }

        BoundsMin = min;
        BoundsMax = max;
    }

    /// <summary>The road's position in the mission list.</summary>
    public int Index { get; }

    /// <summary>The road's kind.</summary>
    public uint Kind { get; }

    /// <summary>The walked centre line, one point per edited vertex.</summary>
    public Vector2[] Centres { get; }

    /// <summary>Half the gap between each vertex's left and right sample.</summary>
    public float[] HalfWidths { get; }

    /// <summary>The lower-left bounding corner, widened by the half-widths.</summary>
    public Vector2 BoundsMin { get; }

    /// <summary>The upper-right bounding corner, widened by the half-widths.</summary>
    public Vector2 BoundsMax { get; }
}

/// <summary>The nearest road to a point, and where on it that point lies.</summary>
/// <param name="Road">Its index in the mission list.</param>
/// <param name="Segment">Which polyline segment it is nearest.</param>
/// <param name="Point">The nearest point on that segment, in world coordinates.</param>
/// <param name="Tangent">The unit direction of that segment.</param>
/// <param name="HalfWidth">The road's half-width where it passes <paramref name="Point" />, interpolated.</param>
/// <param name="Distance">How far the query point is from <paramref name="Point" />.</param>
public readonly record struct RoadHit(
    int Road,
    int Segment,
    Vector2 Point,
    Vector2 Tangent,
    float HalfWidth,
    float Distance)
{
    /// <summary>The unit direction across the road, perpendicular to <see cref="Tangent" />.</summary>
    public Vector2 Normal => new(-Tangent.Y, Tangent.X);
}

/// <summary>Decoding roads for hit-testing and queries against the decoded form.</summary>
public static class RoadGeometry
{
    /// <summary>
    ///     Decode every road in a mission once, dropping those with fewer than two centre points.
    /// </summary>
    /// <param name="roads">The mission's decoded roads.</param>
    public static List<RoadPolyline> Build(IEnumerable<RoadEdit> roads)
    {
        List<RoadPolyline> result = [];

        // Number the roads before filtering, so Index still names the position in the full mission
        // list after short roads are dropped.
        foreach (RoadPolyline road in roads.Select((r, i) => new { r, i }).Select(x => new RoadPolyline(x.i, x.r)))
        {
            // A road needs at least one segment; RoadGeometry's per-segment loops and NearestEnd's
            // look at a second vertex rely on this.
            if (road.Centres.Length >= 2)
            {
                result.Add(road);
            }
        }

        return result;
    }

    /// <summary>
    ///     The road (among those in <paramref name="roads" />) whose centre line passes nearest to
    ///     <paramref name="p" />, within <paramref name="range" />, or <c>null</c> if none is.
    /// </summary>
    /// <param name="roads">The mission's decoded roads.</param>
    /// <param name="p">The query point.</param>
    /// <param name="range">The maximum distance, in map units, worth considering.</param>
    public static RoadHit? Nearest(IReadOnlyList<RoadPolyline> roads, Vector2 p, float range)
    {
        RoadHit? best = null;
        // Seeding with the range means only hits strictly closer than the range are kept, and each
        // later hit must strictly beat the best so far; on a tie the first road and segment found
        // win.
        float bestDistance = range;

        foreach (RoadPolyline road in roads)
        {
            // Skip a road whose widened box, grown by the range on each side, does not contain the
            // point, before any segment is walked.
            if (p.X < road.BoundsMin.X - range || p.X > road.BoundsMax.X + range
                || p.Y < road.BoundsMin.Y - range || p.Y > road.BoundsMax.Y + range)
            {
                continue;
            }

            for (int i = 0; i + 1 < road.Centres.Length; i++)
            {
                Vector2 a = road.Centres[i];
                Vector2 segment = road.Centres[i + 1] - a;
                float lengthSquared = segment.LengthSquared();

                // A repeated vertex gives a zero-length segment that has no direction to project
                // on or normalise, so it is skipped.
                if (lengthSquared < 1e-6f)
                {
                    continue;
                }

                // Project onto the segment and clamp to its ends; e.g. a = (0,0), segment (10,0),
                // p = (4,3) gives t = 0.4, point (4,0), distance 3.
                float t = Math.Clamp(Vector2.Dot(p - a, segment) / lengthSquared, 0f, 1f);
                Vector2 point = a + (segment * t);
                float distance = Vector2.Distance(p, point);

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = new RoadHit(
                        road.Index,
                        i,
                        point,
                        segment / MathF.Sqrt(lengthSquared),
                        road.HalfWidths[i] + ((road.HalfWidths[i + 1] - road.HalfWidths[i]) * t),
                        distance);
                }
            }
        }

        return best;
    }

    /// <summary>
    ///     Whether any point of a road's centre line, sampled along each nearby segment, lies within
    ///     that segment's half-width of the footprint.
    /// </summary>
    /// <param name="f">The footprint under test.</param>
    /// <param name="roads">The mission's decoded roads.</param>
    public static bool FootprintOnRoad(Footprint f, IReadOnlyList<RoadPolyline> roads)
    {
        Vector2 c = f.Centre;
        float r = f.Radius;

        foreach (RoadPolyline road in roads)
        {
            if (c.X < road.BoundsMin.X - r || c.X > road.BoundsMax.X + r
                || c.Y < road.BoundsMin.Y - r || c.Y > road.BoundsMax.Y + r)
            {
                continue;
            }

            for (int i = 0; i + 1 < road.Centres.Length; i++)
            {
                Vector2 a = road.Centres[i];

                // Prune on the segment's start vertex only, within the footprint radius plus 60
                // units.
                if (Vector2.DistanceSquared(a, c) > (r + 60f) * (r + 60f))
                {
                    continue;
                }

                // Take the narrower end less half a unit, so a sample must lie a little inside the
                // road edge to count.
                float width = MathF.Min(road.HalfWidths[i], road.HalfWidths[i + 1]) - 0.5f;
                Vector2 b = road.Centres[i + 1];
                // About one sample every 2 units, never fewer than one step; a 9-unit segment
                // gives 4 steps, so 5 samples including both ends.
                int steps = Math.Max(1, (int)(Vector2.Distance(a, b) / 2f));

                for (int s = 0; s <= steps; s++)
                {
                    if (f.DistanceTo(Vector2.Lerp(a, b, s / (float)steps)) < width)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    ///     An open end of a road: a point where it stops, the direction away from the road, and the road
    ///     at that point.
    /// </summary>
    /// <param name="Point">The road's first or last centre, the end having no further vertex.</param>
    /// <param name="Out">The unit direction from the road's interior out past <paramref name="Point" />.</param>
    /// <param name="Distance">How far the query point is from <paramref name="Point" />.</param>
    /// <param name="Hit">The road at that point.</param>
    public readonly record struct OpenEnd(Vector2 Point, Vector2 Out, float Distance, RoadHit Hit);

    /// <summary>
    ///     The open end of a road nearest to <paramref name="p" />, within <paramref name="range" />, or
    ///     <c>null</c> when no end is in range. A road returning to its start describes a closed loop
    ///     with two coincident endpoints, and so never reports an end.
    /// </summary>
    /// <param name="roads">The mission's decoded roads.</param>
    /// <param name="p">The query point.</param>
    /// <param name="range">The maximum distance from an end, in map units.</param>
    public static OpenEnd? NearestEnd(IReadOnlyList<RoadPolyline> roads, Vector2 p, float range)
    {
        OpenEnd? best = null;

        foreach (RoadPolyline road in roads)
        {
            int last = road.Centres.Length - 1;

            // Skip roads whose first and last centres lie within 1 unit (squared distance under
            // 1), treating them as closed loops with no open end.
            if (last < 1 || Vector2.DistanceSquared(road.Centres[0], road.Centres[last]) < 1f)
            {
                continue;
            }

            for (int end = 0; end < 2; end++)
            {
                Vector2 point = end == 0 ? road.Centres[0] : road.Centres[last];
                float distance = Vector2.Distance(p, point);

                // An end farther than the range, or no nearer than the best end already found,
                // cannot win; the first end found wins a tie.
                if (distance > range || best is { Distance: var d } && distance >= d)
                {
                    continue;
                }

                // Point away from the road: from the second vertex to the first at the start, from
                // the one before last to the last at the end.
                Vector2 away = end == 0 ? road.Centres[0] - road.Centres[1] : road.Centres[last] - road.Centres[last - 1];

                if (away.LengthSquared() < 1e-6f)
                {
                    continue;
                }

                away = Vector2.Normalize(away);
                int segment = end == 0 ? 0 : last - 1;
                best = new OpenEnd(
                    point,
                    away,
                    distance,
                    new RoadHit(road.Index, segment, point, end == 0 ? -away : away, road.HalfWidths[end == 0 ? 0 : last], distance));
            }
        }

        return best;
    }
}
