/*
 * Snapshots one vehicle tick into a flat record, moves it through NetWriter and NetReader in one
 * fixed field order, and writes it back into a vehicle. Capture reads a Vehicle and an optional
 * Driver. Write and Read must stay mirror images, because Read consumes fields strictly in the
 * order Write emits them. ApplyTo installs a record, finding the contact's other end through
 * lookups the caller passes in. Tuning travels in an optional SlowMotion block flagged in the flag
 * byte, and Key serializes without it so Hash can compare bodies that differ only in tuning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Sim.Session;
using I76.Sim.Vehicles;

namespace I76.Net;

/// <summary>
/// One tick of a car's own motion: the state the movement's sim chain wrote, plus the
/// contact, engine, wheel, key and helicopter state the render chain reads.
/// </summary>
public sealed class OwnMotion
{
    public I76.Sim.Math.Rows Rot;
    public I76.Sim.Math.Double3 Pos;
    public Vector3 Vel, AngVel, Accel;
    public float Speed, Steer, Throttle, Gear;
    public int Handbrake, Unk_0xf4, StartEngineKey, DriveState;
    public VehicleFlags Flags;
    public int Surface;
    public Vector3 GroundNormal;
    public float NormalLoad, HeightAboveGround, GroundHeight, Timer;
    public bool Wreck;
    /// <summary>
    /// Copied from the vehicle's NetGeneration and written back to it by ApplyTo; it is also the
    /// reference against which KeysStale is judged.
    /// </summary>
    public int Generation;
    /// <summary>
    /// Contact class: 0 no hit, 1 hit on something that is neither a Vehicle nor a StaticObject, 2
    /// a vehicle, 3 a static object; Read rejects anything above 3.
    /// </summary>
    public byte RecKind;
    /// <summary>
    /// Low 24 bits of the other end's NetId, so a NetId of 0x01000005 is sent as 5; it stays 0 for
    /// kinds 0 and 1.
    /// </summary>
    public int RecSerial;
    public Contact Rec;
    public int EngineGear;
    public float Rpm, Speedo, Force;
    public WheelMotion[] Wheels = Array.Empty<WheelMotion>();
    public float HoldUp, HoldDown, HoldRight, HoldLeft;
    /// <summary>
    /// True when the driver's generation differed from the vehicle's at capture; ApplyTo recreates
    /// that mismatch rather than storing a second generation.
    /// </summary>
    public bool KeysStale;
    public bool IsHeli;
    public bool HeliTouched;
    public float HeliThrust, HeliSide, HeliHeight;
    /// <summary>
    /// Null unless Capture was asked for tuning or Read saw flag bit 32; Write and Key both key off
    /// its nullness.
    /// </summary>
    public SlowMotion Slow;

    /// <summary>
    /// With a null driver the hold keys stay zero and KeysStale stays false; helicopter fields are
    /// filled only when the vehicle has a Heli.
    /// </summary>
    public static OwnMotion Capture(Vehicle v, Driver d, bool slow = false)
    {
        var m = new OwnMotion
        {
            Rot = v.Rot, Pos = v.Pos, Vel = v.Vel, AngVel = v.AngVel, Accel = v.Accel,
            Speed = v.Speed, Steer = v.Steer, Throttle = v.Throttle, Gear = v.Gear,
            Handbrake = v.Handbrake, Unk_0xf4 = v.Unk_0xf4, StartEngineKey = v.StartEngineKey,
            DriveState = v.DriveState, Flags = v.Flags, Surface = v.Surface,
            GroundNormal = v.GroundNormal, NormalLoad = v.NormalLoad,
            HeightAboveGround = v.HeightAboveGround, GroundHeight = v.GroundHeight,
            Timer = v.Timer, Wreck = v.Wreck, Generation = v.NetGeneration,
            // Contact, engine and wheel state travel with the motion so the remote
            // copy starts from the same values the owner had.
            Rec = v.Rec, EngineGear = v.Engine.Gear, Rpm = v.Engine.Rpm,
            Speedo = v.Engine.Speedo, Force = v.Engine.Force,
        };
        // A contact that did not hit is sent as kind 0, so its remaining fields never go on the
        // wire.
        if (!v.Rec.Hit) { m.RecKind = 0; m.RecSerial = 0; }
        else switch (v.Rec.Other)
        {
            case Vehicle c: (m.RecKind, m.RecSerial) = (2, c.NetId & 0xFFFFFF); break;
            case I76.Sim.Collision.StaticObject so: (m.RecKind, m.RecSerial) = (3, so.NetId & 0xFFFFFF); break;
            default: (m.RecKind, m.RecSerial) = (1, 0); break;
        }
        // Wheels are stored by position in AllWheels order; ApplyTo relies on the receiving
        // vehicle listing them the same way.
        m.Wheels = AllWheels(v).Select(w => new WheelMotion
        {
            Travel = w.Travel, Ground = w.Ground, PrevTarget = w.PrevTarget,
            PrevRate = w.PrevRate, AtLimit = w.AtLimit, Blown = w.Blown,
            Y1 = w.Y1, Y2 = w.Y2,
        }).ToArray();
        if (d != null)
        {
            (m.HoldUp, m.HoldDown, m.HoldRight, m.HoldLeft) =
                (d.State.HoldUp, d.State.HoldDown, d.State.HoldRight, d.State.HoldLeft);
            // The keys are stale when the driver's generation no longer matches the
            // vehicle's.
            m.KeysStale = d.Generation != v.NetGeneration;
        }
        if (v.Heli is { } h)
            (m.IsHeli, m.HeliThrust, m.HeliSide, m.HeliHeight, m.HeliTouched) =
                (true, h.Thrust, h.Side, h.Height, h.Touched);
        // Tuning is captured only on request, so a normal body carries no SlowMotion block.
        if (slow) m.Slow = SlowMotion.Capture(v);
        return m;
    }

    /// <summary>
    /// Install a body: every motion field, the contact, engine and wheels, the tuning
    /// (this body's own block, else the one passed in), the helicopter state and the
    /// driver's keys. The driver's generation is set from ``Generation``, one behind
    /// when the keys are stale.
    /// </summary>
    public void ApplyTo(Vehicle v, Driver d, SlowMotion slow,
                        Func<int, Vehicle> car, Func<int, I76.Sim.Collision.StaticObject> structure)
    {
        v.Rot = Rot; v.Pos = Pos; v.Vel = Vel; v.AngVel = AngVel; v.Accel = Accel;
        v.Speed = Speed; v.Steer = Steer; v.Throttle = Throttle; v.Gear = Gear;
        v.Handbrake = Handbrake; v.Unk_0xf4 = Unk_0xf4; v.StartEngineKey = StartEngineKey;
        v.DriveState = DriveState; v.Flags = Flags; v.Surface = Surface;
        v.GroundNormal = GroundNormal; v.NormalLoad = NormalLoad;
        v.HeightAboveGround = HeightAboveGround; v.GroundHeight = GroundHeight;
        v.Timer = Timer; v.Wreck = Wreck; v.NetGeneration = Generation;
        // Rec is a copy, and only its Other reference is rebuilt here, because the serialized
        // serial cannot carry an object reference.
        var rec = Rec;
        // An unknown serial falls back to the shared SomeCar or SomeStructure instance, so a kind
        // 2 or 3 contact always gets an object of the right type; kinds 0 and 1 get null.
        rec.Other = RecKind switch
        {
            2 => (object)(car(RecSerial) ?? SomeCar),
            3 => structure(RecSerial) ?? SomeStructure,
            _ => null
        };
        v.Rec = rec;
        v.Engine.Gear = EngineGear; v.Engine.Rpm = Rpm;
        v.Engine.Speedo = Speedo; v.Engine.Force = Force;
        // Index-matched copy that stops at whichever list is shorter: with 4 stored wheels and 6
        // on the vehicle, the last 2 keep their current state.
        int i = 0;
        foreach (var wheel in AllWheels(v))
        {
            if (i >= Wheels.Length) break;
            var m = Wheels[i++];
            (wheel.Travel, wheel.Ground, wheel.PrevTarget, wheel.PrevRate,
             wheel.AtLimit, wheel.Blown, wheel.Y1, wheel.Y2) =
                (m.Travel, m.Ground, m.PrevTarget, m.PrevRate, m.AtLimit, m.Blown, m.Y1, m.Y2);
        }
        // Steer maps to a front-wheel angle of Steer times minus a quarter turn of pi, so Steer 1
        // gives about -0.785 radians and -0.5 gives about 0.393.
        float a = Steer * -System.MathF.PI / 4;
        v.FrontLeft.SteerAngle = v.FrontRight.SteerAngle = a;
        // The body's own tuning wins over the one passed in; if both are null, tuning is left
        // untouched.
        var tune = Slow ?? slow;
        tune?.ApplyTo(v);
        // Helicopter state is written only when the record came from a helicopter and the target
        // also has one.
        if (IsHeli && v.Heli is { } h)
            (h.Thrust, h.Side, h.Height, h.Touched) = (HeliThrust, HeliSide, HeliHeight, HeliTouched);
        if (d != null)
        {
            (d.State.HoldUp, d.State.HoldDown, d.State.HoldRight, d.State.HoldLeft) =
                (HoldUp, HoldDown, HoldRight, HoldLeft);
            // Setting one below NetGeneration when stale means a later Capture on this side sees
            // the mismatch again and reports KeysStale as true.
            d.Generation = KeysStale ? v.NetGeneration - 1 : v.NetGeneration;
        }
    }

    public void Write(NetWriter w)
    {
        w.Vec(Rot.Right); w.Vec(Rot.Up); w.Vec(Rot.Forward);
        w.F64(Pos.X); w.F64(Pos.Y); w.F64(Pos.Z);
        w.Vec(Vel); w.Vec(AngVel); w.Vec(Accel);
        w.F32(Speed); w.F32(Steer); w.F32(Throttle); w.F32(Gear);
        // Packs seven booleans into one byte: handbrake 1, Unk_0xf4 2, start key 4, wreck 8, stale
        // keys 16, tuning present 32, helicopter 64. Nonzero ints collapse to 1 when read back.
        w.U8((byte)((Handbrake != 0 ? 1 : 0) | (Unk_0xf4 != 0 ? 2 : 0)
            | (StartEngineKey != 0 ? 4 : 0) | (Wreck ? 8 : 0) | (KeysStale ? 16 : 0)
            | (Slow != null ? 32 : 0) | (IsHeli ? 64 : 0)));
        // DriveState goes as one byte, so 300 arrives as 255 and -1 as 0.
        w.U8((byte)Math.Clamp(DriveState, 0, 255));
        w.U32((uint)(int)Flags);
        w.VarI(Surface);
        w.Vec(GroundNormal);
        w.F32(NormalLoad); w.F32(HeightAboveGround); w.F32(GroundHeight); w.F32(Timer);
        w.VarU((uint)Generation);
        w.U8(RecKind);
        // Contact fields follow only for a hit; Hit itself is not sent, and Read sets it true
        // whenever the kind is nonzero.
        if (RecKind != 0)
        {
            w.VarU((uint)RecSerial);
            w.F32(Rec.OtherMass);
            w.Vec(Rec.OtherVel);
            w.F32(Rec.T); w.Vec(Rec.C); w.Vec(Rec.RelVel); w.Vec(Rec.N);
            w.VarI(Rec.Node ?? -1);
        }
        w.U8((byte)EngineGear); w.F32(Rpm); w.F32(Speedo); w.F32(Force);
        // The count goes as a byte; Read rejects counts above 6.
        w.U8((byte)Wheels.Length);
        foreach (var m in Wheels)
        {
            w.F32(m.Travel); w.F32(m.Ground); w.F32(m.PrevTarget); w.F32(m.PrevRate);
            w.U8((byte)((m.AtLimit ? 1 : 0) | (m.Blown ? 2 : 0)));
            w.F64(m.Y1); w.F64(m.Y2);
        }
        w.F32(HoldUp); w.F32(HoldDown); w.F32(HoldRight); w.F32(HoldLeft);
        // Helicopter fields come before the tuning block, the same order Read expects.
        if (IsHeli) { w.F32(HeliThrust); w.F32(HeliSide); w.F32(HeliHeight); w.U8((byte)(HeliTouched ? 1 : 0)); }
        Slow?.Write(w);
    }

    /// <summary>
    /// Throws WireException on a contact kind above 3 or more than 6 wheels.
    /// </summary>
    public static OwnMotion Read(ref NetReader r)
    {
        var m = new OwnMotion
        {
            Rot = new I76.Sim.Math.Rows(r.Vec(), r.Vec(), r.Vec()),
            Pos = new I76.Sim.Math.Double3(r.F64(), r.F64(), r.F64()),
            Vel = r.Vec(), AngVel = r.Vec(), Accel = r.Vec(),
            Speed = r.F32(), Steer = r.F32(), Throttle = r.F32(), Gear = r.F32(),
        };
        // Same bit layout as Write; bits 32 and 64 are tested later, after the fields that come
        // before those blocks.
        byte flags = r.U8();
        (m.Handbrake, m.Unk_0xf4, m.StartEngineKey, m.Wreck, m.KeysStale) =
            ((flags & 1) != 0 ? 1 : 0, (flags & 2) != 0 ? 1 : 0, (flags & 4) != 0 ? 1 : 0,
             (flags & 8) != 0, (flags & 16) != 0);
        m.DriveState = r.U8();
        m.Flags = (VehicleFlags)(int)r.U32();
        m.Surface = r.VarI();
        m.GroundNormal = r.Vec();
        (m.NormalLoad, m.HeightAboveGround, m.GroundHeight, m.Timer) =
            (r.F32(), r.F32(), r.F32(), r.F32());
        m.Generation = (int)r.VarU();
        m.RecKind = r.U8();
        if (m.RecKind > 3) throw new WireException($"contact kind {m.RecKind}");
        if (m.RecKind != 0)
        {
            m.RecSerial = (int)r.VarU();
            m.Rec = new Contact
            {
                Hit = true, OtherMass = r.F32(), OtherVel = r.Vec(),
                T = r.F32(), C = r.Vec(), RelVel = r.Vec(), N = r.Vec(),
                Node = r.VarI() is var n && n >= 0 ? n : null,
            };
        }
        m.EngineGear = r.U8(); m.Rpm = r.F32(); m.Speedo = r.F32(); m.Force = r.F32();
        int wl = r.U8();
        if (wl > 6) throw new WireException($"{wl} wheels");
        m.Wheels = new WheelMotion[wl];
        for (int i = 0; i < wl; i++)
        {
            var wm = new WheelMotion { Travel = r.F32(), Ground = r.F32(), PrevTarget = r.F32(), PrevRate = r.F32() };
            byte f = r.U8();
            (wm.AtLimit, wm.Blown) = ((f & 1) != 0, (f & 2) != 0);
            (wm.Y1, wm.Y2) = (r.F64(), r.F64());
            m.Wheels[i] = wm;
        }
        (m.HoldUp, m.HoldDown, m.HoldRight, m.HoldLeft) = (r.F32(), r.F32(), r.F32(), r.F32());
        if ((flags & 64) != 0)
        {
            var (th, sd, ht) = (r.F32(), r.F32(), r.F32());
            m.IsHeli = true; (m.HeliThrust, m.HeliSide, m.HeliHeight) = (th, sd, ht);
            m.HeliTouched = (r.U8() & 1) != 0;
        }
        // Tuning is the last block on the wire, so it is read only after the helicopter fields.
        if ((flags & 32) != 0) m.Slow = SlowMotion.Read(ref r);
        return m;
    }

    /// <summary>
    /// The motion's bytes without its slow-motion block, so two bodies that differ
    /// only in whether they carry the tuning give the same key.
    /// </summary>
    public byte[] Key()
    {
        // Clearing Slow also clears flag bit 32, so the key differs from Write's output both in
        // that byte and in the missing trailing block.
        var slow = Slow;
        Slow = null;                     // hide the block from the writer
        var w = new NetWriter(512);
        Write(w);
        // Slow is restored before returning, so the record is unchanged after Key.
        Slow = slow;
        return w.ToArray();
    }

    /// <summary>FNV-1a 32. Zero is reserved, so a hash of zero is returned as one.</summary>
    public static uint Hash(ReadOnlySpan<byte> key)
    {
        // FNV-1a: each byte is XORed in, then the value is multiplied by the 32-bit prime,
        // wrapping in unchecked uint arithmetic; an empty key returns the starting value.
        uint h = 2166136261;
        foreach (byte b in key) h = (h ^ b) * 16777619u;
        return h == 0 ? 1u : h;
    }

    /// <summary>
    /// Straight-line distance between the two positions, computed in double to keep the precision
    /// of Double3.
    /// </summary>
    public double Distance(OwnMotion o)
    {
        double dx = Pos.X - o.Pos.X, dy = Pos.Y - o.Pos.Y, dz = Pos.Z - o.Pos.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// The vehicle's tuning: its parameters, the engine's curve, peak force and damage,
    /// and each wheel's grip, rolling and rest values. Only attached to some bodies, so
    /// the common body pays one flag.
    /// </summary>
    public sealed class SlowMotion
    {
        /// <summary>
        /// Twelve values in the order listed above Capture; ApplyTo reads them back by those same
        /// indices.
        /// </summary>
        public readonly float[] Params = new float[12];
        public float Curve, PeakForce, EngineDamage;
        public (float Grip, float Rolling, float RestValue)[] Wheels = Array.Empty<(float, float, float)>();

        // Mass, DriveScale, SteerGain, PivotForward, Drag, EngineScale, YawRateLimit,
        // RideOffset, ChassisGrip, BrakeStrength, Wheelbase, Track
        public static SlowMotion Capture(Vehicle v)
        {
            var s = new SlowMotion
            {
                Curve = v.Engine.Curve, PeakForce = v.Engine.PeakForce,
                EngineDamage = v.Engine.Damage,
            };
            var p = v.P;
            float[] q =
            {
                p.Mass, p.DriveScale, p.SteerGain, p.PivotForward, p.Drag, p.EngineScale,
                p.YawRateLimit, p.RideOffset, p.ChassisGrip, p.BrakeStrength, p.Wheelbase, p.Track
            };
            q.CopyTo(s.Params, 0);
            // Wheels are matched by position with AllWheels, the same as the wheel motion in the
            // outer record.
            s.Wheels = AllWheels(v).Select(w => (w.Grip, w.Rolling, w.Rest)).ToArray();
            return s;
        }

        /// <summary>
        /// Overwrites the twelve parameters and the engine's curve, peak force and damage; wheel
        /// values are copied up to the shorter of the two lists.
        /// </summary>
        public void ApplyTo(Vehicle v)
        {
            var p = v.P;
            var q = Params;
            (p.Mass, p.DriveScale, p.SteerGain, p.PivotForward, p.Drag, p.EngineScale,
             p.YawRateLimit, p.RideOffset, p.ChassisGrip, p.BrakeStrength, p.Wheelbase, p.Track) =
                (q[0], q[1], q[2], q[3], q[4], q[5], q[6], q[7], q[8], q[9], q[10], q[11]);
            (v.Engine.Curve, v.Engine.PeakForce, v.Engine.Damage) = (Curve, PeakForce, EngineDamage);
            int i = 0;
            foreach (var w in AllWheels(v))
            {
                if (i >= Wheels.Length) break;
                (w.Grip, w.Rolling, w.Rest) = Wheels[i++];
            }
        }

        /// <summary>
        /// Layout: 12 parameters, curve, peak force, damage, a count byte, then grip, rolling and
        /// rest for each wheel.
        /// </summary>
        public void Write(NetWriter w)
        {
            foreach (float x in Params) w.F32(x);
            w.F32(Curve); w.F32(PeakForce); w.F32(EngineDamage);
            w.U8((byte)Wheels.Length);
            foreach (var (g, r, s) in Wheels) { w.F32(g); w.F32(r); w.F32(s); }
        }

        public static SlowMotion Read(ref NetReader r)
        {
            var s = new SlowMotion();
            for (int i = 0; i < s.Params.Length; i++) s.Params[i] = r.F32();
            (s.Curve, s.PeakForce, s.EngineDamage) = (r.F32(), r.F32(), r.F32());
            int n = r.U8();
            // Same limit of 6 wheels as the outer record.
            if (n > 6) throw new WireException($"{n} wheels");
            s.Wheels = new (float, float, float)[n];
            for (int i = 0; i < n; i++) s.Wheels[i] = (r.F32(), r.F32(), r.F32());
            return s;
        }

        /// <summary>
        /// Exact float comparison of every field and each wheel triple in order, so any difference
        /// in a value or in wheel count makes the blocks unequal.
        /// </summary>
        public bool SameAs(SlowMotion o) =>
            Params.AsSpan().SequenceEqual(o.Params) && Curve == o.Curve
            && PeakForce == o.PeakForce && EngineDamage == o.EngineDamage
            && Wheels.AsSpan().SequenceEqual(o.Wheels);
    }

    /// <summary>
    /// A struct, so the array holds copies; changing a vehicle's wheel after Capture does not alter
    /// the stored values.
    /// </summary>
    public struct WheelMotion
    {
        public float Travel, Ground, PrevTarget, PrevRate;
        public bool AtLimit, Blown;
        public double Y1, Y2;
    }

    /// <summary>
    /// Ordinary wheels first, then middle wheels; both capture and apply index into this order.
    /// </summary>
    static IEnumerable<Wheel> AllWheels(Vehicle v) => v.Wheels.Concat(v.MiddleWheels);

    // Stand-ins for a contact whose other end isn't known on this side yet.
    static readonly Vehicle SomeCar = new();
    static readonly I76.Sim.Collision.StaticObject SomeStructure = new() { Name = "", Type = 0 };
}
