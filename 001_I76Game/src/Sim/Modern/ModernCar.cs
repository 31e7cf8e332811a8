/*
 * Drives a game vehicle with a Godot rigid body. Setup builds a convex hull, four wheels and their
 * spring and damper rates from the vehicle's box and wheel data, and TakeOver copies the vehicle's
 * pose into the body. Each physics step, _IntegrateForces first checks whether the vehicle was
 * edited since the last step and applies any queued impulses. It then casts one ray per wheel,
 * turns suspension length into loads and tyre, drive and brake forces, and lets Assist correct
 * yaw, sideways slip, lift and lean. WriteBack then copies the body's state back into the vehicle.
 * Body space is offset from vehicle space by Host.Origin, so positions convert through it in both
 * directions.
 */
namespace I76.Game.Sim.Modern;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using I76.Sim.Session;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;
using static System.Math;
using Double3 = I76.Sim.Math.Double3;
using Rows = I76.Sim.Math.Rows;
using NV = System.Numerics.Vector3;

// <summary>
//   A sim vehicle driven by Godot's rigid body: suspension rays, tyre forces,
//   steering and traction assists; the result is written back to the vehicle.
// </summary>
public partial class ModernCar : RigidBody3D {
    /// <summary>
    /// Read as input every step (controls, flags, wheels) and overwritten by WriteBack with the
    /// body's pose, velocities, flags and ground data.
    /// </summary>
    public Vehicle V;
    /// <summary>
    /// Supplies the world offset (Origin), the per-step Control call, the terrain collider id and
    /// the StaticOf lookup used for hits.
    /// </summary>
    public ModernPhysics Host;
    /// <summary>
    /// Maps a world X/Z to a surface id, and a surface id to its grip and rolling values.
    /// </summary>
    public IGround Ground;
    /// <summary>
    /// Setup reads Frequency, the damping ratios, ComHeight, AntiRoll and HullChamfer only once, so
    /// changes to those after Setup have no effect; the other fields are read every step.
    /// </summary>
    public Tuning T = new();
    /// <summary>
    /// Set after a landing that follows more than 0.25 s in the air: velocity before touchdown,
    /// first contact normal, and height dropped since last grounded. This class only sets it and
    /// never clears it.
    /// </summary>
    public (Vector3, Vector3, float)? Landed;
    /// <summary>
    /// Collision records with an impact speed of at least 1 m/s; appended every step and never
    /// cleared here.
    /// </summary>
    public List<Hit> Hits { get; } = [];

    public bool Grounded { get; private set; }
    public float SignedSpeed { get; private set; }

    /// <summary>
    /// Exclusion list holding only this body's RID, built at the first ray cast so wheel rays pass
    /// through the car's own hull.
    /// </summary>
    Godot.Collections.Array<Rid> _self;
    /// <summary>
    /// Fixed order front right, front left, rear right, rear left; the k and k+1 axle loops and the
    /// diagonal plane fit rely on it.
    /// </summary>
    W[] _w = [];
    float _wheelbase = 2.7f;
    /// <summary>
    /// Steering angle in radians actually applied to the front wheels, moved toward the requested
    /// angle at most SteerRate per second.
    /// </summary>
    float _delta;
    Vector3 _prevVel;
    /// <summary>
    /// _wPos, _wVel and _wAng hold what WriteBack last wrote, so the next step can spot changes
    /// made to the vehicle from outside.
    /// </summary>
    Double3 _wPos;
    NV _wVel;
    NV _wAng;
    bool _wrote;
    float _airTime;
    float _tippedTime;
    float _groundedY;
    float _clock;
    Vector3 _prevAv;
    bool _sliding;
    /// <summary>
    /// Set by Assist while yaw demand exceeds the hold limit without a full slide; WriteBack turns
    /// it into the Drifting flag.
    /// </summary>
    bool _blending;
    float _leanTarget;
    /// <summary>
    /// Sum of both axles' roll stiffness from Setup; lean control in Assist runs only while it is
    /// above zero.
    /// </summary>
    float _rollStiff;
    /// <summary>
    /// Seconds left of the post-landing window, during which rebound damping, sticking and tilt
    /// damping are strengthened.
    /// </summary>
    float _settle;
    /// <summary>
    /// Impulses with their offsets, applied at the start of the next physics step and then cleared.
    /// </summary>
    readonly List<(Vector3, Vector3)> _impulses = [];
    /// <summary>
    /// Last _clock time each collider id touched the body; a contact counts as a new hit only after
    /// a 0.15 s gap.
    /// </summary>
    readonly Dictionary<ulong, float> _touch = [];

    static readonly bool _physTelemetry = System.Environment.GetEnvironmentVariable("I76_TELEMETRY") == "phys";

    /// <summary>
    /// Brake force is scaled from the default BrakeForce, not the current one, so repeated calls do
    /// not compound: BrakeScale 0.5 always gives 12880.
    /// </summary>
    public static void ApplyRate(Tuning t, ModernRateTuning r) {
        var defaults = new Tuning();
        t.YawResponse = r.YawResponse;
        t.StickBreak = r.StickBreak;
        t.DriveScale = r.DriveScale;
        t.BrakeForce = defaults.BrakeForce * r.BrakeScale;
        t.Tick = r.Tick;
    }

