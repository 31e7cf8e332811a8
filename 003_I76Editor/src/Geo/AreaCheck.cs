using System;
using System.Linq;
using System.Globalization;

namespace I76.Editor.Geo;

/// <summary>
/// The tile budget of a drawn area, reasoned about in metres so an area far from the
/// equator is not under-counted: tiles of 640 m, at most 254 of them, and no side
/// shorter than half a kilometre.
/// </summary>
public sealed record AreaCheck(double WidthKm, double HeightKm, int Cols, int Rows, bool Fits, string Message)
{
    /// <summary>The smallest side, in metres, a drawn area may have.</summary>
    public const double MinMetres = 500;
    public int Tiles => Cols * Rows;

    /// <summary>Checks a drawn box, or names what is wrong with it.</summary>
    public static AreaCheck Of(double latA, double lonA, double latB, double lonB)
    {
        // Any non-finite or out-of-range corner gets the same latitude message, even when the
        // longitude is at fault.
        if (!new[] { latA, lonA, latB, lonB }.All(double.IsFinite) || Math.Abs(latA) > 85
            || Math.Abs(latB) > 85 || Math.Abs(lonA) > 180 || Math.Abs(lonB) > 180)
            return new(0, 0, 0, 0, false, "The area has to lie between 85 degrees north and south.");

        // Scales are taken at the box centre, so a box far from the equator gets its true,
        // narrower width.
        var projection = new GeoProjection((latA + latB) / 2, (lonA + lonB) / 2);
        var width = Math.Abs(lonA - lonB) * projection.MetresPerDegLon;
        var height = Math.Abs(latA - latB) * projection.MetresPerDegLat;
        // The 0.05 slack lets a side just over a tile multiple round down: 1300 m gives ceil(2.03
        // - 0.05) = 2 columns, not 3.
        var cols = Math.Max(1, (int)Math.Ceiling(width / 640 - 0.05));
        var rows = Math.Max(1, (int)Math.Ceiling(height / 640 - 0.05));
        var size = string.Create(CultureInfo.InvariantCulture, $"{width / 1000:0.0} x {height / 1000:0.0} km");
        if (width < MinMetres || height < MinMetres)
            return new(width / 1000, height / 1000, cols, rows, false,
                $"{size}: too small, draw at least {0.5:0.0} km on each side.");
        // Both a per-side limit and the total of 254 apply; 76 x 3 = 228 fits, 16 x 16 = 256 does
        // not.
        if (cols > 76 || rows > 79 || cols * rows > 254)
            return new(width / 1000, height / 1000, cols, rows, false,
                $"{size} is {cols} x {rows} = {cols * rows} tiles: too big, a map holds {254} tiles of 640"
                + " m (about 9.6 x 10 km at most). Make the box smaller.");
        return new(width / 1000, height / 1000, cols, rows, true,
            $"{size}: {cols} x {rows} = {cols * rows} tiles of {640:0} m (of {254} at most).");
    }
}
