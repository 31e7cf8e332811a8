namespace I76.Editor;

/// <summary>One of the eight surface types, with the colour the surface map shows it in.</summary>
public sealed record SurfaceInfo(int Id, string Name, string Tip, byte R, byte G, byte B);

/// <summary>
/// The surface type of a sample: bits 13-15 of its raw value. The map's own table gives each type
/// its tyre grip, rolling and sounds; roads stamp types 2-4 and junction pieces 6-7
/// (<see cref="Roads.RoadSurface.Nibble"/>, <see cref="Intersections.Junctions.SurfaceNibble"/>).
/// </summary>
public static class SurfaceTypes
{
    public static readonly IReadOnlyList<SurfaceInfo> All =
    [
        new(0, "Ground", "Open ground", 150, 120, 70),
        new(1, "Ground 2", "Open ground, the map's second kind", 110, 140, 60),
        new(2, "Asphalt", "What an asphalt road stamps", 70, 70, 80),
        new(3, "Dirt road", "What a dirt road stamps", 190, 140, 80),
        new(4, "Planks", "What a plank road stamps", 150, 90, 40),
        new(5, "Rough", "Uneven ground", 200, 60, 50),
        new(6, "Asphalt piece", "Under an asphalt junction piece", 40, 90, 200),
        new(7, "Road piece", "Under a dirt or plank junction piece", 120, 80, 200),
    ];

    /// <summary>The surface type of a raw sample.</summary>
    public static int Of(ushort sample) => sample >> 13 & 7;
}
