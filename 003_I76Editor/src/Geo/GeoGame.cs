namespace I76.Editor.Geo;

/// <summary>Which game an imported map is built for.</summary>
public enum GeoGame { I76, Nitro, Both }

/// <summary>Ground height at a latitude/longitude.</summary>
public interface IElevation
{
    /// <summary>
    /// Returns the ground height at a latitude and longitude in degrees.
    /// </summary>
    double At(double lat, double lon);
}
