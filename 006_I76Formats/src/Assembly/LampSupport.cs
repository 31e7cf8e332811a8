using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats.Geo;

namespace I76.Formats.Assembly;

/// <summary>
/// Rules for a car's lamps: which ends light, when the stop lamps show, and which lamp faces float free of
/// damaged bodywork.
/// </summary>
public static class LampSupport
{
    /// <summary>
    /// How long the stop lamps stay lit after the pedal comes off.
    /// </summary>
    public const ulong BrakeHoldMs = 150;

    /// <summary>How far a piece has to sit behind the rest of the car before it counts as broken off.</summary>
    public const float Slack = 0.05f;

    /// <summary>
    /// The push back from the shell.
    /// </summary>
    private const float Lead = 0.03f;

    /// <summary>
    /// The two ends of a car's lighting.
    ///
    /// The rear lights for a stop while the car has stop lamps; the front lights with the lights on when the
    /// front is usable and the rear is not lit.
    /// </summary>
    public static (bool Rear, bool Front) RearFaces(bool braking, bool lights, bool frontOk, bool hasBrake)
    {
        bool rear = braking && hasBrake;
        // Only one end lights at a time, so a lit rear keeps the front dark.
        return (rear, lights && frontOk && !rear);
    }

    /// <summary>
    /// Whether the stop lamps show: while the throttle is below -0.2, or, when holding, for
    /// <see cref="BrakeHoldMs"/> after the last brake.
    /// </summary>
    /// <returns>True while the stop should be shown.</returns>
    public static bool BrakeLit(float throttle, ulong? msSinceBrake, bool hold) =>
        throttle < -0.2f || (hold && msSinceBrake is { } ms && ms < BrakeHoldMs);

    /// <summary>
    /// The lamp faces that stand farther off the model's bodywork than off the intact model's bodywork by more
    /// than <see cref="Slack"/>: lamps the bodywork behind them has given way under.
    /// </summary>
    public static HashSet<(ModelPart Part, GeoFace Face)> Floating(
        AssembledModel m, AssembledModel intact, Func<ModelPart, bool> lamps, Func<ModelPart, bool> body)
    {
        HashSet<(ModelPart, GeoFace)> floating = [];
        var bodywork = Triangles(m, body);

        var reference = Triangles(intact, body);
        // Without reference triangles the centre would come from unset float.MaxValue and
        // float.MinValue bounds.
        if (reference.Count == 0) return floating;

        // The intact bodywork's centre tells outward from inward for both.
        var centre = Centre(reference);

        const float slack = Slack;
        foreach (var part in m.Parts.Where(lamps))
        {
            foreach (var f in part.Mesh.Faces)
            {
                float gapIntact = Gap(part, f, reference, centre);
                // With no bodywork behind the face on the intact model, there is nothing to
                // compare against, and infinity minus infinity would give NaN.
                if (float.IsPositiveInfinity(gapIntact)) continue;
                // An infinite damaged gap always counts. Otherwise, with an intact gap of 0.01 and
                // a damaged one of 0.08, the 0.07 difference exceeds Slack.
                if (Gap(part, f, bodywork, centre) - gapIntact > slack) floating.Add((part, f));
            }
        }
        return floating;
    }

    /// <summary>
    /// One triangle's corners per fan step, transformed to model space on the way.
    /// </summary>
    public static List<(Vector3 A, Vector3 B, Vector3 C)> Triangles(AssembledModel m, Func<ModelPart, bool> include)
    {
        var tris = new List<(Vector3, Vector3, Vector3)>();
        foreach (var part in m.Parts.Where(include))
            foreach (var f in part.Mesh.Faces)
            {
                var c = Corners(part, f);
                // This is a fan from the first corner: a face of n corners gives n - 2 triangles,
                // and one with under three gives none.
                for (int i = 1; i + 1 < c.Length; i++) tris.Add((c[0], c[i], c[i + 1]));
            }
        return tris;
    }

