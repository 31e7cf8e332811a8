namespace I76.Net.Hud;

/// <summary>
/// A plain rectangle in logical pixels - the currency the scene builders and
/// renderers trade in. Zero engine dependencies, so the arithmetic that decides
/// what goes where is testable without a window or a device.
/// </summary>
public readonly record struct HudRect(float X, float Y, float W, float H)
{
/// <summary>X + <see cref="W"/>.</summary>
public float Right => X + W;

/// <summary>Y + <see cref="H"/>.</summary>
public float Bottom => Y + H;
}
