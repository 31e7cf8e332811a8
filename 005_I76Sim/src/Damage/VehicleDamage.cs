using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Sim.Rng;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Damage;

using Math = System.Math;

/// <summary>
/// A damageable component of a vehicle. Apply takes a damage packet and returns
/// true when the part is destroyed by it.
/// </summary>
public abstract class Part
{
    public bool Detached;
    public abstract int Hp { get; set; }
    public abstract int Max { get; set; }
    public abstract bool Apply(DamagePacket p);

    public float Ratio => Max == 0 ? 0f : (float)Hp / Max;
    protected static bool Set(DamagePacket p, int i) => (p.Mask & (1 << i)) != 0;
}

public sealed class WheelPart : Part
{
    public WheelPart(Wheel wheel, int hp) { Wheel = wheel; Hp = Max = hp; Wheel.Part = this; }
    public Wheel Wheel { get; }
    public override int Hp { get; set; }
    public override int Max { get; set; }

    public float GripNominal;
    public float RollingNominal;

    public override bool Apply(DamagePacket p)
    {
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            // Damage that exceeds the remaining hit points is carried on in the channel so the
            // caller can spill it elsewhere.
            if (Hp < p.Ch[i])
            {
                p.Ch[i] -= Hp;
                Hp = 0;
                Wheel.Grip = 0.5f;
                Wheel.Rolling = 2f;
                return true;               // detached
            }
            Hp -= p.Ch[i];
            p.Ch[i] = 0;
        }
        // Grip scales with remaining health but never drops below 0.5, the same value a detached
        // wheel gets.
        Wheel.Grip = float.Max((float)Hp / Max * GripNominal, 0.5f);
        // Rolling resistance rises linearly from RollingNominal at full health to 2 at zero; with
        // nominal 1 and half health it is 1.5.
        Wheel.Rolling = (2f - RollingNominal) * ((float)(Max - Hp) / Max) + RollingNominal;
        return false;
    }

    /// <summary>
    /// Blows the tyre once: marks the wheel blown and lowers its rest length.
    /// Returns false if it was already blown.
    /// </summary>
    public bool BlowOut()
    {
        if (Wheel.Blown) return false;
        Wheel.Blown = true;
        Wheel.Rest *= 0.688f;
        return true;
    }
}

public sealed class ChassisPart : Part
{
    public override int Hp { get; set; } = 400;
    public override int Max { get; set; } = 400;
    public override bool Apply(DamagePacket p)
    {
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            if (Hp < p.Ch[i])
            {
                p.Ch[i] -= Hp;
                Hp = 0;
                return true;
            }
            Hp -= p.Ch[i];
            p.Ch[i] = 0;
        }
        return false;
    }
}

public sealed class EnginePart : Part
{
    private readonly Engine _engine;
    private readonly float _floor;         // 0.4 for players, 0.275 for AI
    public EnginePart(Engine engine, int hp, float floor) { _engine = engine; _floor = floor; Hp = Max = hp; }
    public override int Hp { get; set; }
    public override int Max { get; set; }
    public override bool Apply(DamagePacket p)
    {
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            if (Hp < p.Ch[i])
            {
                p.Ch[i] -= Hp;
                Hp = 0;
                _engine.Damage = _floor;
                return true;
            }
            Hp -= p.Ch[i];
            p.Ch[i] = 0;
        }
        float f = (float)Hp / Max;
        // Engine damage follows the health ratio but is held at the floor, so a wrecked engine
        // still leaves some output.
        _engine.Damage = f < _floor ? _floor : f;
        return false;
    }
}

public sealed class BrakePart : Part
{
    private readonly VehicleParams _params;
    public BrakePart(VehicleParams p, int hp) { _params = p; Hp = Max = hp; }
    public float Nominal;

