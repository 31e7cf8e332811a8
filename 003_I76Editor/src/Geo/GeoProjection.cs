using System;

namespace I76.Editor.Geo;

/// <summary>
/// Metres east and north of a reference point, approximate but good over town-sized areas.
/// </summary>
public sealed record GeoProjection(double Lat0, double Lon0)
{
    /// <summary>
    /// Both scales are fixed at the reference latitude, so distance error grows as points move
    /// north or south of Lat0.
    /// </summary>
    public double MetresPerDegLat { get; } = LatScale(Lat0);
    public double MetresPerDegLon { get; } = LonScale(Lat0);

    /// <summary>Metres per degree of latitude at this latitude, on the WGS-84 ellipsoid.</summary>
    private static double LatScale(double lat)
    {
        var rad = lat * Math.PI / 180.0;
        return 111132.92 - 559.82 * Math.Cos(2 * rad) + 1.175 * Math.Cos(4 * rad) - 0.0023 * Math.Cos(6 * rad);
    }

    /// <summary>
    /// Metres per degree of longitude on the WGS-84 ellipsoid, shrinking roughly with the cosine of
    /// latitude; near zero at the poles.
    /// </summary>
    private static double LonScale(double lat)
    {
        var rad = lat * Math.PI / 180.0;
        return 111412.84 * Math.Cos(rad) - 93.5 * Math.Cos(3 * rad) + 0.118 * Math.Cos(5 * rad);
    }

    public (double East, double North) ToLocal(double lat, double lon) =>
        ((lon - Lon0) * MetresPerDegLon, (lat - Lat0) * MetresPerDegLat);

    /// <summary>
    /// Exact inverse of ToLocal, since both use the same two fixed scales.
    /// </summary>
    public (double Lat, double Lon) ToLatLon(double east, double north) =>
        (Lat0 + north / MetresPerDegLat, Lon0 + east / MetresPerDegLon);
}
