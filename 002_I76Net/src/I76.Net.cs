/*
 * Moves per-car and per-round game state between the simulation objects and the network byte
 * stream. OwnCar and OwnFire each follow the same path: Capture copies state out of a Vehicle (and
 * Combat) on the sender, Write encodes it, Read decodes it in the same field order on the
 * receiver, and ApplyTo pushes it back into that side's Vehicle. RoundState splits a round into
 * eight quantized integer hot channels and a small cold byte block, and packs both into an
 * EntityRec for one tick. FlameState and FlagState are small value records with a matching Write
 * and Read pair each.
 */
using System.Numerics;
using I76.Sim;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace I76.Net;

/// <summary>
/// Client → server report of the local car's weapon-system, radar, damage and
/// crew-arm state. The vehicle core doesn't depend on the weapon layer, so
/// callers copy to and from the <c>I76.Sim.Weapons</c> objects.
/// </summary>
public sealed class OwnCar
{
    public int Target;                   //Vehicle Id of the radar lock, 0 = none
    public float Speedo;                 //speedometer readout
    public sbyte Selected = -1;          //Armory.Selected
    public bool Link;
    public bool RadarShort, RadarCamera, LockedOn;
    public List<byte> Group { get; } = [];
    public List<(int Ammo, int Hp)> Weapons { get; } = [];
    public readonly int[] Parts = new int[20];               //-1 = no part
    public readonly byte[] Charges = new byte[3];            //the three special slots
    /// <summary>
    /// Entry 0 mirrors the vehicle's arm slot 1 and entry 1 mirrors slot 2; arm slot 0 is not
    /// carried.
    /// </summary>
    public readonly (sbyte Cur, sbyte Tgt, byte Axis, bool Busy)[] Arms = new (sbyte, sbyte, byte, bool)[2];
    /// <summary>
    /// Written as the record's last byte. Capture and ApplyTo leave it untouched, so callers set
    /// and check it themselves.
    /// </summary>
    public byte Epoch;

    /// <summary>
    /// With a null combat, Target stays 0 and the three radar flags stay false. Without an armory,
    /// Selected stays -1 and both lists stay empty.
    /// </summary>
    public static OwnCar Capture(Vehicle v, Combat combat)
    {
        var o = new OwnCar { Speedo = v.Engine.Speedo };
        var rt = combat?.RadarTarget.GetValueOrDefault(v);
        if (rt != null)
        {
            // Masking keeps the id within 24 bits, so an id of 0x01000005 is reported as 5.
            o.Target = rt.NetId & 0xFFFFFF;  //low 24 bits
        }

        if (combat != null)
        {
            // A car missing from RadarRange counts as range 1, so only an explicit 0 sets
            // RadarShort.
            o.RadarShort = combat.RadarRange.GetValueOrDefault(v, 1) == 0;
            o.RadarCamera = combat.RadarCamera.Contains(v);
            o.LockedOn = combat.LockedOn.Contains(v);
        }

        if (v.Armory is { } a)
        {
            o.Selected = (sbyte)a.Selected;
            o.Link = a.Link;
            foreach (var i in a.Group)
            {
                o.Group.Add((byte)i);
            }

            foreach (var w in a.Weapons)
            {
                o.Weapons.Add((w.Ammo, w.Hp));
            }
        }

        if (v.Health is { } d)
        {
            for (var i = 0; i < 20; i++)
            {
                // An empty slot becomes -1, which Write leaves out of the present-parts mask.
                o.Parts[i] = d.Slots[i]?.Hp ?? -1;
            }

            for (var i = 0; i < 3; i++)
            {
                //low 7 bits charges, top bit Unk_0x10; non-special parts carry nothing
                o.Charges[i] = d.Slots[17 + i] is SpecialPart s ? (byte)(Math.Clamp(s.Charges, 0, 127) | (s.Unk_0x10 != 0 ? 0x80 : 0)) : (byte)0;
            }
        }
        else
        {
            // With no health model, every part is marked absent.
            Array.Fill(o.Parts, -1);
        }

        for (var i = 1; i <= 2; i++)
        {
            var m = v.Arms[i];
            o.Arms[i - 1] = ((sbyte)m.Cur, (sbyte)m.Tgt, (byte)m.Axis, m.Busy);
        }

        return o;
    }

