using System.Buffers.Binary;

namespace I76.Net.Anet;

/// <summary>
/// One conversation with one peer, reliability included: numbered packets, acknowledgements, resends and pings.
/// </summary>
public sealed class DpioLink
{
    private readonly Action<byte[]> _send;
    /// <summary>
    /// This is a 32-slot ring indexed by sequence number mod 32. At most 32 packets are
    /// unacknowledged at once, which the Free property enforces.
    /// </summary>
    private readonly Out?[] _tx = new Out?[32];
    private readonly Queue<byte[]> _waiting = new();

    /// <summary>
    /// Sequence numbers are ushort and wrap at 65536. All comparisons take differences cast back to
    /// ushort or short so that the wrap stays correct.
    /// </summary>
    private ushort _txBase, _txNext, _synNum, _rxBase, _peerSyn;
    private bool _synAcked, _synReceived;

    private readonly byte[][] _rx = new byte[32][];

    /// <summary>First wait for an acknowledgement, then the cap on how long each later one lasts.</summary>
    public const double InitialRto = 0.5, MaxRto = 4.1;
    public const int MaxTries = 17;
    private double _rto = InitialRto;
    private double _nextRetx, _lastRx, _lastPing;
    private readonly Dictionary<byte, double> _pingSent = new();
    private double _opened;

    public double PingInterval { get; init; } = 5;
    public double Timeout { get; init; } = 30;
    /// <summary>How long a peer gets to answer the handshake.</summary>
    public double ConnectTimeout { get; init; } = 6;

    /// <summary>Where the peer says it is.</summary>
    public AnetAddress? PeerSays { get; private set; }
    /// <summary>The second address the peer gives for itself.</summary>
    public AnetAddress? PeerSays2 { get; private set; }
    /// <summary>Where the peer saw us.</summary>
    public AnetAddress? SeenAs { get; private set; }
    /// <summary>What the peer said it accepts.</summary>
    public byte PeerCaps { get; private set; }

    public bool Established => _synAcked && _synReceived;

    public bool Closed { get; private set; }
    public string? CloseReason { get; private set; }
    public double Rtt { get; private set; }
    public double LastHeard => _lastRx;
    public long Retransmits { get; private set; }

    /// <summary>Complete messages from the peer, in order. The caller decides what they mean.</summary>
    public Queue<byte[]> Delivered { get; } = new();

    /// <param name="send">Puts a packet on the wire.</param>
    public DpioLink(Action<byte[]> send) => _send = send;

    /// <summary>Begins the connection with the handshake; anything sent before it is established is held until then.</summary>
    public void Open(double now, byte[] synBody, ushort? first = null)
    {
        _opened = _lastRx = _lastPing = now;
        // The first packet's number is random unless given.
        _synNum = first ?? (ushort)Random.Shared.Next(65536);
        _txBase = _txNext = _synNum;
        Queue(AnetWire.Windowed(AnetWire.Syn, _txNext, synBody), now);
    }

    public void Send(byte[] payload, double now)
    {
        if (Closed) return;
        _waiting.Enqueue(payload);
        Pump(now);
    }

    /// <summary>Says the conversation is over, so the peer stops waiting for it.</summary>
    public void Close(double now, string reason = "closed")
    {
        if (Closed) return;
        // A FIN goes out only if the peer has taken the handshake and there is window room. It is
        // sent once, never queued or resent.
        if (_synAcked && Free > 0)
        {
            var packet = AnetWire.Windowed(AnetWire.Fin, _txNext++, "FIN"u8);
            _send(packet);
        }
        Closed = true;
        CloseReason = reason;
    }

    /// <summary>
    /// For example, _txBase 65530 and _txNext 4 give 10 in flight after the wrap, so Free is 22.
    /// </summary>
    private int Free => 32 - (ushort)(_txNext - _txBase);

    private void Pump(double now)
    {
        // Payloads stay in _waiting until the handshake is acknowledged, then go out in order as
        // the window opens.
        while (_synAcked && _waiting.Count > 0 && Free > 0)
            Queue(AnetWire.Windowed(AnetWire.Data, _txNext, _waiting.Dequeue()), now);
    }

