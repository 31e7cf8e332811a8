/*
 * Converts a vehicle's simulation state to a network record and back. Capture copies a Vehicle
 * into a CarState, and ApplyTo writes a decoded CarState back onto a vehicle. Hot and SetHot turn
 * the per-tick values into 23 integers and back, while WriteCold and ReadCold serialize the
 * remaining fields as bytes. Rec bundles both halves with a tick into an EntityRec, and FromRec
 * rebuilds a CarState from one. The index layout of Hot must match SetHot and the Groups table,
 * and the byte order of WriteCold must match ReadCold.
 */
using System.Numerics;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Net;

/// <summary>
/// A car's networked state. The hot half - position, rotation, motion, driving inputs and
/// wheels - is quantized to integers every tick; the cold half - flags, gears, damage and
/// turret aim - is written as bytes.
/// </summary>
public sealed class CarState
{
    /// <summary>
    /// Capture keeps only the low 24 bits of the vehicle's NetId.
    /// </summary>
    public int Serial;

    /// <summary>Echo of the world tick those numbers were sampled at, so an extrapolating consumer knows how stale they are.</summary>
    public uint SampleTick;

    /// <summary>
    /// Holds only the low byte of NetGeneration. ApplyTo splices it back in and keeps the vehicle's
    /// upper bits.
    /// </summary>
    public byte Generation;
    public VehicleFlags Flags;

    // Hot: quantized every tick.
    public Double3 Pos;
    public Rows Rot;
    public Vector3 Vel, AngVel;
    public float Steer, Throttle, Rpm, Speed;

    public int EngineGear;
    public bool Reverse, Handbrake, Wreck;
    public readonly float[] Travel = new float[4];
    public float SteerFront0, SteerFront1;

    /// <summary>Bit per wheel: 0-3 the four corners, from 4 on the middle wheels.</summary>
    public byte Blown;

    // Cold: armour, parts, turrets.
    public readonly int[] Zones = new int[10];   // armour 0-4, chassis 5-9
    /// <summary>engine, suspension, brake; 255 full and 0 gone</summary>
    public readonly byte[] Parts = [255, 255, 255];
    public readonly List<(float Yaw, float Pitch)> Turrets = [];

    /// <summary>
    /// Defaults to 3 when no cold data is read. On the wire it is clamped to 0..5.
    /// </summary>
    public int DriveState = 3;

    private const float TravelRange = 2f;
    private const float SteerRange = 1.6f;
    /// <summary>
    /// Equals the number of integers Hot writes, indices 0 to 22. Rec sizes its array with it.
    /// </summary>
    public const int HotCount = 23;
    internal const int PosChannel = 0;
    internal const int VelChannel = 7;
    internal const int DrivingGroup = 4;
    internal const int WheelGroup = 5;
    /// <summary>
    /// Positions travel in steps of 1/1024. For example, X = 10.5 becomes 10752, and the ±2e6 limit
    /// scales to ±2.048e9, which still fits in an int.
    /// </summary>
    internal const double PosScale = 1024;
    internal const double VelScale = 256;
    internal const double AngScale = 1024;
    internal const double SpeedScale = 128;
    internal const double WheelScale = 2048;

