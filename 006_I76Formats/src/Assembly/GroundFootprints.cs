using System.Numerics;
using I76.Formats.Mission;

namespace I76.Formats.Assembly;

/// <summary>
/// One part's standing on the ground, as a box seen from above: its centre, the direction
/// of its first axis and its half extents along both axes.
/// </summary>
public readonly record struct GroundBox(Vector2 Centre, Vector2 AxisU, float HalfU, float HalfV)
{
    /// <summary>
    /// Whether the box, grown by a margin, overlaps an axis-aligned rectangle.
    /// </summary>
    public bool Overlaps(Vector2 min, Vector2 max, float margin)
    {
        // An axis near zero length cannot be normalised, so the box falls back to lying along X.
        var u = AxisU.LengthSquared() < 1e-8f ? Vector2.UnitX : Vector2.Normalize(AxisU);
        var w = new Vector2(-u.Y, u.X);
        var hu = HalfU + margin;
        var hw = HalfV + margin;
        // These are the half widths of the rotated box's own axis-aligned bounds, a cheap first
        // rejection before the exact tests.
        var extentX = MathF.Abs(u.X) * hu + MathF.Abs(w.X) * hw;
        var extentY = MathF.Abs(u.Y) * hu + MathF.Abs(w.Y) * hw;
        if (Centre.X + extentX < min.X || Centre.X - extentX > max.X || Centre.Y + extentY < min.Y || Centre.Y - extentY > max.Y)
            return false;
        var toRect = (min + max) * 0.5f - Centre;
        var half = (max - min) * 0.5f;
        // The separating-axis test on the box's axes; the rectangle's own axes are already covered
        // by the bounds test above.
        if (MathF.Abs(Vector2.Dot(toRect, u)) > hu + MathF.Abs(u.X) * half.X + MathF.Abs(u.Y) * half.Y)
            return false;
        if (MathF.Abs(Vector2.Dot(toRect, w)) > hw + MathF.Abs(w.X) * half.X + MathF.Abs(w.Y) * half.Y)
            return false;
        return true;
    }
}

/// <summary>
/// Where the placed models of a location stand over the ground, part by part.
/// </summary>
public static class GroundFootprints
{
    /// <summary>
    /// How far a part's lowest corner may clear the ground under it and still count.
    /// </summary>
    public const float Reach = 2.5f;

    /// <summary>
    /// One placed model's part boxes: each part's mesh corners carried through the part's
    /// frame and the placement's rotation and position, seen from above.
    /// </summary>
    /// <remarks>
    /// A part whose lowest corner stands more than Reach above the ground under it is
    /// skipped.
    /// </remarks>
    public static IEnumerable<GroundBox> Parts(MissionWorld world, Placement p, Vector3 pos, AssembledModel model)
    {
        // Both axes are projected onto the ground plane; their length there measures how much a
        // tilted placement still spreads along each.
        var place = Affine.FromEngine(p.Object.Rotation, pos);
        var ux = place.Rotate(Vector3.UnitX);
        var uz = place.Rotate(Vector3.UnitZ);
        var lux = new Vector2(ux.X, ux.Z).Length();
        var luz = new Vector2(uz.X, uz.Z).Length();
        foreach (var part in model.Parts)
        {
            // A part with no vertices has no extent, and its min and max would stay at the float
            // limits.
            if (part.Mesh.Vertices.Length == 0)
                continue;
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            foreach (var v in part.Mesh.Vertices)
            {
                var q = part.ToModel.Apply(v);
                lo = Vector3.Min(lo, q);
                hi = Vector3.Max(hi, q);
            }
            // The centre is the middle of the part-frame bounds carried through the placement, so
            // the box follows the placement's rotation.
            var c = place.Apply((lo + hi) * 0.5f);
            var low = float.MaxValue;
            // The three bits of i pick min or max on each axis, giving all eight corners of the
            // bounds.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? lo.X : hi.X,
                    (i & 2) == 0 ? lo.Y : hi.Y,
                    (i & 4) == 0 ? lo.Z : hi.Z);
                low = MathF.Min(low, place.Apply(corner).Y);
            }
            // A part standing well clear of the ground, such as a raised span, leaves no footprint
            // beneath it.
            if (low > world.BilinearHeight(c.X, c.Z) + Reach)
                continue;
            // The half extents are floored at 0.3 of the mesh size so that a placement tilted
            // nearly upright still keeps some footprint.
            yield return new GroundBox(new Vector2(c.X, c.Z), new Vector2(ux.X, ux.Z),
                (hi.X - lo.X) * 0.5f * MathF.Max(lux, 0.3f),
                (hi.Z - lo.Z) * 0.5f * MathF.Max(luz, 0.3f));
        }
    }

    /// <summary>The footprint of everything a location carries as a model.</summary>
    public static List<GroundBox> Of(MissionWorld world, ModelAssembler assembler)
    {
        var result = new List<GroundBox>();
        // Definition names are matched without regard to case, and a failed assembly is cached as
        // null so it is not retried.
        var cache = new Dictionary<string, AssembledModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in world.Placements.Concat(world.LinePlacements))
        {
            // Object type 1, placements without a definition and refused placements leave no
            // footprint.
            if (p.Object.ObjectType == 1 || p.Definition is null || p.Refused)
                continue;
            var pos = world.GroundedPosition(p);
            if (!cache.TryGetValue(p.Definition, out var model))
                cache[p.Definition] = model = assembler.Assemble(p.Definition);
            // A model that cannot be assembled still stands somewhere: a bare box keeps it
            // a hazard rather than a hole.
            if (model is null)
            {
                // The bare box is eight metres on a side, centred on the placement.
                result.Add(new GroundBox(new Vector2(pos.X, pos.Z), Vector2.UnitX, 4f, 4f));
                continue;
            }
            result.AddRange(Parts(world, p, pos, model));
            // A small box at the placement's own position as well.
            result.Add(new GroundBox(new Vector2(pos.X, pos.Z), Vector2.UnitX, 0.5f, 0.5f));
        }
        return result;
    }
}
