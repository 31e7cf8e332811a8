using System.Buffers;
using System.IO;
using System.Text;

namespace I76.Formats.Installers;

/// <summary>
/// Binary reader for the Setup files: fixed-width records in the Delphi layout the
/// compiled script uses - strings are a 32-bit byte length then the bytes, and a Pascal
/// Integer (a Longint) is 32 bits.
/// </summary>
internal sealed class InnoReader
{
    private InnoVersion _v;
    private readonly BinaryReader _r;

    public InnoReader(Stream s, InnoVersion v)
    {
        _v = v;
        _r = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
    }

    private static readonly Encoding Ansi = MakeAnsi();
    private static Encoding MakeAnsi()
    {
        // Code page 1252 needs the CodePages provider; if it yields null or throws, Latin-1 is
        // used, which differs from 1252 only in 0x80..0x9F.
        try { return CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1; } catch (Exception) { return Encoding.Latin1; }
    }

    public byte U8() => _r.ReadByte();
    public ushort U16() => _r.ReadUInt16();
    public short I16() => _r.ReadInt16();
    public uint U32() => _r.ReadUInt32();
    public int I32() => _r.ReadInt32();
    public ulong U64() => _r.ReadUInt64();

    public byte[] Bytes(int n)
    {
        var b = _r.ReadBytes(n);
        if (b.Length != n) throw new EndOfStreamException();
        return b;
    }
    public void Skip(int n) => Bytes(n);

    /// <summary>A Delphi AnsiString: a 32-bit byte length then the raw bytes.</summary>
    public byte[] Bin()
    {
        uint n = U32();
        // Lengths above 2^28 (256 MiB) are rejected before the int cast, so a corrupt length fails
        // here instead of allocating or going negative.
        if (n > 1 << 28) throw new InvalidDataException($"string of {n} bytes");
        return Bytes((int)n);
    }
    /// <summary>Skip a Delphi AnsiString without buffering it.</summary>
    public void SkipBin()
    {
        uint n = U32();
        if (n > 1 << 28) throw new InvalidDataException($"string of {n} bytes");
        // The buffer is capped at 64 KiB, so a huge string is skipped in chunks; a zero length
        // allocates an empty array and skips nothing.
        var chunk = new byte[Math.Min(n, 65536)];
        while (n > 0)
        {
            int take = (int)Math.Min(n, (uint)chunk.Length);
            _r.BaseStream.ReadExactly(chunk, 0, take);
            n -= (uint)take;
        }
    }

    /// <summary>
    /// Read one string: a length-prefixed byte string, decoded as UTF-16 in a Unicode
    /// build and with the ANSI code page otherwise.
    /// </summary>
    public string Str()
    {
        var b = Bin();
        return _v.Unicode ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
    }

    public (string, string, string, string) Condition()
    {
        // Four strings are kept, then two more are read and dropped.
        string minVer = Str(), onlyBelow = Str(), back = Str(), back2 = Str();
        Str(); Str();
        return (minVer, onlyBelow, back, back2);
    }

    public void WinVer() => Skip(20);

    /// <summary>A set flag arrives as its numeric ords, LSB first in bytes.</summary>
    public bool[] Flags(int count)
    {
        // Rounds up to whole bytes: 10 flags take 2 bytes, 17 to 24 flags take 3.
        int bytes = (count + 7) / 8;
        var raw = Bytes(bytes);
        // A three-byte set is followed by one pad byte, so 17 to 24 flags consume 4 bytes in all.
        if (bytes == 3) U8(); // a three-byte set is padded to four
        var f = new bool[count];
        for (int i = 0; i < count; i++) f[i] = (raw[i / 8] & (1 << (i % 8))) != 0;
        return f;
    }
}
