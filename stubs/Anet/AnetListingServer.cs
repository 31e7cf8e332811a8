// Stand-in: a small anet-style listing server that keeps real listings on this machine, for tests
// and local play in place of the real service, which can't be had. Written from what the game's
// anet client sends and reads; it knows nothing else of the game.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AnetStandIn;

/// <summary>
/// Listens on one UDP port. Each client gets a reliable numbered link (handshake, data, acks,
/// resends, pings); over it a client logs in with its species, publishes or withdraws its game
/// under the "my sessions" key, and asks to be introduced to a listed game. Every client logged
/// in with a species is sent that species' whole session table, then each change to it.
/// </summary>
public sealed class AnetListingServer : IDisposable
{
    const byte Initial = 0x64, Syn = 0x59, Ack = 0x55, Data = 0x54, Fin = 0x46, Gather = 0x47,
        Ping = 0x42, Pong = 0x43, IndirectJoin = 0x49, RequestOpen = 0x58, TabSmall = 0x25;
    const int Window = 32;
    const double Resend = 0.5, Silence = 60;

    sealed class Peer
    {
        public required IPEndPoint From;
        public byte[] Reported = new byte[6];
        public ushort PeerSyn, RxNext, TxBase, TxNext, OwnSyn;
        public bool SynSeen;
        public int Species = -1;
        public double LastHeard;
        public readonly SortedDictionary<ushort, (byte[] Packet, double Sent)> Out = new();
        public readonly Queue<byte[]> Pending = new();
        public readonly Dictionary<ushort, byte[]> Early = new();
    }

    sealed record Listing(Peer Owner, byte[] Raw);

    readonly Socket _socket;
    readonly Thread _thread;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Dictionary<IPEndPoint, Peer> _peers = new();
    // species -> subkey (hex) -> listing
    readonly Dictionary<int, Dictionary<string, (byte[] Subkey, Listing L)>> _tables = new();
    readonly object _gate = new();
    volatile bool _stop;

    public int Port { get; }
    public event Action<string>? Log;

    /// <summary>Games listed now, of every species.</summary>
    public int Listed { get { lock (_gate) return _tables.Values.Sum(t => t.Count); } }

