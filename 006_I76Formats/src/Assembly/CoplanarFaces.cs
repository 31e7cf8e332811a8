using System.Numerics;
using I76.Formats.Geo;

namespace I76.Formats.Assembly;

/// <summary>
/// Faces of one part that lie in the plane of a face of an earlier part and overlap it — the
/// overlays (decals, markings) drawn on top of another part's surface.
/// </summary>
public static class CoplanarFaces
{
    public const float PlaneTolerance = 0.01f;
    public const float MinCover = 0.005f;

    /// <summary>A face in model space: its plane (unit normal and offset), bounds and corners.</summary>
    public readonly record struct Planar(int Part, GeoFace Face, Vector3 N, float D, Vector3 Min, Vector3 Max, Vector3[] Points);

    /// <summary>The (part, face) pairs that sit on a coplanar, overlapping face of a lower-indexed part.</summary>
    public static HashSet<(int, GeoFace)> Overlays(AssembledModel model, Func<ModelPart, bool>? include = null, Vector3 origin = default)
    {
        var faces = Faces(model, include, origin);
        var result = new HashSet<(int, GeoFace)>();
        foreach (var a in faces)
        {
            foreach (var b in faces)
            {
                // The negated comparisons keep pairs whose dot product is at least 0.999 and whose
                // offsets differ by at most PlaneTolerance; opposite-facing faces fail the dot
                // test.
                if (b.Part < a.Part && !(Vector3.Dot(a.N, b.N) < 0.999f) && !(MathF.Abs(a.D - b.D) > PlaneTolerance)
                    && BoxesOverlap(a, b) && Cover(a, b))
                {
                    result.Add((a.Part, a.Face));
                    // One covered face is enough to mark a face as an overlay.
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>Every non-degenerate face of the included parts, placed in model space relative to <paramref name="origin"/>.</summary>
    public static List<Planar> Faces(AssembledModel model, Func<ModelPart, bool>? include = null, Vector3 origin = default)
    {
        var list = new List<Planar>();
        for (int p = 0; p < model.Parts.Count; p++)
        {
            var part = model.Parts[p];
            if (include != null && !include(part)) continue;
            foreach (var face in part.Mesh.Faces)
            {
                // Fewer than three corners gives no plane.
                if (face.Vertices.Length < 3) continue;
                // The uint cast also rejects negative indices in the same comparison.
                if (face.Vertices.Any(v => (uint)v.Index >= part.Mesh.Vertices.Length)) continue;
                var pts = face.Vertices.Select(v => part.ToModel.Apply(part.Mesh.Vertices[v.Index]) - origin).ToArray();
                // The normal comes from the first three corners only, so the face is taken as
                // planar.
                var n = Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]);
                // Collinear first corners give a near-zero cross product and no usable normal, so
                // the face is skipped.
                if (n.LengthSquared() < 1e-10f) continue;
                n = Vector3.Normalize(n);
                // D is the signed distance of the plane from the origin along the normal, which
                // lets Overlays compare planes by offset.
                list.Add(new Planar(p, face, n, Vector3.Dot(n, pts[0]), pts.Aggregate(Vector3.Min), pts.Aggregate(Vector3.Max), pts));
            }
        }
        return list;
    }

    /// <summary>Bounds overlap on at least two axes (the third is the shared plane's thin one).</summary>
    private static bool BoxesOverlap(Planar a, Planar b)
    {
        var o = Vector3.Min(a.Max, b.Max) - Vector3.Max(a.Min, b.Min);
        // A face lying in a plane on an axis has near-zero extent there, so two axes of overlap
        // are all a coplanar pair can show.
        return (o.X > PlaneTolerance ? 1 : 0) + (o.Y > PlaneTolerance ? 1 : 0) + (o.Z > PlaneTolerance ? 1 : 0) >= 2;
    }

    /// <summary>Whether the two faces, projected into <paramref name="a"/>'s plane, share at least
    /// <see cref="MinCover"/> of the smaller one's area.</summary>
    public static bool Cover(Planar a, Planar b)
    {
        var pa = Project(a.Points, a.N);
        // Both faces go into a's basis; since their normals agree within 0.999 the projection of b
        // is nearly undistorted.
        var pb = Project(b.Points, a.N);
        float areaA = MathF.Abs(Area(pa));
        float areaB = MathF.Abs(Area(pb));
        // Faces that are edge-on in a's basis project to near-zero area and are not counted.
        if (areaA < 1e-08f || areaB < 1e-08f) return false;
        // With MinCover 0.005, a 100-unit face overlapping a 2000-unit face needs at least 0.5
        // units shared.
        return MathF.Abs(Area(Clip(pa, pb))) >= MinCover * MathF.Min(areaA, areaB);
    }

    private static List<Vector2> Project(Vector3[] pts, Vector3 n)
    {
        // The helper axis is swapped when n lies near X, so the cross product never collapses; u
        // and v are unit and perpendicular to n.
        var u = Vector3.Normalize(MathF.Abs(n.X) < 0.9f ? Vector3.Cross(n, Vector3.UnitX) : Vector3.Cross(n, Vector3.UnitY));
        var v = Vector3.Cross(n, u);
        return pts.Select(p => new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v))).ToList();
    }

    /// <summary>Signed polygon area (shoelace).</summary>
    public static float Area(IReadOnlyList<Vector2> p)
    {
        float sum = 0f;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            // Each edge adds its cross product; the sum is positive for counter-clockwise order.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2f;
    }

    /// <summary>Sutherland–Hodgman: <paramref name="subject"/> clipped to the convex <paramref name="clip"/>, of either winding.</summary>
    public static List<Vector2> Clip(List<Vector2> subject, List<Vector2> clip)
    {
        // Multiplying by the winding sign makes inside always non-negative, so clip may be wound
        // either way; it must be convex.
        float sign = Area(clip) >= 0f ? 1 : -1;
        var output = subject;
        for (int c = 0; c < clip.Count && output.Count > 0; c++)
        {
            var c0 = clip[c];
            var c1 = clip[(c + 1) % clip.Count];
            float Side(Vector2 p) => sign * ((c1.X - c0.X) * (p.Y - c0.Y) - (c1.Y - c0.Y) * (p.X - c0.X));
            var input = output;
            output = new List<Vector2>(input.Count + 2);
            for (int i = 0; i < input.Count; i++)
            {
                var p = input[i];
                var q = input[(i + 1) % input.Count];
                float sp = Side(p), sq = Side(q);
                // Points exactly on an edge count as inside and are kept.
                if (sp >= 0f) output.Add(p);
                // Adds the crossing point only where the edge changes sides, so sp - sq is never
                // zero here.
                if (sp >= 0f != sq >= 0f) output.Add(p + (q - p) * (sp / (sp - sq)));
            }
        }
        return output;
    }
}
