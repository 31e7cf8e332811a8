using System.Numerics;

using I76.Formats.Mission;

namespace I76.Formats.Vegetation;

/// <summary>The sward as a map: the grass density baked once per texel from the placer over the pack's
/// tiles.</summary>
public sealed class SwardMap
{
    /// <summary>
    /// The huge-pack texel size is HugeTexel.
    /// </summary>
    public const float Texel = 4;                                     // metres a texel covers (huge: 12.8)
    public const float HugeTexel = 12.8f;
    public const int Broad = 4;                                       // texels per broad cell side
    public float X0 { get; init; }
    public float Z0 { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public float TexelSize { get; init; } = Texel;                    // 4 (normal) or 12.8 (huge): tells the overlay how to anchor
    /// <summary>width × height bytes, row 0 at the MINIMUM coordinate: the overlay derives v as
    /// (z − Z0) / (Height × TexelSize). Texels off the terrain are zero.</summary>
    public byte[] Data { get; init; } = System.Array.Empty<byte>();
    /// <summary>Mean of the texels on terrain, for the sward's tint normalisation.</summary>
    public float Mean { get; init; }

    private static float Bilerp(float a, float b, float c, float d, float tx, float tz) =>
        a + (b - a) * tx + (c - a) * tz + (a - b - c + d) * tx * tz;

    public float At(float x, float z)
    {
        int s = (int)MathF.Floor((x - X0) / TexelSize), r = (int)MathF.Floor((z - Z0) / TexelSize);
        return s >= 0 && r >= 0 && s < Width && r < Height ? Data[r * Width + s] / 255f : 0;
    }

    /// <summary>Bakes the map: the broad cells first, then every texel on a tile from the bilinearly blended
    /// broad values.</summary>
    public static SwardMap Build(VegetationPlacer placer, TerrainTiles tiles)
    {
        var (r0, r1, c0, c1) = tiles.Bounds();
        // An empty map comes back when the biome has no sward or the tile bounds are empty.
        if (placer.Biome.Sward <= 0 || r1 < r0) return new();
        float texel = tiles.Huge ? HugeTexel : Texel;
        // A tile is 640 m, so 160 texels at 4 m or 50 at 12.8 m.
        int per = (int)(640f / texel);                                    // texels per tile side
        int width = (c1 - c0 + 1) * per, height = (r1 - r0 + 1) * per;
        float x0 = c0 * 640, z0 = r0 * 640;
        var data = new byte[width * height];
        // Each row writes only its own slot, so the parallel rows never share a sum and the final
        // total does not depend on thread order.
        var sums = new double[height];                                    // one accumulation slot per row,
        var counts = new int[height];                                     // summed in row order at the end
        bool onTerrain(float x, float z)
        {
            int tx = (int)MathF.Floor(x / 640), tz = (int)MathF.Floor(z / 640);
            // The tile grid is taken as 80 by 80; 0xFF marks a missing tile.
            return tz >= 0 && tx >= 0 && tz < 80 && tx < 80
                && tiles.TileAt(tz, tx) != 0xFF;
        }

        // The extra broad row and column give the last texels a right and lower corner to blend
        // towards.
        int bw = width / Broad + 1, bh = height / Broad + 1;
        var broad = new (float S, float T)[bw * bh];
        float step = Broad * texel;
        Parallel.For(0, bh, j =>
        {
            float az = z0 + j * step;
            for (int i = 0; i < bw; i++)
            {
                float ax = x0 + i * step;
                // A broad corner is filled if any point 1 m around it is on terrain; otherwise it
                // stays zero and pulls down the blend near the edge.
                if (onTerrain(ax - 1, az - 1) || onTerrain(ax + 1, az - 1)
                    || onTerrain(ax - 1, az + 1) || onTerrain(ax + 1, az + 1))
                    broad[j * bw + i] = placer.SwardBroad(ax, az);
            }
        });
        Parallel.For(0, height, j =>
        {
            int row = r0 + j / per;
            float z = z0 + (j + 0.5f) * texel;
            // Texel centres sit half a texel in, so texel 0 falls at v = 0.125 between broad
            // corners 0 and 1.
            float v = (j + 0.5f) / Broad;
            // Clamping to bh - 2 keeps j0 + 1 inside the broad array.
            int j0 = Math.Min((int)v, bh - 2);
            float ty = v - j0;
            for (int i = 0; i < width; i++)
            {
                int col = c0 + i / per;
                if (tiles.TileAt(row, col) == 0xFF) continue;
                float u = (i + 0.5f) / Broad;
                int i0 = Math.Min((int)u, bw - 2);
                float tx = u - i0;
                var (s00, t00) = broad[j0 * bw + i0];
                var (s10, t10) = broad[j0 * bw + i0 + 1];
                var (s01, t01) = broad[(j0 + 1) * bw + i0];
                var (s11, t11) = broad[(j0 + 1) * bw + i0 + 1];
                float s = Bilerp(s00, s10, s01, s11, tx, ty);
                float t = Bilerp(t00, t10, t01, t11, tx, ty);
                float fine = placer.SwardFine(x0 + (i + 0.5f) * texel, z, s, t);
                // Rounds to the nearest byte and clamps any density outside 0 to 1.
                data[j * width + i] = (byte)Math.Clamp((int)(fine * 255 + 0.5f), 0, 255);
                sums[j] += fine;
                counts[j]++;
            }
        });
        int n = counts.Sum();
        return new()
        {
            X0 = x0, Z0 = z0, Width = width, Height = height,
            TexelSize = texel, Data = data, Mean = n > 0 ? (float)(sums.Sum() / n) : 0,
        };
    }
}
