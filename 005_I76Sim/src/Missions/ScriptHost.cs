using System.Linq.Expressions;
using System.Numerics;
using System.Text;
using I76.Formats.Exe;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Math;
using I76.Sim.Save;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Missions;

/// <summary>
/// The host the mission scripts run against: the mission's entities, objectives,
/// CB radio and camera, and the co-operative roster when there is one.
/// </summary>
public sealed partial class ScriptHost : IFsmHost
{
    /// <summary>A different player must be this much closer than the one already aimed at to take its place.</summary>
    public const float AimHysteresis = 1.25f;

    /// <summary>
    /// How fast an anchor must be going before a respawned mate is given its
    /// heading and speed.
    /// </summary>
    public const float RollingMinSpeed = 1f;

    /// <summary>
    /// How far, in degrees, the anchor's direction of travel may be off its own
    /// heading before it no longer counts as rolling.
    /// </summary>
    public const float RollingMaxSlip = 15f;

    /// <summary>
    /// The most time one player's own camera scene may run before it is stood down.
    /// </summary>
    public const float PersonalSceneSeconds = 90f;

    private Ptable? _ptable;

    /// <summary>
    /// How many of <see cref="Entities"/> the mission build made; those past it
    /// were added during the mission.
    /// </summary>
    internal int BuiltEntities;

    /// <summary>The seated roster of a co-operative game, or null.</summary>
    public CoopGroup? Coop { get; internal set; }

    /// <summary>
    /// The head of the convoy. The same as <see cref="Player"/> outside a
    /// co-operative game.
    /// </summary>
    public Entity? Lead => Coop is { } c ? c.Seats[c.LeadSeat].Entity : Player;

    /// <summary>Every living player car. Just the one when there is no formation.</summary>
    public IEnumerable<Entity> Players => Coop is { } c
        ? c.Seats.Where(s => s.Alive).Select(s => s.Entity)
        : Player is { Dead: false } p ? new[] { p } : Array.Empty<Entity>();

    /// <summary>Is this entity a player's car rather than AI's?</summary>
    public bool IsHumanEntity(Entity? e) => e is not null
        && (Coop is null ? ReferenceEquals(e, Player) : Coop.SeatOf(e) is not null);

    /// <summary>The seated roster's size, or 0 in a solo game.</summary>
    public int CoopSeats => Coop?.Seats.Count ?? 0;

    /// <summary>Is this the host player's own car in a co-operative game?</summary>
    public bool IsPlayerHandle(object? o) => Coop is not null && ReferenceEquals(o, Player);

    /// <inheritdoc/>
    public object? Human(int seat)
        => Coop is { } c && seat >= 0 && seat < c.Seats.Count ? c.Seats[seat].Entity : null;

    /// <inheritdoc/>
    public bool HumanAlive(int seat)
        => Coop is { } c && seat >= 0 && seat < c.Seats.Count && c.Seats[seat].Alive;

    /// <inheritdoc/>
    public int HumanSeat(object? o) => Coop?.SeatOf(o!)?.Index ?? -1;

    /// <inheritdoc/>
    public int LeadSeat => Coop?.LeadSeat ?? 0;

    /// <inheritdoc/>
    public int KillerSeat(object? victim) => E(victim).KillerSeat;

    /// <inheritdoc/>
    public object? NearestHuman(object? commanded)
    {
        // Planar squared distance: height is ignored, and the square root is skipped because only
        // comparisons and a squared threshold use it.
        static float D2(Entity x, Vector3 p) { var d = x.Position - p; return d.X * d.X + d.Z * d.Z; }

        // Solo play has no aim bookkeeping; CoopAim is left alone and the commanded entity is not
        // consulted.
        if (Coop is not { } c) return Player;            // solo: the one car
        var me = E(commanded);
        // While the shared scene plays, every commanded car aims at the living lead, so the
        // scene's subject stays the target; the lead itself falls through to the distance search.
        if (View.Active && c.Seats[c.LeadSeat] is { Alive: true } lead && !ReferenceEquals(lead.Entity, me))
            return me.CoopAim = lead.Entity;             // a scene is still being played: the lead

        var at = me.Position;
        Entity? best = null; var bestD = float.MaxValue;
        foreach (var seat in c.Seats)
        {
            if (!seat.Alive || ReferenceEquals(seat.Entity, me)) continue;
            var d = D2(seat.Entity, at);
            if (d < bestD) { bestD = d; best = seat.Entity; }
        }
        // Every other seat is dead or the commanded car is the only one left; CoopAim keeps
        // whatever it held.
        if (best is null) return null;                   // nobody left to aim at
        // Hysteresis stops an enemy flipping between two nearly equidistant players each tick. The
        // threshold is squared because the distances are squared: with 1.25, the held player keeps
        // the aim until the new one is nearer than 0.8 of its distance, for example 80 against
        // 100.
        var held = me.CoopAim;
        // The held target must still be a living seated player; a dead or vacated one is dropped
        // in favour of the nearest.
        if (held is not null && !ReferenceEquals(held, best) && c.SeatOf(held) is { Alive: true }
            && D2(held, at) <= bestD * AimHysteresis * AimHysteresis)
            best = held;                                 // not so much closer as to switch
        me.CoopAim = best;
        return best;
    }

    /// <summary>Who most recently attacked any of the players this way.</summary>
    public object? HumansLastAttacker(int kind)      // 0 ram, 1 shot, else any
    {
        // Without a roster the single player's own record answers, or null when there is no player
        // car.
        if (Coop is not { } c)
            return Player is { } p ? LastAttacker(p, kind) : null;
        // The newest tick wins across seats, so the attacker returned is the one who hit any
        // player most recently. A seat with no recorded attacker is skipped even if its tick is
        // set.
        Entity? who = null; var when = int.MinValue;
        foreach (var seat in c.Seats)
        {
            // The tick read matches the kind asked for; any kind other than 0 or 1 reads the
            // general attacked tick.
            var tick = kind == 0 ? seat.Entity.RammedTick : kind == 1 ? seat.Entity.ShotTick : seat.Entity.AttackedTick;
            if (LastAttacker(seat.Entity, kind) is Entity a && tick > when) { when = tick; who = a; }
        }
        return who;
    }

    /// <inheritdoc/>
    public void FormUp(int leadSeat)
    {
        // No formation outside co-op, and none when the lead seat holds no car. leadSeat is not
        // range-checked, so an index outside the roster throws.
        if (Coop is not { } c || c.Seats[leadSeat].Entity.Vehicle is not { } lead) return;
        foreach (var s in c.Seats)
            if (s.Index != leadSeat && s.Alive)
                PutBeside(s, lead, lead.Vel, lead.Speed);
        Log($"co-op: form up behind seat {leadSeat}");
    }

