using System.Buffers.Binary;
using System.Text;

namespace I76.Formats.Vfs;

/// <summary>One source line of the text index.</summary>
/// <param name="IsDir"><c>dir:</c> lines target a directory rather than a CD volume.</param>
/// <param name="CdIndex">CD volume number taken from the <c>cd</c> prefix; 0 for directories or an unparsable number.</param>
public sealed record ZixSource(bool IsDir, string Name, int CdIndex);

public sealed record ZixEntry(int Source, string Name);

/// <summary>Text index: CD volume list → per-file source → entry lines.</summary>
public sealed class ZixIndex
{
    public int DeclaredCount { get; }
    public List<string> CdVolumes { get; } = [];
    public List<ZixSource> Sources { get; } = [];
    public List<ZixEntry> Entries { get; } = [];

    /// <param name="text">Raw Latin-1 bytes; sections are separated by lines starting with <c>-</c>.</param>
    public ZixIndex(byte[] text)
    {
        var lines = Encoding.Latin1.GetString(text).Replace("\r\n", "\n").Split('\n');
        int i = 0;
        // The first line must be an integer count; a missing or non-numeric line throws rather
        // than giving an empty index.
        DeclaredCount = int.Parse(lines[i++].Trim());
        for (; i < lines.Length && !lines[i].StartsWith('-'); i++)
            if (lines[i].Trim().Length > 0) CdVolumes.Add(lines[i].Trim());
        i++;                                                               // skip the section header
        for (; i < lines.Length && !lines[i].StartsWith('-'); i++)
        {
            // A null separator array splits on any whitespace, so tabs and runs of spaces both
            // separate tokens.
            var tok = lines[i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 2) continue;
            if (tok[0].Equals("dir:", StringComparison.OrdinalIgnoreCase)) Sources.Add(new ZixSource(true, tok[1], 0));
            else if (tok[0].StartsWith("cd", StringComparison.OrdinalIgnoreCase))
                Sources.Add(new ZixSource(false, tok[1],
                    int.TryParse(tok[0][2..], out var cd) ? cd : 0));
        }
        i++;                                                               // skip the section header
        for (; i < lines.Length; i++)
        {
            var tok = lines[i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 2) continue;
            // The source number must parse or the constructor throws; names are lowercased so
            // later lookups can match them regardless of case.
            Entries.Add(new ZixEntry(int.Parse(tok[0]), tok[1].ToLowerInvariant()));
        }
    }
}

/// <summary>
/// The game's resource archives: a 28-byte header with the ASCII signature <c>ZFSF</c>, followed by
/// chained 3604-byte directory tables of up to 100 entries with 16-byte names, each entry pointing
/// at a stored or LZO-compressed record, optionally XOR-scrambled with a 32-bit key.
/// </summary>
public sealed class ZfsArchive
{
    public const int HeaderSize = 28, DTableSize = 3604, EntrySize = 36, EntriesPerDTable = 100;
    public const uint FlagDeleted = 1, MethodMask = 6;     // compression code 0/2/4 → stored/lzo1x/lzo1y

    public string Path { get; }
    public int Version { get; }
    public int Const16 { get; }            // 16
    public int PerTable { get; }           // 100
    public int Count { get; }              // archive-wide entry count
    public uint XorKey { get; }            // 0 = data stored in the clear
    public int DTables { get; private set; }
    public IReadOnlyList<ZfsEntry> Entries { get; }
    private readonly Dictionary<string, ZfsEntry> _byName = new(StringComparer.OrdinalIgnoreCase);