    public static CarState Capture(Vehicle v)
    {
        var c = new CarState
        {
            Serial = v.NetId & 0xFFFFFF,
            Generation = (byte)v.NetGeneration,
            Flags = v.Flags,
            Pos = v.Pos,
            Rot = v.Rot,
            Vel = v.Vel,
            AngVel = v.AngVel,
            Steer = v.Steer,
            Throttle = v.Throttle,
            Rpm = v.Engine.Rpm,
            Speed = v.Speed,
            EngineGear = v.Engine.Gear,
            DriveState = v.DriveState,
            Reverse = v.Gear < 0,
            Handbrake = v.Handbrake != 0,
            Wreck = v.Wreck,
            SteerFront0 = v.FrontRight.SteerAngle,
            SteerFront1 = v.FrontLeft.SteerAngle,
        };
        var i = 0;
        foreach (var w in v.Wheels)
        {
            c.Travel[i] = w.Travel;
            if (w.Blown) c.Blown |= (byte)(1 << i);
            i++;
        }
        // Middle-wheel bits always start at bit 4, whatever the count of corner wheels.
        i = 4;
        foreach (var w in v.MiddleWheels)
        {
            if (w.Blown) c.Blown |= (byte)(1 << i);
            i++;
        }
        // A helicopter sends its single hit-point value in Zones[0], and the other zones stay 0.
        if (v.Heli is { } heli) c.Zones[0] = heli.Hp;
        else if (v.Health is { } h)
        {
            for (var z = 0; z < 4; z++)
            {
                c.Zones[z] = h.Armour[z];
                c.Zones[5 + z] = h.Chassis[z];
            }
            // The fifth armour and chassis zones come from the mirror arrays, since only indices
            // 0-3 are read from Armour and Chassis.
            c.Zones[4] = h.ArmourMirror[4];
            c.Zones[9] = h.ChassisMirror[4];
            c.Parts[0] = QPart(h.Engine);
            c.Parts[1] = QPart(h.Suspension);
            c.Parts[2] = QPart(h.Brake);
        }
        if (v.Armory is { } armory)
            foreach (var w in armory.LoadOrder)
                if (w.Style == 3) c.Turrets.Add((w.AimYaw, w.AimPitch));
        return c;
    }

    /// <summary>A part's hit points as a byte: 255 whole, 0 gone, 1-254 in between.</summary>
    public static byte QPart(Part? p)
    {
        if (p is null || p.Hp >= p.Max) return 255;
        if (p.Hp <= 0 || p.Max <= 0) return 0;
        // Hp 50 of Max 100 gives 127.5, which MathF.Round rounds to even, 128. The clamp keeps a
        // damaged part from reading as whole (255) or gone (0).
        return (byte)Math.Clamp((int)MathF.Round(p.Hp * 255f / p.Max), 1, 254);
    }

    public static int UnQPart(byte q, int max)
    {
        if (q == 255) return max;
        if (q == 0 || max <= 0) return 0;
        // 128 with max 100 gives 50.2, so 50. Capping at max-1 means any byte other than 255 never
        // restores a part to full.
        return Math.Clamp((int)MathF.Round(q * max / 255f), 1, Math.Max(1, max - 1));
    }

    public void ApplyTo(Vehicle v)
    {
        v.Flags = Flags;
        v.Pos = Pos;
        v.Rot = Rot;
        v.Vel = Vel;
        v.AngVel = AngVel;
        v.Steer = Steer;
        v.Throttle = Throttle;
        v.Speed = Speed;
        v.Engine.Rpm = Rpm;
        v.Engine.Gear = EngineGear;
        // Only the direction is sent. The vehicle's own gear magnitude is kept, with neutral
        // treated as 1, and Reverse only sets the sign.
        var gear = MathF.Abs(v.Gear == 0 ? 1f : v.Gear);
        v.Gear = Reverse ? -gear : gear;
        v.DriveState = DriveState;
        v.Handbrake = Handbrake ? 1 : 0;
        v.Wreck = Wreck;
        v.NetGeneration = (v.NetGeneration & ~0xFF) | Generation;

        var i = 0;
        foreach (var w in v.Wheels)
        {
            w.Travel = Travel[i];
            w.Blown = (Blown & (1 << i)) != 0;
            i++;
        }
        i = 4;
        foreach (var w in v.MiddleWheels)
        {
            w.Blown = (Blown & (1 << i)) != 0;
            i++;
        }
        // Middle wheels ride halfway between the front and rear ones on their side.
        if (v.MiddleRight is { } right && v.MiddleLeft is { } left)
        {
            // Middle wheels are not sent, so their travel is derived from the received corners. A
            // front of 0.2 and a rear of 0.4 give 0.3.
            right.Travel = 0.5f * (v.FrontRight.Travel + v.RearRight.Travel);
            left.Travel = 0.5f * (v.FrontLeft.Travel + v.RearLeft.Travel);
        }
        v.FrontRight.SteerAngle = SteerFront0;
        v.FrontLeft.SteerAngle = SteerFront1;

        if (v.Heli is { } heli) heli.Hp = Zones[0];
        else if (v.Health is { } h)
        {
            // The mirror arrays take all five zones per kind, while Armour and Chassis take only
            // the first four.
            for (var z = 0; z < 5; z++)
            {
                h.ArmourMirror[z] = Zones[z];
                h.ChassisMirror[z] = Zones[5 + z];
            }
            for (var z = 0; z < 4; z++)
            {
                h.Armour[z] = Zones[z];
                h.Chassis[z] = Zones[5 + z];
            }
            Part?[] parts = [h.Engine, h.Suspension, h.Brake];
            for (var p = 0; p < 3; p++)
                if (parts[p] is { } part) part.Hp = UnQPart(Parts[p], part.Max);
        }

        if (v.Armory is { } armory)
        {
            var n = 0;
            // Turret aims are matched to Style 3 weapons by load order. Extra weapons beyond the
            // received count keep their aim.
            foreach (var w in armory.LoadOrder)
                if (w.Style == 3 && n < Turrets.Count)
                    (w.AimYaw, w.AimPitch) = Turrets[n++];
        }
    }

