namespace I76.Editor.Geo;

/// <summary>
/// The placement between a latitude/longitude box and an empty map: how many
/// 640-metre tiles the box covers on the 80 x 80 world grid, and where they sit.
///
/// A map holds at most 254 tiles, at most 76 columns and 79 rows; a larger box
/// is cropped about its centre. Placement starts at column 4 and ends at row 78.
/// </summary>
/// <param name="Col0">First placed column (<see cref="FirstCol"/>).</param>
/// <param name="Row0">First placed row: always 79 - Rows, so the plan ends at <see cref="LastRow"/>.</param>
/// <param name="BoxWidth">Requested box size in metres, before any crop.</param>
/// <param name="CropNote">Non-null when the request did not fit and was shrunk.</param>
public sealed record GeoGrid(
    GeoProjection Projection,
    int Cols,
    int Rows,
    int Col0,
    int Row0,
    double BoxWidth,
    double BoxHeight,
    string? CropNote)
{
    /// <summary>World-map tile edge.</summary>
    public const double TileMetres = 640.0;

    /// <summary>Tiles this plan may occupy.</summary>
    public const int MaxTiles = 254;

    /// <summary>Last row a plan may occupy.</summary>
    public const int LastRow = 78;

    /// <summary>First placed column.</summary>
    public const int FirstCol = 4;

    /// <summary>Forgive this much of a tile when counting tiles, so a box a sliver
    /// over a whole number of tiles does not cost an extra one.</summary>
    public const double Tolerance = 0.05;

    public double Width => Cols * TileMetres;

    public double Height => Rows * TileMetres;

    public int Tiles => Cols * Rows;

    /// <summary>World X at local metres x, from the grid's west edge (Col0*640).</summary>
    public double WorldX(double x) => Col0 * TileMetres + x;

    /// <summary>World Z at local metres z, from the grid's north edge (Row0*640).</summary>
    public double WorldZ(double z) => Row0 * TileMetres + z;

    /// <summary>
    /// Chooses the grid for a box between two corner coordinates (order unimportant).
    ///
    /// Tile counts forgive <see cref="Tolerance"/> of a tile. A box over
    /// <see cref="MaxTiles"/> tiles, 76 columns or 79 rows is cropped about its
    /// centre, one column or row at a time from the larger side.
    /// </summary>
    public static GeoGrid Plan(double latA, double lonA, double latB, double lonB)
    {
        double centreLat = (latA + latB) / 2;
        double centreLon = (lonA + lonB) / 2;
        var projection = new GeoProjection(centreLat, centreLon);

        double width0 = Math.Abs(lonA - lonB) * projection.MetresPerDegLon;
        double height0 = Math.Abs(latA - latB) * projection.MetresPerDegLat;

        // Subtracting Tolerance before Ceiling: 3.04 tiles counts as 3, while 3.06 counts as 4.
        // Max(1, ...) gives a zero-size box one tile.
        int cols = Math.Max(1, (int)Math.Ceiling(width0 / TileMetres - Tolerance));
        // Same tolerance rule as for columns; rows count north–south.
        int rows = Math.Max(1, (int)Math.Ceiling(height0 / TileMetres - Tolerance));

        string? note = null;
        if (cols * rows > MaxTiles || cols > 76 || rows > 79)
        {
            int wantedCols = cols, wantedRows = rows;
            // Trims the larger side first, so the box keeps roughly its shape. Example: 20 x 20 =
            // 400 goes down one column or row at a time, alternating, until 16 x 15 = 240 fits.
            while (cols * rows > MaxTiles || cols > 76 || rows > 79)
            {
                // On a tie, columns are cut first.
                if (cols >= rows) cols--;
                else rows--;
            }
            note = $"the box needs {wantedCols} x {wantedRows} = {wantedCols * wantedRows} tiles but a map holds at most {MaxTiles} (and fits the 80 x 80 grid): cropped to the centred {cols} x {rows} = {cols * rows}";
        }

        int col0 = FirstCol;
        // Anchors the last row at LastRow: 10 rows give row0 = 69, covering rows 69..78.
        int row0 = (LastRow + 1) - rows;
        return new GeoGrid(projection, cols, rows, col0, row0, width0, height0, note);
    }

    /// <summary>
    /// Geographic coordinates to map metres. Local metres are from the
    /// west-north corner; the Col0/Row0 offset is applied by
    /// <see cref="WorldX"/> and <see cref="WorldZ"/>, not here.
    /// </summary>
    public (double x, double z) ToMap(double lat, double lon)
    {
        var (lx, lz) = Projection.ToLocal(lat, lon);
        // Local coordinates are centred on the box centre; adding half the size puts the origin at
        // the west-north corner. A crop therefore trims both sides equally.
        return (lx + Width / 2, lz + Height / 2);
    }

    /// <summary>Map metres back to coordinates (inverse of <see cref="ToMap"/>).</summary>
    public (double lat, double lon) ToLatLon(double x, double z) =>
        Projection.ToLatLon(x - Width / 2, z - Height / 2);

    /// <summary>Geographic bound of the footprint, then grown by a margin so
    /// geography outside the box still gets data.</summary>
    public (double latS, double lonW, double latN, double lonE) Bounds(double marginMetres = 0)
    {
        // The corner at (-margin, -margin) is the north-west one.
        var (latMax, lonMin) = ToLatLon(-marginMetres, -marginMetres);
        var (latMin, lonMax) = ToLatLon(Width + marginMetres, Height + marginMetres);
        // Min/Max order the corners, so the result does not depend on which way the projection's
        // axes run.
        return (Math.Min(latMin, latMax), Math.Min(lonMin, lonMax),
            Math.Max(latMin, latMax), Math.Max(lonMin, lonMax));
    }
}
