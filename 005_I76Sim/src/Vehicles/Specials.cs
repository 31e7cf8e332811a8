using System.Numerics;
using I76.Sim.Damage;
using I76.Sim.Terrain;
using I76.Sim.Weapons;

namespace I76.Sim.Vehicles;

/// <summary>
/// Special equipment (jammer, nitro, ECM) and the specials applied at load.
/// </summary>
public static class Specials
{
    public const float JamSeconds = 8f;
    public const float NitroSeconds = 15f;

    /// <summary>
    /// Special parts sit from health slot 17 on, so slot i reads Slots[17 + i]; anything not a
    /// SpecialPart gives null.
    /// </summary>
    public static SpecialPart? Slot(Vehicle v, int i) => v.Health?.Slots[17 + i] as SpecialPart;
    public static SpecialPart? FindActive(Vehicle v, int type) => v.Health?.ActiveSpecial(type);
    /// <summary>
    /// Switch on when a charge remains and it is off, stamping the engage time; otherwise
    /// switch off.
    /// </summary>
    public static void Toggle(SpecialPart sp, float now)
    {
        // Only an off switch with a charge left turns on; every other call turns it off.
        if (sp.Charges > 0 && sp.Unk_0x10 == 0) { sp.Unk_0x10 = 1; sp.OnSince = now; }
        else sp.Unk_0x10 = 0;
    }

    /// <summary>
    /// Activate special <c>slot</c>. Returns the sound to play, if any.
    /// </summary>
    public static string? Activate(Vehicle p, int slot, float now)
    {
        var sp = Slot(p, slot);
        if (sp is null) return null;
        switch (sp.Type)
        {
            case 1: // SpecialJammer
                if (sp.Charges <= 0 || sp.Hp <= 0) return null;
                // A jammer already on is not toggled off here; each activation still spends a
                // charge.
                if (sp.Unk_0x10 == 0) Toggle(sp, now);
                sp.Charges--;
                p.Flags |= VehicleFlags.Jamming;
                return "cjamm.wav";
            case 2: // SpecialNitro
                var n = FindActive(p, 2);
                if (n is null) return null;
                // Nitro runs for NitroSeconds on the vehicle timer and takes its charge from the
                // active nitro part, not from the slot.
                p.Timer = NitroSeconds;
                p.Flags |= VehicleFlags.Nitro;
                n.Charges--;
                return "bnitro.wav";
            case 4: // SpecialECM
                p.Unk_0xf4 = 1;
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Apply the specials at load: type 3 raises the engine scale, 8 adds a tenth to each
    /// weapon's ammo, and with nitro 10 adds a tenth to each weapon's damage and 11 doubles
    /// the wheels' hp.
    /// </summary>
    public static void AtLoad(Vehicle v, System.Collections.Generic.IReadOnlyList<int> specials, bool nitro, int[] wheelHp)
    {
        // Without an armory the weapon loops run over an empty list.
        var weapons = v.Armory?.LoadOrder ?? new System.Collections.Generic.List<Weapon>();
        foreach (var type in specials)
        {
            switch (type)
            {
                case 3: v.P.EngineScale = 1.25f; break;                         // engine lift
                case 8:                                                         // heated seats
                    foreach (var w in weapons) w.Ammo = PlusTenth(w.Ammo);
                    break;
                case 10:                                                        // weapon power
                    if (nitro) foreach (var w in weapons) w.Damage = PlusTenth(w.Damage);
                    break;
                case 11:                                                        // wheel power
                    // Doubles the caller's array in place; a repeated type 11 doubles it again.
                    if (nitro) for (int i = 0; i < wheelHp.Length; i++) wheelHp[i] *= 2;
                    break;
                case 9: break;
            }
        }
    }

    /// <summary>Heated seats over a raw ammo count: 1.1x when SPECIALS holds type 8 — pass types toggled on.</summary>
    public static int HeatedSeatsAmmo(int ammo, System.Collections.Generic.IEnumerable<int> specials)
    {
        foreach (var t in specials) if (t == 8) ammo = PlusTenth(ammo);
        return ammo;
    }

    /// <summary>Adds a tenth: x × 1.1f in double precision, truncated toward zero.</summary>
    public static int PlusTenth(int x) => (int)(x * (double)1.1f);

    /// <summary>
    /// Whether the jammer is on. <paramref name="trustFlag"/> reads the flag alone; otherwise
    /// the active jammer must be switched on, alive, on a living vehicle and within 8 s of
    /// engaging, and a jammer that fails the test is switched off and its flag cleared.
    /// </summary>
    public static bool Jamming(Vehicle? v, float now, bool trustFlag = false)
    {
        // Without the flag the jammer is off whatever the part holds.
        if (v is null || (v.Flags & VehicleFlags.Jamming) == 0) return false;
        if (trustFlag) return true;
        var sp = FindActive(v, 1);
        if (sp is null) return false;
        if (sp.Unk_0x10 != 0)
        {
            // Live only within 8 s of OnSince; past that, or on death or a broken part, the jammer
            // is switched off here.
            if (!Combat.IsDead(v) && sp.Hp > 0 && now <= sp.OnSince + JamSeconds) return true;
            v.Flags &= ~VehicleFlags.Jamming;
            // The switch is on here, so Toggle always turns it off.
            Toggle(sp, now);
            return false;
        }
        v.Flags &= ~VehicleFlags.Jamming;
        return false;
    }
}
