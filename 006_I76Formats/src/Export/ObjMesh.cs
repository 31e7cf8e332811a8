/*
 * Collects positions, texcoords, normals and named groups of triangles, then serialises them as
 * OBJ text. Positions are appended on every call, while AddUv and AddNormal return the existing
 * index for an exactly equal value. Faces hold zero-based Corner indices, and Write turns them
 * into OBJ's one-based form. Faces are grouped by name, with one usemtl per material.
 */
using System.Globalization;
using System.Numerics;

namespace I76.Formats.Export;

/// <summary>A triangle mesh ready to serialise.</summary>
public sealed class ObjMesh {
    public List<Vector3> Positions { get; } = [];
    public List<Vector2> Uvs { get; } = [];
    public List<Vector3> Normals { get; } = [];
    public List<Group> Groups { get; } = [];

    /// <summary>
    /// Both lookups map an exact value to its list index, so they must stay in step with Uvs and
    /// Normals.
    /// </summary>
    private readonly Dictionary<Vector2, int> _uvIndex = [];
    private readonly Dictionary<Vector3, int> _normalIndex = [];

    public sealed class Group(string name) {
        public string Name { get; } = name;
        public List<Face> Faces { get; } = [];
    }

    /// <summary>Zero-based indices into the positions, texcoords and normals; a negative
    /// <see cref="Vt"/> writes the corner without a texcoord.</summary>
    public readonly record struct Corner(int V, int Vt, int Vn);
    public sealed record Face(string Material, Corner A, Corner B, Corner C);

    public int TriangleCount => Groups.Sum(g => g.Faces.Count);
    /// <summary>
    /// Distinct is ordinal, so names differing only in case count separately.
    /// </summary>
    public IEnumerable<string> Materials => Groups.SelectMany(g => g.Faces).Select(f => f.Material).Distinct(StringComparer.Ordinal);

    public Group AddGroup(string name) { var g = new Group(name); Groups.Add(g); return g; }

    /// <summary>
    /// No deduplication here; callers that want shared positions keep their own index map.
    /// </summary>
    public int AddPosition(Vector3 p) { Positions.Add(p); return Positions.Count - 1; }

    /// <summary>
    /// Adding (0.5, 0.5) twice returns the same index both times, leaving one entry in Uvs.
    /// </summary>
    public int AddUv(Vector2 uv) {
        if (_uvIndex.TryGetValue(uv, out int i)) return i;
        Uvs.Add(uv);
        return _uvIndex[uv] = Uvs.Count - 1;
    }

    public int AddNormal(Vector3 n) {
        if (_normalIndex.TryGetValue(n, out int i)) return i;
        Normals.Add(n);
        return _normalIndex[n] = Normals.Count - 1;
    }

    /// <summary>The box around the positions the faces use; zero when there are none.</summary>
    public (Vector3 Min, Vector3 Max) Bounds() {
        // The box starts inverted. With no faces nothing updates it, min.X stays above max.X, and
        // the zero box is returned.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var f in Groups.SelectMany(g => g.Faces))
            foreach (var v in new[] { f.A, f.B, f.C }) {
                min = Vector3.Min(min, Positions[v.V]);
                max = Vector3.Max(max, Positions[v.V]);
            }
        return min.X > max.X ? (Vector3.Zero, Vector3.Zero) : (min, max);
    }

    public void Write(TextWriter w, string? mtllib, IEnumerable<string>? header = null) {
        // Indices become one-based: Corner(0, -1, 2) prints "1//3" and Corner(0, 4, 2) prints
        // "1/5/3".
        static string C(Corner c) => c.Vt < 0 ? $"{c.V + 1}//{c.Vn + 1}" : $"{c.V + 1}/{c.Vt + 1}/{c.Vn + 1}";
        w.NewLine = "\n";    // TextWriter.WriteLine uses Environment.NewLine
        foreach (string h in header ?? []) w.WriteLine("# " + h);
        if (mtllib != null) w.WriteLine("mtllib " + mtllib);
        var ci = CultureInfo.InvariantCulture;
        // Every position, texcoord and normal is written even if no face uses it.
        foreach (var p in Positions) w.WriteLine($"v {p.X.ToString("0.#####", ci)} {p.Y.ToString("0.#####", ci)} {p.Z.ToString("0.#####", ci)}");
        foreach (var t in Uvs) w.WriteLine($"vt {t.X.ToString("0.######", ci)} {t.Y.ToString("0.######", ci)}");
        foreach (var n in Normals) w.WriteLine($"vn {n.X.ToString("0.#####", ci)} {n.Y.ToString("0.#####", ci)} {n.Z.ToString("0.#####", ci)}");
        foreach (var g in Groups) {
            // Groups with no faces write no "g" line.
            if (g.Faces.Count == 0) continue;
            w.WriteLine("g " + g.Name);
            // GroupBy keeps materials in first-appearance order, so faces within a group come out
            // ordered by material, not in insertion order.
            foreach (var m in g.Faces.GroupBy(f => f.Material, StringComparer.Ordinal)) {
                w.WriteLine("usemtl " + m.Key);
                foreach (var f in m) w.WriteLine($"f {C(f.A)} {C(f.B)} {C(f.C)}");
            }
        }
    }
}
