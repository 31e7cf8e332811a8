namespace I76.Game.Sim;

// Derived: the one "how much day"; vehicles/effects sample it (dusk->night headlights/aura).
public static class Daylight
{
    /// <summary>
    /// Night always yields 0 whatever the intensity; day intensity is clamped to 0..1.
    /// </summary>
    public static float Of(bool isDay, float intensity) => isDay ? Math.Clamp(intensity, 0f, 1f) : 0.0f;
    /// <summary>
    /// Linear from 1 at full dark to dayFloor at full day, e.g. dayFloor 0.2 and daylight 0.5 gives
    /// 0.6.
    /// </summary>
    public static float Scale(float daylight, float dayFloor) => 1f - (1f - dayFloor) * Math.Clamp(daylight, 0f, 1f);

    public static float Current { get; set; }
}
