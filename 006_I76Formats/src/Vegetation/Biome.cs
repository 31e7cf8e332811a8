using System.Collections.Generic;
using System.Linq;

namespace I76.Formats.Vegetation;

/// <summary>
/// A biome: the per-region vegetation values of a .VEG file.
/// </summary>
public sealed record Biome
{
  /// <summary>
  /// The name.
  /// </summary>
  /// <remarks>Can be empty.</remarks>
  public required string Name { get; init; }

  /// <summary>
  /// The size of the shrub grid's cell, in world units.
  /// </summary>
  /// <remarks>4 by default.</remarks>
  public float ShrubCell { get; init; } = 4;
  /// <summary>
  /// The proportion of shrub-grid cells that get a plant, on average.
  /// </summary>
  /// <remarks>0.15 by default.</remarks>
  public float ShrubCover { get; init; } = 0.15f;
  /// <summary>
  /// The proportion of shrub-grid cells that get a plant, on average, in <see cref="VegRegion.LowGround"/> cells.
  /// </summary>
  /// <remarks>0.5 by default.</remarks>
  public float RiparianShrubCover { get; init; } = 0.5f;
  /// <summary>
  /// The size of the ground grid's cell, in world units.
  /// </summary>
  /// <remarks>2 by default.</remarks>
  public float GroundCell { get; init; } = 2;
  /// <summary>
  /// The proportion of ground-grid cells that get a plant, on average.
  /// </summary>
  /// <remarks>0.3 by default.</remarks>
  public float GroundCover { get; init; } = 0.3f;
  /// <summary>
  /// The proportion of ground-grid cells that get a plant, on average, in <see cref="VegRegion.LowGround"/> cells.
  /// </summary>
  /// <remarks>0.4 by default.</remarks>
  public float RiparianGroundCover { get; init; } = 0.4f;

  /// <summary>
  /// The width of the riparian band.
  /// </summary>
  /// <remarks>3.5 by default.</remarks>
  public float RiparianBand { get; init; } = 3.5f;
  /// <summary>
  /// The size of the spatial-noise feature, in world units.
  /// </summary>
  /// <remarks>60 by default.</remarks>
  public float PatchScale { get; init; } = 60;
  /// <summary>
  /// How patchy the cover is.
  /// </summary>
  /// <remarks>0.8 by default.</remarks>
  public float Patchiness { get; init; } = 0.8f;

  /// <summary>
  /// The sward value.
  /// </summary>
  /// <remarks>0 by default.</remarks>
  public float Sward { get; init; }
  /// <summary>
  /// The size of the tuft clumps.
  /// </summary>
  /// <remarks>0 by default.</remarks>
  public float TuftClump { get; init; }
  /// <summary>
  /// How clumpy the tufts are.
  /// </summary>
  /// <remarks>0.6 by default.</remarks>
  public float TuftClumpiness { get; init; } = 0.6f;
  /// <summary>
  /// The tumbleweeds.
  /// </summary>
  /// <remarks>0 by default.</remarks>
  public float Tumbleweeds { get; init; }

  /// <summary>
  /// The shrub species.
  /// </summary>
  public required BiomeSpecies[] Shrubs { get; init; }
  /// <summary>
  /// The ground species.
  /// </summary>
  public required BiomeSpecies[] Ground { get; init; }

  /// <summary>
  /// All the species, from both layers.
  /// </summary>
  public IEnumerable<BiomeSpecies> All => Shrubs.Concat(Ground);
}
