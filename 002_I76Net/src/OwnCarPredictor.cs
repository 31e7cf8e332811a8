using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Sim.Collision;
using I76.Sim.Math;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Net;

/// <summary>A ring of the last ten ping samples; <see cref="Low"/> is the smallest one held.</summary>
public sealed class PingWindow
{
    public const int Size = 10;
    private readonly int[] _samples = new int[Size];
    private int _count, _next;

    /// <summary>
    /// Oldest sample is overwritten once ten are held.
    /// </summary>
    public void Add(int ms) { _samples[_next] = ms; _next = (_next + 1) % Size; if (_count < Size) _count++; }
    /// <summary>
    /// Zero when no sample has been added.
    /// </summary>
    public int Low => _count == 0 ? 0 : _samples.Take(_count).Min();
}

/// <summary>
/// Predicts the local player's own <see cref="Vehicle"/>: runs its own <see cref="Driver"/> against its own input so the car
/// reacts the tick it is keyed, then reconciles against the server's snapshot when a state lands, replaying every input the
/// server has not yet answered. Other cars are placed along their snapshot velocity for the prediction to run against.
/// </summary>
public sealed class OwnCarPredictor
{
    private const int Ring = 256;
    private readonly MeleeClient _client;
    private Driver _driver;

    private readonly CarInput[] _inputs = new CarInput[Ring];
    private readonly OwnMotion[] _predicted = new OwnMotion[Ring];
    private readonly uint[] _predictedTick = new uint[Ring];
    // Up to four distinct outcomes per tick, keyed by their hash, for matching the server's echo.
    private readonly List<(uint Hash, OwnMotion M)>[] _hashed = Enumerable.Range(0, Ring).Select(_ => new List<(uint, OwnMotion)>(2)).ToArray();
    private uint _lastInput;	// the newest tick with an input recorded; the simulation has run to it
    private uint _reconciled;	// the newest snapshot tick whose result was applied
    private long _offset;	// server tick minus the acknowledged input tick
    // The slow profile in force at the reconciled tick, handed to each restore.
    private OwnMotion.SlowMotion _slow;

    private readonly PredictDamage _damage;
    private readonly List<Vehicle> _order = new();
    private readonly Dictionary<int, Vehicle> _ghosts = new();		// stand-ins for the other cars, rebuilt from each snapshot
    private readonly List<(Vehicle Ghost, Double3 Pos, Vector3 Vel, uint Tick)> _moving = new();

    // The smoothing carry: what the reconciles moved the car by that is still to be eased out, decaying with SmoothSeconds.
    private Vector3 _posOffset;
    private Quaternion _rotOffset;

    public OwnCarPredictor(ClientWorld world, MeleeClient client, bool fire = true)
    {
        World = world;
        _client = client;
        _damage = new PredictDamage(world.Setup.Damage);
        Shots = fire ? new OwnShots(world) : null;
        // The mirror leaves the own car's shots and clicks to the prediction.
        world.Prediction = this;
        world.OwnShots = Shots;
    }

    /// <summary>The rounds the local player fired, reconciled together with the car.</summary>
    public OwnShots Shots { get; }

    public ClientWorld World { get; }
    public bool Ready { get; private set; }

    /// <summary>The pose before and after the newest predicted tick, which <see cref="Pose"/> interpolates between.</summary>
    public Rows PrevRot { get; private set; }
    public Rows Rot { get; private set; }
    public Double3 PrevPos { get; private set; }
    public Double3 Pos { get; private set; }

    private Vehicle Car => World.Own?.Vehicle;

    public float SmoothSeconds { get; set; }
    public double SnapDistance { get; set; }
    public float SnapRadians { get; set; }
    public double Tolerance { get; set; }

    public int Reconciles, Compared, Corrections, Inexact, Snaps, Confirmed, Unresolved;
    public double LastError, MaxError, SumError;
    public double LastCorrection;

    /// <summary>Fires with the tick, the error and whether the prediction matched exactly, for each measured reconcile.</summary>
    public event Action<uint, double, bool> OnCompare;

    private Driver EnsureDriver()
    {
        var c = Car;
        if (c == null)
            return null;
        if (_driver?.Car != c)
        {
            if (_driver != null)
                World.Session.RemoveDriver(_driver);
            _driver = World.Session.AddDriver(c);
        }
        return _driver;
    }

    /// <summary>Runs one tick of the prediction: stores the input for later replay, steps the car, and keeps the result comparable.</summary>
    public void Step(uint tick, CarInput input)
    {
        _inputs[tick % Ring] = input;
        _lastInput = tick;
        if (!Ready || EnsureDriver() == null)
            return;

        PrevRot = Rot;
        PrevPos = Pos;
        StepOne(tick, true);
        Rot = Car.Rot;
        Pos = Car.Pos;
    }

