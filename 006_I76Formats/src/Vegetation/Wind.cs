using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>The wind: a breeze strength, a travelling gust front and a fixed direction.</summary>
public static class Wind
{
    public const float Breeze = 1.2f;

    /// <summary>A gust factor between 0.1 and 1 that travels along the given distance.</summary>
    public static float Front(float t, float along) => 0.55f + 0.45f * MathF.Sin(t * 0.45f - along * 0.035f);

    /// <summary>Direction only; the caller multiplies by its composed strength.</summary>
    public static readonly Vector2 Direction = Vector2.Normalize(new(0.8f, -0.6f));
}