    public static Vector3 Middle(ModelPart part, GeoFace f)
    {
        var c = Corners(part, f);
        // A face whose corners were all dropped sits at the origin.
        return c.Length == 0 ? Vector3.Zero : c.Aggregate(Vector3.Zero, (a, b) => a + b) / c.Length;
    }

    private static Vector3[] Corners(ModelPart part, GeoFace f)
    {
        var corners = new List<Vector3>();
        // Out-of-range indices are dropped, and the uint cast also drops negative ones, so a face
        // can end up with fewer corners than it lists.
        foreach (var c in f.Vertices.Where(x => (uint)x.Index < (uint)part.Mesh.Vertices.Length).Select(x => part.ToModel.Apply(part.Mesh.Vertices[x.Index])))
            corners.Add(c);
        return corners.ToArray();
    }

    /// <summary>Middle of the triangles' bounding box.</summary>
    public static Vector3 Centre(List<(Vector3, Vector3, Vector3)> tris)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var (a, b, c) in tris)
        {
            lo = Vector3.Min(lo, Vector3.Min(a, Vector3.Min(b, c)));
            hi = Vector3.Max(hi, Vector3.Max(a, Vector3.Max(b, c)));
        }
        return (lo + hi) * 0.5f;
    }

    /// <summary>
    /// How far this face stands off the given bodywork: the largest distance cast inward, against the face's
    /// outward normal, from points a third of the way from each corner to the middle and from the middle itself.
    /// Zero for a face with fewer than three corners or no area; infinity once a ray strikes nothing.
    /// </summary>
    public static float Gap(ModelPart part, GeoFace f, List<(Vector3 A, Vector3 B, Vector3 C)> body, Vector3 centre)
    {
        var corners = Corners(part, f);
        if (corners.Length < 3) return 0;
        var mid = Middle(part, f);
        var n = Vector3.Zero;
        for (int i = 1; i + 1 < corners.Length; i++)
            n += Vector3.Cross(corners[i] - corners[0], corners[i + 1] - corners[0]);
        // Collinear or repeated corners give no usable normal.
        if (n.LengthSquared() < 1e-12f) return 0;
        n = Vector3.Normalize(n);
        // The normal is turned to point away from the intact bodywork's centre, so the ray cast
        // along its negative runs inward; both meshes share that centre, so both gaps measure in
        // the same direction.
        if (Vector3.Dot(n, mid - centre) < 0) n = -n;

        float best = 0;
        var heads = corners.Select(c => Vector3.Lerp(c, mid, 1f / 3f)).Append(mid);
        foreach (var p in heads)
        {
            // The ray starts Lead outside the point so that bodywork lying exactly on or just
            // above the face is still struck, and Lead is taken off afterwards. For a face 0.02
            // above the shell, the hit is at 0.05 and the gap is 0.02.
            float gap = Nearest(p + n * Lead, -n, body);
            best = MathF.Max(best, gap - Lead);
            // Once one ray misses, no other point can raise the result further.
            if (float.IsPositiveInfinity(best)) break;
        }
        return best;
    }

    /// <summary>Nearest hit along a ray, one-sided; infinity if nothing is struck.</summary>
    private static float Nearest(Vector3 o, Vector3 d, List<(Vector3 A, Vector3 B, Vector3 C)> tris)
    {
        float best = float.PositiveInfinity;
        foreach (var (a, b, c) in tris)
        {
            var e1 = b - a;
            var e2 = c - a;
            var h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            // Rays nearly parallel to a triangle's plane are skipped to avoid dividing by near
            // zero.
            if (MathF.Abs(det) < 1e-9f) continue;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, h) * inv;
            if (u < 0 || u > 1) continue;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1) continue;
            float t = Vector3.Dot(e2, q) * inv;
            // Hits behind the ray's origin are ignored.
            if (t >= 0 && t < best) best = t;
        }
        return best;
    }
}
