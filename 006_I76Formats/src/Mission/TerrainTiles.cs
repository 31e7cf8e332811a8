using System.Buffers.Binary;

namespace I76.Formats.Mission;

/// <summary>
/// The arena's 80×80-cell ground: a grid of tile ids into a .TER payload of
/// 128×128 16-bit samples per tile.
/// </summary>
public sealed class TerrainTiles
{
    public const int Tile = 128;
    public const int HugeCells = 1024;
    private ushort[] _samples;          // length TileCount*128*128
    /// <summary>
    /// The raw file is kept so ToBytes can keep any bytes past the tile samples.
    /// </summary>
    private readonly byte[] _orig;
    private bool _extended;
    public int TileCount { get; private set; }
    public byte[] Grid { get; }
    /// <summary>Tiles the grid names that the .TER doesn't cover.</summary>
    public int MissingTiles { get; }

    public TerrainTiles(byte[] ter, int tileCount, byte[] grid)
    {
        TileCount = tileCount; Grid = grid; _orig = ter;
        _samples = new ushort[tileCount * Tile * Tile];
        // A short .TER leaves the uncovered samples at zero, and an odd trailing byte is ignored.
        int n = Math.Min(_samples.Length, ter.Length / 2);
        for (int i = 0; i < n; i++) _samples[i] = Bin.U16(ter, i * 2);
        // Rounds up partial tiles, e.g. 10 tiles but only 9.5 tiles of data counts as 1 missing.
        MissingTiles = (_samples.Length - n + Tile * Tile - 1) / (Tile * Tile);
    }

    public static TerrainTiles Load(MissionFile msn, string terPath) => Load(msn, File.ReadAllBytes(terPath));

    public static TerrainTiles Load(MissionFile msn, byte[] ter)
    {
        (int tiles, byte[] grid) = msn.TerrainGrid();
        return new(ter, tiles, grid);
    }

    /// <summary>FNV-1a of everything that shapes the ground: tile count, grid, samples.</summary>
    public ulong ContentHash()
    {
        ulong h = 0xCBF29CE484222325;
        // Mixes grid bytes, then the count, then the samples packed four at a time; changing this
        // order changes every stored hash.
        foreach (byte b in Grid) h = (h ^ b) * 0x100000001B3;
        h = (h ^ (ulong)TileCount) * 0x100000001B3;
        ReadOnlySpan<ushort> s = _samples.AsSpan(0, Math.Min(_samples.Length, TileCount * Tile * Tile));
        int i = 0;
        for (; i + 3 < s.Length; i += 4)
            h = (h ^ (s[i] | (ulong)s[i + 1] << 16 | (ulong)s[i + 2] << 32 | (ulong)s[i + 3] << 48)) * 0x100000001B3;
        // Handles the 0–3 samples left over when the sample count isn't a multiple of four.
        for (; i < s.Length; i++) h = (h ^ s[i]) * 0x100000001B3;
        return h;
    }

    /// <summary>This tile's 128×128 samples.</summary>
    public ReadOnlySpan<ushort> TileSamples(int tile) => _samples.AsSpan(tile * Tile * Tile, Tile * Tile);

    /// <summary>Tile id at grid cell, 255 when absent. Map columns run x, rows run z.</summary>
    public byte TileAt(int row, int col)
    {
        byte t = Grid[row * 80 + col];
        // Grid ids at or past TileCount read as absent, like 255.
        return t < TileCount ? t : (byte)255;
    }

    /// <summary>A sample by sample coordinates; null off the grid or off the data.</summary>
    public ushort? Sample(int sx, int sz)
    {
        if (sx < 0 || sz < 0) return null;
        int col = sx / Tile, row = sz / Tile;
        if (col >= 80 || row >= 80) return null;
        byte t = TileAt(row, col);
        if (t == 255 || t >= TileCount) return null;
        // Index is the tile base plus the row within the tile times 128 plus the column, e.g. sx
        // 130, sz 1 in tile 2 gives 2·16384 + 128 + 2.
        return _samples[t * Tile * Tile + (sz % Tile) * Tile + sx % Tile];
    }

