namespace I76.Formats.Fsm;

using System.Buffers.Binary;
using System.Text;
using I76.Formats.Mission.Edit;

/// <summary>
/// The mission script chunk: the prototype, actor and sound tables, the
/// path table carried as raw bytes (<c>PathTable</c>, located by
/// <see cref="FsmPaths"/>), the thread table, the data words and the code.
/// </summary>
public sealed class FsmChunk
{
    public List<string> Prototypes { get; set; } = [];

    public List<FsmActorEntry> Actors { get; set; } = [];

    public List<string> Sounds { get; set; } = [];

    /// <summary>
    /// The path table as it stands in the file, located with
    /// <see cref="FsmPaths.Locate"/> and written back as is.
    /// </summary>
    public byte[] PathTable { get; set; } = new byte[4];

    /// <summary>
    /// The thread table: each entry's start position and parameter cells.
    /// </summary>
    public List<FsmThreadEntry> Threads { get; set; } = [];

    /// <summary>
    /// The script's data words.
    /// </summary>
    public List<int> Data { get; set; } = [];

    /// <summary>
    /// The instructions, each 8 bytes: opcode then operand, operand a
    /// prototype index or a position for the branches.
    /// </summary>
    public List<FsmInstr> Code { get; set; } = [];

    public bool WasEmpty { get; init; }

    /// <summary>The decoded path table, read from the chunk's tables
    /// written against an empty thread, data and code section.</summary>
    public List<PathEntry> Paths => FsmPaths.Read(Payload(false));

    public const int NameSlot = 40;
    public const int ActorSize = 48;
    public const int ThreadSlots = 40;
    public const int ThreadSize = (ThreadSlots + 2) * 4;

    /// <summary>
    /// Parses the chunk in file order: three name tables, the path table, threads, data and code.
    /// Any overrun or trailing byte throws InvalidDataException.
    /// </summary>
    public static FsmChunk Read(byte[] b)
    {
        // An empty chunk is kept as empty so that ToBytes can give back empty bytes for it.
        if (b.Length == 0)
        {
            return new() { WasEmpty = true };
        }

        int off = 0;
        int U()
        {
            if (off + 4 > b.Length)
            {
                throw new InvalidDataException($"the script ends at {b.Length} inside a table (offset {off})");
            }

            var v = (int)Bin.U32(b, off);
            off += 4;
            return v;
        }
        // The size is a long so that 4L or 8L times a count cannot overflow. A negative count
        // gives a negative size, which is rejected here.
        void Need(long at)
        {
            if (at < 0 || off + at > b.Length)
            {
                throw new InvalidDataException($"the script ends at {b.Length} inside a table (offset {off})");
            }
        }

        var c = new FsmChunk();
        for (int i = U(), k = 0; k < i; k++)
        {
            Need(NameSlot);
            c.Prototypes.Add(Name(b, off));
            off += NameSlot;
        }

        for (int i = U(), k = 0; k < i; k++)
        {
            Need(ActorSize);
            // Each actor row is 48 bytes: a 40-byte name slot, then an 8-byte id.
            c.Actors.Add(new(Name(b, off), b.AsSpan(off + NameSlot, 8).ToArray()));
            off += ActorSize;
        }

        for (int i = U(), k = 0; k < i; k++)
        {
            Need(NameSlot);
            c.Sounds.Add(Name(b, off));
            off += NameSlot;
        }

        // The path table: variable width, so it is carried whole.
        (int PtStart, int PtEnd)? pt = FsmPaths.Locate(b) ?? throw new InvalidDataException(
            "the script's path table does not parse");
        // The bytes between PtStart and PtEnd are copied unchanged, so Payload writes the table
        // back exactly as read.
        c.PathTable = b.AsSpan(pt.Value.PtStart, pt.Value.PtEnd - pt.Value.PtStart).ToArray();
        off = pt.Value.PtEnd;

        for (int i = U(), k = 0; k < i; k++)
        {
            // The whole fixed row is checked first: start, count and 40 cells, 42 words in all or
            // 168 bytes.
            Need(ThreadSize);
            var start = U();
            var used = U();
            // A count above 40 would make the spare array negative, so it is rejected here.
            if (used is < 0 or > ThreadSlots)
            {
                throw new InvalidDataException($"thread {k}: {used} parameters (at most {ThreadSlots})");
            }

            var cells = new int[used];
            for (int j = 0; j < used; j++)
            {
                cells[j] = U();
            }

            var spare = new int[ThreadSlots - used];
            for (int j = 0; j < spare.Length; j++)
            {
                spare[j] = U();
            }

            // Unused slots are kept only when some are non-zero. Payload writes zeros when Spare
            // is empty, so the file's bytes round-trip either way.
            c.Threads.Add(new(start, cells)
            {
                Spare = Array.TrueForAll(spare, v => v == 0) ? [] : spare
            });
        }

        var ndata = U();
        // A negative count fails here, before the loop, instead of silently reading nothing.
        Need(4L * ndata);
        for (int i = 0; i < ndata; i++)
        {
            c.Data.Add(U());
        }

        var ninstr = U();
        Need(8L * ninstr);
        for (int i = 0; i < ninstr; i++)
        {
            var op = U();
            var arg = U();
            c.Code.Add(new(op, arg));
        }

        // Bytes left after the code section mean the layout was not understood, so they are
        // rejected instead of being dropped on save.
        return off != b.Length
            ? throw new InvalidDataException($"{b.Length - off} bytes follow the code")
            : c;
    }

