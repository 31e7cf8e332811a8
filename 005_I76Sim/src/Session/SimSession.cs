using System.Buffers.Binary;
using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Save;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Session;

/// <summary>A player's slot in a session.</summary>
public sealed class Driver
{
    public Driver(Vehicle car, int slot)
    {
        Car = car;
        Slot = slot;
        Generation = car.NetGeneration;
    }

    public Vehicle Car { get; }
    public int Slot { get; }
    public int Generation;
    public DriverState State;
    /// <summary>The player's intent, as the car will act on it this frame.</summary>
    public CarInput Input { get; internal set; }
    public bool Horn => Input.Has(CarButtons.Horn);
}

/// <summary>
/// FNV-1a over what a session is, so that two runs can be told apart without reading
/// either back.
/// </summary>
public struct StateHash
{
    /// <summary>
    /// FNV-1a 64-bit offset basis; two hashes built from the same Add sequence always agree.
    /// </summary>
    public StateHash() { _h = 0xcbf29ce484222325; }
    ulong _h;
    public readonly ulong Value => _h;
    public void Add(ulong x)
    {
        for (int i = 0; i < 8; i++)
        {
            // Takes the bytes low to high, one FNV round each, so every Add costs eight rounds.
            _h ^= (x >> 8 * i) & 255;
            _h *= 0x100000001b3;
        }
    }
    /// <summary>
    /// Goes through uint so a negative int becomes 32 bits, not a sign-extended 64.
    /// </summary>
    public void Add(int x) => Add((ulong)(uint)x);
    public void Add(bool x) => Add(x ? 1u : 0u);
    /// <summary>
    /// Uses the raw bits, so 0 and -0, and NaNs with different payloads, hash differently.
    /// </summary>
    public void Add(float x) => Add((ulong)BitConverter.SingleToUInt32Bits(x));
    public void Add(double x) => Add((ulong)BitConverter.DoubleToInt64Bits(x));
    public void Add(Vector3 v) { Add(v.X); Add(v.Y); Add(v.Z); }
    /// <summary>
    /// References are hashed by NetId: null is 0 and any other kind of object is -1.
    /// </summary>
    void AddRef(object? o) => Add(o is Vehicle v ? v.NetId : o is Round r ? r.NetId : o is StaticObject so ? so.NetId : o == null ? 0 : -1);
    public void Add(Vehicle v)
    {
        Add(v.NetId);
        Add(v.NetGeneration);
        Add(v.Pos.X); Add(v.Pos.Y); Add(v.Pos.Z);
        Add(v.Rot.Right); Add(v.Rot.Up); Add(v.Rot.Forward);
        Add(v.Vel); Add(v.AngVel); Add(v.Accel);
        Add(v.Speed); Add(v.Steer); Add(v.Throttle);
        Add(v.Gear); Add(v.Handbrake); Add(v.Unk_0xf4);
        Add(v.DriveState); Add((int)v.Flags); Add(v.Surface);
        Add(v.GroundNormal); Add(v.NormalLoad); Add(v.HeightAboveGround);
        Add(v.GroundHeight); Add(v.Timer); Add(v.Wreck);

        var rec = v.Rec;
        Add(rec.Hit); AddRef(rec.Other); Add(rec.OtherMass);
        Add(rec.OtherVel); Add(rec.T); Add(rec.C);
        Add(rec.RelVel); Add(rec.N);

        // The parameters the car is handling by.
        Add(v.P.BrakeStrength); Add(v.P.ChassisGrip); Add(v.P.Mass);

        var e = v.Engine;
        Add(e.Gear); Add(e.Force); Add(e.Damage);
        Add(e.Rpm); Add(e.Speedo);

        foreach (var w in v.Wheels.Concat(v.MiddleWheels))
        {
            Add(w.Grip); Add(w.Rolling); Add(w.SteerAngle);
            Add(w.Blown); Add(w.Spin); Add(w.Travel);
            Add(w.Rest); Add(w.Ground);
            Add(w.PrevTarget); Add(w.PrevRate); Add(w.AtLimit);
            Add(w.Y1); Add(w.Y2);
        }
        foreach (var a in new[] { v.Arms.Right, v.Arms.Left })
        { Add(a.Busy); Add(a.Cur); Add(a.Tgt); Add(a.Axis); Add(a.Next); }
        Add(v.Arms.Clock);

        var h = v.Health;
        if (h != null)
        {
            foreach (var a in new[] { h.Armour, h.Chassis, h.ArmourMax, h.ChassisMax })
                foreach (var x in a) Add(x);
            Add(h.RoughCarry);
            foreach (var p in h.Slots)
            {
                Add(p?.Hp ?? -1);
                Add(p?.Detached ?? false);
                if (p is SpecialPart sp) { Add(sp.Charges); Add(sp.Unk_0x10); }
            }
        }
        else Add(-2);

        if (v.Emplacement is { } g) { Add(g.Hp); Add(g.Enabled); Add(g.Rate); }

        if (v.Armory is { } a2)
        {
            Add(a2.Selected); Add(a2.Link); Add(a2.Group.Count);
            // Writing the count first keeps groups of different lengths from running into the next
            // values.
            foreach (var slot in a2.Group) Add(slot);
            // The turret weapons and the handguns.
            foreach (var w in a2.Weapons.Concat(a2.Handguns.OfType<Weapon>()))
            {
                Add(w.Hp); Add(w.Ammo);
                Add(w.WaitA); Add(w.WaitB); Add(w.BurstLeft);
                Add(w.Trigger); Add(w.WasFiring); Add(w.LockTime); Add(w.OnTarget);
                // The turret's aim and the barrel's pitch.
                Add(w.AimYaw); Add(w.AimPitch); Add(w.GunPitch); Add(w.GunPitchWant);
            }
        }
        else Add(-3);
    }

