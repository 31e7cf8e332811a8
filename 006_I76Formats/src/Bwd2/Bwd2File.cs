/*
 * Parses a BWD2 container held in memory. Construction walks the byte array once into a flat list
 * of tagged, size-prefixed chunks. Every other member reads fixed-offset fields straight out of
 * Data, using the offsets of chunks looked up by tag through All and First. Geometry chunks share
 * one layout: a four-byte header, which VgeoStates and SgeoRecords read as a record count,
 * followed by fixed-stride records. Those records keep their name, transform, parent, type and
 * flag fields at the offsets in the constants. Chunks is computed once, and no reader changes
 * state, so readers can be called in any order.
 */
namespace I76.Formats.Bwd2;

using System.Numerics;
using System.Text.RegularExpressions;

public sealed class Bwd2File(byte[] data)
{
    /// <summary>
    /// HeaderSize is the four-byte tag plus four-byte size that opens every chunk. NameField and
    /// FileField are the widths of the NUL-padded strings read by DisplayName and VcfcFields. A
    /// WLOC payload holds WlocSlots records spaced WlocStride bytes apart.
    /// </summary>
    public const int HeaderSize = 8, NameField = 16, FileField = 13, WlocStride = 56, WlocSlots = 6;

    public const string SingleNode = "SOBJ";
    /// <summary>
    /// Scene-node record layout: the name fills the first NodeName bytes, the 48-byte transform
    /// runs from byte 8 to byte 56, and the parent name starts where the transform ends.
    /// </summary>
    public const int NodeName = 8, NodeParentAt = 56;
    public const string RootParent = "WORLD";
    public const string NullName = "NULL";
    /// <summary>
    /// The type word at VgeoTypeAt and the flag word at NodeFlagsAt are read from every geometry
    /// kind, not only VGEO.
    /// </summary>
    public const int VgeoTypeAt = 92;
    public const uint SpinnerType = 10u;
    public const int NodeFlagsAt = 96;
    public const uint BillboardFlag = 64u;

    public static readonly string[] Extensions =
        ["sdf", "vcf", "vtf", "wdf", "vdf", "gdf", "xdf", "cdf"];

    public static readonly IReadOnlyDictionary<string, string> TypeChunks = new Dictionary<string, string>
    {
        ["SDFC"] = "sdf", ["VCFC"] = "vcf", ["VTFC"] = "vtf", ["WDFC"] = "wdf",
        ["VDFC"] = "vdf", ["GDFC"] = "gdf", ["XDFC"] = "xdf"
    };

    /// <summary>
    /// This is the one extension in Extensions with no TypeChunks entry, so FileType can never
    /// return it.
    /// </summary>
    public static readonly string[] NoTypeChunk = ["cdf"];

    public static readonly IReadOnlyDictionary<string, int> TypeChunkSize = new Dictionary<string, int>
    {
        ["SDFC"] = 70, ["VCFC"] = 129, ["VTFC"] = 1212, ["WDFC"] = 66,
        ["VDFC"] = 77, ["GDFC"] = 164, ["XDFC"] = 40
    };

    /// <summary>
    /// Byte offset, within the payload, of the transform in each single-location chunk kind.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> TransformAt = new Dictionary<string, int>
    { ["VLOC"] = 4, ["HLOC"] = 28 };

    /// <summary>
    /// Record size per geometry tag; each payload is a four-byte header followed by records of this
    /// size.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> GeoStride = new Dictionary<string, int>
    { ["SGEO"] = 120, ["WGEO"] = 100, ["VGEO"] = 100, ["GGEO"] = 100, ["OGEO"] = 100, ["XGEO"] = 100 };