    /// <summary>
    /// Set a seat's car beside <paramref name="anchor"/>, facing its way, with the
    /// given velocity and speed.
    /// </summary>
    private void PutBeside(CoopSeat s, Vehicle anchor, Vector3 vel, float speed)
    {
        // Position comes from SpawnSpace with the formation's paths, so mates are placed off the
        // mission's paths rather than on top of the anchor.
        var v = s.Car;
        v.Pos = SpawnSpace.Beside(World, anchor, v, Coop?.Paths);
        v.Rot = anchor.Rot;
        v.Vel = vel;
        v.Speed = speed;
        // Spin and driver input are cleared so the car does not inherit the tumble or steering it
        // had before the move.
        v.AngVel = Vector3.Zero;
        v.Steer = v.Throttle = 0;
    }

    /// <summary>
    /// The velocity and speed to give mates of a rolling anchor: along the
    /// anchor's heading at its ground speed. Null when the anchor is airborne,
    /// slower than <see cref="RollingMinSpeed"/>, or sliding more than
    /// <see cref="RollingMaxSlip"/> off its heading.
    /// </summary>
    internal static (Vector3 Vel, float Speed)? Rolling(Vehicle anchor)
    {
        // An airborne anchor's velocity is no guide to the road, so mates start from rest.
        if ((anchor.Flags & VehicleFlags.Airborne) != 0) return null;
        // Vertical motion is dropped from both vectors so that slopes do not count as slip.
        var along = new Vector3(anchor.Vel.X, 0, anchor.Vel.Z);          // the way it is actually going
        var heading = new Vector3(anchor.Rot.Forward.X, 0, anchor.Rot.Forward.Z);   // the way it is pointing
        var speed = along.Length();
        // Too slow, or pointing straight up or down, where the flattened heading has no usable
        // direction.
        if (speed < RollingMinSpeed || heading.LengthSquared() < 1e-6f) return null;
        heading = Vector3.Normalize(heading);
        // Compares the cosine of the angle between travel and nose against cos 15°, about 0.966. A
        // car drifting sideways more than 15° is treated as not rolling.
        if (Vector3.Dot(along / speed, heading) < MathF.Cos(RollingMaxSlip * (MathF.PI / 180f))) return null;
        // Velocity is rebuilt along the nose, so a mate never inherits the anchor's sideways
        // slide.
        return (heading * speed, speed);                                 // along the nose, at the nose's speed
    }

    /// <summary>The first living seat but the one asked about whose entity does what <paramref name="ok"/> says.</summary>
    private static CoopSeat? Teammate(CoopGroup c, int seat, Func<int, bool>? ok = null)
    {
        // The lead is preferred so that returning players rejoin the head of the convoy; the first
        // other match in roster order is used only when the lead is dead, is the seat itself, or
        // fails the check.
        var lead = c.Seats[c.LeadSeat];                                  // the head of the convoy first, while it lives
        if (lead.Index != seat && lead.Alive && (ok?.Invoke(lead.Index) ?? true)) return lead;
        return c.Seats.FirstOrDefault(x => x.Index != seat && x.Alive && (ok?.Invoke(x.Index) ?? true));
    }

    /// <inheritdoc/>
    public bool Abandon(int seat, Func<int, bool> inBounds)
    {
        if (Coop is not { } c || seat < 0 || seat >= c.Seats.Count) return false;
        // Returns false, leaving the seat where it is, when no living mate passes inBounds.
        if (Teammate(c, seat, inBounds) is not { } mate) return false;   // nowhere left to bring them back to

        var who = c.Seats[seat];
        PutBeside(who, mate.Car, mate.Car.Vel, mate.Car.Speed);
        // Only this seat's scene ends; the shared View and other seats' scenes go on.
        EndPersonalScene(seat);          // theirs only
        Log($"co-op: seat {seat} left the map, back beside seat {mate.Index}");
        c.Raise(new CoopRespawned(seat, CoopReturn.LeftMap, mate.Index));
        return true;
    }

    /// <inheritdoc/>
    public void LeaveWarning(int seat, string sound, int priority)
        => Coop?.Raise(new CoopLeaveWarning(seat, sound, priority));

    /// <inheritdoc/>
    public (Vector3 Pos, Vector3 Ang)? OpenGate(object o)
    {
        var e = E(o);
        if (e.Static is not { } st) return null;
        // Only a type 7 node carrying a gate counts; the first such node is the gate.
        var gi = st.Nodes.FindIndex(n => n.Type == 7 && n.Gate is not null);
        // A gate that is moving, not shut (target other than 0), or has a near-zero world vector
        // gives no entry point.
        if (gi < 0 || st.Nodes[gi].Gate is not { } g || g.Moving || g.Target != 0f || g.World.LengthSquared() < 0.0001f)
            return null;            // not one of these, or not shut: nothing to come through
        var seg = st.Boxes.Where(b => b.Node == gi).ToList();
        // Entry point is the mean centre of the gate node's collision boxes, falling back to the
        // entity position when it has none. Up is the gate's world vector.
        return ((seg.Count > 0
            ? seg.Aggregate(Vector3.Zero, (a, b) => a + b.Centre) / seg.Count
            : e.Position),
            g.World);
    }

    /// <inheritdoc/>
    public void BringThrough(int seat, int beside)
    {
        // Both seats must be in range and alive; otherwise the call does nothing.
        if (Coop is not { } c || seat < 0 || seat >= c.Seats.Count || beside < 0 || beside >= c.Seats.Count
            || !c.Seats[seat].Alive || !c.Seats[beside].Alive) return;
        var anchor = c.Seats[beside];
        PutBeside(c.Seats[seat], anchor.Car, anchor.Car.Vel, anchor.Car.Speed);
        EndPersonalScene(seat);
        Log($"co-op: seat {seat} brought through a shutting gate beside seat {beside}");
        c.Raise(new CoopRespawned(seat, CoopReturn.Gate, beside));
    }

    /// <summary>
    /// Respawn the seated cars after their deaths, and regroup when a cutscene ends.
    /// </summary>
    internal void CoopFrame()
    {
        if (Coop is not { } c) return;
        foreach (var s in c.Seats)
        {
            // A seat that has left is skipped entirely: no respawn timer and no death count.
            if (!s.Present) continue;
            // A living car clears any pending timer, so a timer never carries over to a later
            // death.
            if (!s.Entity.Dead) { s.RespawnAt = null; continue; }
            // The first frame of a death sets the timer and counts one death. Later frames of the
            // same death only wait.
            if (s.RespawnAt is null) { s.RespawnAt = Now + c.RespawnDelay; s.Deaths++; }   // the wreck sits for a beat first
            // With no living mate the timer stays armed, and the respawn happens on the first
            // frame a mate exists.
            if (Now >= s.RespawnAt && Teammate(c, s.Index) is { } mate) Respawn(c, s, mate);
        }
        var camera = View.Active;
        // Regroup only on the frame a shared scene ends, and only if a script moved a player
        // during it; otherwise players keep their places.
        if (c.WasCutscene && !camera && c.LeadMoved) FormUp(c.LeadSeat);   // back to work: regroup
        // LeadMoved is kept while the scene runs so that the end-of-scene check can see it.
        if (!camera) c.LeadMoved = false;
        c.WasCutscene = camera;
    }

