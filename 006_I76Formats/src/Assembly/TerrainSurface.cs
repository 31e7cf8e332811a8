using System.Numerics;
using I76.Formats.Mission;
using I76.Formats.Vfs;

namespace I76.Formats.Assembly;

/// <summary>
/// The ground as the sim and the renderer ask it, in sample units (one sample every 5 m):
/// a surface point, its bilinear height, a broad normal, whether a cell is whole ground, and
/// the height range of a block of samples.
/// </summary>
public interface ITerrainSurface
{
    Vector3 Point(double fx, double fz, out double shadeY);
    double Bilinear(double fx, double fz);
    Vector3 BroadNormal(double fx, double fz);
    bool Open(int sx, int sz);
    (float Min, float Max) HeightRange(int sx, int sz, int size);
}

/// <summary>
/// The terrain's heights over a window of samples, in metres, read from the tiles once (a hole
/// takes the sample before it, then the one above, as <see cref="Vegetation.TilesTerrain"/> does)
/// and interpolated bilinearly. Samples outside the window come from the outside ground, else 0.
/// Seeds and pins (the placed objects and footprints) go into its cache key.
/// </summary>
public sealed class TerrainSurface : ITerrainSurface
{
    private readonly int _x0, _z0, _w, _h;
    private readonly float[] _height;
    private readonly bool[] _real;
    private readonly OutsideGround? _outside;

    /// <summary>The bake cache key it was made under, if any.</summary>
    public string? Key { get; set; }

    public TerrainSurface(TerrainTiles tiles, IEnumerable<Vector2> seeds, OutsideGround? outside, IReadOnlyList<GroundBox>? pins)
        : this(tiles, WholeWindow(tiles), pins) => _outside = outside;

    public TerrainSurface(TerrainTiles tiles, (int X, int Z, int W, int H) window, IReadOnlyList<GroundBox>? pins)
    {
        (_x0, _z0, _w, _h) = window;
        _height = new float[(_w + 1) * (_h + 1)];
        _real = new bool[_height.Length];
        Fill(tiles, _x0, _z0, _x0 + _w, _z0 + _h);
    }

    private TerrainSurface(int x0, int z0, int w, int h, float[] height, bool[] real)
        => (_x0, _z0, _w, _h, _height, _real) = (x0, z0, w, h, height, real);

    private static (int, int, int, int) WholeWindow(TerrainTiles tiles)
    {
        var (r0, r1, c0, c1) = tiles.Bounds();
        return (c0 * MissionFile.TerrainTile, r0 * MissionFile.TerrainTile,
            (c1 - c0 + 1) * MissionFile.TerrainTile, (r1 - r0 + 1) * MissionFile.TerrainTile);
    }

    private void Fill(TerrainTiles tiles, int sx0, int sz0, int sx1, int sz1)
    {
        for (int sz = Math.Max(sz0, _z0); sz <= Math.Min(sz1, _z0 + _h); sz++)
            for (int sx = Math.Max(sx0, _x0); sx <= Math.Min(sx1, _x0 + _w); sx++)
            {
                int i = (sz - _z0) * (_w + 1) + (sx - _x0);
                int? own = tiles.Height(sx, sz);
                _real[i] = own != null;
                _height[i] = (own ?? tiles.Height(sx - 1, sz) ?? tiles.Height(sx, sz - 1) ?? 0) * 0.1f;
            }
    }

    /// <summary>Reads samples sx0..sx1, sz0..sz1 from the tiles again after an edit; returns the
    /// samples whose look changed, one wider on every side for the normals.</summary>
    public (int, int, int, int) Refresh(TerrainTiles tiles, int sx0, int sz0, int sx1, int sz1)
    {
        Fill(tiles, sx0, sz0, sx1, sz1);
        return (sx0 - 1, sz0 - 1, sx1 + 1, sz1 + 1);
    }

    private float H(int sx, int sz)
    {
        int x = sx - _x0, z = sz - _z0;
        if ((uint)x <= (uint)_w && (uint)z <= (uint)_h) return _height[z * (_w + 1) + x];
        return (_outside?.Raw(sx, sz) ?? 0) * 0.1f;
    }

    public double Bilinear(double fx, double fz)
    {
        int i = (int)Math.Floor(fx), j = (int)Math.Floor(fz);
        double u = fx - i, v = fz - j;
        float h00 = H(i, j), h10 = H(i + 1, j), h01 = H(i, j + 1), h11 = H(i + 1, j + 1);
        double a = h00 + (h10 - h00) * u, b = h01 + (h11 - h01) * u;
        return a + (b - a) * v;
    }

    public Vector3 Point(double fx, double fz, out double shadeY)
    {
        shadeY = Bilinear(fx, fz);
        return new Vector3((float)(fx * MissionFile.WorldScale), (float)shadeY, (float)(fz * MissionFile.WorldScale));
    }

