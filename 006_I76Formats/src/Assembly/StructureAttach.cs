using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// Connection points of one structure mesh: where a second module docks.
/// Computed from that mesh's own collision polygons. The footprint's long axis is the
/// ground-plane PCA one, or the direction of its height lean when that is steep. Each
/// door is the end strip of the footprint along that axis.
/// </summary>
public static class StructureAttach {
    /// <summary>One connection point. Width spans the footprint's cross-section at that end.
    /// Low marks the lower of the two ends. Slope is the height change per unit length from
    /// this end towards the other one.</summary>
    public readonly record struct Attach(Vector3 Position, Vector2 Direction, float Width, bool Low) {
        public float Slope { get; init; }
        public string? Source { get; init; }
        /// <summary>
        /// A low door is always road level, whatever the slope.
        /// </summary>
        public bool RoadLevel => Low || MathF.Abs(Slope) < FlatSlope;
    }

    /// <summary>Height change per unit length along the footprint above which the height
    /// lean decides the axis and a high door no longer counts as road level.</summary>
    public const float FlatSlope = 0.08f;

    /// <summary>Lengths below this are not a structure.</summary>
    public const float MinLength = 8f;

    /// <summary>No door is connectable below this width.</summary>
    public const float MinWidth = 9f;

    public static IReadOnlyList<Attach> Ends(IEnumerable<Vector3[]> polygons)
    {
        var verts = polygons.SelectMany(p => p).ToArray();
        if (verts.Length < 3) return Array.Empty<Attach>();

        // Principal axis in the ground plane.
        double mx = verts.Average(v => (double)v.X), mz = verts.Average(v => (double)v.Z);
        double sxx = 0, szz = 0, sxz = 0;
        foreach (var v in verts) { double x = v.X - mx, z = v.Z - mz; sxx += x * x; szz += z * z; sxz += x * z; }
        // Half the angle of the covariance terms gives the major axis of the footprint spread. For
        // example, sxz = 0 with sxx > szz yields theta = 0, which is the X axis.
        double theta = 0.5 * Math.Atan2(2 * sxz, sxx - szz);
        // Height lean over the ground plane (least squares): when it is steep enough,
        // the axis follows it instead.
        double my = verts.Average(v => (double)v.Y);
        double num = 0, den = 0;
        foreach (var v in verts)
        {
            double x = v.X - mx, z = v.Z - mz, y = v.Y - my;
            num += x * y; den += z * y;
        }
        double dnm = sxx * szz - sxz * sxz;
        if (Math.Abs(dnm) > 1e-9) // near-collinear points: keep the 2D fit
        {
            // This solves the 2x2 normal equations for the fit y ≈ lx·x + lz·z. The vector (lx,
            // lz) points uphill, and its length is the slope.
            double lx = (num * szz - den * sxz) / dnm, lz = (den * sxx - num * sxz) / dnm;
            if (Math.Sqrt(lx * lx + lz * lz) >= FlatSlope)
                theta = Math.Atan2(lz, lx);
        }

        var axis = new Vector2((float)Math.Cos(theta), (float)Math.Sin(theta));
        // Nearly cardinal axes snap to the exact cardinal direction.
        if (MathF.Abs(axis.X) > 0.9995f) axis = new Vector2(MathF.Sign(axis.X), 0);
        else if (MathF.Abs(axis.Y) > 0.9995f) axis = new Vector2(0, MathF.Sign(axis.Y));
        var side = new Vector2(-axis.Y, axis.X);
        float t0 = verts.Min(v => Dot(v, axis)), t1 = verts.Max(v => Dot(v, axis));
        if (t1 - t0 < MinLength) return Array.Empty<Attach>();

        Attach Door(float t, bool high)
        {
            // For example, a length of 8 gives a strip depth of 0.8, while any length of 10 or
            // more gives 1.
            float tol = MathF.Min(1f, (t1 - t0) * 0.1f); // end strip depth, at most 1 unit
            // The strip always holds the extreme vertex, so Min and Max below never see an empty
            // sequence.
            var strip = verts.Where(v => high ? Dot(v, axis) >= t - tol : Dot(v, axis) <= t + tol).ToArray();
            float lo = strip.Min(v => Dot(v, side)), hi = strip.Max(v => Dot(v, side));
            float mid = (lo + hi) / 2;
            // The door sits at the highest point of its strip, not the average height.
            float y = strip.Max(v => v.Y);
            var p = axis * t + side * mid;
            return new Attach(new Vector3(p.X, y, p.Y), high ? axis : -axis, hi - lo, Low: false);
        }

        var start = Door(t0, high: false);
        var end = Door(t1, high: true);
        if (MathF.Min(start.Width, end.Width) < MinWidth) return Array.Empty<Attach>();

        // Slope is positive when the t1 end is higher. End takes the negated value because its
        // slope is measured from the t1 end back towards t0.
        float slope = (end.Position.Y - start.Position.Y) / (t1 - t0);
        // On equal heights, start counts as the low end, so exactly one door is Low.
        bool startLow = start.Position.Y <= end.Position.Y;
        return [start with { Low = startLow, Slope = slope }, end with { Low = !startLow, Slope = -slope }];
    }

    /// <summary>
    /// Projects onto the ground plane, where the axis's Y component pairs with world Z.
    /// </summary>
    private static float Dot(Vector3 v, Vector2 axis) => v.X * axis.X + v.Z * axis.Y;

}
