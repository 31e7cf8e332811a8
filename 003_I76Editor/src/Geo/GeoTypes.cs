namespace I76.Editor.Geo;

/// <summary>Which game an imported map is built for.</summary>
public enum GeoGame { I76, Nitro, Both }

#if GEO_TYPES_DUPLICATES
/// <summary>Progress stages of a real-world import.</summary>
public enum GeoStage { Checking, Terrain, Roads, Building, Writing, Done }
#endif

/// <summary>Ground height at a latitude/longitude.</summary>
public interface IElevation
{
    /// <summary>
    /// Returns the ground height at a latitude and longitude in degrees.
    /// </summary>
    double At(double lat, double lon);
}

#if GEO_TYPES_DUPLICATES
/// <summary>Result of a map data query.</summary>
public enum OverpassOutcome { Ok, Busy, TimedOut, Bad }
#endif
