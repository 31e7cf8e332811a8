namespace I76.Game.World;

/// <summary>
/// How the terrain grid is cut into triangles, shared by the drawn mesh (<see cref="Indices"/>)
/// and the height of the drawn ground at a point (<see cref="DrawnHeight"/>) so the two always
/// agree: each square is split along the diagonal whose two ends differ less in height, so
/// ridges and valleys follow the samples. Lone spikes in the samples are flattened first
/// (<see cref="Despiked"/>).
/// </summary>
public static class TerrainTriangles
{
    /// <summary>Raw units (0.1 m) a sample must stand above or below all four neighbours to count as a spike.</summary>
    public const int SpikeRaw = 40;

    /// <summary>The raw sample at (sx, sz), or the mean of its four neighbours when it is a lone
    /// spike or pit.</summary>
    public static double Despiked(Func<int, int, int> raw, int sx, int sz)
    {
        int h = raw(sx, sz);
        int a = raw(sx - 1, sz), b = raw(sx + 1, sz), c = raw(sx, sz - 1), d = raw(sx, sz + 1);
        int lo = Math.Min(Math.Min(a, b), Math.Min(c, d)), hi = Math.Max(Math.Max(a, b), Math.Max(c, d));
        if (h - hi > SpikeRaw || lo - h > SpikeRaw) return (a + b + c + d) / 4.0;
        return h;
    }

    /// <summary>True when the square with corners h00 (x, z), h10 (x+1), h01 (z+1), h11 is split
    /// along its 00-11 diagonal.</summary>
    public static bool MainDiagonal(float h00, float h10, float h01, float h11) =>
        Math.Abs(h00 - h11) <= Math.Abs(h10 - h01);

    /// <summary>Triangle indices of a <paramref name="side"/> by <paramref name="side"/> grid of
    /// heights (row-major, z rows), wound for the engine's mesh (x right, sample z along -Z).</summary>
    public static int[] Indices(float[] heights, int side)
    {
        var idx = new int[(side - 1) * (side - 1) * 6];
        int k = 0;
        for (int z = 0; z < side - 1; z++)
            for (int x = 0; x < side - 1; x++)
            {
                int a = z * side + x, b = a + 1, c = a + side, d = c + 1;
                if (MainDiagonal(heights[a], heights[b], heights[c], heights[d]))
                {
                    idx[k++] = a; idx[k++] = c; idx[k++] = d;
                    idx[k++] = a; idx[k++] = d; idx[k++] = b;
                }
                else
                {
                    idx[k++] = a; idx[k++] = c; idx[k++] = b;
                    idx[k++] = b; idx[k++] = c; idx[k++] = d;
                }
            }
        return idx;
    }

    /// <summary>The drawn ground's height at (x, z), in sample units, on the triangle of
    /// <see cref="Indices"/> that holds the point.</summary>
    public static float DrawnHeight(Func<int, int, float> vertex, double x, double z)
    {
        int sx = (int)Math.Floor(x), sz = (int)Math.Floor(z);
        float fx = (float)(x - sx), fz = (float)(z - sz);
        float h00 = vertex(sx, sz), h10 = vertex(sx + 1, sz), h01 = vertex(sx, sz + 1), h11 = vertex(sx + 1, sz + 1);
        if (MainDiagonal(h00, h10, h01, h11))
            return fx >= fz
                ? h00 + (h10 - h00) * fx + (h11 - h10) * fz
                : h00 + (h01 - h00) * fz + (h11 - h01) * fx;
        return fx + fz <= 1f
            ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
            : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
    }
}
