using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using I76.Net.Anet;
using I76.Sim.Session;

namespace I76.Net;

/// <summary>
/// The melee client: connects, sends its input, and hands the simulation
/// the authoritative snapshots. Consumers drain the queues each frame and
/// append them where the game reads the same state, so the client never
/// touches the race on its own.
/// </summary>
public sealed partial class MeleeClient : IDisposable
{
    readonly EventBasedNetListener _listener = new();
    readonly LiteNetLib.NetManager _net;
    readonly AnetLayer _layer;
    AnetJoiner _joiner;
    NetDataWriter _joinData;
    NetPeer _peer;
    private InputHistory _inputs = new(null);
    private int _bufferTicks = Protocol.BufferTicks(SimRate.Default);
    readonly NetWriter _w = new(256);
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly SnapshotAssembler _parts = new();   // snapshots being reassembled
    SnapshotDecoder _decoder = new(SimRate.Default);

    public SortedList<uint, Snapshot> Snapshots { get; } = [];
    public Queue<EventBatch> Events { get; } = [];
    public JoinAccept? Accept { get; private set; }
    public Scoreboard? Scores { get; private set; }
    public uint? EndTick { get; private set; }
    public uint NewestTick { get; private set; }
    public double NewestAt { get; private set; }
    /// <summary>Bytes of snapshot information received, and snapshots.</summary>
    public long SnapshotsReceived, SnapshotBytes;
    /// <summary>Bytes of event traffic received from the server.</summary>
    public long EventBytes;
    public long DeltaSnapshots => _decoder.Deltas;
    public long BaselineMisses => _decoder.Misses;
    public uint SnapshotAck => _decoder.Last;
    /// <summary>Bytes of our own traffic, the cost of staying in the game.</summary>
    public long InputsSent, InputBytes;
    public int LastSnapshotSize;
    public ClientState State { get; private set; }
    public string Reason { get; private set; }
    public double Now => TestClock?.Invoke() ?? NetClock.Seconds(_clock);

    /// <summary>Test-only replacement for the client's clock (seconds).</summary>
    internal Func<double> TestClock;
    /// <summary>The port this client listens on; zero before <see cref="Connect"/>.</summary>
    internal int LocalPort => _net.LocalPort;
    public Queue<CarInfo> CarAnswers { get; } = [];
    public int CarQueries { get; private set; }
    public int Malformed;
    readonly PingWindow _ping = new();
    public int Rtt => _peer?.RoundTripTime ?? 0;
    public int Ping => _ping.Low;
    public uint InputTick => _inputs.Tick;
    public uint AckedInput { get; private set; }
    /// <summary>How much to stretch this client's frame clock, so it meets the host's rate.</summary>
    public double ClockScale { get; private set; } = 1.0;
    /// <summary>Whether to play that fit out, or leave this client's own clock alone.</summary>
    public bool TimeSync { get; set; } = true;
    private int _slackWindow = SimRate.Default.TicksFor(1f);
    readonly Queue<sbyte> _slack = new();
    private void TakeSlack(sbyte slack)
    {
        // The window is about one second of ticks at the default rate; older readings drop off the
        // front.
        _slack.Enqueue(slack);
        while (_slack.Count > _slackWindow) _slack.Dequeue();
        // If the link hit a gap, the frames it took go with it. What meets the
        // host is the least this client has been before it, not a typical
        // reading, so a gap still picks the clock up.
        var low = int.MaxValue;
        // The minimum over the window, not an average, so one reading behind the host is enough to
        // speed the clock up.
        foreach (var s in _slack) low = Math.Min(low, s);
        // ClockScale stays 1.0 until at least half the window of slack readings is in, or when
        // TimeSync is off. Example: low slack -1 gives 1 + 2*0.02 = 1.04, the cap; low 3 gives 1 -
        // 2*0.01 = 0.98, and the slowdown caps at 0.97.
        ClockScale = !TimeSync || _slack.Count < _slackWindow / 2 ? 1.0
            : low < 1 ? 1 + Math.Min((1 - low) * 0.02, 0.04) // behind: catch up, capped at 4%
            : low > 1 ? 1 - Math.Min((low - 1) * 0.01, 0.03) // ahead: ease off, slower to release
            : 1.0;
    }
    public MapOffer? Offer { get; private set; }
    public MapDownload? Download { get; private set; }
    /// <summary>The arena's maps directory, once this client has them; the caller passes it to the type loader.</summary>
    public string? MapDir { get; private set; }
    public event Action<MapOffer>? MapOffered;
    public int Rounds { get; private set; }
    public string? NextArena { get; private set; }
    public event Action<string>? NewRound;
    public string? MovieName { get; private set; }
    /// <summary>How many movies this client has played.</summary>
    public int MovieSeq { get; private set; }
    /// The movie this client has already finished.
    string _movieFinished;
    void SetMovie(string name)
    {
        // MovieSeq grows only when the name changes, so a repeated event for the same movie is not
        // counted twice.
        if (name != null && name != MovieName) MovieSeq++;
        MovieName = name;
        // A movie that was already finished before its event arrived is reported done again.
        if (name != null && name == _movieFinished) SendMovieDone(name);
    }
    /// <summary>Tells the host this client's movie has finished: a finish wire carries no countdown, so the host finds it out here.</summary>
    public void SendMovieDone(string name)
    {
        _movieFinished = name;
        // The name is recorded even when nothing is sent, so SetMovie can send it later.
        if (_peer == null || Accept == null) return;
        _w.Clear();
        _w.U8((byte)MsgType.MovieDone);
        _w.Str(name);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }
    public event Action<JoinAccept>? Joined;
    public string Stage => _joiner?.Stage ?? (State == ClientState.Connecting && WaitingForHost
        ? "Waiting for the host to let you in..."
        : State == ClientState.Connecting && _joinData != null
            ? "Connecting to the host..."
            : null);
    /// <summary>Progress messages as they happen.</summary>
    public event Action<string>? Log;
    public bool WaitingForHost { get; private set; }
    public event Action<string>? Disconnected;