    /// <summary>Folded over the session's snapshot body.</summary>
    public static ulong Of(SimSession s)
    {
        var h = new StateHash();
        // Folds one byte per FNV round, unlike Add, which always folds eight.
        foreach (var b in s.SnapshotBody(false)) { h._h ^= b; h._h *= 0x100000001b3; }
        return h.Value;
    }
}

/// <summary>
/// A running mission: the scene a <see cref="MissionSetup"/> built, stepped one tick at a time
/// from the drivers' inputs, and saved to and restored from a snapshot.
/// </summary>
public sealed class SimSession
{
    public SimSession(MissionSetup setup, SessionOptions options, SimRate rate)
    {
        Setup = setup;
        Options = options;
        Rate = rate;
        World.Far = options.Far;
        World.Step.ScriptDrives = v => Cutscene || Script?.Host.Of(v)?.ScriptDriven == true;
        if (Script is { } s)
        {
            World.Scene = s.Host.View;
            s.Host.SkipKey = () => _drivers.Any(d => d.Input.Has(CarCommands.SkipLatch));
        }
        AssignIds();
        // The specials a car carries take effect once, as the mission loads.
        foreach (var v in World.Vehicles)
            if (v.Build is { } b) Specials.AtLoad(v, b.Specials, Combat.NitroRules, [.. b.WheelHp]);
    }

    public MissionSetup Setup { get; }
    public SimWorld World => Setup.World;
    public MissionScript? Script => Setup.Script;
    public Combat Combat => Setup.Combat;
    public SessionOptions Options { get; }
    public SimRate Rate { get; }
    public double TickSeconds => Rate.TickSeconds;
    /// <summary>Ticks run since the start.</summary>
    public int Ticks { get; private set; }
    /// <summary>What a save's header records about this run.</summary>
    public SessionBuild? Build { get; init; }
    /// <summary>A melee's rule: a car's ignition is not cut when its driver leaves.</summary>
    public bool IgnitionStaysOn { get; init; }
    /// <summary>Developer hook: the tick at which the player's car is blown up.</summary>
    public string? DebugBoom { get; set; }
    /// <summary>A network client's last tick the server has ended the match at.</summary>
    public int? NetEndTick { get; set; }
    /// <summary>A script camera owns the view; the drivers' inputs are not applied.</summary>
    public bool Cutscene => Script?.Host.View.Active == true;

