using I76.Formats.Assembly;
using I76.Formats.Mission;
using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>The shipped ground (<see cref="ITerrainSurface"/>) behind the vegetation seam, together with
/// the tile flags for roads and Rough.</summary>
public sealed class SurfaceTerrain : IVegTerrain
{
    private readonly ITerrainSurface surface;
    private readonly TerrainTiles tiles;

    public SurfaceTerrain(ITerrainSurface surface, TerrainTiles tiles) => (this.surface, this.tiles) = (surface, tiles);

    /// <summary>A copy that memoises the surface points it asks for, keyed on the quarter step.</summary>
    public SurfaceTerrain Cached() => new(surface, tiles) { _cache = new() };

    private Dictionary<(int, int), Vector3>? _cache;

    /// <summary>
    /// With a cache, surface points are keyed on the nearest quarter step, so two queries within an
    /// eighth of a step share one point.
    /// </summary>
    private Vector3 Point(double a, double b)
    {
        if (_cache == null) return surface.Point(a, b, out _);
        var key = ((int)Math.Round(a * 4), (int)Math.Round(b * 4));
        if (_cache.TryGetValue(key, out var p)) return p;
        // Past 65536 entries the whole cache is dropped rather than evicted piecemeal, which
        // bounds memory at the cost of refilling it.
        if (_cache.Count > 65536) _cache.Clear();
        return _cache[key] = surface.Point(a, b, out _);
    }

    public const double MaxShift = 0.35;                               // the dented vertex
    private const double K = 0.2;

    /// <summary>The tile at the cell and its diagonal neighbour must exist; an open cell passes; otherwise all
    /// four quarter-step vertices at the point must lie within <see cref="MaxShift"/> of their grid position.</summary>
    public bool Has(double x, double z)
    {
        // K turns metres into grid units; one cell spans 5 m.
        int tx = (int)Math.Floor(x * K), tz = (int)Math.Floor(z * K);
        // The diagonal neighbour is checked too, because the facets at this cell read corners one
        // step further along both axes.
        if (tiles.Sample(tx, tz) == null || tiles.Sample(tx + 1, tz + 1) == null) return false;
        if (surface.Open(tx, tz)) return true;

        // Snaps to the quarter-step corner below the point, e.g. x = 3 m gives 0.6 grid units and
        // ax = 0.5.
        double ax = Math.Floor(x * K / 0.25) * 0.25, az = Math.Floor(z * K / 0.25) * 0.25;
        for (int v = 0; v < 4; v++)
        {
            double a = ax + (v & 1) * 0.25, b = az + (v >> 1) * 0.25;
            var p = Point(a, b);
            // The shift is measured as a Manhattan distance in metres between the surface point
            // and its grid position.
            if (Math.Abs(p.X - a / K) + Math.Abs(p.Z - b / K) > MaxShift) return false;
        }
        return true;
    }

    /// <summary>The standing height at the X/Z: the lower of the quarter-step and half-step grids.</summary>
    public float Height(double x, double z)
    {
        double fx = x * K, fz = z * K;
        // Taking the lower of the two grids keeps plants from floating where the finer and coarser
        // facets disagree.
        return (float)Math.Min(Grid(fx, fz, 0.25), Grid(fx, fz, 0.5));
    }

    /// <summary>One grid's facet: corners at the grid's own spacing off the surface points, split by the
    /// diagonal.</summary>
    private double Grid(double fx, double fz, double step)
    {
        double fa = Math.Floor(fx / step) * step, fb = Math.Floor(fz / step) * step;
        double j = (fx - fa) / step, i = (fz - fb) / step;
        double h0 = Y(fa, fb), h1 = Y(fa + step, fb), h2 = Y(fa, fb + step), h3 = Y(fa + step, fb + step);
        // Each cell is split along the diagonal where j + i = 1; the far triangle is interpolated
        // from h3, so both triangles meet exactly on the diagonal.
        return j + i <= 1 ? h0 + (h1 - h0) * j + (h2 - h0) * i : h3 + (h2 - h3) * (1 - j) + (h1 - h3) * (1 - i);
    }

    private double Y(double a, double b) => Point(a, b).Y;

    /// <summary>The gradient magnitude of the surface's bilinear height, by central differences.</summary>
    public float Slope(double x, double z)
    {
        double fx = x * K, fz = z * K, h = 0.3;
        // The difference spans 2h grid units, which is 2h / K = 3 m, so the slope comes out as
        // rise per metre.
        double dzdx = (surface.Bilinear(fx + h, fz) - surface.Bilinear(fx - h, fz)) / (2 * h / K);
        double dzdz = (surface.Bilinear(fx, fz + h) - surface.Bilinear(fx, fz - h)) / (2 * h / K);
        return (float)Math.Sqrt(dzdx * dzdx + dzdz * dzdz);
    }

    public float Ground(double x, double z) => (float)surface.Bilinear(x * K, z * K);

    public bool Rough(double x, double z)
    {
        // Adding 0.5 before the floor rounds to the nearest tile sample rather than the one below.
        int sx = (int)Math.Floor(x * K + 0.5), sz = (int)Math.Floor(z * K + 0.5);
        // A missing sample reads as 0, which is never Rough.
        return (((tiles.Sample(sx, sz) ?? 0) >> 13) & 7) == 5;
    }

    public bool RoadSurface(double x, double z)
    {
        int sx = (int)Math.Floor(x * K + 0.5), sz = (int)Math.Floor(z * K + 0.5);
        return VegSurface.IsRoad(tiles.Sample(sx, sz) ?? 0);
    }

    public bool Open(double x, double z) => surface.Open((int)Math.Floor(x * K), (int)Math.Floor(z * K));

    /// <summary>The low ground level: the given quantile of the heights, sampled every eighth tile sample on a
    /// huge pack, else every second open cell of the surface.</summary>
    public static float LowLevel(ITerrainSurface surface, TerrainTiles tiles, double quantile = 0.03)
    {
        var (r0, r1, c0, c1) = tiles.Bounds();
        var heights = new List<float>();
        if (tiles.Huge)
        {
            // Bounds are in tiles of 128 samples per side; sampling every eighth keeps the list
            // small on a huge pack.
            for (int py = r0 * 128; py < (r1 + 1) * 128; py += 8)
                for (int px = c0 * 128; px < (c1 + 1) * 128; px += 8)
                    if (tiles.Height(px, py) is int h) heights.Add((float)(h * 0.1));
        }
        else
        {
            for (int gz = r0 * 128; gz < (r1 + 1) * 128; gz += 2)
                for (int gx = c0 * 128; gx < (c1 + 1) * 128; gx += 2)
                    if (surface.Open(gx, gz)) heights.Add((float)surface.Bilinear(gx + 0.5, gz + 0.5));
        }
        // With no heights the low level is 0.
        if (heights.Count == 0) return 0;
        heights.Sort();
        // For example, 1001 heights at the default 0.03 pick index 30.
        return heights[(int)(quantile * (heights.Count - 1))];
    }
}
