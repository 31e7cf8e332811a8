namespace I76.Formats.Shell;

/// <summary>
/// One hotspot row of the DISPLAY RESTRICTIONS screen (43 rows of 56 bytes): group,
/// class, tier, grid column and row, and a 32-byte name.
/// </summary>
public sealed record RestrictionRow(int Group, int Class, int Tier, int Column, int Row, string Name)
{
    /// <summary>The group's "All" row.</summary>
    public bool IsHeader => Tier == -1;
}

/// <summary>
/// The table is accepted only where all 43 rows pass the range checks and the first row is a group
/// header, so a stray "All Weapons" string elsewhere in the file is skipped.
/// </summary>
public static class RestrictionTable
{
    public const int Count = 43, Columns = 6, Rows = 18, RowSize = 56;

    // The table is found by its first row's name and accepted only where the
    // whole table parses.
    private static int Find(byte[] dll)
    {
        if (dll is null) return -1;
        var needle = "All Weapons\0"u8;
        // Each miss restarts the search one byte past the last hit, so overlapping candidates are
        // all tried in file order and the first whole table wins.
        for (int at = dll.AsSpan().IndexOf(needle); at >= 0; at = dll.AsSpan(at + 1).IndexOf(needle) is >= 0 and var n ? at + 1 + n : -1)
            if (at >= 24 && Parse(dll, at - 24) is not null) return at - 24;
        return -1;
    }

    private static List<RestrictionRow>? Parse(byte[] dll, int at)
    {
        // All 43 rows must fit, so a short tail gives null, never a partial table.
        if (at + Count * RowSize > dll.Length) return null;
        var rows = new List<RestrictionRow>();
        for (int i = 0; i < Count; ++i)
        {
            int o = at + i * RowSize;
            var r = new RestrictionRow(
                Bin.I32(dll, o), Bin.I32(dll, o + 4), Bin.I32(dll, o + 8),
                Bin.I32(dll, o + 16), Bin.I32(dll, o + 20), Bin.CStr(dll, o + 24, 32));
            // Bytes 12 to 15 of each row are not read; any value there is accepted.
            if (r.Group is < 0 or > 5 || r.Class is < -1 or > 6 || r.Tier is < -1 or > 199
                || r.Column is < 0 or >= Columns || r.Row is < 0 or >= Rows || r.Name.Length == 0)
                return null;
            rows.Add(r);
        }
        var first = rows[0];
        // The first row must be a header with class and tier both -1.
        if (first is not { Class: -1, Tier: -1 }) return null;
        return rows;
    }

    public static List<RestrictionRow> Read(byte[] dll)
        => Find(dll) is >= 0 and var at ? Parse(dll, at)! : new List<RestrictionRow>();

    /// <summary>
    /// The menu's own grid, stored just before the table: column x and row y
    /// coordinates. Values out of range or rows not ascending yield empty arrays.
    /// </summary>
    public static (int[] ColumnX, int[] RowY) Grid(byte[] dll)
    {
        // The 18 row values end 72 bytes before the table and the 6 column values sit just before
        // them, so dx is 96 bytes before the table.
        int at = Find(dll), dy = at - 72, dx = dy - 6 * 4;
        if (at < 0 || dx < 0) return (Array.Empty<int>(), Array.Empty<int>());
        var cx = Enumerable.Range(0, Columns).Select(i => Bin.I32(dll, dx + i * 4)).ToArray();
        var cy = Enumerable.Range(0, Rows).Select(i => Bin.I32(dll, dy + i * 4)).ToArray();
        // The row values must rise strictly; equal neighbours reject the whole grid.
        return cx.All(v => v is > 0 and < 573) && cy.All(v => v is > 0 and < 430)
            && cy.Zip(cy.Skip(1), (a, e) => a < e).All(t => t) ? (cx, cy) : (Array.Empty<int>(), Array.Empty<int>());
    }
}
