using I76.Formats.Bwd2;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using System.Numerics;

namespace I76.Sim.Weapons;

/// <summary>
/// Distance to the thing a fire line hits; Car is set when the victim is a vehicle.
/// </summary>
public readonly record struct FireLine(float Distance, object Victim, bool Car);

public abstract record CombatEvent;

/// <summary>
/// Raised when a weapon fires, with the muzzle position and its forward axis.
/// </summary>
public sealed record ShotFired(Vehicle Shooter, Weapon Weapon, Vector3 Muzzle, Vector3 Forward) : CombatEvent;

/// <summary>
/// The shooting of a mission: every armed car's triggers become rounds, the rounds fly and hit
/// cars, structures and the ground, explosions splash, and the radar keeps each car's target.
/// Damage goes through <see cref="Damage"/>, the mission's damage model.
/// </summary>
public sealed class Combat
{
    /// <summary>The explosion names the damage model sets off when a car, a structure or a car's
    /// second blast goes up.</summary>
    public static readonly string[] EndExplosions = ["x1_carx1", "x1_bldx1", "x1_cars1"];

    /// <summary>The ordnance kinds whose rounds stay on the map (mines, oil, caltrops, …).</summary>
    private static bool Lasting(uint kind) => kind is 12 or 14 or 15 or 16 or 17 or 19 or 22;

    /// <summary>How far above its height a round may pass over the ground before it strikes it.</summary>
    private const float GroundSlack = 0.05f;

    public Combat(SimWorld world, Func<string, EffectDef?> effects)
    {
        World = world;
        Effects = effects;
    }

    public SimWorld World { get; }
    /// <summary>An effect template by .xdf file name; null when the install has none.</summary>
    public Func<string, EffectDef?> Effects { get; }
    /// <summary>Where hits are scored: the mission's damage model.</summary>
    public IDamageSink? Damage { get; set; }
    /// <summary>The team of a car; cars of one nonzero team do not target each other.</summary>
    public Func<Vehicle, int> Team { get; set; } = _ => 0;

    public bool MeleeActive { get; set; }
    public bool NetSession { get; set; }
    public bool NitroRules { get; set; }
    public bool FreeForAll { get; set; }
    /// <summary>A network client: the server's rounds are shown, not flown here.</summary>
    public bool RemoteSim { get; set; }
    public bool TurretSlew1997 { get; set; }
    /// <summary>The play options' difficulty, 0 to 2; a network game runs at 1.</summary>
    public int Difficulty { get; set; } = 1;
    /// <summary>God mode: firing spends no ammunition.</summary>
    public bool UnlimitedAmmo { get; set; }

    /// <summary>The shots, hits, explosions and clicks since the game layer last cleared them (it reads and clears
    /// them once a drawn frame, which may hold several ticks).</summary>
    public List<CombatEvent> Events { get; } = new();
    public List<Round> Rounds { get; } = new();
    /// <summary>A network client's own shots, shown before the server confirms them.</summary>
    public List<Round> PredictedRounds { get; } = new();
    public List<Flame> Flames { get; } = new();
    public Dictionary<Vehicle, Vehicle?> RadarTarget { get; } = new();
    /// <summary>0 short range, 1 long (the default).</summary>
    public Dictionary<Vehicle, int> RadarRange { get; } = new();
    public HashSet<Vehicle> RadarCamera { get; } = new();
    public HashSet<Vehicle> LockedOn { get; } = new();
    /// <summary>The lock tone a car's radar plays while a locking weapon is on its target.</summary>
    public Dictionary<Vehicle, string> LockTone { get; } = new();
    public Dictionary<Vehicle, StaticObject> StructureTarget { get; } = new();

    private int _nextRound;

    public static bool IsDead(Vehicle v) => v.Wreck || (v.Flags & VehicleFlags.Dead) != 0;

    /// <summary>A car that can still fight: not dead, not a wreck, not shot down.</summary>
    public static bool IsLive(Vehicle v) => !IsDead(v) && (v.Flags & VehicleFlags.Disabled) == 0;

    /// <summary>Whether a weapon's rounds belong to the server in a network game (they stay on the map).</summary>
    public static bool ShotsAreServers(Weapon w) => Lasting(w.Def.Kind);