    /// <summary>Overwrite one sample in place. False off the grid or off the data.</summary>
    public bool SetSample(int sx, int sz, ushort value)
    {
        if (sx < 0 || sz < 0) return false;
        int col = sx / Tile, row = sz / Tile;
        if (col >= 80 || row >= 80) return false;
        byte t = TileAt(row, col);
        if (t == 255 || t >= TileCount) return false;
        int i = t * Tile * Tile + (sz % Tile) * Tile + sx % Tile;
        // beyond the original file: ToBytes has to grow it
        if ((i + 1) * 2 > _orig.Length) _extended = true;
        _samples[i] = value;
        return true;
    }

    /// <summary>Height half of a sample (bits 0–11); null off the grid or off the data.</summary>
    public int? Height(int sx, int sz)
        => Sample(sx, sz) is { } v ? v & 0x0FFF : null;

    /// <summary>Surface half only (bits 12–15), height bits left alone.</summary>
    public bool SetSurface(int sx, int sz, int surface)
    {
        // Surface values above 15 are masked to their low four bits.
        return Sample(sx, sz) is { } v && SetSample(sx, sz, (ushort)((v & 0x0FFF) | (surface & 0xF) << 12));
    }

    /// <summary>Height half only (bits 0–11), surface bits left alone; clamped to 0–4095.</summary>
    public bool SetHeight(int sx, int sz, int height)
        => Sample(sx, sz) is { } v && SetSample(sx, sz, (ushort)((v & ~0x0FFF) | Math.Clamp(height, 0, 4095)));

    /// <summary>Whether the grid's bounding box covers more than <see cref="HugeCells"/> cells.</summary>
    public bool Huge
    {
        get
        {
            var (r0, r1, c0, c1) = Bounds();
            // An empty grid has r1 = -1 < r0, so it is never huge.
            return r1 >= r0 && (r1 - r0 + 1) * (c1 - c0 + 1) > HugeCells;
        }
    }

    /// <summary>The grid's bounding box: rows r0..r1, columns c0..c1. Empty grid: r0 &gt; r1.</summary>
    public (int R0, int R1, int C0, int C1) Bounds()
    {
        int r0 = int.MaxValue, r1 = -1, c0 = int.MaxValue, c1 = -1;
        for (int row = 0; row < 80; row++)
            for (int col = 0; col < 80; col++)
                if (TileAt(row, col) != 255)
                { r0 = Math.Min(r0, row); r1 = Math.Max(r1, row); c0 = Math.Min(c0, col); c1 = Math.Max(c1, col); }
        return (r0, r1, c0, c1);
    }

    /// <summary>Grow the payload with one flat new tile at this cell, filled with
    /// this sample. -1 if the cell is taken/out of range or the
    /// payload is full (254 entries, 255 being the absent marker).</summary>
    public int AddTile(int row, int col, ushort fill)
    {
        // Caps at 254 tiles so new ids 0–253 never collide with the 255 absent marker.
        if (row is < 0 or >= 80 || col is < 0 or >= 80 || TileAt(row, col) != 255 || TileCount >= 254) return -1;
        var grow = new ushort[(TileCount + 1) * Tile * Tile];
        _samples.CopyTo(grow, 0);
        Array.Fill(grow, fill, TileCount * Tile * Tile, Tile * Tile);
        _samples = grow;
        Grid[row * 80 + col] = (byte)TileCount;
        _extended = true;
        // Returns the new tile's id, which is the count before incrementing.
        return TileCount++;
    }

    public byte[] ToBytes()
    {
        // the file only grows, never shrinks
        int size = _extended ? Math.Max(_orig.Length, TileCount * Tile * Tile * 2) : _orig.Length;
        var b = new byte[size];
        Array.Copy(_orig, b, Math.Min(_orig.Length, size));
        int n = Math.Min(_samples.Length, size / 2);
        for (int i = 0; i < n; i++) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), _samples[i]);
        return b;
    }
}
