namespace I76.Formats.Vegetation;

/// <summary>
/// Per-mission terrain-vegetation placement tunables: an overall density, shrub and
/// ground clearances from roads, objects and lines, a level value, a low-ground flag
/// and a roadside band width.
/// </summary>
public sealed record VegetationParams
{
    /// <summary>
    /// As a record, two instances compare equal when every property matches, defaults included.
    /// </summary>
    public float Density { get; init; } = 1.0f;
    public float ShrubRoadClearance { get; init; } = 2.5f;
    public float GroundRoadClearance { get; init; } = 0.8f;
    public float ShrubObjectClearance { get; init; } = 2.5f;
    public float GroundObjectClearance { get; init; } = 0.8f;
    public float ShrubLineClearance { get; init; } = 1.5f;
    public float GroundLineClearance { get; init; } = 0.3f;
    /// <summary>
    /// Integer literal 2 converts implicitly to float, so the default is 2.0f like the other float
    /// settings.
    /// </summary>
    public float LowLevel { get; init; } = 2;

    public bool LowGround { get; init; } = true;

    public float RoadsideBand { get; init; } = 8.0f;
}
