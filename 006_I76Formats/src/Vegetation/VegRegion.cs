namespace I76.Formats.Vegetation;

/// <summary>
/// A vegetation region: a <see cref="Biome"/> applied over an area.
/// </summary>
/// <param name="Biome">The region's biome.</param>
/// <param name="LowGround">Whether the region counts as low ground.</param>
/// <param name="Density">A multiplier on the region's cover (default 1).</param>
public sealed record VegRegion(Biome Biome, bool LowGround = false, float Density = 1);
