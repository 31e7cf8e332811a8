/*
 * Copies a built car's changing state to a save stream and back, and builds a shape that lets a
 * reader check the car matches before reading. Write and Read visit the same fields in the same
 * order. Fixed-size parts carry no count or tag in the stream: the four wheels plus the middle
 * ones, the weapons in load order, the health arrays and the part slots. The reader must therefore
 * hold a car built the same way, which is what comparing Shape with ReadShape checks. AuditFields
 * lists, type by type, which fields are written here and which come from the car's build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Save;

/// <summary>
/// A Vehicle's state, and that of the objects it owns, as written into
/// a snapshot and read back.
///
/// What is saved is what the simulation has changed since the car was
/// built: where it is and how it moves; each wheel's travel and grip;
/// the engine's gear and speedometer; each crew arm's position and
/// target; the armory's weapons, its selection and its link; the
/// armour, the chassis and every damage part; the helicopter's state;
/// the emplacement's hit points and rate.
///
/// What is not saved is what the car was *built from* — its files and
/// the tables read with them.  The car's shape (<see cref="Shape"/>)
/// lets a reader check that a snapshot fits the car before reading it.
/// </summary>
public static class VehicleSave
{
    /// <summary>The fields this file carries and the fields it does not, by type.</summary>
    internal static void AuditFields(SaveAudit a)
    {
        // Field names are passed as strings, so renaming a member of Vehicle or of any type below
        // needs the same change here; the compiler will not catch it.
        a.For<Vehicle>().Saved("P", "Engine", "FrontRight", "FrontLeft",
            "RearRight", "RearLeft", "MiddleRight", "MiddleLeft",
            "Rot", "Pos", "Vel", "AngVel", "Speed", "Accel", "Steer",
            "Throttle", "Gear", "Handbrake", "Unk_0xf4", "StartEngineKey", "DriveState", "Flags",
            "Surface", "GroundNormal", "NormalLoad", "HeightAboveGround", "GroundHeight",
            "Rec", "Armory", "Health", "Timer", "Wreck", "Arms", "NetId", "NetGeneration",
            "Heli", "Emplacement", "Paint")
         .Structural("built from the car's files",
            "EngineNumber", "Ignition", "HornLoops",
            "BoxX", "BoxY", "BoxZ", "ModelSphere", "Build", "Loadout", "ObjectClass", "Definition");

        // The tuned parameters and the engine's state.
        a.For<VehicleParams>().Saved("Mass", "DriveScale", "SteerGain",
            "PivotForward", "Drag", "EngineScale", "YawRateLimit", "RideOffset",
            "ChassisGrip", "BrakeStrength", "Wheelbase", "Track");
        a.For<Engine>().Saved("Gear", "Curve", "Force", "PeakForce", "Damage",
            "Rpm", "Speedo");

        a.For<Wheel>().Saved("Grip", "Rolling", "SteerAngle", "Blown", "Spin", "Travel", "Rest",
            "Ground", "PrevTarget", "PrevRate", "AtLimit", "Marking", "Y1", "Y2")
         .Structural("the wheel's mount and its suspension filter, from the car's files (InitSuspension)",
            "Offset", "TravelMax", "TravelMin", "A1", "A2", "B0");
        // A second entry for Wheel adds its damage-part link to the structural fields listed just
        // above.
        a.For<Wheel>().Structural("the wheel's damage part, linked when the car's health is made", "Part");
        a.For<Contact>().Saved("Hit", "Other", "OtherMass", "OtherVel",
            "T", "C", "RelVel", "N", "Node");
        a.For<CrewArms>().Saved("Right", "Left", "Clock");
        a.For<CrewArm>().Saved("Busy", "Cur", "Tgt", "Axis", "Next");
        a.For<Armory>().Saved("Selected", "Group", "Link", "Weapons", "LoadOrder", "Handguns");
        a.For<Weapon>().Saved("AimYaw", "AimPitch", "GunPitch", "GunPitchWant", "Hp",
            "MaxHp", "Damage", "Ammo",
            "WaitA", "WaitB", "BurstLeft", "Trigger", "WasFiring", "LockTime", "OnTarget")
         .Structural("built from the car's files",
            "Def", "Hardpoint", "Style", "MountKind", "RestMuzzle", "BaseRot", "TurretPivot");
        a.For<VehicleDamage>().Saved("Armour", "Chassis", "ArmourMax", "ChassisMax",
            "ArmourMirror", "ChassisMirror", "Slots", "RoughCarry", "CoopCarry", "Rows")
         .Structural("its car, and whether it was built with the player's rules", "V", "IsPlayer", "Network");
        a.For<Part>().Saved("Detached");
        a.For<WheelPart>().Saved("Hp", "Max", "GripNominal", "RollingNominal")
         .Structural("the car's own wheel", "Wheel");
        a.For<ChassisPart>().Saved("Hp", "Max");
        a.For<EnginePart>().Saved("Hp", "Max")
         .Structural("the car's engine and its floor by the player's rules", "e", "floor");
        a.For<BrakePart>().Saved("Hp", "Max", "Nominal").Structural("the car's parameters", "P");
        a.For<SuspensionPart>().Saved("Hp", "Max", "Nominal", "ImpactScale", "Unk_0x0c", "Unk_0x10")
         .Structural("the car's parameters", "P");
        a.For<SpecialPart>().Saved("Hp", "Max", "Charges", "Unk_0x10", "OnSince")
         .Structural("the special's type, from the car's files", "Type");
        // A WeaponPart has nothing saved of its own besides Detached from Part; its hit points
        // live on the weapon and are written by WriteWeapon.
        a.For<WeaponPart>()
         .Structural("the weapon it stands for (whose hit points it is)", "Weapon");

        // A helicopter's and an emplacement's own state.
        a.For<HeliState>().Saved("Hp", "MaxHp", "InvMax", "Thrust", "Side", "Height", "Touched");

        a.For<EmplacementState>().Saved("Hp", "MaxHp", "InvMax", "Enabled", "Rate")
         .Structural("its placement's collider, linked by the mission build", "Collider");
    }

    /// <summary>The kind byte of one part, as the shape carries it.</summary>
    private static byte KindOf(Part p) => p switch
    {
        null => 0, WheelPart => 1, ChassisPart => 2, EnginePart => 3,
        BrakePart => 4, SuspensionPart => 5, SpecialPart => 6, WeaponPart _ => 7,
        _ => throw new InvalidOperationException("snapshot: no kind for a " + p.GetType().Name),
    };

    /// <summary>
    /// The structural half of a car's save — what its files must agree
    /// on — as bytes by themselves, so the mission save can carry one
    /// per placed vehicle and a reader can check it before reading the car.
    /// </summary>
    internal static void WriteShape(SaveWriter w, Vehicle v)
    {
        // The object class goes first, so two cars of different classes differ at the start of
        // their shapes.
        w.U32(v.ObjectClass);
        // A count of -1 marks a car with no armory, apart from an armory that holds zero weapons;
        // ReadShape branches on n >= 0 in the same way.
        w.Int(v.Armory?.LoadOrder.Count ?? -1);
        if (v.Armory != null)
        {
            // Weapon files are written lower-cased, so two builds whose names differ only in
            // letter case give the same shape.
            foreach (var x in v.Armory.LoadOrder) w.Str(x.Def.File.ToLowerInvariant());
            // Only whether each of the two handgun slots is filled is recorded, since Write and
            // Read save just the filled ones.
            w.Bool(v.Armory.Handguns[0] != null);
            w.Bool(v.Armory.Handguns[1] != null);
        }
        w.Bool(v.Health != null);
        if (v.Health != null) foreach (var sl in v.Health.Slots)
        {
            // A null slot gives kind 0; a SpecialPart (kind 6) also writes its type, so two
            // specials of different types give different shapes.
            w.U8(KindOf(sl));
            if (sl is SpecialPart sp) w.Int(sp.Type);
        }
        w.Bool(v.Heli != null);
        w.Bool(v.Emplacement != null);
    }

    /// <summary>
    /// A writer with fresh refs of its own makes the shape standalone bytes, apart from any
    /// snapshot being written.
    /// </summary>
    internal static byte[] Shape(Vehicle v)
    {
        var w = new SaveWriter(new SaveRefs());
        WriteShape(w, v);
        return w.ToArray();
    }

    /// <summary>
    /// Reads a shape the snapshot carries and hands the same values back
    /// as bytes, to be compared with <see cref="Shape"/> of the car.
    /// </summary>
    internal static byte[] ReadShape(SaveReader r)
    {
        // The shape is read and written again into a new buffer, so the result can be compared
        // byte for byte with Shape of the car.
        var w = new SaveWriter(new SaveRefs());
        w.U32(r.U32());
        int n = r.Int(); w.Int(n);
        // This mirrors WriteShape: a count of n weapon names, then the two handgun flags, but only
        // when n is not -1. For example, 2 reads two strings and two bools, and -1 reads neither.
        if (n >= 0) { for (int i = 0; i < n; i++) w.Str(r.Str()); w.Bool(r.Bool()); w.Bool(r.Bool()); }
        bool has = r.Bool(); w.Bool(has);
        // Exactly twenty slot kinds are read when health is present, one per slot that WriteShape
        // wrote for the car's Slots.
        if (has) for (int i = 0; i < 20; i++)
        {
            byte kind = r.U8(); w.U8(kind);
            // Kind 6 is a SpecialPart in KindOf, the only kind followed by its type int.
            if (kind == 6) w.Int(r.Int());
        }
        w.Bool(r.Bool());
        w.Bool(r.Bool());
        return w.ToArray();
    }

    /// <summary>
    /// Write and Read must match field for field. Adding, removing or reordering a value on one
    /// side only shifts every value read after it.
    /// </summary>
    internal static void Write(SaveWriter w, Vehicle v)
    {
        // The car itself, and what the simulation has said about its motion.
        w.Rows(v.Rot);
        w.D3(v.Pos);
        w.V3(v.Vel);
        w.V3(v.AngVel);
        w.F32(v.Speed);
        w.V3(v.Accel);
        w.F32(v.Steer);
        w.F32(v.Throttle);
        w.F32(v.Gear);
        w.Int(v.Handbrake);
        w.Int(v.Unk_0xf4);
        w.Int(v.StartEngineKey);
        w.Int(v.DriveState);
        w.U32((uint)v.Flags);
        w.Int(v.Surface);
        w.V3(v.GroundNormal);
        w.F32(v.NormalLoad);
        w.F32(v.HeightAboveGround);
        w.F32(v.GroundHeight);
        // The contact record goes in the middle of the car's own fields, through WriteContact, in
        // the order ReadContact reads it back.
        WriteContact(w, v.Rec);
        w.F32(v.Timer);
        w.Bool(v.Wreck);
        w.Int(v.NetGeneration);

        // The tuned parameters are written because the simulation changes them after the build, as
        // the audit lists them under Saved.
        var p = v.P;
        w.F32(p.Mass); w.F32(p.DriveScale); w.F32(p.SteerGain); w.F32(p.PivotForward);
        w.F32(p.Drag); w.F32(p.EngineScale); w.F32(p.YawRateLimit); w.F32(p.RideOffset);
        w.F32(p.ChassisGrip); w.F32(p.BrakeStrength); w.F32(p.Wheelbase); w.F32(p.Track);
        var en = v.Engine;
        w.Int(en.Gear); w.F32(en.Curve); w.F32(en.Force); w.F32(en.PeakForce); w.F32(en.Damage);
        w.F32(en.Rpm); w.F32(en.Speedo);

        // Wheels: the suspension's state and the ground's, per wheel.
        foreach (var wh in v.Wheels.Concat(v.MiddleWheels))
        {
            // Each wheel writes fourteen values in a fixed order, with the main wheels first and
            // then the middle ones; no wheel count is written. Y1 and Y2 are written as doubles,
            // the rest as floats and bools.
            w.F32(wh.Grip); w.F32(wh.Rolling); w.F32(wh.SteerAngle); w.Bool(wh.Blown);
            w.F32(wh.Spin); w.F32(wh.Travel); w.F32(wh.Rest); w.F32(wh.Ground);
            w.F32(wh.PrevTarget); w.F32(wh.PrevRate); w.Bool(wh.AtLimit); w.Bool(wh.Marking);
            w.F64(wh.Y1); w.F64(wh.Y2);
        }
        // Crew arms.
        foreach (var arm in new[] { v.Arms.Right, v.Arms.Left })
        {
            // The right arm is written before the left, and Read keeps that order.
            w.Bool(arm.Busy); w.Int(arm.Cur); w.Int(arm.Tgt); w.Int(arm.Axis);
            w.F64(arm.Next);
        }
        w.F64(v.Arms.Clock);

        var ar = v.Armory;
        if (ar != null)
        {
            w.Int(ar.Selected);
            w.Bool(ar.Link);
            // Group is written with Ints and read back with Ints into a list that has just been
            // cleared, so its length travels with it. The weapons that follow carry no count.
            w.Ints(ar.Group);
            foreach (var x in ar.LoadOrder) WriteWeapon(w, x);
            // Only filled handgun slots are written. The shape's two flags tell the reader which
            // slots to expect.
            foreach (var x in ar.Handguns) if (x != null) WriteWeapon(w, x);
        }

        var h = v.Health;
        if (h != null)
        {
            // The armour, the chassis, their maxima and their mirrors,
            // then the carries, the rows and every part.
            foreach (var arr in new[] { h.Armour, h.Chassis, h.ArmourMax, h.ChassisMax, h.ArmourMirror, h.ChassisMirror })
                foreach (int x in arr) w.Int(x);
            w.F32(h.RoughCarry);
            foreach (var x in h.CoopCarry) w.F32(x);
            // Each row is written through Ints, so a row's length can differ between the save and
            // the car as built.
            foreach (var row in h.Rows) w.Ints(row);
            // Null slots write nothing; KindOf gives them kind 0 in the shape, so the reader skips
            // the same slots.
            foreach (var sl in h.Slots) if (sl != null) WritePart(w, sl);
        }

        var hh = v.Heli;
        if (hh != null)
        {
            w.Int(hh.Hp);
            w.Int(hh.MaxHp);
            w.F32(hh.InvMax);
            w.F32(hh.Thrust);
            w.F32(hh.Side);
            w.F32(hh.Height);
            w.Bool(hh.Touched);
        }

        var em = v.Emplacement;
        if (em != null)
        {
            w.Int(em.Hp);
            w.Int(em.MaxHp);
            w.F32(em.InvMax);
            w.Int(em.Enabled);
            w.Int(em.Rate);
        }
    }

    /// <summary>
    /// Read fills a car that is already built and creates none of its parts. The snapshot's shape
    /// must match this car, or every value after the first difference is read into the wrong field.
    /// </summary>
    internal static void Read(SaveReader r, Vehicle v)
    {
        v.Rot = r.Rows();
        v.Pos = r.D3();
        v.Vel = r.V3();
        v.AngVel = r.V3();
        v.Speed = r.F32();
        v.Accel = r.V3();
        v.Steer = r.F32();
        v.Throttle = r.F32();
        v.Gear = r.F32();
        v.Handbrake = r.Int();
        v.Unk_0xf4 = r.Int();
        v.StartEngineKey = r.Int();
        v.DriveState = r.Int();
        v.Flags = (VehicleFlags)r.U32();
        v.Surface = r.Int();
        v.GroundNormal = r.V3();
        v.NormalLoad = r.F32();
        v.HeightAboveGround = r.F32();
        v.GroundHeight = r.F32();
        v.Rec = ReadContact(r);
        v.Timer = r.F32();
        v.Wreck = r.Bool();
        v.NetGeneration = r.Int();

        var p = v.P;
        p.Mass = r.F32(); p.DriveScale = r.F32(); p.SteerGain = r.F32(); p.PivotForward = r.F32();
        p.Drag = r.F32(); p.EngineScale = r.F32(); p.YawRateLimit = r.F32(); p.RideOffset = r.F32();
        p.ChassisGrip = r.F32(); p.BrakeStrength = r.F32(); p.Wheelbase = r.F32(); p.Track = r.F32();
        var en = v.Engine;
        en.Gear = r.Int(); en.Curve = r.F32(); en.Force = r.F32(); en.PeakForce = r.F32(); en.Damage = r.F32();
        en.Rpm = r.F32(); en.Speedo = r.F32();

        foreach (var wh in v.Wheels.Concat(v.MiddleWheels))
        {
            wh.Grip = r.F32(); wh.Rolling = r.F32(); wh.SteerAngle = r.F32(); wh.Blown = r.Bool();
            wh.Spin = r.F32(); wh.Travel = r.F32(); wh.Rest = r.F32(); wh.Ground = r.F32();
            wh.PrevTarget = r.F32(); wh.PrevRate = r.F32(); wh.AtLimit = r.Bool(); wh.Marking = r.Bool();
            wh.Y1 = r.F64(); wh.Y2 = r.F64();
        }
        foreach (var arm in new[] { v.Arms.Right, v.Arms.Left })
        {
            arm.Busy = r.Bool(); arm.Cur = r.Int(); arm.Tgt = r.Int(); arm.Axis = r.Int();
            arm.Next = r.F64();
        }
        v.Arms.Clock = r.F64();

        var ar = v.Armory;
        if (ar != null)
        {
            ar.Selected = r.Int();
            ar.Link = r.Bool();
            // The group list is cleared before it is refilled, so entries from the build do not
            // stay ahead of the saved ones.
            ar.Group.Clear();
            ar.Group.AddRange(r.Ints());
            foreach (var x in ar.LoadOrder) ReadWeapon(r, x);
            foreach (var x in ar.Handguns) if (x != null) ReadWeapon(r, x);
        }

        var h = v.Health;
        if (h != null)
        {
            foreach (var arr in new[] { h.Armour, h.Chassis, h.ArmourMax, h.ChassisMax, h.ArmourMirror, h.ChassisMirror })
                for (int i = 0; i < arr.Length; i++) arr[i] = r.Int();
            h.RoughCarry = r.F32();
            for (int i = 0; i < h.CoopCarry.Length; i++) h.CoopCarry[i] = r.F32();
            // Rows are cleared and refilled at the length saved, unlike the six fixed arrays
            // above.
            foreach (var row in h.Rows) { row.Clear(); row.AddRange(r.Ints()); }
            foreach (var sl in h.Slots) if (sl != null) ReadPart(r, sl);
        }

        var hh = v.Heli;
        if (hh != null)
        {
            hh.Hp = r.Int();
            hh.MaxHp = r.Int();
            hh.InvMax = r.F32();
            hh.Thrust = r.F32();
            hh.Side = r.F32();
            hh.Height = r.F32();
            hh.Touched = r.Bool();
        }

        var em = v.Emplacement;
        if (em != null)
        {
            em.Hp = r.Int();
            em.MaxHp = r.Int();
            em.InvMax = r.F32();
            em.Enabled = r.Int();
            em.Rate = r.Int();
        }
    }

    // ---- the parts ---------------------------------------------------------

    internal static void WriteContact(SaveWriter w, Contact c)
    {
        w.Bool(c.Hit);
        w.Obj(c.Other);
        w.F32(c.OtherMass);
        w.V3(c.OtherVel);
        w.F32(c.T);
        w.V3(c.C);
        w.V3(c.RelVel);
        w.V3(c.N);
        // NInt writes a nullable int, so a contact with no node reads back as null and not as a
        // number.
        w.NInt(c.Node);
    }

    /// <summary>
    /// An object initializer runs its assignments in the order they are written, so the reads
    /// happen in the same order as in WriteContact.
    /// </summary>
    internal static Contact ReadContact(SaveReader r) => new()
    {
        Hit = r.Bool(), Other = r.Obj(), OtherMass = r.F32(), OtherVel = r.V3(),
        T = r.F32(), C = r.V3(), RelVel = r.V3(), N = r.V3(), Node = r.NInt(),
    };

    private static void WriteWeapon(SaveWriter w, Weapon x)
    {
        w.F32(x.AimYaw); w.F32(x.AimPitch); w.F32(x.GunPitch); w.F32(x.GunPitchWant);
        // The weapon's hit points are saved here, which is why WritePart writes nothing more for a
        // WeaponPart.
        w.Int(x.Hp); w.Int(x.MaxHp); w.Int(x.Damage);
        w.Int(x.Ammo);
        w.F32(x.WaitA); w.F32(x.WaitB); w.Int(x.BurstLeft);
        w.Bool(x.Trigger); w.Bool(x.WasFiring);
        w.F32(x.LockTime); w.Bool(x.OnTarget);
    }

    private static void ReadWeapon(SaveReader r, Weapon x)
    {
        x.AimYaw = r.F32(); x.AimPitch = r.F32(); x.GunPitch = r.F32(); x.GunPitchWant = r.F32();
        x.Hp = r.Int(); x.MaxHp = r.Int(); x.Damage = r.Int();
        x.Ammo = r.Int();
        x.WaitA = r.F32(); x.WaitB = r.F32(); x.BurstLeft = r.Int();
        x.Trigger = r.Bool(); x.WasFiring = r.Bool();
        x.LockTime = r.F32(); x.OnTarget = r.Bool();
    }

    private static void WritePart(SaveWriter w, Part p)
    {
        w.Bool(p.Detached);
        // Only Detached is written for a weapon part, and ReadPart returns at the same point.
        if (p is WeaponPart) return;                   // the weapon stands in for itself
        w.Int(p.Hp); w.Int(p.Max);
        // ChassisPart and EnginePart have no case here, so they save only Hp and Max; the other
        // kinds add their own values after those two.
        switch (p)
        {
            case WheelPart wp: w.F32(wp.GripNominal); w.F32(wp.RollingNominal); break;
            case BrakePart bp: w.F32(bp.Nominal); break;
            case SuspensionPart sp:
                w.F32(sp.Nominal); w.F32(sp.ImpactScale); w.F32(sp.Unk_0x0c); w.F32(sp.Unk_0x10);
                break;
            case SpecialPart sp: w.Int(sp.Charges); w.Int(sp.Unk_0x10); w.F32(sp.OnSince); break;
        }
    }

    private static void ReadPart(SaveReader r, Part p)
    {
        p.Detached = r.Bool();
        // This mirrors WritePart; a weapon part's hit points are restored with its weapon in
        // ReadWeapon.
        if (p is WeaponPart) return;
        p.Hp = r.Int(); p.Max = r.Int();
        switch (p)
        {
            case WheelPart wp: wp.GripNominal = r.F32(); wp.RollingNominal = r.F32(); break;
            case BrakePart bp: bp.Nominal = r.F32(); break;
            case SuspensionPart sp:
                sp.Nominal = r.F32(); sp.ImpactScale = r.F32(); sp.Unk_0x0c = r.F32(); sp.Unk_0x10 = r.F32();
                break;
            case SpecialPart sp: sp.Charges = r.Int(); sp.Unk_0x10 = r.Int(); sp.OnSince = r.F32();
                break;
        }
    }
}
