using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Layers;

namespace I76.Net.Anet;

/// <summary>
/// One datagram socket, shared by everything this client does on the internet. LiteNet's manager owns
/// the socket; this layer lets anet packets be taken out of, and put onto, that same socket, so anet
/// does not open a socket of its own.
/// </summary>
public sealed class AnetLayer : PacketLayerBase
{
    private readonly PacketLayerBase? _inner;

    [ThreadStatic]
    private static bool _raw;

    /// <summary>
    /// How many datagrams have been taken off the socket for anet.
    /// </summary>
    public long Taken;

    // Counted so that concurrent connect attempts keep the hold until the last of them returns.
    private readonly ConcurrentDictionary<IPEndPoint, ConcurrentQueue<byte[]>>_servers =
        new ConcurrentDictionary<IPEndPoint, ConcurrentQueue<byte[]>>();
    private readonly ManualResetEventSlim _inboundOpen = new ManualResetEventSlim(initialState: true);
    private readonly object _connectGate = new object();
    private int _connecting;

    public AnetLayer(PacketLayerBase? inner = null) : base(inner?.ExtraPacketSizeForLayer ?? 0) => _inner = inner;

    /// <summary>
    /// Whether inbound packets are currently held.
    /// </summary>
    internal bool InboundHeld => !_inboundOpen.IsSet;

    /// <summary>
    /// Runs <paramref name="connect"/> with inbound packets held. Concurrent calls nest by a count: the
    /// first to start begins holding and the last to finish stops. Each hold is bounded by a one second
    /// wait per packet.
    /// </summary>
    public T ConnectHeld<T>(Func<T> connect)
    {
        // Only the first of nested callers starts the hold and only the last releases it, under
        // one lock so count and event stay in step.
        lock (_connectGate)
            if (_connecting++ == 0)
                _inboundOpen.Reset();
        try
        { return connect(); }
        finally
        {
            lock (_connectGate)
                if (--_connecting == 0)
                    _inboundOpen.Set();
        }
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        // Waits at most one second, so a long connect delays each packet but never stops the
        // receive loop for good.
        _inboundOpen.Wait(1000);
        // The inner layer runs first so the check below sees the packet as it was before it was
        // wrapped.
        _inner?.ProcessInboundPacket(ref endPoint, ref data, ref length);

        // anet packets start with 'd' followed by a printable byte; LiteNetLib owns every other
        // discriminator on the same socket.
        if (length < 2 || data[0] != 'd' || data[1] is < 32 or >= 127) return;

        // Only packets from a server being listened for are taken; other 'd' packets go on to
        // LiteNet.
        if (!_servers.TryGetValue(Normal(endPoint), out var inbox)) return;

        // Copied because LiteNet reuses its receive buffer once this returns.
        inbox.Enqueue(data.AsSpan(0, length).ToArray());
        Interlocked.Increment(ref Taken);
        // A zero length tells LiteNet the datagram has been consumed.
        length = 0;
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset,
                                               ref int length)
    {
        // LiteNet prepends its one byte discriminator on the way out; a datagram sent with SendRaw
        // steps past it.
        if (_raw && length > 1)
        {
            // Skips the byte LiteNet put in front, so the datagram leaves exactly as given.
            offset += 1;
            length -= 1;
        }

        _inner?.ProcessOutBoundPacket(ref endPoint, ref data, ref offset, ref length);
    }

    /// <summary>
    /// Both Listen and the inbound lookup normalize, so IPv4-mapped and plain forms land on the
    /// same key.
    /// </summary>
    internal static IPEndPoint Normal(IPEndPoint ep) =>
        ep.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ep.Address.MapToIPv4(), ep.Port) : new IPEndPoint(ep.Address, ep.Port);

    internal ConcurrentQueue<byte[]> Listen(IPEndPoint server) =>
        _servers.GetOrAdd(Normal(server), _ => new ConcurrentQueue<byte[]>());

    internal void Unlisten(IPEndPoint server) => _servers.TryRemove(Normal(server), out _);

    /// <summary>
    /// Puts one datagram on the socket by way of LiteNet's unconnected path. The marker lets the layer
    /// step over the byte LiteNet prepends.
    /// </summary>
    internal static void SendRaw(NetManager net, IPEndPoint to, ReadOnlySpan<byte> datagram)
    {
        // Thread-static, so only a send made on this thread is trimmed, and the finally clears it
        // even if the send throws.
        _raw = true;
        try
        { net.SendUnconnectedMessage(datagram, to); }
        finally
        { _raw = false; }
    }
}

/// <summary>The anet transport that shares the game's socket.</summary>
public sealed class LiteNetAnetTransport(NetManager net, AnetLayer layer) : IAnetTransport
{
    public int LocalPort => net.LocalPort;
    public void Send(IPEndPoint to, ReadOnlySpan<byte> datagram) => AnetLayer.SendRaw(net, to, datagram);
    public ConcurrentQueue<byte[]> Listen(IPEndPoint server) => layer.Listen(server);
    public void Unlisten(IPEndPoint server) => layer.Unlisten(server);
}
