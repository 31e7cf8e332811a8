using System;
using System.Numerics;
using I76.Sim.Collision;
using I76.Sim.Math;

namespace I76.Sim.Terrain;

/// <summary>Where PLAYTEST SPAWN puts the player - the answer, and the reason when it cannot be one.</summary>
public readonly record struct SpawnPlan(bool Ok, Vector3 At, string? Why)
{
    public static SpawnPlan Fail(string why) => new(false, default, why);
}

/// <summary>
/// The SPAWN menu's placement rule.
///
/// The mouse picks <b>the ground under the cursor</b>: a ray from the camera, stepped until it
/// first goes under <see cref="IGround.Query"/>, then bisected to where it meets the surface.
/// A building in the way refuses the pick.
///
/// After that the point and its eight neighbours at <see cref="CarReach"/> must all be on the map,
/// passable, and outside the static buildings.
/// </summary>
public static class PlaytestSpawn
{
    /// <summary>The distance of the neighbour probes around the picked point.</summary>
    public const float CarReach = 2.6f;

    public static SpawnPlan FromRay(IGround ground, StaticWorld? statics,
        Func<double, double, bool> onMap, Vector3 origin, Vector3 dir,
        double maxDistance = 12000)
    {
        // A near-zero direction cannot be normalised, so it is refused before Normalize.
        if (dir.LengthSquared() < 1e-6f) return SpawnPlan.Fail("no direction");
        dir = Vector3.Normalize(dir);

        // How far the ray is above the ground at t
        double Above(double t)
        {
            double px = origin.X + (dir.X * t), py = origin.Y + (dir.Y * t), pz = origin.Z + (dir.Z * t);
            return py - ground.Query(px, py, pz).Height;
        }

        // Starting below ground, the first step would already look like a crossing.
        if (Above(0) < 0) return SpawnPlan.Fail("the camera is under the ground");

        // First crossing, with steps growing with distance, then bisected
        double lo = 0, hi = -1;
        while (lo < maxDistance)
        {
            // Steps are at least 1.5 units and grow to 1.2% of the distance, so at 1000 units the
            // step is 12.
            double step = System.Math.Max(1.5, lo * 0.012);
            double t = lo + step;
            if (Above(t) < 0)
            {
                double a = lo, b = t;
                // 18 halvings narrow the bracket by 2^18, to about 0.00006 units on a 15-unit
                // step.
                for (int i = 0; i < 18; i++) { double m = 0.5 * (a + b); if (Above(m) < 0) b = m; else a = m; }
                hi = 0.5 * (a + b);
                break;
            }
            lo = t;
        }
        // hi stays negative when no crossing is found within maxDistance.
        if (hi < 0) return SpawnPlan.Fail("the cursor is on the sky");

        float px0 = (float)(origin.X + (dir.X * hi)), pz0 = (float)(origin.Z + (dir.Z * hi));
        if (!onMap(px0, pz0)) return SpawnPlan.Fail("the cursor is off the map");

        // The ground height at the picked point
        float h = ground.Query(px0, origin.Y + (dir.Y * hi), pz0).Height;
        // Stopping one unit short of the ground keeps the ground-level face of a building from
        // refusing every pick beside it.
        if (statics != null && RayStatics(statics, origin, dir, hi - 1) is not null)
            return SpawnPlan.Fail("the cursor is on a building");

        // The point and its eight neighbours
        for (int k = -1; k < 8; k++)
        {
            double x = px0, z = pz0;
            if (k >= 0) { double a = k * (System.Math.PI / 4); x += System.Math.Cos(a) * CarReach; z += System.Math.Sin(a) * CarReach; }

            if (!onMap(x, z)) return SpawnPlan.Fail("the cursor is at the map's edge");

            // Water or a cliff counts only where nothing stands above the bare ground
            if (!(ground.Query(x, h, z).Height > ground.BareHeight(x, z) + 0.5f) && ground.Impassable(x, z))
                return SpawnPlan.Fail("the ground there is impassable (water or a cliff)");

            // The test point is lifted 0.5 above the ground so a floor face at ground level is not
            // counted.
            if (statics != null && Inside(statics, new Vector3((float)x, h + 0.5f, (float)z)))
                return SpawnPlan.Fail("the cursor is inside a building");
        }

        return new SpawnPlan(true, new Vector3((float)px0, h, (float)pz0), null);
    }

    /// <summary>
    /// The distance along the ray to the nearest solid static polygon, node box or sphere
    /// within <paramref name="max"/>, or null.</summary>
    public static float? RayStatics(StaticWorld statics, Vector3 o, Vector3 d, double max)
    {
        float best = float.MaxValue;
        foreach (var obj in statics.Objects)
        {
            if (!obj.Solid) continue;
            // The broad test pads the larger radius by 2 so the cull never drops an object the
            // exact tests could hit.
            float rr = System.Math.Max(obj.BoundRadius, obj.Radius) + 2;
            var c = obj.Centre - o;
            float t0 = Vector3.Dot(c, d);
            // Skips objects wholly behind the origin or beyond max along the ray.
            if (t0 < -rr || t0 - rr > max) continue;
            if ((c - (d * t0)).LengthSquared() > rr * rr) continue;

            foreach (var pl in obj.Polys)
            {
                float den = Vector3.Dot(pl.N, d);
                // Only faces facing the ray count; parallel and back faces are skipped.
                if (den <= -1e-5f)
                {
                    float r = -(Vector3.Dot(pl.N, o) + pl.D) / den;
                    if (r >= 0 && r <= best && r <= max && InPoly(pl, o + (d * r))) best = r;
                }
            }
            foreach (var nb in obj.Boxes)
            {
                var lo = nb.Rot.ToLocal(o - nb.Origin);
                var ld = nb.Rot.ToLocal(d);
                if (RayBox(lo, ld, nb.Min, nb.Max) is float r && r >= 0 && r < best && r <= max) best = r;
            }
            if (obj.Type == 4 && obj.SphereRadius > 0
                && RaySphere(o, d, obj.Centre, obj.SphereRadius) is float rs && rs >= 0 && rs < best && rs <= max)
                best = rs;
        }
        return best < float.MaxValue ? best : null;
    }