    public event Action? FrameStarting;
    public event Action? FrameDone;

    /// <summary>This tick's shots asked of destroyed weapons: the car and how many.</summary>
    public IReadOnlyList<(Vehicle Car, int Tries)> Misfires => _misfires;
    public IReadOnlyList<Driver> Drivers => _drivers;

    private readonly List<Driver> _drivers = new();
    private readonly List<(Vehicle, int)> _misfires = new();
    private readonly NetIds _ids = new();

    public Driver AddDriver(Vehicle car)
    {
        var d = new Driver(car, _drivers.Count);
        _drivers.Add(d);
        return d;
    }

    /// <summary>The driver leaves: its car's ignition is cut unless the session keeps it on.</summary>
    public void RemoveDriver(Driver d)
    {
        if (_drivers.Remove(d) && !IgnitionStaysOn) d.Car.Flags &= ~VehicleFlags.EngineOn;
    }

    /// <summary>Every car of the session, in the world's order.</summary>
    public IReadOnlyList<Vehicle> AllCars() => World.Vehicles.ToList();

    private IEnumerable<StaticObject> Statics => World.Ground is IHasStatics hs ? hs.World.Objects : [];

    /// <summary>Gives every car and structure without one its net id.</summary>
    private void AssignIds()
    {
        foreach (var v in World.Vehicles) if (v.NetId == 0) v.NetId = _ids.Next(NetKind.Vehicle);
        foreach (var o in Statics) if (o.NetId == 0) o.NetId = _ids.Next(NetKind.Structure);
    }

    /// <summary>One tick: the drivers' inputs (one per driver, in order) go to their cars, the world and the
    /// script step, and the combat flies.</summary>
    public void Tick(CarInput[] inputs)
    {
        AssignIds();
        float dt = Rate.FrameDelta(Ticks);
        _misfires.Clear();
        // The step's per-tick outputs are cleared at the next tick (SimWorld's save audit).
        var st = World.Step;
        st.ObjectHits.Clear(); st.Impacts.Clear(); st.CarHits.Clear(); st.Landings.Clear(); st.DriveOns.Clear(); st.Honks.Clear();
        for (int i = 0; i < _drivers.Count; i++)
            Drive(_drivers[i], i < inputs.Length ? inputs[i] : default, dt, true);
        // After the inputs, so what a hook sets on a car (the game's drive test) stands for this frame.
        FrameStarting?.Invoke();
        if (DebugBoom is { } boom && int.TryParse(boom, out int at) && at == Ticks && World.Player is { } p)
            Setup.Damage.Destroy(p);
        World.Frame(dt);
        if (Script is { } s) s.AfterFrame(dt);
        else Combat.Frame(dt);
        Ticks++;
        FrameDone?.Invoke();
    }

    /// <summary>A driver's input on its car: the ramped steer and throttle, the brake, horn, commands and triggers.</summary>
    private void Drive(Driver d, CarInput input, float dt, bool fire)
    {
        d.Input = input;
        var v = d.Car;
        if (input.Has(CarCommands.RaiseDead)) Script?.Melee?.Raise(v);
        if (Combat.IsDead(v) || Cutscene) return;
        float throttle = v.Throttle, steer = v.Steer;
        KeyRamp.Apply(ref d.State, input, dt, null, ref throttle, ref steer);
        v.Throttle = throttle;
        v.Steer = steer;
        v.Handbrake = input.Has(CarButtons.ETB) ? 1 : 0;
        if (input.Has(CarButtons.Horn)) v.Flags |= VehicleFlags.Honking; else v.Flags &= ~VehicleFlags.Honking;
        Commands(v, input);
        // A predicted car's selection is PredictFire's or PredictSelect's, once a tick.
        if (!fire || v.Armory is not { } a) return;
        Select(v, input);
        var keys = Enumerable.Range(0, 5).Select(input.Hardpoint).ToList();
        var misfired = a.PlayerTriggers(input.Has(CarButtons.Fire), keys);
        if (misfired.Count > 0) _misfires.Add((v, misfired.Count));
    }