    /// <summary>Bring a seat's car back, rebuilt, beside a mate, for the given reason.</summary>
    private void Respawn(CoopGroup c, CoopSeat s, CoopSeat mate, CoopReturn why = CoopReturn.Died)
    {
        var car = s.Car;
        // Handguns are copied out before Rebuild replaces the armory.
        var keptHand = car.Armory is { } armory ? armory.Handguns.ToArray() : null;
        // Fresh armaments, but the handguns picked up along the way fill any
        // empty handgun slot.
        MeleeGame.Rebuild(car, c.Build(s.CarFile, s.Index), World.Rand, true);
        // Only empty slots are refilled, by index, so a handgun the build supplies is never
        // overwritten.
        if (keptHand is not null && car.Armory is { } fresh)
            for (var i = 0; i < keptHand.Length && i < fresh.Handguns.Length; i++)
                if (fresh.Handguns[i] is null && keptHand[i] is { } w)
                { w.Hp = w.MaxHp; w.Ammo = (int)w.Def.Ammo; w.Trigger = w.WasFiring = false; w.WaitA = w.WaitB = 0; w.BurstLeft = 0; fresh.Handguns[i] = w; }
        // The generation is bumped so that anything keyed on the car's previous build can tell it
        // has been replaced.
        car.NetGeneration++;

        var e = s.Entity;
        // Script orders, follow targets and queued controls from before the death are dropped so
        // the fresh car starts free.
        e.Order = null; e.OrderTarget = null; e.FollowRef = null; e.Path = null;
        e.Controls.Clear(); e.ControlDone = true;
        e.ScriptDriven = false;
        // -10 is never Recent, so no stale hit fires the attack queries after respawn.
        e.ShotTick = e.RammedTick = e.AttackedTick = -10;       // the old scores die with it
        // Radar, camera and structure targets held by this car are dropped, and it leaves the AI
        // roster.
        if (Combat is { } combat)
        {
            combat.RadarTarget.Remove(car);
            combat.RadarCamera.Remove(car);
            combat.StructureTarget.Remove(car);
        }
        World.Ai.Remove(car);
        // Mates of a rolling anchor come in moving with it when RollingStart is set; otherwise
        // they start at rest.
        var rolling = c.RollingStart ? Rolling(mate.Car) : null;
        PutBeside(s, mate.Car, rolling?.Vel ?? Vector3.Zero, rolling?.Speed ?? 0f);
        // Settle the fresh car's wheels on the ground.
        VehicleStep.PrimeWheels(car, World.Ground);
        // The scene ends before StartCar so that the restart is not shown under a stale personal
        // view.
        EndPersonalScene(s.Index);
        StartCar(e);
        s.RespawnAt = null;
        Log($"co-op: seat {s.Index} respawned beside seat {mate.Index}");
        c.Raise(new CoopRespawned(s.Index, why, mate.Index));
    }

    /// <summary>
    /// Take a seat's driver out of the game. Kept in the roster - a later join may refill
    /// it - but not present; a living car is destroyed.
    /// </summary>
    public void CoopLeave(int seat)
    {
        // Only present seats leave; calling it twice is harmless.
        if (Coop is not { } c || seat < 0 || seat >= c.Seats.Count || !c.Seats[seat].Present) return;
        var s = c.Seats[seat];
        s.Present = false;
        s.RespawnAt = null;
        EndPersonalScene(seat);
        // Destroy goes through the damage model so the usual death effects run; an already-dead
        // car is left as it is.
        if (!s.Entity.Dead)
            Destroy(s.Entity);
        Log($"co-op: seat {seat} left");
    }

    /// <summary>
    /// Put a roster seat's driver back in the game beside a teammate - a vacancy
    /// refilled. False when the seat is taken or there is no mate to join at.
    /// </summary>
    public bool CoopJoin(int seat, string? car = null)
    {
        // Only a seat that is not present can rejoin.
        if (Coop is not { } c || seat < 0 || seat >= c.Seats.Count || c.Seats[seat].Present) return false;
        // A join needs a living mate to appear beside; without one the seat stays empty and
        // nothing changes.
        if (Teammate(c, seat) is not { } mate) return false;
        var s = c.Seats[seat];
        s.Present = true;
        if (car is not null) s.CarFile = car;
        // A vacated seat's car was taken off every list; it is put back once, without duplicates.
        if (s.Entity.Removed)                            // a vacated seat's car comes back into the lists
        {
            s.Entity.Removed = false;
            _byVehicle[s.Car] = s.Entity;
            if (!World.Vehicles.Contains(s.Car)) World.Vehicles.Add(s.Car);
            if (!World.Humans.Contains(s.Car)) World.Humans.Add(s.Car);
        }
        // Respawn rebuilds the car and clears its state, so a join also gives a full fresh car.
        Respawn(c, s, mate, CoopReturn.Joined);
        return true;
    }

    /// <summary>
    /// Empty a present seat entirely: its car gone from the field and from every
    /// list. <see cref="CoopLeave"/> is the softer thing. Seat 0 is never vacated.
    /// </summary>
    public void CoopVacate(int seat)
    {
        // Seat 0 is refused, along with any seat out of range or not present.
        if (Coop is not { } c || seat <= 0 || seat >= c.Seats.Count || !c.Seats[seat].Present) return;
        var s = c.Seats[seat];
        s.Present = false;
        s.RespawnAt = null;
        EndPersonalScene(seat);
        // Unlike CoopLeave, the car is not destroyed; it is removed from the field. _byVehicle
        // keeps it so a later join finds it again.
        s.Entity.Removed = true;
        World.Ai.Remove(s.Car);
        World.Vehicles.Remove(s.Car);
        World.Humans.Remove(s.Car);
        if (Combat is { } co) { co.RadarTarget.Remove(s.Car); co.RadarCamera.Remove(s.Car); co.StructureTarget.Remove(s.Car); }
        Log($"co-op: seat {seat} is empty");
    }

    // ---------------------------------------------------------------- personal camera scenes

    /// <summary>
    /// Each seat's own camera scene, and when it began.
    /// </summary>
    private readonly Dictionary<int, (ScriptCamera Camera, float Started)> _personal = new();

    /// <summary>Every seat currently being shown its own camera scene.</summary>
    public IEnumerable<(int Seat, ScriptCamera Camera)> PersonalViews
        => _personal.Where(kv => kv.Value.Camera.Active).Select(kv => (kv.Key, kv.Value.Camera));

    /// <summary>
    /// The scene the given seat is being shown, or null to be shown the shared
    /// <see cref="View"/> instead.
    /// </summary>
    public ScriptCamera? PersonalView(int seat)
        => _personal.TryGetValue(seat, out var e) && e.Camera.Active ? e.Camera : null;

