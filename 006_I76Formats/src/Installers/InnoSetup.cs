using System.IO;
using System.Text;

namespace I76.Formats.Installers;

/// <summary>
/// An Inno Setup installer opened for reading: the loader's offset table
/// points at the setup data, whose "Inno Setup Setup Data" string tells
/// which layout the blocks use. Read here are the setup header, the
/// languages, the file entries and the data-entry index; file contents stay
/// in the .exe, in whatever compression the header names.
/// </summary>
public sealed partial class InnoSetup
{
    /// <summary>The version of the setup data format.</summary>
    public InnoVersion Version { get; private set; }

    /// <summary>The setup .exe this was opened from.</summary>
    public string Path { get; }

    /// <summary>The setup data's identification string.</summary>
    public string IdString { get; private set; } = "";

    /// <summary>The setup's header record.</summary>
    public InnoHeader Header { get; private set; } = null!;

    /// <summary>Where the file data starts in the .exe.</summary>
    public uint DataOffset { get; private set; }

    /// <summary>The file entries the setup keeps: target, condition strings and attributes.</summary>
    public IReadOnlyList<InnoFile> Files { get; private set; } = Array.Empty<InnoFile>();

    /// <summary>The data entries: one per chunk of file data in the .exe.</summary>
    public IReadOnlyList<InnoData> Data { get; private set; } = Array.Empty<InnoData>();

    /// <summary>The installer's language names.</summary>
    public IReadOnlyList<string> Languages { get; private set; } = Array.Empty<string>();

    /// <summary>The size of the file the offsets were read from.</summary>
    public long ExeLength { get; private set; }

    /// <summary>The offsets the loader recorded: where the setup data and the file data start.</summary>
    public readonly record struct LoaderOffsets(uint HeaderOffset, uint DataOffset);

    private InnoSetup(string path) => Path = path;

    /// <summary>A test hook: an instance built from the given parts, without a file behind it.</summary>
    internal static InnoSetup ForTests(string path, InnoHeader header, uint dataOffset,
        IReadOnlyList<InnoData> data, IReadOnlyList<InnoFile>? files = null)
        => new(path) { Header = header, DataOffset = dataOffset, Data = data,
            Files = files ?? Array.Empty<InnoFile>(),
            Version = InnoVersion.V(5, 5, 0, 0) with { Unicode = true } };

    /// <summary>
    /// Each magic is exactly 12 bytes and is matched in full; its index picks the loader version at
    /// the same index in LoaderVersions.
    /// </summary>
    private static readonly byte[][] LoaderMagics =
    {
        M("rDlPtS02", 0x87, 0x65, 0x56, 0x78),
        M("rDlPtS04", 0x87, 0x65, 0x56, 0x78),
        M("rDlPtS05", 0x87, 0x65, 0x56, 0x78),
        M("rDlPtS06", 0x87, 0x65, 0x56, 0x78),
        M("rDlPtS07", 0x87, 0x65, 0x56, 0x78),
        M("rDlPtS", 0xCD, 0xE6, 0xD7, 0x7B, 11, 42),
        M("nS5W7dT", 0x83, 0xAA, 0x1B, 15, 0x6A),
    };

    /// <summary>
    /// Must stay parallel to LoaderMagics: entry i is the loader version for magic i, so adding or
    /// reordering one without the other mislabels the layout.
    /// </summary>
    private static readonly InnoVersion[] LoaderVersions =
    {
        InnoVersion.V(1, 2, 10, 0), InnoVersion.V(4, 0, 0, 0), InnoVersion.V(4, 0, 3, 0), InnoVersion.V(4, 0, 10, 0), InnoVersion.V(4, 1, 6, 0),
        InnoVersion.V(5, 1, 5, 0),
        InnoVersion.V(5, 1, 5, 0),
    };

    private static byte[] M(string head, params int[] tail)
    {
        List<byte> o = new();
        foreach (byte ch in Encoding.ASCII.GetBytes(head)) o.Add(ch);
        foreach (byte p in tail.Select(x => (byte)x)) o.Add(p);
        return o.ToArray();
    }