    private void Queue(byte[] packet, double now)
    {
        // The resend timer starts only when the window goes from empty to busy. Otherwise each new
        // send would push the deadline back.
        if ((ushort)(_txNext - _txBase) == 0) _nextRetx = now + _rto;
        _tx[_txNext % 32] = new Out { Packet = packet, Tries = 1, FirstSent = now };
        _txNext++;
        _send(packet);
    }

    public void Receive(ReadOnlySpan<byte> d, double now)
    {
        if (Closed || !AnetWire.Looks(d)) return;
        _lastRx = now;

        switch (d[1])
        {
            case AnetWire.Gather:
                // A bundle holds length-prefixed inner packets that are each handled on their own.
                // A length running past the end stops the rest.
                for (int p = 2; p < d.Length;)
                {
                    int n = d[p++];
                    if (p + n > d.Length) break;
                    Receive(d.Slice(p, n), now);
                    p += n;
                }
                break;

            // An ack without its offset byte is treated as 0x80, which implies nothing about
            // earlier packets.
            case AnetWire.Ack: if (d.Length >= 4) GotAck(BinaryPrimitives.ReadUInt16LittleEndian(d[2..]), d.Length >= 5 ? d[4] : AnetWire.NoOffset, now); break;
            case AnetWire.Syn: if (d.Length >= 5) GotSyn(d, now); break;
            case AnetWire.Data: if (d.Length >= 5) GotData(d, now); break;

            case AnetWire.Fin:
                if (d.Length < 5) break;
                _send(AnetWire.AckPacket(BinaryPrimitives.ReadUInt16LittleEndian(d[2..]), AnetWire.NoOffset));
                // A FIN is acknowledged even before the handshake, but it closes the link only
                // once the peer's handshake has been seen.
                if (_synReceived) { Closed = true; CloseReason = "closed the connection"; }
                break;

            case AnetWire.Ping: if (d.Length == 3) _send([AnetWire.Initial, AnetWire.Pong, d[2]]); break;
            case AnetWire.Pong:
                if (d.Length == 3 && _pingSent.Remove(d[2], out double t)) Sample(now - t);
                break;

            // Received and ignored.
            case 0x44: case 0x45:
                break;
        }
    }

    private void GotSyn(ReadOnlySpan<byte> d, double now)
    {
        ushort num = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
        int len = d[4];
        var info = AnetWire.ReadSyn(d.Slice(5, Math.Min(len, d.Length - 5)));
        if (info is not { } si) return;
        // A second handshake with a different number means the peer restarted. A repeat of the
        // same number is just acknowledged again, since our ack may have been lost.
        if (_synReceived && num != _peerSyn) { Closed = true; CloseReason = "reset the connection"; return; }
        if (!_synReceived)
        {
            _synReceived = true;
            _peerSyn = num;
            // Because of this, the first data packet the peer can send is numbered one after its
            // handshake.
            _rxBase = (ushort)(num + 1);
            PeerSays = si.Source;
            PeerSays2 = si.Source2;
            SeenAs = si.Dest;
            PeerCaps = si.Caps;
        }
        _send(AnetWire.AckPacket(num, AnetWire.NoOffset));
        Pump(now);   // the reply may be what was holding things up
    }

    private void GotData(ReadOnlySpan<byte> d, double now)
    {
        if (!_synReceived) return;   // nothing is taken before the peer's handshake
        ushort num = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
        int len = Math.Min(d[4], d.Length - 5);
        // A signed distance handles wrap. A negative value is a duplicate of something already
        // delivered: it is not stored, but it is still acknowledged below.
        short off = (short)(num - _rxBase);
        if (off >= 32) return;   // too far ahead to hold
        if (off >= 0 && _rx[num % 32] is null) _rx[num % 32] = d.Slice(5, len).ToArray();

        // Delivery waits until every number before it has arrived, picking up what a hole had been holding back as the hole fills.
        while (_rx[_rxBase % 32] is { } m)
        {
            _rx[_rxBase % 32] = null;
            _rxBase++;
            // This marker is consumed here and never delivered.
            if (m.Length >= 2 && m[0] == AnetWire.Initial && m[1] == AnetWire.Keepalive) continue;
            Delivered.Enqueue(m);
        }
        // Ahead tells the peer how far past num everything is confirmed. For example, _rxBase 12
        // after num 10 gives 2. Distances beyond ±126 fall back to 0x80.
        short ahead = (short)(_rxBase - num);
        _send(AnetWire.AckPacket(num, ahead < -126 || ahead > 126 ? AnetWire.NoOffset : unchecked((byte)(sbyte)ahead)));
    }