    /// <summary>
    /// Is this car's seat being shown its own camera scene right now?
    /// </summary>
    public bool PersonalSceneOf(Vehicle car)
        => _personal.Count > 0 && Coop?.SeatOf(car) is { } s && PersonalView(s.Index) is not null;

    /// <summary>
    /// One camera-scene operation, aimed at one player's seat: <c>PushCam</c> and
    /// <c>PopCam</c> work on that player's own camera, built the first time it is
    /// asked for; every other operation is set on it.
    /// </summary>
    public void PersonalCamera(int seat, string op, IReadOnlyList<int> args, IReadOnlyList<object?> objects, IReadOnlyList<Vector3> path)
    {
        // Each seat's camera is created on first use, with the current time as a placeholder
        // start.
        if (!_personal.TryGetValue(seat, out var entry))
            _personal[seat] = entry = (new ScriptCamera((x, z) => World.Ground.BareHeight(x, z)) { Log = Log }, Now);
        switch (op.ToLowerInvariant())
        {
            case "pushcam":
                // The start is re-stamped only when an idle camera opens its first level, so
                // nested pushes do not extend the time limit.
                if (!entry.Camera.Active && entry.Camera.Depth == 0)
                    _personal[seat] = (entry.Camera, Now);      // the scene begins now
                entry.Camera.Push();
                return;
            case "popcam":
                entry.Camera.Pop();
                return;
        }
        // Objects that are not entities are passed to the camera as null.
        entry.Camera.Set(op, args.ToArray(), objects.Select(x => x as Entity).ToArray(), path);
    }

    /// <summary>Did this seat's own scene reach its selected node this tick?</summary>
    public bool PersonalCameraArrived(int seat)
        => _personal.TryGetValue(seat, out var e) && e.Camera.ConsumeArrived();

    /// <summary>Is this seat's own camera scene still in control of what it is shown?</summary>
    public bool PersonalSceneActive(int seat)
        => _personal.TryGetValue(seat, out var e) && e.Camera.Depth > 0;

    /// <summary>
    /// Drop this seat's own camera scene, if it has one. The rest of a team keeps theirs.
    /// </summary>
    public void EndPersonalScene(int seat)
    {
        // Removal drops the camera and its state; the next scene for this seat builds a fresh one.
        if (_personal.Remove(seat))
            Log($"co-op: seat {seat}'s own camera scene ends");
    }

    /// <summary>
    /// Per-frame upkeep for every personal scene: one that has run longer than
    /// <see cref="PersonalSceneSeconds"/> is stood down, every other is advanced.
    /// </summary>
    internal void UpdatePersonalViews(float dt)
    {
        // Snapshot with ToList, because EndPersonalScene removes entries while the loop runs.
        if (_personal.Count == 0) return;
        foreach (var (seat, entry) in _personal.ToList())
        {
            // Only a running scene (Depth above 0) is timed. After 90 seconds it is dropped
            // outright rather than advanced.
            if (entry.Camera.Depth > 0 && Now - entry.Started > PersonalSceneSeconds)
                EndPersonalScene(seat);
            else
                entry.Camera.Update(dt);
        }
    }

    /// <summary>A player's car was moved by a script during a cutscene.</summary>
    private void Moved(Entity e)
    {
        // Set only while the shared scene plays, so CoopFrame can regroup when the scene ends.
        if (Coop is { } c && View.Active && c.SeatOf(e) is not null) c.LeadMoved = true;
    }

    /// <summary>
    /// Put a seat's driver into a different car, rebuilt where the old one stood.
    /// </summary>
    public void CoopRecar(int seat, string car)
    {
        if (Coop is not { } c || seat < 0 || seat >= c.Seats.Count) return;
        var s = c.Seats[seat];
        var v = s.Car;
        // The car's place and facing are kept across the rebuild, which would otherwise reset
        // them.
        var (pos, rot) = (v.Pos, v.Rot);
        s.CarFile = car;
        // The build index is clamped to at least 1, so seat 0 is built as seat 1 would be.
        MeleeGame.Rebuild(v, c.Build(car, System.Math.Max(1, seat)), World.Rand, true);
        v.Pos = pos; v.Rot = rot;
        // Wheels are settled at the kept position so the rebuilt car does not drop or sink.
        VehicleStep.PrimeWheels(v, World.Ground);
        Log($"co-op: seat {seat} drives {car}");
    }

    // ---------------------------------------------------------------- co-op enemy scaling

    /// <summary>The copies a scalable enemy was created with, in their own right.</summary>
    public IEnumerable<Entity> ExtrasOf(Entity original)
        => Entities.Where(x => ReferenceEquals(x.ExtraOf, original) && !x.Removed);

    /// <summary>The entity and, for a scaled original, its living copies.</summary>
    private IEnumerable<Entity> WithExtras(object o)
    {
        var e = E(o);
        yield return e;
        // Copies are added only for an original in a scaling game; a copy passed in yields just
        // itself. Dead copies are skipped.
        if (Coop is { ExtraEnemies: > 0 } && e.ExtraOf is null)
            foreach (var x in ExtrasOf(e).ToList()) if (!x.Dead) yield return x;
    }

    /// <summary>May this enemy be scaled up with the team? Only a road car on a team other than the lead's.</summary>
    private bool Scalable(Entity e)
        => e.Vehicle is { IsHeli: false, IsEmplacement: false } && e.ExtraOf is null
           && !IsHumanEntity(e)
           && e.Team != 0
           && Lead is { } lead && e.Team != lead.Team;   // allies are not scaled

    /// <summary>
    /// Give an enemy's copies its order, creating them first the one time. An
    /// order aimed at a player is aimed, for each copy, at its own nearest player.
    /// </summary>
    private void OrderExtras(Entity e, Entity? target, AiOrder order, IReadOnlyList<Vector3>? path,
        float speed, int followFlag, float f1, float f2, object? reference)
    {
        if (Coop is not { ExtraEnemies: > 0 } c || e.ExtraOf is not null) return;
        // Scaled is set before the check, so a refused or scaled enemy is judged only once, on its
        // first order.
        if (!e.Scaled)
        {
            e.Scaled = true;
            if (!Scalable(e)) return;
            // One copy per present teammate beyond the first, capped by ExtraEnemies: 4 present
            // with a cap of 2 gives 2 copies; a lone player gives none.
            var want = System.Math.Min(c.Seats.Count(s => s.Present) - 1, c.ExtraEnemies);
            for (var k = 0; k < want; k++)
                SpawnExtra(c, e, k + 1);
        }
        // Every living copy takes the same order.
        foreach (var x in ExtrasOf(e).ToList())
            if (!x.Dead)
                Order(x, Aimed(target, x), order, path, speed, followFlag, f1, f2,
                    reference as Entity is { } r ? Aimed(r, x) : reference);
    }

    /// <summary>What a scaled enemy's copy makes an order of: its own nearest player, for a player's car.</summary>
    private Entity? Aimed(Entity? target, Entity copy)
        => target is not null && IsHumanEntity(target) ? NearestHuman(copy) as Entity : target;