    /// <summary>The normal of the surface smoothed over two samples each way.</summary>
    public Vector3 BroadNormal(double fx, double fz)
    {
        double span = 4 * MissionFile.WorldScale;
        double dx = (Bilinear(fx + 2, fz) - Bilinear(fx - 2, fz)) / span, dz = (Bilinear(fx, fz + 2) - Bilinear(fx, fz - 2)) / span;
        return Vector3.Normalize(new Vector3((float)-dx, 1f, (float)-dz));
    }

    /// <summary>A cell is whole ground when its four corner samples are all the terrain's own.</summary>
    public bool Open(int sx, int sz)
    {
        bool Real(int x, int z) => (uint)(x - _x0) <= (uint)_w && (uint)(z - _z0) <= (uint)_h && _real[(z - _z0) * (_w + 1) + (x - _x0)];
        return Real(sx, sz) && Real(sx + 1, sz) && Real(sx, sz + 1) && Real(sx + 1, sz + 1);
    }

    public (float Min, float Max) HeightRange(int sx, int sz, int size)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        for (int z = sz; z <= sz + size; z++)
            for (int x = sx; x <= sx + size; x++) { float h = H(x, z); lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
        return (lo, hi);
    }

    /// <summary>Where placed objects stand, in sample units.</summary>
    public static IEnumerable<Vector2> Seeds(MissionWorld world) =>
        world.Placements.Select(p => new Vector2(p.Object.Position.X, p.Object.Position.Z) / MissionFile.WorldScale);

    /// <summary>The bake cache key of a surface made from these inputs.</summary>
    public static string CacheKey(TerrainTiles tiles, IEnumerable<Vector2> seeds, OutsideGround? outside, IReadOnlyList<GroundBox>? pins)
    {
        using var k = new BakeCache.Key("surface");
        k.Add((long)tiles.ContentHash()).Add(outside?.Key ?? "-");
        foreach (var s in seeds) k.Add(s.X).Add(s.Y);
        foreach (var b in pins ?? []) k.Add(b.Centre.X).Add(b.Centre.Y).Add(b.HalfU).Add(b.HalfV);
        return k.Finish();
    }

    /// <summary>The surface as bake cache blobs: the window in the first, heights and ground flags after.</summary>
    public IReadOnlyList<BakeCache.Blob> ToBlobs()
    {
        var heights = new byte[_height.Length * 4];
        Buffer.BlockCopy(_height, 0, heights, 0, heights.Length);
        var win = new byte[16];
        for (int i = 0; i < 4; i++) BitConverter.TryWriteBytes(win.AsSpan(i * 4), new[] { _x0, _z0, _w, _h }[i]);
        return [new(1, 0, win), new(2, 0, heights), new(3, 0, Array.ConvertAll(_real, r => r ? (byte)1 : (byte)0))];
    }

    /// <summary>A surface from <see cref="ToBlobs"/>; null when the blobs don't fit together.</summary>
    public static TerrainSurface? FromBlobs(IReadOnlyList<BakeCache.Blob> blobs)
    {
        if (blobs.Count != 3 || blobs[0].Data.Length != 16) return null;
        int x0 = BitConverter.ToInt32(blobs[0].Data, 0), z0 = BitConverter.ToInt32(blobs[0].Data, 4);
        int w = BitConverter.ToInt32(blobs[0].Data, 8), h = BitConverter.ToInt32(blobs[0].Data, 12);
        long n = (long)(w + 1) * (h + 1);
        if (w < 0 || h < 0 || blobs[1].Data.Length != n * 4 || blobs[2].Data.Length != n) return null;
        var height = new float[n];
        Buffer.BlockCopy(blobs[1].Data, 0, height, 0, blobs[1].Data.Length);
        return new TerrainSurface(x0, z0, w, h, height, Array.ConvertAll(blobs[2].Data, b => b != 0));
    }
}

/// <summary>
/// The ground beyond the terrain's stored samples. Which file holds it is not named by the code,
/// so <see cref="For"/> finds none and the ground outside the map stays the flat zero plane.
/// </summary>
public sealed class OutsideGround
{
    /// <summary>One sample's shading inputs: rockiness, style, relative height and distance from the map.</summary>
    public readonly record struct Point(float Rocky, float Style, float Hrel, float D);

    private readonly Dictionary<(int, int), Point> _samples = new();
    private readonly Dictionary<(int, int), int> _raw = new();

    /// <summary>The middle of the map in metres (X, Z), which the ring is laid around.</summary>
    public Vector2 Centre { get; init; }
    public string Key { get; init; } = "";
    public int Count => _raw.Count;

    /// <summary>The raw height of a sample outside the map (tenths of a metre), 0 where none.</summary>
    public int Raw(int sx, int sz) => _raw.GetValueOrDefault((sx, sz));
    public Point SampleAt(int sx, int sz) => _samples.GetValueOrDefault((sx, sz));

    /// <summary>The outside ground of a world, or null where the game has none.</summary>
    public static OutsideGround? For(AssetVfs vfs, MissionWorld world) => null;
}