    /// <summary>The driver's own cues, played in the cab rather than at the gun.</summary>
    public static bool IsDriverSound(string sound) =>
        sound.Equals("clockon.wav", StringComparison.OrdinalIgnoreCase)
        || sound.Equals("h45ch.wav", StringComparison.OrdinalIgnoreCase)
        || sound.StartsWith("cjam", StringComparison.OrdinalIgnoreCase);

    /// <summary>An explosion's effect file: a name with an extension is the file itself; "x1_carx1" is "xcarx1.xdf".</summary>
    public static string ExplosionFile(string name)
    {
        if (name.Contains('.')) return name;
        int u = name.IndexOf('_');
        return (u > 0 && name[0] is 'x' or 'X' ? "x" + name[(u + 1)..] : name) + ".xdf";
    }

    /// <summary>A car's body sphere in the world: its centre and radius.</summary>
    public (Vector3 Centre, float Radius) Collider(Vehicle v)
    {
        var (o, r) = v.BodySphere();
        return (v.Pos.ToVector3() + v.Rot.ToWorld(o), r);
    }

    /// <summary>Sets off an explosion: its effect is shown and its splash hurts every car in reach but the
    /// one exploding. A name whose effect the install lacks does nothing.</summary>
    public void Explode(string name, Vector3 at, Vehicle? source)
    {
        if (Effects(ExplosionFile(name)) is not { } fx) return;
        Events.Add(new Explosion(fx, at));
        if (fx.SplashDamage <= 0 || fx.SplashRadius <= 0 || Damage is null) return;
        foreach (var v in World.Vehicles)
        {
            if (ReferenceEquals(v, source) || IsDead(v)) continue;
            var (c, r) = Collider(v);
            float d = MathF.Max(0, Vector3.Distance(c, at) - r);
            if (d >= fx.SplashRadius) continue;
            var p = new DamagePacket { Mask = 1, Kind = DamageKind.Splash, Attacker = source };
            p.Ch[0] = (int)(fx.SplashDamage * (1 - d / fx.SplashRadius));
            if (p.Ch[0] > 0) Damage.Apply(v, p, v.Rot.ToLocal(at - v.Pos.ToVector3()));
        }
    }

    /// <summary>One tick: the weapons fire, the rounds fly, the triggers are released.</summary>
    public void Frame(float dt)
    {
        foreach (var v in World.Vehicles)
            if (v.Armory is { } a) FireWeapons(v, a, dt);
        if (!RemoteSim) FlyRounds(dt);
        foreach (var r in PredictedRounds) r.Age += dt;
        // A radar target that has died is dropped.
        foreach (var (car, target) in RadarTarget.ToList())
            if (target is not null && IsDead(target)) RadarTarget[car] = null;
    }

    private void FireWeapons(Vehicle v, Armory a, float dt)
    {
        bool live = IsLive(v);
        foreach (var w in Guns(a))
        {
            w.WaitA = MathF.Max(0, w.WaitA - dt);
            bool fire = w.Trigger && live && w.Hp > 0;
            if (fire && w.WaitA <= 0)
            {
                if (w.Ammo <= 0 && !UnlimitedAmmo)
                {
                    // An empty gun clicks once when its trigger is first pulled.
                    if (!w.WasFiring) Events.Add(new WeaponClick(v, "wempty.wav"));
                }
                else Fire(v, w);
            }
            w.WasFiring = fire;
            w.Trigger = false;
        }
    }

    /// <summary>One shot of a weapon: a round (or a burst's worth) leaves the muzzle along the gun; a remote sim's
    /// rounds come from the server.</summary>
    private void Fire(Vehicle v, Weapon w)
    {
        var round = Shot(v, w);
        if (!RemoteSim) Rounds.Add(round);
    }

