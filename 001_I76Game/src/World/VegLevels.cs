using System;
using I76.Formats.Vegetation;

namespace I76.Game.World;

/// <summary>
/// The two fixed vegetation distance-level profiles, and the near-player lamp reach
/// that both are measured against.
///
/// <see cref="For"/> pushes each profile's shrub and forb fades out so they land
/// <see cref="LampMargin"/> past the lamp reach.
/// </summary>
public static class VegLevels
{
    /// <summary>The guaranteed margin between the lamp's reach and every fade.</summary>
    public const float LampMargin = 20f;

    /// <summary>
    /// The falloff fraction, relative to its value at Near, below which a light counts as no longer
    /// reaching the ground.
    /// </summary>
    public const float VisibleShare = 0.07f;
    public const float Near = 8f;
    public const float NoFar = 100000f;

    /// <summary>The distance at which vegetation must appear for a given lamp reach.</summary>
    public static float BushAppear(float lampReach) => lampReach + LampMargin;

    /// <summary>The distance at which a spot's <see cref="Falloff"/> has dropped to
    /// <see cref="VisibleShare"/> of its value at <see cref="Near"/>, found by
    /// bisection between <see cref="Near"/> and <paramref name="range"/>.</summary>
    public static float VisibleReach(float range, float attenuation)
    {
        // The falloff decreases with distance over Near..range, so one threshold crossing exists
        // and bisection can home in on it.
        float target = VisibleShare * Falloff(Near, range, attenuation);
        float lo = Near, hi = range;
        // Forty halvings of a 102 m span leave an interval far below float precision; lo always
        // stays on the still-visible side.
        for (int iter = 0; iter < 40; iter++)
        {
            float mid = 0.5f * (lo + hi);
            if (Falloff(mid, range, attenuation) > target) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>A light's falloff at distance <paramref name="d"/>: the smooth range
    /// window <c>(1 - (d/range)^4)^2</c> times <c>d^-attenuation</c>.</summary>
    public static float Falloff(float d, float range, float attenuation)
    {
        // Squaring twice gives (d/range)^4 without a Pow call.
        float ratio = d / range;
        ratio *= ratio;
        ratio *= ratio;
        // Clamped so distances past range give zero rather than a negative window that squaring
        // would turn positive again.
        float window = MathF.Max(1f - ratio, 0f);
        // The 0.0001 floor keeps d^-attenuation finite at d = 0.
        return window * window * MathF.Pow(MathF.Max(d, 0.0001f), -attenuation);
    }

    /// <summary>The chase lamp's usable reach: a 110 m range with a 0.6 attenuation,
    /// solved through <see cref="VisibleReach"/>.</summary>
    public static float LampReach => VisibleReach(range: 110f, attenuation: 0.6f);

    /// <summary>One distance-level profile.</summary>
    public sealed record Level(
        float Density,
        float ShrubFade, float ShrubEnd,
        float ForbFade, float ForbEnd,
        float GrassFade,
        float GrassEnd,
        float ShadowRange,
        float ShrubMid, float ShrubFar,
        float GroundMid, float GroundFar,
        float ShadeFade, float ShadeEnd)
    {
        /// <summary>The outer edge of the ground band: the larger of the forb and grass ends.</summary>
        public float GroundEnd => MathF.Max(ForbEnd, GrassEnd);
    }

    /// <summary>Both levels: level 2 and above use <see cref="High"/>, lower levels <see cref="Low"/>.</summary>
    public static readonly Level Low = new Level(
        0.6f,
        ShrubFade: 130f, ShrubEnd: 170f, ForbFade: 130f, ForbEnd: 170f,
        GrassFade: 35f, GrassEnd: 50f, ShadowRange: 0f, ShrubMid: 20f, ShrubFar: 50f,
        GroundMid: 9f, GroundFar: 22f, ShadeFade: 35f, ShadeEnd: 50f);
    public static readonly Level High = new Level(
        1.0f,
        ShrubFade: 190f, ShrubEnd: 250f, ForbFade: 190f, ForbEnd: 250f,
        GrassFade: 60f, GrassEnd: 85f, ShadowRange: 60f, ShrubMid: 30f, ShrubFar: 70f,
        GroundMid: 12f, GroundFar: 35f, ShadeFade: 55f, ShadeEnd: 75f);

    /// <summary>The profile for one level, with the shrub and forb fade/end pairs
    /// pushed out so each fade lands at least <see cref="LampMargin"/> past the
    /// lamp reach. At night the shrub far edge is moved out to <see cref="NoFar"/>.</summary>
    public static Level For(int level, float lampReach, bool night = false)
    {
        var d = level >= 2 ? High : Low;
        float target = BushAppear(lampReach);
        // Only ever pushes out: a profile whose fade already lies past the target is left
        // unchanged, so a short lamp reach never pulls fades in.
        float shift = MathF.Max(0f, target - d.ShrubFade);
        float forbShift = MathF.Max(0f, target - d.ForbFade);
        // Fade and end move by the same shift, so the fade band keeps its width (60 m in High, 40
        // m in Low).
        d = d with
        {
            ShrubFade = d.ShrubFade + shift, ShrubEnd = d.ShrubEnd + shift,
            ForbFade = d.ForbFade + forbShift, ForbEnd = d.ForbEnd + forbShift,
        };
        if (night)
            // A distance above every tier's own far reach, so nothing ever fades.
            d = d with { ShrubFar = NoFar };
        return d;
    }

    /// <summary>The far edge of a shadow band starting at <paramref name="start"/>:
    /// the fixed point of <c>start + HalfWidth(far)</c>, iterated eight times from
    /// <paramref name="start"/>.</summary>
    public static float FarFrom(float start)
    {
        // Starting at start and adding the half width of the current estimate; eight passes
        // suffice when HalfWidth changes slowly with distance.
        float far = start;
        for (int k = 0; k < 8; k++)
            far = start + TierBands.HalfWidth(far);
        return far;
    }

    /// <summary>The tumbleweed spawn radius: the level's own range from
    /// <c>TumbleweedField.RangeFor</c>, extended to the lamp's appear distance
    /// plus 45 m when that is larger.</summary>
    public static float TumbleRange(int level, float lampReach) =>
        MathF.Max(TumbleweedField.RangeFor(level), BushAppear(lampReach) + 45f);
}
