using System.Numerics;

using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>
/// Operations on a road that was opened from an existing mission.  These
/// work on the <em>exploded</em> representation, where every road point
/// carries its own (x,z) and the tangent is derivable from its neighbours
/// (<see cref="RoadBuilder"/>).  None of them depend on the UI.
///
/// Every operation returns a new road rather than mutating.  The geometric
/// edits re-fit the points around the change, so moving a point is not "set
/// that point" but "set that point <em>and</em> restate the neighbours it
/// drags along".
///
/// <para>All of them except <see cref="Split"/> carry <see cref="RoadEdit.Tail"/>
/// over unchanged.</para>
/// </summary>
public static class RoadOps
{
    private const int Flag = 36;

    /// <summary>
    /// Move one point to <paramref name="to"/>, dragging its neighbours along.
    ///
    /// <para>The drag is propagated to the <paramref name="reach"/> points
    /// either side with weight falling off with distance, and the touched
    /// points are then re-fitted so the road joins up again.</para>
    ///
    /// <para><paramref name="heading"/>, for an end node of an <em>open</em> road
    /// only, overwrites that end's heading.  For an interior node and for a
    /// closed road it is ignored.</para>
    /// </summary>
    public static RoadEdit MovePoint(RoadEdit road, int index, Vector2 to, int reach, Vector2? heading = null)
    {
        // The delta is taken from the exploded centres, so every dragged point shifts by the same
        // vector scaled by its weight.
        var curve = RoadBuilder.Centres(road);
        var delta = to - curve[index];
        bool closed = RoadBuilder.IsClosed(road);
        int n = curve.Count;

        var touched = new SortedSet<int>();
        // With reach 0 only the chosen point moves, at full weight.
        for (int k = -reach; k <= reach; k++)
        {
            int i = index + k;
            if (closed)
                i = ((i % (n - 1)) + (n - 1)) % (n - 1);  // wrap in the body
            else if (i < 0 || i >= n)
                continue;

            // Smoothstep falloff out to the reach, so the drag fades into the
            // road instead of stopping dead at the last dragged point.
            float w = reach == 0 ? 1f : 1f - MathF.Abs(k) / (reach + 1f);
            // With reach 2, k = 1 gives w = 2/3 and s ≈ 0.741, and k = 2 gives w = 1/3 and s ≈
            // 0.259.
            float s = w * w * (3f - 2f * w);
            curve[i] += delta * s;
            // On a closed road with a large reach, wrapped indices can repeat, so a point can take
            // the delta more than once. The set still lists it only once.
            touched.Add(i);
        }

        if (closed)
        {
            curve[n - 1] = curve[0];  // the seam moves with its other copy
            if (touched.Contains(0))
                touched.Add(n - 1);
        }

        // Refit also widens the touched set by one on each side, so tangents beyond the reach can
        // change.
        var edited = Refit(road, curve, touched);

        if (heading is { } o && (index == 0 || index == curve.Count - 1))
        {
            // An open endpoint's heading is free, so overwrite it; its flag
            // is preserved.
            var h = Vector2.Normalize(o);
            if (!closed)
            {
                var ends = edited.Points;
                // The endpoint keeps the moved centre and the road width. Only its tangent comes
                // from the caller.
                ends[index] = RoadBuilder.Point(curve[index], h, ends[index].Flag, RoadBuilder.WidthOf(road));
            }
        }
        return edited;
    }

    /// <summary>
    /// Insert a point after <paramref name="after"/>, at <paramref name="centre"/>.
    ///
    /// <para>Only the points around the new one are re-fitted.  The rest of
    /// the road keeps its tangents.</para>
    /// </summary>
    public static RoadEdit InsertPoint(RoadEdit road, int after, Vector2 centre)
    {
        var curve = RoadBuilder.Centres(road);
        // The centres and the points are both inserted at after + 1 so their indices stay aligned
        // for Refit.
        curve.Insert(after + 1, centre);

        var pts = road.Points.Select(p => p.Clone()).ToList();
        // The placeholder heading is overwritten, because Refit always covers after + 1.
        pts.Insert(after + 1, RoadBuilder.Point(centre, new Vector2(0, 1), Flag, RoadBuilder.WidthOf(road)));

        var grown = new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
        // Indices past the end, as when inserting after the last point, are dropped by the range
        // check in Refit.
        return Refit(grown, curve, new[] { after, after + 1, after + 2 });
    }