    public override int Hp { get; set; }
    public override int Max { get; set; }
    public override bool Apply(DamagePacket p)
    {
        // Brake strength never falls below a fifth of its nominal value.
        float low = Nominal * 0.2f;
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            if (Hp < p.Ch[i])
            {
                p.Ch[i] -= Hp;
                _params.BrakeStrength = low;
                Hp = 0;
                return true;
            }
            Hp -= p.Ch[i];
            p.Ch[i] = 0;
        }
        float f = (float)Hp / Max * Nominal;
        _params.BrakeStrength = f < low ? low : f;
        return false;
    }
}

public sealed class SuspensionPart : Part
{
    private readonly VehicleParams _params;
    public SuspensionPart(VehicleParams p, int hp, float impactScale) { _params = p; Hp = Max = hp; ImpactScale = impactScale; }

    public float Nominal;       // chassis grip at full health
    public float ImpactScale;
    public float Unk_0x0c;
    public float Unk_0x10;

    public override int Hp { get; set; }
    public override int Max { get; set; }
    public override bool Apply(DamagePacket p)
    {
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            // When the chassis channel (bit 3) is flagged, every channel is scaled by ImpactScale
            // and rounded to nearest before the kill test; a surviving hit still subtracts the
            // unscaled channel.
            int dmg = (p.Mask & (1 << 3)) != 0 ? (int)(p.Ch[i] * ImpactScale + 0.5f) : p.Ch[i];
            if (Hp < dmg)
            {
                // The carry-over is the scaled damage minus the remaining hit points, so
                // ImpactScale also reaches whatever the packet hits next.
                p.Ch[i] = dmg - Hp;
                Hp = 0;
                Unk_0x0c = 5f;
                _params.ChassisGrip = 0.5f;
                return true;
            }
            Hp -= p.Ch[i];
            p.Ch[i] = 0;
        }
        float f = (float)Hp / Max;
        // Chassis grip runs from 0.5 at zero hit points up to Nominal at full health.
        _params.ChassisGrip = (Nominal - 0.5f) * f + 0.5f;
        // Unk_0x0c runs linearly from Unk_0x10 at full health to 5 at zero; at half health with
        // Unk_0x10 of 1 it is 3.
        Unk_0x0c = 5f - (5f - Unk_0x10) * f;
        return false;
    }
}

/// <summary>
/// A special fitted to the car, with a type and a number of charges. It is
/// active while it has a charge left or its charge mask is set.
/// </summary>
public sealed class SpecialPart : Part
{
    public SpecialPart(byte type) { Type = type; Charges = FullCharges(type); Hp = Max = 75 * 4; }
    public int Type { get; }
    public int Charges;
    public int Unk_0x10;                  // charge mask
    public float OnSince;

    /// <summary>5 for type 1, 3 for type 2, else 1.</summary>
    public static int FullCharges(int type) => type switch { 2 => 3, 1 => 5, _ => 1 };

    public bool Active => Charges >= 1 || Unk_0x10 != 0;

    public override int Hp { get; set; }
    public override int Max { get; set; }
    public override bool Apply(DamagePacket p)
    {
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            // Unlike the other parts, a destroyed special leaves the packet channels untouched and
            // a surviving hit does not zero them.
            if (Hp < p.Ch[i])
            {
                // destroyed: hit points and charges drop together
                Hp = 0;
                Charges = 0;
                Unk_0x10 = 0;
                return true;
            }
            Hp -= p.Ch[i];
        }
        return false;
    }
}

/// <summary>
/// Wraps a weapon so it can sit in the part slots; its hit points live on the weapon.
/// </summary>
public sealed class WeaponPart : Part
{
    public WeaponPart(Weapon w) { Weapon = w; }
    public Weapon Weapon { get; }
    public override int Hp { get => Weapon.Hp; set => Weapon.Hp = value; }
    public override int Max { get => (int)Weapon.Def.HitPoints; set { } }
    public override bool Apply(DamagePacket p)
    {
        bool detached = false;
        for (int i = 0; i < 4; i++)
        {
            if (!Set(p, i)) continue;
            // The unsigned compare makes a negative channel count as huge, so it always takes the
            // destroy branch.
            if ((uint)Weapon.Hp < (uint)p.Ch[i])
            {
                p.Ch[i] -= Weapon.Hp;
                Weapon.Hp = 0;
                // Channels keep being applied after destruction, so later flagged channels are
                // subtracted from the zero hit points.
                detached = true;
            }
            else { Weapon.Hp -= p.Ch[i]; p.Ch[i] = 0; }
        }
        return detached;
    }
}

