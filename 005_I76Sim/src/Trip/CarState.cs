/*
 * Captures a vehicle's part wear into a record and writes it back later. Capture divides each
 * part's Hp by Rescale and records each loaded weapon's hardpoint, health and ammunition. Apply
 * multiplies the stored values back up, capped at each part's maximum, and does nothing when the
 * vehicle has no health.
 */
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary>
/// A car's wear carried between missions: the engine, brakes, suspension and
/// wheels' health in quarters, and each weapon's hardpoint, health and ammunition.
/// </summary>
public sealed record CarState(int EngineHp, int BrakeHp, int SuspensionHp, int[] Wheels, List<(int Hardpoint, int Health, int Ammo)> Weapons)
{
    /// <summary>
    /// Stored values are Hp divided by this, so integer division drops the remainder: Hp 37 is
    /// stored as 9 and restored as 36.
    /// </summary>
    private const int Rescale = 4;

    /// <summary>Takes the vehicle's current wear.</summary>
    public static CarState Capture(Vehicle v)
    {
        var health = v.Health;
        var wheels = new int[6];
        for (int i = 0; i < 6; i++)
        {
            // A slot without a wheel part, or a vehicle with no health, stores 0.
            wheels[i] = health?.Slots[i] is WheelPart wheel ? wheel.Hp / Rescale : 0;
        }

        var weapons = (v.Armory?.LoadOrder ?? new List<Weapon>())
            .Select(w => ((int)w.Hardpoint.Id, w.Hp, w.Ammo))
            .ToList();
        return new CarState(Scaled(health?.Engine), Scaled(health?.Brake), Scaled(health?.Suspension), wheels, weapons);
    }

    /// <summary>Puts the stored wear back on the vehicle.</summary>
    public void Apply(Vehicle v)
    {
        var health = v.Health;
        if (health == null)
        {
            return;
        }

        Restore(health.Engine, EngineHp);
        Restore(health.Brake, BrakeHp);
        Restore(health.Suspension, SuspensionHp);
        for (int i = 0; i < 6; i++)
        {
            if (health.Slots[i] is WheelPart wheel)
            {
                Restore(wheel, Wheels[i]);
            }
        }

        foreach (var (hp, weaponHp, ammo) in Weapons)
        {
            // Weapons are matched by hardpoint id, and a stored weapon whose hardpoint the vehicle
            // no longer has is skipped.
            var weapon = v.Armory?.LoadOrder.FirstOrDefault(w => w.Hardpoint.Id == hp);
            if (weapon != null)
            {
                weapon.Hp = Math.Min(weaponHp, weapon.MaxHp);
                // A stored ammo of -1 leaves the weapon's current ammunition unchanged.
                if (ammo != -1)
                {
                    weapon.Ammo = Specials.HeatedSeatsAmmo(ammo, v.Build?.Specials ?? new List<int>());
                }
            }
        }
    }

    internal static int Scaled(Part? p) => p != null ? p.Hp / Rescale : 0;

    internal static void Restore(Part? p, int hp)
    {
        // A negative stored value leaves the part unchanged.
        if (p != null && hp >= 0)
        {
            p.Hp = Math.Min(hp * Rescale, p.Max);
        }
    }
}