    /// <summary>
    /// Creates copy number k beside the original, matching its look, motion and driving traits.
    /// </summary>
    private void SpawnExtra(CoopGroup c, Entity e, int k)
    {
        var v0 = e.Vehicle!;
        // Needs an enemy builder and a non-empty definition to copy; otherwise no copy is made.
        if (c.BuildEnemy is null || v0.Definition is not { Length: > 0 } def) return;
        var v = c.BuildEnemy(def);
        v.Paint = v0.Paint;
        v.Rot = v0.Rot;
        v.Pos = SpawnSpace.Beside(World, v0, v, c.Paths);
        v.Vel = v0.Vel; v.Speed = v0.Speed;
        // Only the lights bit is taken from the original; the new car keeps its other flags.
        v.Flags = (v.Flags & ~VehicleFlags.Lights) | (v0.Flags & VehicleFlags.Lights);
        World.Vehicles.Add(v);
        // A copy is marked scaled and points at its original, so it never spawns copies of its own
        // and is left out of the script-facing vehicle lists.
        var twin = new Entity(e.Name, Array.Empty<byte>(), e.Type, e.ObjectFlags) { Vehicle = v, ExtraOf = e, Scaled = true };
        Add(twin);
        SetSkill(twin, e.SkillA, e.SkillB);
        twin.Aggression = e.Aggression;
        twin.Avoid = e.Avoid;
        twin.MaxAttackers = e.MaxAttackers;
        twin.Lights = e.Lights; twin.Siren = e.Siren;
        Log($"co-op: {e.Name} has extra {k} beside it");
        c.RaiseSpawned(v, def);
    }

    /// <summary>
    /// Put a teleported enemy's copies back beside it, at its heading and speed.
    /// </summary>
    private void TeleportExtras(Entity e)
    {
        // Only an original with a car moves copies; a teleported copy moves alone.
        if (Coop is not { ExtraEnemies: > 0 } c || e.ExtraOf is not null || e.Vehicle is not { } v0) return;
        foreach (var x in ExtrasOf(e).ToList())
        {
            if (x.Dead || x.Vehicle is not { } v) continue;
            v.Rot = v0.Rot;
            v.Pos = SpawnSpace.Beside(World, v0, v, c.Paths);
            v.Vel = v0.Vel; v.Speed = v0.Speed;
            v.AngVel = Vector3.Zero; v.Steer = v.Throttle = 0;
        }
    }

    /// <summary>
    /// Copies whose original is dead or removed go on attacking their own nearest
    /// player, re-chosen every frame.
    /// </summary>
    internal void ExtrasFrame()
    {
        // Orphaned copies would otherwise keep a stale order; they hunt the nearest player
        // instead.
        if (Coop is not { ExtraEnemies: > 0 }) return;
        // ToList snapshots the entities, since Order can create copies and grow the list.
        foreach (var x in Entities.Where(x => x.ExtraOf is { } e && (e.Dead || e.Removed) && !x.Dead && !x.Removed).ToList())
            if (NearestHuman(x) is Entity at) Order(x, at, AiOrder.Attack, null, 0, 0, 0, 0, null);
    }

    /// <summary>The cars ordered this frame.</summary>
    private readonly HashSet<Entity> _ordered = new();

    /// <summary>
    /// Every computer car not ordered this frame goes on with its standing order, as the melee's
    /// bots and the get-down's cars, ordered every frame, do.
    /// </summary>
    internal void OrdersFrame()
    {
        foreach (var e in Entities)
            if (e is { Order: { } o, Dead: false, Removed: false, Vehicle.IsEmplacement: false }
                && !IsHumanEntity(e) && !_ordered.Contains(e))
                Ptable.Issue(e, e.OrderTarget, o, false);
        _ordered.Clear();
    }

    public SimWorld World { get; }
    public IReadOnlyList<Entity> Entities { get; }
    public Entity? Player { get; }
    public Objectives Objectives { get; }
    public CbRadio Cb { get; }
    public ScriptCamera View { get; }

    /// <summary>The mission's clock, in seconds.</summary>
    public float Now { get; set; }

    /// <summary>FSM ticks elapsed.</summary>
    public int FsmTick { get; set; }

    /// <summary>
    /// The FSM tick at which <see cref="SkipPressed"/> was last polled.
    /// </summary>
    public int SkipPolled { get; private set; } = int.MinValue;

    /// <summary>Reads whether the skip key is down.</summary>
    public Func<bool> SkipKey { get; set; } = () => false;

    /// <summary>How long one of <see cref="FsmTick"/>'s ticks stands for in wall time.</summary>
    public float FrameDelta { get; set; } = SimRate.R20.TickSeconds;

    /// <summary>Set once the mission has ended; the host stops reading controls after this.</summary>
    public (bool Success, float At, int FailMessage)? End { get; private set; }

    public event Action<string>? Logged;
    public event Action<string>? Movie;
    public event Action<Entity>? CarStarted;

    private readonly Dictionary<Vehicle, Entity> _byVehicle = new();

    /// <summary>The FSM tick at which a script last drove a player's car.</summary>
    private int _playerDrivenTick = -10;

    public ScriptHost(SimWorld world, IReadOnlyList<Entity> entities, Objectives objectives,
        Func<string, float?> soundLength)
    {
        World = world;
        Entities = entities;
        BuiltEntities = entities.Count;
        foreach (var e in entities)
            if (e.Vehicle is { } v) _byVehicle[v] = e;
        // Player resolves to null when the world's player car has no entity.
        Player = world.Player is { } p && _byVehicle.TryGetValue(p, out var pe) ? pe : null;
        Objectives = objectives;
        Objectives.Log = Log;
        // The radio asks SpeakerDead, so in co-op play the players' lines stay live while any
        // player lives.
        Cb = new CbRadio(soundLength, SpeakerDead);
        View = new ScriptCamera((x, z) => world.Ground.BareHeight(x, z)) { Log = Log };
        // The world renders through the shared script camera.
        world.Scene = View;
    }

    public Entity? Of(Vehicle v) => _byVehicle.GetValueOrDefault(v);

    /// <summary>What a dead CB speaker counts as: a teammate's death in a team does not silence the others.</summary>
    private bool SpeakerDead(object? o) => Coop is not null && IsHumanEntity(o as Entity)
        ? !Players.Any()
        : IsDead(o);

    /// <summary>
    /// Bring a mid-mission-spawned entity under script control by the host.
    /// </summary>
    public void Add(Entity e)
    {
        // Only a List-backed table can grow; otherwise the entity is indexed but not listed.
        if (Entities is List<Entity> list) list.Add(e);
        if (e.Vehicle is { } v) _byVehicle[v] = e;
    }

    /// <summary>
    /// Take an object out of the game: marked removed, and - for a car - out of
    /// the AI roster and the vehicle list, so nothing keeps driving something that
    /// no longer exists.
    /// </summary>
    public void Remove(Entity e)
    {
        e.Removed = true;
        if (e.Vehicle is not { } v) return;
        World.Ai.Remove(v);
        World.Vehicles.Remove(v);
        _byVehicle.Remove(v);
    }