/// <summary>
/// Per-vehicle damage state: armour and chassis zones with their mirrors, twenty
/// part slots (wheels, chassis, engine, suspension, brake, weapons, specials) and
/// seven hit rows listing the slots each side can reach.
/// </summary>
public sealed class VehicleDamage
{
    public VehicleDamage(Vehicle v, bool isPlayer, bool network = false) { V = v; IsPlayer = isPlayer; Network = network; }
    public Vehicle V { get; }
    public bool IsPlayer { get; }
    public bool Network { get; }

    public float RoughCarry;
    public int[] Armour = new int[4];
    public int[] Chassis = new int[4];
    public int[] ArmourMax = new int[4];
    public int[] ChassisMax = new int[4];
    public int[] ArmourMirror = new int[5];
    public int[] ChassisMirror = new int[5];
    public Part?[] Slots { get; } = new Part?[20];
    public List<int>[] Rows { get; } = Enumerable.Range(0, 7).Select(_ => new List<int>()).ToArray();
    public float[] CoopCarry = new float[4];

    public EnginePart? Engine => Slots[7] as EnginePart;
    public SuspensionPart? Suspension => Slots[8] as SuspensionPart;
    public BrakePart? Brake => Slots[9] as BrakePart;
    public IEnumerable<WheelPart> Wheels => Slots.Take(6).OfType<WheelPart>();

    private void Add(int idx, int mask) { for (int i = 0; i < 7; i++) if ((mask & (1 << i)) != 0) Rows[i].Add(idx); }

    public static int WeaponMask(Weapon w)
    {
        float x = w.Hardpoint.Transform.Translation[0];
        // Masks are bit sets over the seven hit rows; style 3 is reachable from every row.
        if (w.Style == 3) return 0x7F;
        if (w.Style == 1) return x < 0 ? 0x67 : x > 0 ? 0x79 : 0x7F;
        return w.Hardpoint.Facing switch
        {
            1 => x < 0 ? 0x03 : x > 0 ? 0x09 : 0x01,
            2 => w.Style == 4 ? 0x20
               : x < 0 ? 0x24 : x > 0 ? 0x30 : 0x20,
            3 => 0x10,
            4 => 0x04,
            _ => 0,
        };
    }

