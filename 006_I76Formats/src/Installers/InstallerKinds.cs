namespace I76.Formats.Installers;

/// <summary>Which of the two games a GOG installer or an install holds.</summary>
public enum GogGame { I76, Nitro }

/// <summary>How an Inno Setup data chunk is compressed.</summary>
public enum InnoCompression { Stored, Zlib, BZip2, Lzma1, Lzma2, Unknown }

/// <summary>The checksum a data entry carries for its decompressed bytes.</summary>
public enum ChecksumKind { None, Adler32, Crc32, Md5, Sha1, Sha256 }

/// <summary>What went wrong with an installer, for a caller to act on.</summary>
public enum InstallerError
{
    NotInno, UnsupportedVersion, Corrupt, GalaxyStub, Encrypted, UnsupportedCompression,
    MissingParts, ChecksumMismatch, NotTheGame, TargetInUse, NoSpace,
}

/// <summary>Base of the forward-only decoding streams: reading is all they do.</summary>
public abstract class ReadOnlyStream : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public abstract override int Read(Span<byte> buffer);
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>
/// One compressed block of setup headers: u32 CRC32 of the next five bytes, u32 stored size,
/// u8 compressed flag, then the stored bytes in CRC'd pieces of up to 4096 bytes (see
/// <see cref="CrcChunkStream"/>), LZMA1-compressed (5-byte properties first) when the flag is set.
/// </summary>
public static class InnoBlock
{
    /// <param name="afterCrc">The position just past the block, where the next block begins.</param>
    public static Stream Open(Stream s, InnoVersion v, out long afterCrc)
    {
        Span<byte> head = stackalloc byte[9];
        s.ReadExactly(head);
        if (Crc32.Compute(head[4..]) != BitConverter.ToUInt32(head))
            throw new InstallerException(InstallerError.Corrupt, "the installer's setup headers are damaged (block header CRC mismatch)");
        uint stored = BitConverter.ToUInt32(head[4..]);
        afterCrc = s.Position + stored;
        Stream chunks = new CrcChunkStream(s, stored);
        return head[8] != 0 ? new LzmaStream(chunks) : chunks;
    }
}

/// <summary>The few PE resource lookups an installer check needs.</summary>
public static class PeResources
{
    /// <summary>File offset and size of resource <paramref name="type"/>/<paramref name="id"/>
    /// (first language), or null when the file is no PE image or lacks it.</summary>
    public static (long Offset, int Size)? Find(Stream s, int type, int id)
    {
        try
        {
            var r = new BinaryReader(s, System.Text.Encoding.ASCII, leaveOpen: true);
            if (s.Length < 0x40) return null;
            s.Position = 0x3C;
            uint pe = r.ReadUInt32();
            s.Position = pe;
            if (r.ReadUInt32() != 0x00004550) return null;            // "PE\0\0"
            s.Position = pe + 6;
            int sections = r.ReadUInt16();
            s.Position = pe + 20;
            int optSize = r.ReadUInt16();
            long opt = pe + 24;
            s.Position = opt;
            bool plus = r.ReadUInt16() == 0x20B;
            // The resource directory is data directory 2.
            s.Position = opt + (plus ? 112 : 96) + 2 * 8;
            uint rsrcRva = r.ReadUInt32();
            if (rsrcRva == 0) return null;
            long secTable = opt + optSize;
            long RvaToFile(uint rva)
            {
                for (int i = 0; i < sections; i++)
                {
                    s.Position = secTable + i * 40 + 8;
                    uint vsize = r.ReadUInt32(), va = r.ReadUInt32(), rawSize = r.ReadUInt32(), raw = r.ReadUInt32();
                    if (rva >= va && rva < va + Math.Max(vsize, rawSize)) return raw + (rva - va);
                }
                return -1;
            }
            long root = RvaToFile(rsrcRva);
            if (root < 0) return null;
            // Walks one directory level: the entry with the given id (or, for id -1, the first).
            long Entry(long dir, int want)
            {
                s.Position = dir + 12;
                int named = r.ReadUInt16(), ids = r.ReadUInt16();
                for (int i = 0; i < named + ids; i++)
                {
                    uint name = r.ReadUInt32(), off = r.ReadUInt32();
                    if (want < 0 || ((name & 0x80000000) == 0 && name == want)) return off;
                }
                return -1;
            }
            long t = Entry(root, type);
            if (t < 0 || (t & 0x80000000) == 0) return null;
            long n = Entry(root + (t & 0x7FFFFFFF), id);
            if (n < 0 || (n & 0x80000000) == 0) return null;
            long l = Entry(root + (n & 0x7FFFFFFF), -1);
            if (l < 0 || (l & 0x80000000) != 0) return null;
            s.Position = root + l;
            uint dataRva = r.ReadUInt32(), size = r.ReadUInt32();
            long at = RvaToFile(dataRva);
            return at < 0 ? null : (at, (int)size);
        }
        catch (EndOfStreamException) { return null; }
    }

    /// <summary>A GOG Galaxy downloader names the client in its text; an offline installer
    /// without an Inno offset table that does is taken for one.</summary>
    public static bool LooksLikeGalaxyStub(Stream s)
    {
        s.Position = 0;
        byte[] buf = new byte[(int)Math.Min(s.Length, 32 << 20)];
        s.ReadExactly(buf);
        return buf.AsSpan().IndexOf("GOG Galaxy"u8) >= 0
            || buf.AsSpan().IndexOf(System.Text.Encoding.Unicode.GetBytes("GOG Galaxy")) >= 0;
    }
}
