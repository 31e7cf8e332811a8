using System.Buffers.Binary;
using System.Numerics;
using System.Text.RegularExpressions;
using I76.Formats.Bwd2;

namespace I76.Formats.Mission;

/// <summary>Mission .m file: a BWD2 chunk file whose top-level containers (WDEF, TDEF, RDEF, ODEF, LDEF,
/// ADEF) hold child chunks: the ZMAP terrain grid, road segments, placed objects, lights and the FSM
/// payload.</summary>
public sealed class MissionFile
{
    public const int TerrainTile = 128;
    public const int TerrainTileBytes = 32768;
    public const int HeightMask = 4095;
    public const int SurfaceShift = 12;
    public const int ZmapGrid = 80;
    public const byte ZmapEmpty = 0xFF;
    public const float WorldScale = 5f;
    public const int RsegPoint = 24;
    public const int FsmNameSlot = 40;
    public const int FsmActorLabel = 0;     // label name
    public const int FsmActorObject = 40;   // world-prop name
    public const int FsmPathName = 40;      // frozen path: name then stride-12 points
    public const string ObjTag = "OBJ\0";
    public const int NameMask = 0x7F;
    public static readonly string[] MissionChunks = ["WDEF", "TDEF", "RDEF", "ODEF", "LDEF", "ADEF"];
    public static readonly string[] Keywords = ["spawn", "regen"];
    private static readonly (string Name, int Stride)[] FsmTableDefs = [("opcodes", 40), ("actors", 48), ("sounds", 40)];
    private static readonly Regex WdefRef = new(@"[A-Za-z0-9_]{1,8}\.(?:act|lum|tbl|npt|map|sdf|tab)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The terrain heightfield: the ZMAP algorithm byte and the raw 80x80 grid that follows it.</summary>
    public (int Algorithm, byte[] Grid) TerrainGrid()
    {
        foreach (var (info, body) in Subs("TDEF"))
            if (info.Tag == "ZMAP")
            {
                byte alg = body[0];
                // The grid is 80 x 80 = 6400 bytes following the algorithm byte, with no bounds
                // check beyond the span's own.
                return (alg, body.AsSpan(1, ZmapGrid * ZmapGrid).ToArray());
            }
        throw new InvalidDataException("no TDEF/ZMAP");
    }

    /// <summary>The terrain name stored in TDEF's ZONE chunk, or null when absent or empty.</summary>
    public string? TerrainName()
    {
        foreach (var (info, body) in Subs("TDEF"))
            if (info.Tag == "ZONE" && body.Length > 1)
            {
                // Byte 0 of ZONE comes before the name, so the string starts at byte 1.
                string? name = Bin.CStr(body, 1, body.Length - 1);
                if (!string.IsNullOrEmpty(name)) return name;
            }
        return null;
    }

    /// <summary>WDEF world revision counter (WREV u32), or 0 when absent.</summary>
    public uint WorldRevision()
    {
        foreach (var (info, body) in Subs("WDEF"))
            if (info.Tag == "WREV" && body.Length >= 4) return Bin.U32(body, 0);
        return 0;
    }

    /// <summary>The raw payload of the mission's LDEF chunk, or empty when there is none.</summary>
    public byte[] LdefRaw()
    {
        var chunk = File.First("LDEF");
        return chunk is null ? [] : Body(chunk.Value).ToArray();
    }

    public List<RoadSegment>? RoadOverride { get; set; }

    // Mission roads: RDEF > RSEG records: u32 surface, u32 count, then count
    // 24-byte points whose first two floats are the centerline x,y.
    public List<RoadSegment> RoadSegments()
    {
        if (RoadOverride is { } road)
        {
            // A copy is returned so callers cannot change the override list.
            return [.. road];
        }

        var outp = new List<RoadSegment>();
        foreach (var (info, body) in Subs("RDEF"))
        {
            if (info.Tag != "RSEG")
            {
                continue;
            }

            uint surface = Bin.U32(body, 0);
            uint count = Bin.U32(body, 4);
            var points = new List<RoadPoint>();
            for (int i = 0; i < count; i++)
            {
                // Points start after the 8-byte surface and count header; point i sits at 8 + 24i.
                int o = 8 + (i * RsegPoint);
                points.Add(new RoadPoint(Bin.F32(body, o), Bin.F32(body, o + 4), body.AsSpan(o, RsegPoint).ToArray()));
            }

            outp.Add(new RoadSegment(surface, points));
        }

        return outp;
    }

    public byte[]? FsmOverride { get; set; }

    /// <summary>The ADEF "FSM\0" chunk payload (or the override), empty when absent.</summary>
    public byte[] FsmPayload()
    {
        if (FsmOverride is { } fsm)
        {
            // The override is returned as is, not copied.
            return fsm;
        }

        foreach (var (info, body) in Subs("ADEF"))
        {
            if (info.Tag == "FSM\0")
            {
                return body;
            }
        }

        return [];
    }

    // FSM payload: u32 opcode count + 40-byte opcode names; stops at the first
    // empty or non-printable name.
    public List<string> FsmOpcodes()
    {
        byte[] p = FsmPayload();
        if (p.Length < 4)
        {
            return [];
        }

        uint count = Bin.U32(p, 0);
        var outp = new List<string>();
        // The loop stops when the declared count is reached or the next 40-byte slot would pass
        // the end of the payload, whichever comes first.
        for (int off = 4; off + FsmNameSlot <= p.Length && outp.Count < count; off += FsmNameSlot)
        {
            var slot = p.AsSpan(off, FsmNameSlot);
            int end = slot.IndexOf((byte)0);
            var name = end < 0 ? slot : slot[..end];
            if (name.Length == 0)
            {
                break;
            }

            bool printable = true;
            foreach (byte b in name)
            {
                // Bytes from NameMask (0x7F) up end the list, as do control bytes below 32.
                if (b < 32 || b >= NameMask)
                {
                    printable = false;
                    break;
                }
            }

            if (!printable)
            {
                break;
            }

            outp.Add(Bin.Latin1(name));
        }

        return outp;
    }

    /// <summary>The FSM payload's table layout: opcode/actor/sound offsets, counts and
    /// per-record strides, then the frozen paths.</summary>
    public FsmTables? GetFsmTables()
    {
        byte[] p = FsmPayload();
        if (p.Length < 4) return null;
        int off = 0;
        var t = new (int offset, int count, int size)[3];
        for (int i = 0; i < FsmTableDefs.Length; i++)
        {
            // Each table is a u32 count followed by count records of fixed stride; its offset
            // points at the count word, so record i starts at offset + 4 + i * stride.
            int count = FitCount(Bin.U32(p, off), FsmTableDefs[i].Stride, p.Length - off - 4);
            t[i] = (off, count, FsmTableDefs[i].Stride);
            off += 4 + (count * FsmTableDefs[i].Stride);
        }

        // Each path needs at least 44 bytes (a 40-byte name plus a u32 point count), so that is
        // the minimum stride used to bound the path count.
        int np = FitCount(Bin.U32(p, off), 44, p.Length - off - 4);
        var navOff = off;
        off += 4;
        var paths = new List<NavPath>();
        for (int i = 0; i < np; i++)
        {
            string path = Bin.CStr(p, off, 40);
            int po = off + 40 + 4;
            // SurfaceShift is 12, which here is the size of three floats per point and not a bit
            // shift; a 5-point path takes 44 + 60 = 104 bytes.
            int count = FitCount(Bin.U32(p, off + 40), SurfaceShift, p.Length - po);
            var points = new List<Vector3>(count);
            for (int k = 0; k < count; k++)
            {
                points.Add(new Vector3(Bin.F32(p, po + (k * SurfaceShift)), Bin.F32(p, po + (k * SurfaceShift) + 4),
                    Bin.F32(p, po + (k * SurfaceShift) + 8)));
            }

            paths.Add(new NavPath(path, points));
            off = po + (count * SurfaceShift);
        }

        // ProgramOffset is where the frozen paths end, so the opcode program starts there.
        return new FsmTables(t[0], t[1], t[2], (navOff, np), paths, off, p.Length);
    }

    /// <summary>Parse the whole FSM payload: the name tables, the frozen paths, each opcode's two call ids
    /// and 40 slots, the integer and paired-word tables, and whether the read ended exactly at the
    /// payload's end.</summary>
    public FsmProgram? ReadFsmProgram()
    {
        byte[] d = FsmPayload();
        if (d.Length < 4) return null;
        int off = 0;
        uint U() { uint v = Bin.U32(d, off); off += 4; return v; }
        var protos = new List<string>();
        int n = FitCount(U(), 40, d.Length - off);
        for (int i = 0; i < n; i++, off += 40) protos.Add(Bin.CStr(d, off, 40));
        var calls = new List<(string Name, byte[] Raw)>();
        n = FitCount(U(), 48, d.Length - off);
        // An actor record is 48 bytes: a 40-byte name, then 8 raw bytes kept as they are.
        for (int i = 0; i < n; i++, off += 48) calls.Add((Bin.CStr(d, off, 40), d.AsSpan(off + 40, 8).ToArray()));
        var frozen = new List<string>();
        n = FitCount(U(), 40, d.Length - off);
        for (int i = 0; i < n; i++, off += 40) frozen.Add(Bin.CStr(d, off, 40));
        var paths = new List<NavPath>();
        n = FitCount(U(), 44, d.Length - off);
        for (int i = 0; i < n; i++)
        {
            string path = Bin.CStr(d, off, 40);
            int po = off + 40 + 4;
            int c = FitCount(Bin.U32(d, off + 40), SurfaceShift, d.Length - po);
            var pts = new List<Vector3>(c);
            for (int k = 0; k < c; k++)
                pts.Add(new Vector3(Bin.F32(d, po + (k * SurfaceShift)), Bin.F32(d, po + (k * SurfaceShift) + 4), Bin.F32(d, po + (k * SurfaceShift) + 8)));
            paths.Add(new NavPath(path, pts));
            off = po + (c * SurfaceShift);
        }

        var ops = new List<(int Call, int Call2, int[] Slot)>();
        // Each program record is 42 u32s: two call ids and 40 slots, 168 bytes.
        n = FitCount(U(), 42 * 4, d.Length - off);
        for (int i = 0; i < n; i++)
        {
            int call = (int)U();
            int call2 = (int)U();
            var slot = new int[40];
            for (int s = 0; s < 40; s++) slot[s] = (int)U();
            ops.Add((call, call2, slot));
        }

        var ints = new int[FitCount(U(), 4, d.Length - off)];
        for (int i = 0; i < ints.Length; i++) ints[i] = (int)U();
        var floats = new (uint A, uint B)[FitCount(U(), 8, d.Length - off)];
        for (int i = 0; i < floats.Length; i++) { floats[i] = (Bin.U32(d, off), Bin.U32(d, off + 4)); off += 8; }
        // The last flag is true only when every byte was consumed, which shows the layout matched
        // the payload.
        return new FsmProgram(protos, calls, frozen, paths, ops, ints, floats, off == d.Length);
    }

    private static int FitCount(uint count, int stride, int remaining)
    {
        // A corrupt count fails here rather than running past the payload; remaining is the bytes
        // left after the count word, so for a stride of 40 with 400 bytes left, at most 10 records
        // fit.
        if (remaining < 0 || count > (uint)(remaining / stride))
            throw new InvalidDataException("FSM record count exceeds payload");
        return (int)count;
    }
    public List<(string Label, string Object)> FsmActors()
    {
        byte[] p = FsmPayload();
        var tables = GetFsmTables();
        if (tables == null)
        {
            return [];
        }

        var (offset, count, stride) = tables.Actors;
        var outp = new List<(string, string)>();
        for (int i = 0; i < count; i++)
        {
            // The extra 4 skips the table's count word.
            int o = offset + 4 + (i * stride);
            var nm = new byte[8];
            for (int k = 0; k < 8; k++)
            {
                // The object name's high bits are cleared before decoding, as in PlacedObjects, so
                // bytes above 0x7F give plain characters.
                nm[k] = (byte)(p[o + FsmActorObject + k] & NameMask);
            }

            outp.Add((Bin.CStr(p, o + FsmActorLabel, FsmNameSlot), Bin.CStr(nm)));
        }

        return outp;
    }

    /// <summary>Every .act/.lum/.tbl/.npt/.map/.sdf/.tab name quoted in WDEF, lowercased.</summary>
    public List<string> WdefRefs()
    {
        var w = File.First("WDEF");
        if (w is null)
        {
            return [];
        }

        string body = Bin.Latin1(Body(w.Value));
        // Matches are taken over the whole WDEF body decoded as Latin-1, so names can come from
        // any child chunk.
        return WdefRef.Matches(body).Select(m => m.Value.ToLowerInvariant()).ToList();
    }

    /// <summary>
    /// Only the first .act match counts; null when there is none.
    /// </summary>
    public string? Palette() => WdefRefs().FirstOrDefault(r => r.EndsWith(".act"));

    public uint? MusicTrack()
    {
        foreach (var (info, body) in Subs("WDEF"))
        {
            if (info.Tag == "WRLD" && info.PayloadSize >= 4)
            {
                return Bin.U32(body, 0);
            }
        }

        return null;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public Bwd2File File { get; }
    public byte[] Data => File.Data;

    public MissionFile(string path) : this(path, System.IO.File.ReadAllBytes(path))
    {
    }

    public MissionFile(string path, byte[] data)
    {
        Path = path;
        File = new Bwd2File(data);
    }

    /// <summary>List chunk tags in order (for sanity comparison across files).</summary>
    public List<string> ChunkTags() => File.Chunks.Select(c => c.Tag).ToList();

    public List<PlacedObject> PlacedObjects()
    {
        // Object defs live in ODEF chunks: "OBJ\0" carries an 8-byte name whose characters' high bits form a
        // flag byte (bit k = name[k] >= 0x80), then floats from byte 8 and a vector at byte 44.
        var outp = new List<PlacedObject>();
        Span<byte> nm = stackalloc byte[8];
        foreach ((Chunk info, byte[] raw) in Subs("ODEF"))
        {
            if (info.Tag != ObjTag)
            {
                continue;
            }

            ReadOnlySpan<byte> raw8 = raw.AsSpan(0, 8);
            byte flags = 0;
            for (int k = 0; k < 8; k++)
            {
                nm[k] = (byte)(raw8[k] & NameMask);
                // Bit k of the flags comes from the high bit of name byte k; a byte of 0xC1 gives
                // the name character 'A' and sets that bit.
                flags |= (byte)(((raw8[k] >> 7) & 1) << k);
            }

            outp.Add(new PlacedObject(
                Bin.CStr(nm),
                flags,
                Bin.F32s(raw, 8, 9),
                new Vector3(Bin.F32(raw, 44), Bin.F32(raw, 48), Bin.F32(raw, 52)),
                raw));
        }

        return outp;
    }

    private ReadOnlySpan<byte> Body(Chunk c) => Data.AsSpan(c.PayloadOffset, c.PayloadSize);

    /// <summary>Child chunks of a container (TDEF/ODEF/RDEF/...) live in its payload.</summary>
    private IEnumerable<(Chunk Info, byte[] Body)> Subs(string tag)
    {
        foreach (var c in File.Chunks.Where(c => c.Tag == tag))
        {
            byte[] body = Data.AsSpan(c.PayloadOffset, c.PayloadSize).ToArray();
            foreach (var sub in SubChunks(body))
            {
                // Sub-chunk bodies are copied so callers can index from 0 within each child.
                yield return (sub, body.AsSpan(sub.PayloadOffset, sub.PayloadSize).ToArray());
            }
        }
    }

    /// <summary>Child chunks of a container payload (4-byte tag, u32 length, then payload).</summary>
    public static List<Chunk> SubChunks(ReadOnlySpan<byte> payload)
    {
        var outp = new List<Chunk>();
        int pos = 0;
        while (pos + 8 <= payload.Length)
        {
            string tag = Bin.Latin1(payload.Slice(pos, 4));
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(payload[(pos + 4)..]);
            // A length under 8 could not cover its own header and would loop forever, and one past
            // the end would overrun, so parsing stops at the first bad header.
            if (len < 8 || pos + len > payload.Length)
            {
                break;
            }

            // The length includes the 8-byte header, so the chunk's payload offset and size come
            // from Chunk.
            outp.Add(new Chunk(tag, pos, (int)len));
            pos += (int)len;
        }

        return outp;
    }
}
