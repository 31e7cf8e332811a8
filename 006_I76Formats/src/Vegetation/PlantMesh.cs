using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>A grown plant's mesh: per-vertex position, normal, colour, atlas uv, sway/foliage weights and side data,
/// plus a triangle index list.</summary>
public sealed class PlantMesh
{
    /// <summary>
    /// These are exposed for consumers; this class only stores them.
    /// </summary>
    public float GroundShade { get; set; }
    public float GroundRadius { get; set; }

    public int VertexCount => Positions.Count;
    public int TriangleCount => Indices.Count / 3;

    /// <summary>Append one vertex and return its index.</summary>
    public int Vertex(Vector3 p, Vector3 n, Vector4 c, Vector2 uv, float sway, float foliage = 0f, Vector4 side = default)
    {
        Positions.Add(p);
        Normals.Add(n);
        Colors.Add(c);
        Uvs.Add(uv);
        // Each list gains one entry per vertex, so all attribute lists stay parallel; adding to
        // them directly breaks that.
        Extra.Add(new Vector2(sway, foliage));
        Side.Add(side);
        return Positions.Count - 1;
    }

    /// <summary>Whether any vertex carries non-zero side data.</summary>
    public bool HasSide => Side.Exists(s => s != Vector4.Zero);

    public void Tri(int a, int b, int c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    public void Quad(int a, int b, int c, int d)
    {
        Tri(a, b, c);
        // Both triangles share the diagonal a–c, so the winding order of a to d sets the facing.
        Tri(a, c, d);
    }

    /// <summary>The axis-aligned bounds of the vertices; both zero for an empty mesh.</summary>
    public (Vector3 Min, Vector3 Max) Bounds()
    {
        if (Positions.Count == 0) return (Vector3.Zero, Vector3.Zero);
        var min = Positions[0];
        var max = Positions[0];
        foreach (var p in Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        return (min, max);
    }

    /// <summary>A 64-bit FNV-1a hash over every vertex attribute's bits and the index list.</summary>
    public ulong Digest()
    {
        // The standard 64-bit FNV offset basis and prime; the hash folds in 32 bits per step and
        // depends on vertex and index order.
        ulong h = 14695981039346656037ul;
        void F(float f)
        {
            h ^= BitConverter.SingleToUInt32Bits(f);
            h *= 1099511628211ul;
        }
        for (int i = 0; i < Positions.Count; i++)
        {
            F(Positions[i].X); F(Positions[i].Y); F(Positions[i].Z);
            F(Normals[i].X); F(Normals[i].Y); F(Normals[i].Z);
            F(Colors[i].X); F(Colors[i].Y); F(Colors[i].Z); F(Colors[i].W);
            F(Uvs[i].X); F(Uvs[i].Y);
            F(Extra[i].X); F(Extra[i].Y);
            F(Side[i].X); F(Side[i].Y); F(Side[i].Z); F(Side[i].W);
        }
        foreach (var index in Indices)
        {
            // Indices fold in as their unsigned bits, so a negative index still hashes
            // deterministically.
            h ^= (uint)index;
            h *= 1099511628211ul;
        }
        return h;
    }

    public List<Vector3> Positions { get; } = new();
    public List<Vector3> Normals { get; } = new();
    public List<Vector4> Colors { get; } = new();
    public List<Vector2> Uvs { get; } = new();
    /// <summary>Per vertex: X = sway weight, Y = foliage weight.</summary>
    public List<Vector2> Extra { get; } = new();
    public List<Vector4> Side { get; } = new();
    public List<int> Indices { get; } = new();
    /// <summary>
    /// Empty until filled elsewhere; Digest does not cover it.
    /// </summary>
    public Dictionary<int, Vector3> ShadeAt { get; } = new();
}
