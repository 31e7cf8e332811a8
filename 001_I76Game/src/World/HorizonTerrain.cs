using System.Collections.Generic;
using Godot;
using I76.Formats.Assembly;

namespace I76.Game.World;

/// <summary>
/// The distant ground ring around the map: a band of ground that rises from the map's edge to
/// the hills painted on the horizon panels, so the land runs on to the sky with no gap. The
/// heights come from the panels' silhouettes (<see cref="Measure"/>); the mesh arrays are
/// computed off the main thread (<see cref="ComputeCached"/>) and the mesh is made on it
/// (<see cref="Finish"/>).
/// </summary>
public partial class HorizonTerrain : Node3D
{
    /// <summary>Height samples around the ring, starting along +X and turning towards +Z.</summary>
    public const int Columns = 256;
    /// <summary>Metres a full-height panel silhouette stands for.</summary>
    public const float PanelHeight = 600f;
    /// <summary>How far the ring reaches past its inner edge.</summary>
    public const float Depth = 4000f;
    const int Rings = 8;

    float[] _profile = [];
    float _inner;
    float _edgeY;
    Vector3[]? _verts, _normals;
    Color[]? _colours;
    int[]? _index;
    MeshInstance3D? _mesh;

    /// <summary>Ground rise at each column, from the horizon panels' silhouettes: the top of each
    /// column's opaque texels. Null when the panels show no silhouette (all opaque or all clear).</summary>
    public static float[]? Measure(IReadOnlyList<Image> panels)
    {
        if (panels.Count == 0) return null;
        var tops = new List<float>();
        foreach (var panel in panels)
        {
            var img = (Image)panel.Duplicate();
            if (img.IsCompressed()) img.Decompress();
            int w = img.GetWidth(), h = img.GetHeight();
            for (int x = 0; x < w; x++)
            {
                int y = 0;
                while (y < h && img.GetPixel(x, y).A < 0.5f) y++;
                tops.Add((float)(h - y) / h);
            }
        }
        if (tops.All(t => t <= 0f) || tops.All(t => t >= 1f)) return null;
        var profile = new float[Columns];
        for (int c = 0; c < Columns; c++)
            profile[c] = tops[(int)((long)c * tops.Count / Columns)] * PanelHeight;
        return profile;
    }

    /// <summary>Low rolling hills, for a map with no horizon panels.</summary>
    public static float[] Default()
    {
        var profile = new float[Columns];
        for (int c = 0; c < Columns; c++)
        {
            float a = c * Mathf.Tau / Columns;
            profile[c] = 60f + 25f * MathF.Sin(3 * a) + 15f * MathF.Sin(7 * a + 1f);
        }
        return profile;
    }

    /// <summary>The ring's arrays for a world: from the map's corners out by <see cref="Depth"/>,
    /// lit by <paramref name="light"/> (game direction the light travels) in <paramref name="ground"/>'s colour.</summary>
    public void ComputeCached(MissionWorld world, float[] profile, System.Numerics.Vector3 light, Color ground)
    {
        _profile = profile;
        var (r0, r1, c0, c1) = world.Terrain.Bounds();
        float size = MathF.Max(r1 - r0 + 1, c1 - c0 + 1) * 640f;
        _inner = MathF.Max(size, 640f) * 0.5f * MathF.Sqrt(2f);
        var centre = world.Centre();
        _edgeY = (float)world.AverageGroundHeight();
        var toLight = -new Vector3(light.X, light.Y, -light.Z).Normalized();
        int n = Columns, rings = Rings + 1;
        var v = new Vector3[n * rings];
        for (int r = 0; r < rings; r++)
            for (int c = 0; c < n; c++)
            {
                float a = c * Mathf.Tau / n, t = (float)r / Rings;
                float rad = _inner + Depth * t;
                v[r * n + c] = new Vector3(MathF.Cos(a) * rad, HeightAt(c, t), -MathF.Sin(a) * rad);
            }
        var normals = new Vector3[v.Length];
        var colours = new Color[v.Length];
        for (int r = 0; r < rings; r++)
            for (int c = 0; c < n; c++)
            {
                var across = v[r * n + (c + 1) % n] - v[r * n + (c + n - 1) % n];
                var outward = v[Math.Min(r + 1, Rings) * n + c] - v[Math.Max(r - 1, 0) * n + c];
                var nm = outward.Cross(across).Normalized();
                if (nm.Y < 0) nm = -nm;
                normals[r * n + c] = nm;
                float lit = 0.5f + 0.5f * MathF.Max(0f, nm.Dot(toLight));
                colours[r * n + c] = new Color(ground.R * lit, ground.G * lit, ground.B * lit);
            }
        var index = new List<int>();
        for (int r = 0; r < Rings; r++)
            for (int c = 0; c < n; c++)
            {
                int a = r * n + c, b = r * n + (c + 1) % n, d = a + n, e = b + n;
                index.AddRange([a, d, b, b, d, e]);
            }
        _verts = v; _normals = normals; _colours = colours; _index = [.. index];
        Position = new Vector3(centre.X, 0, -centre.Z);
    }

    /// <summary>Height of the ring at column <paramref name="c"/>, <paramref name="t"/> of the way out:
    /// the map's mean height at the inner edge, rising smoothly to the profile.</summary>
    float HeightAt(int c, float t) => _edgeY + _profile[c % _profile.Length] * t * t * (3 - 2 * t);

    /// <summary>Makes the mesh from the computed arrays; the budget (milliseconds) is not split,
    /// the mesh is made whole. False when nothing was computed.</summary>
    public bool Finish(int budget)
    {
        if (_verts is null || _mesh is not null) return _mesh is not null;
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _verts;
        arrays[(int)Mesh.ArrayType.Normal] = _normals!;
        arrays[(int)Mesh.ArrayType.Color] = _colours!;
        arrays[(int)Mesh.ArrayType.Index] = _index!;
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays);
        _mesh = new MeshInstance3D
        {
            Name = "Ring", Mesh = mesh,
            MaterialOverride = new StandardMaterial3D { VertexColorUseAsAlbedo = true },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_mesh);
        return true;
    }

    /// <summary>How much of the outside ground shows at (x, z) (metres from the map's centre): all of
    /// it inside the ring, fading out over the ring's first tenth.</summary>
    public float Visibility(float x, float z)
    {
        float d = MathF.Sqrt(x * x + z * z);
        return 1f - Math.Clamp((d - _inner) / (Depth * 0.1f), 0f, 1f);
    }

    /// <summary>The ring's height at (x, z) (metres from the map's centre); NaN inside the ring.</summary>
    public float RingHeight(float x, float z)
    {
        float d = MathF.Sqrt(x * x + z * z);
        if (d < _inner || _profile.Length == 0) return float.NaN;
        float a = MathF.Atan2(z, x);
        if (a < 0) a += Mathf.Tau;
        float fc = a / Mathf.Tau * Columns;
        int c = (int)fc % Columns;
        float t = Math.Clamp((d - _inner) / Depth, 0f, 1f), f = fc - MathF.Floor(fc);
        return HeightAt(c, t) * (1 - f) + HeightAt(c + 1, t) * f;
    }
}