    public static VehicleDamage Create(Vehicle v, VehicleBuild b, bool isPlayer, CrtRand rand, bool network = false)
    {
        var d = new VehicleDamage(v, isPlayer, network);
        for (int i = 0; i < 4; i++)
            d.ArmourMax[i] = d.ArmourMirror[i] = d.Armour[i] = b.Armour[i];
        for (int i = 0; i < 4; i++)
            d.ChassisMax[i] = d.ChassisMirror[i] = d.Chassis[i] = b.Chassis[i];
        d.ArmourMirror[4] = d.ChassisMirror[4] = 100;

        d.Slots[0] = new WheelPart(v.FrontRight, b.WheelHp[0]);
        d.Slots[1] = new WheelPart(v.FrontLeft, b.WheelHp[0]);
        if (v.MiddleRight is { } mr && v.MiddleLeft is { } ml)
        { d.Slots[2] = new WheelPart(mr, b.WheelHp[1]); d.Slots[3] = new WheelPart(ml, b.WheelHp[1]); }
        d.Slots[4] = new WheelPart(v.RearRight, b.WheelHp[2]);
        d.Slots[5] = new WheelPart(v.RearLeft, b.WheelHp[2]);
        d.Slots[6] = new ChassisPart();
        d.Slots[7] = new EnginePart(v.Engine, b.EngineHp, isPlayer || network ? 0.4f : 0.275f);
        d.Slots[8] = new SuspensionPart(v.P, b.SuspensionHp, b.SuspensionImpactScale);
        d.Slots[9] = new BrakePart(v.P, b.BrakeHp);
        // Wear scales a tyre's grip and rolling, the brake's strength and the chassis grip from the car's own.
        foreach (var w in d.Wheels) { w.GripNominal = w.Wheel.Grip; w.RollingNominal = w.Wheel.Rolling; }
        d.Brake!.Nominal = v.P.BrakeStrength; d.Suspension!.Nominal = v.P.ChassisGrip;

        var weapons = v.Armory?.LoadOrder ?? new List<Weapon>();
        for (int i = 0; i < weapons.Count && i < 7; i++)
            d.Slots[10 + i] = new WeaponPart(weapons[i]);
        for (int i = 0; i < b.Specials.Count && i < 3; i++)
            if (b.Specials[i] != 0) d.Slots[17 + i] = new SpecialPart((byte)b.Specials[i]);

        // Each call registers a slot in every row whose bit is set in the mask; 9 puts slot 0 in
        // rows 0 and 3.
        d.Add(0, 9); d.Add(1, 3); d.Add(4, 48); d.Add(5, 36);
        if (d.Slots[3] != null) { d.Add(2, 16); d.Add(3, 4); }
        d.Add(6, 64); d.Add(7, 11); d.Add(8, 63); d.Add(9, 63);
        for (int i = 10; i <= 15; i++)
            if (d.Slots[i] is WeaponPart wp) d.Add(i, WeaponMask(wp.Weapon));
        // Each of slots 17 and 18 lands in exactly one random row, so specials differ per car with
        // the same build; slot 19 never joins a row.
        for (int i = 17; i <= 18; i++) if (d.Slots[i] != null) d.Add(i, 1 << (rand.Next() % 7));
        // The -1 entries are the no-hit outcome: rows 0 to 5 get one and row 6 gets three, making
        // a miss likelier on the top row.
        d.Add(-1, 0x7F);
        d.Add(-1, 0x40);
        d.Add(-1, 0x40);

        // Only a local player is toughened; networked players keep build values like AI cars.
        if (isPlayer && !network)
        {
            for (int i = 0; i < 4; i++)
            { d.ArmourMax[i] *= 2; d.Armour[i] *= 2; d.ChassisMax[i] *= 2; d.Chassis[i] *= 2; }
            for (int i = 0; i < 5; i++) { d.ArmourMirror[i] *= 2; d.ChassisMirror[i] *= 2; }
            // Zones double; every part except the weapons gets four times its hit points.
            foreach (var part in d.Slots)
                if (part is not null and not WeaponPart) { part.Hp *= 4; part.Max *= 4; }
        }
        return d;
    }

    /// <summary>
    /// A player damage state with only the zone pools from the build and its
    /// specials; no wheel, engine, suspension, brake or weapon parts.
    /// </summary>
    public static VehicleDamage CreateSpecialsOnly(Vehicle v, VehicleBuild b)
    {
        var d = new VehicleDamage(v, isPlayer: true);
        for (int i = 0; i < 4; i++)
            d.Armour[i] = d.ArmourMax[i] = d.ArmourMirror[i] = b.Armour[i];
        for (int i = 0; i < 4; i++)
            d.Chassis[i] = d.ChassisMax[i] = d.ChassisMirror[i] = b.Chassis[i];
        d.ArmourMirror[4] = d.ChassisMirror[4] = 100;
        for (int i = 0; i < b.Specials.Count && i < 3; i++)
            if (b.Specials[i] != 0) d.Slots[17 + i] = new SpecialPart((byte)b.Specials[i]);
        return d;
    }

    private static float Clamp01(float x) => x < 0 ? 0f : x > 1 ? 1f : x;

