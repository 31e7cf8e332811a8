using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// The floor a placed model stands on.
/// </summary>
public static class GroundLevel
{
    /// <summary>
    /// The least area a level, downward-facing-normal face must have to count as a floor slab.
    /// </summary>
    public const float MinSlabArea = 4.0f;

    /// <summary>
    /// How far above the lowest corner the floor may lie and still be taken as the ground;
    /// past it the lowest corner is used instead.
    /// </summary>
    public const float MaxAboveLowest = 0.5f;

    /// <summary>The lowest corner of any face of the model.</summary>
    public static float LowestVertex(AssembledModel m) => Measure(m).Lowest;

    /// <summary>The height the model stands on: its floor slab, or its lowest corner.</summary>
    public static float Of(AssembledModel m)
    {
        var (low, ground) = Measure(m);
        // A slab more than half a metre above the lowest corner, such as a roof or upper floor, is
        // not taken as the ground.
        return ground - low > MaxAboveLowest ? low : ground;
    }

    /// <summary>
    /// The model's lowest face corner, zero when it has no usable face, and the lowest top
    /// of its floor slabs, infinite when it has none.
    /// </summary>
    /// <remarks>
    /// A face with fewer than three corners, or with an index past its part's vertices, is
    /// skipped.
    /// </remarks>
    public static (float Lowest, float Ground) Measure(AssembledModel m)
    {
        var lowest = float.PositiveInfinity;
        var ground = float.PositiveInfinity;
        foreach (var part in m.Parts)
        foreach (var face in part.Mesh.Faces)
        {
            if (face.Vertices.Length < 3)
                continue;
            // A face pointing past its part's vertices would index out of range, so it is skipped
            // whole.
            if (face.Vertices.Any(v => v.Index >= part.Mesh.Vertices.Length))
                continue;
            var c = face.Vertices.Select(v => part.ToModel.Apply(part.Mesh.Vertices[v.Index])).ToArray();
            lowest = Math.Min(lowest, c.Min(v => v.Y));
            var n = part.ToModel.Rotate(new Vector3(face.Plane.X, face.Plane.Y, face.Plane.Z));
            // A face counts as a floor slab only when its normal points at least 0.9 of its length
            // downward; a normal too short to trust is skipped.
            if (n.LengthSquared() < 0.5f || -n.Y / n.Length() < 0.9f)
                continue;
            var area = Vector3.Zero;
            // A fan of triangles from the first corner sums to twice the face's area vector.
            for (var i = 1; i + 1 < c.Length; i++)
                area += Vector3.Cross(c[i] - c[0], c[i + 1] - c[0]);
            if (area.Length() * 0.5f < MinSlabArea)
                continue;
            // The slab's highest corner is taken, so a slab that slopes slightly still gives its
            // top.
            ground = Math.Min(ground, c.Max(v => v.Y));
        }
        // A model with no usable face reports a lowest corner of zero, but its ground stays
        // infinite.
        return (float.IsInfinity(lowest) ? 0 : lowest, ground);
    }
}
