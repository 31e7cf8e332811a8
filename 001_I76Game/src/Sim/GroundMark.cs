using Godot;

namespace I76.Game.Sim;

/// <summary>
/// A mark on the ground (an oil slick, a scorch): a decal stood on the drawn ground, sized to
/// the mark and tall enough to reach the ground under all of it. <see cref="Drape"/> makes the
/// other kind, a mesh laid over the ground on a grid.
/// </summary>
public partial class GroundMark : Decal
{
    /// <summary>Height of the drawn ground under a point (engine coordinates).</summary>
    public Func<Vector3, float>? GroundAt { get; set; }

    /// <summary>Distance where the mark starts to fade, and over how far it fades out.</summary>
    public float FadeBegin
    {
        get => DistanceFadeBegin;
        set { DistanceFadeEnabled = true; DistanceFadeBegin = value; }
    }
    public float FadeLength
    {
        get => DistanceFadeLength;
        set { DistanceFadeEnabled = true; DistanceFadeLength = value; }
    }

    /// <summary>Decals project; only a draped mesh lies on the ground itself.</summary>
    public bool Draped => false;

    /// <summary>Reach above and below the ground's range under the mark.</summary>
    const float Margin = 0.5f;

    /// <summary>Places the mark, <paramref name="width"/> across basis X and <paramref name="length"/>
    /// along basis Z, centred on <paramref name="centre"/> set down on the ground.</summary>
    public void Place(Basis basis, Vector3 centre, float width, float length)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var (sx, sz) in new[] { (0f, 0f), (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
        {
            var p = centre + basis.X.Normalized() * (sx * width / 2) + basis.Z.Normalized() * (sz * length / 2);
            float y = GroundAt?.Invoke(p) ?? centre.Y;
            lo = MathF.Min(lo, y); hi = MathF.Max(hi, y);
        }
        Size = new Vector3(width, hi - lo + 2 * Margin, length);
        Transform = new Transform3D(basis.Orthonormalized(), new Vector3(centre.X, (lo + hi) / 2, centre.Z));
    }

    /// <summary>
    /// A mesh of <paramref name="width"/> by <paramref name="depth"/> around <paramref name="centre"/>,
    /// spanned by <paramref name="ax"/> and <paramref name="az"/>, laid over the ground on a grid of
    /// <paramref name="spacing"/> and lifted by <paramref name="lift"/>; UVs come from each vertex's
    /// place (0..1 both ways).
    /// </summary>
    public static ArrayMesh Drape(Vector3 ax, Vector3 az, Vector3 centre, float width, float depth, float spacing,
        float lift, Func<Vector3, float> groundAt, Func<float, float, Vector2> uv)
    {
        ax = (ax with { Y = 0 }).Normalized(); az = (az with { Y = 0 }).Normalized();
        int nx = Math.Max(1, (int)MathF.Ceiling(width / spacing)), nz = Math.Max(1, (int)MathF.Ceiling(depth / spacing));
        var v = new Vector3[(nx + 1) * (nz + 1)];
        var t = new Vector2[v.Length];
        var n = new Vector3[v.Length];
        for (int j = 0; j <= nz; j++)
            for (int i = 0; i <= nx; i++)
            {
                float u = (float)i / nx, w = (float)j / nz;
                var p = centre + ax * ((u - 0.5f) * width) + az * ((w - 0.5f) * depth);
                p.Y = groundAt(p) + lift;
                v[j * (nx + 1) + i] = p;
                t[j * (nx + 1) + i] = uv(u, w);
                n[j * (nx + 1) + i] = Vector3.Up;
            }
        var idx = new int[nx * nz * 6];
        int k = 0;
        for (int j = 0; j < nz; j++)
            for (int i = 0; i < nx; i++)
            {
                int a = j * (nx + 1) + i, b = a + 1, c = a + nx + 1, d = c + 1;
                idx[k++] = a; idx[k++] = b; idx[k++] = c;
                idx[k++] = b; idx[k++] = d; idx[k++] = c;
            }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = v;
        arrays[(int)Mesh.ArrayType.Normal] = n;
        arrays[(int)Mesh.ArrayType.TexUV] = t;
        arrays[(int)Mesh.ArrayType.Index] = idx;
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
