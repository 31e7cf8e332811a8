using System.Diagnostics;
using System.Net;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using NetEvent = I76.Net.NetEvent;
using CarState = I76.Net.CarState;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Net;
using I76.Net.Anet;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Server;

/// <summary>
/// A hosted melee or co-op game: it listens for players with LiteNetLib, lets them in (or refuses
/// them with the Protocol's reasons), steps the <see cref="MeleeHost"/> at the chosen rate from the
/// players' queued inputs, and sends each one snapshots, events and the scoreboard. It runs the co-op
/// lobby, invites, bans, CB mutes and voice, rounds and their rotation, LAN queries and the anet
/// listing. Its own thread does the work; every public member may be called from any thread.
/// </summary>
public sealed class NetMeleeServer : IDisposable
{
    sealed class Client
    {
        public required NetPeer Peer;
        public required JoinRequest Request;
        public required byte Slot;
        public required string Name;
        public string Address = "";
        public MeleeHost.Seat? Seat;
        public SnapshotEncoder Snaps = null!;
        public SnapshotPlanner Planner = new();
        public readonly Dictionary<byte, PlayerRow> Board = [];
        public readonly VoiceLimiter Voice = new();
        public readonly HashSet<byte> Ignored = [];
        public bool IgnoreAll, Ready, CanHost;
        public string LobbyCar = "";
        /// <summary>When an invite-only join was asked about; null once answered.</summary>
        public double? AskedAt;
        /// <summary>Held joins are asked about again after the others, in the order they were held.</summary>
        public long HeldAt;
        public ulong SeatToken = (ulong)Random.Shared.NextInt64();
        public IReadOnlyList<IPAddress> Local = [];
        public ushort HostPort;
        /// <summary>The car a migrated player gets back.</summary>
        public MeleePlayer? Rejoined;
        /// <summary>The player's own car file, checked.</summary>
        public byte[]? Vcf;
        /// <summary>The player has the host's map (it said so after the offer).</summary>
        public bool HasMap;
        /// <summary>Map files still to stream to the player: file index and the next byte.</summary>
        public readonly List<(int File, long At)> MapSends = [];
        public double MapCredit;
        /// <summary>The player was told who takes over when the host leaves.</summary>
        public bool Told;
    }

    readonly ServerOptions _o;
    readonly object _lock = new();
    readonly EventBasedNetListener _listener = new();
    readonly AnetLayer _layer = new(null);
    readonly NetManager _net;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly NetWriter _w = new(2048);
    readonly Dictionary<NetPeer, Client> _clients = [];
    readonly List<NetEvent> _events = [];
    readonly HashSet<string> _banned = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _bannedAddress = [];
    readonly HashSet<string> _muted = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, double> _passwordTries = [];
    readonly Dictionary<byte, (int Score, int Kills, int Deaths)> _scores = [];
    /// <summary>The melee's players told dead, until they are told back.</summary>
    readonly HashSet<MeleePlayer> _dead = [];
    /// <summary>The kind of the last damage each car took, told with its kill.</summary>
    readonly Dictionary<Vehicle, DamageKind> _lastHit = [];
    /// <summary>The rounds each weapon fired, told to its player with the car's fire.</summary>
    readonly Dictionary<Weapon, ushort> _shots = [];
    /// <summary>The game's token in migration probes: a game taken over keeps its old host's.</summary>
    ulong _gameToken = (ulong)Random.Shared.NextInt64();
    Thread? _thread;
    volatile bool _stop;
    AnetHost? _anet;
    double _nextTick, _nextBoard, _roundAt, _mapAt, _mapCredit;
    double? _rejoinBy;
    /// <summary>The arena's files when it is an add-on map, offered to each joining player; null for a map the game shipped.</summary>
    MapFileSet? _map;
    MapOffer? _offer;
    /// <summary>The sizes and CRCs of a map the game shipped, for joiners to check their copy against.</summary>
    MapFingerprint? _print;
    int _round;
    long _held;
    bool _lobby, _over;
    byte? _successor;

    /// <summary>Progress and trouble, one line each.</summary>
    public event Action<string>? Log;
    /// <summary>An invite-only join waits for the host's answer: the player's name.</summary>
    public event Action<string>? InviteAsked;

    /// <summary>The game being played. It is replaced when a round ends or the lobby starts.</summary>
    public MeleeHost Host { get; private set; }
    /// <summary>The UDP port the server listens on.</summary>
    public int Port => _net.LocalPort;
    /// <summary>A line about the arena's map and its sharing, or null when there is nothing to say.</summary>
    public string? MapNote { get; }
    /// <summary>The error that stopped the server's thread; null while it runs.</summary>
    public Exception? Fault { get; private set; }
    /// <summary>The anet listing's state, once <see cref="ListOn"/> was called.</summary>
    public string? AnetStatus { get { lock (_lock) return _anet?.Status; } }
    /// <summary>Whether another round follows the end of this one.</summary>
    public bool CarriesOn => _o.Rounds && _o.Coop == null;
    /// <summary>When the game ended (in <see cref="Stopwatch"/> seconds); null while it is on.</summary>
    public double? OverAt { get; private set; }
    /// <summary>The slot of the player whose machine hosts this server: it is never named successor.</summary>
    public int MigrationOwner { get; set; } = -1;
    /// <summary>While true the co-op lobby waits, and the mission has not started.</summary>
    public bool InLobby { get { lock (_lock) return _lobby; } }

    double Now => _clock.Elapsed.TotalSeconds;

