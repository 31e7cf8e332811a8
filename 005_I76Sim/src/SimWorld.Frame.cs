using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Math;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;

namespace I76.Sim;

/// <summary>A mission's vehicles; resolves their inter-car contacts as a group each tick.</summary>
public sealed partial class SimWorld
{
    public SimWorld(IGround ground, CrtRand rand)
    {
        Ground = ground;
        Rand = rand;
        Vehicles = new List<Vehicle>();
        Humans = new List<Vehicle>();
        // The step is set to expect contacts from outside it, because pair contacts are resolved
        // by this world, not by the step.
        Step = new VehicleStep(ground, rand) { ExternalContacts = true };
        Ai = new Dictionary<Vehicle, (AiBlock, Func<Vehicle, Vector3?>)>();
        // The chase camera's standard range.
        CameraRange = 600f * MathF.Sqrt(2f);
    }

    public IGround Ground { get; }
    public CrtRand Rand { get; }
    public List<Vehicle> Vehicles { get; }
    /// <summary>The car the player drives; null when the mission has no
    /// player vehicle.</summary>
    public Vehicle? Player { get; set; }
    /// <summary>The mission's humans besides <see cref="Player"/>.</summary>
    public List<Vehicle> Humans { get; }
    /// <summary>Whether v is one of the mission's humans — the viewpoint or one of the others.</summary>
    public bool IsHuman(Vehicle v) => ReferenceEquals(v, Player) || Humans.Contains(v);
    /// <summary>Co-op mission: the other humans are player-side too.</summary>
    public bool Coop { get; set; }
    /// <summary>Whether v is player-side: the player's car or, in co-op, one
    /// of the other humans.</summary>
    public bool IsPlayerSide(Vehicle? v) =>
        v != null && (ReferenceEquals(v, Player) || (Coop && Humans.Contains(v)));
    public VehicleStep Step { get; }
    /// <summary>Computer drivers by vehicle: its AI block and an optional destination (null → no drive).</summary>
    public Dictionary<Vehicle, (AiBlock Ai, Func<Vehicle, Vector3?> Destination)> Ai { get; }
    /// <summary>Called with each half of a car-on-car contact, for a solver outside this world.</summary>
    public Action<Vehicle, Vehicle, Contact>? CarContact { get; set; }
    /// <summary>Marks a vehicle stepped outside this world's simulation (a remote player's car): it still takes contacts here, but <see cref="ExternalFrame"/> moves it.</summary>
    public Func<Vehicle, bool>? External { get; set; }
    /// <summary>The helicopter damage model, supplied by the host.</summary>
    public IHeliDamage? HeliDamage { get; set; }

    // At rest on every axis.
    private static bool Still(Vehicle v) =>
        v.Vel.X * v.Vel.X < 1e-8f && v.Vel.Y * v.Vel.Y < 1e-8f && v.Vel.Z * v.Vel.Z < 1e-8f;

    /// Steps an externally-driven vehicle each frame — supplied by the host.
    public Action<Vehicle, float>? ExternalFrame { get; set; }
    /// Seconds of world time — advanced by the frame delta on each Frame call.
    public float Time { get; set; }

    // A downed helicopter is inert: it takes no contacts.
    private static bool Crashed(Vehicle v) => v.IsHeli && (v.Flags & VehicleFlags.Dead) != 0;

