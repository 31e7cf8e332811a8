using System.Numerics;
using I76.Formats.Geo;

namespace I76.Formats.Assembly;

/// <summary>
/// The self-lit faces of a whole model as sources of light.
///
/// Each downward-facing self-lit face becomes points on a grid of fixed
/// spacing, each worth its share of the face's area. Points close together
/// are merged into one lamp.
/// </summary>
public static class SelfLitLamps
{
    /// <summary>Grid pitch between lamp points on a face.</summary>
    public const float Spacing = 10f;

    /// <summary>
    /// A face whose facing has a Y component above minus this gets no lamps:
    /// only faces turned well downwards count.
    /// </summary>
    public const float Down = 0.7f;

    /// <summary>Points this close together count as the one window.</summary>
    public const float Merge = 3f;

    public static List<Lamp> Of(AssembledModel model, Func<ModelPart, bool>? include = null,
        Func<ModelPart, GeoFace, bool>? lit = null)
    {
        List<Lamp> found = new List<Lamp>();
        foreach (ModelPart part in model.Parts)
        {
            if (include != null && !include(part)) continue;
            GeoMesh g = part.Mesh;
            foreach (GeoFace face in g.Faces)
            {
                if (face.Vertices.Length < 3) continue;
                if (!FaceLight.SelfLit(face)) continue;
                // The uint cast also rejects negative indices, and it must come before any vertex
                // is read.
                if (face.Vertices.Any(v => (uint)v.Index >= g.Vertices.Length)) continue;

                // The plane normal is negated here, so a face turned downward ends with a negative
                // Y.
                Vector3 normal = -part.ToModel.Rotate(new Vector3(face.Plane.X, face.Plane.Y, face.Plane.Z));
                if (normal.LengthSquared() < 1e-6f) continue;
                normal = Vector3.Normalize(normal);
                // Only faces whose normal Y is at most -0.7 count, which is roughly within 45° of
                // straight down.
                if (normal.Y > -Down) continue;
                if (lit != null && !lit(part, face)) continue;
                // Vertices go into model space, so lamps from different parts can be merged
                // together.
                Vector3[] pts = face.Vertices.Select(v => part.ToModel.Apply(g.Vertices[v.Index])).ToArray();


                foreach ((Vector3 at, float area) in Cells(pts, normal))
                {
                    found.Add(new Lamp(at, normal, area, part, face));
                }
            }
        }

        return MergeNear(found);
    }

    /// <summary>
    /// Window cells for a planar polygon: one per grid cell of <see cref="Spacing"/>
    /// that falls inside, each worth its share of the area. A sliver still earns its one.
    /// </summary>
    internal static List<(Vector3 At, float Area)> Cells(Vector3[] pts, Vector3 normal)
    {
        float area = 0;
        // Fan triangulation from pts[0]. This sum equals the face area only when the polygon is
        // planar and convex.
        for (int i = 1; i + 1 < pts.Length; i++)
        {
            area += 0.5f * Vector3.Cross(pts[i] - pts[0], pts[i + 1] - pts[0]).Length();
        }

        Vector3 centre = pts.Aggregate(Vector3.Zero, (a, b) => a + b) / pts.Length;
        // The longest edge is used as the in-plane x axis. It is projected onto the plane below,
        // so u, v and normal are orthonormal.
        Vector3 u = pts.Select((p, i) => pts[(i + 1) % pts.Length] - pts[i]).MaxBy(e => e.LengthSquared());
        if (u.LengthSquared() < 1e-8f) return [(centre, area)];   // degenerate face
        u = Vector3.Normalize(u - normal * Vector3.Dot(u, normal));
        Vector3 v = Vector3.Cross(normal, u);
        Vector2[] q = pts.Select(p => new Vector2(Vector3.Dot(p - centre, u), Vector3.Dot(p - centre, v))).ToArray();

        float minx = q.Min(p => p.X), maxx = q.Max(p => p.X);
        float miny = q.Min(p => p.Y), maxy = q.Max(p => p.Y);
        // At least one cell per axis. Example: a 25 × 8 face gives 3 × 1 cells, sampled at their
        // centres.
        int nx = Math.Max(1, (int)MathF.Ceiling((maxx - minx) / Spacing));
        int ny = Math.Max(1, (int)MathF.Ceiling((maxy - miny) / Spacing));

        List<Vector3> inside = new List<Vector3>();
        for (int x = 0; x < nx; x++)
        {
            for (int y = 0; y < ny; y++)
            {
                Vector2 p = new Vector2(
                    minx + (maxx - minx) * (x + 0.5f) / nx,
                    miny + (maxy - miny) * (y + 0.5f) / ny);
                // Samples are tested against the real outline, so a concave or slanted face drops
                // the cells that fall outside it.
                if (Inside(q, p)) inside.Add(centre + u * p.X + v * p.Y);
            }
        }

        // A sliver that catches no cell centre still gets one lamp at its centroid, carrying the
        // whole area.
        if (inside.Count == 0) inside.Add(centre);
        // The area is split evenly, so the sum over a face's cells is always its full area.
        return inside.Select(p => (p, area / inside.Count)).ToList();
    }

    private static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool res = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // Even-odd ray cast along +X. The straddle test above guarantees the divisor is never
            // zero.
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                res = !res;
            }
        }

        return res;
    }

    private static List<Lamp> MergeNear(List<Lamp> lamps)
    {
        List<List<Lamp>> groups = new List<List<Lamp>>();
        foreach (Lamp l in lamps)
        {
            // Each lamp joins the first group that has any member within Merge. Groups are never
            // joined to each other afterwards, so the result depends on input order.
            List<Lamp>? home = groups.FirstOrDefault(g => g.Any(o => Vector3.Distance(o.At, l.At) < Merge));
            if (home == null) groups.Add([l]);
            else home.Add(l);
        }

        return groups.Select(g =>
        {
            float total = g.Sum(l => l.Area);
            // Area-weighted centre. The max guards the division, and total ≤ 0 falls back to the
            // first lamp's position.
            Vector3 at = g.Aggregate(Vector3.Zero, (s, l) => s + l.At * l.Area) / MathF.Max(total, 1e-6f);
            Vector3 n = g.Aggregate(Vector3.Zero, (s, l) => s + l.Facing * l.Area);
            // Opposed facings can cancel out; in that case the lamp points straight down.
            n = n.LengthSquared() > 1e-8f ? Vector3.Normalize(n) : -Vector3.UnitY;
            // The part and face reported are those of the largest contributor.
            Lamp lead = g.MaxBy(l => l.Area)!;
            return new Lamp(total > 0 ? at : g[0].At, n, total, lead.Part, lead.Face);
        }).ToList();
    }


    public sealed record Lamp(Vector3 At, Vector3 Facing, float Area, ModelPart Part, GeoFace Face);
}
