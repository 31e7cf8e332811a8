/*
 * Encodes and decodes a session record in two wire forms: a fixed 83-byte unpacked layout and a
 * variable-length compact one, both paired with an 8-byte subkey made of the key address and the
 * karma. Unpack chooses the layout by payload length alone, so any 83-byte payload is read as the
 * unpacked form. Strings are written as Latin-1 cut at the first NUL and read back with control
 * characters replaced. In the unpacked form the 14-byte user field is split: bytes 0–3 go to
 * offset 79 and bytes 4–13 to offset 55.
 */
using System.Buffers.Binary;
using System.Text;

namespace I76.Net.Anet;

public sealed record AnetSession(AnetAddress KeyAddress, ushort Karma, AnetAddress Master,
                                 int MaxPlayers, int Players, int Flags,
                                 string Name, string Password, byte[] User)
{
    /// <summary>Size of the unpacked session record.</summary>
    public const int RawSize = 83;
    /// <summary>Subkey layout: KeyAddress(6) + Karma(2).</summary>
    public const int SubkeySize = 8;
    public const int UserSize = 14;
    public const int NameMax = 31;
    public const int PasswordMax = 9;
    public const int FlagsOpen = 0x24;

    /// <summary>Session key: the key address followed by the little-endian karma.</summary>
    public byte[] Subkey()
    {
        var k = new byte[SubkeySize];
        KeyAddress.Write(k);
        // Karma 0x1234 gives k[6] = 0x34 and k[7] = 0x12.
        k[6] = (byte)Karma; k[7] = (byte)(Karma >> 8);
        return k;
    }
    public ulong Id => IdOf(Subkey());

    public static ulong IdOf(ReadOnlySpan<byte> subkey)
    {
        var b = new byte[8];
        // A subkey shorter than 8 bytes leaves the high bytes of the id zero.
        subkey[..Math.Min(8, subkey.Length)].CopyTo(b);
        return BinaryPrimitives.ReadUInt64LittleEndian(b);
    }

    /// <summary>83-byte unpacked-form payload.</summary>
    public byte[] PackRaw(ushort species, AnetAddress? gameServer = null)
    {
        var d = new byte[RawSize];
        // Byte 0 is never written and stays zero.
        Master.Write(d.AsSpan(1));
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(13), species);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(15), Karma);
        // These casts keep only the low 16 bits of each count.
        BinaryPrimitives.WriteInt16LittleEndian(d.AsSpan(17), (short)MaxPlayers);
        BinaryPrimitives.WriteInt16LittleEndian(d.AsSpan(19), (short)Players);
        BinaryPrimitives.WriteInt16LittleEndian(d.AsSpan(21), (short)Flags);
        Str(Name, NameMax).CopyTo(d.AsSpan(23));
        var u = UserPadded();
        u.AsSpan(4, 10).CopyTo(d.AsSpan(55));
        Str(Password, PasswordMax).CopyTo(d.AsSpan(65));
        // Only the first four address bytes are stored; without a game server, offsets 75–78 stay
        // zero.
        if (gameServer is { } g) g.ToBytes().AsSpan(0, 4).CopyTo(d.AsSpan(75));
        u.AsSpan(0, 4).CopyTo(d.AsSpan(79));
        return d;
    }

    /// <summary>Compact form, without the subkey.</summary>
    public byte[] PackCompact()
    {
        // Counts are cast to one byte, so 300 players would be sent as 44.
        var o = new List<byte> { (byte)MaxPlayers, (byte)Players, (byte)Flags };
        var nm = Str(Name, NameMax);
        o.Add((byte)nm.Length);
        o.AddRange(nm);
        var pw = Str(Password, PasswordMax);
        o.Add((byte)pw.Length);
        o.AddRange(pw);
        var u = UserPadded();
        int n = u.Length;
        while (n > 0 && u[n - 1] == 0) n--;
        o.Add((byte)n);
        o.AddRange(u.Take(n));
        // The master address is appended only when it differs from the key; Unpack restores the
        // key when fewer than 6 bytes remain.
        if (Master != KeyAddress) o.AddRange(Master.ToBytes());
        // the unpacked master-side form uses exactly this size
        return o.Count == RawSize ? PackRaw(0) : [.. o];
    }

    public static AnetSession? Unpack(ReadOnlySpan<byte> subkey, ReadOnlySpan<byte> d)
    {
        // A short subkey is rejected before any field is read.
        if (subkey.Length < SubkeySize) return null;
        var key = AnetAddress.Read(subkey);
        var karma = (ushort)(subkey[6] | (subkey[7] << 8));
        // every read is bounds-checked, and a malformed record yields null
        try
        {
            if (d.Length == RawSize)
            {
                var u = new byte[UserSize];
                d.Slice(79, 4).CopyTo(u);
                d.Slice(55, 10).CopyTo(u.AsSpan(4));
                return new AnetSession(key, karma,
                    AnetAddress.Read(d.Slice(1, d.Length - 1)),
                    BinaryPrimitives.ReadInt16LittleEndian(d[17..]),
                    BinaryPrimitives.ReadInt16LittleEndian(d[19..]),
                    BinaryPrimitives.ReadInt16LittleEndian(d[21..]),
                    CStr(d.Slice(23, 32)), CStr(d.Slice(65, 10)), u);
            }
            int p = 0;
            int mx = d[p++], pl = d[p++], fl = d[p++];
            // A name length byte above 32 rejects the record; Str keeps written names to 31 bytes.
            int nl = d[p++]; if (nl > 32) return null;
            string nm = Printable(Encoding.Latin1.GetString(d.Slice(p, nl))); p += nl;
            int pwl = d[p++]; if (pwl > 10) return null;
            string pw = Printable(Encoding.Latin1.GetString(d.Slice(p, pwl))); p += pwl;
            int ul = d[p++];
            var user = new byte[UserSize];
            // Extra user bytes beyond 14 are skipped but still consumed: with ul = 16, 14 bytes
            // are copied and p advances by 16.
            d.Slice(p, ul).ToArray().AsSpan(0, Math.Min(ul, UserSize)).CopyTo(user); p += ul;
            // the endpoint may be omitted: falls back to the subkey one (compact form)
            AnetAddress master = d.Length - p >= 6
                ? AnetAddress.Read(d[p..])
                : key;
            return new AnetSession(key, karma, master,
                mx, pl, fl, nm, pw, user);
        }
        catch (ArgumentOutOfRangeException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    private byte[] UserPadded()
    {
        var u = new byte[UserSize];
        // A longer User is truncated to 14 bytes and a shorter one is zero-padded.
        User.AsSpan(0, Math.Min(User.Length, UserSize)).CopyTo(u);
        return u;
    }

    /// <summary>Latin1 bytes, truncated to <paramref name="max"/> and cut at the first NUL.</summary>
    private static byte[] Str(string s, int max)
    {
        var b = Encoding.Latin1.GetBytes(s);
        int n = Math.Min(b.Length, max);
        // For "ab\0c" with max 31, the result is the two bytes of "ab".
        int z = Array.IndexOf(b, (byte)0);
        if (z >= 0 && z < n) n = z;
        return b[..n];
    }

    /// <summary>The inverse for decoding: C string cut at the first NUL, then sanitized.</summary>
    private static string CStr(ReadOnlySpan<byte> b)
    {
        int z = b.IndexOf((byte)0);
        return Printable(Encoding.Latin1.GetString(z >= 0 ? b[..z] : b));
    }

    /// <summary>Replaces control characters with '?'.</summary>
    private static string Printable(string s) =>
        new(s.Select(c => c >= 0x20 && (c < 0x7F || c >= 0xA0) ? c : '?').ToArray());

    /// <summary>Tag read from the user field.</summary>
    public I26SessionTag Tag => I26SessionTag.Read(User);
}