    private void Commands(Vehicle v, CarInput input)
    {
        if (input.Commands == CarCommands.None) return;
        if (input.Has(CarCommands.Reverse)) v.Gear = v.Gear < 0 ? 1 : -1;
        if (input.Has(CarCommands.Start)) v.Flags |= VehicleFlags.EngineOn | VehicleFlags.Started;
        if (input.Has(CarCommands.Lights)) v.Flags ^= VehicleFlags.Lights;
        for (int i = 0; i < 3; i++)
            if (input.Has((CarCommands)((uint)CarCommands.Special1 << i))
                && Specials.Activate(v, i, World.Time) is { } sound)
                Combat.Events.Add(new WeaponClick(v, sound));
        if (input.Has(CarCommands.Target) || input.Has(CarCommands.NextTarget) || input.Has(CarCommands.PrevTarget))
            Combat.RadarTarget[v] = NextTarget(v, input.Has(CarCommands.PrevTarget) ? -1 : 1);
        if (input.Has(CarCommands.ResetTarget)) Combat.RadarTarget.Remove(v);
        if (input.Has(CarCommands.RadarRange)) Combat.RadarRange[v] = 1 - Combat.RadarRange.GetValueOrDefault(v, 1);
        if (input.Has(CarCommands.RadarRangeReset)) Combat.RadarRange.Remove(v);
        if (input.Has(CarCommands.RadarCameraToggle) && !Combat.RadarCamera.Remove(v)) Combat.RadarCamera.Add(v);
        if (input.Has(CarCommands.ResetUpright) && UprightReset.Can(v)) UprightReset.Apply(World, v);
        if (input.Has(CarCommands.SelfDestruct)) Setup.Damage.Destroy(v);
        foreach (var (cmd, row) in CheatTyper.Tyres)
            if (input.Has(cmd) && v.WheelAt(row)?.Part is { } tyre && tyre.BlowOut())
                Setup.Damage.Events.Add(new TyreBlown(v, row));
        if (input.Has(CarCommands.CheatGetDown)) Script?.GetDown();
        if (input.Has(CarCommands.Poetry)) Script?.RequestPoem();
    }

    private static void Select(Vehicle v, CarInput input)
    {
        if (v.Armory is not { } a) return;
        bool cycle = input.Has(CarCommands.CycleWeapon), prev = input.Has(CarCommands.CycleWeaponPrev), link = input.Has(CarCommands.WeaponLinkToggle);
        if (cycle || prev || link) a.Select(cycle, link, out _, prev);
    }

    /// <summary>The live car after the current radar target, nearest first, stepping the given way; the player's
    /// side does not target its own.</summary>
    private Vehicle? NextTarget(Vehicle v, int step)
    {
        var near = World.Vehicles.Where(o => o != v && Combat.IsLive(o) && !(World.IsPlayerSide(v) && World.IsPlayerSide(o)))
            .OrderBy(o => (o.Pos.ToVector3() - v.Pos.ToVector3()).LengthSquared()).ToList();
        if (near.Count == 0) return null;
        int at = Combat.RadarTarget.GetValueOrDefault(v) is { } cur ? near.IndexOf(cur) : -1;
        return at < 0 ? near[0] : near[((at + step) % near.Count + near.Count) % near.Count];
    }

    /// <summary>Lets the cars come to rest on the ground for the given time, with no one driving; the clock does not run.</summary>
    public void SettleCars(float seconds)
    {
        float time = World.Time;
        int n = Rate.TicksFor(seconds);
        for (int i = 0; i < n; i++)
        {
            foreach (var v in World.Vehicles) { v.Throttle = 0; v.Steer = 0; }
            World.Frame(Rate.TickSeconds);
        }
        foreach (var v in World.Vehicles) { v.Vel = v.AngVel = default; v.Speed = 0; }
        World.Time = time;
    }