    /// <summary>
    /// The chunk back to file bytes. An empty chunk that was never
    /// touched is emitted as empty bytes, so a save cannot grow a mission
    /// that had nothing there.
    /// </summary>
    public byte[] ToBytes()
    {
        // The default PathTable is four bytes holding a zero. The chunk counts as untouched only
        // while every table still matches what Read gives for empty input.
        if (WasEmpty && Prototypes.Count == 0 && Actors.Count == 0 && Sounds.Count == 0
            && Threads.Count == 0 && Data.Count == 0 && Code.Count == 0
            && PathTable.Length == 4 && Bin.U32(PathTable, 0) == 0)
        {
            return [];
        }

        return Payload(true);
    }

    /// <summary>
    /// The chunk as bytes: the tables always, the thread table, data and
    /// code only when asked for, otherwise three zero counts in their place.
    /// </summary>
    private byte[] Payload(bool withCode)
    {
        using var ms = new MemoryStream();
        var u = new byte[4];
        // Every count and word is written as a little-endian 32-bit value, matching what Bin.U32
        // reads.
        void W(int v)
        {
            BinaryPrimitives.WriteInt32LittleEndian(u, v);
            ms.Write(u);
        }

        W(Prototypes.Count);
        foreach (var name in Prototypes)
        {
            ms.Write(Slot(name, "prototype"));
        }

        W(Actors.Count);
        foreach (var a in Actors)
        {
            ms.Write(Slot(a.Label, "actor label"));
            // The id must fill the 8 bytes after the name slot, or the 48-byte actor row would
            // shift everything after it.
            if (a.Id.Length != 8)
            {
                throw new ArgumentException($"actor {a.Label}: the placement name is 8 bytes");
            }

            ms.Write(a.Id);
        }

        W(Sounds.Count);
        foreach (var name in Sounds)
        {
            ms.Write(Slot(name, "sound"));
        }

        ms.Write(PathTable);

        // The three zero words stand for the thread, data and code counts. The Paths property uses
        // this form so FsmPaths.Read sees only the tables.
        if (!withCode)
        {
            W(0);
            W(0);
            W(0);
            return ms.ToArray();
        }

        W(Threads.Count);
        foreach (var t in Threads)
        {
            if (t.Cells.Length > ThreadSlots)
            {
                throw new ArgumentException($"a thread has {t.Cells.Length} parameters (at most {ThreadSlots})");
            }

            W(t.StartPc);
            W(t.Cells.Length);
            foreach (var v in t.Cells)
            {
                W(v);
            }

            // Pads each row to 40 slots. Spare fills the slots after the cells as far as it
            // reaches, and the rest are zero.
            for (int j = t.Cells.Length; j < ThreadSlots; j++)
            {
                W(j - t.Cells.Length < t.Spare.Length ? t.Spare[j - t.Cells.Length] : 0);
            }
        }

        W(Data.Count);
        foreach (var v in Data)
        {
            W(v);
        }

        W(Code.Count);
        foreach (var i in Code)
        {
            W(i.Op);
            W(i.Arg);
        }

        return ms.ToArray();
    }

    public static byte[] Slot(string s, string what)
    {
        // At most 39 characters, so the 40-byte slot always keeps at least one trailing zero. Only
        // characters from 0x20 to 0xFF are allowed, so each maps to a single Latin-1 byte.
        if (s.Length > NameSlot - 1 || s.Any(ch => ch is < ' ' or > (char)0xFF))
        {
            throw new ArgumentException($"{what} '{s}': at most {NameSlot - 1} characters, printable");
        }

        // The slot starts zeroed, so the text is zero-terminated and zero-padded.
        var b = new byte[NameSlot];
        Encoding.Latin1.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static string Name(byte[] b, int at) => Bin.CStr(b, at, NameSlot);
}

public sealed record FsmActorEntry(string Label, byte[] Id);

/// <summary>
/// A row of the thread table: the position the thread starts from, its
/// parameter cells, and the unused slots after them when they are not
/// all zero.
/// </summary>
public sealed record FsmThreadEntry(int StartPc, int[] Cells)
{
    public int[] Spare { get; init; } = [];
}