    /// <summary>A shot's ammunition, wait and event, and the round it sends.</summary>
    private Round Shot(Vehicle v, Weapon w)
    {
        var g = w.Def;
        var rot = Rows.Concat(w.MuzzleRot, v.Rot);
        var muzzle = v.Pos.ToVector3() + v.Rot.ToWorld(w.MuzzlePos);
        if (!UnlimitedAmmo) w.Ammo--;
        // The rate is shots a second; a weapon with none waits its delay.
        w.WaitA = g.Rate > 0 ? 1f / g.Rate : MathF.Max(g.Delay, 0.05f);
        Events.Add(new ShotFired(v, w, muzzle, rot.Forward));
        float speed = SpeedOf(g);
        var ord = OrdOf(g);
        return new Round
        {
            Kind = ord.Kind, Shooter = v, Def = g, Ord = ord,
            Pos = muzzle, PrevPos = muzzle, Rot = rot,
            LocalVel = new Vector3(0, 0, speed), Vel = v.Vel + rot.Forward * speed,
            Life = g.Life > 0 ? g.Life : 3f, Damage = w.Damage,
            Target = RadarTarget.GetValueOrDefault(v), NetId = ++_nextRound,
        };
    }

    /// <summary>A network client's own car ahead of the server: its triggered weapons fire into
    /// <see cref="PredictedRounds"/>, shown until the server's rounds take their place.</summary>
    internal void Predict(Vehicle v, float dt, bool fresh)
    {
        if (v.Armory is not { } a) return;
        foreach (var w in a.Weapons)
        {
            w.WaitA = MathF.Max(0, w.WaitA - dt);
            bool fire = w.Trigger && IsLive(v) && w.Hp > 0 && (w.Ammo > 0 || UnlimitedAmmo);
            if (fire && w.WaitA <= 0)
            {
                // The round goes to the predicted list; a replayed tick shows nothing new.
                var round = Shot(v, w);
                if (fresh) PredictedRounds.Add(round);
            }
            w.WasFiring = fire;
            w.Trigger = false;
        }
    }

    private void FlyRounds(float dt)
    {
        foreach (var v in World.Vehicles) v.Flags &= ~VehicleFlags.Oiled;
        for (int i = Rounds.Count - 1; i >= 0; i--)
        {
            var r = Rounds[i];
            r.Age += dt;
            if ((r.Life -= dt) < 0) { Rounds.RemoveAt(i); continue; }
            r.PrevPos = r.Pos;
            if (r.Settled) { if (r.Kind is 12 or 14 or 17) Slick(r); continue; }
            r.Vel.Y -= r.Ord.Gravity * dt;
            var step = r.Vel * dt;
            if (HitAlong(r, step)) { if (!r.Settled) Rounds.RemoveAt(i); continue; }
            r.Pos += step;
            r.Travelled += step.Length();
        }
    }

    /// <summary>The first thing a round's step strikes, scored; false when it flies on.</summary>
    private bool HitAlong(Round r, Vector3 step)
    {
        float best = 1f;
        object? victim = null;
        Vector3 n = Vector3.UnitY;
        int node = -1;
        foreach (var v in World.Vehicles)
        {
            if (ReferenceEquals(v, r.Shooter) || v.Wreck) continue;
            var (c, rad) = Collider(v);
            if (StaticWorld.RaySphere(c, rad, r.Pos, step, best) is { } hit && hit.Item1 < best)
            { best = hit.Item1; victim = v; n = hit.Item2; }
        }
        if (World.Ground is IHasStatics hs)
            foreach (var o in hs.World.Objects)
            {
                if (!o.Solid || Vector3.DistanceSquared(o.Centre, r.Pos) > (o.Radius + step.Length()) * (o.Radius + step.Length())) continue;
                var (t, poly) = StaticWorld.RayMesh(o.Polys, r.Pos, step, 1f);
                if (poly is not null && t < best) { best = t; victim = o; n = poly.N; node = poly.Node; }
            }
        var end = r.Pos + step * best;
        float ground = World.Ground.Query(end.X, end.Y + 1, end.Z).Height;
        if (victim is null && end.Y > ground - GroundSlack) return false;
        if (victim is null) { victim = World.Ground; end.Y = ground; }
        // A lasting round lies where it reaches the ground, unscored.
        if (victim == World.Ground && Lasting(r.Kind)) { r.Pos = end; return r.Settled = true; }
        Score(r, victim, end, n, victim is StaticObject ? node : -1);
        return true;
    }