    public Queue<ReconfigureAnswer> ReconfigureAnswers { get; } = [];
    /// <summary>Lines for the player about the state of the connection.</summary>
    public Queue<string> Notices { get; } = [];

    public MeleeClient(LiteNetLib.Layers.PacketLayerBase? inner = null)
    {
        // A caller's layer stacks over the ANet frame: measurement sits
        // inside the join handshake's crypto, and frame statistics count
        // exactly the bytes that cross the wire.
        _layer = new AnetLayer(inner);
        _net = new LiteNetLib.NetManager(_listener, _layer)
        {
            AutoRecycle = true,
            DisconnectTimeout = 15000,
            UnconnectedMessagesEnabled = true,   // the ANet join exchange is connectionless
            EnableStatistics = true,
            ChannelsCount = 2,
            MtuDiscovery = true,
        };
        _listener.PeerConnectedEvent += p => _peer = p;
        _listener.NetworkLatencyUpdateEvent += (p, _) =>
        {
            // Only round trips from the current host feed the ping window; a stale peer's latency
            // is left out.
            if (ReferenceEquals(p, _peer)) _ping.Add(p.RoundTripTime);
        };
        _listener.PeerDisconnectedEvent += (p, info) =>
        {
            // Leave() already wrote "left": a disconnect the peer's Update reaps later must not overwrite it.
            if (State == ClientState.Disconnected && Reason != null)
            {
                _peer = null;
                return;
            }
            // The migration check runs before the rejected and lost cases, so a host that drops
            // during a handover never reaches the Disconnected event.
            if (MigrationDisconnect(p, info)) return;
            // A refused join is not a lost connection, and not a timeout:
            // both make it into the right line.
            if (State == ClientState.Connecting && info.Reason == DisconnectReason.ConnectionRejected)
            {
                State = ClientState.Rejected;
                Reason = info.AdditionalData.AvailableBytes > 0
                    ? info.AdditionalData.GetString() : "refused";
            }
            else
            {
                State = ClientState.Disconnected;
                Reason = info.AdditionalData.AvailableBytes > 0
                    ? info.AdditionalData.GetString() : info.Reason.ToString();
            }
            _peer = null;
            Disconnected?.Invoke(Reason);
        };
        // The ANet join exchange is connectionless: it precedes the
        // connection and shares the socket.
        _listener.NetworkReceiveUnconnectedEvent += (ep, reader, type) =>
        {
            var bytes = reader.GetRemainingBytesSpan();
            // A host-migration probe (answer) is never the join exchange.
            if (MigrationProbe(ep, bytes)) return;
            _joiner?.HandleUnconnected(ep, bytes);
        };
        _listener.NetworkReceiveEvent += (p, reader, channel, method) =>
        {
            // A host that changed between ANet and its own join is not this peer any more.
            if (IgnoreFrom(p)) return;
            // Every accepted packet renews the liveness clock that HostTimeout is measured
            // against.
            _lastHeard = Now;   // the host's own liveness clock
            var bytes = reader.GetRemainingBytesSpan();
            try { Receive(bytes); }
            catch (WireException) { Malformed++; }   // a corrupt datagram, e.g. from an attacker
        };
    }

