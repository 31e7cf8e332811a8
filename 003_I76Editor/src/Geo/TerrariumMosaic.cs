namespace I76.Editor.Geo;

using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>
/// Terrarium elevation tiles side by side: 256-pixel web-mercator tiles whose pixels carry the
/// height as (R * 256 + G + B / 256) - 32768 metres. Heights between pixels are bicubic.
/// </summary>
public sealed class TerrariumMosaic : IElevation
{
    /// <summary>Pixels along a tile's side.</summary>
    public const int Size = 256;

    private readonly int _zoom, _x0, _y0, _nx, _ny;
    private readonly Func<int, int, float[]> _tile;

    /// <param name="tile">The decoded heights of tile (x, y), for x0..x0+nx-1 and y0..y0+ny-1.</param>
    public TerrariumMosaic(int zoom, int x0, int y0, int nx, int ny, Func<int, int, float[]> tile)
    {
        _zoom = zoom; _x0 = x0; _y0 = y0; _nx = nx; _ny = ny; _tile = tile;
    }

    /// <summary>The tiles covering a box with <paramref name="padPixels"/> to spare on every side,
    /// so the bicubic reach at its edge stays on fetched tiles.</summary>
    public static (int X0, int Y0, int Nx, int Ny) TilesFor(double latSouth, double lonWest, double latNorth,
        double lonEast, int zoom, int padPixels)
    {
        var (xw, yn) = Slippy.ToTile(latNorth, lonWest, zoom);
        var (xe, ys) = Slippy.ToTile(latSouth, lonEast, zoom);
        double pad = padPixels / (double)Size;
        int x0 = (int)Math.Floor(xw - pad), x1 = (int)Math.Floor(xe + pad);
        int y0 = (int)Math.Floor(yn - pad), y1 = (int)Math.Floor(ys + pad);
        return (x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }

    /// <summary>Ground height in metres, bicubic between the pixel centres.</summary>
    public double At(double lat, double lon)
    {
        var (tx, ty) = Slippy.ToTile(lat, lon, _zoom);
        double px = tx * Size - 0.5, py = ty * Size - 0.5;
        int ix = (int)Math.Floor(px), iy = (int)Math.Floor(py);
        double fx = px - ix, fy = py - iy;
        Span<double> col = stackalloc double[4];
        for (int j = 0; j < 4; j++)
            col[j] = Cubic(Pixel(ix - 1, iy - 1 + j), Pixel(ix, iy - 1 + j), Pixel(ix + 1, iy - 1 + j), Pixel(ix + 2, iy - 1 + j), fx);
        return Cubic(col[0], col[1], col[2], col[3], fy);
    }

    /// <summary>One pixel by its place on the whole zoom level's grid, clamped to the mosaic.</summary>
    private double Pixel(int gx, int gy)
    {
        gx = Math.Clamp(gx, _x0 * Size, (_x0 + _nx) * Size - 1);
        gy = Math.Clamp(gy, _y0 * Size, (_y0 + _ny) * Size - 1);
        return _tile(gx / Size, gy / Size)[gy % Size * Size + gx % Size];
    }

    /// <summary>Catmull-Rom through four evenly spaced values, at t between the middle two.</summary>
    private static double Cubic(double a, double b, double c, double d, double t)
        => b + 0.5 * t * (c - a + t * (2 * a - 5 * b + 4 * c - d + t * (3 * (b - c) + d - a)));

    /// <summary>
    /// The heights of one Terrarium tile: a 256 x 256 PNG, 8-bit RGB or RGBA, not interlaced,
    /// as the tile servers send them.
    /// </summary>
    public static float[] DecodePng(byte[] png)
    {
        ReadOnlySpan<byte> sig = [137, 80, 78, 71, 13, 10, 26, 10];
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(sig)) throw new InvalidDataException("not a PNG");
        int width = 0, height = 0, channels = 0;
        using var idat = new MemoryStream();
        for (int at = 8; at + 8 <= png.Length;)
        {
            int len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, len);
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data);
                height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                channels = data[9] switch { 2 => 3, 6 => 4, _ => 0 };
                if (data[8] != 8 || channels == 0 || data[12] != 0)
                    throw new InvalidDataException("an elevation tile is 8-bit RGB or RGBA, not interlaced");
            }
            else if (type == "IDAT") idat.Write(data);
            else if (type == "IEND") break;
            at += 12 + len;
        }
        if (width != Size || height != Size) throw new InvalidDataException($"an elevation tile is {Size} x {Size} pixels");

        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        int stride = width * channels;
        var prev = new byte[stride];
        var row = new byte[stride];
        var heights = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            int filter = z.ReadByte();
            z.ReadExactly(row);
            for (int i = 0; i < stride; i++)
            {
                int left = i >= channels ? row[i - channels] : 0, up = prev[i], upLeft = i >= channels ? prev[i - channels] : 0;
                row[i] += (byte)(filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException($"PNG filter {filter}"),
                });
            }
            for (int x = 0; x < width; x++)
                heights[y * width + x] = row[x * channels] * 256f + row[x * channels + 1] + row[x * channels + 2] / 256f - 32768f;
            (prev, row) = (row, prev);
        }
        return heights;
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
