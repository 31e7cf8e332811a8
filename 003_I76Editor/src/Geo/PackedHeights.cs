namespace I76.Editor.Geo;

/// <summary>
/// Heights packed into 12-bit counts of a tenth of a metre above an offset
/// (the lowest height less <see cref="LowMargin"/>). A span, margins included,
/// over 409.5 metres is scaled down to fit.
/// </summary>
public sealed record PackedHeights(
    ushort[] Raw,
    double MinMetres,
    double MaxMetres,
    double OffsetMetres,
    double Scale)
{
    /// <summary>Metres left below the lowest height.</summary>
    public const double LowMargin = 10.0;

    /// <summary>Metres left above the highest height.</summary>
    public const double HighMargin = 15.0;

    public bool Compressed => Scale < 1;

    public static PackedHeights Pack(IReadOnlyList<double> metres)
    {
        // With an empty list these sentinels remain, and the offset and span come from them.
        var vOrg = double.MaxValue;
        var vMax = double.MinValue;
        foreach (var m in metres)
        {
            vOrg = Math.Min(vOrg, m);
            vMax = Math.Max(vMax, m);
        }

        double low = vOrg - LowMargin;
        // The span includes both margins: heights 100 to 400 give low 90 and span 325, which is
        // 3250 tenths and fits unscaled.
        double span = vMax + HighMargin - low;
        // 409.5 m is 4095 tenths, the largest 12-bit count. A 819 m span gives scale 0.5, so each
        // count is then 0.2 m.
        double scale = span > 409.5 ? 409.5 / span : 1.0;
        var raw = new ushort[metres.Count];
        for (int i = 0; i < raw.Length; i++)
            raw[i] = (ushort)Math.Clamp((int)Math.Round((metres[i] - low) * scale / 0.1), 0, 4095);
        return new PackedHeights(raw, vOrg, vMax, low, scale);
    }
}
