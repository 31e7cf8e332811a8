using System.Text.RegularExpressions;
using I76.Formats.Imaging;
using I76.Formats.Vfs;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Net;

/// The client's mirror of a network game: the host's cars, rounds, flames and events, laid out
/// from its snapshots.
public sealed partial class ClientWorld
{
    private readonly JoinAccept _accept;
    private double _now;
    private readonly Dictionary<int, I76.Sim.Collision.StaticObject> _structures = [];
    private readonly Dictionary<int, Round> _rounds = [];
    public MissionSetup Setup { get; }
    public I76.Sim.Session.SimSession Session { get; }
    /// Every car of the game, by serial. The cockpit and the viewer share these.
    public Dictionary<int, MirrorCar> Cars { get; } = [];
    public int OwnSerial { get; }
    public MirrorCar? Own => Cars.GetValueOrDefault(OwnSerial);
    public uint IntervalFrom { get; private set; }
    public uint IntervalTo { get; private set; }
    public int Starved { get; private set; }
    /// How long behind the newest snapshot the world is shown.
    public double Delay { get; set; } = 0.1;
    public double RenderTick { get; private set; } = -1;
    public bool GameOver { get; private set; }
    public float Alpha { get; private set; } = 1f;
    public float InputAlpha { get; set; } = 1f;
    public bool NearAtPresent { get; set; } = true;
    public bool OwnFromSnapshots { get; set; }
    public bool Predicted { get; set; }
    public OwnShots? OwnShots { get; set; }
    public OwnCarPredictor? Prediction { get; internal set; }
    public bool Hold { get; set; }
    public event Action<MirrorCar>? Added; public event Action<MirrorCar>? Removed; public event Action<MirrorCar, bool>? Renewed;
    public event Action<MirrorCar>? Rebuilt;