    /// <summary>
    /// Health from 0 to 100. While engine, suspension and brake are intact it is
    /// the weakest armour or chassis zone mapped onto 28..100; otherwise the
    /// weakest of those three parts that is not destroyed.
    /// </summary>
    public float HealthPercent()
    {
        float[] gauges = { Engine?.Ratio ?? 1f, Suspension?.Ratio ?? 1f, Brake?.Ratio ?? 1f };
        float worst = float.MaxValue;
        int dead = 0;
        foreach (float g in gauges)
        {
            // A ratio under 0.02 counts as destroyed and is left out of the minimum.
            if (g < 0.02f) { dead++; continue; }
            worst = float.Min(worst, Clamp01(g));
        }
        if (dead == gauges.Length) worst = 0f;
        // Any damaged or destroyed part makes its ratio the result, as a percent; only a fully
        // intact set uses the zone scale.
        float ratio = (worst < 0.9999f || dead > 0)
            ? worst * 100f
            : float.Min(PoolRatio(Armour, ArmourMax), PoolRatio(Chassis, ChassisMax)) * 72f - (-28f);
        return ratio < 0 ? 0f : ratio > 100f ? 100f : ratio;

        static float PoolRatio(int[] cur, int[] max)
        {
            float m = float.MaxValue;
            // Zones with no maximum are skipped; if all are, the min stays MaxValue and the clamp
            // yields 100.
            for (int i = 0; i < 4; i++) if (max[i] > 0) m = float.Min(m, Clamp01((float)cur[i] / max[i]));
            return m;
        }
    }

    /// <summary>HealthPercent as a fraction.</summary>
    public float GaugeFraction() => HealthPercent() / 100f;

    /// <summary>
    /// Smoke stage for a gauge fraction: -1 (none) at 0.75 and above, 0 above
    /// 0.6, 1 above 0.4, else 2.
    /// </summary>
    public static int SmokeStage(float gauge)
    {
        return gauge >= 0.75f ? -1 : gauge > 0.6f ? 0 : gauge > 0.4f ? 1 : 2;
    }
    public int SmokeStage() => SmokeStage(GaugeFraction());

    /// <summary>
    /// The car bar: the lowest of each zone's armour plus chassis over its maximum
    /// and the engine, suspension and brake ratios, clamped to 0..1.
    /// </summary>
    public float BarRatio()
    {
        float r = 1f;
        for (int i = 0; i < 4; i++)
        {
            int max = ArmourMax[i] + ChassisMax[i];
            if (max > 0) r = float.Min(r, (float)(Math.Max(Armour[i], 0) + Math.Max(Chassis[i], 0)) / max);
        }
        foreach (var p in new Part?[] { Engine, Suspension, Brake })
            if (p != null) r = float.Min(r, p.Ratio);
        return Math.Clamp(r, 0f, 1f);
    }

    /// <summary>
    /// One zone bar: the weaker of armour and chassis mirror over its maximum;
    /// the top zone (4) reads its mirror as a percentage.
    /// </summary>
    public float ZoneRatio(int z)
    {
        float Ratio(int[] cur, int[] max) =>
            z < max.Length && z != 4 && max[z] != 0 ? (float)cur[z] / max[z] : cur[z] * 0.01f;
        return float.Min(Ratio(ArmourMirror, ArmourMax), Ratio(ChassisMirror, ChassisMax));
    }

    /// <summary>
    /// Zone damage level: 0 above 75%, 1 above 50%, 2 above 25%, else 3.
    /// </summary>
    public int ZoneLevel(int z)
    {
        float r = ZoneRatio(z);
        return r > 0.75f ? 0 : r > 0.5f ? 1 : r > 0.25f ? 2 : 3;
    }

    /// <summary>The first active special of the given type, if any.</summary>
    public SpecialPart? ActiveSpecial(int type) =>
        Slots.Skip(17).OfType<SpecialPart>().FirstOrDefault(s => s.Type == type && s.Active);

    /// <summary>
    /// Sum of the packet's channels that are still flagged in its mask.
    /// </summary>
    public static int Remaining(DamagePacket p)
    {
        int possible = 0;
        for (int i = 0; i < 4; i++) if ((p.Mask & (1 << i)) != 0) possible += p.Ch[i];
        return possible;
    }