    /// <summary>
    /// Every script handle is an Entity; any other object makes the cast throw.
    /// </summary>
    private static Entity E(object? o) => (Entity)o!;

    public void Log(string message) => Logged?.Invoke(message);

    public object? FindByInstanceId(byte[] id)
    {
        // Searched newest first, so a mid-mission entity sharing an id is found first.
        for (var i = Entities.Count - 1; i >= 0; i--)
            if (Entities[i].Id.AsSpan().SequenceEqual(id)) return Entities[i];
        Log("FSM - instance id for " +
            Encoding.Latin1.GetString(id.Select(b => (byte)(b & 0x7F)).ToArray()).TrimEnd('\0') +
            " does not exist in mission file");
        return null;
    }

    public bool IsRemoved(object? o) => E(o).Removed;
    public bool IsDead(object? o) => E(o).Dead;
    public bool IsVehicle(object? o) => E(o).Vehicle is not null;

    public bool IsStructure(object? o)
    {
        var e = E(o);
        // A structure is a static without a car whose type is one of these listed kinds.
        return e is { Vehicle: null, Static: not null } && e.Type is 2 or 3 or 4 or 11 or 12 or 92;
    }

    public bool IsAirborne(object? o)
        => E(o).Vehicle is { } v && (v.Flags & VehicleFlags.Airborne) != 0;

    public float HealthPercent(object? o) => E(o).Health;
    public Vector3 Position(object? o) => E(o).Position;
    public int Team(object? o) => E(o).Team;
    /// <summary>
    /// Scaled copies are hidden from the scripts; they see only the original.
    /// </summary>
    public IEnumerable<object> Vehicles => Entities.Where(e => e.Vehicle is not null && !e.Removed && e.ExtraOf is null);
    public IEnumerable<object> Structures => Entities.Where(e => !e.Removed && IsStructure(e) &&
        e.Static is not { Thrown: true });
    /// <summary>
    /// Ordered by team so that per-team processing is grouped.
    /// </summary>
    public IEnumerable<object> AiVehicles => Entities
        .Where(e => e.Vehicle is { IsEmplacement: false } && !e.Removed && e.ExtraOf is null)
        .OrderBy(e => e.Team);

    /// <summary>The AI's tactics, built on first use.</summary>
    public Ptable Ptable => _ptable ??= new Ptable(this);

    /// <summary>The AI tactics table, read from the install's executable.</summary>
    public PtEntry[]? Tactics { get; init; }

    public void Order(object? actor, object? target, AiOrder order,
        IReadOnlyList<Vector3>? path = null, float speed = 0, int followFlag = 0,
        float f1 = 0f, float f2 = 0f, object? reference = null)
    {
        var e = E(actor);
        if (e.Vehicle is null) return;
        var human = IsHumanEntity(e);
        // A player's car takes a script's orders only while a camera scene plays.
        if (human && !View.Active) return;
        if (human) Moved(e);
        var t = target as Entity;
        // Only movement orders replace the path and speed, so other orders keep the previous
        // route.
        if (order is AiOrder.Goto or AiOrder.Evade or AiOrder.Race)
        {
            e.Path = path;
            e.OrderSpeed = speed;
            e.Ai.CommandSpeed = speed;
        }
        if (order == AiOrder.Follow) { e.FollowRef = reference as Entity; e.FollowFlag = followFlag; e.FollowF1 = f1; e.FollowF2 = f2; }
        e.Order = order;
        e.OrderTarget = t;

        // An order not against a structure drops the car's structure target.
        if (t?.Static is null && Combat is { } co0) co0.StructureTarget.Remove(e.Vehicle!);
        // An order against nothing clears an AI car's radar target.
        if (t is null && !human && !e.Vehicle!.IsEmplacement && Combat is { } co)
            co.RadarTarget[e.Vehicle!] = null;
        // A dead car keeps its order but is not driven.
        if (e.Dead) return;
        // A player's car commanded on this tick or the last is still under the
        // script; otherwise the order is a fresh one.
        var manual = human && _playerDrivenTick != FsmTick - 1 && _playerDrivenTick != FsmTick;
        if (human) _playerDrivenTick = FsmTick;
        _ordered.Add(e);
        Ptable.Issue(e, t, order, manual);
        // Copies follow their original's orders; a player's orders never fan out.
        if (!human) OrderExtras(e, t, order, path, speed, followFlag, f1, f2, reference);
    }

    public void FireAt(Entity e, Entity target)
    {
        // Nothing to fire with: the order's of no use.
        if (Combat is not { } co || e.Vehicle is not { } v) return;
        // A melee bot rule may veto the shot before any targeting changes.
        if (HoldFire?.Invoke(e, target) == true) return;
        // Emplacements do not take part in radar or structure targeting.
        if (!v.IsEmplacement)
        {
            co.RadarTarget[v] = target.Vehicle;
            if (target.Vehicle is null && target.Static is { Vehicle: null } aimed) co.StructureTarget[v] = aimed;
            else co.StructureTarget.Remove(v);
        }
        // The target is still recorded when it is dead or the car is unarmed, but nothing fires.
        if (target.Dead || v.Armory is not { } armory) return;

        if (target.Vehicle is { } car)
        {
            // Each weapon must have health, ammo, no per-weapon hold, and pass the combat aim
            // check. Triggers are only set here, never cleared.
            foreach (var w in armory.Weapons)
                if (w.Hp > 0 && w.Ammo > 0 && HoldWeapon?.Invoke(e, w) != true
                    && co.AiShouldFire(v, car, w, e.Ai.FireSkill, e.Ai.FireAccuracy))
                    w.Trigger = true;
        }
        else if (target.Static is { Vehicle: null } st)
        {
            // Structures are not subject to the per-weapon hold rule.
            foreach (var w in armory.Weapons)
                if (w.Hp > 0 && w.Ammo > 0
                    && co.AiShouldFire(v, st, target.Position, target.Rot.Forward, w, e.Ai.FireSkill, e.Ai.FireAccuracy))
                    w.Trigger = true;
        }
    }

    /// <summary>A network melee's bot rule: whether a car holds its fire at a target.</summary>
    public Func<Entity, Entity, bool>? HoldFire { get; set; }

    /// <summary>A network melee's bot rule: whether a car holds one weapon's fire.</summary>
    public Func<Entity, Weapon, bool>? HoldWeapon { get; set; }

    public RoadNetwork? Roads { get; set; }

    public Combat? Combat { get; set; }

    public bool ConsumeArrived(object? actor)
    {
        var e = E(actor);
        // Read once, and cleared so each arrival answers true only once.
        var r = e.Arrived;
        e.Arrived = false;
        return r;
    }

    public bool ConsumeAtFollow(object? actor)
    {
        var e = E(actor);
        var r = e.AtFollow;
        e.AtFollow = false;
        return r;
    }

