using System;

namespace I76.Editor.Geo;

/// <summary>
/// The standard slippy-map tile grid: 256 px web-mercator tiles, plus the round
/// trips between a latitude and longitude, a tile and a place.
/// </summary>
public static class Slippy
{
    /// <summary>The Mercator latitude limit, same number as tile.openstreetmap.org uses.</summary>
    public const double MaxLat = 85.0511287798;

    public static (double X, double Y) ToTile(double lat, double lon, int zoom)
    {
        // Clamping keeps tan and 1/cos finite; at the poles y would otherwise run to infinity.
        lat = Math.Clamp(lat, -MaxLat, MaxLat);
        var n = Math.Pow(2, zoom);
        var rad = lat * Math.PI / 180;
        // Example: lon 0 at zoom 1 gives x = 1, the middle of a two-tile row.
        var x = (lon + 180) / 360 * n;
        var y = (1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2 * n;
        return (x, y);
    }

    public static (double Lat, double Lon) FromTile(double x, double y, int zoom)
    {
        var n = Math.Pow(2, zoom);
        var lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180 / Math.PI;
        var lon = x / n * 360 - 180;
        return (lat, lon);
    }

    /// <summary>
    /// The biggest zoom, from 17 down to 3 at the least, at which a longitude span
    /// drawn with tiles of `tilePixels` comes out no wider than `pixels`.
    /// </summary>
    public static int ZoomToFit(double degLon, double pixels, double tilePixels = 256)
    {
        // Zoom 3 is returned even when the span is still too wide there.
        for (var z = 17; z > 3; z--)
            if (degLon / 360 * Math.Pow(2, z) * tilePixels <= pixels) return z;
        return 3;
    }

    /// <summary>Wraps any longitude into [-180, 180).</summary>
    public static double WrapLon(double lon)
    {
        // C# % keeps the sign of the dividend, so negative results are lifted by 360. Example:
        // -190 becomes 170.
        lon = (lon + 180) % 360;
        if (lon < 0) lon += 360;
        return lon - 180;
    }
}