    /// Runs one frame: the computer drivers steer, the contacts are resolved, and every vehicle is stepped.
    public void Frame(float frameDelta)
    {
        // The clock advances before anything is stepped, so gate timers and drivers see this
        // frame's time.
        Time += frameDelta;
        // The statics' gate timers run on the world clock.
        if (Ground is IHasStatics timed)
            timed.World.TickGates(frameDelta);
        // Computer drivers point their cars at their destinations; without
        // one, the throttle is pulled back and the wheels are straight.
        foreach (var (v, (ai, destination)) in Ai)
        {
            // The traction limit is taken on the far or full terms, whichever the car will be
            // stepped on this frame.
            if (destination(v) is { } goal)
                AiDriver.DriveTo(v, ai, Ground, goal, ai.CommandSpeed, frameDelta, 6f, tractionLimit: m => Step.TractionLimit(v, m, IsFar(v)));
            else { v.Throttle = -1f; v.Steer = 0f; }
        }
        // Each car meets the cars after it in the list, then the ground.
        // Wrecks, downed helicopters and emplacements take neither; a
        // helicopter at rest takes no ground contacts.
        for (int i = 0; i < Vehicles.Count; i++)
        {
            var a = Vehicles[i];
            // Starting j at i + 1 tests each unordered pair once, so a contact is never counted
            // twice.
            for (int j = i + 1; j < Vehicles.Count; j++)
            {
                if (a.Wreck || Vehicles[j].Wreck || Crashed(a) || Crashed(Vehicles[j])
                    || a.IsEmplacement || Vehicles[j].IsEmplacement)
                    continue;
                PairContacts(a, Vehicles[j], frameDelta);
            }
            // Ground contacts come after the car's pair tests, so they are resolved with the
            // car-on-car record already written.
            if (!a.Wreck && !Crashed(a) && !a.IsEmplacement && (!a.IsHeli || !Still(a)))
                Step.StaticContacts(a, frameDelta, External?.Invoke(a) ?? false);
        }
        // Then every live vehicle is stepped: externally, as a helicopter,
        // on the cheap far pass, or in full.
        foreach (var v in Vehicles)
            if (!v.Wreck && !v.IsEmplacement)
            {
                // External is asked once more here; it is not cached, so it is expected to answer
                // the same way through the frame.
                if (External?.Invoke(v) ?? false)
                    ExternalFrame?.Invoke(v, frameDelta);
                else
                {
                    bool player = IsHuman(v);
                    if (v.Heli is { } heli)
                    {
                        // The frame's contacts are handed to the helicopter
                        // and the record is cleared.
                        heli.Touched |= v.Rec.Hit;
                        v.Rec.Clear();
                        HeliStep.Frame(v, Ground, frameDelta, player, HeliDamage);
                    }
                    else if (IsFar(v))
                        FarFrame(v, frameDelta, player); // out of sight: on the cheap terms
                    else
                        Step.Frame(v, frameDelta, player);
                }
            }
    }

    /// One car's share of Frame: its pair contacts against the other listed
    /// cars, writing only its own record, then its ground contacts and its
    /// step.
    public void FrameOne(Vehicle v, float frameDelta, IReadOnlyList<Vehicle> cars)
    {
        if (v.Wreck || Crashed(v) || v.IsEmplacement)
            return;
        // The flag turns true once v has been passed in the list; a car after v is then b and a
        // car before it is a. This matches the pairing Frame uses, with v as a only against later
        // cars.
        bool mine = false;
        foreach (var u in cars)
        {
            if (ReferenceEquals(u, v)) { mine = true; continue; }
            if (u.Wreck || Crashed(u) || u.IsEmplacement)
                continue;
            // The list's order decides which side of the pair the car is.
            if (mine) PairContacts(v, u, frameDelta, oneSided: v);
            else PairContacts(u, v, frameDelta, oneSided: v);
        }
        // Unlike Frame, the wreck, crash and emplacement tests are not repeated here; the early
        // return already covers them.
        if (!v.IsHeli || !Still(v))
            Step.StaticContacts(v, frameDelta, External?.Invoke(v) ?? false);
        if (External?.Invoke(v) ?? false)
            ExternalFrame?.Invoke(v, frameDelta);
        else if (v.Heli is { } heli)
        {
            heli.Touched |= v.Rec.Hit;
            v.Rec.Clear();
            HeliStep.Frame(v, Ground, frameDelta, IsHuman(v), HeliDamage);
        }
        else if (IsFar(v))
            FarFrame(v, frameDelta, IsHuman(v));
        else
            Step.Frame(v, frameDelta, IsHuman(v));
    }