    /// <summary>A network client's own car, stepped alone ahead of the server over the given car order, its
    /// damage going to <paramref name="damage"/>.</summary>
    public void PredictTick(Driver d, CarInput input, int ticks, List<Vehicle> order, IStepDamage damage, bool fresh)
    {
        float dt = _predictDt = Rate.FrameDelta(ticks);
        Drive(d, input, dt, false);
        var step = World.Step.Damage;
        var heli = World.HeliDamage;
        World.Step.Damage = damage;
        World.HeliDamage = damage as IHeliDamage;
        try { World.FrameOne(d.Car, dt, order.Count > 0 ? order : World.Vehicles); }
        finally { World.Step.Damage = step; World.HeliDamage = heli; }
    }

    /// <summary>The length of the tick PredictTick stepped last, which the server's fire at that tick also takes.</summary>
    private float _predictDt;

    /// <summary>The predicted car's triggers from its input over the tick PredictTick stepped; fresh ticks show their shots.</summary>
    public void PredictFire(Driver d, bool fresh)
    {
        if (d.Car.Armory is not { } a) return;
        Select(d.Car, d.Input);
        a.PlayerTriggers(d.Input.Has(CarButtons.Fire), Enumerable.Range(0, 5).Select(d.Input.Hardpoint).ToList());
        Combat.Predict(d.Car, _predictDt, fresh);
    }

    /// <summary>The predicted car's weapon selection alone.</summary>
    public void PredictSelect(Driver d, bool fresh) => Select(d.Car, d.Input);

    /// <summary>The session's state hash (<see cref="Session.StateHash.Of"/>).</summary>
    public ulong StateHash() => Session.StateHash.Of(this);

    /// <summary>A snapshot: the header (build, rate, far policy, ticks) and the packed body.</summary>
    public byte[] Snapshot() =>
        SnapshotHeader.Compose(Build ?? new SessionBuild { Mission = "" }, Rate, Options.Far, Ticks, null, SnapshotBody(true));

    private SaveRefs Refs()
    {
        var refs = new SaveRefs();
        foreach (var v in World.Vehicles) refs.CarById[v.NetId] = v;
        foreach (var o in Statics) refs.StaticById[o.NetId] = o;
        if (Script is { } s)
        {
            refs.AddEntities(s.Host.Entities);
            if (s.Vm is { } vm) refs.Paths = vm.Program.Paths;
        }
        return refs;
    }

    /// <summary>The session's state as bytes; without <paramref name="events"/> the damage model's pending events are left out.</summary>
    public byte[] SnapshotBody(bool events)
    {
        AssignIds();
        var w = new SaveWriter(Refs());
        w.Tag("SESS");
        w.Int(Ticks);
        w.U32(World.Rand.Seed);
        _ids.Save(w);
        var cars = AllCars();
        w.VarU((ulong)cars.Count);
        foreach (var v in cars) { w.Int(v.NetId); w.Str(v.Definition); w.Bytes(VehicleSave.Shape(v)); }
        foreach (var v in cars) VehicleSave.Write(w, v);
        var statics = Statics.ToList();
        w.VarU((ulong)statics.Count);
        foreach (var o in statics) o.Save(w);
        World.Save(w);
        Combat.Save(w);
        Setup.Damage.Save(w, events);
        w.Bool(Script is not null);
        if (Script is { } s) { s.Host.SaveTable(w); s.Save(w); }
        w.VarU((ulong)_drivers.Count);
        foreach (var d in _drivers)
        {
            w.Car(d.Car); w.Int(d.Generation);
            w.F32(d.State.HoldUp); w.F32(d.State.HoldDown); w.F32(d.State.HoldLeft); w.F32(d.State.HoldRight);
        }
        return w.ToArray();
    }