    /// <summary>
    /// Remove a point, or null if that would leave the road with fewer than
    /// three points.  Only the points around the gap are re-fitted.
    /// </summary>
    public static RoadEdit? DeletePoint(RoadEdit road, int index)
    {
        // The road must keep at least three points. For example, a four-point road can still lose
        // one.
        if (road.Points.Count - 1 < 3)
            return null;

        var curve = RoadBuilder.Centres(road);
        var pts = road.Points.Select(p => p.Clone()).ToList();
        curve.RemoveAt(index);
        pts.RemoveAt(index);

        var shrunk = new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
        // When index is 0, index - 1 is -1, and Refit discards it.
        return Refit(shrunk, curve, new[] { index - 1, index });
    }

    /// <summary>
    /// Split into <c>[0, index]</c> and <c>[index, end]</c> at a point both
    /// halves keep.  Null if either half would have fewer than three points.
    ///
    /// <para>Both halves keep the original segment kind.</para>
    /// </summary>
    public static (RoadEdit A, RoadEdit B)? Split(RoadEdit road, int index)
    {
        // The split point appears in both halves. For example, with 5 points and index 2, A gets
        // points 0..2 and B gets 2..4, three points each.
        if (index + 1 < 3 || road.Points.Count - index < 3)
            return null;

        // Neither half sets Tail, so the tail is not carried into a split.
        var a = new RoadEdit(road.Kind, road.Points.Take(index + 1).Select(p => p.Clone()).ToList());
        var b = new RoadEdit(road.Kind, road.Points.Skip(index).Select(p => p.Clone()).ToList());
        return (a, b);
    }

    /// <summary>Set the segment kind.  The geometry is untouched.</summary>
    public static RoadEdit Retype(RoadEdit road, uint kind) => new(kind, road.Points.Select(p => p.Clone()).ToList())
    {
        Tail = (byte[])road.Tail.Clone(),
    };

    /// <summary>
    /// Set the road <em>width</em> as well as the kind
    /// (<see cref="RoadBuilder.WidthOf"/>).  A null width, or one that hardly
    /// differs from the current width, leaves the geometry alone, which is what
    /// a caller that only means to change the kind passes.
    /// </summary>
    public static RoadEdit Retype(RoadEdit road, uint kind, float? width)
    {
        // Differences under 0.01 are treated as no change, so float noise from a UI field does not
        // rebuild the geometry.
        if (width is not { } w || MathF.Abs(w - RoadBuilder.WidthOf(road)) < 0.01f)
            return Retype(road, kind);

        var rewidened = RoadBuilder.Rewidth(road, w);
        // Rewidth builds the returned road, so the kind is set on it afterwards.
        rewidened.Kind = kind;
        return rewidened;
    }

    /// <summary>
    /// Re-fit the chain, recomputing the tangents <em>only</em> of the nodes
    /// in <paramref name="touched"/> and their immediate neighbours.  Every
    /// other node keeps its tangent.
    /// </summary>
    private static RoadEdit Refit(RoadEdit road, List<Vector2> curve, IEnumerable<int> touched)
    {
        // Points are cloned, so the caller's road is never changed.
        var pts = road.Points.Select(p => p.Clone()).ToList();
        var dirty = new SortedSet<int>();
        foreach (var t in touched)
            for (int i = t - 1; i <= t + 1; i++)
                if (i >= 0 && i < pts.Count)
                    dirty.Add(i);

        // curve must be index-aligned with road.Points. Every caller builds both from the same
        // road with the same insert or remove.
        int n = curve.Count;
        bool closed = RoadBuilder.IsClosed(road);
        float width = RoadBuilder.WidthOf(road);
        foreach (int i in dirty)
        {
            // A node's heading is the direction through it: the span from its
            // previous neighbour to its next one, one-sided at an open end.
            Vector2 t;
            if (closed && (i == 0 || i == n - 1))
            {
                // The seam is interior to a closed road: both copies of it take
                // the heading through their wrapped neighbours.
                t = curve[1] - curve[n - 2];
            }
            else if (i == 0) t = curve[1] - curve[0];
            else if (i == n - 1) t = curve[i] - curve[i - 1];
            else t = curve[i + 1] - curve[i - 1];

            // A cusp or coincident points make this zero, and normalising a
            // zero vector gives NaN, so fall back to a fixed heading.
            t = t.LengthSquared() < 1e-12f ? new Vector2(0, 1) : Vector2.Normalize(t);
            // Only the position and heading are restated. The point's flag and the road width
            // carry over.
            int flag = pts[i].Flag;
            pts[i] = RoadBuilder.Point(curve[i], t, flag, width);
        }

        return new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
    }
}