    /// <summary>
    /// The pattern is unanchored, so it also matches the tail of a longer run. In "abcdefghij.vdf"
    /// the match is "cdefghij.vdf", and "x.vdfx" yields "x.vdf".
    /// </summary>
    private static readonly Regex RefRx = new(
        @"[A-Za-z0-9_\-]{1,8}\.(?:vdf|vtf|tmt|geo|map|m16|vcf|wdf|sdf|gdf)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public byte[] Data { get; } = data;

    public IReadOnlyList<Chunk> Chunks { get; } = Walk(data);

    /// <summary>
    /// The walk starts at offset zero, so the BWD2 signature chunk itself is the first entry. Each
    /// chunk's size includes its eight header bytes, and a smaller size could never advance o.
    /// </summary>
    public static List<Chunk> Walk(byte[] d)
    {
        if (d.Length < 4 || Bin.Latin1(d.AsSpan(0, 4)) != "BWD2")
            throw new InvalidDataException("not a BWD2 file");
        var list = new List<Chunk>();
        int o = 0;
        while (o + 8 <= d.Length)
        {
            string tag = Bin.Latin1(d.AsSpan(o, 4));
            uint size = Bin.U32(d, o + 4);
            // An int plus a uint is evaluated as long, so a huge size cannot wrap past this check
            // before the int cast.
            if (size < 8 || o + size > d.Length)
                throw new InvalidDataException($"bad chunk '{tag}' size {size} at offset {o}");
            list.Add(new Chunk(tag, o, (int)size));
            o += (int)size;
        }
        // The loop stops once fewer than eight bytes remain, and such a leftover is an error
        // rather than being ignored.
        if (o != d.Length) throw new InvalidDataException($"{d.Length - o} trailing bytes");
        return list;
    }

    public IEnumerable<Chunk> All(string tag) => Chunks.Where(c => c.Tag == tag);
    /// <summary>
    /// The cast to Chunk? lets FirstOrDefault yield null instead of a default Chunk when the tag is
    /// absent.
    /// </summary>
    public Chunk? First(string tag) => Chunks.Where(c => c.Tag == tag).Select(c => (Chunk?)c).FirstOrDefault();

    /// <summary>
    /// Reads nine floats, then three more starting 36 bytes (nine times four) later, 48 bytes in
    /// all.
    /// </summary>
    public static Transform ReadTransform(byte[] d, int at) =>
        new(Bin.F32s(d, at, 9), Bin.F32s(d, at + 36, 3));

    /// <summary>
    /// Each WEPN payload is a 32-bit value followed by a file name of at most FileField bytes.
    /// </summary>
    public List<WeaponMount> WeaponMounts() =>
        All("WEPN").Select(c => new WeaponMount(Bin.U32(Data, c.PayloadOffset),
            Bin.CStr(Data, c.PayloadOffset + 4, FileField))).ToList();

    /// <summary>
    /// Output follows chunk order. VLOC takes its index from its first word, HLOC always gets index
    /// 0, and each WLOC chunk expands to WlocSlots entries indexed by slot. For example, slot 2's
    /// transform is read at payload + 2*56 + 4 = payload + 116.
    /// </summary>
    public List<Location> Locations()
    {
        var locs = new List<Location>();
        foreach (var c in Chunks)
        {
            int p = c.PayloadOffset;
            if (TransformAt.TryGetValue(c.Tag, out var at))
                locs.Add(new Location(c.Tag, c.Tag == "VLOC" ? (int)Bin.U32(Data, p) : 0,
                    ReadTransform(Data, p + at)));
            else if (c.Tag == "WLOC")
                for (int i = 0; i < WlocSlots; i++)
                    locs.Add(new Location(c.Tag, i, ReadTransform(Data, p + i * WlocStride + 4)));
        }
        return locs;
    }

    private static bool Printable(ReadOnlySpan<byte> b)
    {
        // Only the bytes before the first NUL are checked, so zero padding passes, but an empty
        // name or one with a control or non-ASCII byte fails.
        int n = b.IndexOf((byte)0);
        var name = n < 0 ? b : b[..n];
        if (name.Length == 0) return false;
        foreach (byte x in name)
            if (x is < 0x20 or >= 0x7f) return false;
        return true;
    }

    /// <summary>
    /// Returns null when the name field is all zeros, reads NULL in any case, or is not printable,
    /// so padding and placeholder records produce no node.
    /// </summary>
    private SceneNode? NodeAt(int q)
    {
        var b = Data.AsSpan(q, NodeName);
        if (!b.ContainsAnyExcept((byte)0)) return null;
        string name = Bin.CStr(b);
        if (name.Equals(NullName, StringComparison.OrdinalIgnoreCase)) return null;
        return Printable(b) ? new(name, Bin.CStr(Data, q + NodeParentAt, NodeName),
            ReadTransform(Data, q + 8)) : null;
    }

    /// <summary>
    /// Produces one group per SOBJ or geometry chunk, in file order, even when the group is empty;
    /// an SOBJ group holds at most one node, read from the start of its payload.
    /// </summary>
    public List<(string Tag, List<SceneNode> Nodes)> SceneNodes()
    {
        var groups = new List<(string, List<SceneNode>)>();
        foreach (var c in Chunks)
        {
            if (c.Tag == SingleNode)
                groups.Add((c.Tag, NodeAt(c.PayloadOffset) is { } n ? [n] : []));
            else if (GeoStride.TryGetValue(c.Tag, out int stride))
            {
                // The payload must be exactly the header plus whole records. An SGEO payload of
                // 244 = 4 + 2*120 gives two records, while 250 throws.
                int rest = c.PayloadSize - 4;
                if (rest < 0 || rest % stride != 0)
                    throw new InvalidDataException($"{c.Tag} payload {c.PayloadSize} is not 4+n*{stride}");
                var group = new List<SceneNode>();
                for (int i = 0; i < rest / stride; i++)
                    if (NodeAt(c.PayloadOffset + 4 + i * stride) is { } n) group.Add(n);
                groups.Add((c.Tag, group));
            }
        }
        return groups;
    }

    /// <summary>
    /// The header word is the expected state count n. The array covers every whole record that
    /// fits, with null slots where NodeAt rejects a record, and each kept node is paired with its
    /// type word.
    /// </summary>
    public VehicleStates? VgeoStates()
    {
        if (First("VGEO") is not { PayloadSize: >= 4 } c) return null;
        int n = (int)Bin.U32(Data, c.PayloadOffset);
        int stride = GeoStride["VGEO"], count = (c.PayloadSize - 4) / stride;
        // A zero header, a header read as negative after the int cast, or more states than records
        // present all give null rather than a partial result.
        if (n <= 0 || count < n) return null;
        var nodes = new (SceneNode Node, int Class)?[count];
        for (int i = 0; i < count; i++)
        {
            int at = c.PayloadOffset + 4 + i * stride;
            if (NodeAt(at) is { } node) nodes[i] = (node, (int)Bin.U32(Data, at + VgeoTypeAt));
        }
        return new(n, nodes);
    }

    /// <summary>
    /// Unlike SgeoRecords, this ignores the header count and scans every whole record. TryAdd keeps
    /// the first record for a name, compared case-insensitively, and the floats at bytes 104, 108
    /// and 112 form the vector.
    /// </summary>
    public Dictionary<string, Vector3> Spinners()
    {
        var d = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        if (First("SGEO") is not { } c) return d;
        int stride = GeoStride["SGEO"];
        for (int o = c.PayloadOffset + 4; o + stride <= c.PayloadOffset + c.PayloadSize; o += stride)
        {
            if (Bin.U32(Data, o + VgeoTypeAt) != SpinnerType) continue;
            string name = Bin.CStr(Data, o, NodeName);
            if (name.Length != 0 && !name.Equals(NullName, StringComparison.OrdinalIgnoreCase))
                d.TryAdd(name, new(Bin.F32(Data, o + 104),
                Bin.F32(Data, o + 108), Bin.F32(Data, o + 112)));
        }
        return d;
    }

    /// <summary>
    /// SGEO flags go through SgeoRecords, so a record past the header count takes its flag from the
    /// record it maps to. Other geometry chunks test each record's own flag word.
    /// </summary>
    public HashSet<string> BillboardNodes()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, _, r) in SgeoRecords())
            if ((Bin.U32(Data, r + NodeFlagsAt) & BillboardFlag) != 0) names.Add(name);
        foreach (var c in Chunks)
        {
            // Unlike SceneNodes, a trailing partial record is skipped silently here, because the
            // loop reads only records that fit.
            if (c.Tag == "SGEO" || !GeoStride.TryGetValue(c.Tag, out int stride)) continue;
            for (int o = c.PayloadOffset + 4; o + stride <= c.PayloadOffset + c.PayloadSize; o += stride)
                if ((Bin.U32(Data, o + NodeFlagsAt) & BillboardFlag) != 0)
                {
                    string name = Bin.CStr(Data, o, NodeName);
                    if (name.Length > 0 && !name.Equals(NullName, StringComparison.OrdinalIgnoreCase))
                        names.Add(name);
                }
        }
        return names;
    }

    /// <summary>
    /// Yields every named record among all whole records, but Record, the offset its type and flags
    /// are read from, wraps modulo the header count. With count 3 and seven records, record 5 reads
    /// from record 5 % 3 = 2. A count of zero makes each record use its own offset.
    /// </summary>
    public IEnumerable<(string Name, int Offset, int Record)> SgeoRecords()
    {
        if (First("SGEO") is not { PayloadSize: >= 4 } c) yield break;
        int stride = GeoStride["SGEO"], first = c.PayloadOffset + 4;
        int total = (c.PayloadSize - 4) / stride;
        // Clamping to total keeps the wrapped offset inside the chunk when the header claims more
        // records than exist.
        int count = (int)Math.Min(Bin.U32(Data, c.PayloadOffset), (uint)total);
        for (int i = 0; i < total; i++)
        {
            int o = first + i * stride;
            string name = Bin.CStr(Data, o, NodeName);
            if (name.Length > 0 && !name.Equals(NullName, StringComparison.OrdinalIgnoreCase))
                yield return (name, o, count > 0 ? first + i % count * stride : o);
        }
    }

    public HashSet<string> NodesFlagged(uint flags)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, _, r) in SgeoRecords())
            if ((Bin.U32(Data, r + NodeFlagsAt) & flags) != 0) names.Add(name);
        return names;
    }

    public HashSet<string> NodesOfType(uint type)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This is an exact match on the type word, unlike the bitwise test in NodesFlagged.
        foreach (var (name, _, r) in SgeoRecords())
            if (Bin.U32(Data, r + VgeoTypeAt) == type) names.Add(name);
        return names;
    }

    /// <summary>
    /// Uses the first type chunk in file order. VTFC stores the name in a FileField-wide field and
    /// the others in NameField; null means no type chunk exists.
    /// </summary>
    public string? DisplayName()
    {
        foreach (var root in Chunks)
            if (TypeChunks.ContainsKey(root.Tag))
                return Bin.CStr(Data, root.PayloadOffset, root.Tag == "VTFC" ? FileField : NameField);
        return null;
    }

    /// <summary>
    /// Returns null when no chunk maps to an extension; cdf is never returned because no tag maps
    /// to it.
    /// </summary>
    public string? FileType() => Chunks.Where(c => TypeChunks.ContainsKey(c.Tag))
        .Select(c => TypeChunks[c.Tag]).FirstOrDefault();

    public (string Name, string Body, string Vtf)? VcfcFields()
    {
        if (First("VCFC") is not { } c) return null;
        int p = c.PayloadOffset;
        // The payload holds three consecutive NUL-padded strings: a NameField name at 0, then two
        // FileField names at 16 and 29.
        return (Bin.CStr(Data, p, NameField), Bin.CStr(Data, p + NameField, FileField),
            Bin.CStr(Data, p + NameField + FileField, FileField));
    }

    /// <summary>
    /// Scans the whole file as Latin-1 text instead of walking chunks, so names anywhere in any
    /// payload are found. Lowercasing merges case variants in the set.
    /// </summary>
    public HashSet<string> References() =>
        RefRx.Matches(Bin.Latin1(Data)).Select(m => m.Value.ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// Returns the text after the last dot, lowercased. No dot or a trailing dot gives an empty
    /// string, which matches no entry in Extensions.
    /// </summary>
    public static string Ext(string name)
    {
        int dot = name.LastIndexOf('.');
        return dot >= 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
    }

    public static bool IsDefinition(string name) => Extensions.Contains(Ext(name));
}
