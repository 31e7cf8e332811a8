/*
 * Builds one square terrain chunk as a grid of vertices sampled from an ITerrainSurface. Beside
 * each vertex it stores the next-coarser level's position and normal, so a shader can morph
 * between levels. Build samples the surface on a padded lattice, fills the per-vertex arrays and
 * the bounds, then emits two triangles per quad. BuildCached keeps that result in the session
 * store, keyed by surface, corner and level, when it can. ToMesh packs the arrays into a Godot
 * ArrayMesh with float custom channels.
 */
using System;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Vfs;
using NVector3 = System.Numerics.Vector3;

namespace I76.Game.World;

/// <summary>
/// One terrain chunk at a step width, as an <see cref="ArrayMesh"/>, sampled from
/// <see cref="ITerrainSurface"/>.
/// </summary>
public sealed class TerrainLodMesh
{
    public const int Levels = 5;
    /// <summary>
    /// One distance per level that morphs, levels 0 to 3; the coarsest level, 4, has no entry and
    /// gets no morph data.
    /// </summary>
    public static readonly float[] Range = { 100f, 450f, 900f, 2400f };
    public static readonly float[] MorphStart = { 40f, 360f, 730f, 1800f };
    public const float Settle = 30f;
    public const float EdgeReach = 254f;

    public Vector3[] Vertices = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    /// <summary>Quads across a chunk at a level.</summary>
    public static int Quads(int level) => 128 >> level;

    public Vector2[] Uv = Array.Empty<Vector2>();
    public float[] Custom0 = Array.Empty<float>();
    public float[] Custom1 = Array.Empty<float>();
    public float[] Custom2 = Array.Empty<float>();
    public int[] Indices = Array.Empty<int>();
    public Aabb Bounds;

    /// <summary>
    /// A level morphs over the band from MorphStart to this value; at level 0 that band runs from
    /// 40 to 100 - 30 = 70.
    /// </summary>
    public static float MorphEnd(int level) => Range[level] - Settle;

    /// <summary>Wound per-chunk, shared by every section about to instance it.
    /// The bake needs a concrete <see cref="TerrainSurface"/> to name the chunk;
    /// an anonymous surface is wound fresh each time.</summary>
    public static TerrainLodMesh BuildCached(ITerrainSurface surf, int x0, int z0, int level)
    {
        // Only a concrete surface with a key can be cached, and only while a session is active;
        // any other case builds a fresh mesh on every call.
        if (surf is not TerrainSurface ts || ts.Key is not { } key || !SessionStore.Active)
            return Build(surf, x0, z0, level);
        // The size estimate is 72 bytes per vertex (12 position, 12 normal, 8 UV, 16 each for
        // Custom0 and Custom1, 8 for Custom2) plus 4 per index; a null mesh counts as 0.
        return SessionStore.GetOrAdd($"lod|{key}|{x0},{z0},{level}",
            () => Build(surf, x0, z0, level),
            m => m == null ? 0 : m.Vertices.Length * 72L + m.Indices.Length * 4);
    }

