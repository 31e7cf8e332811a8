using System.Buffers.Binary;

namespace I76.Net.Anet;

/// <summary>
/// The probe messages used to reach a peer behind somebody else's NAT: a magic, a kind, the karma it answers to and a nonce.
/// </summary>
public static class HolePunch
{
    private static readonly byte[] Magic = "I26P"u8.ToArray();

    public const int Size = 11;
    public const double Interval = 0.2;
    public const double HostBurst = 10;

    public enum Kind : byte { JoinerProbe = 0, HostProbe = 1, Answer = 2 }

    public static byte[] Message(Kind kind, ushort karma, uint nonce)
    {
        var d = new byte[Size];
        Magic.CopyTo(d, 0);
        d[4] = (byte)kind;
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(5), karma);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(7), nonce);
        return d;
    }

    public static bool TryRead(ReadOnlySpan<byte> d, out Kind kind, out ushort karma, out uint nonce)
    {
        kind = Kind.JoinerProbe; karma = 0; nonce = 0;
        // A kind above 2 is rejected, so the casts below only ever produce a defined Kind.
        if (d.Length != Size || !d[..4].SequenceEqual(Magic) || d[4] > 2) return false;
        kind = (Kind)d[4];
        karma = BinaryPrimitives.ReadUInt16LittleEndian(d[5..]);
        nonce = BinaryPrimitives.ReadUInt32LittleEndian(d[7..]);
        return true;
    }
}