    public AnetListingServer(int port = 0, IPAddress? bind = null)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 20 };
        _socket.Bind(new IPEndPoint(bind ?? IPAddress.Loopback, port));
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        _thread = new Thread(Run) { IsBackground = true, Name = "anet stand-in" };
        _thread.Start();
    }

    double Now => _clock.Elapsed.TotalSeconds;

    void Run()
    {
        var buf = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            int n = 0;
            try { n = _socket.ReceiveFrom(buf, ref any); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
            lock (_gate)
            {
                if (n > 0) Packet((IPEndPoint)any, buf.AsSpan(0, n));
                Timers();
            }
        }
    }

    void Send(IPEndPoint to, byte[] p)
    {
        try { _socket.SendTo(p, to); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    static byte[] Address(IPEndPoint ep)
    {
        var b = new byte[6];
        ep.Address.MapToIPv4().GetAddressBytes().CopyTo(b, 0);
        b[4] = (byte)(ep.Port >> 8);
        b[5] = (byte)ep.Port;
        return b;
    }

    static byte[] Windowed(byte type, ushort num, ReadOnlySpan<byte> data)
    {
        var p = new byte[5 + data.Length];
        p[0] = Initial; p[1] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), num);
        p[4] = (byte)data.Length;
        data.CopyTo(p.AsSpan(5));
        return p;
    }

    static byte[] AckOf(ushort num)
    {
        var p = new byte[] { Initial, Ack, 0, 0, 0x80 };
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), num);
        return p;
    }

    void Packet(IPEndPoint from, ReadOnlySpan<byte> d)
    {
        if (d.Length < 2 || d[0] != Initial) return;
        from = new IPEndPoint(from.Address.MapToIPv4(), from.Port);
        if (d[1] == Gather)
        {
            for (int p = 2; p < d.Length;)
            {
                int n = d[p++];
                if (p + n > d.Length) break;
                Packet(from, d.Slice(p, n));
                p += n;
            }
            return;
        }
        if (!_peers.TryGetValue(from, out var peer))
        {
            if (d[1] != Syn) return;   // a link starts with its handshake
            _peers[from] = peer = new Peer { From = from };
        }
        peer.LastHeard = Now;
        switch (d[1])
        {
            case Syn when d.Length >= 5:
            {
                ushort num = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
                if (peer.SynSeen && num != peer.PeerSyn) { Drop(peer); Packet(from, d); return; }   // a restarted client
                var body = d.Slice(5, Math.Min(d[4], d.Length - 5));
                if (!peer.SynSeen)
                {
                    peer.SynSeen = true;
                    peer.PeerSyn = num;
                    peer.RxNext = (ushort)(num + 1);
                    if (body.Length >= 8) peer.Reported = body.Slice(2, 6).ToArray();
                    // Our own handshake says where the client was seen from.
                    peer.TxBase = peer.TxNext = peer.OwnSyn = (ushort)Random.Shared.Next(65536);
                    var syn = new byte[15];
                    syn[0] = 5; syn[1] = 6;
                    Address((IPEndPoint)_socket.LocalEndPoint!).CopyTo(syn, 2);
                    Address(from).CopyTo(syn, 8);
                    syn[14] = 1;
                    Queue(peer, Windowed(Syn, peer.TxNext, syn));
                }
                Send(from, AckOf(num));
                break;
            }
            case Ack when d.Length >= 4:
                peer.Out.Remove(BinaryPrimitives.ReadUInt16LittleEndian(d[2..]));
                while (peer.TxBase != peer.TxNext && !peer.Out.ContainsKey(peer.TxBase)) peer.TxBase++;
                Pump(peer);
                break;
            case Data when d.Length >= 5 && peer.SynSeen:
            {
                ushort num = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
                short off = (short)(num - peer.RxNext);
                if (off >= 0 && off < Window) peer.Early[num] = d.Slice(5, Math.Min(d[4], d.Length - 5)).ToArray();
                Send(from, AckOf(num));
                while (peer.Early.Remove(peer.RxNext, out var m))
                {
                    peer.RxNext++;
                    Message(peer, m);
                    if (!_peers.ContainsKey(from)) return;
                }
                break;
            }
            case Fin when d.Length >= 5:
                Send(from, AckOf(BinaryPrimitives.ReadUInt16LittleEndian(d[2..])));
                Drop(peer);
                break;
            case Ping when d.Length == 3:
                Send(from, [Initial, Pong, d[2]]);
                break;
        }
    }

    /// <summary>One complete message from a client.</summary>
    void Message(Peer peer, byte[] m)
    {
        // Login: 'e' '1' and the species, low byte first.
        if (m.Length >= 4 && m[0] == 101 && m[1] == 49)
        {
            peer.Species = m[2] | m[3] << 8;
            Log?.Invoke($"{peer.From} logged in, species {peer.Species}");
            if (_tables.TryGetValue(peer.Species, out var table))
                foreach (var (sub, l) in table.Values) Reliable(peer, Small(peer.Species, sub, l.Raw));
            return;
        }
        if (m.Length < 2 || m[0] != Initial) return;
        if (m[1] == TabSmall && m.Length >= 5) Publish(peer, m);
        else if (m[1] == IndirectJoin && m.Length >= 11) Introduce(peer, m.AsSpan(3, 8));
    }

    /// <summary>A client's own entries under the "my sessions" key: set or deleted.</summary>
    void Publish(Peer peer, byte[] m)
    {
        int width = m[3], klen = m[4], at = 5;
        if (at + klen > m.Length || klen != 1 || m[at] != 2 || peer.Species < 0) return;
        at += klen;
        var table = _tables.TryGetValue(peer.Species, out var t) ? t : _tables[peer.Species] = new();
        while (m.Length - at > width)
        {
            int len = m[at++];
            bool delete = len == 255;
            if (delete) len = 0;
            if (at + width + len > m.Length) break;
            var sub = m.AsSpan(at, width).ToArray(); at += width;
            var raw = m.AsSpan(at, len).ToArray(); at += len;
            string key = Convert.ToHexString(sub);
            if (delete)
            {
                if (!table.TryGetValue(key, out var had) || had.L.Owner != peer) continue;
                table.Remove(key);
                Log?.Invoke($"{peer.From} withdrew {key}");
                Tell(peer.Species, Small(peer.Species, sub, null));
            }
            else
            {
                table[key] = (sub, new Listing(peer, raw));
                Log?.Invoke($"{peer.From} listed {key}");
                Tell(peer.Species, Small(peer.Species, sub, raw));
            }
        }
    }

    /// <summary>Asks the host of a listed game to reach the asking client: where it was seen, and where it says it is.</summary>
    void Introduce(Peer joiner, ReadOnlySpan<byte> sub)
    {
        if (!_tables.TryGetValue(joiner.Species, out var table) ||
            !table.TryGetValue(Convert.ToHexString(sub), out var l)) return;
        var p = new byte[22];
        p[0] = Initial; p[1] = RequestOpen;
        Address(joiner.From).CopyTo(p, 2);
        joiner.Reported.CopyTo(p, 12);
        Reliable(l.L.Owner, p);
        Log?.Invoke($"{joiner.From} introduced to {l.L.Owner.From}");
    }

    /// <summary>One table change for the sessions of a species: a value, or a deletion.</summary>
    static byte[] Small(int species, byte[] sub, byte[]? raw)
    {
        var b = new List<byte> { Initial, TabSmall, 4, (byte)sub.Length, 3, 1, (byte)species, (byte)(species >> 8) };
        b.Add(raw is null ? (byte)255 : (byte)raw.Length);
        b.AddRange(sub);
        if (raw is not null) b.AddRange(raw);
        return b.ToArray();
    }

    void Tell(int species, byte[] message)
    {
        foreach (var p in _peers.Values.Where(p => p.Species == species).ToList()) Reliable(p, message);
    }

    void Reliable(Peer p, byte[] message) { p.Pending.Enqueue(message); Pump(p); }

    void Pump(Peer p)
    {
        // Data waits until the client has taken our handshake.
        while (p.Pending.Count > 0 && !p.Out.ContainsKey(p.OwnSyn) && (ushort)(p.TxNext - p.TxBase) < Window)
            Queue(p, Windowed(Data, p.TxNext, p.Pending.Dequeue()));
    }

    void Queue(Peer p, byte[] packet)
    {
        p.Out[p.TxNext] = (packet, Now);
        p.TxNext++;
        Send(p.From, packet);
    }

    void Timers()
    {
        double now = Now;
        foreach (var p in _peers.Values.ToList())
        {
            if (now - p.LastHeard > Silence) { Drop(p); continue; }
            foreach (var (num, (packet, sent)) in p.Out.ToList())
                if (now - sent >= Resend) { p.Out[num] = (packet, now); Send(p.From, packet); }
        }
    }

    /// <summary>A client gone: its games go with it.</summary>
    void Drop(Peer peer)
    {
        _peers.Remove(peer.From);
        foreach (var (species, table) in _tables)
            foreach (var (key, (sub, l)) in table.Where(kv => kv.Value.L.Owner == peer).ToList())
            {
                table.Remove(key);
                Tell(species, Small(species, sub, null));
            }
        Log?.Invoke($"{peer.From} left");
    }

    public void Dispose()
    {
        _stop = true;
        _thread.Join(1000);
        _socket.Dispose();
    }
}
