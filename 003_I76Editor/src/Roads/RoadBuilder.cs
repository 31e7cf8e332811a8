using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>
/// Turns a list of centre-line co-ordinates (what you trace out on the
/// heightmap) into a road: a band the vehicles actually drive on.
///
/// A road is a strip given two edge points for every centre point, `Left`
/// and `Right`, laid either side of the centre along the perpendicular to
/// the road's heading there. The drivable surface is everything between them.
///
/// The width is the distance between Left and Right, and that distance is the
/// only way a road gets its width.
/// </summary>
public static class RoadBuilder
{
    public const float Width = 10f;
    public const float HalfWidth = Width / 2f;

    /// <summary>Every width this builder will serve, narrowest first.</summary>
    public static readonly float[] Widths = [Width, 2 * Width];
    /// <summary>
    /// The flag given to every point except the first two. Build sets 0 on those two instead.
    /// </summary>
    public const int FlagBody = 36;
    /// <summary>The width of a wide road.</summary>
    public const float WideWidth = 20f;

    /// <summary>The name shown for a width.</summary>
    public static string WidthName(float width) => IsWideWidth(width) ? "Wide" : "Standard";

    /// <summary>The one place in the build that asks, so a third width is a
    /// change here and nowhere else.</summary>
    public static bool IsWideWidth(float width) => width > (Width + WideWidth) / 2;

    /// <summary>
    /// How wide a road is, read back from the span of its two edges. The
    /// median, because a corner's outer edge is further out than its inner.
    /// </summary>
    public static float WidthOf(RoadEdit r)
    {
        if (r.Points.Count == 0) return Width;                // no points to measure
        // Sorting lets the middle entry be the median. For widths 10, 10, 14 it is 10, so one
        // flared corner does not widen the reading.
        float[] w = [.. r.Points.Select(p => Vector2.Distance(p.Left, p.Right)).Order()];
        float median = w[w.Length / 2];
        // A median of 0.5 or less means the edges have collapsed, so the standard width is
        // reported instead of a zero-width road.
        return median > 0.5f ? median : Width;                // edges that have collapsed onto each other
    }

    /// <summary>True when the road is the 10-unit lane the stock ones are.</summary>
    public static bool IsStandard(RoadEdit r) => !IsWideWidth(WidthOf(r));

    /// <summary>
    /// Kinds wrap modulo 3, so any uint maps to a name. Kind 4, for example, reads as Dirt.
    /// </summary>
    public static string KindName(uint kind) => (kind % 3) switch
    {
        0 => "Asphalt",
        1 => "Dirt",
        _ => "Planks",
    };

    /// <summary>A road through <paramref name="centres"/>, in order.</summary>
    /// <param name="kind">Which of the roadbed textures it is laid with. Any
    /// kind drives the same. Only the look changes.</param>
    /// <param name="startDir">The tangent at the first point, for when it
    /// continues from somewhere else — the road it is being merged on to.
    /// Without this the first point is headed towards the second.</param>
    public static RoadEdit Build(IReadOnlyList<Vector2> centres, uint kind,
                                 Vector2? startDir = null, Vector2? endDir = null,
                                 bool closed = false, float width = Width)
    {
        var pts = new List<RoadEditPoint>(centres.Count);
        // An open road needs at least two centres, because the first point looks at centres[1]
        // when no startDir is given.
        int n = centres.Count;

        for (int i = 0; i < n; i++)
        {
            Vector2 t;
            // With three or fewer points, a closed request falls through to the open-road
            // tangents.
            if (closed && n > 2 && (i == 0 || i == n - 1))
            {
                // The loop comes back to where it started, and the two ends
                // are the same point, so they take the heading across the
                // points either side of it.
                t = Dir(centres[1] - centres[n - 2]);
            }
            else if (i == 0)
            {
                t = Dir(startDir is { } s ? s : centres[1] - centres[0]);
            }
            else if (i == n - 1)
            {
                t = Dir(endDir is { } e ? e : centres[i] - centres[i - 1]);
            }
            else
            {
                t = Dir(centres[i + 1] - centres[i - 1]);
            }

            // Only the first two points get flag 0. The rest get FlagBody, and Rewidth keeps
            // whatever flag each point already has.
            pts.Add(Point(centres[i], t, i < 2 ? 0 : FlagBody, width));
        }

        // A closed loop ends exactly on the point it starts with.
        if (closed && pts.Count > 3)
        {
            // Cloning the first point makes the two ends identical, edges included. IsClosed then
            // sees a distance of 0, well under its 1-unit tolerance.
            pts[^1] = pts[0].Clone();
        }

        return new RoadEdit(kind, pts);
    }

    /// <summary>
    /// One point of the road: the pair of edges either side of the centre
    /// line, half of <paramref name="width"/> out on each side along the
    /// perpendicular to the tangent.
    /// </summary>
    public static RoadEditPoint Point(Vector2 c, Vector2 t, int flag = FlagBody,
                                      float width = Width)
    {
        // This is the left-hand perpendicular of t. For t = (0,1) it gives (-1,0), so with width
        // 10 Left = c + (-5,0) and Right = c + (5,0).
        Vector2 across = new(-t.Y, t.X);
        float half = width / 2f;
        var p = new RoadEditPoint(c + across * half, c - across * half) { Flag = flag };
        // CentreZ is the mean of the edges' Y components. Flip sets it the same way.
        p.CentreZ = (p.Left.Y + p.Right.Y) / 2;
        return p;
    }

    /// <summary>A tangent that is safe to divide by.</summary>
    private static Vector2 Dir(Vector2 d) => d.LengthSquared() < 1e-12f
        ? new Vector2(0, 1)
        : Vector2.Normalize(d);

