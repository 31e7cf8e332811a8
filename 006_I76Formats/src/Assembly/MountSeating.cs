using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// Rest mounted wheels on the model's own ground, from its own geometry.
///
/// A mounted wheel's bottom should rest on the ground beneath it, so the gap is
/// measured from the wheel's lowest point down to the nearest surface everything
/// else offers.
///
/// What counts as "the nearest" is whatever other part sits directly under the
/// wheel's floor, the vertices near its lowest point. The distinction is
/// geometric, never a model name.
/// </summary>
public static class MountSeating
{
    /// <summary>
    /// Only bars seat: a bar is a part whose node name carries "SIRN" in its
    /// fifth to eighth characters.
    /// </summary>
    public static bool IsBar(ModelPart p) => p.NodeName.Length >= 8
        && p.NodeName.Substring(4, 4).Equals("SIRN", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The largest gap between a mounted wheel's floor and the ground beneath it
    /// that is still closed. Anything larger is not taken as the wheel's ground.
    /// </summary>
    public const float MaxGap = 0.08f;

    /// <summary>
    /// The smallest gap a wheel may declare against. A gap this small is the
    /// model's own vertex rounding, not a real clearance.
    /// </summary>
    public const float MinGap = 0.003f;

    /// <summary>
    /// How far above a wheel's lowest point its own vertices may sit and still
    /// count as its floor.
    /// </summary>
    public const float Underside = 0.01f;

    /// <summary>
    /// Settle every bar against the geometry of the whole assembly.
    /// </summary>
    public static void Seat(AssembledModel model)
    {
        // With no bars there is nothing to settle, so the face gathering is skipped.
        if (!model.Parts.Any(IsBar)) return;
        foreach (var (index, drop) in Sinks(model, IsBar))
        {
            var p = model.Parts[index];
            model.Parts[index] = p with
            {
                ToModel = p.ToModel with { T = p.ToModel.T - new Vector3(0f, drop, 0f) },
            };
        }
    }

    /// <summary>
    /// The drop each mounted part must take, measured from the assembly's own geometry.
    /// It does not change the model: the caller decides whether to apply it, which is
    /// what makes a change in this measurement testable against the models it settles.
    /// </summary>
    public static Dictionary<int, float> Sinks(AssembledModel model, System.Func<ModelPart, bool> mounted)
    {
        // Every other part's faces, in the model's own frame. The ground a wheel
        // stands on is wherever its vertices are, exactly as they are placed.
        var faces = new List<(int part, Vector3 a, Vector3 b, Vector3 c)>();
        var world = new List<Vector3[]>();
        for (int i = 0; i < model.Parts.Count; i++)
        {
            var p = model.Parts[i];
            var vs = p.Mesh.Vertices.Select(v => p.ToModel.Apply(v)).ToArray();
            world.Add(vs);
            foreach (var f in p.Mesh.Faces)
            {
                if (f.Vertices.Length < 3) continue;
                // A face with an index outside this part's vertices is dropped whole rather than
                // fanned, so a bad index never reads past the array.
                if (f.Vertices.Any(v => (uint)v.Index >= (uint)vs.Length)) continue;
                // Fans the polygon from its first vertex: a quad of vertices 0,1,2,3 gives
                // triangles (0,1,2) and (0,2,3).
                for (int t = 1; t + 1 < f.Vertices.Length; t++)
                    faces.Add((i, vs[f.Vertices[0].Index], vs[f.Vertices[t].Index], vs[f.Vertices[t + 1].Index]));
            }
        }

        var drops = new Dictionary<int, float>();
        for (int i = 0; i < model.Parts.Count; i++)
        {
            // Mounted parts with no vertices have no floor to measure and get no entry.
            if (!mounted(model.Parts[i]) || world[i].Length == 0) continue;

            float low = world[i].Min(v => v.Y);
            float drop = float.MaxValue;
            // The wheel's footprint — every vertex of its floor, not merely a sample
            // that might miss where the ground actually is.
            foreach (var v in world[i].Where(v => v.Y <= low + Underside))
            {
                // The nearest surface anything else offers, anywhere under this vertex.
                float? find = null;
                foreach (var (p, a, b, c) in faces)
                {
                    if (p == i) continue;
                    var y = At(a, b, c, v.X, v.Z);
                    // The 0.001 tolerance keeps ground that sits level with the vertex, or a hair
                    // above it from rounding.
                    if (y is null || y.Value > v.Y + 0.001f) continue;   // above it
                    // Of the surfaces below the vertex, the highest is the one it would land on
                    // first.
                    if (find is null || y.Value > find.Value) find = y.Value;
                }
                if (find is not { } floor) continue;

                // Only a credible rest: a small gap between the wheel and the ground
                // beneath it. Anything outside it is left as the model has it.
                float d = v.Y - floor;
                // A gap under MinGap or over MaxGap leaves this vertex out, so a wheel whose every
                // floor vertex falls outside the range is not moved.
                if (d < MinGap || d > MaxGap) continue;

                // The smallest credible gap over the floor wins, so the vertex that is nearest
                // its ground touches down first; with a 0.02 gap and a 0.05 gap the drop is 0.02.
                drop = System.Math.Min(drop, d);
            }
            if (drop < float.MaxValue) drops[i] = drop;
        }
        return drops;
    }

    /// <summary>Height of the plane through a triangle at (x, z), or null if it does not reach it.</summary>
    private static float? At(Vector3 a, Vector3 b, Vector3 c, float x, float z)
    {
        float den = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        // A triangle seen edge-on from above spans no area in X and Z and has no single height
        // there.
        if (MathF.Abs(den) < 1e-9f) return null;
        float wa = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / den;
        float wb = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / den;
        float wc = 1f - wa - wb;
        // Barycentric weights below zero put (x, z) outside the triangle; the small tolerance
        // still catches points on a shared edge.
        if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f) return null;
        return wa * a.Y + wb * b.Y + wc * c.Y;
    }
}