    /// <summary>Finds the loader's offset table: through the pointer at 0x30, or the RCDATA 11111 resource.</summary>
    public static LoaderOffsets? FindOffsets(Stream s)
    {
        // The reader is left open so the caller's stream survives; it only reads fixed-size
        // integers, so the ASCII encoding never matters here.
        BinaryReader r = new(s, Encoding.ASCII, leaveOpen: true);
        // A file shorter than 0x40 bytes cannot hold the pointer at 0x30 plus its check value, so
        // only the resource lookup is tried.
        if (s.Length >= 0x40)
        {
            s.Position = 0x30;
            if (r.ReadUInt32() == 0x6F6E6E49)                   // "Inno"
            {
                uint stored = r.ReadUInt32(), inv = r.ReadUInt32();
                // The pointer counts only when its stored bitwise complement matches and the table
                // it points at parses; otherwise the resource lookup still gets a chance.
                if (stored == ~inv && ReadOffsetTable(s, stored) is { } t) return t;
            }
        }
        // Resource type 10 is RCDATA; the tuple's first element is taken as the table's position
        // in the file.
        if (PeResources.Find(s, 10, 11111) is ({ } rsrc, _))
            return ReadOffsetTable(s, rsrc);
        return null;
    }

    /// <summary>The table is a 12-byte magic, the loader's fields and, from 4.0.10, a CRC32 over what precedes it.</summary>
    private static LoaderOffsets? ReadOffsetTable(Stream s, long pos)
    {
        // A table whose 12-byte magic would run past the end of the file is rejected before
        // seeking.
        if (pos + 12 > s.Length) return null;
        s.Position = pos;
        BinaryReader r = new(s, Encoding.ASCII, leaveOpen: true);
        byte[] magic = r.ReadBytes(12);
        int li = Array.FindIndex(LoaderMagics, m => m.AsSpan().SequenceEqual(magic));
        if (li < 0) return null;
        InnoVersion lv = LoaderVersions[li];
        Crc32 crc = new();
        crc.Update(magic);
        // Every field read through U also feeds the CRC, so the checksum covers the magic and each
        // field in stored order.
        uint U() { byte[] b = r.ReadBytes(4); crc.Update(b); return BitConverter.ToUInt32(b); }
        // The fields before the two offsets are read only to advance and to feed the CRC; which of
        // them exist depends on the loader version, so their order here must not change.
        if (lv >= InnoVersion.V(5, 1, 5, 0)) U();
        U();
        U();
        if (lv < InnoVersion.V(4, 1, 6, 0)) U();
        U();
        U();
        // This older field is read without U, so it is left out of the CRC; loaders this old carry
        // no CRC anyway.
        if (lv < InnoVersion.V(4, 0, 0, 0)) r.ReadUInt32();
        uint headerOff = U(), dataOff = U();
        // From loader 4.0.10 on, a stored CRC that differs from the computed one makes the whole
        // table count as absent.
        if (lv >= InnoVersion.V(4, 0, 10, 0) && r.ReadUInt32() != crc.Value) return null;
        return new(headerOff, dataOff);
    }

    /// <summary>Opens an installer and reads its setup headers; the file is closed again afterwards.</summary>
    public static InnoSetup Open(string path)
    {
        using FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // The length is taken while the file is open, since the instance keeps no stream
        // afterwards.
        InnoSetup inst = new(path) { ExeLength = s.Length };
        if (FindOffsets(s) is not { } t)
        {
            // The Galaxy check runs only after no offset table is found, so a real installer is
            // never reported as a downloader.
            if (PeResources.LooksLikeGalaxyStub(s))
                throw new InstallerException(InstallerError.GalaxyStub, System.IO.Path.GetFileName(path)
                    + " is a GOG Galaxy downloader, not an offline installer: it holds no game"
                    + " data. Download the offline backup installer (setup_....exe) from your"
                    + " GOG library instead.");
            throw new InstallerException(InstallerError.NotInno,
                System.IO.Path.GetFileName(path) + " is not an Inno Setup installer.");
        }
        inst.DataOffset = t.DataOffset;
        // The setup data is read from the loader's header offset; the data offset is only stored,
        // as file contents are not read here.
        s.Position = t.HeaderOffset;
        inst.ReadHeaders(s);
        return inst;
    }
}
