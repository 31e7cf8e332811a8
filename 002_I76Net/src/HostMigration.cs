using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace I76.Net;

/// <summary>Constants and wire helpers for carrying a session on when its host leaves.</summary>
public static class HostMigration
{
    /// <summary>The reason a host gives when it leaves on purpose.</summary>
    public const string HostLeavingReason = "the host left";

    /// <summary>How long the master connection has to go without traffic before the host
    /// counts as gone.</summary>
    public const double HostTimeoutSeconds = 3;
    public const double GiveUpSeconds = 10; // past this the game is over without a host
    public const double StateSeconds = 1.5;    // pause broadcast interval
    public const int StateChunk = 1100;        // image bytes per datagram
    /// <summary>
    /// At 24,576 bytes a second in 1100-byte chunks, that is about 22 datagrams a second.
    /// </summary>
    public const int StateBytesPerSecond = 24_576;
    public const double HoldSeconds = 3;   // every player frozen this long, once resumed
    public const double RejoinSeconds = 10; // an observer given up after this
    public const float ResumeMarginSeconds = 0.3f; // time to unpack after the state lands

    public const double ProbeSeconds = 0.2; // one UDP candidate per this long
    public const byte Channel = 1;

    // the probes share a four-byte header
    static readonly byte[] Magic = "I26M"u8.ToArray();
    /// <summary>
    /// 4 magic bytes, 1 kind byte and 8 token bytes make 13.
    /// </summary>
    public const int ProbeSize = 13; // magic kind:1 token:8, the datagram every test sends

    public enum ProbeKind : byte { Client, Answer, Server }

    public static byte[] Probe(ProbeKind kind, ulong token)
    {
        var d = new byte[ProbeSize];
        Magic.CopyTo(d, 0);
        d[4] = (byte)kind;
        // The token is always little-endian, whatever the byte order of the machine.
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(5), token);
        return d;
    }

    public static bool TryReadProbe(ReadOnlySpan<byte> d, out ProbeKind kind, out ulong token)
    {
        kind = 0; token = 0;
        // The length must match exactly, and any kind byte above Server is rejected, so the cast
        // below only ever yields a defined kind.
        if (d.Length != ProbeSize || !d[..4].SequenceEqual(Magic) || d[4] > (byte)ProbeKind.Server)
            return false;
        kind = (ProbeKind)d[4];
        token = BinaryPrimitives.ReadUInt64LittleEndian(d[5..]);
        return true;
    }

    /// <summary>This machine's IPv4 addresses, up to four from the interfaces that are up,
    /// with loopback last.</summary>
    public static List<IPAddress> LocalAddresses()
    {
        var found = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork
                        && !found.Contains(u.Address) && found.Count < 4) found.Add(u.Address);
            }
        }
        catch (NetworkInformationException) { } // enumeration can fail on odd setups; loopback still applies
        // Loopback is always appended, so the list is never empty and holds at most five
        // addresses.
        found.Add(IPAddress.Loopback);
        return found;
    }

    /// <summary>
    /// The low word is written first: 0x0000000100000002 goes out as 2, then 1.
    /// </summary>
    public static void WriteU64(NetWriter w, ulong v) { w.U32((uint)v); w.U32((uint)(v >> 32)); }
    public static ulong ReadU64(ref NetReader r) => r.U32() | ((ulong)r.U32() << 32);

    public static void WriteEndpoints(NetWriter w, IReadOnlyList<IPEndPoint> eps)
    {
        var addresses = eps.Where(e => e.AddressFamily == AddressFamily.InterNetwork
                                       || e.Address.IsIPv4MappedToIPv6).Take(8).ToList();
        w.U8((byte)addresses.Count);
        foreach (var e in addresses)
        { w.Bytes(e.Address.MapToIPv4().GetAddressBytes()); w.U16((ushort)e.Port); }
    }

    public static List<IPEndPoint> ReadEndpoints(ref NetReader r)
    {
        int n = r.U8();
        // A count above the writer's cap of 8 is rejected before the list is allocated.
        if (n > 8) throw new WireException($"{n} addresses");
        var eps = new List<IPEndPoint>(n);
        for (int i = 0; i < n; i++)
            eps.Add(new IPEndPoint(new IPAddress(r.Bytes(4)), r.U16()));
        return eps;
    }
}