    /// <summary>
    /// Overwrites the vehicle with the reported state. byId resolves Target to a vehicle and may
    /// return null. Radar fields are skipped when combat is null.
    /// </summary>
    public void ApplyTo(Vehicle v, Combat? combat, Func<int, Vehicle?> byId)
    {
        v.Engine.Speedo = Speedo;

        if (combat != null)
        {
            // A Target of 0 clears the lock instead of looking up id 0.
            combat.RadarTarget[v] = Target == 0 ? null : byId(Target);
            // Only two ranges survive the trip: 0 for short, 1 for everything else.
            combat.RadarRange[v] = RadarShort ? 0 : 1;

            if (RadarCamera)
            {
                combat.RadarCamera.Add(v);
            }
            else
            {
                combat.RadarCamera.Remove(v);
            }
            if (LockedOn)
            {
                combat.LockedOn.Add(v);
            }
            else
            {
                combat.LockedOn.Remove(v);
            }
        }

        if (v.Armory is { } a)
        {
            a.Selected = Selected;
            a.Link = Link;
            // The group is replaced, not merged.
            a.Group.Clear();
            foreach (var i in Group)
            {
                a.Group.Add(i);
            }

            // Pairs are copied by position up to the shorter list, so extra entries on either side
            // are ignored.
            for (var i = 0; i < a.Weapons.Count && i < Weapons.Count; i++)
            {
                (a.Weapons[i].Ammo, a.Weapons[i].Hp) = Weapons[i];
            }
        }

        if (v.Health is { } d)
        {
            for (var i = 0; i < 20; i++)
            {
                var slot = d.Slots[i];
                // A -1 entry leaves the local slot's Hp as it was; a missing part in the report
                // never zeroes a local one.
                if (slot != null && Parts[i] >= 0)
                {
                    slot.Hp = Parts[i];
                }
            }

            for (var i = 0; i < 3; i++)
            {
                if (d.Slots[17 + i] is SpecialPart s)
                {
                    (s.Charges, s.Unk_0x10) = (Charges[i] & 0x7F, Charges[i] >> 7);
                }
            }
        }

        for (var i = 1; i <= 2; i++)
        {
            var m = v.Arms[i];
            var (cur, tgt, axis, busy) = Arms[i - 1];
            (m.Cur, m.Tgt, m.Axis, m.Busy) = (cur, tgt, axis, busy);
        }
    }

    /// <summary>
    /// The field order here is the wire format, and Read must consume fields in exactly this order.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.VarU((uint)Target);
        w.Half(Speedo);
        w.I8(Selected);
        // The four flags go into bits 0 to 3 of one byte; for example, Link plus LockedOn gives 9.
        w.U8((byte)(
            (Link ? 1 : 0)
                | (RadarShort ? 2 : 0)
                | (RadarCamera ? 4 : 0)
                | (LockedOn ? 8 : 0)
        ));
        // Each list is sent as a one-byte count followed by its entries.
        w.U8((byte)Group.Count);
        foreach (var g in Group)
        {
            w.U8(g);
        }

        w.U8((byte)Weapons.Count);
        foreach (var (ammo, hp) in Weapons)
        {
            w.VarI(ammo);
            w.VarI(hp);
        }

        //bitmask of present parts, then the Hp of each present part
        uint have = 0;
        // Bit i marks slot i as present. For example, Parts {50, -1, 30, then all -1} gives have =
        // 5, followed by 50 and 30 only.
        for (var i = 0; i < 20; i++)
        {
            if (Parts[i] >= 0)
            {
                have |= 1u << i;
            }
        }

        w.U32(have);

        for (var i = 0; i < 20; i++)
        {
            if (Parts[i] >= 0)
            {
                w.VarI(Parts[i]);
            }
        }

        // Always three bytes, so no count is written.
        w.Bytes(Charges);
        foreach (var (cur, tgt, axis, busy) in Arms)
        {
            w.I8(cur);
            w.I8(tgt);
            // Axis takes the low 7 bits and Busy takes bit 7; Read masks them apart again.
            w.U8((byte)(axis | (busy ? 0x80 : 0)));
        }

