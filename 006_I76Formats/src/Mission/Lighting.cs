using System.Numerics;

namespace I76.Formats.Mission;

/// <summary>One time-of-day light setting.</summary>
public sealed record LightPreset(int Index, int Type, string Sprite, float ZenithAngle, float Intensity, float Ambient)
{
    /// <summary>
    /// Type 1 marks day presets; the night presets in the table use type 2.
    /// </summary>
    public bool IsDay => Type == 1;

    /// <summary>
    /// The angle is measured from straight up: 0 gives (0, 1, 0), and π/2 lies along +X.
    /// </summary>
    public Vector3 Direction => new(MathF.Sin(ZenithAngle), MathF.Cos(ZenithAngle), 0f);
}

/// <summary>
/// The eight-preset light table, the hour mapping, and the horizon-quad floor offset.
/// </summary>
public static class Lighting
{
    /// <summary>
    /// Eight presets, one per three-hour band; the index must match the array position, because
    /// ForHour selects by position.
    /// </summary>
    public static readonly LightPreset[] Presets =
    [
        new(0, 2, "sun0.bmp", 3.809237f, 1f, 0.12f),
        new(1, 1, "sun0.bmp", 0.52117956f, 1f, 0.45f),
        new(2, 1, "sun0.bmp", 2.0815253f, 1f, 0.45f),
        new(3, 1, "sun0.bmp", 2.0403274f, 1.1f, 0.35f),
        new(4, 1, "sun0.bmp", 2.2251287f, 0.9f, 0.26f),
        new(5, 2, "sun0.bmp", 1.9696302f, 1f, 0.2f),
        new(6, 2, "sun0.bmp", 0f, 1f, 0.09f),
        new(7, 2, "sun0.bmp", 3.809237f, 1f, 0.12f),
    ];

    /// <summary>
    /// These are never assigned here, so they stay 0.
    /// </summary>
    public static readonly float FadeA;
    public static readonly float FadeB;

    /// <summary>partOfTheDay = (hour+2)%24*8/24.</summary>
    public static LightPreset ForHour(int hour) => Presets[((hour + 2) % 24 + 24) % 24 * 8 / 24];

    /// <summary>The quad's world y: −((Radius − 0.8·far)/far)·camY − camY. It tracks camera
    /// height.</summary>
    public static float HorizonFoot(float camY, float far = 600f)
        => -((HorizonList.Radius - 0.8f * far) / far) * camY - camY;

    /// <summary>Horizon height at panel angle rho: the camera height plus the foot scaled
    /// by rho/Radius.</summary>
    public static float HorizonCone(float camY, float rho, float far = 600f)
        => camY + HorizonFoot(camY, far) * rho / HorizonList.Radius;
}

/// <summary>
/// Night spotlight falloff: a cone term (1+dot/(|rel|+0.5))/2 raised to Exponent, times
/// 1/(K·d²+1) distance attenuation.
/// </summary>
public static class NightSpot
{
    public const float Range = 20f;
    public const float Exponent = 18f;
    public const float K = 0.0025f;

    private static float Cone(Vector3 toPoint, Vector3 forward, float exponent)
    {
        // The +0.5 keeps the divisor nonzero when the point sits on the lamp; the result is 0
        // facing away and 1 dead ahead.
        float cos = (1f + Vector3.Dot(toPoint, forward) / (toPoint.Length() + 0.5f)) * 0.5f;
        // The cutoff keeps Pow away from zero and negative bases and trims faint tails to 0.
        return cos > 0.001f ? MathF.Pow(cos, exponent) : 0f;
    }

    /// <summary>
    /// For example, at distance 20 (the Range), d² = 400 and the attenuation is 1/(1 + 1) = 0.5.
    /// </summary>
    private static float Attenuation(float d2) => 1f / (K * d2 + 1f);

    /// <summary>Spotlight strength at origin from a lamp at pos facing forward.</summary>
    public static float Strength(Vector3 origin, Vector3 pos, Vector3 forward)
        => Cone(origin - pos, forward, Exponent) * Attenuation(Vector3.DistanceSquared(origin, pos));

    /// <summary>Irradiance at a vertex: the cone and attenuation, scaled by how much the
    /// normal faces against the forward, times 1.25.</summary>
    public static float AtVertex(Vector3 v, Vector3 normal, Vector3 pos, Vector3 forward)
    {
        float facing = -Vector3.Dot(forward, normal);
        // Surfaces facing the same way as the lamp get nothing.
        if (facing <= 0f) return 0f;
        return Cone(v - pos, forward, Exponent) * Attenuation(Vector3.DistanceSquared(v, pos)) * facing * 1.25f;
    }

    /// <summary>The strongest light at c as a normalized shadow direction, or null when none
    /// exceeds 1.5 times intensity. Lights less than 25 above the ground are lifted by 25.</summary>
    public static Vector3? ShadowLight(Vector3 c, IEnumerable<(Vector3 Pos, Vector3 Forward)> lights,
        Func<float, float, float> ground, float intensity)
    {
        float best = 0f, bestIrrad = 0f;
        Vector3 pos = default;
        foreach (var (p0, fwd) in lights)
        {
            var p = p0;
            // The cone direction still uses the unlifted p0; only the attenuation and the returned
            // position use the lifted point.
            if (p0.Y - ground(p0.X, p0.Z) < 25f) p.Y += 25f;
            var to = p0 - c;
            float cos = (Vector3.Dot(-fwd, to) / MathF.Max(to.Length(), 1e-6f) + 1f) * 0.5f;
            float irrad = cos > 0.001f ? MathF.Pow(cos, 4.5f) : 0f;
            float g = irrad * Attenuation(Vector3.DistanceSquared(p, c));
            if (g > best) { best = g; bestIrrad = irrad; pos = p; }
        }
        if (best <= intensity * 1.5f) return null;
        // The light point is lowered by 15 times the cone term before normalizing, which tilts the
        // shadow for strongly lit points.
        return Vector3.Normalize(pos - c - new Vector3(0f, bestIrrad * 15f, 0f));
    }
}