    /// <summary>Which viewpoints keep cars on the full pass; see
    /// <see cref="IsFar"/>.</summary>
    public FarPolicy Far { get; set; }
    // A script camera; while active, its eye counts as a viewpoint.
    public ScriptCamera? Scene { get; set; }
    /// The chase camera's range — with 25 added, the far pass's horizon.
    public float CameraRange { get; set; }
    /// <summary>
    /// The cheap step is taken to ignore the terrain, so the car is carried over the ground's rise
    /// or fall. For example, if the ground rises from 10 to 13 over the move, Y gains 3.
    /// </summary>
    private void FarFrame(Vehicle v, float frameDelta, bool player)
    {
        // Under an active script camera a far car keeps its height above the
        // bare ground: the change in ground height over the move is added.
        var scene = Scene;
        bool held = scene?.Active == true;
        // Without an active script camera the height is not sampled at all, which saves two ground
        // queries.
        double preY = held ? Ground.BareHeight(v.Pos.X, v.Pos.Z) : 0;
        Step.CheapFrame(v, frameDelta, player);
        if (held)
            v.Pos = new Double3(v.Pos.X,
                v.Pos.Y + Ground.BareHeight(v.Pos.X, v.Pos.Z) - preY, v.Pos.Z);
    }

    /// Whether v is past the far horizon — the camera range plus 25 units —
    /// from the player, from every human and from an active script camera's
    /// eye. With no player, only the <c>Humans</c> policy counts a car far.
    public bool IsFar(Vehicle v)
    {
        // With the standard range of 600·√2, about 848.5, the horizon is about 873.5 units.
        float radius = 25f + CameraRange;
        bool Near(Vector3 p) => (v.Pos.ToVector3() - p).LengthSquared() <= radius * radius;
        var player = Player;
        if (player != null && Near(player.Pos.ToVector3())) return false;
        foreach (var h in Humans)
            if (Near(h.Pos.ToVector3())) return false;
        var scene = Scene;
        if (scene != null && scene.Active && Near(scene.Eye)) return false;
        // Near to no one: with a player, the car is far. With no player, it is far only under the
        // Humans policy, so without a player every other policy keeps cars on the full pass.
        return Far == FarPolicy.Humans || Player != null;
    }