        w.U8(Epoch);
    }

    /// <summary>
    /// Must mirror Write field for field, because a missed or extra read shifts every later field.
    /// </summary>
    public static OwnCar Read(ref NetReader r)
    {
        var o = new OwnCar
        {
            Target = (int)r.VarU(),
            Speedo = r.Half(),
            Selected = r.I8(),
        };
        var flags = r.U8();
        (o.Link, o.RadarShort, o.RadarCamera, o.LockedOn) = ((flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0);
        for (int i = r.U8(), k = 0; k < i; k++)
        {
            o.Group.Add(r.U8());
        }

        for (int i = r.U8(), k = 0; k < i; k++)
        {
            o.Weapons.Add((r.VarI(), r.VarI()));
        }

        var have = r.U32();
        for (var i = 0; i < 20; i++)
        {
            // Slots with a clear bit get -1 and consume no bytes.
            o.Parts[i] = ((have & (1u << i)) != 0) ? r.VarI() : -1;
        }

        r.Bytes(3).CopyTo(o.Charges);
        for (var i = 0; i < 2; i++)
        {
            var cur = r.I8();
            var tgt = r.I8();
            var axis = r.U8();
            o.Arms[i] = (cur, tgt, (byte)(axis & 0x7F), (axis & 0x80) != 0);
        }

        o.Epoch = r.U8();

        return o;
    }
}

/// <summary>
/// One in-flight round: its travelled distance, position and rotation ride
/// the hot channels, its shooter, weapon and settled flag the cold block.
/// </summary>
public sealed class RoundState
{
    /// <summary>
    /// Not part of the hot or cold data; FromRec takes it from the caller.
    /// </summary>
    public int Serial;
    public int Shooter;
    public byte Weapon;
    public Vector3 Pos;
    public Rows Rot;
    public float Travelled;
    public bool Settled;
    public const byte Handgun = 128;        //Weapon values from 128 index the shooter's handguns
    public const int HotCount = 8;          //the eight hot channels
    internal const double TravelScale = 4d; //0.25 m steps
    internal const double PosScale = 128d;  //1/128 m steps

    //hot channel ranges: travelled, position, rotation
    internal static readonly (int, int)[] Groups = [(0, 1), (1, 3), (4, 4)];

    /// <summary>The index of the weapon that fired the round in its shooter's armory: exact descriptor
    /// match first, then any weapon with the same file, then the handguns (kind 18 matches any handgun).
    /// Null when the shooter has no armory or nothing matches.</summary>
    public static byte? WeaponIndex(Round r)
    {
        var a = r.Shooter.Armory;
        if (a is null)
        {
            return null;
        }

        // The first pass compares descriptors by reference.
        for (var i = 0; i < a.Weapons.Count; i++)
        {
            if (a.Weapons[i].Def == r.Def)
            {
                return (byte)i;
            }
        }

        for (var i = 0; i < a.Weapons.Count; i++)
        {
            // The second pass compares file names ignoring case and returns the first match, so
            // two weapons sharing a file resolve to the lower index.
            if (a.Weapons[i].Def.File.Equals(r.Def.File, StringComparison.OrdinalIgnoreCase))
            {
                return (byte)i;
            }
        }

        for (var i = 0; i < 2; i++)
        {
            var h = a.Handguns[i];
            // Kind 18 accepts the first non-empty handgun slot whatever its descriptor.
            if (h != null && (h.Def == r.Def || r.Kind == 18))
            {
                return (byte)(Handgun + i);
            }
        }

        return null;
    }

    /// <summary>
    /// Inverse of WeaponIndex: below 128 it indexes Weapons, from 128 it indexes Handguns at index
    /// - 128. An out-of-range index or an empty handgun slot yields null.
    /// </summary>
    public static Weapon? WeaponOf(Vehicle shooter, byte index)
    {
        if (shooter.Armory is not { } a)
        {
            return null;
        }

        return index < Handgun ? a.Weapons.ElementAtOrDefault(index) : a.Handguns.ElementAtOrDefault(index - Handgun);
    }

    /// <summary>Quantizes travelled distance, position and rotation into the hot channels.</summary>
    public void Hot(Span<int> q)
    {
        // Non-finite values become 0, then the distance is clamped to 0..1e6 m and scaled by 4.
        // For example, 10.3 m gives 41.2, rounded to 41, which decodes as 10.25 m.
        q[0] = (int)Math.Round(Math.Clamp(float.IsFinite(Travelled) ? Travelled : 0f, 0d, 1e6) * TravelScale);
        for (var i = 0; i < 3; i++)
        {
            // Clamping to ±2e6 m keeps 2e6 × 128 = 2.56e8 inside int range. For example, x = 1.5
            // gives 192.
            q[1 + i] = (int)Math.Round(Math.Clamp(float.IsFinite(Pos[i]) ? Pos[i] : 0f, -2e6, 2e6) * PosScale);
        }

        var w = Wire.PackQuat(Wire.ToQuat(Rot));
        // The packed rotation is sliced into a 2-bit field at bit 45 and three 15-bit fields at
        // bits 30, 15 and 0.
        q[4] = (int)(w >> 45) & 3;
        q[5] = (int)(w >> 30) & 0x7FFF;
        q[6] = (int)(w >> 15) & 0x7FFF;
        q[7] = (int)w & 0x7FFF;
    }

