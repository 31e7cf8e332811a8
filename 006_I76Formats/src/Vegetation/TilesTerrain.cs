using I76.Formats.Mission;

namespace I76.Formats.Vegetation;

/// <summary>A terrain pack as placement ground: the tile grid <see cref="TerrainTiles"/>, interpolated
/// bilinearly.</summary>
public sealed class TilesTerrain : IVegTerrain
{
    private readonly TerrainTiles tiles;
    private const double SampleScale = 0.2;
    public TilesTerrain(TerrainTiles tiles) => this.tiles = tiles;

    /// <summary>One sample may be a hole: fall back to the neighbour before it, then the one above.</summary>
    private double H(int sx, int sz) => (tiles.Height(sx, sz) ?? tiles.Height(sx - 1, sz) ?? tiles.Height(sx, sz - 1) ?? 0) * 0.1;

    private double Bilinear(double fx, double fz)
    {
        int i = (int)Math.Floor(fx), j = (int)Math.Floor(fz);
        double u = fx - i, v = fz - j;
        double h00 = H(i, j), h10 = H(i + 1, j), h01 = H(i, j + 1), h11 = H(i + 1, j + 1);
        // This is the lerp along x on both rows, then a lerp between the rows along z.
        return (h00 + (h10 - h00) * u) + ((h01 + (h11 - h01) * u) - (h00 + (h10 - h00) * u)) * v;
    }

    /// <summary>The nearest sample has a height, so there is ground under the point.</summary>
    public bool Has(double x, double z) => tiles.Height((int)Math.Floor(x * SampleScale + 0.5), (int)Math.Floor(z * SampleScale + 0.5)) != null;

    public float Height(double x, double z) => (float)Bilinear(x * SampleScale, z * SampleScale);

    public float Ground(double x, double z) => Height(x, z);

    /// <summary>The bilinear surface's gradient magnitude, by central differences.</summary>
    public float Slope(double x, double z)
    {
        double fx = x * SampleScale, fz = z * SampleScale, h = 0.3;
        // The difference spans 0.6 grid units, which is 3 m, so the result is rise per metre.
        double dzdx = (Bilinear(fx + h, fz) - Bilinear(fx - h, fz)) / (2 * h / SampleScale);
        double dzdz = (Bilinear(fx, fz + h) - Bilinear(fx, fz - h)) / (2 * h / SampleScale);
        return (float)Math.Sqrt(dzdx * dzdx + dzdz * dzdz);
    }

    /// <summary>The Rough art: surface bits 13-15 of the nearest sample equal 5.</summary>
    public bool Rough(double x, double z)
    {
        int sx = (int)Math.Floor(x * SampleScale + 0.5), sz = (int)Math.Floor(z * SampleScale + 0.5);
        return ((tiles.Sample(sx, sz) ?? 0) >> 13 & 0x7) == 5;
    }

    public bool RoadSurface(double x, double z)
    {
        int sx = (int)Math.Floor(x * SampleScale + 0.5), sz = (int)Math.Floor(z * SampleScale + 0.5);
        return VegSurface.IsRoad(tiles.Sample(sx, sz) ?? 0);
    }

    /// <summary>
    /// tan 36° is about 0.73.
    /// </summary>
    public bool Open(double x, double z) => Slope(x, z) <= 0.73;          // about 36 deg: the placement wall
}