    /// <summary>Tests a car pair. It first checks the spheres' swept bounds,
    /// then their closest approach within the tick, then the boxes in both
    /// orders. With <paramref name="oneSided"/> only that car's record is
    /// written and no hook runs.</summary>
    private void PairContacts(Vehicle a, Vehicle b, float dt, Vehicle? oneSided = null)
    {
        var (ca, ra) = Sphere(a);
        var (cb, rb) = Sphere(b);
        // The spheres' footprints swept over the tick, on the ground plane.
        float aMinX = MathF.Min(ca.X, ca.X + a.Vel.X * dt) - ra;
        float aMaxX = MathF.Max(ca.X, ca.X + a.Vel.X * dt) + ra;
        float aMinZ = MathF.Min(ca.Z, ca.Z + a.Vel.Z * dt) - ra;
        float aMaxZ = MathF.Max(ca.Z, ca.Z + a.Vel.Z * dt) + ra;
        float bMinX = MathF.Min(cb.X, cb.X + b.Vel.X * dt) - rb;
        float bMaxX = MathF.Max(cb.X, cb.X + b.Vel.X * dt) + rb;
        float bMinZ = MathF.Min(cb.Z, cb.Z + b.Vel.Z * dt) - rb;
        float bMaxZ = MathF.Max(cb.Z, cb.Z + b.Vel.Z * dt) + rb;
        // The swept boxes cover the start and end of the tick, so a car moving fast in one tick is
        // not missed.
        if (aMaxX < bMinX || bMaxX < aMinX || aMaxZ < bMinZ || bMaxZ < aMinZ)
            return;
        // If both cars are nearly still, they cannot close on each other, so the box tests are
        // skipped.
        if (a.Vel.LengthSquared() < 3e-8f && b.Vel.LengthSquared() < 3e-8f)
            return; // two parked cars never meet
        // The spheres' closest approach within the tick.
        var relVel = a.Vel - b.Vel;
        var toBMinusA = cb - ca;
        float relVelSq = relVel.LengthSquared();
        // For an almost zero relative velocity the whole tick is used. Otherwise a negative time
        // means the cars are moving apart, and the gap now is checked instead.
        float tAppr = relVelSq < 1e-4f ? dt : Vector3.Dot(relVel, toBMinusA) / relVelSq;
        if (tAppr > dt) tAppr = dt;
        if ((tAppr > 0f ? toBMinusA - relVel * tAppr : toBMinusA).LengthSquared() > (ra + rb) * (ra + rb))
            return;

        var flat = BoxVsBox(a, b, dt);
        Contact r0, r1;
        bool flipped = false;
        // The eight-point sweep only catches p's points entering q's box, so the second order
        // catches q's corners entering a.
        if (flat is not null)
            (r0, r1) = flat.Value;
        else if (BoxVsBox(b, a, dt) is { } other)
        {
            (r1, r0) = other; // the other orientation: r0 still rides a
            flipped = true;
        }
        else
            return;
        if (oneSided != null)
        {
            // In the one-sided case only v's record is written, so a parallel FrameOne on the
            // other car writes the other record.
            if (ReferenceEquals(oneSided, a)) a.Rec = r0; else b.Rec = r1;
            return;
        }
        // The hook order follows the box order that found the hit, so the solver first sees the
        // side whose corner struck.
        if (flipped)
        {
            b.Rec = r1; a.Rec = r0;
            CarContact?.Invoke(b, a, b.Rec);
            CarContact?.Invoke(a, b, a.Rec);
        }
        else
        {
            a.Rec = r0; b.Rec = r1;
            CarContact?.Invoke(a, b, a.Rec);
            CarContact?.Invoke(b, a, b.Rec);
        }
    }

    /// <summary>
    /// Sweeps eight points of p's box through q's box over the tick. The
    /// points are the corners and edge midpoints at mid height. The earliest
    /// hit gives both halves of one contact, the first for p and the second
    /// for q.
    /// </summary>
    private static (Contact byP, Contact byQ)? BoxVsBox(Vehicle p, Vehicle q, float dt)
    {
        // The outline of p's box at its mid height.
        float cy = (p.BoxY[1] + p.BoxY[3]) / 2, cx = (p.BoxX[0] + p.BoxX[3]) / 2, cz = (p.BoxZ[0] + p.BoxZ[3]) / 2;
        float xa = p.BoxX[0], xb = p.BoxX[3], za = p.BoxZ[0], zb = p.BoxZ[3];
        var pSizes = new[]
        {
            new Vector3(xa, cy, za), new Vector3(cx, cy, za), new Vector3(xb, cy, za),
            new Vector3(xb, cy, cz), new Vector3(xb, cy, zb), new Vector3(cx, cy, zb),
            new Vector3(xa, cy, zb), new Vector3(xa, cy, cz),
        };
        Vector3 qMin = new(q.BoxX[0], q.BoxY[1], q.BoxZ[0]), qMax = new(q.BoxX[3], q.BoxY[3], q.BoxZ[3]);
        var pCom = p.Pos.ToVector3();
        var qCom = q.Pos.ToVector3();
        float best = float.MaxValue;
        (Contact, Contact)? result = null;
        foreach (var cp in pSizes)
        {
            var worldP = pCom + p.Rot.ToWorld(cp);
            // The point's velocity is the body velocity plus the spin term, written here as cp ×
            // AngVel, in that operand order.
            var velP = p.Vel + p.Rot.ToWorld(Vector3.Cross(cp, p.AngVel));
            var pLocal = q.Rot.ToLocal(worldP - qCom);
            var vLocal = q.Rot.ToLocal(velP - q.Vel);
            var slab = Slab(pLocal, vLocal, qMin, qMax, dt);
            // Only an earlier entry replaces the hit, so the first point to enter gives the
            // contact.
            if (slab is null || slab.Value.t >= best)
                continue;
            best = slab.Value.t;
            var normal = q.Rot.ToWorld(slab.Value.normal);
            Contact byP = new()
            {
                Hit = true, Other = q, OtherMass = q.P.Mass, OtherVel = q.Vel,
                T = slab.Value.t, C = cp, RelVel = q.Vel - velP, N = normal,
            };
            Contact byQ = new()
            {
                Hit = true, Other = p, OtherMass = p.P.Mass, OtherVel = p.Vel,
                T = slab.Value.t, C = pLocal + vLocal * slab.Value.t, RelVel = velP - q.Vel, N = -normal,
            };
            result = (byP, byQ);
        }
        return result;
    }