    /// <summary>
    /// Inverse of Hot. The masks rebuild the same bit layout even if a channel holds stray high
    /// bits.
    /// </summary>
    public void SetHot(ReadOnlySpan<int> q)
    {
        Travelled = (float)(q[0] / TravelScale);
        Pos = new((float)(q[1] / PosScale), (float)(q[2] / PosScale), (float)(q[3] / PosScale));
        Rot = Wire.ToRows(Wire.UnpackQuat(
            ((ulong)(q[4] & 3) << 45) | ((ulong)(q[5] & 0x7FFF) << 30) | ((ulong)(q[6] & 0x7FFF) << 15) | (ulong)(q[7] & 0x7FFF)));
    }

    /// <summary>
    /// Order is shooter, weapon, settled, and ReadCold reads in the same order.
    /// </summary>
    public void WriteCold(NetWriter w)
    {
        w.VarU((uint)Shooter);
        w.U8(Weapon);
        w.Bool(Settled);
    }

    public void ReadCold(ref NetReader r)
    {
        Shooter = (int)r.VarU();
        Weapon = r.U8();
        Settled = r.Bool();
    }

    public EntityRec Rec(uint tick)
    {
        var hot = new int[HotCount];
        Hot(hot);
        var w = new NetWriter(16);
        WriteCold(w);
        return new(hot, w.ToArray(), tick);
    }

    /// <summary>
    /// An empty cold block leaves Shooter 0, Weapon 0 and Settled false.
    /// </summary>
    public static RoundState FromRec(int serial, EntityRec rec)
    {
        var r = new RoundState { Serial = serial };
        r.SetHot(rec.Hot);
        var cr = new NetReader(rec.Cold);
        if (rec.Cold.Length > 0)
        {
            r.ReadCold(ref cr);
        }

        return r;
    }
}

/// <summary>
/// Client → server report of the car's per-weapon firing state, one entry per
/// weapon plus one per handgun: waits, lock time, gun pitch, aim, burst
/// counter, firing and on-target flags, and the rounds fired so far. The
/// vehicle core doesn't depend on the weapon layer, so callers copy to and
/// from the weapon objects.
/// </summary>
public sealed class OwnFire
{
    /// <summary>
    /// Copies of one weapon's firing fields; Weapon holds the index scheme used by
    /// RoundState.WeaponIndex.
    /// </summary>
    public sealed class Entry
    {
        public byte Weapon;
        public float WaitA, WaitB;
        public float LockTime;
        public float GunPitch, GunPitchWant;
        public float AimYaw, AimPitch;
        public int BurstLeft;
        public bool WasFiring, OnTarget;
        public ushort Shots;            //rounds this weapon fired
    }

    public List<Entry> Weapons { get; } = [];

    /// <summary>
    /// The shots callback supplies each weapon's round count. A car without an armory yields an
    /// empty list. Empty handgun slots add no entry, so a car with three weapons and one handgun
    /// gives four entries.
    /// </summary>
    public static OwnFire Capture(Vehicle v, Func<Weapon, ushort> shots)
    {
        var o = new OwnFire();
        if (v.Armory is not { } a)
        {
            return o;
        }

        for (var i = 0; i < a.Weapons.Count; i++)
        {
            Add(a.Weapons[i], (byte)i);
        }

        for (var i = 0; i < 2; i++)
        {
            var h = a.Handguns[i];
            if (h != null)
            {
                Add(h, (byte)(RoundState.Handgun + i));
            }
        }

        return o;

        void Add(Weapon w, byte index) => o.Weapons.Add(new()
        {
            Weapon = index,
            WaitA = w.WaitA,
            WaitB = w.WaitB,
            LockTime = w.LockTime,
            GunPitch = w.GunPitch,
            GunPitchWant = w.GunPitchWant,
            AimYaw = w.AimYaw,
            AimPitch = w.AimPitch,
            BurstLeft = w.BurstLeft,
            WasFiring = w.WasFiring,
            OnTarget = w.OnTarget,
            Shots = shots(w),
        });
    }

