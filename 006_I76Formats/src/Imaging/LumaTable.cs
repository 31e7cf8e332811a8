namespace I76.Formats.Imaging;

/// <summary>
/// Luminance ramps and the shadow colour derived from a palette and its shading table.
/// </summary>
public static class LumaTable
{
    /// <summary>Palette index of the shadow colour.</summary>
    public const int ShadowIndex = 254;

    /// <summary>
    /// A 32-step ramp: the brightest palette entry's luminance as the shading table maps it at
    /// each step, relative to its own luminance and raised to the power 1.4.
    /// </summary>
    public static byte[] Build(Palette palette, byte[] lum)
    {
        double Luma(int j)
        {
            (byte R, byte G, byte B) = palette[j];
            // The weights are stored as float constants before widening, so they are not exactly
            // 0.59, 0.30 and 0.11.
            return (G * (double)0.59f) + (R * (double)0.30f) + (B * (double)0.11f);
        }
        int Brightest = 0;
        float Peak = -1;
        // The search stops before 255, so the last entry can never be the brightest; ties keep the
        // lower index.
        for (int Candidate = 0; Candidate < 255; Candidate++)
        {
            if (Luma(Candidate) > Peak)
            {
                int Bright = Candidate;
                Peak = (float)Luma(Candidate);
                Brightest = Bright;
            }
        }
        byte[] Table = new byte[32];
        for (int I = 0; I < 32; I++)
        {
            int K = ((31 - I) * 256) + Brightest;
            // When the table is too short the peak itself is used, giving 1^1.4 * Peak; a Peak of
            // zero would divide by zero.
            float Base = (float)(Math.Pow((K < lum.Length ? Luma(lum[K]) : Peak) / Peak, 1.4) * Peak);
            Table[I] = (byte)Math.Clamp((int)Base, 0, 255);
        }
        return Table;
    }

    /// <summary>The shadow entry's colour scaled by the table's first step, as fractions of one.</summary>
    public static (float R, float G, float B) ShadowColour(Palette palette, byte[] table)
    {
        (byte R, byte G, byte B) = palette[ShadowIndex];
        // Integer arithmetic up to the last division: an R of 200 with table[0] of 128 gives
        // 25600/255 = 100, then 100/255f, about 0.392.
        float C(int f) => f * table[0] / 255 / 255f;
        return (C(R), C(G), C(B));
    }
}