    /// <param name="x0">Column of this chunk's low corner on the surface's lattice.</param>
    /// <param name="z0">Row of the low corner.</param>
    /// <param name="level">Step index, 0 closest.</param>
    public static TerrainLodMesh Build(ITerrainSurface surf, int x0, int z0, int level)
    {
        int quads = Quads(level) + 1;         // vertices across this chunk
        // Every level spans 32 lattice units: level 0 has 129 vertices 0.25 apart, and level 4 has
        // 9 vertices 4 apart.
        double step = 32.0 / Quads(level);
        // Two extra samples either side, so normals and the coarser neighbour can be read at the edges.
        int mlin = quads + 4;
        var samples = new NVector3[mlin * mlin];
        var raw = new NVector3[mlin * mlin];
        double winter = 0;
        for (int k = 0; k < mlin; k++)
        for (int l = 0; l < mlin; l++)
        {
            double x = x0 + (l - 2) * step, z = z0 + (k - 2) * step;
            var p = surf.Point(x, z, out winter);
            samples[k * mlin + l] = p;
            // Normals are computed from these winter heights, while vertex positions keep the
            // surface point as it was returned.
            raw[k * mlin + l] = new NVector3(p.X, (float)winter, p.Z); // pristine, for the stitch
        }

        var m = new TerrainLodMesh
        {
            Vertices = new Vector3[quads * quads],
            Normals = new Vector3[quads * quads],
            Uv = new Vector2[quads * quads],
            Custom0 = new float[quads * quads * 4],   // next-level position + morph flag
            Custom1 = new float[quads * quads * 4],   // next-level normal — one fetch, not four
            Custom2 = new float[quads * quads * 2],   // broad XZ normal (ITerrainSurface.BroadNormal)
        };
        // Vertices are chunk-local, not world.
        float ox = x0 * 5f, oz = z0 * 5f;
        NVector3 P(int i, int j) => samples[(j + 2) * mlin + i + 2];
        // N takes central differences st samples away on each axis; with st = 2 at an edge vertex
        // it reads the outermost padding sample, which is why two samples are kept on each side.
        NVector3 N(int i, int j, int st) =>
            NVector3.Normalize(NVector3.Cross(raw[(j + st + 2) * mlin + i + 2] - raw[(j - st + 2) * mlin + i + 2],
                                              raw[(j + 2) * mlin + i + 2 + st] - raw[(j + 2) * mlin + i - st + 2]));
        // Moves the point to the chunk origin at x0*5, z0*5 and flips Z; the normals below negate
        // Z to match.
        Vector3 Local(NVector3 g) => new(g.X - ox, g.Y, -(g.Z - oz));
        // Even indices are shared with the coarser grid. Odd ones take the midpoint of their
        // coarse neighbours, and odd-odd points use the anti-diagonal, which is the same b–c
        // diagonal the index loop splits each quad along.
        NVector3 Neighbour(int i, int j)   // this level's value at a finer lattice point
        {
            bool oi = (i & 1) == 1, oj = (j & 1) == 1;
            return (oi, oj) switch
            {
                (false, false) => P(i, j),
                (true, false)  => (P(i - 1, j) + P(i + 1, j)) / 2,
                (false, true)  => (P(i, j - 1) + P(i, j + 1)) / 2,
                _              => (P(i + 1, j - 1) + P(i - 1, j + 1)) / 2,
            };
        }
        NVector3 NeighbourNormal(int i, int j)
        {
            bool oi = (i & 1) == 1, oj = (j & 1) == 1;
            return (oi, oj) switch
            {
                (false, false) => N(i, j, 2),
                (true, false)  => N(i - 1, j, 2) + N(i + 1, j, 2),
                (false, true)  => N(i, j - 1, 2) + N(i, j + 1, 2),
                _              => N(i + 1, j - 1, 2) + N(i - 1, j + 1, 2),
            };
        }
        // The coarsest level leaves Custom0 and Custom1 at zero, so its morph flag reads 0.
        bool morph = level < Levels - 1;
        var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var hi = -lo;
        for (int j = 0; j < quads; j++)
        for (int i = 0; i < quads; i++)
        {
            int ix = j * quads + i;
            var g = P(i, j);
            var v = Local(g);
            m.Vertices[ix] = v;
            lo = lo.Min(v);
            hi = hi.Max(v);
            var n = N(i, j, 1);
            m.Normals[ix] = new Vector3(n.X, n.Y, -n.Z);
            m.Uv[ix] = new Vector2(g.X / 5f, g.Z / 5f);
            var bn = surf.BroadNormal(x0 + i * step, z0 + j * step);
            m.Custom2[ix * 2] = bn.X; m.Custom2[ix * 2 + 1] = bn.Z;
            if (!morph)
                continue;
            // The bounds also take in the coarse positions, so the box still covers the chunk
            // while it morphs.
            var coarse = Local(Neighbour(i, j));
            lo = lo.Min(coarse);
            hi = hi.Max(coarse);
            m.Custom0[ix * 4] = coarse.X;
            m.Custom0[ix * 4 + 1] = coarse.Y;
            m.Custom0[ix * 4 + 2] = coarse.Z;
            // The w component holds the next level's index, which is at least 1, so any nonzero
            // value marks a vertex that morphs.
            m.Custom0[ix * 4 + 3] = level + 1;
            // NeighbourNormal returns a sum of two normals at odd points, so it is normalized here
            // before being stored.
            var cn = NVector3.Normalize(NeighbourNormal(i, j));
            m.Custom1[ix * 4] = cn.X; m.Custom1[ix * 4 + 1] = cn.Y; m.Custom1[ix * 4 + 2] = -cn.Z;
        }
        m.Bounds = new Aabb(lo, hi - lo);

        // q00-q10-q11-q01
        int cols = quads - 1;
        var idx = new int[cols * cols * 6];
        int at = 0;
        for (int j = 0; j < cols; j++)
        for (int i = 0; i < cols; i++)
        {
            // a is corner (i,j), b is (i+1,j), c is (i,j+1) and d is (i+1,j+1); the triangles
            // a-c-b and b-c-d share the b–c edge.
            int a = j * quads + i, b = a + 1, c = a + quads, d = c + 1;
            idx[at++] = a; idx[at++] = c; idx[at++] = b;
            idx[at++] = b; idx[at++] = c; idx[at++] = d;
        }
        m.Indices = idx;
        return m;
    }

    public ArrayMesh ToMesh()
    {
        using var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = Vertices;
        arr[(int)Mesh.ArrayType.Normal] = Normals;
        arr[(int)Mesh.ArrayType.TexUV] = Uv;
        arr[(int)Mesh.ArrayType.Custom0] = Custom0;
        arr[(int)Mesh.ArrayType.Custom1] = Custom1;
        arr[(int)Mesh.ArrayType.Custom2] = Custom2;
        arr[(int)Mesh.ArrayType.Index] = Indices;
        // Custom0 and Custom1 are declared as RGBA float and Custom2 as RG float, matching the 4
        // and 2 floats per vertex that Build writes.
        const Mesh.ArrayFormat fmt =
            (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift)
            | (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift)
            | (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift);
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arr, fmt);
        return mesh;
    }
}
