namespace I76.Formats.Imaging;

/// <summary>
/// Stored classification maps for decals, shipped as a lookup keyed on the
/// texture name rather than derived by the procedures.
///
/// Format: a gzip stream, so the file stays small without pulling in an
/// image-compression library.
/// </summary>
public sealed class CarMaskMap
{
    /// <summary>
    /// Keys are compared case-insensitively, so a second Add for the same stem in different case
    /// replaces the first.
    /// </summary>
    readonly Dictionary<string, Entry> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All entries, order unspecified. For offline tooling, which
    /// walks every mask rather than one decal at a time.</summary>
    public IReadOnlyCollection<Entry> Entries => _byKey.Values;

    /// <summary>
    /// Adding an entry replaces any existing entry with the same key; the last one added wins.
    /// </summary>
    public void Add(Entry e) => _byKey[e.Key] = e;

    /// <summary>The grouping key: the stem, with a trailing digit replaced
    /// by '?'.</summary>
    public static string KeyOf(string member)
    {
        string stem = CarMaterialTable.StemOf(member);
        // Only one trailing digit is replaced: "door12" becomes "door1?", not "door??".
        return stem.Length > 0 && char.IsAsciiDigit(stem[stem.Length - 1])
            ? stem.Substring(0, stem.Length - 1) + "?"
            : stem;
    }

    /// <summary>The mask for this decal, or null. Exact name first, then the
    /// grouped key; dimensions must agree, so a group member with a different
    /// size falls through to the procedures rather than getting a wrong map.</summary>
    public byte[]? Ids(string member, int w, int h)
    {
        Entry e;
        // A lookup that finds the key but has different dimensions does not return; it falls
        // through to the grouped key.
        if (_byKey.TryGetValue(CarMaterialTable.StemOf(member), out e) && e.W == w && e.H == h)
            return e.Ids;
        if (_byKey.TryGetValue(KeyOf(member), out e) && e.W == w && e.H == h)
            return e.Ids;
        return null;
    }

    /// <summary>Whether an entry exists at all, for the category's known-set
    /// floor.</summary>
    public bool Has(string member)
        => _byKey.ContainsKey(CarMaterialTable.StemOf(member)) || _byKey.ContainsKey(KeyOf(member));

    /// <summary>Format: magic "CMK1", i32 entry count, then per entry: the
    /// length-prefixed UTF-8 key, u16 W, u16 H, i32 run count and the runs
    /// (byte value, 7-bit encoded run length). Runs exist because decal ids
    /// are highly blocky.</summary>
    public void Write(Stream to)
    {
        // leaveOpen keeps the caller's stream usable. Disposal in reverse order flushes the writer
        // before the gzip footer is written.
        using var gz = new System.IO.Compression.GZipStream(to, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true);
        using var w = new BinaryWriter(gz, System.Text.Encoding.UTF8, leaveOpen: true);
        w.Write(System.Text.Encoding.ASCII.GetBytes("CMK1"));
        w.Write(_byKey.Count);
        // Entries are written in sorted key order, so the same map always produces the same bytes.
        foreach (var e in _byKey.Values.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Keys are lower-cased on write, so after a round trip the Key read back may differ in
            // case from the one added.
            w.Write(e.Key.ToLowerInvariant());
            w.Write((ushort)e.W);
            w.Write((ushort)e.H);
            var runs = new List<(byte Val, int N)>();
            // An empty Ids array produces zero runs, and Read accepts that only when W·H is also
            // 0.
            foreach (byte b in e.Ids)
                if (runs.Count > 0 && runs[runs.Count - 1].Val == b)
                    runs[runs.Count - 1] = (b, runs[runs.Count - 1].N + 1);
                else
                    runs.Add((b, 1));
            // The run count is a fixed i32 while each length is 7-bit encoded, so a run of 300
            // texels takes two bytes.
            w.Write(runs.Count);
            foreach (var (v, n) in runs)
            {
                w.Write(v);
                w.Write7BitEncodedInt(n);
            }
        }
    }

    public static CarMaskMap Read(Stream from)
    {
        using var gz = new System.IO.Compression.GZipStream(from, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true);
        using var r = new BinaryReader(gz, System.Text.Encoding.UTF8, leaveOpen: true);
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "CMK1")
            throw new FormatException("not a car mask file");
        var map = new CarMaskMap();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            string key = r.ReadString();
            int w = r.ReadUInt16(), h = r.ReadUInt16();
            int runs = r.ReadInt32();
            var ids = new byte[w * h];
            int pos = 0;
            for (int k = 0; k < runs; k++)
            {
                byte val = r.ReadByte();
                int len = r.Read7BitEncodedInt();
                // This check runs before the fill, so a corrupt or oversized run throws
                // FormatException instead of writing outside the array.
                if (pos + len > ids.Length)
                    throw new FormatException($"car mask {key}: runs overflow {w}x{h}");
                Array.Fill(ids, val, pos, len);
                pos += len;
            }
            // Runs that stop short of W·H texels are rejected too, so every entry that loads is
            // fully covered.
            if (pos != ids.Length)
                throw new FormatException($"car mask {key}: runs fill {pos} of {w * h} texels");
            map.Add(new Entry(key, w, h, ids));
        }
        return map;
    }

    static CarMaskMap? _default;

    /// <summary>The embedded map, or empty. Tests and tools may supply their
    /// own file via the environment.</summary>
    public static CarMaskMap Default => _default ??= LoadDefault();

    static CarMaskMap LoadDefault()
    {
        try
        {
            string? path = Environment.GetEnvironmentVariable("I76_CAR_MASKS_FILE");
            // An environment path that is set takes precedence over the embedded resource; a path
            // that does not exist falls back to the resource.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                using var fs = File.OpenRead(path);
                return Read(fs);
            }
            using var stream = typeof(CarMaskMap).Assembly.GetManifestResourceStream("CarMasks.bin");
            return stream is null ? new CarMaskMap() : Read(stream);
        }
        catch (Exception e) when (e is IOException or FormatException or System.IO.InvalidDataException)
        {
            return new CarMaskMap();
        }
    }

    /// <summary>Whether lookups are honoured. A break-switch for bisecting a
    /// swatch regression to the map or to the procedures.</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("I76_CAR_MASKS") != "0";

    /// <summary>One decal's classification map. Key is the lower-cased
    /// key both sides use; <see cref="Ids"/> indexes
    /// <see cref="CarMaterialTable.Order"/>.</summary>
    public sealed record Entry(string Key, int W, int H, byte[] Ids);
}
