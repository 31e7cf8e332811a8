using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Numerics;
using System.Text;

namespace I76.Formats.Mission.Edit;

/// <summary>
/// One entry of a map script's path table: a name (stored in a <see cref="FsmPaths.LabelSize"/>-byte, NUL-padded
/// label) and a chain of points (12 bytes each). <see cref="Slot"/> is the label field exactly as it was read.
/// </summary>
public sealed class PathEntry
{
    public PathEntry(string name, IEnumerable<Vector3> points)
    {
        Name = name;
        var list = new List<Vector3>();
        foreach (var p in points) list.Add(p);
        Points = new ReadOnlyCollection<Vector3>(list);
    }

    public string Name { get; }
    public IReadOnlyList<Vector3> Points { get; }
    /// <summary>
    /// The raw <see cref="FsmPaths.LabelSize"/> bytes the table gave as this entry's label.
    /// A renamed or added path carries null and is written out with its name.
    /// </summary>
    internal byte[]? Slot { get; init; }

    /// <summary>A copy with a new name and/or points (both kept as-is by <c>null</c>).</summary>
    public PathEntry With(string? name = null, IEnumerable<Vector3>? points = null) =>
        new(name ?? Name, points ?? Points) { Slot = name == null || name == Name ? Slot : null };

    /// <summary>True when the name and every point agree exactly.</summary>
    public bool SameAs(PathEntry o) => Name == o.Name && Points.SequenceEqual(o.Points);

    /// <summary>The shared (name + points) value type.</summary>
    public NavPath ToNavPath() => new(Name, Points.ToList());
}

/// <summary>
/// The path table in a map's <c>FSM\0</c> script payload. The payload starts with three counted record streams
/// (a u32 count, then that many records of 40, 48 and 40 bytes); the path table follows: a u32 count, then per path
/// a 40-byte label, a u32 point count and that many 12-byte points.
/// </summary>
public static class FsmPaths
{
    public const int LabelSize = 40;
    public const int MaxLabel = 39;

    /// <summary>The record sizes of the streams ahead of the path table, in file order.</summary>
    private static readonly int[] Strides = [40, 48, 40];

    /// <summary>
    /// Where the paths table starts in <paramref name="payload"/> and where it ends, or null when the streams before
    /// it or the table itself run past the end of the payload.
    /// </summary>
    public static (int Offset, int End)? Locate(byte[] payload)
    {
        // Too short to hold even the first stream's count.
        if (payload.Length < 4) return null;
        long pos = 0;
        foreach (var stride in Strides)
        {
            if (pos + 4 > payload.Length) return null;
            // The multiply is done in long so that a large count cannot wrap; the bounds check on
            // the next pass or after the loop catches an overrun.
            pos += 4 + BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan((int)pos)) * stride;
        }
        if (pos + 4 > payload.Length) return null;
        var at = (int)pos;
        var count = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(at));
        pos += 4;
        for (uint p = 0; p < count; p++)
        {
            // The label and point count have to fit before the count can be read.
            if (pos + LabelSize + 4 > payload.Length) return null;
            // Each path takes 40 + 4 + 12*n bytes, so a path of 3 points takes 80 bytes.
            pos += LabelSize + 4 + 12 * (long)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan((int)pos + LabelSize));
            if (pos > payload.Length) return null;
        }
        return (at, (int)pos);
    }

    public static List<PathEntry> Read(byte[] payload)
    {
        var list = new List<PathEntry>();
        // A payload that does not parse up to the table reads as no paths.
        if (Locate(payload) is not { } located) return list;
        var at = located.Offset;
        // Locate has already checked these counts against the payload, so the reads below stay
        // within bounds.
        var n = (int)Bin.U32(payload, at);
        at += 4;
        for (var i = 0; i < n; i++)
        {
            var slot = payload.AsSpan(at, LabelSize).ToArray();
            var c = (int)Bin.U32(payload, at + LabelSize);
            var pts = at + LabelSize + 4;
            var points = new Vector3[c];
            for (var j = 0; j < c; j++)
                points[j] = new Vector3(Bin.F32(payload, pts + j * 12), Bin.F32(payload, pts + j * 12 + 4), Bin.F32(payload, pts + j * 12 + 8));
            list.Add(new PathEntry(Bin.CStr(slot), points) { Slot = slot });
            at = pts + c * 12;
        }
        return list;
    }

    /// <summary>Whether the payload can take a path table: it parses up to the table, or it is empty
    /// (a map with no script yet).</summary>
    public static bool CanHold(byte[] payload) => payload.Length == 0 || Locate(payload) != null;

    /// <summary>
    /// The payload with its path table replaced by <paramref name="paths"/>; an empty payload gets
    /// three empty streams ahead of the table. Everything after the table is kept.
    /// </summary>
    public static byte[] Write(byte[] payload, IReadOnlyList<PathEntry> paths)
    {
        var (at, end) = payload.Length == 0 ? (12, 12) : Locate(payload) ?? throw new InvalidDataException("the script does not parse up to its path table");
        using var o = new MemoryStream();
        o.Write(payload.Length == 0 ? new byte[12] : payload.AsSpan(0, at));
        Span<byte> n = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(n, (uint)paths.Count);
        o.Write(n);
        foreach (var p in paths)
        {
            o.Write(Label(p));
            BinaryPrimitives.WriteUInt32LittleEndian(n, (uint)p.Points.Count);
            o.Write(n);
            foreach (var v in p.Points)
                foreach (var f in new[] { v.X, v.Y, v.Z }) { BinaryPrimitives.WriteSingleLittleEndian(n, f); o.Write(n); }
        }
        if (payload.Length > 0) o.Write(payload.AsSpan(end));
        return o.ToArray();
    }

    /// <summary>
    /// 39 characters at most, so the 40-byte label always keeps at least one trailing NUL.
    /// </summary>
    public static bool ValidLabel(string label) => label.Length is >= 1 and <= MaxLabel && label.All(c => c is >= ' ' and <= '~');

    /// <summary>
    /// The label a path is written with: the bytes it was read with while its name is unchanged, otherwise its name,
    /// NUL-padded to <see cref="LabelSize"/> bytes.
    /// </summary>
    private static byte[] Label(PathEntry p)
    {
        // An unchanged name keeps its original bytes, including whatever followed the NUL.
        if (p.Slot is { Length: LabelSize } && Bin.CStr(p.Slot) == p.Name) return p.Slot;
        if (!ValidLabel(p.Name)) throw new ArgumentException($"path label '{p.Name}': 1-{MaxLabel} printable ASCII characters");
        var slot = new byte[LabelSize];
        // ValidLabel allows printable ASCII only, so Latin1 gives one byte per character.
        _ = Encoding.Latin1.GetBytes(p.Name, 0, p.Name.Length, slot, 0);
        return slot;
    }
}