    /// <summary>
    /// Entries whose index resolves to no weapon on this vehicle are skipped. Shots is carried on
    /// the wire but not written back here.
    /// </summary>
    public void ApplyTo(Vehicle v)
    {
        foreach (var e in Weapons)
        {
            if (RoundState.WeaponOf(v, e.Weapon) is not { } w)
            {
                continue;
            }

            (w.WaitA, w.WaitB, w.LockTime) = (e.WaitA, e.WaitB, e.LockTime);
            (w.GunPitch, w.GunPitchWant) = (e.GunPitch, e.GunPitchWant);
            (w.AimYaw, w.AimPitch) = (e.AimYaw, e.AimPitch);
            (w.BurstLeft, w.WasFiring, w.OnTarget) = (e.BurstLeft, e.WasFiring, e.OnTarget);
            w.Trigger = false; //per-frame trigger state is not carried
        }
    }

    public void Write(NetWriter w)
    {
        w.U8((byte)Weapons.Count);
        foreach (var e in Weapons)
        {
            //flag bits skip the idle groups: a weapon at rest is 4 bytes
            var burst = e.WaitA != 0 || e.WaitB != 0 || e.BurstLeft != 0;
            var aim = e.AimYaw != 0 || e.AimPitch != 0;
            var pitch = e.GunPitch != 0 || e.GunPitchWant != 0;
            // Each group is written only when one of its values is nonzero. The matching bit (4
            // burst, 8 aim, 16 pitch, 32 lock) tells Read which groups follow the Shots field.
            w.U8(e.Weapon);
            w.U8((byte)(
                (e.WasFiring ? 1 : 0)
                    | (e.OnTarget ? 2 : 0)
                    | (burst ? 4 : 0)
                    | (aim ? 8 : 0)
                    | (pitch ? 16 : 0)
                    | (e.LockTime != 0 ? 32 : 0)
            ));
            // Shots is always sent, even for an idle weapon.
            w.U16(e.Shots);
            if (burst)
            {
                w.F32(e.WaitA);
                w.F32(e.WaitB);
                w.VarI(e.BurstLeft);
            }

            if (aim)
            {
                w.F32(e.AimYaw);
                w.F32(e.AimPitch);
            }

            if (pitch)
            {
                w.F32(e.GunPitch);
                w.F32(e.GunPitchWant);
            }

            if (e.LockTime != 0)
            {
                w.F32(e.LockTime);
            }
        }
    }

    /// <summary>
    /// A group whose bit is clear leaves its fields at zero, the same values that caused Write to
    /// omit it.
    /// </summary>
    public static OwnFire Read(ref NetReader r)
    {
        var o = new OwnFire();
        for (int i = r.U8(), k = 0; k < i; k++)
        {
            var e = new Entry { Weapon = r.U8() };
            var f = r.U8();
            // Shots comes right after the flag byte, before any optional group, matching Write.
            e.Shots = r.U16();
            (e.WasFiring, e.OnTarget) = ((f & 1) != 0, (f & 2) != 0);
            if ((f & 4) != 0)
            {
                (e.WaitA, e.WaitB) = (r.F32(), r.F32());
                e.BurstLeft = r.VarI();
            }

            if ((f & 8) != 0)
            {
                (e.AimYaw, e.AimPitch) = (r.F32(), r.F32());
            }

            if ((f & 16) != 0)
            {
                (e.GunPitch, e.GunPitchWant) = (r.F32(), r.F32());
            }

            if ((f & 32) != 0)
            {
                e.LockTime = r.F32();
            }

            o.Weapons.Add(e);
        }

        return o;
    }
}

/// <summary>
/// A flamer's active flame: the owner car, the weapon index and the emitter
/// count. Value type, value equality.
/// </summary>
public readonly record struct FlameState(int Owner, byte Weapon, byte Count)
{
    /// <summary>
    /// Owner goes as an unsigned variable-length value, followed by two raw bytes; Read uses the
    /// same order.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.VarU((uint)Owner);
        w.U8(Weapon);
        w.U8(Count);
    }

    public static FlameState Read(ref NetReader r) => new((int)r.VarU(), r.U8(), r.U8());
}

/// <summary>
/// A flag's relayed state: its team, phase, position and carrier. Value type,
/// value equality.
/// </summary>
public readonly record struct FlagState(byte Team, byte State, Vector3 Pos, int Carrier)
{
    /// <summary>
    /// Fields go in declaration order, and Read constructs the record in the same order.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.U8(Team);
        w.U8(State);
        w.Vec(Pos);
        w.VarU((uint)Carrier);
    }

    public static FlagState Read(ref NetReader r) => new(r.U8(), r.U8(), r.Vec(), (int)r.VarU());
}