    /// <summary>A settled slick strikes every car on it (sound only, no damage), and oils it.</summary>
    private void Slick(Round r)
    {
        foreach (var v in World.Vehicles)
        {
            if (v.Wreck) continue;
            var (c, rad) = Collider(v);
            if (Vector3.DistanceSquared(c, r.Pos) > rad * rad) continue;
            v.Flags |= VehicleFlags.Oiled;
            Events.Add(new Impact(r.Ord.ImpactXdf[0], r.Ord.ImpactWav[0], r.Pos, v, r.Kind));
        }
    }

    private void Score(Round r, object victim, Vector3 at, Vector3 n, int node = -1)
    {
        int k = victim is Vehicle ? 0 : victim is StaticObject ? 1 : 2;
        string effect = r.Ord.ImpactXdf.ElementAtOrDefault(k) ?? "";
        string sound = r.Ord.ImpactWav.ElementAtOrDefault(k) ?? "";
        Events.Add(new Impact(effect, sound, at, victim, r.Kind, at, n, Vector3.Normalize(r.Vel)));
        // The impact's own effect goes off where it struck, right after the impact.
        if (Effects(effect) is { } fx) Events.Add(new Explosion(fx, at));
        if (Damage is null || victim is not (Vehicle or StaticObject)) return;
        var p = new DamagePacket { Mask = 1, Kind = DamageKind.Shot, Attacker = r.Shooter };
        p.Ch[0] = r.Damage;
        var local = victim is Vehicle hv ? hv.Rot.ToLocal(at - hv.Pos.ToVector3()) : at;
        Damage.Apply(victim, p, local, node);
    }

    /// <summary>Where a weapon's line of fire first strikes within its range, or null when it strikes nothing.</summary>
    public FireLine? LineOfFire(Vehicle v, Weapon w)
    {
        var rot = Rows.Concat(w.MuzzleRot, v.Rot);
        var from = v.Pos.ToVector3() + v.Rot.ToWorld(w.MuzzlePos);
        float range = Range(w);
        var ray = rot.Forward * range;
        float best = 1f;
        object? victim = null;
        foreach (var o in World.Vehicles)
        {
            if (ReferenceEquals(o, v) || IsDead(o)) continue;
            var (c, r) = Collider(o);
            if (StaticWorld.RaySphere(c, r, from, ray, best) is { } hit && hit.Item1 < best) { best = hit.Item1; victim = o; }
        }
        if (World.Ground is IHasStatics hs)
            foreach (var o in hs.World.Objects)
            {
                if (!o.Solid) continue;
                var (t, poly) = StaticWorld.RayMesh(o.Polys, from, ray, best);
                if (poly is not null && t < best) { best = t; victim = o; }
            }
        return victim is null ? null : new FireLine(best * range, victim, victim is Vehicle);
    }

    /// <summary>How far a weapon reaches: its round's speed over its life.</summary>
    public static float Range(Weapon w) => SpeedOf(w.Def) * (w.Def.Life > 0 ? w.Def.Life : 3f);

    /// <summary>A round's speed: the weapon's own, else its ordnance's terminal speed, else 100.</summary>
    private static float SpeedOf(GizmoDef g) => g.Speed > 0 ? g.Speed : g.Ordnance?.TerminalSpeed ?? 100f;

    /// <summary>The ordnance a weapon fires: its own, or a plain round of its kind at its speed.</summary>
    private static OrdnanceDef OrdOf(GizmoDef g) => g.Ordnance ?? new OrdnanceDef(g.Kind, SpeedOf(g), 0f, 1, 0, ["", "", "", ""], ["", "", "", ""]);

    /// <summary>A car's guns in the order they fire, its hand guns after its weapons; a round names its weapon by
    /// its place here.</summary>
    private static List<Weapon> Guns(Armory a) => [.. a.Weapons, .. a.Handguns.OfType<Weapon>()];

    /// <summary>Whether a can see b (a car or a structure): no structure and no rise of the ground stands between them.</summary>
    public bool CanSee(Vehicle a, object b)
    {
        var from = Collider(a).Centre;
        var to = b is Vehicle v ? Collider(v).Centre : b is StaticObject o ? o.Centre : from;
        return Clear(from, to, b);
    }

