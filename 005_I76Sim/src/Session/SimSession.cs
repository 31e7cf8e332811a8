using System.Buffers.Binary;
using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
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
