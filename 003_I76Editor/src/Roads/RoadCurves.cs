/*
 * Builds and measures 2D road centrelines by sampling quadratic and cubic Béziers, drawing a
 * centripetal Catmull-Rom spline through points, rounding polyline corners, resampling at equal
 * spacing, and reading off the tightest radius and sharpest turn. Fillet draws each corner with
 * Quadratic, and Resample takes its total from Length. No state is shared, and every method builds
 * a new list.
 */
using System.Numerics;

namespace I76.Editor.Roads;

/// Smooth curves through road centreline points, and measurements of them.
public static class RoadCurves
{
    public const float Spacing = 5f;
    public const int MinPoints = 3;

    public static List<Vector2> Quadratic(Vector2 a, Vector2 control, Vector2 b, int steps = 128)
    {
        // Returns steps + 1 points, with t running from 0 to 1 so both end points are included
        // exactly.
        var pts = new List<Vector2>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var m = 1 - t;
            pts.Add(m * m * a + 2 * m * t * control + t * t * b);
        }
        return pts;
    }

    public static List<Vector2> Cubic(Vector2 a, Vector2 c1, Vector2 c2, Vector2 b, int steps = 160)
    {
        var pts = new List<Vector2>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var m = 1 - t;
            pts.Add(m * m * m * a + 3 * m * m * t * c1 + 3 * m * t * t * c2 + t * t * t * b);
        }
        return pts;
    }

    public static List<Vector2> Spline(IReadOnlyList<Vector2> pts, bool closed = false, int perSpan = 24)
    {
        var result = new List<Vector2>();
        int n = pts.Count;
        // Fewer than three points have no neighbours to shape a curve, so they come back
        // unchanged.
        if (n < 2) return new List<Vector2>(pts);
        if (n == 2) return [pts[0], pts[1]];
        // A closed curve adds one span from the last point back to the first; P wraps indices for
        // it.
        int spans = closed ? n : n - 1;
        for (int j = 0; j < spans; j++)
        {
            var p0 = P(j - 1);
            var p1 = P(j);
            var p2 = P(j + 1);
            var p3 = P(j + 2);
            // Reflecting p2 about p1 invents a phantom neighbour, so the open end's tangent
            // follows its own span.
            if (!closed && j == 0) p0 = p1 * 2 - p2;                 // ends get mirror tangents
            if (!closed && j == spans - 1) p3 = p2 * 2 - p1;

            float t0 = 0;
            float t1 = t0 + Knot(p0, p1);
            float t2 = t1 + Knot(p1, p2);
            float t3 = t2 + Knot(p2, p3);
            for (int k = 0; k < perSpan; k++)
            {
                // Each span samples from t1 up to but not including t2, leaving the shared point
                // to the next span. Four open points at perSpan 24 give 3 × 24 + 1 = 73 points.
                float t = t1 + (t2 - t1) * k / perSpan;
                var a1 = Lerp(p0, p1, t0, t1, t);
                var a2 = Lerp(p1, p2, t1, t2, t);
                var a3 = Lerp(p2, p3, t2, t3, t);
                var b1 = Lerp(a1, a2, t0, t2, t);
                var b2 = Lerp(a2, a3, t1, t3, t);
                result.Add(Lerp(b1, b2, t1, t2, t));
            }
        }
        result.Add(closed ? pts[0] : pts[^1]);
        return result;

        Vector2 P(int i) => closed ? pts[((i % n) + n) % n] : pts[Math.Clamp(i, 0, n - 1)];
    }

    /// <summary>
    /// The square root of distance gives centripetal spacing. The 0.001 floor keeps coincident
    /// points from making a zero interval.
    /// </summary>
    static float Knot(Vector2 a, Vector2 b) => MathF.Max(MathF.Sqrt(Vector2.Distance(a, b)), 0.001f);

    /// <summary>
    /// Maps t from the interval [ta, tb] onto a to b, and returns a when the interval has
    /// collapsed.
    /// </summary>
    static Vector2 Lerp(Vector2 a, Vector2 b, float ta, float tb, float t) =>
        tb - ta < 1e-6f ? a : a + (b - a) * ((t - ta) / (tb - ta));

    /// Rounds every corner with a quadratic curve so the road turns smoothly instead
    /// of breaking sharply at each point.
    public static List<Vector2> Fillet(IReadOnlyList<Vector2> poly, float radius = 32f, float minTurnDegrees = 0f)
    {
        var r = new List<Vector2>();
        int n = poly.Count;
        if (n < 3) return new List<Vector2>(poly);
        r.Add(poly[0]);
        for (int i = 1; i < n - 1; i++)
        {
            var inDir = poly[i] - poly[i - 1];
            var outDir = poly[i + 1] - poly[i];
            float inLength = inDir.Length();
            float outLength = outDir.Length();
            if (inLength < 1e-3f || outLength < 1e-3f) { r.Add(poly[i]); continue; }
            inDir /= inLength;
            outDir /= outLength;
            // The clamp keeps rounding error from pushing the dot product outside the domain of
            // Acos.
            float angle = MathF.Acos(Math.Clamp(Vector2.Dot(inDir, outDir), -1, 1));
            if (angle < 0.02f || angle * 180 / MathF.PI < minTurnDegrees) { r.Add(poly[i]); continue; }
            // radius × tan(angle/2) is the tangent length of a circle of that radius. A 90° turn
            // at radius 32 cuts 32 back along each side. Inner segments give at most half their
            // length, so neighbouring fillets cannot overlap; end segments have no neighbour and
            // allow 95%.
            var cut = MathF.Min(radius * MathF.Tan(angle / 2), MathF.Min(inLength * (i == 1 ? 0.95f : 0.5f), outLength * (i == n - 2 ? 0.95f : 0.5f)));
            var a = poly[i] - inDir * cut;
            var bb = poly[i] + outDir * cut;
            // The corner point itself is the control, so the curve is tangent to both segments.
            foreach (var q in Quadratic(a, poly[i], bb, 24)) r.Add(q);
        }
        r.Add(poly[^1]);
        return r;
    }

    public static float Length(IReadOnlyList<Vector2> poly)
    {
        float s = 0;
        for (int i = 1; i < poly.Count; i++) s += Vector2.Distance(poly[i - 1], poly[i]);
        return s;
    }

    /// Equal steps along the polyline.
    public static List<Vector2> Resample(IReadOnlyList<Vector2> poly, float spacing = Spacing)
    {
        float total = Length(poly);
        if (poly.Count < 2 || total < 1e-3f) return new List<Vector2>();
        // A 23-unit line at spacing 5 gives round(4.6) = 5 steps of 4.6 units, with at least 2
        // steps.
        int steps = Math.Max(2, (int)MathF.Round(total / spacing));
        var result = new List<Vector2>(steps + 1) { poly[0] };
        float target = total / steps;
        float want = target;
        int seg = 1;
        float acc = 0;
        for (int k = 1; k < steps; k++)
        {
            // acc is the length up to the start of segment seg, and the loop advances until want
            // falls inside it.
            while (seg < poly.Count - 1 && acc + Vector2.Distance(poly[seg - 1], poly[seg]) < want)
            {
                acc += Vector2.Distance(poly[seg - 1], poly[seg]);
                seg++;
            }
            float segLen = Vector2.Distance(poly[seg - 1], poly[seg]);
            float lift = segLen < 1e-6f ? 0 : (want - acc) / segLen;
            result.Add(Vector2.Lerp(poly[seg - 1], poly[seg], Math.Clamp(lift, 0, 1)));
            want += target;
        }
        // The final point is appended directly, so rounding never leaves the road short.
        result.Add(poly[^1]);
        return result;
    }

    /// Tightest radius the curve allows.
    public static float MinRadius(IReadOnlyList<Vector2> pts)
    {
        float min = float.PositiveInfinity;
        for (int i = 1; i < pts.Count - 1; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            var c = pts[i + 1];
            float la = Vector2.Distance(a, b);
            float lb = Vector2.Distance(b, c);
            float lc = Vector2.Distance(c, a);
            // Twice the triangle area, from the cross product. The circumradius is abc / (4 ×
            // area); collinear triples are skipped, so a straight line gives infinity.
            float twice = MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y));
            if (twice < 1e-6f || la < 1e-3f || lb < 1e-3f) continue;
            min = MathF.Min(min, la * lb * lc / (2 * twice));
        }
        return min;
    }

    public static float MaxTurnDegrees(IReadOnlyList<Vector2> pts)
    {
        float max = 0;
        for (int i = 1; i < pts.Count - 1; i++)
        {
            var ab = pts[i] - pts[i - 1];
            var bc = pts[i + 1] - pts[i];
            if (ab.LengthSquared() < 1e-6f || bc.LengthSquared() < 1e-6f) continue;
            // Atan2 of cross and dot gives the signed turn, and Abs makes left and right turns
            // count alike, from 0° to 180°.
            float angle = MathF.Abs(MathF.Atan2(ab.X * bc.Y - ab.Y * bc.X, Vector2.Dot(ab, bc)));
            max = MathF.Max(max, angle * 180 / MathF.PI);
        }
        return max;
    }
}