    private bool Clear(Vector3 from, Vector3 to, object target)
    {
        var d = to - from;
        // The ground is sampled every 10 units along the line.
        int steps = System.Math.Max(1, (int)(d.Length() / 10f));
        for (int i = 1; i < steps; i++)
        {
            var p = from + d * (i / (float)steps);
            if (World.Ground.BareHeight(p.X, p.Z) > p.Y) return false;
        }
        if (World.Ground is IHasStatics hs)
            foreach (var o in hs.World.Objects)
                // The target's own static and cars' statics do not block, as in the script's CanSee.
                if (o.Solid && o.Vehicle is null && !ReferenceEquals(o, target) && StaticWorld.RayMesh(o.Polys, from, d, 1f).Item2 is not null)
                    return false;
        return true;
    }

    /// <summary>A computer driver's fire decision at a car: in range, seen, and the gun near enough on it,
    /// the cone widening as the driver's skill and accuracy drop.</summary>
    public bool AiShouldFire(Vehicle v, Vehicle target, Weapon w, float skill, float accuracy)
    {
        if (IsDead(target) || !IsLive(v)) return false;
        if (Team(v) != 0 && Team(v) == Team(target) && !FreeForAll) return false;
        var at = Collider(target).Centre;
        return OnLine(v, w, at, skill, accuracy) && CanSee(v, target);
    }

    /// <summary>The same decision at a structure standing at <paramref name="at"/>.</summary>
    public bool AiShouldFire(Vehicle v, StaticObject target, Vector3 at, Vector3 facing, Weapon w, float skill, float accuracy)
    {
        if (!IsLive(v) || target.Destroyed) return false;
        return OnLine(v, w, target.Centre, skill, accuracy);
    }

    private static bool OnLine(Vehicle v, Weapon w, Vector3 at, float skill, float accuracy)
    {
        var from = v.Pos.ToVector3() + v.Rot.ToWorld(w.MuzzlePos);
        var d = at - from;
        float dist = d.Length();
        if (dist < 0.01f || dist > Range(w)) return false;
        var fwd = Rows.Concat(w.MuzzleRot, v.Rot).Forward;
        float cos = Vector3.Dot(fwd, d / dist);
        // A turret turns to its target; a fixed gun needs the car pointed within its cone.
        float cone = (w.Style == 3 ? 1.2f : 0.08f) + 0.2f * (1f - System.Math.Clamp(skill * accuracy, 0f, 1f));
        return cos >= MathF.Cos(cone);
    }

    /// <summary>Builds the drawn cross-section of a flame from its owner's motion.</summary>
    public void BuildFlameView(Flame f, float dt)
    {
        var pos = f.Owner.Pos.ToVector3();
        var fwd = f.Owner.Rot.ToWorld(f.Weapon.MuzzleRot.Forward);
        var from = pos + f.Owner.Rot.ToWorld(f.Weapon.MuzzlePos);
        float reach = Range(f.Weapon) / f.Cross.Length;
        f.FirstHit = -1;
        for (int i = 0; i < f.Cross.Length; i++)
        {
            f.Cross[i] = from + fwd * reach * i + f.Owner.Vel * dt;
            if (f.FirstHit < 0 && World.Ground.BareHeight(f.Cross[i].X, f.Cross[i].Z) > f.Cross[i].Y) f.FirstHit = i;
        }
        f.OwnerPos = pos;
        f.OwnerRot = f.Owner.Rot;
        f.PrevEnd = f.Cross[^1];
        f.Built = true;
    }

    internal static void AuditFields(I76.Sim.Save.SaveAudit a)
    {
        a.For<Combat>()
            .Saved("Rounds", "RadarTarget", "RadarRange", "RadarCamera", "LockedOn", "StructureTarget", "_nextRound", "UnlimitedAmmo")
            .Structural("the mission build's world, effects, damage model and rules",
                "World", "Effects", "Damage", "Team", "MeleeActive", "NetSession", "NitroRules", "FreeForAll", "RemoteSim", "TurretSlew1997", "Difficulty")
            .Transient("a per-tick output, cleared at the next tick", "LockTone", "Flames", "PredictedRounds")
            .Transient("the reader's output: the game or the server clears it", "Events");
        a.For<Round>().Saved("Kind", "Shooter", "Pos", "Rot", "LocalVel", "Life", "Age", "Travelled", "Damage",
                "Target", "PrevPos", "Vel", "Count", "Launched", "Settled", "NetId")
            .Structural("the weapon's files", "Def", "Ord");
    }

