/*
 * Advances one vehicle through a rendered frame. Frame runs Rejoin if the vehicle was far-stepped,
 * runs the object contact pass once, then splits the frame into substeps. Each Step resolves a
 * recorded or new terrain contact in Collide, checks for rollover, then runs Forces for free
 * flight or ground motion, and for a grounded vehicle settles it with Attitude and Suspension.
 * CheapFrame is a lighter far path that marks the vehicle FarStepped. The vehicle's Rec contact
 * record is written by ObjectContacts or TerrainSweep and read and cleared by Collide, and hits,
 * landings and drive-ons are appended to public lists that nothing here clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats;
using I76.Sim.Math;
using I76.Sim.Session;
using I76.Sim.Terrain;

namespace I76.Sim.Vehicles;

/// <summary>Per-frame vehicle step: terrain queries, suspension resolution,
/// and force integration.</summary>
public sealed class VehicleStep
{
    /// <summary>
    /// Ground given to the constructor; every height, normal and surface lookup in this class goes
    /// through it.
    /// </summary>
    readonly IGround my;
    /// <summary>
    /// Random stream given to the constructor. Skid marks, rough-surface rolls and blown-tyre
    /// steering draw from it, so how many draws a step makes depends on which branches run.
    /// </summary>
    readonly Rng.CrtRand mz;

    /// <summary>
    /// Downward acceleration on Y; Forces uses half of it, -4.9, for the position term of the
    /// flight update.
    /// </summary>
    public const float Gravity = -9.8f;

    public VehicleStep(IGround ground, Rng.CrtRand rand)
    {
        my = ground; mz = rand;
        // FrameDelta holds the tick length of SimRate.R20 until Frame or ExternalFrame overwrites
        // it.
        FrameDelta = SimRate.R20.TickSeconds;
    }

    /// <summary>Physics substep count and length for a rendered frame: one
    /// substep per started twentieth of a second, capped at 20.</summary>
    public static (int count, float dt) Substeps(float frameDelta)
    {
        // One substep per started twentieth of a second: 0.12 s gives 2.4, truncated to 2, plus 1,
        // so 3 substeps; exactly 0.05 s gives 2; 1.5 s gives 31, capped to 20.
        int count = (int)(frameDelta * 20f) + 1;
        if (count > 20) count = 20;
        // Each substep is frameDelta divided by the count, so the substeps add up to the frame:
        // 0.12 s over 3 gives 0.04 s each.
        return (count, 1f / count * frameDelta);
    }

    /// <summary>Cheap far step: the acceleration law is solved directly along
    /// the heading instead of through spring contacts, then the heading is
    /// turned by the yaw rate and the chassis aligned to the ground normal.</summary>
    public void CheapFrame(Vehicle v, float frameDelta, bool isPlayer)
    {
        // The damage timer runs once for the whole frame, not per substep as in Step.
        Damage?.Timer(v, frameDelta);
        // With no contact resolution on this path, rear skid marks are switched off.
        v.RearLeft.Marking = v.RearRight.Marking = false;
        // On the first far frame after full stepping, the normal and load are reset to flat ground
        // values; later far frames keep the values set below.
        if ((v.Flags & VehicleFlags.FarStepped) == 0)
        {
            v.GroundNormal = Vector3.UnitY;
            v.NormalLoad = 9.8f;
        }

        // Far-stepped vehicles are never airborne, just landed or sliding.
        var flags = v.Flags & ~(VehicleFlags.JustLanded | VehicleFlags.Airborne | VehicleFlags.Sliding);
        // If CheapMotion declines to move the vehicle, the engine is given the unsigned speed.
        float preSpeed = v.Speed;
        if (CheapMotion(v, frameDelta, isPlayer, out var pos, out var vel,
                out var rot, out float signed, out float yaw))
        {
            v.Rot = rot; v.Pos = Double3.From(pos); v.Vel = vel;
            // Speed stays unsigned; the signed value is only passed to the engine.
            v.AngVel.Y = yaw; v.Speed = MathF.Abs(signed); preSpeed = signed;
        }

        v.GroundNormal = Vector3.UnitY;
        // The surface id is forced to 2 for far stepping, whatever terrain lies below.
        v.Surface = 2;
        // FarStepped tells Frame to run Rejoin before the next full step.
        v.Flags = flags | VehicleFlags.FarStepped;
        // The engine is updated with the signed speed and the whole frame interval.
        v.Engine.Update(v.Throttle, preSpeed, v.Flags, v.Gear < 0, v.DriveState, frameDelta);
    }

    /// <summary>
    /// Computes one far step from the vehicle's current state without writing to it, so Predict can
    /// call it as a probe. Returns false, with the position unchanged and zero velocity, when the
    /// vehicle is at rest and not throttling.
    /// </summary>
    bool CheapMotion(Vehicle v, float dt, bool isPlayer, out Vector3 pos, out Vector3 vel,
        out Rows rot, out float sp, out float yaw)
    {
        float throttle = v.Throttle;
        // Handbrake or DriveState 0 means full braking.
        if (v.Handbrake != 0 || v.DriveState == 0) throttle = -1f;
        // When Unk_0xf4 is nonzero, braking is doubled: -1 becomes -2.
        if (throttle < 0f && v.Unk_0xf4 != 0) throttle += throttle;

        // Only used as the bit mask handed to DriveForce.
        var flags = v.Flags & ~(VehicleFlags.JustLanded | VehicleFlags.Airborne | VehicleFlags.Sliding);
        float speed = v.Speed;
        pos = v.Pos.ToVector3(); vel = Vector3.Zero; rot = v.Rot; sp = 0f; yaw = 0f;
        if (speed == 0f && throttle <= 0f) return false;

        Vector3 f = v.Rot.Forward;
        // Speed takes the sign of the last velocity along the heading, so reversing vehicles
        // integrate backwards.
        if (Vector3.Dot(v.Vel, f) < 0f) speed = -speed;

        bool slide = false;
        // The slide result is not used on this path.
        float drive = DriveForce(v, throttle, false, (uint)flags, ref slide);
        float blend = 1f;
        // The far path always applies the full yaw rate and ignores the blend and limit outputs.
        yaw = YawRate(v, speed, isPlayer, ref blend, out _);

        Vector3 old = pos;
        // Velocity is rebuilt along the heading, so any sideways drift from full stepping is
        // dropped.
        vel = f * speed;
        // Centripetal term toward the turn: at speed 10 and yaw 0.5 it is 5 units/s² along the
        // negative right axis.
        Vector3 accel = f * drive + v.Rot.Right * -(speed * yaw);
        Integrate(ref pos, ref vel, accel, dt);

        // Braking that would reverse the direction of travel stops the vehicle at its start
        // position instead.
        if (throttle < 0f && Vector3.Dot(v.Vel, vel) < 0f)
        {
            sp = 0f; pos = old; vel = Vector3.Zero;
        }
        else
        {
            sp = vel.Length();
            // Without throttle, anything under 1 unit/s snaps to rest; otherwise the speed takes
            // the sign of the motion along the heading.
            if (throttle <= 0f && sp > -1f && sp < 1f) { sp = 0f; vel = Vector3.Zero; }
            else if (Vector3.Dot(vel, f) < 0f) sp = -sp;
        }

        // Yaw turns the heading; the chassis is aligned to the ground normal.
        Vector3 ground = v.GroundNormal;
        // Yaw turns the heading by yaw times dt, negated to match Rows.AboutY.
        var cyaw = Rows.AboutY(-(dt * yaw));
        // The new right axis comes from the ground normal and heading; if they are parallel the
        // current rotation is kept.
        var right = Vector3.Cross(ground, f);
        var ali = v.Rot;
        if (right.LengthSquared() > 1e-12f)
        {
            right = Vector3.Normalize(right);
            // Rows takes right, up and forward, so the chassis up becomes the ground normal.
            ali = new Rows(right, ground, Vector3.Cross(right, ground));
        }
        rot = Rows.Concat(cyaw, ali);
        return true;
    }

    /// <summary>Continuous-control probe for transition AI: same dynamic model with
    /// temporary controls; the vehicle's state is restored afterwards.
    /// With 'far' set, the cheap far-step motion is used.</summary>
    public (Vector3 pos, Vector3 vel, Rows rot) Predict(Vehicle v, float frameDelta, bool far, bool isPlayer,
        float steer, float throttle)
    {
        // Controls are swapped in temporarily; the finally block puts them back even if a step
        // throws.
        float steer0 = v.Steer, throttle0 = v.Throttle;
        v.Steer = steer; v.Throttle = throttle;
        try
        {
            // The far path never writes to the vehicle, so only the controls need restoring; a
            // declined step reports the current position with zero velocity.
            if (far) return CheapMotion(v, frameDelta, isPlayer, out var p2, out var v2, out var r2, out _, out _)
                ? (p2, v2, r2) : (v.Pos.ToVector3(), Vector3.Zero, v.Rot);
            // Forces writes position, velocity, rotation and angular velocity, so these four are
            // saved and restored; its returned flags are discarded and never reach v.Flags.
            var (pos0, vel0, rot0, spin0) = (v.Pos, v.Vel, v.Rot, v.AngVel);
            Forces(v, frameDelta, isPlayer, out _, out _);
            var result = (v.Pos.ToVector3(), v.Vel, v.Rot);
            (v.Pos, v.Vel, v.Rot, v.AngVel) = (pos0, vel0, rot0, spin0);
            return result;
        }
        finally { v.Steer = steer0; v.Throttle = throttle0; }
    }

    /// <summary>After far stepping, put the vehicle back on the ground height
    /// and normal and settle its attitude on the ground.</summary>
    public void Rejoin(Vehicle v, float frameDelta)
    {
        var pos = v.Pos;
        // Only the height and normal at the current X and Z are used; the vehicle's Y is replaced
        // outright.
        var (height, normal) = my.Query(pos.X, pos.Y, pos.Z);
        v.Pos = new Double3(pos.X, height, pos.Z);
        v.GroundNormal = normal;
        // Zero acceleration means no load transfer into the suspension, and rejoin mode always
        // snaps the chassis to the plane through the wheel contacts.
        Attitude(v, Vector3.Zero, 0, frameDelta, rejoin: true);
        // FarStepped is cleared only after settling, so Attitude still sees the far state.
        v.Flags &= ~VehicleFlags.FarStepped;
    }

    /// <summary>Full frame: if the vehicle was far-stepped, Rejoin runs first;
    /// then object contacts and the physics substeps.</summary>
    public void Frame(Vehicle v, float frameDelta, bool isPlayer = true)
    {
        // Rejoin comes first so the substeps start from a grounded attitude.
        if ((v.Flags & VehicleFlags.FarStepped) != 0) Rejoin(v, frameDelta);
        // Runs once per frame over the whole frameDelta; any contact it stores in v.Rec is
        // consumed by Collide in the first substep.
        if (!ExternalContacts) ObjectContacts(v, frameDelta);
        var (steps, dt) = Substeps(frameDelta);
        // Stored before stepping because Step passes FrameDelta to the engine update.
        FrameDelta = frameDelta;
        for (int step = 0; step < steps; step++) Step(v, dt, isPlayer);
    }

    /// <summary>Frame for a remote vehicle in a session (client cosmetic or server-fallback).
    /// World contacts come from the separate <see cref="StaticContacts"/> pass;
    /// the session supplies grounded state and signed speed.</summary>
    public void ExternalFrame(Vehicle v, float frameDelta, bool grounded, float signedSpeed)
    {
        // No motion is integrated here; only timers and rough-surface rolls run per substep, so
        // damage timing and the random stream keep pace with a locally stepped vehicle.
        var (steps, dt) = Substeps(frameDelta);
        FrameDelta = frameDelta;
        for (int step = 0; step < steps; step++)
        {
            Damage?.Timer(v, dt);
            // Rough-surface roll: fires while grounded and moving faster than
            // 7.65 units/s; without damage handling the random stream still advances.
            if (grounded && signedSpeed > 7.65f)
                if (Damage is { } d) d.Rough(v, dt); else mz.Next();
        }
    }

    /// <summary>World/static-object damage events. Null in the headless sim.</summary>
    public IStepDamage? Damage { get; set; }

    /// <summary>
    /// One physics substep: Collide and Rollover run before the force pass, then Forces moves the
    /// vehicle, and the grounded or airborne branch settles wheels, flags and skids before the
    /// engine update.
    /// </summary>
    public void Step(Vehicle v, float dt, bool isPlayer)
    {
        // Damage timing runs per substep here, unlike CheapFrame.
        Damage?.Timer(v, dt);
        // Terrain sweep + vehicle↔vehicle contacts happen BEFORE forces.
        Collide(v, dt);
        // Rollover may flip the vehicle, set Wrecked or queue a landing before forces are applied.
        Rollover(v);
        // Dead or disabled vehicles always brake fully.
        if ((v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) != 0)
            v.Throttle = -1f;

        float spin = v.Speed;
        // Wheel spin advances by the unsigned speed, so it never runs backwards.
        foreach (var w in v.Wheels) w.Spin += spin * dt;
        // Steer of ±1 maps to ∓π/4 (45°) on the front wheels only.
        v.FrontRight.SteerAngle = v.FrontLeft.SteerAngle = v.Steer * -MathF.PI / 4f;

        // Start-of-step flags drive landing detection and tell Attitude whether it may keep the
        // rotated attitude.
        VehicleFlags flagsAtStart = v.Flags;
        var endFlags = Forces(v, dt, isPlayer, out float signed, out Vector3 accel);
        v.Accel = accel;
        v.Speed = MathF.Abs(signed);

        // A landing is Airborne at the start but not at the end, on a live vehicle, and is only
        // acted on when Damage is set.
        if (Damage is { } d
            && (flagsAtStart & VehicleFlags.Airborne) != 0 && (endFlags & VehicleFlags.Airborne) == 0
            && (flagsAtStart & (VehicleFlags.Dead | VehicleFlags.Disabled)) == 0)
        {
            // The fall is measured from the last grounded height: grounded at 50 and landing at 10
            // gives 40, over 35, so the vehicle is killed.
            if (v.GroundHeight - v.Pos.Y > 35.0)
            {
                // The 35-unit fall kill: flags first, then damage.
                v.Flags = endFlags;
                d.FallKill(v);
                // Returning here skips the ground settle and the engine update for this step.
                return;
            }
            // The landing is queued before its damage; if that damage kills or disables the
            // vehicle, the rest of the step is skipped.
            Landings.Add(v);
            d.Landing(v, -v.Vel, v.GroundNormal);
            if ((v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) != 0)
                return;
        }

        if ((endFlags & VehicleFlags.Airborne) == 0)
        {
            v.Flags = endFlags;
            var footprint = v.Pos;
            // Upside down, the footprint moves along the up axis by RideOffset so the surface and
            // height are read under the roof side.
            if (v.Rot.Up.Y < 0f) footprint += v.Rot.Up * v.P.RideOffset;
            v.Surface = my.SurfaceId(footprint.X, footprint.Z);
            var (height, normal) = my.Query(footprint.X, footprint.Y, footprint.Z);
            v.GroundNormal = normal;
            // Load falls with the cube of the normal's Y: on a 30° slope Y is 0.866, giving 0.65 ×
            // 9.8 ≈ 6.36.
            v.NormalLoad = normal.Y * normal.Y * normal.Y * 9.8f;
            if ((v.Flags & VehicleFlags.Airborne) == 0) v.GroundHeight = height;
            // Attitude uses the acceleration from Forces for load transfer before the chassis is
            // levelled.
            Attitude(v, accel, flagsAtStart, dt);
            bool slide = (endFlags & VehicleFlags.Sliding) != 0;
            // Sliding survives only if Forces reported it and the vehicle is still alive.
            var e = slide && (v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) == 0
                ? v.Flags | VehicleFlags.Sliding : v.Flags & ~VehicleFlags.Sliding;
            v.Flags = e;
            Skid(v.RearLeft, slide);
            Skid(v.RearRight, slide);
            // The same roll as ExternalFrame, only for forward signed speed above 7.65; without
            // Damage, one value is still drawn so the stream stays aligned.
            if (signed > 7.65f)
                if (Damage is { } rd) rd.Rough(v, dt); else mz.Next();
        }
        else
        {
            // In flight, sliding and skids are cleared and every wheel, middle ones included, runs
            // locked so its travel settles at TravelMin.
            v.Flags = endFlags & ~VehicleFlags.Sliding;
            Skid(v.RearLeft, false);
            Skid(v.RearRight, false);
            foreach (var w in v.Wheels.Concat(v.MiddleWheels))
                Suspension(v, w, true, 0, 0);
        }

        // The engine gets the rendered frame interval, not the substep dt.
        v.Engine.Update(v.Throttle, signed, v.Flags, v.Gear < 0, v.DriveState, FrameDelta);
    }

    /// <summary>True in an online session: contacts are supplied from outside and
    /// the object contact pass does not run in <see cref="Frame"/>.</summary>
    public bool ExternalContacts { get; init; }

    /// <summary>Object collision pass, split out of <see cref="Frame"/> so the
    /// host can run it on vehicles its own sim didn't step.</summary>
    public void StaticContacts(Vehicle v, float frameDelta, bool signsOnly = false) => ObjectContacts(v, frameDelta, signsOnly);

    /// <summary>The rendered frame interval last handed to <see cref="Frame"/>
    /// or <see cref="ExternalFrame"/>.</summary>
    public float FrameDelta { get; set; }

    /// <summary>Substep for speed, traction, acceleration, and world
    /// interaction; the vehicle is then turned by the yaw rate about its pivot.
    /// <paramref name="isPlayer"/>: local human driver; false for AI and
    /// remote-network steps.</summary>
    VehicleFlags Forces(Vehicle v, float dt, bool isPlayer, out float signedSpeedOut, out Vector3 accelOut)
    {
        float throttle = v.Throttle;
        accelOut = default;
        var flags = v.Flags;

        // Any vehicle that is airborne or has no JustLanded flag takes the flight test first; a
        // grounded vehicle close to the ground falls through to the ground path below.
        if ((flags & VehicleFlags.Airborne) != 0 || (flags & VehicleFlags.JustLanded) == 0)
        {
            // Free flight under gravity until the ride centre reaches the ground.
            var p = v.Pos.ToVector3();
            var vel = v.Vel;
            // Constant-acceleration update: Y gets v·dt plus ½·g·dt², and velocity Y gains g·dt
            // afterwards.
            p.X += vel.X * dt; p.Z += vel.Z * dt;
            p.Y += (vel.Y + -4.9f * dt) * dt;
            vel.Y += Gravity * dt;
            float ground = my.Query(p.X, p.Y, p.Z).Item1;
            var rideCentre = p;
            // Tipped vehicles measure the height from the roof side.
            if (v.Rot.Up.Y <= 0f) rideCentre += v.Rot.Up * v.P.RideOffset;
            float above = rideCentre.Y - ground;
            // Stays in flight above 0.5, or while already airborne and higher than last step:
            // airborne at 0.3 then 0.4 keeps flying, but at 0.4 then 0.2 it lands.
            if (((flags & VehicleFlags.Airborne) != 0 && above > v.HeightAboveGround) || above > 0.5f)
            {
                v.HeightAboveGround = above;
                v.Pos = Double3.From(p); v.Vel = vel;
                signedSpeedOut = vel.Length();
                // In flight the pitch rate eases toward -0.05π with dt as the blend factor.
                if (v.AngVel.X > -0.05f * MathF.PI) v.AngVel.X = Ease(v.AngVel.X, -0.05f * MathF.PI, dt);
                v.Rot = Rotate(v.Rot, v.AngVel, dt);
                // Flight clears landing, sliding and blending, and the ground path is not run this
                // step.
                return (flags & ~(VehicleFlags.JustLanded | VehicleFlags.Sliding | VehicleFlags.Blending))
                    | VehicleFlags.Airborne;
            }
            v.HeightAboveGround = above;
            if ((flags & VehicleFlags.Airborne) != 0)
            {
                // Landing snaps Y to the ground and keeps the flight velocity; the ground path is
                // skipped for this step.
                p.Y = ground;
                v.Pos = Double3.From(p); v.Vel = vel;
                signedSpeedOut = vel.Length();

                var endFlags = (flags & ~VehicleFlags.Airborne) | VehicleFlags.JustLanded;
                // Only the player can land into a slide, when the sideways speed exceeds 1 unit/s.
                if (isPlayer && MathF.Abs(Vector3.Dot(v.Rot.Right, vel)) > 1f)
                    endFlags |= VehicleFlags.Sliding;
                return endFlags;
            }
        }

        var normal = v.GroundNormal;
        var forward = v.Rot.Forward;
        var right = v.Rot.Right;
        // Rolling means the chassis up axis is within about 84° of perpendicular to the ground
        // normal, or beyond it.
        bool rolling = Vector3.Dot(normal, v.Rot.Up) < 0.1f;

        if (rolling || v.Handbrake != 0 || v.DriveState == 0)
            throttle = -1f; // force the deceleration / rolled-over traction path

        // In DriveState 2, zero or positive throttle becomes coasting.
        if (throttle > -0.0001f && v.DriveState == 2)
            throttle = 0f;
        // Braking is doubled the same way as in CheapMotion.
        if (throttle < 0f && v.Unk_0xf4 != 0)
            throttle += throttle;

        var velocity = v.Vel;
        // Speed takes its sign from the velocity against the heading.
        float speed = v.Speed * (Vector3.Dot(forward, velocity) < 0f ? -1 : 1);
        float brakeBlend = 1f;
        bool slide;
        bool skipTraction;

        // Throttling while moving against the gear faster than 1 unit/s slides: Gear 1 at speed -3
        // gives -3, below -1.
        if (-1f > speed * v.Gear && throttle > 0.0001f)
        {
            // Throttle against the direction of travel: the vehicle slides.
            skipTraction = true; slide = true;
            flags |= VehicleFlags.Sliding;
        }
        else if (v.Handbrake != 0 && v.Speed > 2f)
        {
            skipTraction = true;
            slide = true;
            // brakeBlend is set only when the slide starts: at speed 6 it is 0.6, and later it
            // scales the commanded yaw.
            if ((flags & VehicleFlags.Sliding) == 0) brakeBlend = speed * 0.1f;
        }
        else
        {
            skipTraction = false;
            // Otherwise the slide state carries over from the last step.
            slide = (flags & VehicleFlags.Sliding) != 0;
        }

        // DriveForce sets skipTraction when the demanded force exceeds grip.
        float drive = DriveForce(v, throttle, rolling, (uint)flags, ref skipTraction);
        if (skipTraction) slide = true;

        float yaw = 0f, blend = 1f;
        flags &= ~VehicleFlags.Blending;
        if (!slide && !rolling)
        {
            // A turn demand over twice the cornering load also starts a slide.
            yaw = YawRate(v, speed, isPlayer, ref blend, out bool limited);
            if (limited) { skipTraction = true; slide = true; }
        }

        bool wheelPath = slide;
        // Per-wheel share of the normal load.
        float load = v.NormalLoad * 0.25f;

        Vector3 accel = Vector3.Zero;
        if (v.Speed >= 1f)
        {
            // Air drag plus rolling resistance against the velocity.
            float drag = v.P.Drag * v.Speed * v.Speed * -0.1f;
            float rolling0 = v.RearRight.Rolling + v.RearLeft.Rolling
                           + v.FrontRight.Rolling + v.FrontLeft.Rolling;
            // Drag and surface rolling resistance are combined into one factor, scaled by
            // v.InvSpeed and applied along the velocity.
            float unit = v.InvSpeed * (drag - my.Surface(v.Surface).Rolling * rolling0 * load);
            accel = velocity * unit;
        }

        // Item2 of splitting gravity against the ground normal is the slope pull that is compared
        // with grip below.
        var gravity = VecOps.Split(new Vector3(0, Gravity, 0), normal).Item2;

        float gripLoad = SurfaceGrip(v) * load;
        float gripSum = (v.FrontRight.Grip + v.FrontLeft.Grip
                       + v.RearRight.Grip + v.RearLeft.Grip) * gripLoad;
        // Compared squared: the slope pull beats the tyres when it exceeds the four grips times
        // the per-wheel grip load.
        if (gravity.LengthSquared() > gripSum * gripSum)
        {
            // The slope pull exceeds what the tyres can hold.
            skipTraction = true; wheelPath = true;
        }

        Vector3 torque = Vector3.Zero;
        Vector3 chMove;
        // Wheel forces apply when rolled, or when sliding above 1 unit/s; gravity's full slope
        // pull then acts on the chassis.
        if (rolling || (wheelPath && v.Speed >= 1f))
        {
            chMove = gravity;
            // Locked wheels oppose all motion at the wheel; rolling ones resist only sideways
            // motion.
            bool locked = rolling || v.Throttle < -0.5f || v.Handbrake != 0;
            if ((v.Flags & VehicleFlags.CommandedYaw) == 0)
            {
                // Each wheel adds its grip force and yaw torque.
                foreach (var hardpoint in v.Wheels)
                    WheelForce(v, hardpoint, gripLoad, locked, ref accel, ref torque);
            }
            else
            {
                // Commanded yaw: only a sideways-spring term against lateral motion.
                float lateral = -(Vector3.Dot(right, v.Vel) * v.InvSpeed * gripSum);
                accel += right * lateral;
            }
        }
        else
        {
            // On the grip path only the slope pull along the heading moves the chassis.
            chMove = forward * Vector3.Dot(forward, gravity);
        }

        if (skipTraction) slide = true;
        // prev keeps the start position so a step that reverses the velocity can be undone.
        Vector3 old = v.Pos.ToVector3(), prev = old;
        Vector3 newVel, totalAccel;
        if (!slide)
        {
            float moveYaw; Vector3 slideVel;
            // At full blend the velocity is rebuilt along the heading; a partial blend keeps the
            // real velocity and scales the yaw, marking Blending.
            if (blend >= 1f)
            {
                slideVel = forward * speed;
                moveYaw = yaw;
            }
            else
            {
                slideVel = velocity;
                flags |= VehicleFlags.Blending;
                moveYaw = blend * yaw;
            }

            var turnAccel = accel + right * -(moveYaw * speed);
            // Braking force is integrated together with the turn, so the reversal check below can
            // stop the vehicle.
            if (throttle < 0f) turnAccel += forward * drive;
            Integrate(ref old, ref slideVel, turnAccel, dt);
            // If integration turned the velocity against its start direction, the vehicle stops
            // where it started.
            if (Vector3.Dot(slideVel, velocity) < 0f) { slideVel = Vector3.Zero; old = prev; }
            // Drive, when throttling, and slope pull are applied as a further constant
            // acceleration over dt.
            var halfDt = throttle <= 0f ? chMove : forward * drive + chMove;
            old += 0.5f * dt * dt * halfDt;
            slideVel += halfDt * dt;
            newVel = slideVel;
            // Reported back to Step for load transfer in Attitude.
            totalAccel = halfDt + turnAccel;
        }
        else
        {
            // Sliding keeps the whole velocity; drag and wheel forces act on it before drive and
            // slope pull.
            flags |= VehicleFlags.Sliding;
            var slideVel = velocity;
            Integrate(ref old, ref slideVel, accel, dt);
            if (Vector3.Dot(slideVel, velocity) < 0f) { slideVel = Vector3.Zero; old = prev; }
            var halfDt = forward * drive + chMove;
            old += 0.5f * dt * dt * halfDt;
            slideVel += halfDt * dt;
            newVel = slideVel; totalAccel = halfDt + accel;
            if ((v.Flags & VehicleFlags.CommandedYaw) == 0)
            {
                float turn = (v.AngVel.Y + 0.5f * torque.Y * dt) * dt;
                // The turn over dt is divided back by dt; a tiny dt multiplies by 1e30 instead.
                yaw = dt > 0.0001f ? turn / dt : turn * 1e30f;
            }
            else
            {
                // Commanded yaw: steer × gear, scaled by speed below 1 unit/s,
                // eased by the yaw rate limit, then blended.
                yaw = v.Steer * v.Gear * MathF.PI;
                if (v.Speed < 1f) yaw *= v.Speed;
                float k = v.P.YawRateLimit * dt;
                if (k >= 0f && k <= 0.95f && MathF.Abs(yaw - v.AngVel.Y) >= 0.005f)
                    yaw = k * (yaw - v.AngVel.Y) + v.AngVel.Y;
                yaw *= brakeBlend;
            }
        }

        // The vehicle turns about a pivot PivotForward ahead of its position; the pivot stays put
        // and the position is recomputed from the turned heading.
        var move = old + forward * v.P.PivotForward;
        var cyaw = Rows.AboutY(-(yaw * dt));
        var rot = Rows.Concat(cyaw, v.Rot);
        old = move - rot.Forward * v.P.PivotForward;
        v.Rot = rot;
        v.Pos = Double3.From(old);

        // The double cross product keeps only the part of the velocity in the ground plane; for a
        // unit normal this is v − (v·n)n.
        newVel = Vector3.Cross(Vector3.Cross(normal, newVel), normal);
        float signed = newVel.Length();
        if (Vector3.Dot(newVel, rot.Forward) < 0f) signed = -signed;
        // While braking, motion under 1 unit/s snaps to rest and ends the slide; the reported
        // acceleration is zeroed only if the vehicle was already at rest.
        if (throttle < 0f && signed > -1f && signed < 1f)
        {
            if (v.Vel == Vector3.Zero) totalAccel = Vector3.Zero;
            newVel = Vector3.Zero;
            signed = 0f;
            flags &= ~(VehicleFlags.Sliding | VehicleFlags.Blending);
        }
        else if (slide && !skipTraction && MathF.Abs(Vector3.Dot(rot.Right, newVel)) < 3f)
            flags &= ~(VehicleFlags.Sliding | VehicleFlags.Blending);

        v.Vel = newVel;
        v.AngVel.Y = yaw;
        signedSpeedOut = signed;
        accelOut = totalAccel;
        return flags;
    }

    /// <summary>Contact response for the recorded contact (object, vehicle or a
    /// new terrain crossing). Run BEFORE the force pass.</summary>
    void Collide(Vehicle v, float dt)
    {
        // With no recorded hit, the terrain sweep may supply one.
        if (!v.Rec.Hit)
        {
            // Only a new terrain contact is resolved; a persisting one is left alone.
            if (!TerrainSweep(v, dt)) { v.Flags &= ~VehicleFlags.TerrainContact; return; }
            if ((v.Flags & VehicleFlags.TerrainContact) != 0) return;
            // TerrainContact stays set until a sweep finds no crossing, so each crossing is
            // resolved once.
            v.Flags |= VehicleFlags.TerrainContact;
        }

        var vel = v.Vel;
        var n = v.Rec.N;
        float cx = v.Rec.C.X, cz = v.Rec.C.Z;
        // A contact point at the chassis origin in X and Z gives no lever arm, so no response is
        // made.
        if (cx * cx < 1e-8f && cz * cz < 1e-8f) return;

        var cp = new Vector3(cx, 0f, cz);
        // Incidence damping is 1 − 0.75·cos², with cos the velocity's share along the normal:
        // head-on gives 0.25, grazing gives 1.
        float kf = v.Speed <= 1e-4f ? 1f
                 : 1f - .75f * MathF.Pow(Vector3.Dot(vel, n) * v.InvSpeed, 2f);
        kf = System.Math.Clamp(kf, .25f, 1f);

        Vector3 avel;
        if (v.Rec.Other is Vehicle c)
        {
            // Mass-weighted velocity solve against the other vehicle's recorded
            // velocity, with a minimum separation speed of 4 along the normal.
            float m1 = v.P.Mass, m2 = v.Rec.OtherMass;
            // avg is the mass-weighted common velocity; equal masses give the midpoint of the two
            // velocities.
            var avg = (vel * m1 + v.Rec.OtherVel * m2) * (1f / (m1 + m2));
            var vr = vel - avg;
            // Relative to avg, the tangential part is halved and the normal part is reversed and
            // halved, for a unit normal.
            vr = vr * .5f + n * -Vector3.Dot(n, vr);
            // Below 4 units/s of separation the relative velocity becomes 4 along the normal.
            if (Vector3.Dot(vr, vr) < 16f) vr = n * 4f;
            vel = vr + avg;
            // Spin comes from the local relative velocity crossed with the contact arm, divided by
            // the arm's squared length.
            avel = Vector3.Cross(v.Rot.ToLocal(v.Rec.RelVel), cp) / Vector3.Dot(cp, cp);
            Impacts.Add((v, v.Rec.Other, v.Rec.RelVel, n, v.Rec.C));
            CarHits.Add((v, c, v.Rec.RelVel));
        }
        else
        {
            // Reflect about the normal and damp by the incidence factor.
            vel = (vel + n * (-2f * Vector3.Dot(n, vel))) * kf;
            // Only a terrain impact faster than 4 units/s is queued and sent to damage.
            if (Vector3.Dot(vel, vel) > 16f)
            {
                if (v.Rec.Other == null)
                {
                    Impacts.Add((v, null, v.Rec.RelVel, n, v.Rec.C));
                    Damage?.TerrainImpact(v, v.Rec.RelVel, n, v.Rec.C);
                }
            }
            else if (v.Rec.Other != null
                     || ((v.Flags & VehicleFlags.Airborne) == 0 && v.Rot.Up.Y > 0f))
                vel = n * 4f;                                    // the < 4 floor
            if (vel.Y > 1f) vel.Y *= .2f;                        // Y compress
            // Spin from a static hit scales with speed: at speed 10 the factor is 1.
            avel = Vector3.Cross(v.Rot.ToLocal(n), cp) * (v.Speed * 1e-1f);
        }

        // Just-landed vehicles get no spin from contacts.
        if ((v.Flags & VehicleFlags.JustLanded) == 0)
        {
            var av = v.AngVel + avel * v.P.YawRateLimit;
            // Each limit rescales the whole spin vector, keeping its direction: X within ±π/2, Y
            // within ±π, Z within ±π/4; an X of π halves all three.
            if (av.X > .5f * MathF.PI) av *= .5f * MathF.PI / av.X;
            else if (av.X < -.5f * MathF.PI) av *= -.5f * MathF.PI / av.X;
            if (av.Y > MathF.PI) av *= MathF.PI / av.Y;
            else if (av.Y < -MathF.PI) av *= -MathF.PI / av.Y;
            if (av.Z > .25f * MathF.PI) av *= .25f * MathF.PI / av.Z;
            else if (av.Z < -.25f * MathF.PI) av *= -.25f * MathF.PI / av.Z;
            v.AngVel = av;
        }
        v.Vel = vel; v.Speed = vel.Length();

        // The vehicle moves over the full dt with the new velocity.
        var p = v.Pos + vel * dt;
        if ((v.Flags & VehicleFlags.Airborne) != 0
            && v.GroundHeight - (float)p.Y > 35f && (v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) == 0)
        {
            Damage?.FallKill(v);   // 35-unit fall kill while airborne
        }
        v.Pos = p;
        // The contact spin is applied to the rotation straight away.
        v.Rot = Rotate(v.Rot, v.AngVel, dt);
        // Clearing the record makes the next step sweep or take a fresh object contact.
        v.Rec.Clear();
        // Any contact puts a live vehicle into a slide.
        if ((v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) == 0) v.Flags |= VehicleFlags.Sliding;
        else v.Flags &= ~VehicleFlags.Sliding;

        // rear skids on any contact.
        Skid(v.RearLeft, true);
        Skid(v.RearRight, true);
    }

    /// <summary>
    /// A wheel at its suspension limit never marks. Switching a mark on takes no random value; each
    /// further step with the mark on draws one from mz.
    /// </summary>
    internal void Skid(Wheel w, bool on)
    {
        if (!on || w.AtLimit) { w.Marking = false; return; }
        if (!w.Marking) w.Marking = true;
        else mz.Next();
    }

    /// <summary>Static world-object swept pass. Queues the earliest object hit
    /// for the step; drive-on nodes whose normal points up more than 0.3 mark
    /// the vehicle in <see cref="DriveOns"/> instead.</summary>
    void ObjectContacts(Vehicle v, float dtFrame, bool signsOnly = false)
    {
        // Only grounds that carry static objects have anything to test.
        if (my is not Collision.IHasStatics statics) return;
        var pos = v.Pos.ToVector3();
        var (chassisBody, body) = v.BodySphere();
        var centre = pos + v.Rot.ToWorld(chassisBody);
        // sphere/AABB pre-filter over the frame's motion.
        var motion = centre + v.Vel * dtFrame;
        float minX = MathF.Min(centre.X, motion.X) - body, maxX = MathF.Max(centre.X, motion.X) + body;
        float minZ = MathF.Min(centre.Z, motion.Z) - body, maxZ = MathF.Max(centre.Z, motion.Z) + body;

        // mid-chassis height for the ray probes.
        float chassisY = (v.BoxY[1] + v.BoxY[3]) * .5f;
        // Four probes at the chassis corners, at mid height, from the first and last box extents.
        var probes = new Vector3[]
        {
            new(v.BoxX[0], chassisY, v.BoxZ[0]), new(v.BoxX[3], chassisY, v.BoxZ[0]),
            new(v.BoxX[3], chassisY, v.BoxZ[3]), new(v.BoxX[0], chassisY, v.BoxZ[3])
        };

        float nearest = float.MaxValue;
        Contact best = default;
        bool anyDriveOn = false;
        foreach (var o in statics.World.Objects)
        {
            // Non-solid objects are never tested.
            if (!o.Solid) continue;
            if (o.SignPlacement)
            {
                // Signs test their spheres, or one sphere from the object's
                // centre and radius when none were parsed.
                var nodes = o.Spheres.Count > 0 ? o.Spheres : new System.Collections.Generic.List<Collision.NodeSphere>(1) { new(o.Centre, o.SphereRadius) };
                foreach (var signNode in nodes)
                {
                    // Quick XZ reject around the vehicle position, widened by the distance
                    // travelled in the frame.
                    if (new Vector2(signNode.Centre.X - pos.X, signNode.Centre.Z - pos.Z).LengthSquared()
                        > (body + signNode.Radius + v.Speed * dtFrame) * (body + signNode.Radius + v.Speed * dtFrame)) continue;
                    // Signs only report and call damage; they never set v.Rec. The first sphere
                    // hit ends the object.
                    if (SphereHitsBox(v, signNode.Centre, signNode.Radius, dtFrame))
                    {
                        ObjectHits.Add((v, o.Name, o.Type, Vector3.UnitY, v.Speed));
                        if (Damage is { } d) d.StaticContact(v, o, new Contact { Hit = true, Other = o });
                        break;
                    }
                }
                continue;
            }

            // In a signs-only pass, objects without sign nodes are skipped.
            if (signsOnly && !o.Nodes.Exists(n => n.Sign)) continue;
            if (o.Centre.X + o.Radius < minX || o.Centre.X - o.Radius > maxX
                || o.Centre.Z + o.Radius < minZ || o.Centre.Z - o.Radius > maxZ) continue;
            // The larger of the object's two radii is used for the swept test.
            if (!SweptSphere(pos, v.Vel, o.Centre, body + MathF.Max(o.Radius, o.BoundRadius), dtFrame)) continue;

            // Walk-order pick: lower walk rank wins, then the earlier time.
            float first = float.MaxValue;
            int firstRank = int.MaxValue;
            Contact found = default;
            // A lower walk rank beats an earlier time: rank 1 at t 0.02 wins over rank 2 at t
            // 0.01.
            bool Acc(int node, float t)
            {
                int r = o.WalkRank(node);
                return r < firstRank || r == firstRank && t < first;
            }

            foreach (var b in o.Boxes)
            {
                if (signsOnly && !o.SignNode(b.Node)) continue;
                if (o.Unfelt(b.Node)) continue;
                if (!SweptSphere(pos, v.Vel, b.Origin, body + b.Reach, dtFrame)) continue;
                var tc = BoxBox(v, b, dtFrame); if (tc is not { } contact || !Acc(b.Node, contact.T)) continue;
                first = contact.T; firstRank = o.WalkRank(b.Node); found = contact with { Other = o, Node = b.Node };
            }
            foreach (var sph in o.Spheres)
            {
                if (signsOnly && !o.SignNode(sph.Node)) continue;
                if (o.Unfelt(sph.Node)) continue;
                if (!SweptSphere(pos, v.Vel, sph.Centre, body + sph.Radius, dtFrame)) continue;
                var tc = SphereContact(v, sph.Centre, sph.Radius, dtFrame);
                if (tc is not { } contact || !Acc(sph.Node, contact.T)) continue;
                first = contact.T; firstRank = o.WalkRank(sph.Node); found = contact with { Other = o, Node = sph.Node };
            }
            // A signs-only pass keeps sign-node polygons; otherwise unfelt nodes are filtered out,
            // and the list is copied only when there are some.
            var polys = signsOnly ? o.Polys.FindAll(q => o.SignNode(q.Node))
                : o.Polys.Exists(q => o.Unfelt(q.Node))
                ? o.Polys.FindAll(q => !o.Unfelt(q.Node)) : o.Polys;
            List<int>? beyond = null;
            bool containerPresent = false, containerReached = false;
            foreach (var b in o.MeshBounds)
            {
                bool reached = SweptSphere(pos, v.Vel, b.Origin, body + b.Reach, dtFrame);
                // Bounds with a negative node stand for the root; nodes whose bounds the sweep
                // does not reach are collected in beyond.
                if (b.Node < 0) { containerPresent = true; containerReached |= reached; continue; }
                if (!reached) (beyond ??= new()).Add(b.Node);
            }
            bool rootReached = !containerPresent || containerReached;
            if (beyond != null || !rootReached)
                polys = polys.FindAll(q => q.Node >= 0 ? beyond == null || !beyond.Contains(q.Node) : rootReached);
            foreach (var local in probes)
            {
                if (polys.Count == 0) break;
                var origin = pos + v.Rot.ToWorld(local);
                // Each probe's ray follows its point velocity, chassis velocity plus rotation.
                var vel = v.Vel + v.Rot.ToWorld(Vector3.Cross(local, v.AngVel));
                var (hitT, poly) = Collision.StaticWorld.RayMesh(polys, origin, vel, dtFrame, o.WalkRank);
                if (poly == null || !Acc(poly.Node, hitT)) continue;
                first = hitT; firstRank = o.WalkRank(poly.Node);
                found = new Contact { Hit = true, Other = o, T = hitT, C = local, RelVel = -vel, N = poly.N, Node = poly.Node };
            }

            if (found.Hit)
            {
                // Drive-on hits with a normal pointing up over 0.3 only mark the vehicle and never
                // compete as the nearest hit.
                if (DriveOnNode(o, found.Node ?? -1) && found.N.Y > .3f) anyDriveOn = true;
                else if (first < nearest) { nearest = first; best = found; }
            }
        }

        // DriveOns holds each vehicle once.
        if (anyDriveOn && !DriveOns.Contains(v)) DriveOns.Add(v);

        // Between objects, only the earliest time decides; rank matters only within one object.
        if (best.Hit)
        {
            var obj = (Collision.StaticObject)best.Other!;
            // Hits without a node count as type 4 when the object is type 4; node hits count when
            // the node is a sign. These are reported with type 4 and left out of v.Rec, so they
            // get no physical response.
            bool bucket2 = !best.Node.HasValue || best.Node.Value < 0
               ? obj.Type == 4u : obj.SignNode(best.Node.Value);
            if (!bucket2) v.Rec = best;
            ObjectHits.Add((v, obj.Name, !bucket2 ? obj.TypeAt(best.Node ?? -1) : 4u, best.N, v.Speed));
            Damage?.StaticContact(v, obj, best);
        }
    }

    static bool DriveOnNode(Collision.StaticObject o, int node)
    {
        uint t = o.TypeAt(node);
        // Node types 11 to 13 inclusive are drive-on.
        return t >= 11 && t <= 13;
    }

    /// <summary>Vehicle box against an object node box: the vehicle's perimeter
    /// points are ray-tested against the node box, and if none hits, the node's
    /// perimeter points against the vehicle box.</summary>
    static Contact? BoxBox(Vehicle v, Collision.NodeBox b, float dt)
    {
        var pos = v.Pos.ToVector3();
        // The vehicle box spans BoxX 0 to 3, BoxY 1 to 3 and BoxZ 0 to 3.
        var vehMin = new Vector3(v.BoxX[0], v.BoxY[1], v.BoxZ[0]);
        var vehMax = new Vector3(v.BoxX[3], v.BoxY[3], v.BoxZ[3]);
        float best = float.MaxValue;
        Contact? record = null;
        foreach (var ep in Perimeter(vehMin, vehMax))
        {
            var p = v.Vel + v.Rot.ToWorld(Vector3.Cross(ep, v.AngVel));      // point velocity
            var pl = b.Rot;
            // Each vehicle perimeter point goes into the node box frame and is traced with its own
            // point velocity.
            var lp = pl.ToLocal(pos + v.Rot.ToWorld(ep) - b.Origin);
            var lv = pl.ToLocal(p);
            // Only a strictly earlier entry replaces the current best.
            if (SlabRay(lp, lv, b.Min, b.Max, dt) is not { } h || h.Item1 >= best) continue;
            best = h.Item1;
            record = new Contact { Hit = true, T = h.Item1, C = ep, RelVel = -p, N = pl.ToWorld(h.Item2) };
        }
        // Any vehicle-side hit wins; the reverse pass runs only when there is none.
        if (record != null) return record;
        // In the reverse pass object points move at minus the vehicle velocity in the vehicle
        // frame, with the vehicle's spin left out.
        var lv2 = v.Rot.ToLocal(-v.Vel);
        foreach (var cl in Perimeter(b.Min, b.Max))   // object perimeter points
        {
            var lp = v.Rot.ToLocal(b.Origin + b.Rot.ToWorld(cl) - pos);
            if (SlabRay(lp, lv2, vehMin, vehMax, dt) is not { } h || h.Item1 >= best) continue;
            best = h.Item1;
            // The contact point is the entry point in the vehicle frame, and the normal is the
            // vehicle face's, negated so it points away from the object.
            record = new Contact { Hit = true, T = h.Item1, C = lp + lv2 * h.Item1, RelVel = -v.Vel, N = -v.Rot.ToWorld(h.Item2) };
        }
        return record;
    }

    /// <summary>The eight perimeter points of a box at mid height: corners plus
    /// edge centres.</summary>
    static Vector3[] Perimeter(Vector3 min, Vector3 max)
    {
        float midY = (min.Y + max.Y) * .5f, midX = (min.X + max.X) * .5f, midZ = (min.Z + max.Z) * .5f;
        // The points go round the box in order, corners alternating with edge midpoints.
        return new[]
        {
            new Vector3(min.X, midY, min.Z), new Vector3(midX, midY, min.Z), new Vector3(max.X, midY, min.Z),
            new Vector3(max.X, midY, midZ), new Vector3(max.X, midY, max.Z), new Vector3(midX, midY, max.Z),
            new Vector3(min.X, midY, max.Z), new Vector3(min.X, midY, midZ)
        };
    }

    /// <summary>Segment vs AABB by the slab method, axes in x, z, y order, so a
    /// tie keeps the earlier axis. Returns the entry time and the local entry
    /// normal.</summary>
    static (float t, Vector3 nLocal)? SlabRay(Vector3 p, Vector3 v, Vector3 min, Vector3 max, float dt)
    {
        float tIn = float.MinValue, tOut = float.MaxValue;
        Vector3 n = default;
        foreach (var axis in new[] { 0, 2, 1 })
        {
            float pa = p[axis], va = v[axis], lo = min[axis], hi = max[axis];
            // Motion parallel to a slab hits only if the start lies inside it.
            if (MathF.Abs(va) < 1e-8f)
            {
                if (pa < lo || pa > hi) return null;
                continue;
            }
            float t1 = (lo - pa) / va, t2 = (hi - pa) / va;
            if (t1 > t2) (t1, t2) = (t2, t1);
            // Only a strictly later entry changes the normal, so ties keep the earlier axis.
            if (t1 > tIn)
            {
                tIn = t1;
                n = Vector3.Zero;
                // The normal faces against the motion along that axis.
                n[axis] = va > 0 ? -1f : 1f;
            }
            if (t2 < tOut) tOut = t2;
        }
        // Misses when the slabs never overlap, the box is behind, the start is already inside (tIn
        // < 0), or entry comes after dt. Example: X from -2 at speed 10 into -1..1 enters at 0.1
        // with normal -X.
        if (tIn > tOut || tOut < 0f || tIn < 0f || tIn > dt) return null;
        return (tIn, n);
    }

    /// <summary>Sphere against the vehicle box at the start, middle and end of
    /// the step.</summary>
    static bool SphereHitsBox(Vehicle v, Vector3 centre, float radius, float dt)
    {
        var vehMin = new Vector3(v.BoxX[0], v.BoxY[1], v.BoxZ[0]);
        var vehMax = new Vector3(v.BoxX[3], v.BoxY[3], v.BoxZ[3]);
        var pos = v.Pos.ToVector3();
        for (int i = 0; i <= 2; i++)
        {
            // Samples at 0, dt/2 and dt; the closest box point comes from clamping the sphere
            // centre in the vehicle frame.
            var local = v.Rot.ToLocal(centre - (pos + v.Vel * (dt * i * 0.5f)));
            if ((Vector3.Clamp(local, vehMin, vehMax) - local).LengthSquared() < radius * radius) return true;
        }
        return false;
    }

    static Contact? SphereContact(Vehicle v, Vector3 centre, float radius, float dt)
    {
        var vehMin = new Vector3(v.BoxX[0], v.BoxY[1], v.BoxZ[0]);
        var vehMax = new Vector3(v.BoxX[3], v.BoxY[3], v.BoxZ[3]);
        var pos = v.Pos.ToVector3();
        for (int i = 0; i <= 2; i++)
        {
            float t = dt * i * .5f;
            // Same three samples as SphereHitsBox, but the earliest touching one becomes the
            // contact.
            var start = v.Rot.ToLocal(centre - (pos + v.Vel * t));
            var nearest = Vector3.Clamp(start, vehMin, vehMax);
            if ((nearest - start).LengthSquared() >= radius * radius) continue;
            // The normal points from the sphere centre toward the box, pushing the vehicle away; a
            // centre inside the box uses the vehicle position minus the centre, and failing that
            // UnitY.
            var worldNormal = v.Rot.ToWorld(nearest - start);
            if (worldNormal.LengthSquared() < 1e-8f) worldNormal = pos + v.Vel * t - centre;
            var normal = worldNormal.LengthSquared() > 1e-8f ? Vector3.Normalize(worldNormal) : Vector3.UnitY;
            return new Contact
            {
                Hit = true,
                T = t,
                C = nearest,
                RelVel = -(v.Vel + v.Rot.ToWorld(Vector3.Cross(nearest, v.AngVel))),
                N = normal
            };
        }
        return null;
    }

    // ---------------------------------------------------------- sphere sweep
    /// <summary>Swept sphere test: the closest approach of a moving centre to
    /// a fixed one within dt, against the summed radius.</summary>
    static bool SweptSphere(Vector3 ca, Vector3 va, Vector3 cb, float rsum, float dt)
    {
        var d = cb - ca;
        // Stationary: plain centre-distance test.
        if (va.X * va.X < 1e-8f && va.Y * va.Y < 1e-8f && va.Z * va.Z < 1e-8f)
            return d.LengthSquared() <= rsum * rsum;
        float den = va.LengthSquared();
        // k is the time of closest approach, clamped to dt; a near-zero velocity tests at dt.
        float k = den < 1e-4f ? dt : Vector3.Dot(va, d) / den;
        if (k > dt) k = dt;
        // A negative k means the spheres are separating, so the start distance is used. Example:
        // moving 10 along X, other centre at (5,1,0), dt 0.2: k 0.5 clamps to 0.2, leaving
        // (3,1,0), a hit if rsum ≥ √10.
        return (k > 0f ? d - va * k : d).LengthSquared() <= rsum * rsum;
    }

    /// <summary>Static world-object hits queued since construction, with the
    /// node type that was hit.</summary>
    public System.Collections.Generic.List<(Vehicle Vehicle, string Name, uint Type, Vector3 Normal, float Speed)> ObjectHits { get; } = new();

    /// <summary>Vehicles standing on drive-on nodes.</summary>
    public System.Collections.Generic.List<Vehicle> DriveOns { get; } = new();

    public System.Collections.Generic.List<Vehicle> Honks { get; } = new();

    /// <summary>Contacts queued this step; the host decides who separates.</summary>
    public System.Collections.Generic.List<(Vehicle A, object? B, Vector3 RelVel, Vector3 Normal, Vector3 Point)> Impacts { get; } = new();
    /// <summary>Vehicle↔vehicle contacts only.</summary>
    public System.Collections.Generic.List<(Vehicle A, Vehicle B, Vector3 RelVel)> CarHits { get; } = new();

    /// <summary>Sweep of the four chassis corners against the bare terrain along
    /// their point velocities, in up to seven sub-steps. The first crossing,
    /// refined by bisection, becomes the contact record.</summary>
    bool TerrainSweep(Vehicle v, float dt)
    {
        var tg = my;
        // Positive when the point is below the bare terrain surface.
        float H(Vector3 q) => tg.BareHeight(q.X, q.Z) - q.Y;
        // Halving bracket: bisect toward whichever side the midpoint keeps.
        Vector3 Bisect(Vector3 inside, Vector3 outside)
        {
            var q = inside;
            for (int i = 0; i < 50; i++)
            {
                q = (inside + outside) * 0.5f;
                float h = H(q);
                // Stops once the midpoint is less than 0.01 above the surface, or after 50
                // halvings.
                if (h < 0f && h > -0.01f) break;
                if (h > 0f) inside = q; else outside = q;
            }
            return q;
        }

        var corners = v.Corners;
        var c = new Vector3[4];
        var d = new Vector3[4];
        var above = new Vector3[4];
        var done = new bool[4];
        var pos = v.Pos.ToVector3();
        for (int i = 0; i < 4; i++)
        {
            c[i] = pos + v.Rot.ToWorld(corners[i]);
            // Each corner moves with the chassis velocity plus its share of the spin.
            d[i] = v.Vel + v.Rot.ToWorld(Vector3.Cross(corners[i], v.AngVel));
        }

        // Samples grow with distance travelled: speed 30 over 0.05 s gives 1.5, so 2 substeps and
        // 3 samples; at most 7 substeps.
        int steps = System.Math.Min((int)(v.Speed * dt) + 1, 7);
        float sub = dt / steps;
        for (int k = 0; k <= steps; k++)
        {
            for (int i = 0; i < 4; i++)
            {
                if (done[i]) continue;
                float h = H(c[i]);
                // A corner above ground remembers its position and advances one substep.
                if (h < 0f) { above[i] = c[i]; c[i] += d[i] * sub; continue; }
                if (k == 0)
                {
                    // Already below ground: trace back along the path while it
                    // doesn't get deeper.
                    float hStart = h;
                    // A corner already below at the start is traced back along its path, up to 50
                    // substeps, while the depth does not grow.
                    var q = c[i];
                    for (int j = 0; j < 50; j++)
                    {
                        if (h < 0f || h > hStart) break;
                        q -= d[i] * sub;
                        h = H(q);
                    }
                    // If the trace stays below ground, that corner is dropped; a point within 0.01
                    // above is used as is, otherwise the crossing is bisected.
                    if (h > 0f) { done[i] = true; continue; }
                    if (h >= -0.01f) return Hit(v, i, q, 0f, d[i], tg);
                    return Hit(v, i, Bisect(c[i], q), 0f, d[i], tg);
                }
                // The first crossing found ends the sweep, so earlier samples win and corners tie
                // by index.
                return Hit(v, i, Bisect(c[i], above[i]), k * sub, d[i], tg);
            }
        }
        return false;
    }

    static bool Hit(Vehicle v, int corner, Vector3 p, float t, Vector3 pointVel, Terrain.IGround tg)
    {
        // The record keeps the corner's local point, minus its point velocity and the bare-terrain
        // normal at the crossing.
        v.Rec = new Contact { Hit = true, Other = null, T = t, C = v.Corners[corner],
            RelVel = -pointVel, N = tg.BareNormal(p.X, p.Z) };
        return true;
    }

    /// <summary>Rollover detection. A slowly turning vehicle lying upside down
    /// on the ground is either flipped back upright or wrecked; a just-landed
    /// vehicle queues its landing.</summary>
    void Rollover(Vehicle v)
    {
        // Tilt near +1 is upright on the ground and near -1 is upside down.
        float tilt = Vector3.Dot(v.Rot.Up, v.GroundNormal);
        // Only slowly pitching and rolling vehicles lying flat, either way up, within |tilt| >
        // 0.8, are handled.
        if (MathF.Abs(v.AngVel.X) >= 0.2f * MathF.PI || MathF.Abs(v.AngVel.Z) >= 0.2f * MathF.PI
            || MathF.Abs(tilt) <= 0.8f) return;
        const VehicleFlags csFall = VehicleFlags.LoadBasedCornering;
        if ((v.Flags & (VehicleFlags.Airborne | VehicleFlags.Dead)) == 0 && tilt < 0f)
        {
            // With LoadBasedCornering set and not in a session, the vehicle flips; otherwise it is
            // wrecked.
            if ((v.Flags & csFall) != 0 && !NetSession)
            {
                // Flip back upright, keeping the velocity.
                v.Rot = new Rows(-v.Rot.Right, -v.Rot.Up, v.Rot.Forward);
                Landings.Add(v);
            }
            else
            {
                // Wrecked is one flag for the whole stepper, not kept per vehicle.
                Wrecked = true;
                Damage?.FallKill(v);
                v.AngVel.X = v.AngVel.Y = 0f;
                v.AngVel.Z = 0f;
            }
        }
        // A flipped vehicle that also just landed is queued twice.
        if ((v.Flags & VehicleFlags.JustLanded) != 0)
        {
            Landings.Add(v);
            v.Flags &= ~VehicleFlags.JustLanded;
        }
    }

    /// <summary>True in an online session; disables the upright flip.</summary>
    public bool NetSession { get; set; }

    /// <summary>Per-frame script drive delegate. Null offline.</summary>
    public Func<Vehicle, bool>? ScriptDrives { get; set; }

    /// <summary>Vehicles that landed or were flipped upright this step.</summary>
    public System.Collections.Generic.List<Vehicle> Landings { get; } = new();

    /// <summary>Set when a vehicle rolls over and is wrecked.</summary>
    public bool Wrecked { get; set; }

    static void Integrate(ref Vector3 p, ref Vector3 v, Vector3 a, float dt)
    {
        // Constant acceleration: v 10, a 2, dt 0.1 moves 1.01 and leaves v at 10.2.
        p += (v + a * (dt * 0.5f)) * dt;
        v += a * dt;
    }

    static float Ease(float cur, float target, float k)
    {
        // A factor outside 0 to 0.95, or a gap under 0.005, snaps to the target; otherwise the
        // value moves fraction k of the way.
        if (k < 0f || k > 0.95f) return target;
        if (MathF.Abs(target - cur) < 0.005f) return target;
        return (target - cur) * k + cur;
    }

    /// <summary>
    /// Rates times dt, negated, give the Euler turn; orthonormalizing stops drift from repeated
    /// turns.
    /// </summary>
    static Rows Rotate(Rows r, Vector3 w, float dt) =>
        Rows.Concat(Rows.Euler(-(dt * w.X), -(dt * w.Y), -(dt * w.Z)), r).Orthonormalized();

    /// <summary>Per-surface grip multiplier; vehicles with
    /// <see cref="VehicleFlags.NoGripOnLowSurface"/> get none on surfaces
    /// gripping above 0.2.</summary>
    float SurfaceGrip(Vehicle v)
    {
        float g = my.Surface(v.Surface).Grip;
        // With the flag set, grip 0.5 gives 0 and grip 0.15 stays 0.15.
        return g > .2f && (v.Flags & VehicleFlags.NoGripOnLowSurface) != 0 ? 0f : g;
    }

    /// <summary>Drive or brake force along the heading, limited by tyre grip.
    /// <paramref name="slide"/> is set when the force exceeds the grip.</summary>
    float DriveForce(Vehicle v, float throttle, bool tipped, uint flags, ref bool slide)
    {
        // Positive throttle gives no drive unless bit 1 of flags is set and DriveState is not 2.
        if (throttle > 0f)
            if ((flags & 1u) == 0u || v.DriveState == 2) return 0f;
        float load = SurfaceGrip(v) * (v.NormalLoad * 0.25f);

        float f = Vector3.Dot(v.Vel, v.Rot.Forward);
        // Tipped means full braking, and bit 2 is set in the local copy only.
        if (tipped) { throttle = -1f; flags |= 2u; }

        if (throttle > -1e-4f)
        {
            if (throttle < 1e-4f) return 0f;
            // Drive is capped by rear grip only.
            float rums = (v.RearRight.Grip + v.RearLeft.Grip) * load;
            // With bit 2 set, PeakForce times Engine.Damage replaces the engine's current force.
            float e = (flags & 2u) == 0 ? v.Engine.Force : v.Engine.PeakForce * v.Engine.Damage;
            e *= v.P.DriveScale * v.P.EngineScale;
            if ((v.Flags & VehicleFlags.TurboDrive) != 0) e *= 5f;
            if (v.Speed > 1f) e *= v.InvSpeed;
            // The floor keeps a throttled drive from vanishing.
            if (e < 1e-4f) e = 1e-4f;
            e *= throttle;
            // Example: rear grip 4 against a demand of 6 gives 4 and starts a slide.
            if (rums < e) { e = rums; slide = true; }
            // Reverse gear gives negative drive.
            return e * v.Gear;
        }
        // At 1 unit/s or less, braking force is zero.
        if (v.Speed <= 1f) return 0f;
        // The braking grip limit uses all four wheels and is negative.
        float force = -((v.RearRight.Grip + v.FrontRight.Grip
            + v.RearLeft.Grip + v.FrontLeft.Grip) * load);
        // Negative throttle gives negative demand; doubled braking at -2 doubles it.
        var m = v.P.BrakeStrength * throttle * 8f;
        // With bit 2, the limit shrinks with the forward share of speed and stays negative.
        if ((flags & 2u) != 0) { force = v.InvSpeed * f * force; if (f < 0f) force = -force; }
        if (v.Handbrake != 0) force *= .5f;
        if (!tipped)
        {
            // Both values are negative, so a demand harder than grip is clipped: demand -16
            // against limit -8 gives -8 and starts a slide.
            if (m < force) { m = force; slide = true; }
        }
        else m = force + force;
        // The result opposes motion along the heading, so reversing vehicles get positive force.
        return f < 0f ? -m : m;
    }

    /// <summary>Highest throttle level below <paramref name="max"/> that does
    /// not make the tyres slide, found by a six-step bisection.</summary>
    public float TractionLimit(Vehicle v, float max, bool far = false)
    {
        // Far steps and helicopters skip the search.
        if (far || v.IsHeli) return max;
        // Starts at half of max and halves the step before each move: max 1 tests 0.5, then 0.75
        // or 0.25, and so on.
        float lv = max * .5f, step = lv, res = 0f;
        for (int k = 0; k < 6; k++)
        {
            step *= .5f;
            bool sl = false;
            DriveForce(v, lv, false, (uint)v.Flags, ref sl);
            // res is the last non-sliding level tested, or 0 if every test slides; DriveForce is
            // called only for its slide flag.
            if (!sl) { res = lv; lv += step; } else lv -= step;
        }
        return res;
    }

    float YawRate(Vehicle v, float speed, bool isPlayer, ref float blend, out bool slid)
    {
        slid = false;
        float steer = v.Steer;
        float grip = v.RearRight.Grip + v.RearLeft.Grip + v.FrontRight.Grip + v.FrontLeft.Grip;
        float load = v.NormalLoad * v.P.ChassisGrip * SurfaceGrip(v) * grip * .25f;
        // Without LoadBasedCornering the limit is fixed by tyre grip times 7.84; with it, the
        // load.
        float limit = (v.Flags & VehicleFlags.LoadBasedCornering) == 0
            ? grip * (7.84f * 1f) : load;
        // Past twice the load the turn counts as a slide.
        float maxSide = load + load;

        if (isPlayer)
        {
            // Blown front tyres pull the steering.
            if (ScriptDrives?.Invoke(v) != true)
            {
                // bl reads FrontRight and br reads FrontLeft; both blown draws one random value
                // for ±0.3.
                bool bl = v.FrontRight.Blown, br = v.FrontLeft.Blown;
                if (bl && br) steer += (mz.Next() & 1) == 0 ? -.3f : .3f;
                else
                {
                    if (br) steer += .3f;
                    if (bl) steer -= .3f;
                }
                steer = System.Math.Clamp(steer, -1f, 1f);
            }
        }

        // Below the limit yaw grows with speed; above it, it falls with speed. With SteerGain 0.1
        // and limit 20, speed 10 demands 10 and gives steer × 1; speed 20 demands 40 and gives
        // steer × 20/20.
        float accel = speed * speed * v.P.SteerGain <= limit
            ? steer * speed * v.P.SteerGain
            : steer * limit / speed;
        float side = MathF.Abs(accel * speed);
        if (side <= maxSide)
        {
            // Between the load and twice it, blend falls from 1 to 0: load 10 and side 15 give
            // 0.5. The rate returned is the same either way.
            if (load < side)
            {
                blend = (side - maxSide) / (load - maxSide);
                return accel;
            }
        }
        else slid = true;
        return accel;
    }

    /// <summary>Per-wheel grip force. The point velocity at the wheel is
    /// resolved through the wheel's steered frame; locked wheels resist all
    /// motion, rolling wheels only the lateral part.</summary>
    static void WheelForce(Vehicle v, Wheel w, float gripLoad, bool locked,
        ref Vector3 accel, ref Vector3 torque)
    {
        // The wheel frame is its steer turn on top of the chassis rotation.
        var wr = Rows.Concat(Rows.AboutY(w.SteerAngle), v.Rot);
        float lx = w.Offset.X, lz = w.Offset.Z;
        var avel = v.AngVel;
        float rz = lz * avel.X - lx * avel.Z;
        float ux = lx * avel.Y;
        float rx = -(lz * avel.Y);
        // Point velocity at the wheel is the chassis velocity plus the spin contribution expressed
        // along the wheel axes.
        var point = v.Vel + wr.Forward * ux + wr.Up * rz + wr.Right * rx;
        float len2 = point.LengthSquared();
        // A wheel that is barely moving adds nothing.
        if (len2 < 3e-8f) return;
        float norm = MathF.Sqrt(len2);

        // Locked wheels push against the whole point velocity; rolling ones push sideways in
        // proportion to the sideways share: 3 right and 4 forward gives 3/5 of Grip times
        // gripLoad.
        var force = locked
            ? point * (-(w.Grip * gripLoad) / norm)
            : wr.Right * (-(Vector3.Dot(point, wr.Right) * w.Grip * gripLoad) / norm);

        var lever = wr.Forward * lz + wr.Right * lx;
        // The first part of splitting the force against the lever arm goes into linear
        // acceleration.
        var (nx, _) = VecOps.Split(force, lever);
        accel += nx;

        var c = Vector3.Cross(force, lever);
        ref float yaw = ref torque.Y;
        // The force crossed with the lever adds yaw torque, taken in the wheel frame.
        yaw += wr.ToLocal(c).Y;
        return;
    }

    // ---------------------------------------------------------- suspension
    public static readonly float[] Bump = BuildBump();

    /// <summary>Prime each wheel to its current local ground before first render.</summary>
    public static void PrimeWheels(Vehicle v, IGround ground)
    {
        foreach (var w in v.Wheels.Concat(v.MiddleWheels))
        {
            var m = v.Pos.ToVector3() + v.Rot.ToWorld(w.Mount);
            // Seeding the ground and previous target with the current height, and zeroing the
            // rate, keeps the first Suspension call from seeing a jump.
            w.Ground = w.PrevTarget = ground.Query(m.X, m.Y, m.Z).Item1;
            w.PrevRate = 0f;
        }
    }

    void Suspension(Vehicle v, Wheel w, bool locked, float drive, int surface)
    {
        var m = v.Pos.ToVector3() + v.Rot.ToWorld(w.Mount);
        var (height, _) = my.Query(m.X, m.Y, m.Z);
        w.Ground = height;

        // Bump pattern cell from the low three bits of the truncated position.
        int hx = (int)m.X, hz = (int)m.Z;
        // Example: X 13.7 and Z -2.2 truncate to 13 and -2; &7 gives 5 and 6, so the cell is 5 +
        // 48 = 53. The mask keeps negative positions inside 0..63.
        int hm = (hx & 7) + (hz & 7) * 8;
        var sd = my.Surface(surface);
        // Target height is the ground plus the surface's bump scale times the pattern cell.
        float target = sd.Bump * Bump[hm] + height;
        if (w.Blown && sd.Bump < .1f) target += Bump[hm] * .1f;     // flat tyres bump on smooth surfaces
        // Change in target since the last call; the next line uses its change again.
        float rate = target - w.PrevTarget;

        float s;
        if (!locked)
        {
            // Input is load transfer plus five times the change in the rate.
            s = drive + (rate - w.PrevRate) * 5f;
        }
        else s = w.TravelMin;

        // AtLimit stops skid marks in Skid.
        w.AtLimit = locked || s < w.TravelMin;
        w.PrevTarget = target;
        w.PrevRate = rate;

        // Second-order recursive filter in double; the unclamped output goes into the history and
        // only the stored travel is clamped to TravelMin..TravelMax.
        double tn = s * w.B0 - w.A1 * w.Y1 - w.A2 * w.Y2;
        w.Y2 = w.Y1;
        w.Y1 = tn;
        float travel = (float)tn;
        w.Travel = travel < w.TravelMin ? w.TravelMin : travel > w.TravelMax ? w.TravelMax : travel;
    }

    /// <summary>The 8×8 bump pattern: 0.1 where a row string has '1'.</summary>
    static float[] BuildBump()
    {
        string[] rows = { "10100101", "00001000", "00100110", "10010000", "00100101",
                          "01001000", "00000010", "01010001" };
        var t = new float[64];
        // Row j, column i goes to i + 8j, matching the cell index in Suspension, so rows follow Z.
        for (int j = 0; j < 8; j++)
            for (int i = 0; i < 8; i++)
                t[i + j * 8] = rows[j][i] == '1' ? .1f : 0f;
        return t;
    }

    void Attitude(Vehicle v, Vector3 accel, VehicleFlags oldFlags, float dt, bool rejoin = false)
    {
        // Load transfer: forward and lateral acceleration drive the suspensions.
        var forward = v.Rot.Forward;
        var (coNorm, coSide) = VecOps.Split(accel, forward);

        // Load transfer over 125: 10 units/s² forward gives k = -0.08, so the fronts get -0.08 and
        // the rears +0.08; lateral d goes minus on the left and plus on the right.
        float k = System.Numerics.Vector3.Dot(coNorm, forward) * (-1f / 125f);
        float d = System.Numerics.Vector3.Dot(coSide, v.Rot.Right) * (-1f / 125f);
        Suspension(v, v.FrontLeft, false, k - d, v.Surface);
        Suspension(v, v.FrontRight, false, d + k, v.Surface);
        Suspension(v, v.RearLeft, false, -k - d, v.Surface);
        Suspension(v, v.RearRight, false, d - k, v.Surface);
        foreach (var w in v.MiddleWheels)
            Suspension(v, w, false, 0f, v.Surface);

        var pos = v.Pos.ToVector3();
        // Tipped once the up axis falls to Y 0.1 or below.
        bool tipped = v.Rot.Up.Y <= .1f;
        float roof = v.P.RideOffset;

        float C(Vector3 local) => (pos + v.Rot.ToWorld(local)).Y;
        // Upright support points are the wheel mounts lowered by their rest length.
        float W(Wheel w) => (pos + v.Rot.ToWorld(w.Mount)).Y - w.Rest;
        // Tipped vehicles rest on the roof corners, upright ones on the wheels.
        var (fl, fr, rl, rr) = tipped
            ? (C(new(v.BoxX[0], roof, v.BoxZ[3])), C(new(v.BoxX[3], roof, v.BoxZ[3])),
               C(new(v.BoxX[0], roof, v.BoxZ[0])), C(new(v.BoxX[3], roof, v.BoxZ[0])))
            : (W(v.FrontLeft), W(v.FrontRight), W(v.RearLeft), W(v.RearRight));
        // hp is the deepest any support point sits below its wheel's ground; the chassis is later
        // raised by it along the ground normal.
        float hp = MathF.Max(MathF.Max(v.FrontLeft.Ground - fl, v.FrontRight.Ground - fr),
                             MathF.Max(v.RearLeft.Ground - rl, v.RearRight.Ground - rr));

        float pitch = 0f, roll = 0f;
        int tilt = 0;   // corners left off the ground
        // After the lift, any point still above its ground adds pitch and roll rates and a bit in
        // tilt (8, 4, 2, 1): both fronts off give pitch -2π and tilt 12.
        if (fl + hp - v.FrontLeft.Ground > 1e-4f) { roll -= 0.5f * MathF.PI; pitch = -MathF.PI; tilt = 8; }
        if (fr + hp - v.FrontRight.Ground > 1e-4f) { pitch -= MathF.PI; roll += 0.5f * MathF.PI; tilt |= 4; }
        if (rl + hp - v.RearLeft.Ground > 1e-4f) { pitch += MathF.PI; roll -= 0.5f * MathF.PI; tilt |= 2; }
        if (rr + hp - v.RearRight.Ground > 1e-4f) { pitch += MathF.PI; roll += 0.5f * MathF.PI; tilt |= 1; }
        if (tipped) { pitch = -pitch; roll = -roll; }

        // Angular attitude correction is eased toward the target rates.
        float blend = dt + dt;

        if (blend >= 0f && blend <= 0.95f && MathF.Abs(pitch - v.AngVel.X) >= 0.005f)
            pitch = blend * (pitch - v.AngVel.X) + v.AngVel.X;
        if (blend >= 0f && blend <= 0.95f && MathF.Abs(roll - v.AngVel.Z) >= 0.005f)
            roll = blend * (roll - v.AngVel.Z) + v.AngVel.Z;

        v.Pos += v.GroundNormal * hp;
        var worldPos = v.Pos;

        var rot = v.Rot;
        var side = worldPos;
        // The turn happens only when a rate is nonzero; the pivot for the tilt pattern stays fixed
        // while the chassis rotates.
        if (pitch * pitch >= 1e-8f || roll * roll >= 1e-8f)
        {
            var (pivotRight, pivotForward) = v.P.Pivot(tilt);
            var pivot = worldPos + v.Rot.Right * pivotRight + v.Rot.Forward * pivotForward;
            rot = Rotate(v.Rot, new Vector3(pitch, 0f, roll), dt);
            side = pivot - (rot.Right * pivotRight + rot.Forward * pivotForward);
        }

        // Ground plane through the wheels' contact points.
        var groundPos = worldPos.ToVector3();
        Vector3 Q(Wheel w)
        {
            var m = groundPos + v.Rot.ToWorld(w.Mount);
            return new Vector3(m.X, w.Ground - w.Travel, m.Z);
        }
        var frontLeft = Q(v.FrontLeft);
        var frontRight = Q(v.FrontRight);
        // The normal comes from the midpoint of the rears and the front-left, measured from the
        // front-right, falling back to UnitY when degenerate.
        var cross = Vector3.Cross(
            (Q(v.RearLeft) + Q(v.RearRight)) * .5f - frontRight,
            frontLeft - frontRight);
        var normal = cross.LengthSquared() > 1e-12f ? Vector3.Normalize(cross) : Vector3.UnitY;
        var worldNormal = v.Rot.Up;
        // Sliding or just-landed vehicles keep the rotated attitude outright.
        var allowBasis = (oldFlags & (VehicleFlags.Sliding | VehicleFlags.JustLanded)) != 0;
        if (!rejoin)
        {
            // The rotated attitude also stands when its up axis matches the chassis up at least as
            // well as the wheel-plane normal; otherwise the chassis snaps to the plane.
            if (allowBasis || Vector3.Dot(worldNormal, normal) <= Vector3.Dot(worldNormal, rot.Up))
            {
                v.Rot = rot;
                v.Pos = side; v.AngVel.X = pitch; v.AngVel.Z = roll;
                return;
            }
        }
        else if (normal.Y < 0f) normal = -normal;
        var axis = forward;
        // Forward's Y is adjusted so it lies in the plane (n·axis = 0); a flat normal gives Y 0.
        if (normal.Y > 1e-4f) axis.Y = -(normal.Z * axis.Z + normal.X * axis.X) / normal.Y;
        var right = Vector3.Cross(normal, axis);
        if (right.LengthSquared() > 1e-12f)
        {
            right = Vector3.Normalize(right);
            // If the cross product is degenerate, the rotation is left unchanged, but the rates
            // are still zeroed.
            v.Rot = new Rows(right, normal, Vector3.Cross(right, normal));
        }
        // Snapping to the plane zeroes the pitch and roll rates; the position keeps its lift.
        v.AngVel.X = 0f; v.AngVel.Z = 0f;
    }

}