    // ----- the one game as it is now, not as it was when we joined it --------------------------
    private readonly List<EventBatch> _waiting = [];   // events ahead of the rendered tick
    private readonly HashSet<int> _removed = [];       // a man who left, whatever the snapshots say
    private readonly Dictionary<int, (double, double)> _unknown = [];  // first seen / last asked
    private readonly List<int> _missing = [];
    private readonly HashSet<int> _named = [];         // scratch: the car serials in this snapshot
    public IReadOnlyList<FlagState> Flags { get; private set; } = Array.Empty<FlagState>();
    public IReadOnlyList<FlagState> PreviousFlags { get; private set; } = Array.Empty<FlagState>();
    public event Action<NetEvent>? News;
    /// The epoch of this machine's car, as of its last rebuild.
    public byte OwnEpoch { get; private set; }
    public event Action<string>? Log;
    IMirrorCars _cars;
    public const string StandInCar = "vppirna1.vcf";
    bool _held;
    Dictionary<I76.Sim.Collision.GateMotion, float> _gateX = [];
    private bool _gatesMoved;
    public const double AskAfter = 0.5, AskAgain = 1.0;
    public const float CameraCutMetres = 40f;
    /// The snapshots in hand, for laying a car out.
    private SortedList<uint, Snapshot>? _snaps;
    private OwnCar? _lastOwn;
    public Vehicle? Car(int serial) => Cars.GetValueOrDefault(serial)?.Vehicle;
    public System.Collections.Generic.IEnumerable<I76.Sim.Collision.StaticObject> DestroyedStructures =>
        _structures.Values.Where(o => o.Destroyed || o.Thrown ||
            o.Nodes.Any(n => n.Destroyed));
    /// A structure of the world, by its serial.
    public I76.Sim.Collision.StaticObject? Structure(int serial) => _structures.GetValueOrDefault(serial);
    /// A new host took the game over: the cars, structures and cooperative state are brought into
    /// line with its table.
    void Rejoined(JoinAccept a)
    {
        var want = a.Cars.Select(c => c.Serial).ToHashSet();
        foreach (var serial in Cars.Keys.Where(k => k != OwnSerial && !want.Contains(k)).ToList())
            Guard($"car {serial}", () => Remove(serial));
        foreach (var info in a.Cars)
            if (!Cars.ContainsKey(info.Serial)) { _removed.Remove(info.Serial); Guard($"car {info.Serial}", () => Add(info)); }
        foreach (var s in a.DestroyedStructures)
            if (_structures.TryGetValue(s.Serial, out var o)) o.ApplyDestroyedMask(s.Mask);
        // The game goes on under the new host: its objectives, its sirens, its verdict.
        if (a.Coop is { } c)
        {
            var host = Setup.Script?.Host;
            if (host is not null)
            {
                _seat = c.Seat;
                var f = host.Objectives.Flags;
                for (var i = 0; i < f.Length && i < c.Objectives.Count; i++) f[i] = c.Objectives[i];
                foreach (var entity in host.Entities)
                    if (entity.Vehicle is { NetId: not 0 } v) entity.Siren = c.Sirens.Contains(v.NetId & 0xFFFFFF);
                if (c.End is { } end && host.End is null) host.EndMission(end.Won, 0, end.FailMessage);
            }
        }
        // A new host's ticks are not the old host's. The ingested ticks and the pending questions
        // are cleared, and the timeline is set up again.
        _ingested.Clear();
        _unknown.Clear();              // the new host is asked again when it has been heard
        RenderTick = -1;               // back onto its delayed timeline
        Log?.Invoke($"the game goes on under a new host: {Cars.Count} cars");
    }
    /// The host's table, made this machine's: its cars, its destroyed structures, its cooperative
    /// game.
    public ClientWorld(MissionSetup setup, JoinAccept accept,
                       IMirrorCars? cars = null)
    {
        Setup = setup;
        setup.Combat.RemoteSim = true;
        setup.Combat.TurretSlew1997 = accept.Turrets1997;
        _cars = cars ?? new MeleeMirrorCars(setup.Melee
            ?? throw new ArgumentException("the mirror must be set up as a network melee"));
        Session = new SimSession(setup, SessionOptions.Network, accept.Rate) { IgnitionStaysOn = accept.IgnitionStaysOn };
        _cars.Prepare(Session);
        // The world's structures, by the serial the host names them by.
        if (setup.World.Ground is IHasStatics loc)
            foreach (var o in loc.World.Objects) _structures[o.NetId & 0xFFFFFF] = o;
        OwnSerial = accept.CarSerial;
        _accept = accept;
        foreach (var info in accept.Cars) Add(info);
        foreach (var s in accept.DestroyedStructures)
            if (_structures.TryGetValue(s.Serial, out var o)) o.ApplyDestroyedMask(s.Mask);
        // The game goes on: the host's sirens, its verdict, and its objectives carried back in.
        if (accept.Coop is { } c)
        {
            _seat = c.Seat;   // whose camera is whose broadcast
            JoinedCoop(c);
        }
    }
    /// The host's running game at the join: the objectives, the sirens, the verdict, and the
    /// radio's place.
    void JoinedCoop(CoopInfo? c)
    {
        var host = Setup.Script?.Host;
        if (c is null || host is null) return;
        var f = host.Objectives.Flags;
        for (var i = 0; i < f.Length && i < c.Objectives.Count; i++) f[i] = c.Objectives[i];
        foreach (var serial in c.Sirens)
            if (Car(serial) is { } v && host.Of(v) is { } e) e.Siren = true;
        if (c.End is { } end) host.EndMission(end.Won, 0, end.FailMessage);
        _radioAtJoin = c.Radio is { } r ? (r, c.RadioSeconds) : null;
    }
    /// A car of the host's table, built here - or a stand-in, where its def can't be.
    void Add(CarInfo info)
    {
        // A car that has left is never added back from the table, a snapshot or an answer. Only
        // Rejoined clears _removed, and it does so for the new host's cars. An empty def is
        // ignored.
        if (Cars.ContainsKey(info.Serial) || _removed.Contains(info.Serial) || info.Def.Length == 0) return;
        // The sent VCF is registered under the def's name before building, so Build can find it by
        // that name.
        if (info.Vcf is { } vcf) AssetVfs.Addon[info.Def] = vcf;
        if (Build(info) is not { } built) return;
        var (vehicle, def) = built;
        string? standInFor = null;
        if (def != info.Def)
        {
            Log?.Invoke($"car {info.Serial} ({info.Name}): {info.Def} cannot be built here; drawn as {def}");
            standInFor = info.Def;
            info = info with { Def = def };
        }
        // The top bits tag the id as a car's (0x1000000). Rounds use 0x2000000, and the host's
        // serial sits in the low 24 bits.
        vehicle.NetId = 0x1000000 | info.Serial;
        vehicle.Paint = CarPaint.FromBytes(info.Paint ?? Array.Empty<byte>());
        vehicle.Flags &= ~VehicleFlags.Lights;
        Setup.World.Vehicles.Add(vehicle);
        if (info.Owner >= 0 && !Setup.World.Humans.Contains(vehicle)) Setup.World.Humans.Add(vehicle);
        if (Setup.Script?.Host.Of(vehicle) is { } entity) entity.Removed = false;
        else Setup.Script?.Host.Add(new Entity(info.Name, Array.Empty<byte>(), 1u,
            (info.Owner >= 0 ? 16u : 0u) | Entity.TeamFlags((int)info.Team)) { Vehicle = vehicle });
        var mirror = new MirrorCar { Info = info, Vehicle = vehicle, StandInFor = standInFor };
        Cars[info.Serial] = mirror;
        _unknown.Remove(info.Serial);
        // the states already in hand for it
        if (_snaps is not null)
            foreach (var s in _snaps.Values)
                foreach (var c in s.Cars)
                    if (c.Serial == info.Serial)
                    {
                        if (c.SampleTick == 0) c.SampleTick = s.Tick;
                        mirror.Track.Add(c);
                    }
        if (info.Serial == OwnSerial) Setup.World.Player = vehicle;
        Added?.Invoke(mirror);
    }
    /// The car's def, else its first variant, else the stand-in - whichever builds here first.
    (Vehicle, string)? Build(CarInfo info)
    {
        // The fallback variant replaces the def's trailing number with 1. For example, "abc3.vcf"
        // becomes "abc1.vcf".
        var first = Regex.Replace(info.Def, @"\d+\.vcf$", "1.vcf", RegexOptions.IgnoreCase);
        string? error = null;
        // Distinct skips a candidate that is the same as one already tried, for instance when the
        // def is already the "1" variant. The first error is the one logged.
        foreach (var def in new[] { info.Def, first, StandInCar }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { return (_cars.Build(info.Serial, def, info.Owner >= 0), def); }
            catch (Exception e) { error ??= e.Message; }
        }
        Log?.Invoke($"car {info.Serial} ({info.Name}): {info.Def} cannot be built here ({error}), nor a stand-in");
        return null;
    }
    /// A car rebuilt in place - a new def or livery - keeping where it is and how it moves.
    void Change(CarChangedEvent c)
    {
        if (!Cars.TryGetValue(c.Car.Serial, out var mirror)) return;
        var info = c.Car;
        if (info.Vcf is { } vcf) AssetVfs.Addon[info.Def] = vcf;
        if (Build(info) is not { } built) return;
        var (fresh, def) = built;
        if (def != info.Def)
            Log?.Invoke($"car {info.Serial} ({info.Name}): {info.Def} cannot be built here; drawn as {def}");
        var v = mirror.Vehicle;
        // A rebuild replaces the car's innards. Its pose, motion, flags and wreck state are saved
        // around the rebuild and then put back.
        var (rot, pos, vel, angVel, flags, wreck) = (v.Rot, v.Pos, v.Vel, v.AngVel, v.Flags, v.Wreck);
        _cars.Rebuild(v, fresh, info.Owner >= 0);
        (v.Rot, v.Pos, v.Vel, v.AngVel, v.Flags, v.Wreck) = (rot, pos, vel, angVel, flags, wreck);
        v.Flags &= ~VehicleFlags.Lights;
        v.Paint = CarPaint.FromBytes(info.Paint ?? Array.Empty<byte>());
        mirror.Info = info with { Def = def };
        mirror.Applied = null;
        // OwnEpoch is set only by a rebuild. Own-car states carrying a different epoch are ignored
        // in Write, so a state from before the rebuild is not applied to the rebuilt car.
        if (info.Serial == OwnSerial) OwnEpoch = c.Epoch;
        Rebuilt?.Invoke(mirror);
    }
    /// A car that left: out of the world, the radar and the script, and never taken back from a
    /// snapshot.
    void Remove(int serial)
    {
        // The serial is marked as removed even if the car was never known, so a later snapshot or
        // answer cannot bring it in.
        _removed.Add(serial);
        _unknown.Remove(serial);
        if (!Cars.Remove(serial, out var mirror)) return;
        Setup.World.Vehicles.Remove(mirror.Vehicle);
        Setup.World.Humans.Remove(mirror.Vehicle);
        Setup.Combat.RadarTarget.Remove(mirror.Vehicle);
        if (Setup.Script?.Host.Of(mirror.Vehicle) is { } entity) Setup.Script!.Host.Remove(entity);
        if (ReferenceEquals(Setup.World.Player, mirror.Vehicle)) Setup.World.Player = null;
        Removed?.Invoke(mirror);
    }
    /// The one-off goings-on in the events, then the states, interpolated. The world advances at
    /// the rate the host stepped at.
    public void Advance(double dt, MeleeClient client)
    {
        // A world built for an earlier join ignores a client that has since joined again. A client
        // that was never accepted and has seen no rounds still passes.
        if (!ReferenceEquals(client.Accept, _accept) &&
            (client.Accept is not null || client.Rounds > 0)) return;
        _now = client.Now;
        var host = Setup.Script?.Host;
        if (host?.Cb is { } radio)
        {
            radio.Update(_now * 1000);
            // The join's radio line is replayed once, on the first frame that has a radio. Its
            // start is then moved back by the seconds it had already been running at the host.
            if (_radioAtJoin is { } first) { _radioAtJoin = null; Guard("radio", () =>
                {
                    Radio(first.Item1);
                    // the report began before the join: it is by how much we're late
                    if (radio.Current is { } line) line.StartedMs = _now * 1000 - first.Item2 * 1000;
                }); }
        }
        while (client.Notices.Count > 0)
        {
            var text = client.Notices.Dequeue();
            Guard("notice", () => News?.Invoke(new ChatEvent(-1, text)));
        }
        // the game went on under a new host
        if (client.Migrations != _migrations && client.RejoinAccept is { } joined)
        {
            _migrations = client.Migrations;
            Rejoined(joined);
        }
        while (client.Events.Count > 0)
        {
            var batch = client.Events.Dequeue();
            _waiting.Add(batch);
            foreach (var e in batch.Events)
                // a car's rebuild lands at once, ahead of its day
                if (e is CarChangedEvent c) Guard($"car {c.Car.Serial} changed", () => Change(c));
        }
        if (Hold) { _held = true; return; }
        if (_held)
        {
            _held = false;
            // Leave the old timeline behind, then fall into place like at the join.
            RenderTick = -1;
        }
        var snaps = client.Snapshots;
        if (snaps.Count == 0) return;
        _snaps = snaps;
        // The cars the states mention are recorded under their day.
        Ingest(snaps);
        var tick = Session.TickSeconds;
        // timeline: everything up to RenderTick has been applied
        var target = client.NewestTick + (client.Now - client.NewestAt) / tick - Delay / tick;
        // A drift larger than StaleTicks cannot be closed by the pacing pull, so the timeline
        // jumps straight to the target.
        if (RenderTick < 0 || Math.Abs(target - RenderTick) > StaleTicks)
            RenderTick = target;                                  // first, or a gap to catch
        else
        {
            // Pacing: run at exactly the local tick rate, with a gentle pull towards target - never
            // steps backwards, whatever the jitter.
            RenderTick += dt / tick * (1 + Math.Clamp((target - RenderTick) * 0.5, -0.25, 0.25));
        }
        Snapshot? a = null, b = null;
        // The scan runs from the newest snapshot down. b ends as the oldest snapshot after
        // RenderTick, and a as the newest at or before it.
        for (var i = snaps.Count - 1; i >= 0; i--)
        {
            var s = snaps.Values[i];
            if (s.Tick > RenderTick) b = s; else { a = s; break; }
        }
        // With nothing ahead of RenderTick, both ends become the newest snapshot and Alpha comes
        // out as 1. The car holds its last pose instead of extrapolating, and the miss is counted.
        if (b is null) { Starved++; b = a; }                       // starved: hold still
        if (a is null) a = b;
        if (a is null || b is null) return;
        // Alpha is the fraction of the way from a to b. For a at 100, b at 102 and RenderTick
        // 101.5, it is 0.75.
        Alpha = b.Tick == a.Tick ? 1f : (float)Math.Clamp((RenderTick - a.Tick) / (double)(b.Tick - a.Tick), 0, 1);
        // A new interval: the answers about cars, the events of its day, and its states.
        if (b.Tick != IntervalTo || a.Tick != IntervalFrom)
        {
            while (client.CarAnswers.Count > 0)
            {
                var info = client.CarAnswers.Dequeue();
                Guard($"car {info.Serial}", () => Add(info));
            }
            Release(b.Tick);                       // the events of the day just reached land now
            Write(a, b);
            IntervalFrom = a.Tick;
            IntervalTo = b.Tick;
        }
        foreach (var r in _rounds.Values)
        {
            r.Age += (float)dt;
            r.Life -= (float)dt;
        }
        StepCars(dt);
        while (snaps.Count > 2 && snaps.Keys[0] < a.Tick) snaps.RemoveAt(0);
        AskAboutUnknown(client);
    }
    public int Asked { get; private set; }                      // requests sent
    /// Cars the snapshots name but the mirror doesn't know - asked about, and asked again a second
    /// on if the answer is lost.
    void AskAboutUnknown(MeleeClient client)
    {
        if (_unknown.Count == 0) return;
        var now = client.Now;
        // a car is asked about once it has been unknown for half a second
        _missing.Clear();
        // A serial is asked about after it has been unknown for AskAfter seconds. After that it is
        // asked again at most every AskAgain seconds. A value of -1 means it has never been asked.
        foreach (var (serial, (seen, asked)) in _unknown)
            if (now - seen >= AskAfter && (asked < 0 || now - asked >= AskAgain)) _missing.Add(serial);
        if (_missing.Count == 0) return;
        foreach (var serial in _missing) _unknown[serial] = (_unknown[serial].Item1, now);
        Asked += _missing.Count;
        Log?.Invoke("asking the server about cars " + string.Join(", ", _missing) +
            ": in the snapshots, not in the mirror");
        client.AskCars(_missing);
    }
    /// One car or event is bad, and the rest of the day goes on; this one is skipped and logged.
    void Guard(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Log?.Invoke($"{what}: {e.GetType().Name}: {e.Message}"); }
    }

    /// Record every car's state against the tick it was told at, for the car as it stands; a
    /// state for a car we don't know contributes when the answer comes.
    void Ingest(SortedList<uint, Snapshot> snaps)
    {
        foreach (var (tick, s) in snaps)
            if (_ingested.Add(tick))        // once each: the snapshots sit here while the interval waits
                foreach (var c in s.Cars)
                {
                    if (c.SampleTick == 0) c.SampleTick = s.Tick;   // hand-built states
                    // Only states sampled at the snapshot's own tick are recorded. A state carried
                    // over from an earlier sample is not recorded again under a later tick.
                    if (c.SampleTick == s.Tick && Cars.TryGetValue(c.Serial, out var m)) m.Track.Add(c);
                }
        // the ticks no snapshot in hand carries any longer
        if (_ingested.Count > 4 * snaps.Count + 64)
            _ingested.RemoveWhere(t => t < snaps.Keys[0]);
    }
    readonly HashSet<uint> _ingested = [];

    static void Pose(MirrorCar m, CarState now)
    {
        var from = m.Track.A ?? now;
        // The pose is rebuilt and its version bumped only when either end of it changes.
        if (ReferenceEquals(from, m.PoseFrom) && ReferenceEquals(now, m.PoseTo)) return;
        (m.PoseFrom, m.PoseTo) = (from, now);
        (m.PrevRot, m.PrevPos, m.Rot, m.Pos) = (from.Rot, from.Pos, now.Rot, now.Pos);
        m.PoseVersion++;
    }

    void Write(Snapshot? a, Snapshot b)
    {
        Flags = b.Flags;
        WriteScript(a, b);
        _lastOwn = Predicted ? null : b.Own;
        PreviousFlags = a?.Flags ?? (IReadOnlyList<FlagState>)Array.Empty<FlagState>();
        _named.Clear();                    // cars already known and not named are simply absent
        foreach (var c in b.Cars)
            if (!Cars.ContainsKey(c.Serial) && !_removed.Contains(c.Serial))
            {
                // A car the mirror never had: asked about once it has stayed unknown.
                _named.Add(c.Serial);
                _unknown.TryAdd(c.Serial, (_now, -1));
            }
        // A serial that stops appearing in the snapshots is forgotten, so it is not asked about.
        foreach (var k in _unknown.Keys.Where(k => !_named.Contains(k)).ToList())
            _unknown.Remove(k);
        // the own car, when it goes over the wire and isn't predicted
        if (b.Own is { } od && Own is { } om && !Predicted && od.Epoch == OwnEpoch)
            od.ApplyTo(om.Vehicle, Setup.Combat, Car);
        // Shots in flight fly where the host put them, each created once and remembered per serial.
        var live = new HashSet<int>();
        var rounds = Setup.Combat.Rounds;
        // The combat list is rebuilt from scratch for each interval, but Round objects persist per
        // serial. That keeps PrevPos, Age and Life going from one snapshot to the next.
        rounds.Clear();
        foreach (var r in b.Rounds)
        {
            var owner = Car(r.Shooter);
            if (owner is null) continue;
            if (!_rounds.TryGetValue(r.Serial, out var round))
            {
                var w = RoundState.WeaponOf(owner, r.Weapon);
                if (w is null || w.Def?.Ordnance is null) continue;   // shooting left with the part mid-flight
                round = new Round
                {
                    Kind = w.Def.Kind, Shooter = owner, Def = w.Def, Ord = w.Def.Ordnance!,
                    Life = w.Def.Life == 0 ? 5f : w.Def.Life,
                    Pos = r.Pos, PrevPos = r.Pos, Rot = r.Rot, NetId = 0x2000000 | r.Serial,
                };
                _rounds[r.Serial] = round;
            }
            else round.PrevPos = round.Pos;
            round.Pos = r.Pos;
            round.Rot = r.Rot;
            round.Travelled = r.Travelled;
            round.Settled = r.Settled;
            live.Add(r.Serial);
            var own = OwnShots;
            // When own shots are predicted locally, OwnShots decides whether the host's copy of
            // one of our rounds is shown.
            if (own is null || r.Shooter != OwnSerial || own.Show(r.Serial, round)) rounds.Add(round);
        }
        foreach (var k in _rounds.Keys.Where(k => !live.Contains(k)).ToList()) _rounds.Remove(k);
        WriteFlames(b);
    }

    /// Flamethrowers - one remembered per car and mount. A flame of our own shooting keeps its
    /// prediction's.
    readonly Dictionary<(int, byte), Flame> _flames = [];
    void WriteFlames(Snapshot b)
    {
        var combat = Setup.Combat;
        var list = combat.Flames;
        var seen = new HashSet<(int, byte)>();
        foreach (var fl in b.Flames)
        {
            if (OwnShots is not null && fl.Owner == OwnSerial) continue;
            var car = Car(fl.Owner);
            if (car is null) continue;
            var w = RoundState.WeaponOf(car, fl.Weapon);
            if (w?.Def is not { Kind: >= 9 and <= 11 }) continue;
            var key = (fl.Owner, fl.Weapon);
            // A flame is recreated if its car was rebuilt or if combat dropped it from the list.
            // The stale one is removed first.
            if (!_flames.TryGetValue(key, out var f) || f.Owner != car || !list.Contains(f))
            {
                if (f is not null) list.Remove(f);
                f = new Flame { Owner = car, Weapon = w, Style = (int)w.Def!.Kind - 9, Count = fl.Count };
                _flames[key] = f;
                list.Add(f);
            }
            // The host's count is held to the 2 to 19 range.
            f.Count = Math.Clamp((int)fl.Count, 2, 19);
            f.Damage = w.Damage;
            combat.BuildFlameView(f, (float)Session.TickSeconds);
            seen.Add(key);
        }
        foreach (var (key, f) in _flames.Where(kv => !seen.Contains(kv.Key)).ToList())
        { list.Remove(f); _flames.Remove(key); }
    }

    void WriteScript(Snapshot? a, Snapshot b)
    {
        var host = Setup.Script?.Host;
        if (host is null) return;
        // The cutscene camera: the shared one, else this seat's own; a short move eases from the
        // last eye, a long one cuts.
        var cur = b.Camera;
        var prev = a?.Camera;
        if (cur is null && _seat >= 0)
        {
            foreach (var (p, camera) in b.Personal)
                if (p == _seat) cur = camera;
            foreach (var (p, camera) in a?.Personal ?? [])
                if (p == _seat) prev = camera;
        }
        if (cur is not null)
        {
            // If the camera's eye moves less than CameraCutMetres, it eases from the previous eye;
            // otherwise it cuts.
            CameraState chosen = prev is not null &&
                System.Numerics.Vector3.Distance(prev.Eye, cur.Eye) < CameraCutMetres
                    ? prev : cur;
            var v = chosen;
            host.View.Mirror(true, v.Eye, v.LookAt ?? cur.LookAt, cur.Eye, cur.LookAt, cur.Basis);
            host.View.Personal = b.Camera is null;
        }
        else if (host.View.Active)
        {
            host.View.Mirror(false, host.View.Eye, host.View.LookAt, host.View.Eye, host.View.LookAt, host.View.Basis);
            host.View.Personal = false;
        }
        // Gates are reset only while the host reports some, plus once more when they stop. That
        // final pass shuts them all.
        if (b.Gates.Count == 0 && !_gatesMoved) return;   // the doors' world, untouched
        _gatesMoved = b.Gates.Count > 0;
        var was = _gateX; was.Clear();
        foreach (var o in Setup.Statics.Gated)
            foreach (var n in o.Nodes)
                if (n.Gate is { } m) { was[m] = m.X; m.X = 0; }
        foreach (var g in b.Gates)
            if (Structure(g.Structure) is { } o && g.Node < o.Nodes.Count &&
                o.Nodes[(int)g.Node].Gate is { } m) m.X = g.X;
        // GatesMoved is called only for objects whose gate value actually changed.
        foreach (var o in Setup.Statics.Gated)
            if (o.Nodes.Any(n => n.Gate is { } m && was.TryGetValue(m, out var x) && x != m.X))
                o.GatesMoved();
    }
    /// A radio line, its speaker the player or one of the script's entities.
    void Radio(RadioEvent r)
    {
        var host = Setup.Script?.Host;
        if (host is null) return;
        // A speaker of -2 is the player, and an index outside the entity list plays with no
        // speaker.
        object? speaker = r.Speaker == -2 ? host.Player
            : r.Speaker >= 0 && r.Speaker < host.Entities.Count ? host.Entities[r.Speaker] : null;
        host.Cb.Play(r.Sound, speaker, (int)r.Priority);
    }
    /// Objectives, where they are now: a success or a reveal is announced as it comes.
    void Objective(ObjectiveEvent o)
    {
        var objs = Setup.Script?.Host.Objectives;
        if (objs is null || o.Number < 1 || o.Number > objs.Flags.Length) return;
        var was = objs.Flags[o.Number - 1];
        // If a success is newly set, bits 2 and 4 are cleared before Success is announced. The
        // flags are then overwritten with the host's in any case.
        if ((o.Flags & 2) != 0 && (was & 2) == 0) { objs.Flags[o.Number - 1] = was & ~6; objs.Success((int)o.Number); }
        else if ((o.Flags & 1) == 0 && (was & 1) != 0) objs.Reveal((int)o.Number);
        objs.Flags[o.Number - 1] = o.Flags;
    }
    void SurfaceUnder(Vehicle v)
    {
        if ((v.Flags & VehicleFlags.Bridged) != 0) return;   // on the deck
        var p = v.Pos;
        // Upside down, the surface is taken from the crown - so the car's surface follows the
        // side it is lying on
        if (v.Rot.Up.Y < 0) p += v.Rot.Up * v.P.RideOffset;
        v.Surface = Setup.Ground.SurfaceId(p.X, p.Z);
    }
    /// Release the waiting events as the rendered tick reaches their day.
    void Release(uint upTo)
    {
        // _waiting is in arrival order, and only its leading batches up to upTo are taken. A batch
        // with a later tick at the front holds back the batches behind it.
        int n = 0;
        while (n < _waiting.Count && _waiting[n].Tick <= upTo) n++;
        if (n == 0) return;
        var batches = _waiting.GetRange(0, n);
        _waiting.RemoveRange(0, n);
        foreach (var batch in batches)
            foreach (var e in batch.Events)
                if (batch.Tick + StaleTicks < upTo && Cosmetic(e)) continue;   // late: the cosmetic ones are dropped
                else Guard(e.GetType().Name, () => Apply(e));   // one bad event, one car's report - the rest of the day lands
    }
    /// How late an event may land before its cosmetic kind is dropped: about a third of a second.
    public uint StaleTicks => (uint)Session.Rate.TicksFor(0.36f);

    /// The sounds our trigger plays ourselves - the nitro's, the jammer's and the cammo's, on the
    /// key. Their reports are not this car's cue, whatever packet delivers them.
    static bool PredictedSound(string s) =>
        s.Equals("bnitro.wav", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("cjamm.wav", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("cammo.wav", StringComparison.OrdinalIgnoreCase);

    static bool Cosmetic(NetEvent e) => e is ShotEvent or ImpactEvent or ExplosionEvent or ClickEvent
        or DebrisEvent or FlungEvent or SoundEvent or MisfireEvent;
    void Apply(NetEvent e)
    {
        var combat = Setup.Combat;
        var events = Setup.Damage.Events;
        switch (e)
        {
            case ShotEvent s:
                // Our own predicted shots are skipped unless the weapon's shots belong to the
                // server. This is also the case when the car or the weapon cannot be found.
                if (OwnShots is not null && s.Car == OwnSerial &&
                    (Car(s.Car) is not { } own || RoundState.WeaponOf(own, s.Weapon) is not { } weapon ||
                     !Combat.ShotsAreServers(weapon))) break;
                if (Car(s.Car) is not { } faller || RoundState.WeaponOf(faller, s.Weapon) is not { } shown)
                { News?.Invoke(e); break; }  // shooting left with the part mid-flight
                combat.Events.Add(new ShotFired(faller, shown, s.Muzzle, s.Forward));
                break;
            case ImpactEvent i:
                combat.Events.Add(new Impact(i.Effect, i.Sound, i.At,
                    i.Victim == 0 ? null : i.Victim == 1 ? CarVictim : StructureVictim,
                    (uint)i.RoundKind, i.Hit, i.N, i.Dir));
                break;
            case ExplosionEvent x:
                if (combat.Effects(x.Effect) is not { } explosion) { News?.Invoke(e); break; }
                combat.Events.Add(new Explosion(explosion, x.At));
                break;
            case ClickEvent q:
                // With prediction on, our own nitro, jammer and cammo clicks have already been
                // played locally.
                if (Prediction is not null && q.Car == OwnSerial && PredictedSound(q.Sound)) break;
                if (Car(q.Car) is not { } clicker) { News?.Invoke(e); break; }
                combat.Events.Add(new WeaponClick(clicker, q.Sound));
                break;
            case ZoneEvent z:
                if (Car(z.Car) is { } zs)
                    events.Add(new ZoneDamaged(zs, (int)z.Zone, (int)z.Level));
                else News?.Invoke(e);
                break;
            case KilledEvent k:
                if (Car(k.Car) is { } over) events.Add(new VehicleKilled(over, k.DriverKilled));
                News?.Invoke(e);
                break;
            case WreckedEvent w:
                if (Car(w.Car) is { } wr) events.Add(new VehicleWrecked(wr));
                else News?.Invoke(e);
                break;
            case TyreEvent t:
                if (Car(t.Car) is { } tn) events.Add(new TyreBlown(tn, (int)t.Slot));
                else News?.Invoke(e);
                break;
            case FlungEvent f:
                if (Car(f.Car) is { } fn) events.Add(new PartFlung(fn, (int)f.Slot, f.Velocity));
                else News?.Invoke(e);
                break;
            case DebrisEvent d:
                events.Add(new Debris(d.At, d.Velocity));
                break;
            case SignEvent g:
                if (Structure(g.Structure) is { } sign)
                {
                    sign.Knock();
                    events.Add(new SignKnocked(sign, g.Velocity));
                }
                else News?.Invoke(e);
                break;
            case StructureEvent sd:
                if (Structure(sd.Structure) is not { } destroyed) { News?.Invoke(e); break; }
                // Nothing is added if the mask changed nothing and the event carries no booms.
                if (!destroyed.ApplyDestroyedMask(sd.Mask) && sd.Booms.Length == 0) break;
                events.Add(new StructureDestroyed(destroyed, sd.Booms));
                break;
            case SpawnEvent s:
                Add(s.Car);
                break;
            // Rebuilds were already applied on arrival in Advance.
            case CarChangedEvent:
                break;
            case RemoveEvent rm:
                Remove(rm.Car);
                break;
            case RenewedEvent rn:
                if (Cars.TryGetValue(rn.Car, out var mirror)) Renewed?.Invoke(mirror, rn.Respawn);
                News?.Invoke(e);
                break;
            case GameOverEvent:
                GameOver = true;
                News?.Invoke(e);
                break;
            case RadioEvent r:
                Radio(r);
                News?.Invoke(e);
                break;
            case RadioCutEvent:
                // our own radio lets go of the line at once
                Setup.Script?.Host.Cb.Kill();
                News?.Invoke(e);
                break;
            case ObjectiveEvent o:
                Objective(o);
                News?.Invoke(e);
                break;
            case MovieEvent m:
                Setup.Script?.Host.PlayMovie(m.Name);
                News?.Invoke(e);
                break;
            case MissionEndEvent m:
                Setup.Script?.Host.EndMission(m.Won, 0, m.FailMessage);
                News?.Invoke(e);
                break;
            case SirenEvent s:
                if (Car(s.Car) is { } v && Setup.Script?.Host.Of(v) is { } e2) e2.Siren = s.On;
                News?.Invoke(e);
                break;
            default:
                News?.Invoke(e);
                break;
        }
    }
    /// Markers for an impact's victim: a car, or a structure.
    static readonly object CarVictim = new();
    /// <summary>
    /// These serve as identity markers only: Impact gets the victim kind, not the car or structure.
    /// </summary>
    static readonly I76.Sim.Collision.StaticObject StructureVictim = new() { Name = "", Type = 0 };
    int _migrations, _seat = -1;
    (RadioEvent Line, float Running)? _radioAtJoin;
}