    /// <summary>The address-edit player flow: connect, join, fly.</summary>
    public void Connect(string host, int port, string name, string car,
        byte team = 0, byte[]? config = null, string password = "", byte[]? paint = null)
    {
        _net.Start();
        State = ClientState.Connecting;
        // Kept for a rejoin after a host migration, which re-sends the request with its one-use token.
        _request = new JoinRequest(Protocol.Version, name, car, team, config ?? [], password, paint);
        // Filed first: a stale packet bearing this address's identifier
        // must not mistake the new connection for the old one.
        _layer.ConnectHeld(() => _net.Connect(host, port, JoinData(name, car, team, config, password, paint)));
    }

    static NetDataWriter JoinData(string name, string car, byte team, byte[]? config, string password = "", byte[] paint = null)
    {
        var data = new NetDataWriter();
        var w = new NetWriter(256);
        new JoinRequest(Protocol.Version, name, car, team, config ?? [], password, paint).Write(w);
        data.Put(w.ToArray());
        return data;
    }

    /// <summary>
    /// The direct flow: an ANet flyer asks a register for the host's external
    /// endpoint, and - if that address rings back with the host's token -
    /// joins the game there. A rejection by the host falls back and retries,
    /// per C.1; only exhausting the list gives up.
    /// </summary>
    public void ConnectVia(string serverHost, int serverPort, AnetSession game,
        string name, string car, byte team = 0, byte[]? config = null,
        AnetAddress? privateOverride = null, string password = "",
        IReadOnlyList<(string host, int port)>? checkServers = null, byte[] paint = null)
    {
        _net.Start();
        State = ClientState.Connecting;
        _joinData = JoinData(name, car, team, config, password, paint);
        _request = new JoinRequest(Protocol.Version, name, car, team, config ?? [], password, paint);
        // The probe rides the joining socket, so its source address is the
        // one the host will see: 18726 is ANet's own traffic, at this layer
        // letting the frame pass unchanged.
        _joiner = new AnetJoiner(new LiteNetAnetTransport(_net, _layer), serverHost, serverPort, game,
            (to, data) => _net.SendUnconnectedMessage(data, to), 18726,
            privateOverride) { CheckServers = checkServers ?? [] };
        _joiner.Log += m => Log?.Invoke(m);
    }

    /// <summary>Called each frame while playing.</summary>
    public void Poll()
    {
        _net.PollEvents();
        PollMigration();
        if (_joiner is not { } joiner) return;
        // The joiner only takes effect once Update has run; Reached and Failed are read straight
        // after it.
        joiner.Update();
        if (joiner.Reached is { } host)
        {
            Log?.Invoke($"connecting to the host at {host}");
            // Filed, like the address flow: a stale packet bearing this
            // address's identifier must not be taken for this connection.
            _layer.ConnectHeld(() => _net.Connect(host, _joinData));
            joiner.Dispose();
            _joiner = null;
        }
        else if (joiner.Failed is { } why)
        {
            joiner.Dispose();
            _joiner = null;
            State = ClientState.Disconnected;
            Reason = why;
            Disconnected?.Invoke(why);
        }
    }

    internal void Take(EventBatch batch)
    {
        Events.Enqueue(batch);
        foreach (var e in batch.Events)
        {
            if (e is MovieEvent me) SetMovie(me.Name);
            else if (e is MovieEndEvent) MovieName = null;
            else if (e is EndEvent) EndTick ??= batch.Tick;
            // The host's game is over when no round follows it; the reason says how it ended, as the server's console does.
            else if (e is GameOverEvent { NextRoundSeconds: <= 0 })
                (State, Reason) = (ClientState.GameOver, batch.Events.OfType<EndEvent>().FirstOrDefault() is { Winner: >= 0 } end
                    ? $"{Scores?.Players.FirstOrDefault(p => p.Slot == end.Winner)?.Name} won with {end.Count} points" : "nobody won");
        }
    }

    internal void Inject(Snapshot s)
    {
        Snapshots[s.Tick] = s;
        NewestTick = s.Tick;
        NewestAt = Now;
    }

