using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Intersections;

/// <summary>One road polyline. It holds the cumulative arc length, finds the nearest projection of a
/// point with its unit tangent, and gives the point at an arc length.</summary>
public sealed class Poly
{
    public readonly Vector2[] P;
    public readonly float[] S;   // cumulative arc length at P[i]
    /// <summary>
    /// This needs at least one point. An empty Poly makes S[^1] throw.
    /// </summary>
    public float Length => S[^1];

    public Poly(IReadOnlyList<Vector2> pts)
    {
        // The points are copied, so any later change to pts leaves P and S unaffected.
        P = [.. pts];
        S = new float[P.Length];
        for (var i = 1; i < P.Length; i++) S[i] = S[i - 1] + Vector2.Distance(P[i - 1], P[i]);
    }

    public static Poly Of(RoadEdit r) => new([.. r.Points.Select(p => p.Centre)]);

    /// <summary>Arc length of the projection, the point, the unit tangent, and the distance.</summary>
    public (float S, Vector2 P, Vector2 Tangent, float Off) Nearest(Vector2 q)
    {
        float bestS = 0, bestD = float.MaxValue;
        // With fewer than two points, or only zero-length segments, the result is P[0], the +Y
        // direction, and the distance to P[0] squared stays at MaxValue.
        var bestP = P[0]; var bestDir = new Vector2(0, 1);
        for (var i = 0; i + 1 < P.Length; i++)
        {
            var a = P[i]; var ab = P[i + 1] - a; var l2 = ab.LengthSquared();
            // Zero-length segments are skipped because they have no direction to normalize.
            if (l2 < 1e-9f) continue;
            var t = Math.Clamp(Vector2.Dot(q - a, ab) / l2, 0, 1);
            var proj = a + ab * t;
            var d2 = Vector2.DistanceSquared(q, proj);
            if (d2 >= bestD) continue;
            bestD = d2; bestP = proj; bestDir = Vector2.Normalize(ab);
            bestS = S[i] + t * MathF.Sqrt(l2);
        }
        return (bestS, bestP, bestDir, MathF.Sqrt(bestD));
    }

    public Vector2 At(float s)
    {
        s = Math.Clamp(s, 0, Length);
        for (var i = 0; i + 1 < P.Length; i++)
        {
            // The last segment takes any s left over, which guards against rounding at s = Length.
            // A zero-length segment returns its start point.
            if (s <= S[i + 1] || i + 2 == P.Length)
            {
                var seg = S[i + 1] - S[i];
                return seg < 1e-9f ? P[i] : Vector2.Lerp(P[i], P[i + 1], (s - S[i]) / seg);
            }
        }
        return P[^1];
    }
}
