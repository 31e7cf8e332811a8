using System.Numerics;

namespace I76.Editor.Objects;

/// <summary>
/// The ground an object stands on, in world space. Defined by its origin and yaw; the local box sits on it.
/// World is X-Z: local X runs along <see cref="AxisX"/>, local Z along <see cref="AxisZ"/>, height is Y.
/// A yaw of 0 leaves local X -> world +X and local Z -> world +Z.
/// </summary>
public readonly record struct Footprint(Vector2 Origin, float Yaw, Vector2 Min, Vector2 Max)
{
    /// <summary>Takes X and Z of the position; Y is height and is not part of the footprint.</summary>
    public static Footprint Of(CatalogueItem item, Vector3 position, float yaw) =>
        new(new Vector2(position.X, position.Z), yaw, new Vector2(item.MinX, item.MinZ), new Vector2(item.MaxX, item.MaxZ));

    /// <summary>Where local +X points in world.</summary>
    public Vector2 AxisX => new(MathF.Cos(Yaw), -MathF.Sin(Yaw));
    /// <summary>Where local +Z points in world.</summary>
    public Vector2 AxisZ => new(MathF.Sin(Yaw), MathF.Cos(Yaw));

    /// <summary>
    /// Min and Max are local offsets from the origin, so the centre of the box need not be the
    /// origin; a box from (-2,0) to (4,6) has its centre at (1,3).
    /// </summary>
    public Vector2 LocalCentre => (Min + Max) / 2f;
    public Vector2 HalfSize => (Max - Min) / 2f;

    /// <summary>
    /// Local Y in the Vector2 is local Z; it scales AxisZ.
    /// </summary>
    public Vector2 ToWorld(Vector2 local) => Origin + local.X * AxisX + local.Y * AxisZ;

    public Vector2 Centre => ToWorld(LocalCentre);
    public float Area => (Max.X - Min.X) * (Max.Y - Min.Y);
    /// <summary>Half-diagonal; used to reject far pairs without running the axes.</summary>
    public float Radius => HalfSize.Length();

    /// <summary>Four corners, counter-clockwise, starting from the minimum corner.</summary>
    public Vector2[] Corners() => new[]
    {
        ToWorld(new Vector2(Min.X, Min.Y)),
        ToWorld(new Vector2(Max.X, Min.Y)),
        ToWorld(new Vector2(Max.X, Max.Y)),
        ToWorld(new Vector2(Min.X, Max.Y)),
    };

    /// <summary>True when the world point is inside (margin grows it).</summary>
    public bool Contains(Vector2 world, float margin = 0)
    {
        // Projecting onto the two unit axes undoes the rotation, because the axes are orthonormal
        // for any yaw.
        var d = world - Origin;
        var lx = Vector2.Dot(d, AxisX);
        var lz = Vector2.Dot(d, AxisZ);
        return lx >= Min.X - margin && lx <= Max.X + margin
            && lz >= Min.Y - margin && lz <= Max.Y + margin;
    }

    /// <summary>
    /// Overlap by separating axes. Both boxes project onto both sets of axes; they overlap when no axis separates them.
    /// Touching exactly counts as overlap; the <paramref name="margin"/> grows (or, negative, shrinks) both boxes.
    /// </summary>
    public bool Overlaps(Footprint other, float margin = 0)
    {
        // Uses the box centres, not the origins, since the box may be offset from its origin.
        var ca = Centre;
        var cb = other.Centre;
        // Early out: two discs holding the boxes don't meet. The margin is added once here but
        // split into halves for the box tests below.
        if (Vector2.DistanceSquared(ca, cb) > (Radius + other.Radius + margin) * (Radius + other.Radius + margin)) return false;

        // Each half-size grows by margin/2, so the gap the boxes may close is margin in total;
        // with -0.5 each box shrinks by 0.25 a side.
        var ha = HalfSize + new Vector2(margin / 2);
        var hb = other.HalfSize + new Vector2(margin / 2);

        // Two rectangles only ever need their four edge normals; if none of them separates the
        // boxes, they overlap.
        Span<Vector2> axes = stackalloc Vector2[] { AxisX, AxisZ, other.AxisX, other.AxisZ };
        var delta = cb - ca;
        foreach (var axis in axes)
        {
            var ra = ha.X * MathF.Abs(Vector2.Dot(AxisX, axis)) + ha.Y * MathF.Abs(Vector2.Dot(AxisZ, axis));
            var rb = hb.X * MathF.Abs(Vector2.Dot(other.AxisX, axis)) + hb.Y * MathF.Abs(Vector2.Dot(other.AxisZ, axis));
            // Uses a strict comparison, so projections that exactly touch still count as
            // overlapping.
            if (MathF.Abs(Vector2.Dot(delta, axis)) > ra + rb) return false;
        }
        return true;
    }

    /// <summary>Distance from a world point to this box's surface; 0 when inside.</summary>
    public float DistanceTo(Vector2 world)
    {
        var d = world - Origin;
        var lx = Vector2.Dot(d, AxisX);
        var lz = Vector2.Dot(d, AxisZ);
        // Each term is positive only on the side the point lies past; the outer max drops the
        // inside case to 0.
        var dx = MathF.Max(MathF.Max(Min.X - lx, lx - Max.X), 0);
        var dz = MathF.Max(MathF.Max(Min.Y - lz, lz - Max.Y), 0);
        return MathF.Sqrt(dx * dx + dz * dz);
    }
}