    /// <summary>One tick of prediction at <paramref name="k"/>: the shared step, the fire or weapon selection, and the captured motion and its hash.</summary>
    private void StepOne(uint k, bool fresh)
    {
        // Maps the input tick onto the server's clock; the minus one matches PresentTick.
        int ticks = (int)(k + (ulong)_offset - 1);
        PlaceGhosts(ticks);
        // A null end tick stays null through the cast.
        World.Session.NetEndTick = (int?)_client.EndTick;
        _damage.Fresh = fresh;
        int before = World.Setup.Damage.Events.Count;
        World.Session.PredictTick(_driver, _inputs[k % Ring], ticks, _order, _damage, fresh);
        // A command's damage (a self-destruct) goes to the world's model, not to _damage; like the step's, it is the
        // server's to report, else each replay of the input blew the car up again.
        for (int i = World.Setup.Damage.Events.Count - 1; i >= before; i--)
            if (World.Setup.Damage.Events[i] is not (I76.Sim.Damage.IgnitionStarted or I76.Sim.Damage.EngineStarted or I76.Sim.Damage.EngineStopped)) World.Setup.Damage.Events.RemoveAt(i);
        var shots = Shots;
        if (shots != null)
        {
            shots.Tick = k;
            var combat = World.Setup.Combat;
            int events = combat.Events.Count, rounds = combat.PredictedRounds.Count;
            World.Session.PredictFire(_driver, fresh);
            // A fresh tick's rounds wait, each with the weapon that fired it, for the server's count.
            if (fresh)
                foreach (var (shot, round) in combat.Events.Skip(events).OfType<ShotFired>().Zip(combat.PredictedRounds.Skip(rounds)))
                    shots.OnShot(shot.Weapon, round);
        }
        else
            World.Session.PredictSelect(_driver, fresh);
        // Captured after fire and selection so the hash covers the whole tick's outcome.
        var m = OwnMotion.Capture(Car, _driver, false);
        _predicted[k % Ring] = m;
        // A slot that described an older tick no longer answers for this one.
        if (_predictedTick[k % Ring] != k)
            _hashed[k % Ring].Clear();
        _predictedTick[k % Ring] = k;
        uint hash = OwnMotion.Hash(m.Key());
        var list = _hashed[k % Ring];
        // Replays that reach the same outcome are kept once; beyond four distinct ones the oldest
        // goes.
        if (!list.Exists(x => x.Hash == hash))
        {
            if (list.Count >= 4)
                list.RemoveAt(0);
            list.Add((hash, m));
        }
        // The hash lets the server answer with a short echo instead of the full motion.
        _client.ReportMotion(k, hash);
    }

    /// <summary>What this car was at the tick the echoed hash names, or null if that tick is not held any more.</summary>
    private OwnMotion Hashed(uint tick, ushort echo)
    {
        if (_predictedTick[tick % Ring] != tick)
            return null;
        foreach (var (h, m) in _hashed[tick % Ring])
            if ((ushort)h == echo)
                return m;
        return null;
    }

