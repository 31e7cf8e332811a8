using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>The three instance tiers and the bands where they meet.</summary>
public static class TierBands
{
    /// <summary>
    /// Tiers are bit flags so an instance can be drawn in several at once.
    /// </summary>
    public const int Full = 1, Middle = 2, Far = 4;

    /// <summary>Half the crossover band: a fifth of the boundary, at least 1.5 m.</summary>
    public static float HalfWidth(float boundary) => MathF.Max(1.5f, 0.2f * boundary);

    /// <summary>The crossover band around a boundary.</summary>
    public static (float Near, float Far) Band(float boundary)
    {
        float hw = HalfWidth(boundary);
        return (boundary - hw, boundary + hw);
    }

    /// <summary>The tier bits an instance is drawn in at the distance: tiers overlap across each band, widened
    /// by the slack.</summary>
    public static int Tiers(float d, float mid, float far, float slack = 0)
    {
        var midBand = Band(mid);
        var farBand = Band(far);
        // Inside a band both neighbouring tiers are set, so they can cross-fade instead of
        // popping.
        return (d < midBand.Far + slack ? Full : 0) | (d >= midBand.Near - slack && d < farBand.Far + slack ? Middle : 0)
            | (d >= farBand.Near - slack ? Far : 0);
    }

    /// <summary>Where the tiers meet across a span, read at its NEAR and FARTHEST distances, so the tiers
    /// follow the span rather than the point.</summary>
    public static int TiersBetween(float near, float farthest, float mid, float far)
    {
        var midBand = Band(mid);
        var farBand = Band(far);
        int tiers = 0;
        if (near < midBand.Far) tiers |= Full;
        // Middle is set when any part of the span reaches the mid band and the near end is still
        // before the far band.
        if (farthest >= midBand.Near && near < farBand.Far) tiers |= Middle;
        if (farthest >= farBand.Near) tiers |= Far;
        return tiers;
    }

    public static float Progress(float d, float boundary)
    {
        var (near, far) = Band(boundary);
        // With mid = 20, the band is 16 to 24, so d = 20 gives t = 0.5.
        float t = Math.Clamp((d - near) / (far - near), 0, 1);
        return t * t * (3 - 2 * t);                                       // smoothstep across the band
    }
}