    /// <summary>
    /// Non-finite input becomes 0. The value is clamped to ±limit before scaling and rounding,
    /// which keeps the product inside int range.
    /// </summary>
    private static int Q(double v, double scale, double limit) =>
        (int)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, -limit, limit) * scale);

    public void Hot(Span<int> q)
    {
        q[0] = Q(Pos.X, PosScale, 2e6);
        q[1] = Q(Pos.Y, PosScale, 2e6);
        q[2] = Q(Pos.Z, PosScale, 2e6);
        // The packed quaternion is split into a 2-bit field at bit 45 and three 15-bit fields.
        // SetHot reassembles it with the same shifts and masks.
        var rot = Wire.PackQuat(Wire.ToQuat(Rot));
        q[3] = (int)(rot >> 45) & 3;
        q[4] = (int)(rot >> 30) & 0x7FFF;
        q[5] = (int)(rot >> 15) & 0x7FFF;
        q[6] = (int)rot & 0x7FFF;
        q[7] = Q(Vel.X, VelScale, 40000);
        q[8] = Q(Vel.Y, VelScale, 40000);
        q[9] = Q(Vel.Z, VelScale, 40000);
        q[10] = Q(AngVel.X, AngScale, 10000);
        q[11] = Q(AngVel.Y, AngScale, 10000);
        q[12] = Q(AngVel.Z, AngScale, 10000);
        // SetHot clamps these to ±127 before casting to sbyte, so an out-of-range value cannot
        // wrap.
        q[13] = Wire.Q8(Steer, 1f);
        q[14] = Wire.Q8(Throttle, 1f);
        // Rpm is sent as whole numbers from 0 to 65535. The fraction is truncated.
        q[15] = (int)Math.Clamp(float.IsFinite(Rpm) ? Rpm : 0f, 0f, 65535f);
        q[16] = Q(Speed, SpeedScale, 40000);
        // Wheel travel and front steer angles use 1/2048 steps within ±100.
        for (var i = 0; i < 4; i++) q[17 + i] = Q(Travel[i], WheelScale, 100);
        q[21] = Q(SteerFront0, WheelScale, 100);
        q[22] = Q(SteerFront1, WheelScale, 100);
    }

    public void SetHot(ReadOnlySpan<int> q)
    {
        Pos = new Double3(q[0] / PosScale, q[1] / PosScale, q[2] / PosScale);
        var rot = ((ulong)(q[3] & 3) << 45) | ((ulong)(q[4] & 0x7FFF) << 30) | ((ulong)(q[5] & 0x7FFF) << 15) | (ulong)(q[6] & 0x7FFF);
        Rot = Wire.ToRows(Wire.UnpackQuat(rot));
        Vel = new Vector3((float)(q[7] / VelScale), (float)(q[8] / VelScale), (float)(q[9] / VelScale));
        AngVel = new Vector3((float)(q[10] / AngScale), (float)(q[11] / AngScale), (float)(q[12] / AngScale));
        Steer = Wire.UnQ8((sbyte)Math.Clamp(q[13], -127, 127), 1f);
        Throttle = Wire.UnQ8((sbyte)Math.Clamp(q[14], -127, 127), 1f);
        Rpm = q[15];
        Speed = (float)(q[16] / SpeedScale);
        for (var i = 0; i < 4; i++) Travel[i] = (float)(q[17 + i] / WheelScale);
        SteerFront0 = (float)(q[21] / WheelScale);
        SteerFront1 = (float)(q[22] / WheelScale);
    }

    public void WriteCold(NetWriter w)
    {
        w.U8(Generation);
        w.U32((uint)Flags);
        // Packs the engine gear into the low 3 bits, then reverse, handbrake and wreck as bits 3,
        // 4 and 5. ReadCold unpacks the same masks.
        w.U8((byte)((EngineGear & 7) | (Reverse ? 8 : 0) | (Handbrake ? 16 : 0) | (Wreck ? 32 : 0)));
        w.U8((byte)Math.Clamp(DriveState, 0, 5));
        w.U8(Blown);
        // Zones are variable-length integers, so small values cost fewer bytes.
        foreach (var z in Zones) w.VarI(z);
        w.Bytes(Parts);
        w.U8((byte)Turrets.Count);
        foreach (var (yaw, pitch) in Turrets)
        {
            // Each angle is wrapped into -pi..pi before 16-bit quantization over that range.
            w.I16(Wire.Q16(Angle(yaw), MathF.PI));
            w.I16(Wire.Q16(Angle(pitch), MathF.PI));
        }
    }

    /// <summary>Wraps an angle into -pi..pi.</summary>
    private static float Angle(float a) => MathF.IEEERemainder(a, MathF.Tau);

    /// <summary>
    /// Reads fields in exactly the order WriteCold writes them. Any change to one must be mirrored
    /// in the other.
    /// </summary>
    public void ReadCold(ref NetReader r)
    {
        Generation = r.U8();
        Flags = (VehicleFlags)r.U32();
        var bits = r.U8();
        EngineGear = bits & 7;
        Reverse = (bits & 8) != 0;
        Handbrake = (bits & 16) != 0;
        Wreck = (bits & 32) != 0;
        // Caps at 5 to match the writer's clamp.
        DriveState = Math.Min((int)r.U8(), 5);
        Blown = r.U8();
        for (var i = 0; i < Zones.Length; i++) Zones[i] = r.VarI();
        r.Bytes(3).CopyTo(Parts);
        var count = r.U8();
        // Cleared first, so the list holds only the received turrets.
        Turrets.Clear();
        for (var i = 0; i < count; i++)
            Turrets.Add((Wire.UnQ16(r.I16(), MathF.PI), Wire.UnQ16(r.I16(), MathF.PI)));
    }

    public EntityRec Rec(uint tick)
    {
        var hot = new int[HotCount];
        Hot(hot);
        var w = new NetWriter(64);
        WriteCold(w);
        return new EntityRec(hot, w.ToArray(), tick);
    }

    public static CarState FromRec(int serial, EntityRec rec)
    {
        var c = new CarState { Serial = serial, SampleTick = rec.SampleTick };
        c.SetHot(rec.Hot);
        var r = new NetReader(rec.Cold);
        // Empty cold bytes leave the defaults: parts at 255, zones 0, DriveState 3 and no turrets.
        if (rec.Cold.Length != 0) c.ReadCold(ref r);
        return c;
    }

    // Groups of the hot values, as (first index, count).
    internal static readonly (int Start, int Count)[] Groups =
    [
        (0, 3),   // position
        (3, 4),   // rotation, packed quaternion
        (7, 3),   // velocity
        (10, 3),  // angular velocity
        (13, 4),  // steer, throttle, rpm, speed
        (17, 6),  // wheel travel and front steer angles
    ];
}