    /// <summary>Puts the session back to a snapshot of the same mission: the cars the snapshot lacks are dropped
    /// and a melee's cars it holds are made again.</summary>
    /// <exception cref="SnapshotMismatchException">the snapshot is of another build, rate or mission.</exception>
    public RestoreResult Restore(byte[] snapshot)
    {
        var h = SnapshotHeader.Read(snapshot);
        if (Build is { } b && h.Build.Differs(b) is { } why) throw new SnapshotMismatchException(why);
        if (h.Rate != Rate) throw new SnapshotMismatchException($"the snapshot runs at {h.Rate.Label} Hz, the session at {Rate.Label} Hz");
        var refs = Refs();
        var r = new SaveReader(h.Body(snapshot), refs);
        r.Tag("SESS");
        Ticks = r.Int();
        World.Rand.Seed = r.U32();
        _ids.Load(r);
        var byId = World.Vehicles.ToDictionary(v => v.NetId);
        var created = new List<Vehicle>();
        var order = new List<Vehicle>();
        for (int n = r.Count(); n > 0; n--)
        {
            int id = r.Int();
            string? def = r.Str();
            var shape = r.Bytes();
            if (!byId.Remove(id, out var v))
            {
                if (Script?.Melee is not { } g || def is null) throw r.Mismatch($"car {id:x} ({def}) is not in the rebuilt mission");
                // A human's car carries its handguns, which its shape tells.
                v = g.Build(def, false);
                if (!VehicleSave.Shape(v).AsSpan().SequenceEqual(shape)) v = g.Build(def, true);
                v.NetId = id;
                created.Add(v);
            }
            if (!VehicleSave.Shape(v).AsSpan().SequenceEqual(shape)) throw r.Mismatch($"car {id:x} ({def}) is built differently");
            order.Add(v);
        }
        var dropped = byId.Values.ToList();
        foreach (var v in dropped) { World.Ai.Remove(v); Combat.RadarTarget.Remove(v); }
        World.Vehicles.Clear();
        World.Vehicles.AddRange(order);
        refs.CarById.Clear();
        foreach (var v in order) refs.CarById[v.NetId] = v;
        foreach (var v in order) VehicleSave.Read(r, v);
        var statics = Statics.ToList();
        if (r.Count() != statics.Count) throw r.Mismatch($"the mission has {statics.Count} structures");
        foreach (var o in statics) o.Load(r);
        World.Load(r);
        Combat.Load(r);
        Setup.Damage.Load(r);
        if (r.Bool() != (Script is not null)) throw r.Mismatch("the mission script");
        if (Script is { } s)
        {
            s.Host.LoadTable(r);
            refs.Entities.Clear(); refs.EntityIndex.Clear();
            refs.AddEntities(s.Host.Entities);
            s.Load(r);
        }
        var drivers = new List<Driver>();
        for (int n = r.Count(); n > 0; n--)
        {
            var car = r.Car() ?? throw r.Mismatch("a driver without a car");
            var d = _drivers.FirstOrDefault(x => x.Car == car) ?? new Driver(car, drivers.Count);
            d.Generation = r.Int();
            d.State = new DriverState { HoldUp = r.F32(), HoldDown = r.F32(), HoldLeft = r.F32(), HoldRight = r.F32() };
            drivers.Add(d);
        }
        _drivers.Clear();
        _drivers.AddRange(drivers);
        return new RestoreResult(created, dropped);
    }

    internal static void AuditFields(SaveAudit a)
    {
        a.For<SimSession>()
            .Saved("Ticks", "_ids", "_drivers")
            .Structural("the mission build and the session's settings", "Setup", "Options", "Rate", "Build", "IgnitionStaysOn")
            .Structural("a developer's and a network client's settings, set again by the host", "DebugBoom", "NetEndTick")
            .Transient("the host's hooks and a per-tick output", "FrameStarting", "FrameDone", "_misfires")
            .Transient("a network client's predicted tick length, set again by each predicted tick", "_predictDt");
        a.For<NetIds>().Saved("_next");
        a.For<Driver>().Saved("Generation", "State")
            .Structural("the driver's car and seat", "Car", "Slot")
            .Transient("the input of the tick, given again each tick", "Input");
        a.For<DriverState>().Saved("HoldUp", "HoldDown", "HoldLeft", "HoldRight");
    }
}
