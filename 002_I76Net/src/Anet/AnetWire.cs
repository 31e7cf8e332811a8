/*
 * Builds the byte layouts of anet packets and parses SYN bodies and request-open packets. Full
 * packets start with the Initial byte and a type byte; windowed types add a little-endian packet
 * number and a one-byte length, and table packets add hop counts and length-prefixed keys. The CRC
 * table is filled once and used by Crc32 when an initial packet carries a value checksum. Login,
 * SynBody and SessionsKey return bare bodies or keys without the Initial prefix.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace I76.Net.Anet;

/// <summary>Builds and reads anet packets.</summary>
public static class AnetWire
{
    // What a SYN body holds: the sender's address, optionally the destination, the caps
    // byte and a second source address.
    public readonly record struct SynInfo(AnetAddress Source, AnetAddress? Dest,
        byte Caps, AnetAddress? Source2);

    public const byte Initial = 0x64;
    public const int ServerPort = 21157;
    public const byte Syn = 0x59;
    public const byte Ack = 0x55;
    public const byte Data = 0x54;
    public const byte Fin = 0x46;
    public const byte Gather = 0x47;
    public const byte Ping = 0x42;
    public const byte Pong = 0x43;
    public const byte IndirectJoin = 0x49;
    public const byte RequestOpen = 0x58;
    public const byte Keepalive = 0x4B;
    public const byte TabDelete = 0x2A;
    public const byte TabInitial = 0x21;
    public const byte TabBody = 0x40;
    public const byte TabSmall = 0x25;
    public const byte TabSubscribe = 0x5E;
    public const byte SynVersion = 5;
    public const byte CapNewTab = 1;
    public const int Window = 32;
    public const int MaxReliable = 250;
    public const byte NoOffset = 128;
    public const byte SmallDelete = 0xFF;
    public const byte KeySessions = 1;
    public const byte KeyMySessions = 2;

    // Big-endian CRC-32 with polynomial 0x04C11DB7.
    static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>
    /// Each entry is the index moved into the top byte and reduced by the polynomial over eight
    /// shifts, so Crc32 handles a whole byte per lookup.
    /// </summary>
    static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i << 24;
            for (int j = 0; j < 8; j++)
                r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            t[i] = r;
        }
        return t;
    }

    // The initial byte, then a packet type in the printable range.
    public static bool Looks(ReadOnlySpan<byte> d) =>
        d.Length >= 2 && d[0] == Initial && d[1] >= Window && d[1] < 0x7F;

    public static byte[] Packet(byte type, ReadOnlySpan<byte> body)
    {
        var p = new byte[2 + body.Length];
        p[0] = Initial;
        p[1] = type;
        body.CopyTo(p.AsSpan(2));
        return p;
    }

    // The windowed types carry a 16-bit packet number and a length.
    public static byte[] Windowed(byte type, ushort pktnum, ReadOnlySpan<byte> data)
    {
        // The cap of 250 keeps the length within the single byte at offset 4; a 3-byte payload
        // gives an 8-byte packet.
        if (data.Length > MaxReliable)
            throw new ArgumentException("too long for a dpio packet");
        var p = new byte[5 + data.Length];
        p[0] = Initial;
        p[1] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), pktnum);
        p[4] = (byte)data.Length;
        data.CopyTo(p.AsSpan(5));
        return p;
    }

    // Version, address length and own address; with a peer, also the peer's address,
    // the caps byte and optionally a second own address.
    public static byte[] SynBody(AnetAddress self, AnetAddress? peer = null, byte caps = 0,
        AnetAddress? self2 = null)
    {
        // Sizes follow the fixed offsets: 2 header bytes plus a 6-byte address is 8, the peer and
        // caps make 15, and the second own address makes 21. Without a peer, caps and self2 are
        // not written.
        var b = new byte[peer is null ? 8 : self2 is null ? 15 : 21];
        b[0] = SynVersion;
        b[1] = AnetAddress.Size;
        self.Write(b.AsSpan(2));
        if (peer is { } other)
        {
            other.Write(b.AsSpan(8));
            b[14] = caps;
            self2?.Write(b.AsSpan(15));
        }
        return b;
    }

    public static SynInfo? ReadSyn(ReadOnlySpan<byte> data)
    {
        // Fields are optional by length: 14 bytes yield a destination, 15 add the caps byte
        // (otherwise 0), and 21 add the second source.
        if (data.Length < 8 || data[0] != SynVersion || data[1] != AnetAddress.Size)
            return null;
        var dest = data.Length >= 14 ? AnetAddress.Read(data[8..]) : (AnetAddress?)null;
        var source2 = data.Length >= 21 ? AnetAddress.Read(data[15..]) : (AnetAddress?)null;
        return new SynInfo(AnetAddress.Read(data[2..]), dest,
            data.Length >= 15 ? data[14] : (byte)0, source2);
    }

    public static byte[] AckPacket(ushort pktnum, byte offset)
    {
        var p = new byte[] { Initial, Ack, 0, 0, 0 };
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), pktnum);
        p[4] = offset;
        return p;
    }

    /// <summary>
    /// A 4-byte body with no Initial byte: two fixed bytes, then the species low byte first.
    /// </summary>
    public static byte[] Login(ushort species) =>
        new byte[] { 101, 49, (byte)(species & 0xFF), (byte)(species >> 8) };

    // 1 when joining, else 2, then up to 12 bytes of session id.
    public static byte[] IndirectJoinPacket(ReadOnlySpan<byte> sessionId, bool joining = true)
    {
        // The 15-byte buffer leaves room for 12 id bytes after the flag; longer ids are cut and
        // shorter ones stay zero-padded.
        var p = new byte[15];
        p[0] = Initial;
        p[1] = IndirectJoin;
        p[2] = (byte)(joining ? 1 : 2);
        sessionId[..Math.Min(sessionId.Length, 12)].CopyTo(p.AsSpan(3));
        return p;
    }

    /// <summary>
    /// The addresses sit at offsets 2 and 12, so 18 bytes are enough to read both;
    /// RequestOpenPacket writes 22, leaving the last four zero.
    /// </summary>
    public static (AnetAddress Seen, AnetAddress Reported)? ReadRequestOpen(ReadOnlySpan<byte> p) =>
        p.Length >= 18 && p[0] == Initial && p[1] == RequestOpen
            ? (AnetAddress.Read(p[2..]), AnetAddress.Read(p[12..])) : null;

    public static byte[] RequestOpenPacket(AnetAddress seen, AnetAddress reported)
    {
        var p = new byte[22];
        p[0] = Initial;
        p[1] = RequestOpen;
        seen.Write(p.AsSpan(2));
        reported.Write(p.AsSpan(12));
        return p;
    }

    public static byte[] SessionsKey(ushort species) =>
        new byte[] { KeySessions, (byte)(species & 0xFF), (byte)(species >> 8) };

    // One small packet holds one subkey length.
    public static byte[] Small(byte hops, ReadOnlySpan<byte> key, IEnumerable<(byte[] Sub, byte[]? Val)> items)
    {
        // The list is materialised so the first subkey's length can go into the header; with no
        // items that length is 0 and only the header and key are sent.
        var list = items.ToList();
        int subLen = list.Count > 0 ? list[0].Sub.Length : 0;
        var b = new List<byte> { Initial, TabSmall, hops, (byte)subLen, (byte)key.Length };
        b.AddRange(key.ToArray());
        foreach (var (sub, val) in list)
        {
            if (sub.Length != subLen)
                throw new ArgumentException("one small packet holds one subkey length");
            // A length byte of 0xFF marks a deletion, which carries the subkey but no value bytes.
            b.Add(val is null ? SmallDelete : (byte)val.Length);
            b.AddRange(sub);
            if (val is not null)
                b.AddRange(val);
        }
        // Size is checked after building: a 3-byte key and one item with a 2-byte subkey and
        // 4-byte value give 5+3+1+2+4 = 15 bytes.
        if (b.Count > MaxReliable)
            throw new ArgumentException("too long for one small packet");
        return b.ToArray();
    }

    public static byte[] Subscribe(ReadOnlySpan<byte> key)
    {
        var b = new byte[3 + key.Length];
        b[0] = Initial;
        b[1] = TabSubscribe;
        b[2] = (byte)key.Length;
        key.CopyTo(b.AsSpan(3));
        return b;
    }

    // Carries the whole value's length and crc, and its first bytes.
    public static byte[] InitialPacket(byte xferId, byte hops, ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> subkey, ReadOnlySpan<byte> value, int first)
    {
        // With a 2-byte key, 1-byte subkey and first = 10 the packet is 14+2+1+10 = 27 bytes;
        // first above value.Length makes the slice throw.
        var b = new byte[14 + key.Length + subkey.Length + first];
        b[0] = Initial;
        b[1] = TabInitial;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(2), value.Length);
        // The CRC covers the entire value, not only the first bytes sent here.
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(6), Crc32(value));
        b[10] = xferId;
        b[11] = (byte)key.Length;
        b[12] = (byte)subkey.Length;
        b[13] = hops;
        key.CopyTo(b.AsSpan(14));
        subkey.CopyTo(b.AsSpan(14 + key.Length));
        value[..first].CopyTo(b.AsSpan(14 + key.Length + subkey.Length));
        return b;
    }

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Most-significant bit first with no reflection, starting at all ones and complemented at
        // the end, as in CRC-32/BZIP2; an empty span returns 0.
        uint r = 0xFFFFFFFF;
        foreach (byte x in data)
            r = (r << 8) ^ CrcTable[(int)((r >> 24) ^ x)];
        return ~r;
    }
}
