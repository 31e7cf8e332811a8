using System;

namespace I76.Game.Sim;

/// <summary>
/// Filament lamps in the modern look: a lamp switched on warms up to full and fades out when
/// switched off, rather than snapping; the head lamps slower than the small rear ones, and
/// redder while they are dim.
/// </summary>
public static class LampRamp
{
    /// <summary>The setting (lamp_ramp); off, every lamp snaps.</summary>
    public static bool Setting { get; set; } = true;

    public static bool Enabled => Setting;

    /// <summary>Seconds for a head lamp, and for a rear lamp, to close most of the way (1 - 1/e).</summary>
    public const float HeadSeconds = 0.12f, RearSeconds = 0.05f;

    public static float Head(float level, float target, float dt) => Ease(level, target, dt, HeadSeconds);

    public static float Rear(float level, float target, float dt) => Ease(level, target, dt, RearSeconds);

    private static float Ease(float level, float target, float dt, float seconds)
    {
        float next = target + (level - target) * MathF.Exp(-Math.Max(dt, 0f) / seconds);
        // The last thousandth snaps, so a ramp ends at its target.
        return MathF.Abs(next - target) < 1e-3f ? target : next;
    }

    /// <summary>The colour a filament at this level gives, as factors on the lamp's own colour:
    /// white at full, red-orange as it dims.</summary>
    public static (float R, float G, float B) Warmth(float level)
    {
        float l = Math.Clamp(level, 0f, 1f);
        return (1f, 0.6f + 0.4f * l, 0.3f + 0.7f * l);
    }
}

/// <summary>How strong the lamps' halos are, in percent of the usual (lamp_halo; 65 unless set).</summary>
public static class LampHalo
{
    public const int Default = 65;

    public static int Percent { get; set; } = Default;

    public static float Factor => Percent / 100f;

    /// <summary>The file's value; anything that isn't a percent from 0 to 200 is the default.</summary>
    public static int Parse(string text) => int.TryParse(text, out int p) && p is >= 0 and <= 200 ? p : Default;
}