    public ZfsArchive(string path)
    {
        Path = path;
        using var f = File.OpenRead(path);
        var header = new byte[HeaderSize];
        if (f.Read(header) != HeaderSize || Encoding.Latin1.GetString(header, 0, 4) != "ZFSF")
            throw new System.IO.InvalidDataException($"{path}: not a ZFS archive");
        var h = header.AsSpan(4);
        Version = BinaryPrimitives.ReadInt32LittleEndian(h);
        Const16 = BinaryPrimitives.ReadInt32LittleEndian(h[4..]);
        PerTable = BinaryPrimitives.ReadInt32LittleEndian(h[8..]);
        Count = BinaryPrimitives.ReadInt32LittleEndian(h[12..]);
        XorKey = BinaryPrimitives.ReadUInt32LittleEndian(h[16..]);
        int offset = BinaryPrimitives.ReadInt32LittleEndian(h[20..]);
        // Any header other than version 1 with 16-byte names and 100 entries per table is rejected
        // before the directory is walked.
        if ((Version, Const16, PerTable) != (1, 16, EntriesPerDTable))
            throw new System.IO.InvalidDataException($"{path}: unexpected header constants {Version},{Const16},{PerTable}");

        Entries = ReadDirectory(f, offset);
        // TryAdd keeps the first entry for a name that appears twice in any casing, so Find
        // returns the earliest one in directory order.
        foreach (var e in Entries) _byName.TryAdd(e.Name, e);
    }

    private List<ZfsEntry> ReadDirectory(FileStream f, int offset)
    {
        var list = new List<ZfsEntry>();
        var buf = new byte[DTableSize];
        DTables = 0;
        while (offset != 0)
        {
            f.Seek(offset, SeekOrigin.Begin);
            if (f.Read(buf) != DTableSize) throw new System.IO.InvalidDataException($"{Path}: truncated directory table");
            DTables++;
            // The first 4 bytes of each table give the offset of the next table; 0 ends the chain,
            // so 4 + 100 × 36 = 3604 bytes per table.
            offset = BinaryPrimitives.ReadInt32LittleEndian(buf);
            for (int i = 0; i < EntriesPerDTable; i++)
            {
                var e = buf.AsSpan(4 + i * EntrySize, EntrySize);
                // A zero first name byte marks an unused slot; later slots in the same table are
                // not read, but the chain still continues to the next table.
                if (e[0] == 0) break;                           // first empty slot ends the table
                uint flags = BinaryPrimitives.ReadUInt32LittleEndian(e[32..]);
                // Deleted entries are dropped entirely, so they appear neither in Entries nor in
                // lookups.
                if ((flags & FlagDeleted) != 0) continue;       // deleted entry
                list.Add(new ZfsEntry(Bin.CStr(e[..16]),
                    BinaryPrimitives.ReadInt32LittleEndian(e[16..]),
                    BinaryPrimitives.ReadInt32LittleEndian(e[24..]),
                    flags));
            }
        }
        return list;
    }

    /// <summary>Case-insensitive lookup; null if the archive has no such entry.</summary>
    public ZfsEntry? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>Reads, decompresses, and XOR-unscrambles an entry's contents.</summary>
    public byte[] Read(ZfsEntry e)
    {
        var raw = new byte[e.StoredSize];
        // A separate stream per call lets reads run without sharing the constructor's stream,
        // which is already closed; the buffer size of 1 effectively turns off buffering for these
        // single seek-and-read calls.
        using (var f = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess))
        {
            f.Seek(e.Offset, SeekOrigin.Begin);
            f.ReadExactly(raw);
        }
        var data = Lzo.DecompressZfsRecord(raw, e.Flags, e.Size);
        if (XorKey != 0)
        {
            Span<byte> key = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(key, XorKey);
            // XOR runs in whole 4-byte words only; a trailing 1–3 bytes stays unscrambled because
            // the loop stops once fewer than four bytes remain, e.g. 10 bytes gets words at 0 and
            // 4 and leaves bytes 8–9 unchanged.
            for (int i = 0; i + 3 < data.Length; i += 4)
                for (int k = 0; k < 4; k++) data[i + k] ^= key[k];
        }
        return data;
    }
}

/// <summary>One 36-byte directory entry. <see cref="StoredSize"/> is the on-disk record size; <see cref="Size"/> the original — equal for method 0.</summary>
public sealed record ZfsEntry(string Name, int Offset, int StoredSize, uint Flags)
{
    public uint Method => Flags & ZfsArchive.MethodMask;
    /// <summary>
    /// For compressed methods the original size sits in the flag bits above bit 7, so flags
    /// 0x00012302 gives method 2 and size 0x123 = 291 bytes.
    /// </summary>
    public int Size => Method == 0 ? StoredSize : (int)(Flags >>> 8);
    public string MethodName => Method switch { 0 => "stored", 2 => "lzo1x", 4 => "lzo1y", _ => "?" };
}