    private void GotAck(ushort num, byte offset, double now)
    {
        int live = (ushort)(_txNext - _txBase);
        ushort off = (ushort)(num - _txBase);
        bool progressed = false;
        // An ack for a number outside the live window, such as a stale or duplicate ack, marks
        // nothing.
        if (off < live)
        {
            var o = _tx[num % 32];
            if (o is not null && !o.Acked)
            {
                o.Acked = true; progressed = true;
                // A packet acknowledged on its first transmission is the only clean time sample there is.
                if (o.Tries == 1) Sample(now - o.FirstSent);
                if (num == _synNum) _synAcked = true;
            }
        }
        // 128 means nothing is implied; otherwise everything before the offset is confirmed too.
        if (offset != AnetWire.NoOffset)
        {
            // The sbyte offset is relative to num, so num 10 with offset 2 confirms everything
            // from _txBase up to 11.
            ushort start = (ushort)(num + (sbyte)offset);
            if ((ushort)(start - _txBase) <= live)
                for (ushort s = _txBase; s != start; s++)
                {
                    var o = _tx[s % 32];
                    if (o is not null && !o.Acked) { o.Acked = true; progressed = true; if (s == _synNum) _synAcked = true; }
                }
        }
        // The window slides only past a contiguous run of acked packets. A hole at the base keeps
        // later acked slots held.
        while (_txBase != _txNext && _tx[_txBase % 32] is { Acked: true })
        {
            _tx[_txBase % 32] = null;
            _txBase++;
        }
        if (progressed)
        {
            // Progress resets any backoff to 1.5×RTT+50 ms, clamped to 0.1–4.1 s. Before any RTT
            // sample it uses 0.5 s.
            _rto = Math.Clamp(Rtt > 0 ? Rtt * 1.5 + 0.05 : InitialRto, 0.1, MaxRto);
            _nextRetx = now + _rto;
        }
        Pump(now);
    }

    /// <summary>
    /// This is an exponential average weighting the new sample by 0.2. The first sample is taken
    /// as-is.
    /// </summary>
    private void Sample(double rtt) => Rtt = Rtt == 0 ? rtt : Rtt * 0.8 + rtt * 0.2;

    public void Update(double now)
    {
        if (Closed) return;
        // The handshake deadline runs from Open. The silence timeout below counts from the last
        // packet of any kind.
        if (!Established && now - _opened > ConnectTimeout) { Closed = true; CloseReason = "is not answering"; return; }
        if (now - _lastRx > Timeout) { Closed = true; CloseReason = "stopped answering"; return; }

        if (_txBase != _txNext && now >= _nextRetx)
        {
            for (ushort s = _txBase; s != _txNext; s++)
            {
                var o = _tx[s % 32];
                if (o is null || o.Acked) continue;
                // A packet is given up on after being sent MaxTries+1 times, which is 18 sends,
                // and that closes the link.
                if (o.Tries > MaxTries) { Closed = true; CloseReason = "stopped answering"; return; }
                o.Tries++;
                Retransmits++;
                _send(o.Packet);
                if (!_synAcked) break;   // until the handshake is acknowledged, only it is resent
            }
            _rto = Math.Min(_rto * 2, MaxRto);   // doubles every time, up to the cap
            _nextRetx = now + _rto;
        }

        if (Established && now - _lastPing >= PingInterval)
        {
            _lastPing = now;
            byte seq = _pingSeq++;
            _pingSent[seq] = now;
            // At most 16 pings are tracked. The oldest is dropped, so a very late reply to it
            // gives no RTT sample.
            if (_pingSent.Count > 16) _pingSent.Remove(_pingSent.MinBy(kv => kv.Value).Key);
            _send([AnetWire.Initial, AnetWire.Ping, seq]);
        }
    }

    private byte _pingSeq;

    private sealed class Out
    {
        public required byte[] Packet;
        public int Tries;
        public double FirstSent;
        public bool Acked;
    }
}
