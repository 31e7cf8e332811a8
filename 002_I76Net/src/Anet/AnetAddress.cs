using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace I76.Net.Anet;

/// <summary>
/// One peer endpoint as anet writes it: a four byte IPv4 address followed by the two byte port,
/// both big-endian, 6 bytes in all.
/// </summary>
public readonly record struct AnetAddress(uint Ip, ushort Port)
{
    /// <summary>
    /// Bytes one endpoint takes on the wire, as Write and Read use them.
    /// </summary>
    public const int Size = 6;
    public const int SlotSize = 10;

    public static AnetAddress Read(ReadOnlySpan<byte> b) =>
        new((uint) b[0] << 24 | (uint) b[1] << 16 | (uint) b[2] << 8 | b[3],
            (ushort) (b[4] << 8 | b[5]));

    /// <summary>
    /// The exact inverse of Read; the span must hold at least Size bytes or indexing throws.
    /// </summary>
    public void Write(Span<byte> b)
    {
        b[0] = (byte) (Ip >> 24);
        b[1] = (byte) (Ip >> 16);
        b[2] = (byte) (Ip >> 8);
        b[3] = (byte) Ip;
        b[4] = (byte) (Port >> 8);
        b[5] = (byte) Port;
    }

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        Write(b);
        return b;
    }

    public IPEndPoint ToEndPoint() =>
        new(new IPAddress([(byte) (Ip >> 24), (byte) (Ip >> 16), (byte) (Ip >> 8), (byte) Ip]), Port);

    public static AnetAddress From(IPEndPoint ep)
    {
        // Dual-stack sockets report IPv4 peers as ::ffff:a.b.c.d, so those are unwrapped before
        // the family check.
        var ip = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"anet addresses are IPv4: {ep}");
        var b = ip.GetAddressBytes();
        return new AnetAddress((uint) b[0] << 24 | (uint) b[1] << 16 | (uint) b[2] << 8 | b[3], (ushort) ep.Port);
    }

    public bool IsZero => Ip == 0 && Port == 0;

    /// <summary>
    /// Shifting by 24 leaves only the top byte, so no mask is needed on the first part.
    /// </summary>
    public override string ToString() => $"{Ip >> 24}.{Ip >> 16 & 0xFF}.{Ip >> 8 & 0xFF}.{Ip & 0xFF}:{Port}";

    /// <summary>
    /// The address this machine answers to: the source address the OS would pick toward
    /// <paramref name="toward"/>, with the given port. Falls back to loopback.
    /// </summary>
    public static AnetAddress Local(IPAddress toward, int port)
    {
        try
        {
            // A UDP connect sends nothing; it only makes the OS choose a route and source address,
            // read back from LocalEndPoint.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(toward, 9);
            if (s.LocalEndPoint is IPEndPoint ep)
                return From(new IPEndPoint(ep.Address, port));
        }
        catch (SocketException)
        {
        }

        // Reached when the routing lookup throws or reports no IP endpoint.
        return From(new IPEndPoint(IPAddress.Loopback, port));
    }
}
