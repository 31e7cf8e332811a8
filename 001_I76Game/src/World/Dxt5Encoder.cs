namespace I76.Game.World;

/// <summary>
/// A plain DXT5 (BC3) encoder for RGBA8 images with their mip chains, for where the engine's own
/// compressor is not at hand. Each 4x4 block: an alpha block (two 8-bit ends, eight interpolated
/// levels, 3-bit indices) then a colour block (two RGB565 ends from the block's bounding box,
/// four levels, 2-bit indices).
/// </summary>
public static class Dxt5Encoder
{
    /// <summary>Encodes <paramref name="levels"/> mip levels of a <paramref name="width"/> x
    /// <paramref name="height"/> RGBA8 chain; <paramref name="offsetOf"/> gives each level's byte
    /// offset in <paramref name="rgba"/>. The levels are written one after another.</summary>
    public static byte[] EncodeChain(byte[] rgba, int width, int height, Func<int, int> offsetOf, int levels)
    {
        var output = new List<byte>();
        int w = width, h = height;
        for (int level = 0; level < levels; level++)
        {
            output.AddRange(Encode(rgba, offsetOf(level), w, h));
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        return [.. output];
    }

    /// <summary>One level, <paramref name="offset"/> bytes into <paramref name="rgba"/>.</summary>
    public static byte[] Encode(byte[] rgba, int offset, int width, int height)
    {
        int bw = (width + 3) / 4, bh = (height + 3) / 4;
        var o = new byte[bw * bh * 16];
        var block = new byte[64];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                // Edge blocks repeat the last row and column.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        int sx = Math.Min(bx * 4 + x, width - 1), sy = Math.Min(by * 4 + y, height - 1);
                        int s = offset + (sy * width + sx) * 4;
                        for (int c = 0; c < 4; c++) block[(y * 4 + x) * 4 + c] = s + c < rgba.Length ? rgba[s + c] : (byte)0;
                    }
                int d = (by * bw + bx) * 16;
                Alpha(block, o, d);
                Colour(block, o, d + 8);
            }
        return o;
    }

    static void Alpha(byte[] b, byte[] o, int d)
    {
        byte lo = 255, hi = 0;
        for (int i = 0; i < 16; i++) { lo = Math.Min(lo, b[i * 4 + 3]); hi = Math.Max(hi, b[i * 4 + 3]); }
        o[d] = hi; o[d + 1] = lo;
        // With a0 > a1 the levels are a0, a1 and six between; equal ends give all index 0.
        ulong bits = 0;
        for (int i = 0; i < 16; i++)
        {
            int a = b[i * 4 + 3], idx = 0;
            if (hi > lo)
            {
                int step = (int)MathF.Round((float)(hi - a) / (hi - lo) * 7); // 0 = hi .. 7 = lo
                idx = step == 0 ? 0 : step == 7 ? 1 : step + 1;
            }
            bits |= (ulong)idx << (3 * i);
        }
        for (int k = 0; k < 6; k++) o[d + 2 + k] = (byte)(bits >> (8 * k));
    }

    static ushort To565(int r, int g, int b) => (ushort)(((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));

    static (int R, int G, int B) From565(ushort c)
    {
        int r = c >> 11, g = (c >> 5) & 63, bl = c & 31;
        return ((r << 3) | (r >> 2), (g << 2) | (g >> 4), (bl << 3) | (bl >> 2));
    }

    static void Colour(byte[] b, byte[] o, int d)
    {
        int r0 = 255, g0 = 255, b0 = 255, r1 = 0, g1 = 0, b1 = 0;
        for (int i = 0; i < 16; i++)
        {
            r0 = Math.Min(r0, b[i * 4]); g0 = Math.Min(g0, b[i * 4 + 1]); b0 = Math.Min(b0, b[i * 4 + 2]);
            r1 = Math.Max(r1, b[i * 4]); g1 = Math.Max(g1, b[i * 4 + 1]); b1 = Math.Max(b1, b[i * 4 + 2]);
        }
        ushort c0 = To565(r1, g1, b1), c1 = To565(r0, g0, b0);
        // Four-colour mode needs c0 > c1; equal ends make a solid block.
        if (c0 < c1) (c0, c1) = (c1, c0);
        var e0 = From565(c0); var e1 = From565(c1);
        var pal = new (int R, int G, int B)[]
        {
            e0, e1,
            ((2 * e0.R + e1.R) / 3, (2 * e0.G + e1.G) / 3, (2 * e0.B + e1.B) / 3),
            ((e0.R + 2 * e1.R) / 3, (e0.G + 2 * e1.G) / 3, (e0.B + 2 * e1.B) / 3),
        };
        uint bits = 0;
        if (c0 != c1)
            for (int i = 0; i < 16; i++)
            {
                int best = 0, bestD = int.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    int dr = b[i * 4] - pal[k].R, dg = b[i * 4 + 1] - pal[k].G, db = b[i * 4 + 2] - pal[k].B;
                    int dist = dr * dr + dg * dg + db * db;
                    if (dist < bestD) { bestD = dist; best = k; }
                }
                bits |= (uint)best << (2 * i);
            }
        o[d] = (byte)c0; o[d + 1] = (byte)(c0 >> 8);
        o[d + 2] = (byte)c1; o[d + 3] = (byte)(c1 >> 8);
        for (int k = 0; k < 4; k++) o[d + 4 + k] = (byte)(bits >> (8 * k));
    }
}