    /// <summary>Answers the offer once the game has finished loading: the host releases us on this, not on our hash.</summary>
    public void ReadyMap(string dir = null)
    {
        // Only an offered map can be readied; SendReady moves the state back to Connecting.
        if (State != ClientState.MapOffered) return;
        MapDir = dir;
        SendReady();
    }
    void SendReady()
    {
        if (_peer == null || Offer == null) return;
        _w.Clear();
        _w.U8((byte)MsgType.MapReady);
        _w.Bytes(Offer.Hash);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        State = ClientState.Connecting;
    }
    /// <summary>Fetches the offered attachment into the cache; the caller reads MapDir.</summary>
    public void DownloadMap(MapCache cache)
    {
        // Only a shared offer can be downloaded; any other offer is left to ReadyMap.
        if (State != ClientState.MapOffered || Offer is not { Shared: true } offer || _peer == null) return;
        try
        {
            Download?.Dispose();
            Download = new MapDownload(cache, offer);
            // The host's own archive already holds this exact image: no download at all.
            if (Download.TryFinish()) { MapDir = Download.Done; SendReady(); return; }
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {   // a corrupt or dangling cache entry: decline, and the match goes on without the arena
            Fail("the map download failed: " + e.Message);
            return;
        }
        _w.Clear();
        Download.Request().Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        State = ClientState.Downloading;
    }
    public void Fail(string why)
    {   // Quit screen's abort: a client that will not have the host's map ends the match, not the session
        Reason = why;
        Download?.Dispose();
        // Leave keeps the reason set just before it, because it only fills Reason when Reason is
        // null.
        Leave();
        Disconnected?.Invoke(why);
    }

    readonly (uint tick, uint hash)[] _motionHashes = new (uint, uint)[64];
    uint _newestHash;

    /// <summary>This client's simulated state in one slot's motion section: acknowledged back in a later input so the host can check it.</summary>
    public void ReportMotion(uint tick, uint hash)
    {
        // A ring of 64 slots keyed by tick modulo 64; the stored tick tells a live entry from one
        // that a later tick has overwritten.
        _motionHashes[tick % 64] = (tick, hash);
        if (tick > _newestHash) _newestHash = tick;
    }

    /// <summary>Resynchronisation: send absolute motion until the host has one.</summary>
    public bool NeedExact { get; set; }
    /// <summary>Sends the next input. The header repeats recent inputs, so no
    /// single lost datagram is ever enough to stall the host: the reliable
    /// channel would otherwise retransmit each one late and in order.</summary>
    public void SendInput(CarInput input)
    {
        var msg = _inputs.Push(input)
            with { SnapshotAck = _decoder.Last, NeedExact = NeedExact };
        // Our own recent results ride along, so the host knows whether this
        // client is still simulating what it was simulating.
        if (_newestHash > 0 && _newestHash <= msg.Tick)
        {
            var hashes = new List<uint>(8);
            // The walk goes back from the newest reported tick and stops at the first gap, at tick
            // zero, or at the input-history length for the accepted rate, so only an unbroken run
            // of hashes is sent.
            for (var tk = _newestHash; tk > 0
                 && hashes.Count < Protocol.InputHistory(Accept?.Rate ?? SimRate.Default) && _motionHashes[tk % 64].tick == tk; tk--)
                hashes.Add(_motionHashes[tk % 64].hash);
            if (hashes.Count > 0) msg = msg with { Hashes = hashes, HashTick = _newestHash };
        }
        // The input is pushed into the history before this check, so ticks keep advancing even
        // while nothing can be sent.
        if (_peer == null || State != ClientState.Joined) return;
        _w.Clear();
        msg.Write(_w);
        // Unreliable on purpose: each input repeats recent ones, so a lost datagram is covered by
        // the next one.
        _peer.Send(_w.Span, DeliveryMethod.Unreliable);
        InputsSent++;
        InputBytes += _w.Length;
    }

    /// <summary>Queues a payload verbatim (tests and extensions).</summary>
    public void SendRaw(ReadOnlySpan<byte> bytes,
        DeliveryMethod how = DeliveryMethod.Unreliable) => _peer?.Send(bytes, how);
    readonly NameTable _names = new();

    public LobbyState? Lobby { get; private set; }
    public void SendLobbySet(bool ready, string? car = null, byte[]? config = null, byte[] paint = null)
    {
        if (_peer == null || State != ClientState.InLobby) return;
        _w.Clear();
        new LobbySet(ready, car ?? "", config ?? [], paint).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>Asks the host to begin; only the host's own Start removes the button.</summary>
    public void SendLobbyStart(bool force)
    {
        if (_peer == null || State != ClientState.InLobby) return;
        _w.Clear();
        new LobbyStart(force).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>Lobby chat lines received.</summary>
    public Queue<LobbyChat> LobbyLines { get; } = [];

    // ---- Voice ----
    /// <summary>Voice packets received from the host.</summary>
    public Queue<VoicePacket> VoiceIn { get; } = [];
    public void SendVoice(in VoicePacket p)
    {
        if (_peer == null || State != ClientState.Joined || CbMuted || !CbAllowed) return;
        _w.Clear();
        p.WriteUp(_w);
        _peer.Send(_w.Span, DeliveryMethod.Unreliable);
    }
    /// <summary>The host told us to stop since we last asked: neither sent nor played.</summary>
    public bool CbMuted { get; private set; }
    /// <summary>The host allows voice at all.</summary>
    public bool CbAllowed => Accept?.Cb ?? true;
    /// <summary>The host allows the crosshair.</summary>
    public bool CrosshairAllowed => Accept?.Crosshair ?? false;
    public void SendVoiceIgnore(bool all, IEnumerable<int> slots)
    {
        if (_peer == null || State != ClientState.Joined) return;
        _w.Clear();
        // Slots outside 0..255 are dropped quietly, since each one is sent as a byte.
        new VoiceIgnore(all, [.. slots.Where(s => s is >= 0 and < 256).Select(s => (byte)s)]).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Sends a chat line, cut to 120 characters.</summary>
    public void SendChat(string text)
    {
        if (_peer == null) return;
        _w.Clear();
        _w.U8((byte)MsgType.Chat);
        // Text is cut to 120 UTF-16 code units; a surrogate pair right at the cut can be split.
        _w.Str(text.Length > 120 ? text.Substring(0, 120) : text);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }

    readonly Dictionary<byte, PlayerRow> _board = [];
    public void SendReconfigure(string car, byte[] config, byte[] paint = null)
    {
        if (_peer == null || State != ClientState.Joined) return;
        _w.Clear();
        new Reconfigure(car, config ?? [], paint).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>Asks the host about cars outside the newest snapshot; the answers arrive in <see cref="CarAnswers"/>.</summary>
    public void AskCars(IReadOnlyCollection<int> serials)
    {
        if (_peer == null || State != ClientState.Joined || serials.Count == 0) return;
        _w.Clear();
        new CarQuery([.. serials]).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        CarQueries++;
    }

    // ---- Host migration ----
    /// <summary>Whether this client offers to take over as host.</summary>
    public bool CanHost { get; set; }
    /// <summary>What this client uses to take over the game.</summary>
    public IHostSuccessor? Standby { get; set; }
    /// <summary>Where the successor can be reached, from the successor announcement.</summary>
    public SuccessorInfo? Successor { get; private set; }
    /// <summary>The savestate and log, as received.</summary>
    public MigrationBuffer? MigrationLink => _link;
    /// <summary>Hosts this client has been through.</summary>
    public int Migrations { get; private set; }
    /// <summary>The last rejoin's answer, host invocation beside the new one.</summary>
    public JoinAccept? RejoinAccept { get; private set; }
    /// <summary>When this client noticed the host was gone, on the client's clock; zero before any migration.</summary>
    public double MigrationBegan { get; private set; }
    /// <summary>When the new host let this client in again; the gap between the two is the pause the host migration cost.</summary>
    public double MigrationEnded { get; private set; }
    /// <summary>After <see cref="MigrationGiveUp"/> seconds without a host again, the game is lost.</summary>
    public double MigrationGiveUp { get; set; } = 10.0;
    /// <summary>Seconds of silence after which the host is taken to be gone.</summary>
    public double HostTimeout { get; set; } = 3.0;
    /// <summary>This client took over the game and keeps listening it in itself.</summary>
    public bool BecameHost { get; private set; }
    /// <summary>Raised when that happens, for the application: its own server starts there, the others are led to that new address.</summary>
    public event Action? HostTakenOver;
    /// <summary>This client's own addresses, for probing; null finds them itself.</summary>
    public IReadOnlyList<IPAddress>? HomeAddresses { get; set; }
    bool HandsOver => Successor is { Slot: not SuccessorInfo.Nobody } && Accept != null;
    bool Invited => Successor is { Slot: not SuccessorInfo.Nobody } && Accept == null
        && State == ClientState.Connecting && WaitingForHost;
    MigrationBuffer? _link;
    double _lastHeard;
    double _migrateAt;
    // After a takeover the successor closes, the rejoin connects elsewhere.
    Task? _takeover;
    int _takeoverPort;
    bool _takeoverDue;
    NetPeer? _oldPeer;
    double _probeAt;
    bool _rejoining;

    /// <summary>All client-side migration state back to the connected state.</summary>
    void ResetMigration()
    {
        Successor = null;
        _link = null;
        _lastHeard = Now;
        // Only a client that can host, has a Standby and is still connected repeats its candidacy
        // with its listening port.
        if (_peer == null || !CanHost || Standby == null) return;
        _w.Clear();
        new HostCandidate(true, (ushort)_net.LocalPort,
            HomeAddresses ?? HostMigration.LocalAddresses()).Write(_w);
        _peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }

    void ReceiveMigration(MsgType type, ref NetReader r, int size)
    {
        switch (type)
        {
            case MsgType.Successor:
                if (State == ClientState.Joined || State == ClientState.Connecting && WaitingForHost)
                {
                    Successor = SuccessorInfo.Read(ref r);
                    // The savestate buffer is kept only when this client is the successor, and an
                    // existing buffer survives a repeated announcement.
                    if (Accept != null && Successor.Slot == Accept.Slot) _link ??= new MigrationBuffer();
                    else _link = null;
                }
                break;
            case MsgType.MigrationState:
                // Prepare runs once the state is complete; a state it can't use clears the buffer,
                // so a later migration gives up.
                if (_link != null && _link.AddState(ref r, size))
                    try { Standby?.Prepare(_link.State!); }
                    catch (Exception x)
                    {
                        Log?.Invoke("host migration: the savestate cannot be used (" + x.Message + ")");
                        _link = null;
                    }
                break;
            case MsgType.MigrationLog:
                _link?.AddLog(ref r, size);
                break;
        }
    }

    /// <summary>True if this disconnect is handled by the host migration.</summary>
    bool MigrationDisconnect(NetPeer p, DisconnectInfo info)
    {
        if (State == ClientState.Migrating)
        {
            if (ReferenceEquals(p, _peer)) { _peer = null; _rejoining = false; }
            if (ReferenceEquals(p, _oldPeer)) _oldPeer = null;
            return true;
        }
        // A disconnect from some peer other than the current one, such as a stale connection, is
        // swallowed here.
        if (_peer != null && !ReferenceEquals(p, _peer)) return true;
        // Migration applies only to a joined client that has a successor slot, or to one invited
        // by a new host and still waiting to be let in.
        if ((State != ClientState.Joined || !HandsOver) && !Invited) return false;
        string why = info.AdditionalData.AvailableBytes > 0
            ? info.AdditionalData.PeekString() : null;
        // A goodbye with any other reason text is an ordinary end of the game; only "the host
        // left" or a bare timeout starts a migration.
        if (why != null && why != "the host left") return false;   // a normal good-bye
        _peer = null;   // the old host, nothing to send to
        BeginMigration(why ?? info.Reason.ToString());
        return true;
    }

    void BeginMigration(string why)
    {
        var s = Successor!;
        // Whether this client is the named successor: Accept must exist and its slot must match
        // the announced one.
        bool mine = Accept != null && s.Slot == Accept.Slot;
        Log?.Invoke("the host is gone (" + why + "): " +
            (mine ? "this client takes over" : s.Name + " takes over"));
        State = ClientState.Migrating;
        Reason = null;   // Leave() elsewhere still writes "left"
        MigrationBegan = Now;
        _probeAt = 0;
        _rejoining = false;
        BecameHost = false;
        _oldPeer = _peer;
        _peer = null;   // finding the new host opens a fresh connection later
        // An invited client that was never accepted has nothing to hand over; it only stops
        // waiting and probes for the successor.
        if (Accept == null) { WaitingForHost = false; return; }
        Notices.Enqueue("*** Migrating host...");
        if (mine)
        {
            if (Standby == null || _link?.State == null)
            {   // Announced but not savestated in time: a terminator, and the pause mark out-lives it.
                Log?.Invoke("this client was to take over but has no savestate yet");
                GiveUp("the host left before the game could be handed over");
                return;
            }
            // Closing the socket, handing the game to the server class, and
            // opening the listening socket is slow for LiteNetLib (well over a
            // second measured): doing it inside this tick froze the frame the
            // disconnect was noticed in, so it happens from PollMigration.
            _takeoverDue = true;
        }
    }

    void StartTakeover()
    {
        _takeoverDue = false;
        // The old peer is cleared before the manager stops, so the disconnect the stop raises
        // finds nothing to match.
        _oldPeer = null;   // the half-open server socket takes the shared socket over
        // The port is read before Stop, because afterwards the manager reports zero; the rejoin
        // goes to loopback on this port.
        _takeoverPort = _net.LocalPort;   // the port this client's own probing and joins go from, kept
        _net.Stop();
        try
        {
            _takeover = Standby!.TakeOver(new MigrationHandoff(
                _link!.State!, [.. _link.Log],
                NewestTick, _takeoverPort, Accept!.Slot, MovieName, Successor!.GameToken));
        }
        catch (Exception x)
        {   // refusing is allowed, silence never is
            Log?.Invoke("the takeover failed: " + x.Message);
            GiveUp("connection to the host lost (the takeover failed)");
        }
    }

    void PollMigration()
    {
        double now = Now;
        // A host with a named successor that has gone quiet for longer than HostTimeout starts a
        // migration even though no disconnect arrived.
        if (State == ClientState.Joined && HandsOver
            && now - _lastHeard > HostTimeout)
        {   // The host's own process is gone but its socket is not yet dead (LiteNet has no TCP connection), so nothing else notices.
            BeginMigration($"nothing from it for {now - _lastHeard:0.0} s");
            return;
        }
        if (State != ClientState.Migrating) return;
        // The give-up deadline is checked before the takeover steps, so a takeover still running
        // after MigrationGiveUp seconds is abandoned.
        if (now - MigrationBegan > MigrationGiveUp)
        {
            GiveUp("connection to the host lost (no one took over)");
            return;
        }
        if (_takeoverDue) { StartTakeover(); return; }
        if (_takeover is { } t)
        {   // The takeover: becoming the host again in place.
            if (!t.IsCompleted) return;
            _takeover = null;
            if (t.IsFaulted || t.IsCanceled)
            {
                Log?.Invoke("the takeover failed: " + t.Exception?.GetBaseException().Message);
                GiveUp("connection to the host lost (the takeover failed)");
                return;
            }
            BecameHost = true;
            _net.Start();
            // The manager is started again before Rejoin, since Stop closed the socket that Rejoin
            // connects from.
            Rejoin(new IPEndPoint(IPAddress.Loopback, _takeoverPort));
            HostTakenOver?.Invoke();
            return;
        }
        // Everyone else: find the successor.
        if (BecameHost || _rejoining || Successor is not { } s || now - _probeAt < 0.2) return;
        _probeAt = now;
        var probe = HostMigration.Probe(HostMigration.ProbeKind.Client, s.GameToken);
        foreach (var ep in s.Endpoints)
            _net.SendUnconnectedMessage(probe, ep);   // every strategy's port, per address
    }

    /// <param name="from">Its address, and the way back (a shared socket's address is not a send address).</param>
    /// <returns>Whether the message belongs to the migration and was taken.</returns>
    bool MigrationProbe(IPEndPoint from, ReadOnlySpan<byte> d)
    {
        if (!HostMigration.TryReadProbe(d, out var kind, out ulong token)) return false;
        // A probe is still reported as taken when it is ignored, so migration traffic never
        // reaches the ANet joiner.
        if (State != ClientState.Migrating || _rejoining || BecameHost || Successor is not { } s
            || token != s.GameToken || kind == HostMigration.ProbeKind.Client) return true;
        // Only a server probe gets an answer; a probe of any kind with this game's token leads to
        // a rejoin at its source.
        if (kind == HostMigration.ProbeKind.Server)
            _net.SendUnconnectedMessage(HostMigration.Probe(HostMigration.ProbeKind.Answer, token), from);
        Rejoin(from);
        return true;
    }

    JoinRequest _request;
    /// <summary>Connects to the new host with the join request and this seat's token.</summary>
    void Rejoin(IPEndPoint at)
    {
        // Without a stored request or a successor there is no seat token to rejoin with.
        if (_request == null || Successor is not { } s) return;   // the probe hears everything; some did not follow
        Log?.Invoke($"rejoining at {at}");
        _rejoining = true;
        var w = new NetWriter(256);
        // The rejoin carries this client's slot, or 255 when it has none, together with the
        // successor's seat token.
        var again = _request with { Version = Protocol.Version, Rejoin = (Accept?.Slot ?? (byte)255, s.SeatToken) };
        again.Write(w);
        var data = new LiteNetLib.Utils.NetDataWriter();
        data.Put(w.ToArray());
        _layer.ConnectHeld(() => _net.Connect(at, data));
    }

    void Rejoined(JoinAccept a)
    {
        // A second host must invite this client into the same game: someone
        // pointed at it means that one to take over, and anyone else out.
        if (a.Slot != Accept.Slot || a.CarSerial != Accept.CarSerial
            || !string.Equals(a.Arena, Accept.Arena, StringComparison.OrdinalIgnoreCase))
        {
            GiveUp($"the new host's game is not this one (slot {a.Slot}, car {a.CarSerial}, {a.Arena})");
            return;
        }
        string who = BecameHost ? "" : Successor?.Name ?? "";
        RejoinAccept = a;
        Migrations++;
        MigrationEnded = Now;
        // The new host's own ticks and rate start from scratch.
        Snapshots.Clear(); CarAnswers.Clear();
        NewestTick = 0; NewestAt = 0; AckedInput = 0;
        _slack.Clear(); ClockScale = 1.0;
        _parts.Clear(); _decoder = new SnapshotDecoder(a.Rate);
        // Whatever the old host still owed is not owed to the new one, and the
        // old motion record would only betray a divergence between the two
        // hosts' independently-buffered inputs.
        MovieName = null; SetMovie(a.Coop?.Movie);
        _names.Clear(); _board.Clear();
        System.Array.Clear(_motionHashes);
        _newestHash = 0; NeedExact = false;
        _rejoining = false;
        State = ClientState.Joined;
        // The old peer is dropped only after a good join, so a failed rejoin still leaves the old
        // host to come back.
        DropOldHost();
        // ResetMigration runs last, once State is Joined and _peer is the new host, so the
        // candidacy offer goes to the new host.
        ResetMigration();
        Notices.Enqueue(NetLines.NewHost(who.Length == 0 ? null : who));
        Log?.Invoke($"rejoined after {MigrationEnded - MigrationBegan:0.00} s: slot {a.Slot}, server tick {a.ServerTick}, {a.Cars.Count} cars");
    }
    void DropOldHost()
    {
        if (_oldPeer is { } old)
        {   // after a good join: a fresh connection pushes the old one out
            _oldPeer = null;
            _net.DisconnectPeerForce(old);
        }
    }

    /// <summary>Whether traffic from this peer is a new host after a migration, and switches over when it is.</summary>
    bool IgnoreFrom(NetPeer p)
    {
        if (State == ClientState.Migrating && ReferenceEquals(p, _oldPeer))
        {   // No successor ever turned up and the old host is talking again, uninterrupted: the game goes back to it.
            // Once a rejoin or takeover is under way, the old host's traffic is ignored and is not
            // taken back.
            if (_rejoining || BecameHost || _takeover != null || _takeoverDue) return true;
            Log?.Invoke($"the host is back after {Now - MigrationBegan:0.00} s: the game goes on with it");
            _peer = _oldPeer; _oldPeer = null;
            State = ClientState.Joined;
            return false;
        }
        // Outside a migration, traffic from any peer other than the current one is dropped.
        return _peer != null && !ReferenceEquals(p, _peer);
    }

    /// <summary>A client that was pointed at this host waits for it to let them in, the page's NEW_HOST being its cue.</summary>
    void MigrationJoinWait()
    {
        DropOldHost();
        _rejoining = false;
        Migrations++;
        MigrationEnded = Now;
        Successor = null;
        _link = null;
        _lastHeard = Now;
        Log?.Invoke($"waiting for the new host to let us in, after {MigrationEnded - MigrationBegan:0.00} s");
    }

    void GiveUp(string why)
    {
        _takeover = null;
        _takeoverDue = false;
        _rejoining = false;
        if (_peer is { } p)
        {
            _peer = null;
            _net.DisconnectPeerForce(p);
        }
        DropOldHost();
        State = ClientState.Disconnected;
        Reason = why;
        Log?.Invoke("host migration failed: " + why);
        Disconnected?.Invoke(why);
    }

    /// <summary>
    /// Leaves politely and stops listening for a while, so the host frees
    /// the slot and this name can join again at once. Without it the host
    /// would not notice: no socket disconnect, so the old player lingers
    /// forever and keeps the name.
    /// </summary>
    public void Leave()
    {
        if (_peer is { } p)
        {
            _w.Clear();
            _w.U8((byte)MsgType.Disconnect);
            p.Send(_w.Span, DeliveryMethod.ReliableOrdered);
            // Flush now: Dispose stops the manager right afterwards, and a
            // later update would drop anything still queued.
            _net.TriggerUpdate();
            _net.DisconnectPeer(p);
        }
        State = ClientState.Disconnected;
        Reason ??= "left";
    }

    public long BytesReceived => _net.Statistics.BytesReceived;
    public long BytesSent => _net.Statistics.BytesSent;
    public void Dispose()
    {
        Download?.Dispose();
        _joiner?.Dispose();
        _joiner = null;
        // Only states that have a connection announce a leave; Connecting and Migrating just stop.
        if (State is ClientState.Joined or ClientState.MapOffered or ClientState.Downloading
            or ClientState.InLobby)
            Leave();   // announced, like every other client-side leave
        _net.Stop();
    }
}
