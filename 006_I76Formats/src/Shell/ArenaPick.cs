namespace I76.Formats.Shell;

/// <summary>Which row of the arena catalogue matches a file — resolved by file name, never by
/// catalogue index. Ordinal match, case-insensitive, first row on a miss or an empty name.</summary>
public static class ArenaPick
{
    public static int IndexOf(System.Collections.Generic.IReadOnlyList<(string Name, string File)> arenas, string file)
    {
        // A null or empty name returns row 0 without scanning, which also covers an empty
        // catalogue.
        if (file == null || file.Length <= 0) return 0;
        for (int i = 0; i < arenas.Count; i++)
            if (arenas[i].File.Equals(file, System.StringComparison.OrdinalIgnoreCase)) return i;
        // On a miss this still returns 0 even when the list is empty, so callers must check the
        // count before indexing.
        return 0;
    }
}
