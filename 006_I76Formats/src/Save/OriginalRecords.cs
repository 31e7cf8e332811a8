namespace I76.Formats.Save;
using System.IO;

/// <summary>
/// One 116-byte part record of an original save: i32 type, i32 state, i32 condition, the part's
/// 32-byte display name at 12 and its 13-byte def name at 44; the rest is not read.
/// </summary>
public sealed record OriginalPart(int Type, int State, int Condition, string Name, string Def)
{
    public const int Size = 116;

    /// <exception cref="InvalidDataException">The def is not a special (.xdf) or a weapon (.gdf) def.</exception>
    public static OriginalPart Read(byte[] d, int at)
    {
        var def = Bin.CStr(d, at + 44, 13);
        if (!def.EndsWith(".xdf", StringComparison.OrdinalIgnoreCase) && !def.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"part '{def}' is not a special or a weapon def");
        return new(Bin.I32(d, at), Bin.I32(d, at + 4), Bin.I32(d, at + 8), Bin.CStr(d, at + 12, 32), def);
    }
}

/// <summary>
/// One entry of savegame.dir: the 32-byte name the player gave, the 16-byte stem of its .cmp
/// file, then i32 scene (the mission), i32 state and i32 flags (bit 1: no salvage), 64 bytes in
/// all. The directory is an i32 count followed by the entries.
/// </summary>
public sealed record OriginalSaveEntry(string Name, string File, int Scene, int State, int Flags)
{
    public const int Size = 64;

    /// <summary>The entries of a savegame.dir; a count past the file's end reads what is there.</summary>
    public static List<OriginalSaveEntry> ReadDir(byte[] d)
    {
        var list = new List<OriginalSaveEntry>();
        if (d.Length < 4) return list;
        for (int n = 0, count = Bin.I32(d, 0); n < count && 4 + Size * (n + 1) <= d.Length; n++)
        {
            int o = 4 + Size * n;
            list.Add(new(Bin.CStr(d, o, 32), Bin.CStr(d, o + 32, 16), Bin.I32(d, o + 48), Bin.I32(d, o + 52), Bin.I32(d, o + 56)));
        }
        return list;
    }
}