    /// <summary>Reconciles against the newest snapshot this car has not been corrected to.</summary>
    public void Reconcile()
    {
        var snaps = _client.Snapshots;
        if (snaps.Count == 0)
            return;
        var s = snaps.Values[^1];
        // A state that answers none of this car's inputs (a new host's, before its first input
        // arrives) has nothing to replay onto: a running prediction waits for one that does.
        if (s.Tick <= _reconciled || (s.Motion == null && s.MotionEcho == null) || Ready && s.AckedInput == 0 || EnsureDriver() == null)
            return;
        var serverCar = s.Own;
        if (serverCar != null && serverCar.Epoch != World.OwnEpoch)
        {
            // Older than the current spawn: a snapshot already superseded, skipped for good.
            if ((byte)(serverCar.Epoch - World.OwnEpoch) >= 128)
                _reconciled = s.Tick;
            // A newer epoch is left unreconciled so it is tried again once the spawn catches up.
            return;
        }
        var acked = s.AckedInput;
        OwnMotion expected = s.Motion;
        if (expected == null)
        {
            // An echo answers for the tick it names: adopted only when that tick's own outcome hashes to it.
            expected = Hashed(acked, s.MotionEcho.Value);
            if (expected == null)
            {
                // An unmatched echo is consumed and a full motion requested.
                _reconciled = s.Tick;
                Unresolved++;
                _client.NeedExact = true;
                return;
            }
            Confirmed++;
        }
        else
            _client.NeedExact = false;
        Vehicle car = Car;
        _reconciled = s.Tick;
        Reconciles++;
        var standing = s.Slow ?? s.Motion?.Slow;
        if (standing != null)
            _slow = standing;

        // Measured on the car as predicted for the acknowledged tick against the server's outcome for it, before the
        // reply is applied.
        if (Ready && acked > 0 && _predictedTick[acked % Ring] == acked && _predicted[acked % Ring] is { } p)
        {
            double error = p.Distance(expected);
            bool exact = p.Key().AsSpan().SequenceEqual(expected.Key());
            Compared++;
            if (!exact)
                Inexact++;
            if (error > Tolerance)
                Corrections++;
            LastError = error;
            MaxError = Math.Max(MaxError, error);
            SumError += error;
            OnCompare?.Invoke(acked, error, exact);
        }

        var priorRot = Rot;
        var priorPos = Pos;
        int priorGen = car.NetGeneration;
        bool wasReady = Ready;
        // Shots are reconciled before the car state is overwritten.
        Shots?.Reconcile(s, car);
        foreach (var cs in s.Cars)
        {
            if (cs.Serial == World.OwnSerial)
            {
                cs.ApplyTo(car);
                break;
            }
        }
        s.Own?.ApplyTo(car, World.Setup.Combat, World.Car);
        // The fire block is adopted after the own-car block.
        if (Shots != null)
            s.Fire?.ApplyTo(car);
        // The server's motion goes in last so it wins over the blocks applied before it.
        expected.ApplyTo(car, _driver, _slow, World.Car, World.Structure);
        // Must be set before the replay, which derives server ticks from it.
        _offset = (long)s.Tick - acked;
        // Ghosts are rebuilt before the replay so the replayed ticks run against them.
        BuildGhosts(s);
        // From the first state on the prediction, not the snapshots, places the own car.
        World.Predicted = Ready = true;

        // Inputs older than the ring holds cannot be replayed: then nothing is.
        uint first = acked + 1, to = _lastInput;
        // A gap of 255 or more would read slots overwritten by newer inputs, so the replay is
        // skipped.
        if (to >= first && to - acked >= Ring - 1)
            first = to + 1;
        // The pose before the replay's last tick is what the picture interpolates from.
        Rows prepRot = car.Rot;
        Double3 prepPos = car.Pos;
        for (uint k = first; k <= to && to >= first; k++)
        {
            if (k == to)
            {
                prepRot = car.Rot;
                prepPos = car.Pos;
            }
            StepOne(k, false);
        }
        PrevRot = prepRot;
        PrevPos = prepPos;
        Rot = car.Rot;
        Pos = car.Pos;

        // Prior minus new: adding this to the drawn pose puts it back where it was, and the carry
        // then decays to zero.
        var correction = new Vector3((float)(priorPos.X - Pos.X), (float)(priorPos.Y - Pos.Y), (float)(priorPos.Z - Pos.Z));
        Quaternion before = ToQuat(priorRot), after = ToQuat(Rot);
        // The absolute dot treats q and -q as one rotation; the clamp guards rounding above 1.
        float angle = 2f * MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(before, after)), 0f, 1f));
        // The first reconcile has no earlier pose to measure against.
        LastCorrection = wasReady ? correction.Length() : 0f;
        // A new generation, the first state or a large jump snaps with no carry.
        if (!wasReady || priorGen != car.NetGeneration || correction.Length() > SnapDistance || angle > SnapRadians)
        {
            if (wasReady)
                Snaps++;
            _posOffset = Vector3.Zero;
            _rotOffset = Quaternion.Identity;
            if (!wasReady)
            {
                PrevRot = Rot;
                PrevPos = Pos;
            }
        }
        else if (LastCorrection > 0 || angle > 0)
        {
            // Carry what the correction moved, so the drawn car eases over instead of jumping.
            _posOffset += correction;
            // The rotation carry likewise holds the step from the new pose back to the old,
            // composed with what is still held.
            _rotOffset = Quaternion.Normalize(Quaternion.Concatenate(Quaternion.Concatenate(Quaternion.Inverse(after), before), _rotOffset));
        }
    }

    /// <summary>
    /// Updates the shots' round trip and sweep, and decays the smoothing carry exponentially over <see cref="SmoothSeconds"/>,
    /// zeroing it once it is negligible. The predicted pose itself is left untouched.
    /// </summary>
    public void Smooth(double dt)
    {
        if (Shots is { } shots)
        {
            shots.Rtt = _client.Rtt / 1000.0;
            shots.Sweep(World.Delay);
        }
        // Zero or negative SmoothSeconds drops the carry at once; otherwise 0.1 s over 0.1 s keeps
        // e^-1, about 37%.
        float decay = SmoothSeconds <= 0f ? 0f : MathF.Exp(-(float)dt / SmoothSeconds);
        _posOffset *= decay;
        _rotOffset = Quaternion.Slerp(Quaternion.Identity, _rotOffset, decay);
        if (_posOffset.LengthSquared() < 1e-8f)
            _posOffset = Vector3.Zero;
    }

    /// <summary>The pose to draw the local car at: interpolated between the last two predicted poses (rotation through the
    /// orthonormal repair), plus the smoothing carry still held.</summary>
    public (Rows Rot, Double3 Pos) Pose(float alpha)
    {
        // Lerped rows are not orthonormal, so they are repaired before conversion and the rotation
        // carry is added.
        Quaternion q = Quaternion.Normalize(Quaternion.Concatenate(ToQuat(Orthonormal(new Rows(
            Vector3.Lerp(PrevRot.Right, Rot.Right, alpha),
            Vector3.Lerp(PrevRot.Up, Rot.Up, alpha),
            Vector3.Lerp(PrevRot.Forward, Rot.Forward, alpha)))), _rotOffset));
        var p = new Double3(
            L(PrevPos.X, Pos.X, alpha) + _posOffset.X,
            L(PrevPos.Y, Pos.Y, alpha) + _posOffset.Y,
            L(PrevPos.Z, Pos.Z, alpha) + _posOffset.Z);
        return (ToRows(q), p);
    }

    /// <summary>The present as a server tick, fractional part = the presentation phase: what interpolates the other cars so
    /// they step the same clock this car does.</summary>
    public double PresentTick(float alpha) => _lastInput + (long)_offset - 1 + alpha;

    /// <summary>Rebuilds the order of cars the prediction steps: this car, and a stand-in for each other car copied from its
    /// shadow and set to the snapshot's state.</summary>
    private void BuildGhosts(Snapshot s)
    {
        _order.Clear();
        _moving.Clear();
        var seen = new HashSet<int>();
        foreach (var cs in s.Cars)
        {
            if (cs.Serial == World.OwnSerial)
            {
                _order.Add(Car);
                continue;
            }
            var shadow = World.Car(cs.Serial);
            if (shadow == null)
                continue;
            if (!_ghosts.TryGetValue(cs.Serial, out var g))
                _ghosts[cs.Serial] = g = new Vehicle();
            FieldCopy.Into(shadow, g);
            g.Pos = cs.Pos; g.Rot = cs.Rot; g.Vel = cs.Vel; g.AngVel = cs.AngVel;
            g.Flags = cs.Flags; g.Wreck = cs.Wreck; g.Speed = cs.Speed;
            g.P = shadow.P;
            _order.Add(g);
            // A zero sample tick means the car state was sampled at the snapshot's own tick.
            _moving.Add((g, cs.Pos, cs.Vel, cs.SampleTick == 0 ? s.Tick : cs.SampleTick));
            seen.Add(cs.Serial);
        }
        foreach (int k in _ghosts.Keys.Where(k => !seen.Contains(k)).ToList())
            _ghosts.Remove(k);
    }

    /// <summary>Moves each stand-in along its snapshot velocity to the tick about to be simulated.</summary>
    private void PlaceGhosts(int tick)
    {
        foreach (var (ghost, pos, vel, sampleTick) in _moving)
        {
            double dt = (tick - (long)sampleTick) * World.Session.TickSeconds;
            ghost.Pos = new Double3(pos.X + vel.X * dt, pos.Y + vel.Y * dt, pos.Z + vel.Z * dt);
        }
    }

    private static Rows Orthonormal(Rows r)
    {
        var f = Vector3.Normalize(r.Forward);
        // Forward is kept as given; up is rebuilt from it and the right vector.
        var right = Vector3.Normalize(Vector3.Cross(r.Up, f));
        return new Rows(right, Vector3.Cross(f, right), f);
    }

    /// <summary>Rotation rows to quaternion.</summary>
    public static Quaternion ToQuat(Rows r) =>
        Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            r.Right.X, r.Right.Y, r.Right.Z, 0f,
            r.Up.X, r.Up.Y, r.Up.Z, 0f,
            r.Forward.X, r.Forward.Y, r.Forward.Z, 0f,
            0f, 0f, 0f, 1f)));

    public static Rows ToRows(Quaternion q)
    {
        Matrix4x4 m = Matrix4x4.CreateFromQuaternion(q);
        return new Rows(new Vector3(m.M11, m.M12, m.M13), new Vector3(m.M21, m.M22, m.M23), new Vector3(m.M31, m.M32, m.M33));
    }

    private static double L(double a, double b, float t) => a + (b - a) * t;

    public float Offset => _posOffset.Length();
}
