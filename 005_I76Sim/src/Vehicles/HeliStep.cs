using I76.Sim.Math;
using I76.Sim.Terrain;
using System.Numerics;

namespace I76.Sim.Vehicles;

/// <summary>
/// The helicopter's flight step: eased controls, thrust and drag, terrain-following height,
/// ground strike and the disabled fall.
/// </summary>
public static class HeliStep
{
    /// <summary>
    /// Movement-flag bits the heli model uses: bit 7 is the landed latch; falling shares the
    /// disabled bit.
    /// </summary>
    public const VehicleFlags Landed = (VehicleFlags)128u, Falling = VehicleFlags.Disabled;
    public const float SpawnClearance = 0.5f;
    /// <summary>Thrust acceleration, m/s², on <see cref="HeliState.Thrust"/>/<see cref="HeliState.Side"/>.</summary>
    public const float Thrust = 20.2f;
    /// <summary>Drag coefficient, per m/s, under way.</summary>
    public const float Drag = 0.00155f;
    /// <summary>Falling gravity, m/s².</summary>
    public const float Gravity = -9.8f;
    /// <summary>Height above the ground set on take-off.</summary>
    public const float TakeOffHeight = 20.0f;
    /// <summary>
    /// The smallest frame step <see cref="Throttle"/> and <see cref="Steer"/> divide by.
    /// </summary>
    public const float ControlFrame = 0.036f;

    public static void Frame(Vehicle v, IGround ground, float dt, bool isPlayer, IHeliDamage damage)
    {
        var h = v.Heli!;
        // A touch on a heli that is neither dead nor disabled is fatal: hp goes to zero and the
        // damage hook runs once; Touched is reset every frame so a touch counts only for the frame
        // it was set.
        if (h.Touched && (v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) == 0)
        {
            h.Hp = 0;
            damage?.ShootDown(v);
        }
        h.Touched = false;
        if ((v.Flags & VehicleFlags.Dead) != 0)
            return;
        // A landed heli lifts off as soon as any throttle is applied, before this frame's flight
        // step.
        if ((v.Flags & HeliStep.Landed) != 0 && v.Throttle > 0.0001f)
            TakeOff(v);
        Fly(v, ground, dt, isPlayer);
        // Fly sets Dead on a ground strike or when a disabled heli comes to rest, so the crash
        // hook runs on the frame that happens.
        if ((v.Flags & VehicleFlags.Dead) != 0)
            damage?.Crash(v);
    }

    public static void Setup(Vehicle v, bool player, bool network = false)
    {
        v.Heli = new HeliState();
        var build = v.Build;
        if (build != null)
        {
            v.Heli.SetPool(build.Armour[0]);
            if (player)
                v.Health = I76.Sim.Damage.VehicleDamage.CreateSpecialsOnly(v, build);
        }
        // Every heli starts landed with the engine on; it stays landed until a positive height is
        // set.
        v.Flags = Landed | VehicleFlags.EngineOn;
        if (network) TakeOff(v);                    // remote spawns start climbing
    }

    /// <summary>
    /// Sets the hover height; only a positive height clears the landed flag.
    /// </summary>
    public static void SetHeight(Vehicle v, float height)
    {
        v.Heli!.Height = height;
        if (height > 0f)
            v.Flags &= ~Landed;
    }

    public static void TakeOff(Vehicle v) => SetHeight(v, TakeOffHeight);

    /// <summary>
    /// Ease toward <paramref name="target"/> by the fraction <paramref name="k"/>; a gap under
    /// 0.005 snaps, and so does any <paramref name="k"/> outside [0, 0.95].
    /// </summary>
    private static float Ease(float cur, float target, float k)
    {
        // Any k outside [0, 0.95] snaps, so a large dt jumps straight to the target rather than
        // overshooting.
        if (k < 0f || k > 0.95f) return target;
        var diff = target - cur;
        if (MathF.Abs(diff) < 0.005f) return target;
        // Example: cur 0, target 1, k 0.02 gives 0.02.
        return diff * k + cur;
    }