    /// <summary>The centres of a road, in order — for viewing and round tripping.</summary>
    public static List<Vector2> Centres(RoadEdit r) => r.Points.Select(p => p.Centre).ToList();

    /// <summary>
    /// The direction a road heads in at point <paramref name="i"/>, which is
    /// the perpendicular between its edges rather than anything about them
    /// as points on the map. Given these, <see cref="Build"/> lays the edges
    /// back where they were.
    /// </summary>
    public static Vector2 Heading(RoadEdit r, int i)
    {
        // Left minus Right equals across times width, so turning it clockwise gives back the t
        // that Point was given.
        Vector2 across = r.Points[i].Left - r.Points[i].Right;
        // Collapsed edges give no direction, and normalising a zero vector would yield NaN.
        if (across.LengthSquared() < 1e-9f)
        {
            // Both edges landed on the same spot, so the heading comes
            // from the neighbouring centres instead.
            return Dir(r.Points[Math.Min(i + 1, r.Points.Count - 1)].Centre -
                       r.Points[Math.Max(i - 1, 0)].Centre);
        }
        // (across.Y, -across.X) undoes Point's (-t.Y, t.X) rotation.
        return Vector2.Normalize(new Vector2(across.Y, -across.X));
    }

    /// <summary>True if the centre line runs back onto its own start.</summary>
    public static bool IsClosed(RoadEdit r) =>
        r.Points.Count > 3 && Vector2.Distance(r.Points[0].Centre, r.Points[^1].Centre) < 1f;

    /// <summary>The same road run the other way round.</summary>
    public static RoadEdit Reversed(RoadEdit r)
    {
        var c = Centres(r);
        c.Reverse();
        // Width and closure are read before rebuilding because Build knows neither. Flags and Tail
        // are not carried over, since Build sets the flags afresh.
        return Build(c, r.Kind, closed: IsClosed(r), width: WidthOf(r));
    }

    /// <summary>
    /// The same road lengthened by walking a centre line out from one of its
    /// ends (<paramref name="atStart"/>) and on to the ones in
    /// <paramref name="extra"/> — so the points passed run in the direction the
    /// road continues, in every case.
    ///
    /// The points the road already has are kept as exact copies. The new part
    /// starts on the road's own heading at that end, and `endDir`, if given,
    /// is the heading it finishes on.
    /// </summary>
    public static RoadEdit Extend(RoadEdit road, bool atStart,
                                  IReadOnlyList<Vector2> extra, Vector2? endDir = null)
    {
        // Existing points are copied as they are and never rebuilt, so the old part of the road
        // cannot shift.
        var pts = road.Points.Select(p => p.Clone()).ToList();

        if (!atStart)
        {
            var centres = new List<Vector2> { pts[^1].Centre };
            centres.AddRange(extra);

            var built = BuildTail(centres, Heading(road, road.Points.Count - 1), endDir,
                                  WidthOf(road));
            // Element 0 is a rebuilt copy of the road's own end point, so it is skipped to keep
            // the original.
            pts.AddRange(built.Skip(1));

            // If the extension closes the loop, its end takes the start's point exactly.
            if (pts.Count > 3 && Vector2.Distance(pts[^1].Centre, pts[0].Centre) < 1f)
                pts[^1] = pts[0].Clone();
        }
        else
        {
            var centres = new List<Vector2> { pts[0].Centre };
            centres.AddRange(extra);

            // Negating the heading makes the new piece leave the start going away from the road,
            // not doubling back over it.
            var back = -Heading(road, 0);   // the road is that way, so this heads away from it
            var built = BuildTail(centres, back, endDir, WidthOf(road));

            // built[0] is the road's own first point and is dropped; the rest
            // are laid the other way round and mirrored so they run into the road.
            var head = built.Skip(1).Reverse().Select(p => Flip(p)).ToList();
            pts.InsertRange(0, head);

            // Here the new start is snapped to the old end, the mirror of the branch above.
            if (pts.Count > 3 && Vector2.Distance(pts[0].Centre, pts[^1].Centre) < 1f)
                pts[0] = pts[^1].Clone();
        }

        // Tail is copied so the new road does not share the old road's array.
        return new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
    }

    /// <summary>
    /// The points of a centre line laid out as an open road starting on
    /// <paramref name="startDir"/>, to be added on with <see cref="Extend"/>.
    /// </summary>
    private static List<RoadEditPoint> BuildTail(IReadOnlyList<Vector2> centres, Vector2 startDir,
                                                 Vector2? endDir, float width)
    {
        return Build(centres, kind: 0, startDir: startDir, endDir: endDir, width: width).Points;
    }

    /// <summary>
    /// The same road laid out at a new width. The line it travels along — and
    /// so the corners it turns through — is the one it already has, and the
    /// edges are opened and narrowed around it.
    ///
    /// The heading at each point is the one it already has (<see cref="Heading"/>).
    /// </summary>
    public static RoadEdit Rewidth(RoadEdit road, float width)
    {
        var pts = road.Points
            .Select((p, i) => Point(c: p.Centre, t: Heading(road, i), flag: p.Flag, width))
            .ToList();

        // Both ends are rebuilt from their own headings, so the last point is snapped back onto
        // the first to keep the loop exact.
        if (IsClosed(road) && pts.Count > 3)
            pts[^1] = pts[0].Clone();

        return new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
    }

    /// <summary>Mirrors a point across the road — what running over it the
    /// other way does. The edges trade sides.</summary>
    private static RoadEditPoint Flip(RoadEditPoint p)
    {
        // Swapping the edges reverses the direction Heading reports at this point.
        var f = new RoadEditPoint(p.Right, p.Left) { Flag = p.Flag };
        f.CentreZ = (f.Left.Y + f.Right.Y) / 2;
        return f;
    }
}