    /// <summary>"Inside" is <b>any</b> test on <b>any</b> solid object -
    /// inside a node box, inside the sphere, or an odd number of polygon crossings above the point.</summary>
    public static bool Inside(StaticWorld statics, Vector3 p)
    {
        foreach (var obj in statics.Objects)
        {
            if (!obj.Solid) continue;
            // Outside both the bounding radius and the collision radius can't contain the point
            float rr = System.Math.Max(obj.BoundRadius, obj.Radius) + 1;
            // The cull is on XZ only, since the polygon test looks upward from the point.
            if (new Vector2(p.X - obj.Centre.X, p.Z - obj.Centre.Z).LengthSquared() > rr * rr) continue;

            foreach (var nb in obj.Boxes)
            {
                // A node's box, in its own space
                var lp = nb.Rot.ToLocal(p - nb.Origin);
                if (lp.X >= nb.Min.X && lp.X <= nb.Max.X && lp.Y >= nb.Min.Y && lp.Y <= nb.Max.Y
                    && lp.Z >= nb.Min.Z && lp.Z <= nb.Max.Z) return true;
            }
            // Sphere
            if (obj.Type == 4 && obj.SphereRadius > 0
                && Vector3.Distance(p, obj.Centre) < obj.SphereRadius) return true;

            // Polygons crossed straight above the point
            int crossings = 0;
            foreach (var pl in obj.Polys)
            {
                // Near-vertical faces have no usable height above a point and are skipped.
                if (System.Math.Abs(pl.N.Y) < 1e-4f) continue;
                float y = -(pl.D + (pl.N.X * p.X) + (pl.N.Z * p.Z)) / pl.N.Y;
                // Only crossings within 200 units above the point count.
                if (y > p.Y && y < p.Y + 200f && InTriangleXz(pl, p.X, p.Z)) crossings++;
            }
            if ((crossings & 1) == 1) return true;
        }
        return false;
    }

    private static bool InPoly(Poly p, Vector3 at)
    {
        // Project onto the two axes the face isn't closest to
        float ax = System.Math.Abs(p.N.X), ay = System.Math.Abs(p.N.Y), az = System.Math.Abs(p.N.Z);
        var (u, v) = Project(at);
        bool inside = false;
        for (int i = 0, j = p.V.Length - 1; i < p.V.Length; j = i++)
        {
            var (ui, vi) = Project(p.V[i]);
            var (uj, vj) = Project(p.V[j]);
            if ((vi > v) != (vj > v) && u < ((uj - ui) * (v - vi) / (vj - vi)) + ui) inside = !inside;
        }
        return inside;

        (float, float) Project(Vector3 q)
        {
            // Drops the axis the normal is closest to, keeping the projection non-degenerate.
            if (ax >= ay && ax >= az) return (q.Y, q.Z);
            if (ay >= az) return (q.X, q.Z);
            return (q.X, q.Y);
        }
    }

    private static bool InTriangleXz(Poly p, float x, float z)
    {
        // Crossing test in the XZ plane
        bool inside = false;
        for (int i = 0, j = p.V.Length - 1; i < p.V.Length; j = i++)
        {
            var a = p.V[i]; var b = p.V[j];
            if ((a.Z > z) != (b.Z > z) && x < ((b.X - a.X) * (z - a.Z) / (b.Z - a.Z)) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>Slab test: the entry distance into an axis-aligned box, or null.</summary>
    private static float? RayBox(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx)
    {
        float tn = 0, tf = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float Ori(in Vector3 q) => i == 0 ? q.X : (i == 1 ? q.Y : q.Z);
            float Dir(in Vector3 q) => i == 0 ? q.X : (i == 1 ? q.Y : q.Z);
            float Min(in Vector3 q) => i == 0 ? q.X : (i == 1 ? q.Y : q.Z);
            float Max(in Vector3 q) => i == 0 ? q.X : (i == 1 ? q.Y : q.Z);
            float oo = Ori(o), dd = Dir(d);
            // A ray parallel to a slab misses unless its origin lies between the slab's faces.
            if (System.Math.Abs(dd) < 1e-8f) { if (oo < Min(mn) || oo > Max(mx)) return null; continue; }
            float t1 = (Min(mn) - oo) / dd, t2 = (Max(mx) - oo) / dd;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tn = System.Math.Max(tn, t1); tf = System.Math.Min(tf, t2);
            if (tn > tf) return null;
        }
        // tn starts at 0, so an origin inside the box gives 0.
        return tn;
    }

    private static float? RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        var m = o - c;
        float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
        // Origin outside and pointing away: no hit.
        if (cc > 0 && b > 0) return null;
        float disc = b * b - cc;
        // An origin inside the sphere gives distance 0.
        return disc < 0 ? null : System.Math.Max(0f, -b - MathF.Sqrt(disc));
    }
}
