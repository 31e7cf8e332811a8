using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>The two layers plants are placed in: shrubs on a coarse grid, ground cover on a fine one.</summary>
public enum VegLayer { Shrub, Ground }

/// <summary>
/// One species of a <see cref="Biome"/> and how the placer weighs it: its share (Weight), the
/// steepest slope it stands (MaxSlope), its liking for rocky ground (Rocky, -1..1), for the
/// water's edge (Riparian, -1..1) and for roadsides (Roadside, 0..1), the clump size of its patches
/// (Clump, 0 for none), how it fares on rough ground (Rough, a factor) and how readily it forms
/// thickets (Motte, 0..1).
/// </summary>
public sealed record BiomeSpecies(string Id, float Weight, float Rocky, float MaxSlope, float RedianRadiusPx = 0f,
    float Riparian = 0f, float Roadside = 0f, float Motte = 0f, float Clump = 0f, float Rough = 1f, float Overgraze = 0f);

/// <summary>A cell of the 8 x 4 foliage atlas; the value is the cell's index, row by row.</summary>
public enum AtlasCell
{
    Bark, Blade, Grass, GrassTuft, Panicle, Forb, DeadLeaves, PineSpray,
    Creosote, Mesquite, Cholla, PadSkin, AgaveBlade, OcotilloLeaf, Candelilla, YuccaFlowers,
    Buffalograss, Horsemint, IndianBlanket, PricklyPoppy, RedFlowers, Saltbush, SandSage, ShinOak,
    GrayOak, Tamarisk, Tumbleweed, Willow, Pickleweed,
}

/// <summary>Whether a skeleton segment is a branch (wood) or a joint between pads.</summary>
public enum SegmentKind { Branch, Joint }

/// <summary>A tapered piece of a plant skeleton from A (radius Ra) to B (radius Rb), at branching
/// depth Depth, with the turtle's left vector as its side.</summary>
public readonly record struct Segment(Vector3 A, Vector3 B, float Ra, float Rb, int Depth, SegmentKind Kind, Vector3 Side);