    /// <summary>Was this tick this FSM tick or the one before?</summary>
    private bool Recent(int tick) => tick == FsmTick || tick == FsmTick - 1;

    public bool ConsumeShot(object? o)
    {
        var e = E(o);
        if (!Recent(e.ShotTick)) return false;
        e.ShotTick = -10;
        return true;
    }

    public bool ConsumeRammed(object? o)
    {
        var e = E(o);
        if (!Recent(e.RammedTick)) return false;
        e.RammedTick = -10;
        return true;
    }

    public bool ConsumeAttacked(object? o)
    {
        var e = E(o);
        if (!Recent(e.AttackedTick)) return false;
        // Consuming the general attack clears the ram and shot flags too, so one hit is not
        // counted again by the narrower queries.
        e.ShotTick = e.RammedTick = e.AttackedTick = -10;
        return true;
    }

    public object? LastAttacker(object? o, int kind)
    {
        var e = E(o);
        return kind == 0 ? e.LastRammer : kind == 1 ? e.LastShooter : e.LastAttacker;
    }

    public bool KilledByPlayer(object? o) => E(o).KilledByPlayer;

    public void SetSkill(object? o, int a, int b)
    {
        foreach (var e in WithExtras(o))
        {
            e.SkillA = a; e.SkillB = b;
            e.Ai.SetSkill(a, b);
        }
    }

    public void SetAggression(object? o, int n)
    {
        // Resetting depth and max attackers here means a later SetMaxAttackers must come after
        // this call.
        foreach (var e in WithExtras(o)) { e.Aggression = n - 1;   // FSM's 1..3 -> 0..2
            e.Depth = -1; e.MaxAttackers = 1; }
    }

    public void SetAvoid(object? o, int? on)
    {
        foreach (var e in WithExtras(o))
            e.Avoid = on is { } n ? n != 0 : !e.Avoid;
    }

    public void SetMaxAttackers(object? o, int n)
    {
        foreach (var e in WithExtras(o)) e.MaxAttackers = n;
    }

    public void SetHeliHeight(object? o, int height)
    {
        // Both the entity and its vehicle must be helicopters; otherwise the call is logged and
        // ignored.
        if (E(o) is not { IsHeli: true, Vehicle.IsHeli: true } e) { Log("FSM - setHeliHeight has been called for something that was not a helicopter"); return; }
        HeliStep.SetHeight(e.Vehicle!, height);
    }

    public void SetArtillery(object? o, int on)
    {
        if (E(o).Vehicle?.Emplacement is { } st) st.Enabled = on;
    }

    public void SetArtilleryRate(object? o, int rate)
    {
        if (E(o).Vehicle?.Emplacement is { } st) st.Rate = rate;
    }

    /// <summary>How a car took its hit.</summary>
    public enum Hit { Ram = 0, Shot = 1, Attacked = 2 }

    /// <summary>Records damage for the FSM's attackedBy* / collision* queries.</summary>
    public void RecordDamage(Entity victim, Entity attacker, Hit kind)
    {
        switch (kind)         // FSM's 0 collision, 1 hit by, 2 attacked
        {
            // The ram or shot slot is set only for that kind; every kind updates the general
            // attacker.
            case Hit.Ram: victim.LastRammer = attacker; victim.RammedTick = FsmTick; break;
            case Hit.Shot: victim.LastShooter = attacker; victim.ShotTick = FsmTick; break;
        }
        victim.LastAttacker = attacker;
        victim.AttackedTick = FsmTick;
        victim.LastDamageTime = Now;
        // The kill is credited only if the victim is already dead when the damage is recorded.
        if (victim.Dead && IsHumanEntity(attacker))
        {
            victim.KilledByPlayer = true;
            // Which seat, in a co-operative game.
            if (Coop?.SeatOf(attacker) is { } by) victim.KillerSeat = by.Index;
        }
    }

    public void CbSay(string sound, object? speaker = null, int priority = 3)
        => Cb.Say(sound, speaker, priority);

    public bool CbEmpty => Cb.Empty;

    public void CbKill() => Cb.Kill();

    /// <summary>
    /// Plays the radio's stop sample.
    /// </summary>
    public void CbStop() => Cb.Say("STOPCBXX", null, 3);
    public void ObjectiveSuccess(int n) => Objectives.Success(n);
    public void ObjectiveFail(int n) => Objectives.Fail(n);
    public void ObjectiveReveal(int n) => Objectives.Reveal(n);

    public void EndMission(bool success, float delay, int failMessage)
        => End = (success, Now + delay, failMessage);

    public float? GroundHeight(float x, float z) => World.Ground.BareHeight(x, z);

    public void Teleport(object? o, Vector3 at, int angleDegrees, float speed)
    {
        var e = E(o);
        // Headings above 179 degrees are taken as negative.
        var heading = angleDegrees > 179 ? angleDegrees - 360 : angleDegrees;
        // The constant is about pi/180 and converts degrees to radians; a heading of 270 becomes
        // -90.
        var rot = Rows.Euler(0f, heading * 0.017445918f, 0f);
        // A static object takes the pose only; the speed is ignored.
        if (e.Vehicle is not { } v) { e.StaticPosition = at; e.StaticRot = rot; return; }
        v.Pos = new Double3(at.X, at.Y, at.Z);
        v.Rot = rot;
        v.Steer = v.Throttle = 0;
        v.Vel = rot.Forward * speed;
        v.Speed = speed;
        v.AngVel = Vector3.Zero;
        // Counts as script driving, so the next order is not treated as a fresh takeover.
        if (IsHumanEntity(e)) _playerDrivenTick = FsmTick;
        if (IsHumanEntity(e)) Moved(e);
        else TeleportExtras(e);
    }

    public DamageModel? Damage { get; set; }

    public void Destroy(object? o)
    {
        var e = E(o);
        // A second destroy is logged and ignored, so death effects do not run twice.
        if (e.Dead) { Log("destroy: " + e.Name + " is already dead"); return; }
        if (e.Vehicle is { } v && Damage is { } d)
        {
            d.Destroy(v);
            // Reverse throttle on the wreck, left as set here.
            v.Throttle = -1f;
            return;
        }
        if (e.Static is { } s && Damage is { } sd) { sd.DestroyStructure(s); return; }
        // With no damage model the object is just flagged dead, with no effects.
        e.Dead = true;
    }

    /// <summary>
    /// Side effects of an entity dying: a car leaves the AI roster, and its CB
    /// speaker falls silent - in a co-operative game, the players' speakers only
    /// once none of them is left alive.
    /// </summary>
    public void Died(Entity e)
    {
        if (e.Vehicle is { } v) World.Ai.Remove(v);
        // A seated player's death is silenced only when the whole team is down, and then every
        // seat's speaker goes quiet together.
        if (Coop is not null && Coop.SeatOf(e) is not null)
        {
            // A mate's death is not the team's: everyone is down only when nobody is left.
            if (!Players.Any())
                foreach (var s in Coop.Seats) Cb.SpeakerDied(s.Entity);
        }
        else Cb.SpeakerDied(e);
    }

