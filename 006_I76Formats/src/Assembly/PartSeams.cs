using System.Numerics;
using I76.Formats.Geo;

namespace I76.Formats.Assembly;

public static class PartSeams
{
    /// An open edge by its two endpoints in shared model space.
    public readonly record struct Edge(Vector3 A, Vector3 B);

    /// The open boundary of each placed part, in shared model space: the
    /// edges that exactly one of the part's faces uses. Edges two faces share
    /// are interior; the edges left on the outline are where the part must
    /// meet its neighbour.
    public sealed record PartEdges(ModelPart Part,
                                   Vector3[] Placed,
                                   List<Edge> Open);

    /// A part boundary point sitting within reach of another part: the
    /// concrete form of "the parts should meet but do not".
    public readonly record struct Near(string Part, Vector3 At,
                                       float ToVertex, float ToEdge,
                                       string VertexOf, string EdgeOf);

    /// Reads the open boundary of one part: instance transform applied, faces
    /// that index vertices the part does not hold dropped, and each face's
    /// outline edges counted, so only the part's real outline is reported.
    public static PartEdges Open(ModelPart part)
    {
        // Vertices are placed once here; every edge and distance below is measured in shared model
        // space.
        GeoMesh mesh = part.Mesh;
        Vector3[] placed = [.. mesh.Vertices.Select(part.ToModel.Apply)];

        // Position keys, so a seam split by duplicated vertices still joins.
        Dictionary<Vector3, int> key = [];
        int id(int i)
        {
            Vector3 p = placed[i];
            // A position seen for the first time gets the next dense id, so equal positions always
            // share one key.
            return key.TryGetValue(p, out int k) ? k : key[p] = key.Count;
        }

        var counts = new Dictionary<(int, int), (int Count, Edge Edge)>();

        foreach (GeoFace face in mesh.Faces)
        {
            // Faces with fewer than three corners have no outline; they are skipped rather than
            // counted as boundary.
            if (face.Vertices.Length < 3) continue;
            // One out-of-range index drops the whole face; the uint cast also sends negative
            // indices out of range.
            if (face.Vertices.Any(v => (uint)v.Index >= placed.Length)) continue;

            for (int i = 0; i < face.Vertices.Length; i++)
            {
                int a = face.Vertices[i].Index;
                int b = face.Vertices[(i + 1) % face.Vertices.Length].Index;
                int ka = id(a);
                int kb = id(b);
                // A side whose two corners sit at one position is zero length and would join
                // nothing.
                if (ka == kb) continue;

                // Sorting the pair makes a side counted once in each direction land on one key, so
                // shared sides reach two.
                var key0 = ka < kb ? (ka, kb) : (kb, ka);
                // Only the first sighting's endpoints are kept; later uses bump the count alone.
                counts[key0] = counts.TryGetValue(key0, out var prev)
                    ? (prev.Count + 1, prev.Edge)
                    : (1, new Edge(placed[a], placed[b]));
            }
        }

        return new PartEdges(
            part,
            placed,
            [.. counts.Values.Where(c => c.Count == 1).Select(c => c.Edge)]);
    }

    /// The distance from a point to a segment — how far a part vertex is
    /// from another part's outline.
    public static float SegmentDistance(Vector3 p, Edge e)
    {
        Vector3 d = e.B - e.A;
        float len2 = d.LengthSquared();
        // A zero-length edge falls back to its endpoint A, avoiding division by zero; t is clamped
        // to the segment.
        float t = len2 < 1e-12f ? 0f : Math.Clamp(Vector3.Dot(p - e.A, d) / len2, 0f, 1f);

        return Vector3.Distance(p, e.A + d * t);
    }

    /// Every boundary point of every part that another part comes within
    /// `reach` of, by its nearest vertex or its nearest open edge. Parts for
    /// which `skip` holds are left out.
    public static List<Near> Measure(IReadOnlyList<ModelPart> parts,
                                     float reach = 0.1f,
                                     Func<ModelPart, bool>? skip = null)
    {
        List<PartEdges> all = [.. parts.Where(p => skip?.Invoke(p) != true).Select(Open)];
        var near = new List<Near>();

        for (int i = 0; i < all.Count; i++)
        {
            // Distinct removes endpoints shared by consecutive open edges, so each boundary point
            // is tested once.
            Vector3[] boundary = [.. all[i].Open.SelectMany(e => new[] { e.A, e.B }).Distinct()];

            foreach (Vector3 at in boundary)
            {
                // MaxValue with empty names stands for nothing found, as when only one part
                // remains after skip.
                float vd = float.MaxValue, ed = float.MaxValue;
                string vo = "", eo = "";

                for (int j = 0; j < all.Count; j++)
                {
                    if (j == i) continue;

                    // Every placed vertex of the other part counts here, interior ones too, not
                    // just its outline.
                    foreach (Vector3 q in all[j].Placed)
                    {
                        float d = Vector3.Distance(at, q);
                        if (d < vd) { vd = d; vo = all[j].Part.NodeName; }
                    }
                    foreach (Edge e in all[j].Open)
                    {
                        float d = SegmentDistance(at, e);
                        if (d < ed) { ed = d; eo = all[j].Part.NodeName; }
                    }
                }

                // Either distance within reach reports the point; both are kept so the caller can
                // tell vertex from edge contact.
                if (Math.Min(vd, ed) <= reach)
                    near.Add(new Near(all[i].Part.NodeName, at, vd, ed, vo, eo));
            }
        }

        return near;
    }
}