    /// <summary>The horizontal part of <paramref name="a"/>, normalized; zero if it has none.</summary>
    private static Vector3 Flat(Vector3 a)
    {
        var f = new Vector3(a.X, 0f, a.Z);
        var len = f.Length();
        // A vertical vector has no horizontal part, so the zero vector comes back rather than a
        // division by zero.
        return len > 0f ? f / len : f;
    }

    public static void Fly(Vehicle v, IGround ground, float dt, bool isPlayer)
    {
        var h = v.Heli!;
        var flags = v.Flags;
        var pos = v.Pos.ToVector3();
        var vel = v.Vel;
        var old = vel;
        var speed = v.Speed;
        var forward = Flat(v.Rot.Forward);
        var right = Flat(v.Rot.Right);
        var accel = Vector3.Zero;
        var rot = v.Rot;
        if ((flags & VehicleFlags.Disabled) != 0)
        {
            pos.X += vel.X * dt;                       // rotor trouble: drift, no lift
            pos.Z += vel.Z * dt;
            // Constant-acceleration step: position uses the velocity at the start of the frame
            // plus half the gravity term.
            pos.Y += (vel.Y + 0.5f * Gravity * dt) * dt;
            vel.Y += Gravity * dt;
            var gy = ground.Query(pos.X, pos.Y, pos.Z).Height;
            // Within half a metre of the ground the heli is snapped onto it, which makes the
            // exact-height test below pass and marks it dead.
            if (pos.Y <= gy + 0.5f) { vel.Y = 0f; pos.Y = gy; }
            rot = Rows.Concat(Rows.Euler(-(dt * v.AngVel.X), -(dt * v.AngVel.Y), -(dt * v.AngVel.Z)), rot);
            if (pos.Y == ground.Query(pos.X, pos.Y, pos.Z).Height)
                flags |= VehicleFlags.Dead;
        }
        else
        {
            if ((flags & HeliStep.Landed) == 0)
            {
                // Below 10 m the controls are held at zero, so a low heli only coasts and brakes.
                if (pos.Y >= 10f)
                {
                    h.Thrust = Ease(h.Thrust, v.Throttle, dt);
                    h.Side = Ease(h.Side, v.Steer, dt);
                }
                else
                {
                    h.Thrust = h.Side = 0f;
                }
                var thrustZ = h.Thrust * Thrust;
                var sideX = -h.Side * Thrust;
                // Thrust drives forward for the player or for a positive thrust; otherwise the AI
                // brakes along its own velocity.
                if (thrustZ > 0f || isPlayer)
                {
                    accel = thrustZ * forward + sideX * right;
                }
                else if (speed > -thrustZ)
                {
                    // Here speed > -thrustZ ≥ 0, so thrustZ / speed scales the velocity into a
                    // deceleration of magnitude -thrustZ.
                    accel = sideX * right + (thrustZ / speed) * vel;
                }
                else if (speed > 1f)
                {
                    accel = sideX * right - vel;
                }
                else if (speed > 0f)
                {
                    accel = -vel;
                }
                else
                {
                    vel = Vector3.Zero;
                    old = Vector3.Zero;
                    speed = 0f;
                }
                if (speed > 1f)
                    accel += (-Drag * speed) * vel;
                pos += (vel + 0.5f * accel * dt) * dt;
                vel += accel * dt;
                // An AI heli braking with reverse thrust stops dead rather than flipping to move
                // backwards.
                if (!isPlayer && h.Thrust < 0f && Vector3.Dot(vel, old) < 0f)
                { vel = Vector3.Zero; accel = Vector3.Zero; }
                var gy = ground.Query(pos.X, pos.Y, pos.Z).Height;
                if (pos.Y < gy)
                {
                    vel = Vector3.Zero; accel = Vector3.Zero;
                    flags |= VehicleFlags.Dead;
                }
                // Looks two seconds ahead along the velocity, so the height target follows the
                // higher of the ground here and ahead.
                var probe = pos + 2f * vel;
                var ahead = ground.Query(probe.X, probe.Y, probe.Z).Height;
                pos.Y = Ease(pos.Y, h.Height + MathF.Max(gy, ahead), dt * 0.5f);
            }
            // The up axis tilts with the acceleration against twice the magnitude of gravity, so
            // hard thrust banks the body.
            var nrm = Vector3.Normalize(accel + new Vector3(0f, -2f * Gravity, 0f));
            v.AngVel = Vector3.Zero;
            // At low speed or when moving backwards the heading holds; otherwise the nose follows
            // the velocity.
            var fnt = speed < 1f || Vector3.Dot(vel, forward) <= 0f ? forward : vel;
            rot = Basis(nrm, fnt);
        }
        v.Accel = accel;
        v.Vel = vel;
        v.Speed = vel.Length();
        v.Flags = flags;
        v.Rot = rot;
        v.Pos = Double3.From(pos);
    }