    public void StartCar(object? o)
    {
        // Copies start first, recursively; each is a copy, so its own WithExtras adds nothing
        // more.
        foreach (var x in WithExtras(o).Skip(1)) StartCar(x);   // a scaled enemy's copies start too
        var e = E(o);
        if (e.Vehicle is not { } v) return;     // only a vehicle starts
        // A car already running or started is left alone, so restarting never re-ignites it.
        if ((v.Flags & (VehicleFlags.EngineOn | VehicleFlags.Started)) != 0) return;   // only a car that is off starts
        if (Damage is { } d) { d.Ignite(v); }
        // Without a damage model the engine is still turned over.
        else
        {
            v.Flags |= VehicleFlags.EngineOn | VehicleFlags.Started;
            v.Timer = 0f;
        }
        CarStarted?.Invoke(e);
    }

    public void SetLights(object? o, bool on)
    {
        foreach (var e in WithExtras(o)) { e.Lights = on;
            if (e.Vehicle is { } v)
                v.Flags = on ? v.Flags | VehicleFlags.Lights : v.Flags & ~VehicleFlags.Lights;
        }
    }

    public void SetSiren(object? o, bool on)
    {
        foreach (var e in WithExtras(o)) e.Siren = on;
    }

    public void TriggerGate(object? o)
    {
        var e = E(o);
        if (e.Static is not { } st || !st.TriggerGate()) { Log($"triggerGate {e.Name}: no gate"); return; }
        var g = st.Nodes.FirstOrDefault(n => n.Gate is not null)?.Gate;
        Log($"triggerGate {e.Name} at {e.Position.X:0},{e.Position.Z:0}" +
            $"{(g is null ? "" : $" (gate at {g.X:0.00}, target {g.Target:0})")}");
    }

    public void Camera(string op, IReadOnlyList<int> args, IReadOnlyList<object?> objects,
        IReadOnlyList<Vector3> path)
    {
        switch (op.ToLowerInvariant())
        {
            case "pushcam": View.Push(); return;
            case "popcam": View.Pop(); return;
        }
        View.Set(op, args.ToArray(), objects.Select(x => x as Entity).ToArray(), path);
    }

    public bool CameraArrived() => View.ConsumeArrived();

    /// <summary>Remember that the skip key was just polled, and read it.</summary>
    public bool SkipPressed() { SkipPolled = FsmTick; return SkipKey(); }

    public void Control(object? o, int braccel, int steer, int? ebrake, int? reverse)
    {
        var e = E(o);
        var queued = e.Controls.Count > 0;
        // An unset brake or gear carries on from the last queued control, or the car's own.
        var brake = ebrake ?? (queued ? e.Controls.Last().Brake : e.Vehicle?.Handbrake ?? 0);
        var gear = reverse ?? (int)(queued ? e.Controls.Last().Reverse : e.Vehicle?.Gear ?? 1f);
        // Out-of-range values are logged and zeroed.
        if (braccel is < -100 or > 100) { Log($"FSM enqueue braccel {braccel} illigal value"); braccel = 0; }
        if (steer is < -100 or > 100) { Log($"FSM enqueue steer {steer} illigal value"); steer = 0; }
        // The e-brake is 0 or 1.
        if (brake is not (0 or 1)) { Log($"FSM enque e brake {brake} illiagal value"); brake = 0; }
        // The gear is 1 or -1; anything else drives forward.
        var fwd = gear is -1 or 1 ? gear : 1f;
        if (gear is not (-1 or 1)) Log($"FSM enqueue reverse {gear} illigal value");
        e.Controls.Enqueue((braccel * .01f, steer * .01f, fwd, brake));
        // The queue is cleared when the 100th entry goes in, so a runaway script cannot grow it
        // without bound; all pending controls are lost.
        if (e.Controls.Count == 100) { Log("Enqueue caused queue overflow"); e.Controls.Clear(); }
        // New input means the queue is not finished until it drains.
        e.ControlDone = false;
    }

    public void DriveControl(object? o)
    {
        var e = E(o);
        if (e.Vehicle is not { } v) return;
        if (e.Dead)                     // a wreck takes no controls
        {
            // A dead player's car still counts as script-driven for this tick.
            if (IsHumanEntity(e)) _playerDrivenTick = FsmTick;
            return;
        }
        if (e.Controls.TryDequeue(out var c))
        {
            e.ScriptDriven = true;
            // Script controls take the car from the AI for as long as the queue runs.
            World.Ai.Remove(v);
            v.Throttle = c.Braccel; v.Steer = c.Steer;
            v.Gear = c.Reverse; v.Handbrake = c.Brake;
            if (e.Controls.Count == 0) e.ControlDone = true;
            if (IsHumanEntity(e)) { _playerDrivenTick = FsmTick; Moved(e); }
        }
        else
        {
            // Empty queue: levers zeroed, gear forward, the driver idles and the
            // script no longer drives it.
            v.Throttle = v.Steer = 0;
            v.Handbrake = 0;
            v.Gear = 1;
            // Drive state 3 is set with no other explanation; it is left as it stands.
            v.DriveState = 3;
            e.ControlDone = true;
            e.ScriptDriven = false;
        }
    }

    public bool ControlDone(object? o) => E(o).ControlDone;

    public void PlayMovie(string name) => Movie?.Invoke(name);

    /// <summary>
    /// Raised when a script salvages to the named file.
    /// </summary>
    public event Action<string>? Salvaged;
    public void Salvage(string file) => Salvaged?.Invoke(file);

    /// <summary>
    /// Line of sight between two entities: is there ground or anything solid
    /// between their centres.
    /// </summary>
    public bool CanSee(object? a, object? b)
    {
        var from = E(a).Position + new Vector3(0, 1.5f, 0);
        var to = E(b).Position + new Vector3(0, 1.5f, 0);
        // Ground is sampled about every 5 units, with at least 2 steps; the endpoints are not
        // tested.
        var steps = System.Math.Max(2, (int)(Vector3.Distance(from, to) / 5f));
        for (var i = 1; i < steps; i++)
        {
            var p = Vector3.Lerp(from, to, i / (float)steps);
            // A sample under the terrain blocks the view; only terrain heights are compared.
            if (p.Y < World.Ground.BareHeight(p.X, p.Z)) return false;
        }
        // Without static geometry, terrain alone decides.
        if (World.Ground is not IHasStatics sc) return true;
        var d = to - from;
        foreach (var s in sc.World.Objects)
            // The target's own static and cars' statics do not block.
            if (s.Solid && s.Vehicle is null && !ReferenceEquals(s, E(b).Static) && s.Polys.Count > 0
                && StaticWorld.RayMesh(s.Polys, from, d, 1f).Item2 is not null)
                return false;
        return true;
    }
}
