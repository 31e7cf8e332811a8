namespace I76.Formats.Vegetation;

/// <summary>Mission terrain to the vegetation rule — a seam, so the placement logic is testable on a synthetic grid.</summary>
public interface IVegTerrain
{
    /// <summary>
    /// All queries use world X/Z as doubles.
    /// </summary>
    bool Has(double x, double z);           // a split cell with real ground under it
    float Height(double x, double z);        // the mesh height
    float Slope(double x, double z);        // 0 = level, 1 = vertical
    bool Open(double x, double z);          // in the world — not void, wall or safety fence
    // The optional signals below gate ground cover (grass, clover) without blanketing the
    // whole map: low brush stays off scenery, broken ground, dirt tracks, dead pockets and
    // the road, which already carry their own debris between vertical blockers.
    float Ground(double x, double z) => Height(x, z);   // the authored low terrain height; Height can inherit a young ramp top
    /// <summary>
    /// The defaults mark nowhere as rough or road, which leaves ground cover ungated.
    /// </summary>
    bool Rough(double x, double z) => false;            // uneven as well as steep: edges, piles, splinters or sawtooth steps
    bool RoadSurface(double x, double z) => false;      // direct tileset road texture, edge fades excluded
}

/// <summary>Shared terrain-surface classifiers — the brush/turf rule the viewer and CLI agree on.</summary>
public static class VegSurface
{
    /// <summary>Detects the road family across stock and replacement tilesets, including parking-lot texture families.</summary>
    public static bool IsRoad(int sample) => ((sample >> 13) & 0x7) is 2 or 3 or 4 or 6 or 7;
}