    /// <summary>Applies the packet to one zone's chassis and armour pools and their
    /// mirrors, scaled by the active specials.</summary>
    /// <returns>the damage remaining in the packet; 0 for an unknown zone.</returns>
    public int ArmourStep(int zone, DamagePacket p, bool unlimArmour = false, bool unlimChassis = false)
    {
        if (zone > 4) return 0;
        float chassis = 1f, armour = 1f;
        if (zone is 0 or 3) chassis = ActiveSpecial(5) is null ? 1f : 2f;
        // Subtracting -0.1 adds 0.1, so special 7 raises the chassis multiplier on top of special
        // 5.
        if (ActiveSpecial(7) is not null) chassis -= -0.1f;
        if (ActiveSpecial(6) is not null) armour = 1.1f;

        if (zone != 4)
        {
            if ((p.Mask & (1 << 3)) != 0 && !unlimChassis)
            {
                // Cap is the pool scaled up by the multiplier, and Wear divides by it, so a
                // multiplier of 2 doubles how much damage the pool absorbs.
                int cap = Cap(Chassis[zone], chassis);
                if ((uint)p.Ch[3] > (uint)cap)
                { p.Ch[3] -= cap; Chassis[zone] = 0; ChassisMirror[zone] = 0; }
                else { int w = Wear(p.Ch[3], chassis); Chassis[zone] -= w; ChassisMirror[zone] -= w; p.Ch[3] = 0; }
            }
            else if (unlimChassis) p.Ch[3] = 0;
            for (int j = 0; j < 4; j++)
            {
                // This tests the packet mask, not bit j, so with bit 0 or 1 set all four channels,
                // including channel 3, are run against armour.
                if ((p.Mask & 0b0011) != 0 && !unlimArmour)
                {
                    int cap = Cap(Armour[zone], armour);
                    if ((uint)p.Ch[j] > (uint)cap)
                    { p.Ch[j] -= cap; Armour[zone] = 0; ArmourMirror[zone] = 0; }
                    else { int w = Wear(p.Ch[j], armour); Armour[zone] -= w; ArmourMirror[zone] -= w; p.Ch[j] = 0; }
                }
                else if (unlimArmour) p.Ch[j] = 0;
            }
            return Remaining(p);
        }

        // Zone 4 (the top): the damage lands on the zone-4 mirrors only and the
        // packet is left as it is.
        if ((p.Mask & (1 << 3)) != 0)
        {
            // The top zone only wears its mirrors and never consumes the packet, so the full
            // damage remains for the component roll.
            if ((uint)p.Ch[3] > (uint)Cap(ChassisMirror[4], chassis)) ChassisMirror[4] = 0;
            else ChassisMirror[4] -= Wear(p.Ch[3], chassis);
        }
        for (int j = 0; j < 4 && (p.Mask & 0b0011) != 0; j++)
        {
            if ((uint)p.Ch[j] > (uint)Cap(ArmourMirror[4], armour)) ArmourMirror[4] = 0;
            else ArmourMirror[4] -= Wear(p.Ch[j], armour);
        }
        return Remaining(p);
    }

    /// <summary>The pool scaled by the multiplier, truncated.</summary>
    public static int Cap(int pool, float m) => Trunc((double)pool * m);
    /// <summary>The channel, read unsigned, divided by the multiplier, truncated.</summary>
    public static int Wear(int ch, float m) => Trunc((uint)ch / (double)m);
    /// <summary>
    /// Going through long first keeps a double above int range from saturating and wraps it
    /// instead.
    /// </summary>
    private static int Trunc(double x) => (int)(long)x;

