using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>One plant planted in the world — the row the <c>.veg</c> file stores. <c>Phase</c> offsets the sway so a field does not move in step.</summary>
public readonly record struct PlantInstance(int Species, int Variant, Vector3 Position, float Yaw, float Scale, float Phase);