    internal void Save(I76.Sim.Save.SaveWriter w)
    {
        w.Int(_nextRound); w.Bool(UnlimitedAmmo);
        w.VarU((ulong)Rounds.Count);
        foreach (var r in Rounds)
        {
            // A round names its weapon by its shooter's slot, so the rebuilt car's files give it back.
            w.Car(r.Shooter);
            w.Int(r.Shooter?.Armory is { } sa ? Guns(sa).FindIndex(x => x.Def == r.Def) : -1);
            w.U32(r.Kind); w.V3(r.Pos); w.Rows(r.Rot); w.V3(r.LocalVel); w.F32(r.Life); w.F32(r.Age);
            w.F32(r.Travelled); w.Int(r.Damage); w.Obj(r.Target); w.V3(r.PrevPos); w.V3(r.Vel);
            w.Int(r.Count); w.Bool(r.Launched); w.Bool(r.Settled); w.Int(r.NetId);
        }
        var targets = RadarTarget.OrderBy(kv => kv.Key.NetId).ToList();
        w.VarU((ulong)targets.Count);
        foreach (var (car, t) in targets) { w.Car(car); w.Car(t); }
        var ranges = RadarRange.OrderBy(kv => kv.Key.NetId).ToList();
        w.VarU((ulong)ranges.Count);
        foreach (var (car, n) in ranges) { w.Car(car); w.Int(n); }
        foreach (var set in new[] { RadarCamera, LockedOn })
        {
            var cars = set.OrderBy(c => c.NetId).ToList();
            w.VarU((ulong)cars.Count);
            foreach (var c in cars) w.Car(c);
        }
        var st = StructureTarget.OrderBy(kv => kv.Key.NetId).ToList();
        w.VarU((ulong)st.Count);
        foreach (var (car, o) in st) { w.Car(car); w.Obj(o); }
    }

    internal void Load(I76.Sim.Save.SaveReader r)
    {
        _nextRound = r.Int(); UnlimitedAmmo = r.Bool();
        Rounds.Clear();
        for (int n = r.Count(); n > 0; n--)
        {
            var shooter = r.Car();
            int slot = r.Int();
            var def = shooter?.Armory is { } a && Guns(a) is var guns && slot >= 0 && slot < guns.Count ? guns[slot].Def
                : throw r.Mismatch("a round whose weapon the rebuilt car lacks");
            uint kind = r.U32();
            Rounds.Add(new Round
            {
                Kind = kind, Shooter = shooter, Def = def,
                Ord = OrdOf(def),
                Pos = r.V3(), Rot = r.Rows(), LocalVel = r.V3(), Life = r.F32(), Age = r.F32(),
                Travelled = r.F32(), Damage = r.Int(), Target = r.Obj(), PrevPos = r.V3(), Vel = r.V3(),
                Count = r.Int(), Launched = r.Bool(), Settled = r.Bool(), NetId = r.Int(),
            });
        }
        RadarTarget.Clear();
        for (int n = r.Count(); n > 0; n--) RadarTarget[r.Car()!] = r.Car();
        RadarRange.Clear();
        for (int n = r.Count(); n > 0; n--) RadarRange[r.Car()!] = r.Int();
        foreach (var set in new[] { RadarCamera, LockedOn })
        {
            set.Clear();
            for (int n = r.Count(); n > 0; n--) set.Add(r.Car()!);
        }
        StructureTarget.Clear();
        for (int n = r.Count(); n > 0; n--) StructureTarget[r.Car()!] = (StaticObject)r.Obj()!;
        Flames.Clear(); PredictedRounds.Clear(); LockTone.Clear(); Events.Clear();
    }
}
