namespace I76.Formats.Imaging;

/// <summary>
/// Gamma curves for the display brightness levels 1 to 10, for the palette and for the
/// Glide output.
/// </summary>
public static class MonitorBrightness
{
    /// <summary>The level used when the requested one is outside 1 to 10.</summary>
    public const int Default = 3;

    /// <summary>The display gamma the Glide ramp corrects for.</summary>
    public const double GlideGamma = 1.3;

    /// <summary>The palette gamma of each brightness level, 1 to 10.</summary>
    private static readonly double[] Gammas = [0.8, 0.9, 1, 1.2, 1.4, 1.6, 1.8, 2, 2.2, 2.5];

    /// <summary>The level itself when it is 1 to 10, otherwise the default.</summary>
    public static int Level(int level) => level < 1 || level > 10 ? Default : level;

    /// <summary>The level's palette gamma.</summary>
    public static double PaletteGamma(int level) => Gammas[Level(level) - 1];

    /// <summary>The level's palette curve: each 8-bit value raised to one over its gamma.</summary>
    public static byte[] PaletteCurve(int level)
    {
        // Dividing by a gamma above 1 lifts the midtones; at level 3 the gamma is 1 and the curve
        // is the identity.
        double Exponent = 1 / PaletteGamma(level);
        byte[] Curve = new byte[byte.MaxValue + 1];
        for (int Level = 0; Level <= byte.MaxValue; Level++)
        {
            // The tiny bias keeps exact results such as 255 from truncating to 254 through float
            // error; other values are truncated, not rounded.
            Curve[Level] = (byte)((Math.Pow(Level / (double)byte.MaxValue, Exponent) * byte.MaxValue) + 1e-9);
        }
        return Curve;
    }

    /// <summary>The 8-bit ramp that corrects for GlideGamma, rounded to nearest.</summary>
    public static byte[] GlideRamp()
    {
        byte[] Row = new byte[byte.MaxValue + 1];
        for (int I = 0; I <= byte.MaxValue; I++)
        {
            // Adding 0.5 before the byte cast rounds to nearest, unlike PaletteCurve, which
            // truncates.
            Row[I] = (byte)(Math.Pow(I / (double)byte.MaxValue, 1 / GlideGamma) * byte.MaxValue + 0.5);
        }
        return Row;
    }

    /// <summary>The palette curve followed by the Glide ramp, as one 256-entry table.</summary>
    public static byte[] CardCurve(int level)
    {
        byte[] Curve = PaletteCurve(level);
        byte[] Ramp = GlideRamp();
        byte[] Card = new byte[byte.MaxValue + 1];
        for (int I = 0; I <= byte.MaxValue; I++)
        {
            // The palette curve is applied first and its output indexes the ramp, so the card sees
            // both corrections in one lookup.
            Card[I] = Ramp[Curve[I]];
        }
        return Card;
    }
}