    /// <summary>
    /// Orthonormal rows from a normal and a forward-ish aim: <c>right = normalize(up × aim)</c>,
    /// then <c>forward = right × up</c>.
    /// </summary>
    public static Rows Basis(Vector3 up, Vector3 fwd)
    {
        // Fails to a NaN row when up and fwd are parallel; callers pass a mostly-vertical up
        // against a flattened aim.
        var right = Vector3.Normalize(Vector3.Cross(up, fwd));
        return new Rows(right, up, Vector3.Cross(right, up));
    }

    public static void Throttle(Vehicle v, float targetSpeed, float frameDelta)
    {
        // The frame step is floored at ControlFrame so the 1/frameDelta gain stays bounded.
        frameDelta = MathF.Max(frameDelta, HeliStep.ControlFrame);
        var speed = v.Speed;
        // The level closes 15% of the speed gap per frame plus the drag at this speed, divided by
        // the thrust 20.2 to give a fraction of full thrust.
        var level = ((targetSpeed - speed) * (1f / frameDelta) * 0.15f
                     + speed * speed * HeliStep.Drag) * (1f / Thrust);
        // Out-of-range levels are held at ±0.999, just inside ±1.
        if (level < -1f) level = -0.999f;
        else if (level > 1f) level = 0.999f;
        v.Throttle = level;
    }

    /// <summary>
    /// The target angle wrapped into [-π, π], the heading error taken the shorter way round,
    /// and the steer level from the forward speed against thrust over the control frame.
    /// </summary>
    public static void Steer(Vehicle v, float targetHeading, float frameDelta, float heading)
    {
        var targetAngle = targetHeading;
        if (targetAngle > MathF.PI) targetAngle -= 2f * MathF.PI;
        else if (targetAngle < -MathF.PI) targetAngle += 2f * MathF.PI;
        float diffUp, diffDown;
        if (targetAngle <= heading) { diffDown = targetAngle - heading; diffUp = diffDown + 2f * MathF.PI; }
        else { diffUp = targetAngle - heading; diffDown = diffUp - 2f * MathF.PI; }
        // The shorter way wins; example: target 3, heading -3 gives diffDown -6 and diffUp about
        // 0.28, so 0.28 is used.
        var diff = MathF.Abs(diffUp) <= MathF.Abs(diffDown) ? diffUp : diffDown;
        var dt = MathF.Max(frameDelta, HeliStep.ControlFrame);
        var level = (v.Speed + v.Throttle * dt * Thrust) * dt * MathF.Sin(-diff * 0.15f)
                    / (dt * dt * Thrust);
        if (level < -1f) level = -0.999f;
        else if (level > 1f) level = 0.999f;
        v.Steer = level;
    }
}