    public NetMeleeServer(ServerOptions o)
    {
        _o = o;
        _lobby = o.Coop != null && o.Lobby;
        Host = Build(o.Arena, o.Coop != null ? Enumerable.Repeat("", o.MaxPlayers).ToList() : null);
        Offer();
        if (_offer is { } offer)
            MapNote = offer.Shared
                ? $"{offer.Mission} is an add-on map: players who lack it are sent it ({offer.TotalSize / 1024} KiB, at most {_o.MapBytesPerSecond / 1024} KiB/s each)"
                : $"{offer.Mission} is an add-on map, not shared ({offer.Reason}): players need it in their own game";
        _net = new NetManager(_listener, _layer)
        {
            AutoRecycle = true, UnconnectedMessagesEnabled = true, BroadcastReceiveEnabled = true, ChannelsCount = 2, DisconnectTimeout = 15000, UpdateTime = 5,
        };
        _listener.ConnectionRequestEvent += Request;
        _listener.PeerDisconnectedEvent += (p, info) => Gone(p, "left");
        _listener.NetworkReceiveEvent += (p, reader, channel, method) =>
        {
            if (!_clients.TryGetValue(p, out Client? c)) return;
            try { Receive(c, reader.GetRemainingBytesSpan()); }
            catch (WireException) { }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentOutOfRangeException) { }
        };
        _listener.NetworkReceiveUnconnectedEvent += (ep, reader, type) => Unconnected(ep, reader.GetRemainingBytesSpan());
        // LiteNetLib's latency is one way; the seat shows the round trip.
        _listener.NetworkLatencyUpdateEvent += (p, _) => { if (_clients.TryGetValue(p, out Client? c) && c.Seat != null) c.Seat.Rtt = p.RoundTripTime; };
        // A game that hosts while it plays takes the next free port of the few a LAN search covers.
        bool started = _net.Start(o.Port);
        for (int k = 1; !started && o.ListenHost && k < Discovery.PortsSearched; k++) started = _net.Start(o.Port + k);
        if (!started) throw new IOException($"UDP port {o.Port} is taken");
    }

    /// <summary>The offer of the current arena's files, when it is an add-on map: shared unless the
    /// host keeps its maps or the files are over the size it sends.</summary>
    void Offer()
    {
        GameInstall install = Host.Vfs.Install;
        if (install.FindMission(Host.Arena) is not { } path || MapFileSet.IsStockMission(path))
        { _print = MapFingerprint.Of(install, Host.Arena); _map = null; _offer = null; return; }
        _map = MapFileSet.Resolve(install, Host.Arena, install.MapDir)!;
        _print = null;
        long size = _map.Files.Sum(f => f.Size);
        string reason = !_o.ShareMaps ? "the host does not share maps" : size > _o.MapMaxBytes ? $"it is over the host's {_o.MapMaxBytes / 1024 / 1024} MiB" : "";
        _offer = MapOffer.Of(_map, reason.Length == 0, reason);
    }

    MeleeHost Build(string arena, IReadOnlyList<string>? coopCars)
    {
        MeleeHost h = new(_o with { Seed = _o.Seed + _round }, arena, coopCars);
        // A bot the host banned stays out of the rounds after.
        foreach (MeleeHost.Bot b in h.Bots.Where(b => _banned.Contains(b.Name)).ToList()) { h.Bots.Remove(b); h.Remove(b.Player); }
        _scores.Clear();
        _dead.Clear();
        _lastHit.Clear();
        _shots.Clear();
        h.Setup.Damage.Damaging += (v, p) => _lastHit[v] = p.Kind;
        // The flags' announcements (a capture's among them) go to the players as the server's "***" lines.
        if (h.Game?.Ctf is { } ctf) ctf.Message += m => { _events.Add(new ChatEvent(-1, m)); Log?.Invoke(m); };
        return h;
    }

    /// <summary>Starts stepping the game and answering the players.</summary>
    public void Start()
    {
        _nextTick = Now;
        _thread = new Thread(Run) { Name = "server", IsBackground = true };
        _thread.Start();
        Log?.Invoke($"{_o.Name}: {(_lobby ? "the lobby is open" : "the game is on")}");
    }

    void Run()
    {
        try
        {
            while (!_stop)
            {
                lock (_lock)
                {
                    _net.PollEvents();
                    _anet?.Update();
                    double now = Now;
                    ExpireInvites(now);
                    StreamMaps(now);
                    if (!_lobby)
                    {
                        // A co-op mission with no lobby starts with its first player: its clock waits for a seat.
                        if (_o.Coop != null && Host.Session.Ticks == 0 && Host.Seats.Count == 0) _nextTick = now + _o.Rate.TickSeconds;
                        // A late loop runs the missed ticks back to back, at most a second's worth.
                        int n = 0;
                        while (now >= _nextTick && n++ < _o.Rate.Label)
                        {
                            _nextTick += _o.Rate.TickSeconds;
                            Step();
                        }
                        if (now - _nextTick > 1) _nextTick = now;
                        Rounds(now);
                    }
                }
                Thread.Sleep(1);
            }
        }
        catch (Exception x)
        {
            Fault = x;
            Log?.Invoke("the server stopped: " + x);
        }
    }

    // ---- one tick ----

    void Step()
    {
        Host.Tick();
        uint tick = (uint)Host.Session.Ticks;
        Happened();
        Scores();
        if (!_over && Host.Game is { Over: true } g) End(g.Rules.TimeLimit > 0 && g.Clock >= g.Rules.TimeLimit);
        else if (!_over && Host.Game == null && Host.Setup.Script?.Host.End != null) End(false);
        List<(int Serial, EntityRec Rec)> cars = [.. Host.Setup.World.Vehicles
            .Select(v => (Serial: Host.SerialOf(v), Rec: CarState.Capture(v).Rec(tick))).OrderBy(x => x.Serial)];
        // The rounds in flight, as the players find their weapons: a round whose shooter or weapon is gone is left out.
        List<(int Serial, EntityRec Rec)> rounds = [.. Host.Setup.Combat.Rounds
            .Where(r => r.Shooter != null && Serial(r.Shooter) > 0 && RoundState.WeaponIndex(r) != null)
            .Select(r => (Serial: r.NetId & 0xFFFFFF, Rec: new RoundState
            {
                Serial = r.NetId & 0xFFFFFF, Shooter = Serial(r.Shooter!), Weapon = RoundState.WeaponIndex(r)!.Value,
                Pos = r.Pos, Rot = r.Rot, Travelled = r.Travelled, Settled = r.Settled,
            }.Rec(tick))).OrderBy(x => x.Serial)];
        Dictionary<int, Vehicle> bySerial = Host.Serials.ToDictionary(x => x.Value, x => x.Key);
        Vector3? CarAt(int s) => bySerial.TryGetValue(s, out Vehicle? v) ? v.Pos.ToVector3() : null;
        List<NetEvent> events = [.. _events];
        _events.Clear();
        Scoreboard? board = Now >= _nextBoard ? Board(tick) : null;
        if (board != null) _nextBoard = Now + 1;
        // A CTF game's flags go with every snapshot: team, state, where it is and the carrier's serial.
        List<FlagState> flags = [.. (Host.Game?.Ctf?.Flags ?? []).Select(f =>
            new FlagState((byte)f.Team, (byte)f.State, f.Pos.ToVector3(), f.Carrier is { } p ? Host.SerialOf(p.Car) : 0))];
        foreach (Client c in _clients.Values)
        {
            if (c.Seat is not { } seat) continue;
            // Each player is told what is near enough to matter to them, and all about their own car.
            Vector3 viewer = seat.Car.Pos.ToVector3();
            int own = Host.SerialOf(seat.Car);
            List<NetEvent> mine = [.. events.Where(e => EventInterest.Relevant(e, viewer, own, CarAt))];
            if (mine.Count > 0) { _w.Clear(); new EventBatch(tick, mine).Write(_w); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered); }
            Snapshot(c, seat, tick, cars, rounds, bySerial, flags);
            if (board != null) { _w.Clear(); board.Write(_w, c.Board); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered); }
        }
        if (_o.HostMigration) Migration(tick);
        // A game taken over gives up the cars of players not back in time (the old host's own among them).
        if (_rejoinBy is { } by && Now >= by)
        {
            _rejoinBy = null;
            foreach (MeleePlayer p in Host.Game?.Players.Where(p => !p.IsBot && !Host.Seats.Any(s => s.Actor == p)).ToList() ?? [])
            { _events.Add(new RemoveEvent(Host.SerialOf(p.Car))); Host.Remove(p); }
        }
    }

    void Snapshot(Client c, MeleeHost.Seat seat, uint tick, List<(int Serial, EntityRec Rec)> cars, List<(int Serial, EntityRec Rec)> rounds,
        Dictionary<int, Vehicle> bySerial, List<FlagState> flags)
    {
        SnapFrame? b = c.Snaps.Baseline(tick);
        SnapFrame into = new();
        NetWriter own = new(256);
        OwnCar state = OwnCar.Capture(seat.Car, Host.Setup.Combat);
        // The car's spawn count tells the player's states of a rebuilt car from the old one's.
        state.Epoch = (byte)seat.Actor.CarEpoch;
        state.Write(own);
        Vector3 at = seat.Car.Pos.ToVector3(), ahead = seat.Car.Rot.Forward;
        // The car's motion, its tuning and its weapons' fire as the tick left them; a motion the
        // player's hash for the acknowledged tick matches goes as a short confirmation, unless
        // the player asks for it whole.
        byte[] motion = OwnMotion.Capture(seat.Car, seat.Driver!).Key();
        NetWriter slow = new(256), fire = new(256);
        OwnMotion.SlowMotion.Capture(seat.Car).Write(slow);
        OwnFire.Capture(seat.Car, w => _shots.GetValueOrDefault(w)).Write(fire);
        uint hash = OwnMotion.Hash(motion);
        ushort? confirm = !seat.Inputs.NeedExact && seat.Inputs.HashOf(seat.Inputs.LastApplied) == hash ? (ushort)hash : null;
        _w.Clear();
        SnapshotCodec.WriteHead(_w, tick, seat.Inputs.LastApplied, seat.Inputs.Slack, b, own.ToArray(), motion, slow.ToArray(), into, fire.ToArray(), confirm);
        Interest.Tier TierOf(int s) => bySerial.TryGetValue(s, out Vehicle? v) ? Interest.Of(at, ahead, v.Pos.ToVector3(), v == seat.Car) : Interest.Tier.Full;
        CarSend SendOf(int s) => Interest.Send(TierOf(s), s, tick, _o.Rate) is var how && how == CarSend.Skip && b?.Cars.ContainsKey(s) != true ? CarSend.Full : how;
        if (_o.UploadBytesPerSecond <= 0)
        {
            SnapshotCodec.WriteCars(_w, tick, _o.Rate.TickSeconds, b, cars, s => Interest.Send(TierOf(s), s, tick, _o.Rate), into);
            SnapshotCodec.WriteRounds(_w, tick, _o.Rate.TickSeconds, b, rounds, null, into);
        }
        else
        {
            // --upload: the host's upload is shared by the players, each given at least the
            // Protocol's floor. Cars wait their turn by the credit their tier earns them; the
            // player's own car, and any car not sent for too long, always go.
            int players = Math.Max(1, _clients.Values.Count(x => x.Seat != null));
            int budget = (int)(Math.Max(Protocol.MinSnapshotBytesPerSecond, _o.UploadBytesPerSecond / players) * _o.Rate.TickSeconds) - _w.Length;
            int mine = Host.SerialOf(seat.Car);
            EntryPlan carPlan = new(), roundPlan = new();
            SnapshotCodec.Plan(carPlan, tick, _o.Rate.TickSeconds, b, cars, true, s =>
            {
                float credit = c.Planner.Grow(true, s, Interest.Growth(TierOf(s), _o.Rate), tick, out uint age);
                return (SendOf(s), credit, s == mine || age * _o.Rate.TickSeconds > SnapshotPlanner.MaxAgeSeconds);
            });
            SnapshotCodec.Plan(roundPlan, tick, _o.Rate.TickSeconds, b, rounds, false, null);
            SnapshotPlanner.Select(carPlan, roundPlan, budget);
            SnapshotCodec.Emit(_w, carPlan, into.Cars);
            SnapshotCodec.Emit(_w, roundPlan, into.Rounds);
            c.Planner.Sent(carPlan, tick);
            c.Planner.Sweep(tick, cars, rounds);
        }
        SnapshotCodec.WriteTail(_w, flags);
        c.Snaps.Sent(into);
        int max = c.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);
        if (_w.Length <= max) c.Peer.Send(_w.Span, DeliveryMethod.Unreliable);
        else foreach (byte[] part in SnapshotParts.Split(tick, _w.ToArray(), max)) c.Peer.Send(part, DeliveryMethod.Unreliable);
    }

    /// <summary>What the sim reported on this tick, as the events the players read: the combat's
    /// shots, hits, explosions and clicks, the damage model's damage, deaths and wrecks, the
    /// misfires and landings, and the melee's kills and respawns. The sim's lists are emptied here,
    /// as the game empties them once a frame.</summary>
    void Happened()
    {
        MissionSetup s = Host.Setup;
        foreach (CombatEvent e in s.Combat.Events)
        {
            if (e is ShotFired shot) _shots[shot.Weapon] = (ushort)(_shots.GetValueOrDefault(shot.Weapon) + 1);
            NetEvent? n = e switch
            {
                ShotFired f when Serial(f.Shooter) is > 0 and var car && WeaponIndex(f.Shooter, f.Weapon) is { } w =>
                    new ShotEvent(car, w, f.Muzzle, f.Forward),
                Impact i => new ImpactEvent(i.Effect, i.Sound, i.At, (byte)(i.Victim switch { Vehicle => 1, StaticObject => 2, _ => 0 }),
                    (byte)i.Kind, i.Hit, i.N, i.Dir),
                Explosion x => new ExplosionEvent(x.Effect.File, x.At),
                WeaponClick k when Serial(k.Shooter) is > 0 and var car => new ClickEvent(car, k.Sound),
                _ => null,
            };
            if (n != null) _events.Add(n);
        }
        s.Combat.Events.Clear();
        foreach (DamageEvent e in s.Damage.Events)
        {
            NetEvent? n = e switch
            {
                ZoneDamaged z when Serial(z.Vehicle) is > 0 and var car => new ZoneEvent(car, (byte)z.Zone, (byte)z.Level),
                VehicleKilled k when Serial(k.Vehicle) is > 0 and var car => new KilledEvent(car, k.DriverKilled),
                VehicleWrecked w when Serial(w.Vehicle) is > 0 and var car => new WreckedEvent(car),
                TyreBlown t when Serial(t.Vehicle) is > 0 and var car => new TyreEvent(car, (byte)t.Slot),
                PartFlung f when Serial(f.Vehicle) is > 0 and var car => new FlungEvent(car, (byte)f.Slot, f.Velocity),
                Debris d => new DebrisEvent(d.At, d.Velocity),
                SignKnocked k => new SignEvent(k.Object.NetId & 0xFFFFFF, k.Velocity),
                StructureDestroyed d => new StructureEvent(d.Object.NetId & 0xFFFFFF, d.Object.DestroyedMask(), [.. d.Booms]),
                IgnitionStarted g when Serial(g.Vehicle) is > 0 and var car => new SoundEvent(car, g.Sound),
                _ => null,
            };
            if (n != null) _events.Add(n);
        }
        s.Damage.Events.Clear();
        foreach (var (v, _) in Host.Session.Misfires)
            if (Serial(v) is > 0 and var car) _events.Add(new MisfireEvent(car, (byte)Math.Max(0, v.Armory?.Selected ?? 0)));
        foreach (Vehicle v in s.World.Step.Landings)
            if (Serial(v) is > 0 and var car) _events.Add(new SoundEvent(car, "vland.wav"));
        // The kill feed: a melee player's death names its killer (0 for nobody, itself for a
        // suicide) and the kind of the blow; a respawn brings the car back rebuilt.
        foreach (MeleePlayer p in Host.Game?.Players ?? [])
        {
            if (Serial(p.Car) is not (> 0 and var car)) continue;
            if (p.Destroyed && _dead.Add(p))
            {
                int by = p.Death?.Killer is { } k ? Serial(k.Car) : 0;
                _events.Add(new KillEvent(car, by, _lastHit.TryGetValue(p.Car, out DamageKind kind) ? (int)kind : -1));
            }
            else if (!p.Destroyed && _dead.Remove(p))
            {
                _lastHit.Remove(p.Car);
                _events.Add(new CarChangedEvent(Info(p.Car), (byte)p.CarEpoch));
                _events.Add(new RenewedEvent(car, true));
            }
        }
    }

    /// <summary>A car's wire serial; 0 for a car no longer in the game.</summary>
    int Serial(Vehicle v) => Host.Serials.GetValueOrDefault(v);

    /// <summary>A weapon's index in its car's armory as the players look it up: its weapons first,
    /// then the handguns from <see cref="RoundState.Handgun"/>; null when the car no longer has it.</summary>
    static byte? WeaponIndex(Vehicle v, Weapon w)
    {
        if (v.Armory is not { } a) return null;
        int i = a.Weapons.IndexOf(w);
        if (i >= 0) return (byte)i;
        i = Array.IndexOf(a.Handguns, w);
        return i >= 0 ? (byte)(RoundState.Handgun + i) : null;
    }

    IEnumerable<(byte Slot, string Name, byte Team, MeleePlayer Player, int Ping)> Players() =>
        Host.Seats.Select(s => (s.Slot, s.Name, s.Team, s.Actor, s.Rtt))
            .Concat(Host.Bots.Select(b => (b.Slot, b.Name, (byte)b.Player.Team, b.Player, 0)));

    Scoreboard Board(uint tick) => new(tick, Host.Session.Ticks * _o.Rate.TickSeconds,
        [.. Players().Select(p => new PlayerRow(p.Slot, p.Name, p.Team, p.Player.Score, p.Player.Kills, p.Player.Deaths,
            (ushort)Math.Min(p.Ping, ushort.MaxValue), Host.SerialOf(p.Player.Car), !p.Player.Destroyed))]);

    /// <summary>A score event for every player whose numbers changed this tick.</summary>
    void Scores()
    {
        foreach (var p in Players())
        {
            var now = (p.Player.Score, p.Player.Kills, p.Player.Deaths);
            if (_scores.TryGetValue(p.Slot, out var was) && was == now) continue;
            _scores[p.Slot] = now;
            _events.Add(new ScoreEvent(p.Slot, now.Score, now.Kills, now.Deaths));
        }
    }

    // ---- rounds ----

    void End(bool timeUp)
    {
        _over = true;
        OverAt = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        MeleePlayer? winner = Host.Game?.Winner;
        var best = Players().FirstOrDefault(p => p.Player == winner);
        // The winner's count in the goal (an AI car wins with no slot), and the standings by what the kind's board ranks.
        MeleeKind kind = Host.Game?.Rules.Kind ?? _o.Kind;
        int count = winner == null ? 0 : Host.Game!.Counted(winner);
        _events.Add(new EndEvent(timeUp, best.Name == null ? (sbyte)-1 : (sbyte)best.Slot, (byte)(winner?.Team ?? 0), count));
        _events.Add(new GameOverEvent([.. Players().Select(p => (p.Slot, Score: Net.Hud.ScoreTable.Metric(kind, p.Player.Score, p.Player.Kills))).OrderByDescending(p => p.Score)],
            CarriesOn ? _o.RoundPause : 0));
        _roundAt = Now + _o.RoundPause;
        Log?.Invoke(best.Name == null ? "the round is over" : $"the round is over: {best.Name} won with {best.Player!.Score} points"
            + (CarriesOn ? $"; the next starts in {_o.RoundPause} s" : ""));
    }

    void Rounds(double now)
    {
        if (!_over || !CarriesOn || now < _roundAt) return;
        _round++;
        string arena = _o.Rotation.Count > 0 ? _o.Rotation[_round % _o.Rotation.Count] : Host.Arena;
        MeleeHost next = Build(arena, null);
        Host = next;
        Offer();
        _over = false;
        OverAt = null;
        Log?.Invoke($"round {_round + 1}: {arena}");
        // Every player let in goes on, one still fetching the last round's map too.
        foreach (Client c in Members)
        {
            _w.Clear(); _w.U8((byte)MsgType.NewRound); _w.Str(arena); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
            // Another add-on map is offered again; the player comes back in once they have it.
            c.Seat = null;
            c.HasMap = false;
            // Their new accept clears the successor they knew: they are told it again once seated.
            c.Told = false;
            c.MapSends.Clear();
            if (_offer != null) Admit(c);
            else Seat(c);
        }
    }

    /// <summary>Cuts the pause after a round short: the next round starts now.</summary>
    public void SkipPause() { lock (_lock) _roundAt = Now; }

    // ---- joining ----

    void Request(ConnectionRequest r)
    {
        JoinRequest j;
        try
        {
            NetReader reader = new(r.Data.GetRemainingBytesSpan());
            j = JoinRequest.Read(ref reader);
        }
        catch (Exception x) when (x is WireException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        { Refuse(r, "not an I76 join"); return; }
        string address = r.RemoteEndPoint.Address.ToString();
        if (j.Version != Protocol.Version) { Refuse(r, $"the host runs version {Protocol.Version}, this game {j.Version}", j.Name); return; }
        if (_banned.Contains(j.Name.Trim()) || _bannedAddress.ContainsKey(address)) { Refuse(r, Protocol.Banned, j.Name); return; }
        if (_o.Password.Length > 0)
        {
            if (j.Password.Length == 0) { Refuse(r, Protocol.NeedsPassword, j.Name); return; }
            if (_passwordTries.TryGetValue(address, out double last) && Now - last < Protocol.PasswordRetrySeconds)
            { Refuse(r, Protocol.PasswordTooSoon, j.Name); return; }
            // Only a wrong password starts the wait: players behind one address may join together.
            if (j.Password != _o.Password) { _passwordTries[address] = Now; Refuse(r, Protocol.WrongPassword, j.Name); return; }
        }
        if (_clients.Count + Host.Bots.Count >= _o.MaxPlayers) { Refuse(r, "The game is full", j.Name); return; }
        if (_o.Coop != null && !_lobby && _clients.Count >= Host.CoopCars.Count) { Refuse(r, "The mission has started", j.Name); return; }
        string car = MeleeHost.ParseCarSpec(j.Car) ?? _o.BotCars[0];
        if (CarRefused(car, j.Config, out byte[]? own) is { } refused) { Refuse(r, refused, j.Name); return; }
        byte slot = 0;
        while (_clients.Values.Any(c => c.Slot == slot) || Host.Bots.Any(b => b.Slot == slot)) slot++;
        string name = j.Name.Trim().Length == 0 ? "Player " + (slot + 1) : j.Name.Trim();
        if (name.Length > Protocol.MaxName) name = name[..Protocol.MaxName];
        // A name already playing gets a number.
        for (int k = 2; _clients.Values.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || Host.Bots.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); k++)
            name = j.Name.Trim() + " " + k;
        // A player rejoining after a host migration takes back their slot and car.
        MeleePlayer? was = null;
        if (j.Rejoin is var (again, _) && Host.Game?.Players.FirstOrDefault(p => !p.IsBot && p.Name == j.Name.Trim()
            && !Host.Seats.Any(s => s.Actor == p)) is { } back && !_clients.Values.Any(c => c.Slot == again))
        { was = back; slot = again; name = back.Name; }
        NetPeer peer = r.Accept();
        // A player taking back their car played this map, so an add-on arena is not offered to them again.
        Client c = new() { Peer = peer, Request = j, Slot = slot, Name = name, Address = address, LobbyCar = j.Car, Rejoined = was, Vcf = own, HasMap = was != null };
        _clients[peer] = c;
        // A listen host's own game joins first, and is let in without asking.
        if (_o.InviteOnly && was == null && !(_o.ListenHost && _clients.Count == 1))
        {
            c.AskedAt = Now;
            _w.Clear(); _w.U8((byte)MsgType.Waiting); peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
            Log?.Invoke($"{name} asks to join");
            // The host is asked about one join at a time: the others as the one before is answered.
            if (Asked() == c) InviteAsked?.Invoke(name);
            return;
        }
        Admit(c);
    }

    /// <summary>Why a player's car is not let in: their own car file fails the install's checks,
    /// or it carries weapons or specials the host restricts; null when it is let in.</summary>
    string? CarRefused(string car, byte[] config, out byte[]? own)
    {
        string error = "";
        own = config.Length > 0
            ? CarConfigCheck.Check(Host.Vfs, Host.Parts, Stem(car), config, out error, _o.AllowHidden, _o.AllowTurrets)
            : null;
        byte[]? vcf = config.Length > 0 ? own : Host.Vfs.TryRead(car);
        if (vcf == null) return config.Length > 0 ? "The host refused your car: " + error : "The host has no car " + car;
        TripCar trip = TripCar.FromVcf(vcf);
        List<string> banned = [.. _o.Restrictions.Violations(Host.Vfs, trip.Weapons.Select(w => w.Gizmo)),
            .. _o.Restrictions.SpecialViolations(trip.Specials).Select(WeaponRestrictions.SpecialName)];
        return banned.Count > 0 ? "Your car carries weapons the host restricts: " + string.Join(", ", banned) : null;
    }

    /// <summary>A car file's model: "vppirna1.vcf" is vppirna.</summary>
    static string Stem(string car) => System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(car), @"\d+$", "");

    void Refuse(ConnectionRequest r, string why, string who = "a join")
    {
        Log?.Invoke($"refused {who} from {r.RemoteEndPoint}: {why}");
        NetDataWriter d = new();
        d.Put(why);
        r.Reject(d);
    }

    void Admit(Client c)
    {
        c.AskedAt = null;
        // A player without the host's add-on map is offered it first, and comes in once they have it.
        if (_offer != null && !c.HasMap)
        {
            _w.Clear(); _offer.Write(_w); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
            return;
        }
        if (_lobby) { Log?.Invoke($"{c.Name} is in the lobby"); Lobby(); return; }
        // A started co-op mission has no seat for a join asked about before the start and let in after it: as Request, it turns it away.
        if (_o.Coop != null && Host.Seats.Count >= Host.CoopCars.Count) { _clients.Remove(c.Peer); Drop(c, "The mission has started"); Log?.Invoke($"{c.Name} was turned away: the mission has started"); return; }
        Seat(c);
        Log?.Invoke($"{c.Name} joined in slot {c.Slot} ({c.Seat!.CarFile})");
        _events.Add(new JoinedEvent(c.Slot, c.Name, c.Seat.Team));
    }

    /// <summary>Gives a client its car in the current game and sends it the accept.</summary>
    void Seat(Client c)
    {
        string car = MeleeHost.ParseCarSpec(c.Request.Car) ?? _o.BotCars[0];
        // A player's own car file goes by a name of its own, so it shadows no stock car.
        if (c.Vcf != null) AssetVfs.Addon[car = $"{Stem(car)}_{c.Slot}.vcf"] = c.Vcf;
        byte team = _o.TeamPlay || Host.Game?.Rules.Kind == MeleeKind.Ctf ? (byte)Math.Clamp((int)c.Request.Team, 1, Math.Max(2, Host.Game?.Rules.CtfTeams ?? _o.CtfTeams)) : (byte)0;
        c.Seat = Host.TakeSeat(c.Slot, c.Name, car, team, c.Request.Paint, c.Rejoined);
        c.Seat.Vcf = c.Vcf;
        c.Rejoined = null;
        c.Snaps = new SnapshotEncoder(_o.Rate);
        c.Planner = new SnapshotPlanner();
        c.Board.Clear();
        MeleeRules? rules = Host.Game?.Rules;
        CoopInfo? coop = _o.Coop == null ? null
            : new CoopInfo(Host.CoopCars, 5f, (byte)Host.Setup.Humans.ToList().IndexOf(c.Seat.Car), [], []);
        JoinAccept a = new(c.Slot, Host.SerialOf(c.Seat.Car), Host.Arena, (uint)Host.Session.Ticks, c.Seat.CarFile,
            _o.TeamPlay || rules?.Kind == MeleeKind.Ctf, _o.MaxScore, _o.TimeLimit, rules?.RespawnDelay ?? 5f, [.. Host.Setup.World.Vehicles.Select(Info)], [],
            rules?.Kind ?? _o.Kind, _o.Goal, _o.GoalValue, (byte)(rules?.CtfTeams ?? _o.CtfTeams), (byte)_o.Rate.Label,
            _print?.MissionSize ?? 0, _print?.MissionCrc ?? 0, _print?.TerrainSize ?? 0, _print?.TerrainCrc ?? 0, _offer?.Hash)
        {
            Cb = _o.AllowCb, Crosshair = _o.AllowCrosshair, IgnitionStaysOn = _o.IgnitionStaysOn, Turrets1997 = _o.Turrets1997, Coop = coop,
        };
        _w.Clear(); a.Write(_w); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        if (_muted.Contains(c.Name)) CbTell(c, true);
        _events.Add(new SpawnEvent(Info(c.Seat.Car)));
    }

    CarInfo Info(Vehicle v)
    {
        var seat = Host.Seats.FirstOrDefault(s => s.Car == v);
        var bot = Host.Bots.FirstOrDefault(b => b.Player.Car == v);
        // A co-op mission's own cars go by the file they were built from.
        string def = seat?.CarFile ?? bot?.Player.CarFile ?? Host.Game?.Players.FirstOrDefault(p => p.Car == v)?.CarFile ?? v.Definition ?? "";
        string name = seat?.Name ?? bot?.Name ?? "";
        sbyte owner = seat != null ? (sbyte)seat.Slot : bot != null ? (sbyte)bot.Slot : (sbyte)-1;
        byte team = (byte)(seat?.Team ?? bot?.Player.Team ?? 0);
        return new CarInfo(Host.SerialOf(v), def, owner, team, name, seat?.Vcf, seat?.Paint);
    }

    void Gone(NetPeer p, string why)
    {
        lock (_lock)
        {
            // A join asked about that goes away hands the question to the next.
            bool asked = _clients.TryGetValue(p, out Client? was) && Asked() == was;
            if (!_clients.Remove(p, out Client? c)) return;
            if (c.Seat is { } s)
            {
                Host.Seats.Remove(s);
                if (Host.Game != null) { _events.Add(new RemoveEvent(Host.SerialOf(s.Car))); Host.Remove(s.Actor); }
                _events.Add(new LeftEvent(c.Slot, c.Name));
            }
            Log?.Invoke($"{c.Name} {why}");
            if (_successor == c.Slot) _successor = null;
            if (asked && Asked() is { } next) InviteAsked?.Invoke(next.Name);
            if (!_lobby) return;
            Lobby();
            // The players left may now be all ready, as a ready box starts the mission then.
            StartWhenReady();
        }
    }

    // ---- what the players send ----

    void Receive(Client c, ReadOnlySpan<byte> data)
    {
        NetReader r = new(data);
        MsgType type = (MsgType)r.U8();
        switch (type)
        {
            case MsgType.Input when c.Seat is { } seat:
                InputMessage m = InputMessage.Read(ref r);
                seat.Inputs.Add(m);
                c.Snaps.Ack(m.SnapshotAck);
                break;
            case MsgType.Chat:
                string text = r.Str();
                if (text.Length > Protocol.MaxChat) text = text[..Protocol.MaxChat];
                if (_lobby) LobbyChat(c.Name, text);
                else _events.Add(new ChatEvent((sbyte)c.Slot, text));
                Log?.Invoke($"<{c.Name}> {text}");
                break;
            case MsgType.Disconnect:
                _net.DisconnectPeer(c.Peer);
                Gone(c.Peer, "left");
                break;
            case MsgType.CarQuery when c.Seat != null:
                CarQuery q = CarQuery.Read(ref r);
                Dictionary<int, Vehicle> bySerial = Host.Serials.ToDictionary(x => x.Value, x => x.Key);
                CarList list = new([.. q.Serials.Where(bySerial.ContainsKey).Select(s => Info(bySerial[s]))]);
                _w.Clear(); list.Write(_w); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
                break;
            case MsgType.Reconfigure when c.Seat is { } seat2:
                Reconfigure re = Reconfigure.Read(ref r);
                // The new car passes the join's checks (one the install has, a sound own file, nothing restricted), and an own file goes by its own name.
                string? next = MeleeHost.ParseCarSpec(re.Car), why = !_o.AllowCarReset ? "The host does not allow a new car" : next == null ? "The host has no car " + re.Car : null;
                byte[]? ownNext = null;
                bool taken = (why ??= CarRefused(next!, re.Config, out ownNext)) == null;
                if (taken && ownNext != null) AssetVfs.Addon[next = $"{Stem(next!)}_{c.Slot}.vcf"] = ownNext;
                if (taken)
                {
                    seat2.Actor.NextCar = next; seat2.CarFile = next!; seat2.Paint = re.Paint; seat2.Vcf = ownNext;
                    // The next round seats the player in it too.
                    c.Request = c.Request with { Car = re.Car, Paint = re.Paint }; c.Vcf = ownNext;
                }
                _w.Clear(); new ReconfigureAnswer(taken, taken ? seat2.CarFile : why!).Write(_w);
                c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
                break;
            case MsgType.LobbySet when _lobby:
                LobbySet set = LobbySet.Read(ref r);
                c.Ready = set.Ready;
                // A car the mission is to be built with passes the join's checks (the stock file it builds); another is not taken.
                if (set.Car.Length > 0 && MeleeHost.ParseCarSpec(set.Car) is { } lobbyCar && CarRefused(lobbyCar, [], out _) == null) c.LobbyCar = set.Car;
                Lobby();
                StartWhenReady();
                break;
            case MsgType.LobbyStart when _lobby:
                LobbyStart st = LobbyStart.Read(ref r);
                if (st.Force || Members.All(x => x.Ready)) StartMission();
                break;
            case MsgType.VoiceAudio when c.Seat != null:
                VoicePacket v = VoicePacket.ReadUp(ref r, c.Slot);
                if (!_o.AllowCb || _muted.Contains(c.Name) || !c.Voice.Allow(Now, v.Opus.Length, out _)) break;
                _w.Clear(); v.WriteDown(_w);
                foreach (Client o in _clients.Values)
                    if (o.Seat is { } os && !o.IgnoreAll && !o.Ignored.Contains(c.Slot)
                        && VoiceRouting.Hears(_o.TeamPlay, c.Slot, c.Seat.Team, o.Slot, os.Team))
                        o.Peer.Send(_w.Span, DeliveryMethod.Unreliable);
                break;
            case MsgType.VoiceIgnore:
                VoiceIgnore ig = VoiceIgnore.Read(ref r);
                c.IgnoreAll = ig.All;
                c.Ignored.Clear();
                c.Ignored.UnionWith(ig.Slots);
                break;
            case MsgType.MapRequest when _offer is { Shared: true } && _map != null && !c.HasMap:
                MapRequest want = MapRequest.Read(ref r);
                if (!want.Hash.AsSpan().SequenceEqual(_offer.Hash)) break;
                c.MapSends.Clear();
                foreach (var (file, from) in want.From)
                    if (file < _map.Files.Count && from < _map.Files[file].Size) c.MapSends.Add((file, from));
                break;
            case MsgType.MapReady when _offer != null && !c.HasMap:
                if (!r.Bytes(32).SequenceEqual(_offer.Hash)) break;
                c.HasMap = true;
                c.MapSends.Clear();
                Admit(c);
                break;
            case MsgType.HostCandidate:
                HostCandidate hc = HostCandidate.Read(ref r);
                c.CanHost = hc.CanHost;
                c.HostPort = hc.Port;
                c.Local = hc.Local;
                break;
        }
    }

    /// <summary>Sends the map files players asked for, each download within its own byte rate and
    /// all of them together within the total.</summary>
    void StreamMaps(double now)
    {
        double dt = Math.Min(now - _mapAt, 0.25);
        _mapAt = now;
        if (_map == null) return;
        _mapCredit = Math.Min(_mapCredit + dt * _o.MapTotalBytesPerSecond, _o.MapTotalBytesPerSecond * 0.25);
        foreach (Client c in _clients.Values)
        {
            if (c.MapSends.Count == 0) continue;
            c.MapCredit = Math.Min(c.MapCredit + dt * _o.MapBytesPerSecond, _o.MapBytesPerSecond * 0.25);
            while (c.MapSends.Count > 0 && c.MapCredit > 0 && _mapCredit > 0)
            {
                var (file, at) = c.MapSends[0];
                MapFileSet.File f = _map.Files[file];
                int n = (int)Math.Min(Math.Min(MapChunkBytes, f.Size - at), (long)Math.Min(c.MapCredit, _mapCredit) + 1);
                byte[] data = new byte[n];
                using (FileStream fs = File.OpenRead(f.Path)) { fs.Position = at; fs.ReadExactly(data); }
                _w.Clear(); MapChunk.Write(_w, file, (uint)at, data); c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
                c.MapCredit -= n;
                _mapCredit -= n;
                if (at + n < f.Size) c.MapSends[0] = (file, at + n);
                else c.MapSends.RemoveAt(0);
            }
        }
    }

    const int MapChunkBytes = 8192;

    // ---- the co-op lobby ----

    /// <summary>The players let in, in slot order: none whose join still waits for the host's answer.</summary>
    IEnumerable<Client> Members => _clients.Values.Where(c => c.AskedAt == null).OrderBy(c => c.Slot);

    void Lobby()
    {
        List<Client> members = [.. Members];
        List<LobbyMember> list = [.. members.Select(c => new LobbyMember(c.Slot, c.Name, c.LobbyCar, c.Ready))];
        foreach (Client c in members)
        {
            _w.Clear();
            new LobbyState(_o.Coop!, (byte)_o.MaxPlayers, c.Slot, LobbyState.NoHost, (byte)_o.LobbyMinPlayers, list, c.LobbyCar).Write(_w);
            c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        }
    }

    void LobbyChat(string name, string text)
    {
        _w.Clear();
        new LobbyChat(name, text).Write(_w);
        foreach (Client c in _clients.Values) c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Who waits in the co-op lobby: their slot, name and whether they are ready.</summary>
    public IReadOnlyList<(string Slot, string Name, bool Ready)> LobbyPlayers
    {
        get { lock (_lock) return _lobby ? [.. Members.Select(c => (c.Slot.ToString(), c.Name, c.Ready))] : []; }
    }

    /// <summary>Starts the co-op mission from the lobby: null when it starts, else why not.
    /// Without <paramref name="force"/> everyone there must be ready.</summary>
    public string? StartLobby(bool force)
    {
        lock (_lock)
        {
            if (!_lobby) return "the mission has already started";
            List<Client> members = [.. Members];
            if (members.Count == 0) return "nobody is in the lobby";
            if (!force && !members.All(c => c.Ready)) return "not everyone is ready";
            StartMission();
            return null;
        }
    }

    /// <summary>Starts the co-op mission once the players let in are all ready and enough.</summary>
    void StartWhenReady()
    {
        if (Members.ToList() is var here && here.All(x => x.Ready) && here.Count >= _o.LobbyMinPlayers) StartMission();
    }

    void StartMission()
    {
        List<Client> members = [.. Members];
        Host = Build(_o.Coop!, [.. members.Select(c => MeleeHost.ParseCarSpec(c.LobbyCar) ?? "")]);
        _lobby = false;
        _nextTick = Now;
        Log?.Invoke($"the co-op mission {_o.Coop} starts with {members.Count} players");
        foreach (Client c in members) Seat(c);
    }

    // ---- invites ----

    /// <summary>How many joins wait for the host's answer.</summary>
    public int InvitesWaiting { get { lock (_lock) return _clients.Values.Count(c => c.AskedAt != null); } }

    /// <summary>The join the host is asked about now: its name and the seconds left to answer.</summary>
    public (string Name, double SecondsLeft)? PendingInvite
    {
        get
        {
            lock (_lock)
                return Asked() is { } c ? (c.Name, Math.Max(0, Protocol.InviteSeconds - (Now - c.AskedAt!.Value))) : null;
        }
    }

    Client? Asked() =>
        _clients.Values.Where(c => c.AskedAt != null).OrderBy(c => c.HeldAt).ThenBy(c => c.AskedAt).FirstOrDefault();

    /// <summary>Answers the join asked about now; returns its name, or null when nobody waits.
    /// Hold keeps it waiting behind the others.</summary>
    public string? AnswerInvite(InviteAnswer answer)
    {
        lock (_lock)
        {
            if (Asked() is not { } c) return null;
            switch (answer)
            {
                case InviteAnswer.Allow: Admit(c); break;
                case InviteAnswer.Refuse:
                    _clients.Remove(c.Peer);
                    Drop(c, Protocol.InviteDeclined);
                    Log?.Invoke($"{c.Name} was turned away");
                    break;
                default:
                    c.HeldAt = ++_held;
                    break;
            }
            if (Asked() is { } next && next != c) InviteAsked?.Invoke(next.Name);
            return c.Name;
        }
    }

    void ExpireInvites(double now)
    {
        foreach (Client c in _clients.Values.Where(c => c.AskedAt is { } at && now - at > Protocol.InviteSeconds).ToList())
        {
            _clients.Remove(c.Peer);
            Drop(c, Protocol.InviteTimedOut);
            Log?.Invoke($"{c.Name} was not answered in time");
            if (Asked() is { } next) InviteAsked?.Invoke(next.Name);
        }
    }

    void Drop(Client c, string why)
    {
        NetDataWriter d = new();
        d.Put(why);
        c.Peer.Disconnect(d);
    }

    // ---- the host's commands ----

    /// <summary>A line from the host: chat in the lobby or the game.</summary>
    public void Chat(string text)
    {
        lock (_lock)
        {
            if (text.Length > Protocol.MaxChat) text = text[..Protocol.MaxChat];
            if (_lobby) LobbyChat("host", text);
            else _events.Add(new ChatEvent(-1, text));
            Log?.Invoke($"<host> {text}");
        }
    }

    /// <summary>Finds a player (or bot) by slot number or by name.</summary>
    (Client? Client, MeleeHost.Bot? Bot, string? Why) Find(string who)
    {
        who = who.Trim();
        if (int.TryParse(who, out int slot)) return Find(slot);
        List<string> names = [.. _clients.Values.Select(c => c.Name).Concat(Host.Bots.Select(b => b.Name))];
        string? name = VoiceNames.Match(names, who);
        if (name == null) return (null, null, $"nobody named {who}");
        return (_clients.Values.FirstOrDefault(c => c.Name == name), Host.Bots.FirstOrDefault(b => b.Name == name), null);
    }

    (Client? Client, MeleeHost.Bot? Bot, string? Why) Find(int slot) =>
        _clients.Values.FirstOrDefault(c => c.Slot == slot) is { } c ? (c, null, null)
        : Host.Bots.FirstOrDefault(b => b.Slot == slot) is { } b ? (null, b, null)
        : (null, null, $"nobody in slot {slot}");

    /// <summary>Boots a player or bot named by name or slot: null when done, else why not.</summary>
    public string? Kick(string who) { lock (_lock) return Boot(Find(who), Protocol.Booted); }

    /// <summary>Boots the player or bot in a slot: null when done, else why not.</summary>
    public string? Kick(int slot) { lock (_lock) return Boot(Find(slot), Protocol.Booted); }

    string? Boot((Client? Client, MeleeHost.Bot? Bot, string? Why) f, string why)
    {
        if (f.Why != null) return f.Why;
        if (f.Bot is { } bot)
        {
            Host.Bots.Remove(bot);
            _events.Add(new RemoveEvent(Host.SerialOf(bot.Player.Car)));
            Host.Remove(bot.Player);
            _events.Add(new LeftEvent(bot.Slot, bot.Name));
            Log?.Invoke($"{bot.Name} was booted");
            return null;
        }
        Client c = f.Client!;
        Drop(c, why);
        Gone(c.Peer, why == Protocol.Banned ? "was banned" : "was booted");
        return null;
    }

    /// <summary>Boots a player and refuses their name and address for the rest of the game; a name
    /// nobody plays under is banned as it is. Null when done.</summary>
    public string? Ban(string who)
    {
        lock (_lock)
        {
            var f = Find(who);
            if (f.Why != null)
            {
                if (int.TryParse(who.Trim(), out _)) return f.Why;
                _banned.Add(who.Trim());
                return null;
            }
            string name = f.Client?.Name ?? f.Bot!.Name;
            _banned.Add(name);
            if (f.Client is { } c && !IPAddress.IsLoopback(IPAddress.Parse(c.Address))) _bannedAddress[c.Address] = name;
            return Boot(f, Protocol.Banned);
        }
    }

    /// <summary>Lifts a ban: null when done, else why not.</summary>
    public string? Unban(string name)
    {
        lock (_lock)
        {
            string? found = VoiceNames.Match(_banned, name.Trim());
            if (found == null) return $"{name} is not banned";
            _banned.Remove(found);
            foreach (string a in _bannedAddress.Where(x => x.Value == found).Select(x => x.Key).ToList()) _bannedAddress.Remove(a);
            return null;
        }
    }

    /// <summary>The names refused for the rest of the game.</summary>
    public IReadOnlyList<string> Banned { get { lock (_lock) return [.. _banned]; } }

    /// <summary>Mutes (or unmutes) a player's CB voice for everyone: null when done, else why not.</summary>
    public string? CbMute(string who, bool mute)
    {
        lock (_lock)
        {
            var f = Find(who);
            if (f.Client is not { } c) return f.Why ?? $"{who} is a bot";
            if (mute ? !_muted.Add(c.Name) : !_muted.Remove(c.Name)) return mute ? $"{c.Name} is already muted" : $"{c.Name} is not muted";
            CbTell(c, mute);
            return null;
        }
    }

    void CbTell(Client c, bool mute)
    {
        _w.Clear(); _w.U8((byte)MsgType.CbMute); _w.Bool(mute);
        c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>The players muted on the CB.</summary>
    public IReadOnlyList<string> CbMuted { get { lock (_lock) return [.. _muted]; } }

    /// <summary>Runs <paramref name="f"/> on the game between two ticks.</summary>
    public T Invoke<T>(Func<MeleeHost, T> f) { lock (_lock) return f(Host); }

    /// <summary>Runs <paramref name="a"/> on the game between two ticks.</summary>
    public void Invoke(Action<MeleeHost> a) { lock (_lock) a(Host); }

    // ---- finding the game: LAN queries and anet ----

    void Unconnected(IPEndPoint from, ReadOnlySpan<byte> data)
    {
        if (HostMigration.TryReadProbe(data, out var kind, out ulong token))
        {
            if (token == _gameToken && kind == HostMigration.ProbeKind.Client)
                _net.SendUnconnectedMessage(HostMigration.Probe(HostMigration.ProbeKind.Server, token), from);
            return;
        }
        if (Discovery.IsQuery(data))
        {
            NetWriter w = new(SessionInfo.AnswerBytes);
            Info().Write(w);
            _net.SendUnconnectedMessage(w.ToArray(), from);
            return;
        }
        _anet?.HandleUnconnected(from, data);
    }

    SessionInfo Info() => new(
        _gameToken, Protocol.Version, _o.Name, Host.Arena, _clients.Count + Host.Bots.Count, _o.MaxPlayers, _o.TeamPlay, _o.InviteOnly,
        _o.MaxScore, _o.TimeLimit, _over && !CarriesOn,
        [.. Host.Seats.Select(s => new SessionDriver(s.Name, s.CarFile, s.Team)).Concat(Host.Bots.Select(b => new SessionDriver(b.Name, b.Player.CarFile, (byte)b.Player.Team)))],
        Host.Game?.Rules.Kind ?? _o.Kind, _o.Goal, _o.GoalValue, (byte)(Host.Game?.Rules.CtfTeams ?? _o.CtfTeams),
        Locked: _o.Password.Length > 0, Restrictions: _o.Restrictions, Hidden: _o.AllowHidden, Coop: _o.Coop != null,
        RateHz: (byte)_o.Rate.Label, Lobby: _lobby, Turrets: _o.AllowTurrets, CarReset: _o.AllowCarReset, Cb: _o.AllowCb,
        Crosshair: _o.AllowCrosshair, CoopDamage: _o.CoopDamage, CoopScale: _o.CoopScale, RollingStart: _o.CoopRollingStart,
        IgnitionStaysOn: _o.IgnitionStaysOn, Turrets1997: _o.Turrets1997);

    /// <summary>Lists the game on these anet servers, for as long as it runs.</summary>
    public void ListOn(IEnumerable<(string host, int port)> servers, AnetAddress? privateOverride = null)
    {
        lock (_lock)
        {
            _anet?.Dispose();
            _anet = new AnetHost(new LiteNetAnetTransport(_net, _layer), servers, Describe,
                (ep, d) => _net.SendUnconnectedMessage(d, ep), 18726, privateOverride);
            _anet.Log += m => Log?.Invoke("anet: " + m);
        }
    }

    AnetGame Describe()
    {
        bool nitro = Host.Vfs.Install.IsNitro;
        I26SessionTag tag = new(Protocol.Version, nitro, _o.TeamPlay, _o.InviteOnly, _over && !CarriesOn,
            Host.Game?.Rules.Kind ?? _o.Kind, Host.Game?.Rules.CtfTeams ?? _o.CtfTeams, _o.Goal, Host.Arena,
            Locked: _o.Password.Length > 0, Hidden: _o.AllowHidden, Coop: _o.Coop != null, Lobby: _lobby);
        int players = _clients.Count + Host.Bots.Count;
        return new AnetGame(_o.Name, _o.MaxPlayers, players, players < _o.MaxPlayers && !(_o.Coop != null && !_lobby), tag.Write());
    }

    // ---- host migration ----

    double _nextState;
    uint _stateId;
    /// <summary>The session's drivers as the last state sent holds them.</summary>
    List<Driver> _stateDrivers = [];

    /// <summary>Names a successor among the players who offer to host, and keeps it supplied with
    /// the game's state and every tick's inputs after it.</summary>
    void Migration(uint tick)
    {
        // The listen host's own client may be named before the game sets MigrationOwner (once its
        // accept arrives): it is named again then.
        if ((_successor == null || _successor == MigrationOwner) && _clients.Values.FirstOrDefault(c => c.CanHost && c.Seat != null && c.Slot != MigrationOwner) is { } pick)
        {
            _successor = pick.Slot;
            foreach (Client c in _clients.Values) c.Told = false;
            _nextState = 0;
        }
        if (_successor is not { } slot || _clients.Values.FirstOrDefault(c => c.Slot == slot) is not { } heir) return;
        // Every player is told, one who joins after the successor was named too.
        List<IPEndPoint>? eps = null;
        foreach (Client c in _clients.Values.Where(c => c.Seat != null && !c.Told))
        {
            c.Told = true;
            eps ??= [.. heir.Local.Select(a => new IPEndPoint(a, heir.HostPort)), new IPEndPoint(IPAddress.Parse(heir.Address), heir.HostPort)];
            _w.Clear();
            new SuccessorInfo(heir.Slot, heir.Name, eps, _gameToken, c.SeatToken, _o.Name).Write(_w);
            c.Peer.Send(_w.Span, DeliveryMethod.ReliableOrdered);
        }
        if (Now >= _nextState)
        {
            _nextState = Now + HostMigration.StateSeconds;
            byte[] state = Host.Session.Snapshot();
            _stateDrivers = [.. Host.Session.Drivers];
            _stateId++;
            for (int at = 0; at < state.Length || at == 0; at += HostMigration.StateChunk)
            {
                _w.Clear();
                MigrationBuffer.WriteStatePiece(_w, _stateId, tick, state, at, Math.Min(HostMigration.StateChunk, state.Length - at));
                heir.Peer.Send(_w.Span, HostMigration.Channel, DeliveryMethod.ReliableOrdered);
                if (state.Length == 0) break;
            }
        }
        _w.Clear();
        // Each input goes by its driver's place in the last state, the order the successor restores
        // them in, so it steps the logged ticks again as they were; a car the state lacks is 255, no driver's.
        MigrationBuffer.WriteLog(_w, tick, false, true, [.. Host.Seats.Select(s => ((byte)_stateDrivers.IndexOf(s.Driver!), s.LastInput))]);
        heir.Peer.Send(_w.Span, HostMigration.Channel, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Carries on a game handed over by its old host: its state restored, the ticks logged
    /// after it stepped again up to the newest one the successor saw, its players' cars kept for them to rejoin.</summary>
    internal void Resume(MigrationHandoff h)
    {
        lock (_lock)
        {
            _gameToken = h.GameToken;
            _rejoinBy = Now + HostMigration.RejoinSeconds;
            Host.Session.Restore(h.State);
            foreach (Vehicle v in Host.Setup.World.Vehicles) Host.SerialOf(v);
            // The restore makes the players' cars again, not the world's list of humans that Spawn
            // put them on: without it every car went the far, cheap step the players don't predict.
            foreach (MeleePlayer p in Host.Game?.Players ?? []) if (!p.IsBot) Host.Setup.World.Humans.Add(p.Car);
            // Nor the host's bots (a bot slot marks them, not the arena's AI cars): without them the bots left the board and the console.
            foreach (MeleePlayer p in Host.Game?.Players ?? []) if (p.BotSlot >= 0) Host.Bots.Add(new MeleeHost.Bot { Slot = (byte)p.BotSlot, Name = p.Name, Player = p });
            // The log holds the state's own tick too (sent after it); the ticks after it go on from there.
            foreach (LoggedTick t in h.Log) if (t.Tick > Host.Session.Ticks && t.Tick <= h.NewestSeen) Host.Session.Tick(t.Inputs);
        }
    }

    public void Dispose()
    {
        _stop = true;
        _thread?.Join(2000);
        lock (_lock)
        {
            NetDataWriter d = new();
            d.Put(HostMigration.HostLeavingReason);
            foreach (Client c in _clients.Values) c.Peer.Disconnect(d);
            _net.PollEvents();
            _anet?.Dispose();
            _anet = null;
            _net.Stop();
        }
    }
}