    /// <summary>Picks a part from one hit row and applies the packet to it. Returns remaining damage.</summary>
    /// <remarks>out: picked (the slot hit, -1 if none), killed (the vehicle is wrecked)
    /// and driverKilled (the wreck came through the chassis slot).</remarks>
    public int ComponentLoop(int sub, DamagePacket p, bool killRoll, float health,
        CrtRand rand, out int picked, out bool killed, out bool driverKilled, bool nitro = false)
    {
        picked = -1;
        killed = driverKilled = false;
        // Special 9 gives a flat 10% chance to cancel the whole hit.
        if (ActiveSpecial(9) is not null && rand.Next() % 100 < 10)
        { p.Mask = 0; return 0; }
        // a nitro hit wrecks outright, before any roll
        if (nitro && (p.Flags & (1 << 4)) != 0) { killed = driverKilled = true; return 0; }

        List<int> row = Rows[sub];
        int body;
        // A low-health hit with flag bit 0 goes straight to the chassis slot, which a normal roll
        // never picks, and sets channel 2 to 75 plus the random bits allowed by mask 50.
        if ((p.Flags & 1) != 0 && health < 33f)
        {
            body = 6;
            p.Ch[2] = (rand.Next() & 50) + 75;
        }
        else
        {
            body = row[(int)(rand.Next() % (uint)row.Count)];
            // The loop rerolls until it draws a filled non-chassis slot or -1; each row holds at
            // least one -1, so it ends.
            while (body != -1)
            {
                if (Slots[body] is not null && body != 6) break;            // reroll empty slots and the chassis
                body = row[(int)(rand.Next() % (uint)row.Count)];
            }
            if (body == -1) { p.Mask = 0; return 0; }
        }

        picked = body;
        var part = Slots[body]!;
        if (part.Hp != 0)
            return part.Apply(p) ? Remaining(p) : 0;                        // apply returns detached

        // Already destroyed: roll the remaining damage against the whole vehicle's
        // hit points for a kill. Skipped when the chassis channel is flagged.
        if (killRoll && (p.Mask & (1 << 3)) == 0)
        {
            // A local player is much harder to kill outright (0.1) than others (2.5).
            float scale = IsPlayer && !Network ? 0.1f : 2.5f;
            long sumHp = 0; long sumMax = 0;
            foreach (var s in Slots) if (s != null) { sumHp += (uint)s.Hp; sumMax += (uint)s.Max; }
            int roll = rand.Next() % 100;
            // The kill threshold is the vehicle's overall health fraction times a 0..99 roll; a
            // fully healthy car with roll 50 needs scaled damage above 50.
            float tap = (float)((double)sumHp / sumMax * roll);
            if ((double)Remaining(p) * scale > tap) { killed = true; driverKilled = body == 6; return 0; }
        }
        // A destroyed part still soaks up a quarter of its maximum before damage spills on.
        int spill = part.Max >> 2;
        for (int i = 0; i < 4; i++)
            if ((p.Mask & (1 << i)) != 0)
            {
                if ((uint)spill < (uint)p.Ch[i]) { p.Ch[i] -= spill; return Remaining(p); }
                spill -= p.Ch[i];
                p.Ch[i] = 0;
            }
        return Remaining(p);
    }

    public static (int zone, int sub) Zones(Vector3 hitLocal)
    {
        // a dead-centre hit has no direction and would zero-divide the normalise
        float plen = hitLocal.Length();
        // Such a hit is treated as zone 3, sub-row 2.
        if (plen < 1e-9f) return (3, 2);
        Vector3 d = hitLocal / plen;
        // Directions more than about 53° above horizontal hit the top zone on row 6.
        if (d.Y > 0.8f) return (4, 6);                                      // top zone
        // Horizontal heading: zone and sub are chosen against 0.707 bounds on
        // the normalised X and Z.
        float h = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
        float hx = h > 0 ? d.X / h : 0, hz = h > 0 ? d.Z / h : 0;
        // X beyond 0.707 (45°) picks the side zones first, then Z picks zone 0 versus 3.
        int zone = hx > 0.707f ? 2 : hx < -0.707f ? 1 : hz > 0.707f ? 0 : 3;
        int sub = hz > 0.707f ? 0 : hz < -0.707f ? 5 : hz > 0 ? (hx > 0 ? 3 : 1) : (hx > 0 ? 4 : 2);
        return (zone, sub);
    }
}