    /// <summary>
    /// Takes a comma-separated list whose items are applied in order, so later items win. "loose"
    /// (any case) turns off both assists and resets several values; "Name=value" sets the public
    /// float field of that exact, case-sensitive name, parsed with the invariant culture. Any other
    /// item, or an unparsable value, only logs a warning. For example, "loose,GripScale=0.7" ends
    /// with Assist 0 and GripScale 0.7.
    /// </summary>
    public static void ApplyOverrides(Tuning t, string spec) {
        foreach (var item in (spec ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            if (item.Trim().Equals("loose", StringComparison.OrdinalIgnoreCase)) {
                var defaults = new Tuning();
                t.Assist = 0f;
                t.Stick = 0f;
                t.AntiRoll = 1.1f;
                t.RollingScale = 0.5f;
                t.DriveScale = 1f;
                t.BrakeForce = defaults.BrakeForce;
                continue;
            }
            var pair = item.Split('=');
            if (pair.Length == 2) {
                var field = typeof(Tuning).GetField(pair[0].Trim());
                // NumberStyles.Float allows surrounding whitespace, so the value needs no trim,
                // while the name is trimmed before the lookup.
                if (field != null && float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) {
                    field.SetValue(t, value);
                    continue;
                }
            }
            GD.PushWarning("I76_MODERN_TUNE: " + item + "?");
        }
    }

    /// <summary>
    /// Call after tuning overrides, since spring rates and the hull are computed here from T. Sets
    /// mass, turns off sleeping and linear damping, enables contact reporting for up to 8 contacts,
    /// and puts the body on layer 2 colliding with layer 1.
    /// </summary>
    public void Setup(Vehicle v) {
        V = v;
        Mass = v.P.Mass;
        CanSleep = false;
        LinearDampMode = DampMode.Replace;
        LinearDamp = 0f;
        AngularDampMode = DampMode.Replace;
        AngularDamp = 0.05f;
        ContactMonitor = true;
        MaxContactsReported = 8;
        ContinuousCd = true;
        CollisionLayer = 2;
        CollisionMask = 1;
        PhysicsMaterialOverride = new PhysicsMaterial { Friction = 0.45f, Bounce = 0.05f };

        // Only indices 0 to 3 of each array are read. The two lower layers use X/Z entries 0 and
        // 3, the roof layer uses entries 1 and 2, and heights come from BoxY 1, 2 and 3.
        float[] bx = v.BoxX, by = v.BoxY, bz = v.BoxZ;
        var points = new List<Vector3>();
        float floor = by[1], left = bx[0], right = bx[3], back = bz[0], front = bz[3];
        // With the assist on, the bottom layer is shrunk. Its floor is raised by HullChamfer but
        // never past halfway to the middle layer (floor 0.2, middle 0.6, chamfer 0.15 gives 0.35,
        // under the 0.4 cap). Its sides are inset by 8% of width, and its length is clipped to the
        // axle span when the axles are more than 1 m apart.
        if (T.Assist > 0f && T.HullChamfer > 0f) {
            floor = MathF.Min(by[1] + T.HullChamfer, (by[1] + by[2]) / 2f);
            var inset = (bx[3] - bx[0]) * 0.08f;
            var axleMax = MathF.Max(v.FrontRight.Offset.Z, v.RearRight.Offset.Z);
            var axleMin = MathF.Min(v.FrontRight.Offset.Z, v.RearRight.Offset.Z);
            left += inset;
            right -= inset;
            if (axleMax - axleMin > 1f) {
                back = MathF.Max(bz[0], axleMin);
                front = MathF.Min(bz[3], axleMax);
            }
        }
        (float Y, (float, float) X, (float, float) Z)[] layers = [
            (floor, (left, right), (back, front)),
            (by[2], (bx[0], bx[3]), (bz[0], bz[3])),
            (by[3], (bx[1], bx[2]), (bz[1], bz[2])),
        ];
        // Three layers of four corners give a 12-point convex hull.
        foreach (var (y, xs, zs) in layers)
            foreach (var x in new[] { xs.Item1, xs.Item2 })
                foreach (var z in new[] { zs.Item1, zs.Item2 })
                    points.Add(new Vector3(x, y, z));
        var hull = new CollisionShape3D();
        hull.Shape = new ConvexPolygonShape3D { Points = [.. points] };
        AddChild(hull);

        // Rear wheels are the driven ones (Driven is !front); the Left flag is stored but not read
        // in this class.
        _w = [Make(v.FrontRight, true, false), Make(v.FrontLeft, true, true),
              Make(v.RearRight, false, false), Make(v.RearLeft, false, true)];
        float frontZ = (_w[0].Offset.Z + _w[1].Offset.Z) / 2f,
              rearZ = (_w[2].Offset.Z + _w[3].Offset.Z) / 2f,
              midZ = (frontZ + rearZ) / 2f;
        // Floored at 1 m so the steering limit and the ideal-angle formula never work with a
        // near-zero wheelbase.
        _wheelbase = MathF.Max(MathF.Abs(frontZ - rearZ), 1f);
        // ComHeight is a fraction of height from the floor: floor 0.2, roof 1.6 and 0.22 give 0.2
        // + 0.308 = 0.508.
        var comY = by[1] + T.ComHeight * (by[3] - by[1]);
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = new Vector3(0f, comY, midZ);
        float width = bx[3] - bx[0], height = by[3] - by[1], length = bz[3] - bz[0], mass = v.P.Mass;
        // Solid-box inertia, mass/12 times the sum of the two other squared dimensions, with the
        // yaw axis raised by 10%.
        Inertia = new Vector3(mass / 12f * (height * height + length * length),
            mass / 12f * (width * width + length * length) * 1.1f,
            mass / 12f * (width * width + height * height));
        // Because the centre of mass sits at midZ, this share works out to 0.5 in both branches,
        // so every wheel gets a quarter of the weight.
        var frontShare = MathF.Abs(frontZ - rearZ) < 0.001f ? 0.5f : (midZ - rearZ) / (frontZ - rearZ);
        foreach (var w in _w) {
            // For a mass of 1600: load 3920 N and sprung mass 400 kg. Omega is about 10.37, so K
            // is about 43000 N/m. Critical damping is about 8295, giving CBump near 3733 and CReb
            // near 6221.
            var load = mass * 9.8f * (w.Front ? frontShare : 1f - frontShare) / 2f;
            var sprung = load / 9.8f;
            var omega = 2f * MathF.PI * T.Frequency;
            w.K = sprung * omega * omega;
            var critical = 2f * MathF.Sqrt(w.K * sprung);
            w.CBump = T.DampBump * critical;
            w.CReb = T.DampRebound * critical;
            // Static acts as a preload: the step's spring force equals Static exactly when Len
            // equals TravelUp.
            w.Static = load;
            w.Len = T.TravelUp;
        }
        // Per axle, K times track squared times (0.5 + AntiRoll). A 1.6 m track with K 43000 adds
        // about 71500.
        for (var k = 0; k < 4; k += 2) {
            var track = MathF.Abs(_w[k].Offset.X - _w[k + 1].Offset.X);
            _rollStiff += _w[k].K * track * track * (0.5f + T.AntiRoll);
        }
    }

    W Make(Wheel wheel, bool front, bool left) {
        var offset = wheel.Offset;
        // Radius comes from Rest if it is over 5 cm, else from the offset's height, else 0.33.
        var radius = wheel.Rest > 0.05f ? wheel.Rest : offset.Y > 0.05f ? offset.Y : 0.33f;
        return new W { Wheel = wheel, Front = front, Driven = !front, Left = left, Offset = offset, Radius = radius };
    }

    /// <summary>
    /// Normal of the plane spanned by a and b, turned to the same side as up. Falls back to up when
    /// the vectors are nearly parallel or zero.
    /// </summary>
    static Vector3 PlaneNormal(Vector3 a, Vector3 b, Vector3 up) {
        var n = a.Cross(b);
        if (n.LengthSquared() < 1e-06f) return up;
        n = n.Normalized();
        return n.Dot(up) < 0f ? -n : n;
    }

    /// <summary>
    /// Per wheel, shows the load in newtons and the spring length, plus " s" when slipping, or
    /// "[air]" without contact.
    /// </summary>
    public string Debug() =>
        string.Join(" ", _w.Select(w => w.Contact ? $"[{w.Load:0} {w.Len:0.00}{(w.Slipping ? " s" : "")}]" : "[air]"));

    /// <summary>
    /// Queued rather than applied, so the impulse lands inside the next _IntegrateForces through
    /// the direct body state.
    /// </summary>
    public void QueueImpulse(Vector3 j, Vector3 at) {
        _impulses.Add((j, at));
    }

    static Vector3 G(NV v) => new(v.X, v.Y, v.Z);

    static NV S(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Places the body at the vehicle's pose. The position is made relative to Host.Origin in
    /// double precision before narrowing to float, and the basis columns are right, up and forward.
    /// Angular velocity goes from vehicle-local to world and is negated, the same sign flip
    /// WriteBack undoes. Pass s from inside the physics callback to write the direct state instead
    /// of node properties. Clearing _wrote stops the next step comparing against an old snapshot.
    /// </summary>
    public void TakeOver(PhysicsDirectBodyState3D s = null) {
        var origin = Host.Origin;
        var rot = V.Rot.Orthonormalized();
        var xf = new Transform3D(new Basis(G(rot.Right), G(rot.Up), G(rot.Forward)),
            new Vector3((float)(V.Pos.X - origin.X), (float)(V.Pos.Y - origin.Y), (float)(V.Pos.Z - origin.Z)));
        var vel = G(V.Vel);
        var spin = -G(rot.ToWorld(V.AngVel));
        if (s != null) {
            s.Transform = xf;
            s.LinearVelocity = vel;
            s.AngularVelocity = spin;
        } else {
            Transform = xf;
            LinearVelocity = vel;
            AngularVelocity = spin;
        }
        _prevVel = vel;
        _wrote = false;
    }

    public override void _IntegrateForces(PhysicsDirectBodyState3D s) {
        var dt = s.Step;
        if (dt <= 0f) return;
        // If the vehicle's position differs from what WriteBack stored, it was moved from outside
        // and the body is fully re-synced. If only its velocities differ, just those are copied
        // in.
        if (_wrote) {
            if (V.Pos != _wPos) {
                TakeOver(s);
            } else {
                if (V.Vel != _wVel) s.LinearVelocity = G(V.Vel);
                if (V.AngVel != _wAng) s.AngularVelocity = -G(V.Rot.ToWorld(V.AngVel));
            }
        }
        foreach (var (impulse, at) in _impulses)
            s.ApplyImpulse(impulse, at);
        _impulses.Clear();
        // Runs before any control input on V is read in this step.
        Host.Control(dt);

        var xf = s.Transform;
        var basis = xf.Basis.Orthonormalized();
        Vector3 right = basis.X, up = basis.Y, fwd = basis.Z;
        var lv = s.LinearVelocity;
        var av = s.AngularVelocity;
        var com = xf.Origin + s.CenterOfMass;
        var speed = lv.Length();
        var fwdSpeed = lv.Dot(fwd);
        SignedSpeed = fwdSpeed;
        var dead = (V.Flags & VehicleFlags.Destroyed) != 0;
        // Counts as flipped when local up points less than about 84° above the horizon, or below
        // it.
        var flipped = up.Y < 0.1f;

        var throttle = V.Throttle;
        if (dead) throttle = 0f;
        // DriveState 0 turns the input into full braking. Positive throttle is dropped in
        // DriveState 2 or when the engine is not running.
        if (V.DriveState == 0) throttle = -1f;
        if (throttle > 0f && (V.DriveState == 2 || (V.Flags & VehicleFlags.EngineRunning) == 0)) throttle = 0f;

        // The limit narrows with speed. With wheelbase 2.7 at 20 m/s: 43.2/400 + 0.11 = 0.218 rad.
        // At 5 m/s the formula gives 1.84, so SteerLow caps it at 0.6.
        var steerMax = MathF.Min(T.SteerLow, _wheelbase * T.SteerAccel / MathF.Max(fwdSpeed * fwdSpeed, 1f) + T.SteerHigh);
        var steer = V.Steer * steerMax;
        // Pulls steering toward atan(wheelbase × yaw / speed), the angle a simple two-axle model
        // needs for OriginalYaw's yaw rate; Assist 1 replaces the driver's angle entirely.
        if (T.Assist > 0f && MathF.Abs(fwdSpeed) > 1f) {
            var ideal = MathF.Atan(_wheelbase * OriginalYaw(fwdSpeed, up).Yaw / fwdSpeed);
            steer += (Clamp(ideal, -T.SteerLow, T.SteerLow) - steer) * Clamp(T.Assist, 0f, 1f);
        }
        if (dead) steer = 0f;
        // At SteerRate 3.2 and a 60 Hz step, _delta moves at most about 0.053 rad per step.
        var rate = T.SteerRate * dt;
        _delta += Clamp(steer - _delta, -rate, rate);

        var space = s.GetSpaceState();
        int contacts = 0, near = 0;
        var nearNormal = Vector3.Zero;
        foreach (var w in _w) {
            var top = xf * new Vector3(w.Offset.X, w.Offset.Y + T.TravelUp, w.Offset.Z);
            // The ray starts at the top of travel and reaches full travel plus tyre radius, plus
            // StickReach when sticking is on. It only sees layer 1 and skips the car itself.
            var reach = T.TravelUp + T.TravelDown + w.Radius + (T.Stick > 0f ? T.StickReach : 0f);
            _self ??= new() { GetRid() };
            var hit = space.IntersectRay(PhysicsRayQueryParameters3D.Create(top, top - up * reach, 1, _self));
            w.Contact = hit.Count > 0;
            w.Near = false;
            w.Slipping = false;
            if (!w.Contact) {
                w.Len = T.TravelUp + T.TravelDown;
                w.Load = 0f;
                continue;
            }
            w.Point = (Vector3)hit["position"];
            w.Normal = (Vector3)hit["normal"];
            // Hits whose normal is more than about 69° from the car's up, such as walls, give no
            // support.
            if (w.Normal.Dot(up) < 0.35f) {
                w.Contact = false;
                w.Len = T.TravelUp + T.TravelDown;
                w.Load = 0f;
                continue;
            }
            // Len is measured from the top of travel, so 0 is fully compressed and TravelUp +
            // TravelDown is fully extended. Near wheels hit within the longer ray, but only those
            // within travel count as contacts.
            w.Len = (top - w.Point).Dot(up) - w.Radius;
            near++;
            w.Near = true;
            nearNormal += w.Normal;
            if (w.Len > T.TravelUp + T.TravelDown) {
                w.Contact = false;
                w.Len = T.TravelUp + T.TravelDown;
                w.Load = 0f;
            } else {
                contacts++;
            }
        }
        // With four hits the plane comes from the two diagonals, FL–RR and FR–RL. With three it
        // comes from their triangle. With fewer, the summed hit normals remain.
        if (near == 4) {
            nearNormal = PlaneNormal(_w[1].Point - _w[2].Point, _w[0].Point - _w[3].Point, up);
        } else if (near == 3) {
            var pts = _w.Where(w => w.Near).Select(w => w.Point).ToArray();
            nearNormal = PlaneNormal(pts[1] - pts[0], pts[2] - pts[0], up);
        }
        // Level means the ground plane is within about 39.6° of the car's up (cos 0.77).
        var level = near >= 2 && up.Dot(nearNormal.Normalized()) > 0.77f;

        foreach (var w in _w) {
            if (!w.Contact) continue;
            var top = xf * new Vector3(w.Offset.X, w.Offset.Y + T.TravelUp, w.Offset.Z);
            var pointVel = lv + av.Cross(top - com);
            var closing = -pointVel.Dot(up);
            // The spring force is K × (TravelUp − Len) + Static, plus damping on the speed the top
            // point approaches the ground. During settle with sticking on, rebound damping is
            // multiplied by SettleRebound.
            var compression = T.TravelUp + w.Static / w.K - w.Len;
            var force = w.K * compression
                + (closing > 0f ? w.CBump : w.CReb * (_settle > 0f && T.Stick > 0f ? T.SettleRebound : 1f)) * closing;
            // Below 3 cm of length a bump stop adds 12 × K stiffness and twice the bump damping.
            if (w.Len < 0.03f)
                force += w.K * 12f * (0.03f - w.Len) + w.CBump * 2f * MathF.Max(closing, 0f);
            // Clamped at zero so the suspension can only push.
            w.Load = MathF.Max(force, 0f);
        }
        for (var k = 0; k < 4; k += 2) {
            W r = _w[k], l = _w[k + 1];
            if (r.Contact && l.Contact) {
                // A longer, less compressed right spring shifts load to the left wheel. A 0.05 m
                // difference with K 43000 and AntiRoll 0.15 moves about 322 N.
                var transfer = (r.Len - l.Len) * r.K * T.AntiRoll;
                r.Load = MathF.Max(r.Load - transfer, 0f);
                l.Load = MathF.Max(l.Load + transfer, 0f);
            }
        }

        // The engine sees Airborne only when no wheel is in contact; stale Sliding and Airborne
        // bits are cleared first.
        var engineFlags = V.Flags & ~(VehicleFlags.Sliding | VehicleFlags.Airborne);
        if (contacts == 0) engineFlags |= VehicleFlags.Airborne;
        V.Engine.Update(V.Throttle, fwdSpeed, engineFlags, V.Gear < 0f, V.DriveState, dt);

        var drive = 0f;
        if (throttle > 0f && !flipped) {
            // Engine force over speed (floored at 1 m/s) turns a power-like value into force, and
            // Boost multiplies it by five. The assist adds at most 50%: with Tick 0.036, dt 1/60,
            // 5 m/s² and pace 10, the factor is about 1.005.
            drive = V.Engine.Force * V.P.EngineScale * T.DriveScale * throttle / MathF.Max(MathF.Abs(fwdSpeed), 1f);
            if ((V.Flags & VehicleFlags.Boost) != 0) drive *= 5f;
            var pace = MathF.Max(MathF.Abs(fwdSpeed), 1f);
            if (T.Assist > 0f)
                drive *= 1f + Clamp(0.5f * MathF.Max(T.Tick - dt, 0f) * (drive / Mass) / pace, 0f, 0.5f);
            drive *= V.Gear < 0f ? -1 : 1;
        }
        var brake = throttle < 0f ? -throttle * T.BrakeForce : 0f;
        // A flipped or destroyed car always brakes at least 30% of BrakeForce.
        if (flipped | dead) brake = MathF.Max(brake, 0.3f * T.BrakeForce);
        var hand = V.Handbrake != 0;
        var driven = _w.Count(w => w.Driven && w.Contact);
        var drivenLoad = _w.Where(w => w.Driven && w.Contact).Sum(w => w.Load);
        // With the assist and real load, drive is split by each driven wheel's share of load;
        // otherwise equally. Callers check driven > 0 first.
        float DriveShare(W w) => T.Assist > 0f && drivenLoad > 1f ? w.Load / drivenLoad : 1f / driven;

        var quarterMass = Mass / 4f;
        // Under yaw assist, wheel side forces are scaled down and steering is not applied to the
        // wheels, because Assist sets yaw directly. Under push assist, drive is applied once at
        // the centre instead of per wheel.
        var yawAssist = T.Assist > 0f && contacts >= 2 && level && !flipped && !dead;
        var pushAssist = T.Assist > 0f && level && !flipped && !dead;
        // Half the mean rear tyre grip, times surface grip, gravity and mass; it caps central
        // drive and decides when push assist marks a wheel slipping.
        var tractionLimit = (V.RearRight.Grip + V.RearLeft.Grip) * 0.25f * Ground.Surface(V.Surface).Grip * 9.8f * Mass;
        var support = up;
        // Removes the part of up that lies along the ground's sideways direction, so on a side
        // slope suspension support does not push the car sideways.
        if (yawAssist && near > 0) {
            var n = nearNormal.Normalized();
            var side = (right - n * n.Dot(right)).Normalized();
            support = (up - side * up.Dot(side)).Normalized();
        }

        foreach (var w in _w) {
            if (!w.Contact) continue;
            var steerAngle = w.Front && !yawAssist ? _delta : 0f;
            var heading = fwd * MathF.Cos(steerAngle) - right * MathF.Sin(steerAngle);
            var n = w.Normal;
            // Roll is the steered heading flattened onto the contact plane, and lateral is at
            // right angles to it within that plane.
            var roll = (heading - n * n.Dot(heading)).Normalized();
            var lateral = n.Cross(roll).Normalized();
            var contactVel = lv + av.Cross(w.Point - com);
            var vLong = contactVel.Dot(roll);
            var vLat = contactVel.Dot(lateral);
            w.Surface = Ground.SurfaceId(Host.Origin.X + w.Point.X, Host.Origin.Z + w.Point.Z);
            var grip = Ground.Surface(w.Surface).Grip * w.Wheel.Grip * T.GripScale * (w.Wheel.Blown ? 0.45f : 1f) * w.Load;
            // Longitudinal speed is floored at 2.5 m/s so slow wheels don't give huge slip angles.
            // vLat 1 and vLong 10 give about 0.0997 rad.
            var slip = MathF.Atan(vLat / MathF.Max(MathF.Abs(vLong), 2.5f));
            var stiffness = w.Front ? T.B : T.B * T.RearStiffness;
            // Side force follows a sine-of-arctangent curve of slip. With B 13 and slip 0.0997:
            // atan(1.296) ≈ 0.914, ×1.45 ≈ 1.325, and sin gives about 97% of grip. Rear wheels use
            // B × 1.35.
            var side = -grip * MathF.Sin(T.C * MathF.Atan(stiffness * slip));
            // With yaw assist active and Assist 1, tyre side force is removed completely.
            side *= 1f - Clamp(T.Assist, 0f, 1f) * (yawAssist ? 1 : 0);
            var locked = hand && !w.Front;
            var push = 0f;
            // Handbrake locks the rear wheels. Their push opposes rolling with up to 80% of grip,
            // reached at 1.5 m/s, and side force is capped at 35% of that.
            if (locked) {
                var lockGrip = 0.8f * grip;
                push = -lockGrip * Clamp(vLong / 1.5f, -1f, 1f);
                side = Clamp(side, -0.35f * lockGrip, 0.35f * lockGrip);
                w.Slipping = MathF.Abs(vLong) > 1f;
            } else {
                // Dividing by GripScale cancels it out of the traction limit. The limit shrinks as
                // side force uses up grip, but never below about 33% of traction (sqrt 0.11).
                var traction = grip * T.TractionScale / T.GripScale;
                var used = side / MathF.Max(grip, 0.001f);
                var limit = traction * MathF.Sqrt(MathF.Max(1f - used * used, 0.11f));
                if (w.Driven && driven > 0 && !pushAssist)
                    push += Clamp(drive * DriveShare(w), -limit, limit);
                var wheelBrake = brake * (w.Front ? T.BrakeFront : 1f - T.BrakeFront) / 2f;
                // Each wheel brakes with the force that would stop half of a quarter of the car's
                // mass-speed in one step, capped by its brake share and the traction limit. Front
                // wheels get BrakeFront of the total, split between the two.
                if (wheelBrake > 0f)
                    push -= Clamp(vLong * quarterMass / dt * 0.5f, -MathF.Min(wheelBrake, limit), MathF.Min(wheelBrake, limit));
                push = Clamp(push, -limit, limit);
                if (w.Driven && driven > 0 && MathF.Abs(drive * DriveShare(w)) > limit && !pushAssist)
                    w.Slipping = true;
                if (w.Driven && pushAssist && MathF.Abs(drive) > tractionLimit)
                    w.Slipping = true;
            }
            // Rolling resistance is proportional to load and reaches full strength at 1 m/s of
            // rolling speed.
            push -= Ground.Surface(w.Surface).Rolling * w.Wheel.Rolling * w.Load * Clamp(vLong, -1f, 1f) * T.RollingScale;
            // Slip angles over 0.16 rad (about 9°) always mark the wheel as slipping.
            if (MathF.Abs(slip) > 0.16f) w.Slipping = true;
            s.ApplyForce(support * w.Load + roll * push + lateral * side, w.Point - xf.Origin);
        }

        // With push assist, drive is applied once at the centre along the ground plane, capped by
        // tractionLimit.
        if (pushAssist && drive != 0f && nearNormal.LengthSquared() > 0f) {
            var n = nearNormal.Normalized();
            var along = (fwd - n * n.Dot(fwd)).Normalized();
            s.ApplyCentralForce(along * Clamp(drive, -tractionLimit, tractionLimit));
        }
        // Assist is told to stand down when flipped, destroyed, or on steep ground while some
        // wheel is near it.
        Assist(s, xf, up, fwd, right, lv, av, near, nearNormal, contacts, flipped | dead || near > 0 && !level, hand);
        // Drag grows with the square of speed: Drag × 0.1 × Mass × speed².
        if (speed > 1f)
            s.ApplyCentralForce(-lv * (V.P.Drag * 0.1f * speed * Mass));

        // After 1.2 s tipped past about 63° below 2.5 m/s, a torque spins the car upright at 2.2
        // rad/s and 60% of weight lifts it. After 6 s it is set upright 1.5 m higher, keeping its
        // heading, with velocities zeroed.
        if (up.Y < 0.45f && speed < 2.5f) _tippedTime += dt;
        else _tippedTime = 0f;
        if (_tippedTime > 1.2f && !dead) {
            var axis = up.Cross(Vector3.Up);
            if (axis.LengthSquared() < 0.0001f) axis = fwd;
            axis = axis.Normalized();
            var spin = axis * 2.2f;
            s.ApplyTorque((spin - av) * Mass * 4.5f);
            s.ApplyCentralForce(Vector3.Up * Mass * 9.8f * 0.6f);
            if (_tippedTime > 6f) {
                var heading = new Vector3(fwd.X, 0f, fwd.Z);
                if (heading.LengthSquared() < 0.0001f) heading = new Vector3(up.X, 0f, up.Z);
                heading = heading.Normalized();
                s.Transform = new Transform3D(new Basis(Vector3.Up.Cross(heading), Vector3.Up, heading), xf.Origin + Vector3.Up * 1.5f);
                s.LinearVelocity = Vector3.Zero;
                s.AngularVelocity = Vector3.Zero;
                _tippedTime = 0f;
            }
        }

        _clock += dt;
        // Only terrain and colliders known to Host.StaticOf produce hits. Impact speed uses the
        // previous step's velocity at the contact point, and the normal is turned to face against
        // that velocity.
        for (var k = 0; k < s.GetContactCount(); k++) {
            var id = s.GetContactColliderId(k);
            object other = id == Host.TerrainId ? null : Host.StaticOf(id);
            if (id != Host.TerrainId && other == null) continue;
            var fresh = !_touch.TryGetValue(id, out var last) || _clock - last > 0.15f;
            _touch[id] = _clock;
            if (!fresh) continue;
            var at = s.GetContactLocalPosition(k);
            var normal = s.GetContactLocalNormal(k);
            var vel = _prevVel + _prevAv.Cross(at - com);
            var impact = MathF.Abs(vel.Dot(normal));
            if (!(impact < 1f)) {
                if (normal.Dot(vel) > 0f) normal = -normal;
                Hits.Add(new Hit(other, vel, normal, at - xf.Origin, impact));
            }
        }

        var grounded = contacts > 0;
        if (!grounded) {
            _airTime += dt;
        } else {
            // A landing counts only after more than 0.25 s airborne. The drop is the last grounded
            // height minus the current height, and it starts the settle window.
            if (_airTime > 0.25f) {
                var normal = _w.Where(w => w.Contact).Select(w => w.Normal).FirstOrDefault(Vector3.Up);
                Landed = (_prevVel, normal, _groundedY - xf.Origin.Y);
                _settle = T.Settle;
            }
            _airTime = 0f;
            _groundedY = xf.Origin.Y;
        }
        Grounded = grounded;
        _prevAv = av;
        // Runs before _prevVel is updated, because WriteBack derives acceleration from the
        // previous velocity.
        WriteBack(s, xf, basis, lv, av, grounded, contacts);
        _prevVel = lv;
        if (_physTelemetry)
            GD.Print(FormattableString.Invariant(
                $"ptel {_clock:0.00000} heading {MathF.Atan2(fwd.X, fwd.Z):0.00000} steer {V.Steer:0.000} v {speed:0.000}"));
    }

    void Assist(PhysicsDirectBodyState3D s, Transform3D xf, Vector3 up, Vector3 fwd, Vector3 right, Vector3 lv, Vector3 av,
                int near, Vector3 nearNormal, int contacts, bool off, bool hand) {
        // The settle timer counts down here, so it only advances while Assist is called.
        var dt = s.Step;
        if (_settle > 0f) _settle -= dt;
        _blending = false;
        // With no nearby ground, or when told to stand down, sliding is reset. In the air with the
        // assist on, pitch and roll rates are damped while yaw is left free.
        if (near == 0 | off) {
            _sliding = false;
            if (near == 0 && !off && T.Assist > 0f) {
                var tilt = av - up * av.Dot(up);
                s.ApplyTorque(-tilt * (T.AirTiltDamp * T.Assist) * (Inertia.X + Inertia.Z) * 0.5f);
            }
            return;
        }
        var n = nearNormal.Normalized();
        var mass = Mass;
        // Sticking limits how fast the car can move away from the ground. The allowance is zero
        // during settle or when springs hang past TravelUp on average. Above StickBreak (about 50
        // km/h of lift) the car is let go unless settling. Outside settle, the corrected velocity
        // is rescaled to the old speed, so lift becomes motion along the ground.
        if (T.Stick > 0f && (near >= 2 || _settle > 0f)) {
            var lift = lv.Dot(n);
            var allowance = _settle > 0f || Extended() ? 0f : T.LiftAllowance;
            if (lift > allowance && (lift < T.StickBreak || _settle > 0f)) {
                var held = lv - n * (lift - allowance);
                if (_settle <= 0f && held.LengthSquared() > 0.0001f)
                    held = held.Normalized() * lv.Length();
                s.ApplyCentralImpulse((held - lv) * (mass * T.Stick));
            }
            var tilt = av - up * av.Dot(up);
            s.ApplyTorque(-tilt * (T.TiltDamp * T.Stick * (_settle > 0f ? 2 : 1)) * (Inertia.X + Inertia.Z) * 0.5f);
        }
        if (T.Assist <= 0f || contacts < 2) return;

        var along = (fwd - n * n.Dot(fwd)).Normalized();
        var across = n.Cross(along).Normalized();
        // Yaw corrections act about a point on the ground-forward axis, (PivotForward − centre Z)
        // × Pivot from the centre of mass.
        var pivot = along * ((V.P.PivotForward - CenterOfMass.Z) * T.Pivot);
        var pivotVel = lv + av.Cross(pivot);
        var vLong = pivotVel.Dot(along);
        var vLat = pivotVel.Dot(across);
        var yaw = av.Dot(up);
        var vFwd = vLong - yaw * yaw * (CenterOfMass.Z - V.P.PivotForward) * T.Pivot * dt * MathF.Sign(vLong);
        // Planar speed signed by the direction of travel, so reversing gives a negative speed to
        // OriginalYaw.
        var vTotal = MathF.Sqrt(vFwd * vFwd + vLat * vLat) * (vFwd < 0f ? -1 : 1);
        var (yawRate, _, _, slideGrip, hold) = OriginalYaw(vTotal, n);

        // Sliding begins with the handbrake above 2 m/s, or above SlideEnter (7 m/s) sideways
        // while within the hold limit, or when yaw demand exceeds twice the hold limit. It ends
        // below SlideExit (3 m/s) without the handbrake; the gap between 7 and 3 stops flicker.
        if (hand && MathF.Abs(vFwd) > 2f) _sliding = true;
        if (MathF.Abs(vLat) > T.SlideEnter && (hold <= 0f || MathF.Abs(yawRate * vTotal) <= hold)) _sliding = true;
        if (_sliding && !hand && MathF.Abs(vLat) < T.SlideExit) _sliding = false;
        if (!_sliding && hold > 0f && MathF.Abs(yawRate * vTotal) > 2f * hold) _sliding = true;

        float target, response;
        if (!_sliding) {
            target = -yawRate;
            response = T.YawResponse;
        } else {
            // While sliding, the target yaw is steer × π rad/s, reversed in reverse gear and
            // scaled down below 1 m/s.
            target = -(V.Steer * (V.Gear < 0f ? -1 : 1) * MathF.PI * (MathF.Abs(vFwd) < 1f ? MathF.Abs(vFwd) : 1f));
            response = 1f / MathF.Max(V.P.YawRateLimit, 0.5f);
        }
        // With YawResponse 0.01 under a 1/60 s step, gain is Assist, so yaw reaches the target in
        // one step unless YawAccelMax caps it (200 × 1/60 ≈ 3.3 rad/s per step).
        var gain = T.Assist * MathF.Min(1f, dt / response);
        var yawStep = Clamp((target - yaw) * gain, -T.YawAccelMax * dt, T.YawAccelMax * dt);
        s.AngularVelocity += up * yawStep;

        // Lateral speed after the frame turns by this step's yaw.
        var lat = vLat + vFwd * (yaw + yawStep) * dt;
        float newLat, newFwd = vFwd;
        if (!_sliding) {
            var demand = MathF.Abs(yawRate * vTotal);
            if (demand <= hold || hold <= 0f) {
                // SlipResponse defaults to 0, so dt/0 is infinite and lateral speed is removed
                // fully in one step. newFwd keeps total planar speed: vFwd 20 and vLat 2 become 0
                // and about 20.1.
                newLat = lat * (1f - MathF.Min(1f, dt / T.SlipResponse));
                newFwd = MathF.Sign(vFwd) * MathF.Sqrt(MathF.Max(vFwd * vFwd + vLat * vLat - newLat * newLat, 0f));
            } else {
                // Beyond the hold limit, the correction fades from full at demand = hold to none
                // at twice hold, and the step is marked as blending.
                var blend = Clamp((2f * hold - demand) / hold, 0f, 1f);
                newLat = vLat - yawRate * vTotal * blend * dt;
                _blending = true;
            }
        } else {
            // Sliding friction wears lateral speed down, never past zero, faster as lateral speed
            // grows relative to total speed.
            var friction = slideGrip * T.SlideFriction * dt * MathF.Abs(vLat) / MathF.Max(MathF.Abs(vTotal), 1f);
            newLat = MathF.Abs(vLat) <= friction ? 0f : vLat - MathF.Sign(vLat) * friction;
        }
        if (!_sliding) {
            var demand = MathF.Abs(yawRate * vTotal);
            var within = demand <= hold || hold <= 0f;
            var rate = within ? yawRate : yawRate * Clamp((2f * hold - demand) / hold, 0f, 1f);
            var tick = within ? T.Tick : MathF.Max(T.Tick - dt, 0f);
            // Gripping turns gain a small speed factor, 1 + 0.5 × rate² × tick × dt.
            var boost = 1f + 0.5f * rate * rate * tick * dt;
            newFwd *= boost;
            newLat *= boost;
        }
        var dLat = (newLat - vLat) * T.Assist;
        var dFwd = (newFwd - vFwd) * T.Assist;
        // Changes are scaled by Assist. Subtracting the yaw step crossed with the pivot offset
        // makes the turn happen about the pivot instead of the centre of mass.
        s.LinearVelocity += across * dLat + along * dFwd - (up * yawStep).Cross(pivot);

        if (contacts >= 3 && _rollStiff > 0f) {
            // Lean follows sideways acceleration, vFwd × yaw × LeanPerAccel, capped at ±LeanMax:
            // 20 m/s at 0.5 rad/s gives 0.096 rad. The target is smoothed over about 0.12 s.
            var lean = Clamp((MathF.Abs(vFwd) > 1f ? vFwd * (yaw + yawStep) : 0f) * T.LeanPerAccel, -T.LeanMax, T.LeanMax) * T.Assist;
            var roll = MathF.Asin(Clamp(right.Dot(n), -1f, 1f));
            var rollRate = av.Dot(along);
            _leanTarget += (lean - _leanTarget) * MathF.Min(1f, dt / 0.12f);
            // Torque is a feed-forward term from roll stiffness plus a critically damped spring
            // (2√k) pulling the measured roll toward the target.
            var torque = _rollStiff * _leanTarget
                + Inertia.Z * (T.LeanSpring * (_leanTarget - roll) - 2f * MathF.Sqrt(T.LeanSpring) * rollRate);
            s.ApplyTorque(along * torque);
        } else {
            _leanTarget = 0f;
        }
    }

    /// <summary>
    /// True when near wheels' average spring length is longer than TravelUp; false when no wheel is
    /// near.
    /// </summary>
    bool Extended() {
        var sum = 0f;
        var count = 0;
        foreach (var w in _w) {
            if (w.Near) {
                sum += w.Len;
                count++;
            }
        }
        return count > 0 && sum / count > T.TravelUp;
    }

    (float Yaw, float Cap, float Peak, float Slide, float Grip) OriginalYaw(float speed, Vector3 n) {
        // Biases steering 0.3 toward a blown front tyre. Grip scales with the cube of the ground
        // normal's height. An Oiled flag zeroes surface grip above 0.2. Yaw rate is steer × speed
        // × SteerGain until speed² × SteerGain reaches cap, then steer × cap / speed. For example,
        // cap 31.36, gain 0.1 and 20 m/s give 1.568 × steer. Assist uses the fourth value for
        // slide friction and the fifth as the hold limit.
        var steer = V.Steer;
        bool rightBlown = V.FrontRight.Blown, leftBlown = V.FrontLeft.Blown;
        if (leftBlown && !rightBlown) steer += 0.3f;
        if (rightBlown && !leftBlown) steer -= 0.3f;
        steer = Clamp(steer, -1f, 1f);
        var tyres = V.RearRight.Grip + V.RearLeft.Grip + V.FrontRight.Grip + V.FrontLeft.Grip;
        var surface = Ground.Surface(V.Surface).Grip;
        if (surface > 0.2f && (V.Flags & VehicleFlags.Oiled) != 0) surface = 0f;
        var gravity = n.Y * n.Y * n.Y * 9.8f;
        var grip = gravity * V.P.ChassisGrip * surface * tyres * 0.25f;
        // Without the SurfaceGrip flag the cap depends only on tyre grip, not on surface or slope.
        var cap = (V.Flags & VehicleFlags.SurfaceGrip) == 0 ? tyres * 7.84f : grip;
        return (speed * speed * V.P.SteerGain <= cap ? steer * speed * V.P.SteerGain : steer * cap / speed,
            cap, grip + grip, tyres * surface * gravity * 0.25f, grip);
    }

    /// <summary>
    /// Converts back to the vehicle's double-precision world using Host.Origin. Rows are the basis
    /// columns, and angular velocity is negated into vehicle-local space, mirroring TakeOver.
    /// </summary>
    void WriteBack(PhysicsDirectBodyState3D s, Transform3D xf, Basis b, Vector3 lv, Vector3 av, bool grounded, int contacts) {
        var origin = Host.Origin;
        var rot = new Rows(S(b.X), S(b.Y), S(b.Z));
        V.Pos = new Double3(origin.X + xf.Origin.X, origin.Y + xf.Origin.Y, origin.Z + xf.Origin.Z);
        V.Rot = rot;
        V.Accel = S((lv - _prevVel) / s.Step);
        V.Vel = S(lv);
        V.Speed = lv.Length();
        V.AngVel = -rot.ToLocal(S(av));
        // Sliding takes priority over Drifting, and Airborne is set only when no wheel is in
        // contact.
        var flags = V.Flags & ~(VehicleFlags.Sliding | VehicleFlags.Airborne | VehicleFlags.Drifting);
        if (!grounded) flags |= VehicleFlags.Airborne;
        if (_w.Any(w => w.Contact && w.Slipping)) flags |= VehicleFlags.Sliding;
        else if (grounded && _blending) flags |= VehicleFlags.Drifting;
        V.Flags = flags;
        // Ground normal comes from the first contacting wheel in _w order. Ground height is the
        // mean contact height. The surface is sampled under the vehicle's own position.
        if (grounded) {
            var first = _w.First(w => w.Contact);
            V.GroundNormal = S(first.Normal);
            V.Surface = Ground.SurfaceId(V.Pos.X, V.Pos.Z);
            V.GroundHeight = (float)(origin.Y + _w.Where(w => w.Contact).Average(w => w.Point.Y));
            V.HeightAboveGround = 0f;
        }
        foreach (var w in _w) {
            w.Wheel.Travel = Clamp(T.TravelUp - w.Len, -T.TravelDown, T.TravelUp);
            w.Wheel.SteerAngle = w.Front ? -_delta : 0f;
            // Spin adds the distance travelled this step, not an angle.
            w.Wheel.Spin += V.Speed * s.Step;
        }
        // Snapshot for the next step's check for edits made from outside.
        _wPos = V.Pos;
        _wVel = V.Vel;
        _wAng = V.AngVel;
        _wrote = true;
    }

    /// <summary>
    /// Fields are public and all float so ApplyOverrides can set them by name; SlipResponse
    /// defaults to 0.
    /// </summary>
    public sealed class Tuning {
        public float SlipResponse;
        public float GripScale = 0.66f;
        public float TractionScale = 0.8f;
        public float Frequency = 1.65f;
        public float DampBump = 0.45f;
        public float DampRebound = 0.75f;
        public float TravelUp = 0.16f;
        public float TravelDown = 0.18f;
        public float AntiRoll = 0.15f;
        public float SteerLow = 0.6f;
        public float SteerHigh = 0.11f;
        public float SteerRate = 3.2f;
        public float SteerAccel = 16f;
        public float B = 13f;
        public float C = 1.45f;
        public float RearStiffness = 1.35f;
        public float BrakeForce = 25760f;
        public float DriveScale = 1f;
        public float Tick = 0.036f;
        public float Pivot = 1f;
        public float RollingScale = 1f;
        public float BrakeFront = 0.62f;
        public float ComHeight = 0.22f;
        public float Assist = 1f;
        public float YawResponse = 0.01f;
        public float YawAccelMax = 200f;
        public float LeanPerAccel = 0.0096f;
        public float LeanMax = 0.0975f;
        public float LeanSpring = 120f;
        public float SlideEnter = 7f;
        public float SlideExit = 3f;
        public float SlideFriction = 1f;
        public float StickBreak = 13.888889f;
        public float HullChamfer = 0.15f;
        public float Settle = 0.4f;
        public float SettleRebound = 3f;
        public float Stick = 1f;
        public float StickReach = 0.5f;
        public float LiftAllowance = 1.5f;
        public float TiltDamp = 6f;
        public float AirTiltDamp = 2f;
    }

    /// <summary>
    /// Wheel through Static are fixed in Setup; Contact through Slipping are rewritten every
    /// physics step.
    /// </summary>
    sealed class W {
        public Wheel Wheel;
        public bool Front;
        public bool Driven;
        public bool Left;
        public NV Offset;
        public float Radius;
        public float K;
        public float CBump;
        public float CReb;
        public float Static;
        public bool Contact;
        public bool Near;
        public float Len;
        public float Load;
        public Vector3 Point;
        public Vector3 Normal;
        public int Surface;
        public bool Slipping;
    }

    /// <summary>
    /// Other is null for terrain. Vel is the previous step's contact-point velocity, N faces
    /// against it, At is relative to the body origin, and Speed is the impact speed along N.
    /// </summary>
    public sealed record Hit(object Other, Vector3 Vel, Vector3 N, Vector3 At, float Speed);
}