    private static (float t, Vector3 normal)? Slab(Vector3 p, Vector3 v, Vector3 min, Vector3 max, float dt)
    {
        float low = float.MinValue, high = float.MaxValue;
        Vector3 normal = default;
        foreach (int axis in new[] { 0, 2, 1 }) // X, Z, then Y: on a tie a wall's normal wins over the floor's.
        {
            float pa = axis == 1 ? p.Y : axis == 0 ? p.X : p.Z;
            float va = axis == 1 ? v.Y : axis == 0 ? v.X : v.Z;
            float l = axis == 1 ? min.Y : axis == 0 ? min.X : min.Z;
            float h = axis == 1 ? max.Y : axis == 0 ? max.X : max.Z;
            // With almost no motion along an axis the point must already lie within that slab, or
            // it never enters.
            if (MathF.Abs(va) < 1e-8f)
            {
                if (pa < l || pa > h) return null;
                continue;
            }
            float t0 = (l - pa) / va, t1 = (h - pa) / va;
            float a = MathF.Min(t0, t1), b = MathF.Max(t0, t1);
            // The latest entry of all the slabs is the true entry time, and its axis gives the
            // face normal.
            if (a > low)
            {
                low = a;
                normal = axis == 0 ? new Vector3(-MathF.Sign(va), 0, 0)
                    : axis == 1 ? new Vector3(0, -MathF.Sign(va), 0) : new Vector3(0, 0, -MathF.Sign(va));
            }
            high = MathF.Min(high, b);
        }
        // An entry before the tick (a point already inside) or after dt does not count as a hit.
        return low <= high && high >= 0f && low >= 0f && low <= dt ? (low, normal) : null;
    }

    /// <summary>
    /// A vehicle's bounding sphere. Its centre is the box's centre placed in
    /// the world. Its radius is the distance to the furthest corner plus a
    /// small margin.
    /// </summary>
    private static (Vector3 centre, float radius) Sphere(Vehicle v)
    {
        var ourSize = new Vector3((v.BoxX[0] + v.BoxX[3]) / 2, (v.BoxY[1] + v.BoxY[3]) / 2, (v.BoxZ[0] + v.BoxZ[3]) / 2);
        float radius = 0;
        foreach (float x in new[] { v.BoxX[0], v.BoxX[3] })
            foreach (float y in new[] { v.BoxY[1], v.BoxY[3] })
                foreach (float z in new[] { v.BoxZ[0], v.BoxZ[3] })
                    radius = MathF.Max(radius, Vector3.Distance(ourSize, new Vector3(x, y, z)));
        // The 0.1 margin keeps the sphere from rejecting pairs that only touch at the boxes'
        // corners.
        return (v.Pos.ToVector3() + v.Rot.ToWorld(ourSize), radius + 0.1f);
    }

}
