using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats.Bwd2;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Session;

/// <summary>Developer affordances for the sim: debug map positions, teleports, repair/refill and weapon-swap actions, god mode.
/// Gated on <see cref="SimOptions.DebugHooks"/> so no shipping path reaches anything here.</summary>
public static class DevTools
{
    public static bool Allowed(SimSession s) => s.Options.DebugHooks;

    /// <summary>The level's script-owned paths (first point, heading toward the second) plus every live non-player scripted car
    /// (a point 20 m behind it, pointing its way).</summary>
    public static IReadOnlyList<DevPoint> Points(SimSession s)
    {
        var o = new List<DevPoint>();
        if (s.Script?.Vm is { } vm) foreach (var np in vm.Program.Paths) if (np.Points.Count > 0)
        {
            // A single-point path has no direction, so its heading defaults to 0.
            var p = np.Points[0]; float h = np.Points.Count > 1 ? HeadingOf(np.Points[1] - p) : 0f;
            o.Add(new DevPoint("path " + np.Name, p.X, p.Z, h));
        }
        if (s.Script?.Host.Entities is { } ents) foreach (var e in ents)
        {
            var v = e.Vehicle;
            // Skips the player, dead cars and script entities whose vehicle is no longer in the
            // world.
            if (v is null || ReferenceEquals(v, s.World.Player) || !s.World.Vehicles.Contains(v) || (v.Flags & VehicleFlags.Dead) != 0) continue;
            var f = v.Rot.Forward; var d = new Vector3(f.X, 0f, f.Z);
            // A car pointing straight up or down has no horizontal forward, so +Z is used instead
            // of normalizing a zero vector.
            d = d.LengthSquared() > 1e-6f ? Vector3.Normalize(d) : Vector3.UnitZ;
            // The marker sits 20 m behind the car and faces along its heading, so the car is in
            // view.
            o.Add(new DevPoint("car " + e.Name, v.Pos.X - d.X * 20, v.Pos.Z - d.Z * 20, HeadingOf(d)));
        }
        return o;
    }

    /// <summary>
    /// Degrees clockwise from +Z toward +X: (1,0,0) gives 90, (0,0,-1) gives 180. A near-zero
    /// horizontal vector gives 0.
    /// </summary>
    public static float HeadingOf(Vector3 d) => d.X * d.X + d.Z * d.Z < 1e-12f ? 0f : MathF.Atan2(d.X, d.Z) * 180f / MathF.PI;

    /// <summary>Move `v` to (x,z) on the bare terrain, upright, heading `headingDeg`. Goes through UprightReset.Apply.
    /// False (and untouched) when the vehicle can't be reset or on non-finite input.</summary>
    public static bool Teleport(SimSession s, Vehicle v, double x, double z, float heading)
    {
        if (!Allowed(s) || !UprightReset.Can(v) || !double.IsFinite(x) || !double.IsFinite(z) || !float.IsFinite(heading)) return false;
        float r = heading * MathF.PI / 180f;
        var f = new Vector3(MathF.Sin(r), 0, MathF.Cos(r));
        // Height comes from bare terrain under (x, z), not from objects on it.
        v.Pos = new Math.Double3(x, s.World.Ground.BareHeight(x, z), z);
        // Right, up, forward rows; right is up × forward, a unit vector because forward is
        // horizontal and unit length.
        v.Rot = new Math.Rows(Vector3.Cross(Vector3.UnitY, f), Vector3.UnitY, f);
        UprightReset.Apply(s.World, v);
        return true;
    }

    /// <summary>Armour and chassis to max, detached parts back on, blown wheels restored, the specials back to full charges,
    /// every part to full Hp, every weapon back to its clip. False on a dead vehicle or one without a damage model.</summary>
    public static bool Repair(SimSession s, Vehicle v)
    {
        if (!Allowed(s) || (v.Flags & VehicleFlags.Dead) != 0 || v.Health is not { } dm) return false;
        for (int i = 0; i < 4; i++) { dm.Armour[i] = dm.ArmourMax[i]; dm.Chassis[i] = dm.ChassisMax[i]; }
        dm.RoughCarry = 0f;
        foreach (var p in dm.Slots) if (p is not null)
        {
            p.Detached = false;
            // A blown wheel's rest length goes back to its mount offset height.
            if (p is WheelPart { Wheel.Blown: true } wp) { wp.Wheel.Blown = false; wp.Wheel.Rest = wp.Wheel.Offset.Y; }
            if (p is SpecialPart sp) { sp.Charges = SpecialPart.FullCharges(sp.Type); sp.Unk_0x10 = 0; }
            if (p.Hp >= p.Max) continue;
            p.Hp = p.Max;
            // Weapon parts skip the re-check; their weapons are refilled from the armory below.
            if (p is not WeaponPart) p.Apply(new DamagePacket()); // 0 damage — just the type's threshold re-check
        }
        if (v.Armory is { } a)
        {
            // Weapons and LoadOrder may hold the same instances; Distinct refills each only once.
            foreach (var w in a.Weapons.Concat(a.LoadOrder).Distinct()) Refill(w);
            foreach (var w in a.Handguns) if (w is not null) Refill(w);
        }
        return true;
    }

    private static void Refill(Weapon w) { w.Hp = w.MaxHp; w.Ammo = (int)w.Def.Ammo; }

    /// <summary>Every weapon back to a full clip, with the build's magazine upgrades applied
    /// (<see cref="Specials.HeatedSeatsAmmo(int,System.Collections.Generic.IEnumerable{int})"/>); handguns to their bare clip.
    /// Specials back to full charges too. False on a dead vehicle.</summary>
    public static bool RefillAmmo(SimSession s, Vehicle v)
    {
        if (!Allowed(s) || (v.Flags & VehicleFlags.Dead) != 0) return false;
        if (v.Armory is { } a)
        {
            foreach (var w in a.LoadOrder) w.Ammo = Loaded(v, w.Def);
            foreach (var h in a.Handguns) if (h is not null) h.Ammo = (int)h.Def.Ammo;
        }
        if (v.Health is { } dm) foreach (var sp in dm.Slots.OfType<SpecialPart>())
        {
            sp.Charges = SpecialPart.FullCharges(sp.Type);
            sp.Unk_0x10 = 0;
        }
        return true;
    }

    private static int Loaded(Vehicle v, GizmoDef g)
    {
        uint start = g.Ammo;
        // Build specials are used before loadout specials; with neither, no magazine upgrades
        // apply.
        var specials = (IEnumerable<int>?)v.Build?.Specials ?? v.Loadout?.Specials ?? System.Array.Empty<int>();
        return Specials.HeatedSeatsAmmo((int)start, specials);
    }

    /// <summary>Swap the weapon mounted at hardpoint id `hardpoint` for one built from `g`: the new weapon takes the old one's
    /// slot in the load order and, if the old one was selected, its selection; the fire-group memory resets, and a vehicle whose
    /// damage slot 10+n held a weapon gets that slot re-seated with its rows updated. The vehicle's mass follows the weapon
    /// change. Returns the weapon taken off, null on a dead vehicle, no armory or an unknown hardpoint.</summary>
    public static Weapon? SwapWeapon(SimSession s, Vehicle v, uint hardpoint, GizmoDef g)
    {
        if (!Allowed(s) || (v.Flags & VehicleFlags.Dead) != 0 || v.Armory is not { } a) return null;
        int n = a.LoadOrder.FindIndex(w => w.Hardpoint.Id == hardpoint);
        if (n < 0) return null;
        var old = a.LoadOrder[n];
        var w = Armory.Mount(g, old.Hardpoint);
        w.Ammo = Loaded(v, g);
        // The selected weapon is captured before the swap and sort, since both can shift indices
        // in Weapons.
        var sel = a.Selected >= 0 && a.Selected < a.Weapons.Count ? a.Weapons[a.Selected] : null;
        a.LoadOrder[n] = w;
        a.Sort();
        // Re-finds the previously selected weapon after Sort reorders Weapons; if it was the
        // swapped-out one, the new weapon inherits the selection. IndexOf gives -1 if it is gone,
        // which Max clamps to 0.
        a.Selected = sel is null ? (a.Weapons.Count > 0 ? 0 : -1) : System.Math.Max(0, a.Weapons.IndexOf(ReferenceEquals(sel, old) ? w : sel));
        a.Group.Clear();
        // Only the first seven load-order entries map to damage slots 10 to 16, and only a slot
        // already holding a WeaponPart is replaced.
        if (v.Health is { } dm && n < 7 && dm.Slots[10 + n] is WeaponPart)
        {
            int idx = 10 + n, mask = VehicleDamage.WeaponMask(w);
            dm.Slots[idx] = new WeaponPart(w);
            for (int i = 0; i < dm.Rows.Length; i++)
            {
                // Each bit i of the weapon's mask says whether damage row i should list this slot;
                // the row is brought into line either way.
                var row = dm.Rows[i]; bool should = (mask & 1 << i) != 0, has = row.Contains(idx);
                if (has && !should) row.Remove(idx);
                // Inserts before the first larger index or first negative entry, keeping row order
                // ascending ahead of any negative sentinel; with neither, it appends.
                if (should && !has) { int j = row.FindIndex(x => x > idx || x < 0); row.Insert(j < 0 ? row.Count : j, idx); }
            }
        }
        float m = v.P.Mass + w.Def.Mass - old.Def.Mass; // keep the static rig: more metal weighs everything down, brakes included
        // A non-positive resulting mass would divide by zero or flip signs, so mass and brakes are
        // left unchanged then.
        if (m > 0f)
        {
            // k is the old-to-new mass ratio, so brakes weaken as mass rises: 1000 kg plus a 100
            // kg heavier weapon gives k ≈ 0.909.
            float k = v.P.Mass / m;
            v.P.Mass = m; v.P.DriveScale = 1f / m; v.P.BrakeStrength *= k;
            if (v.Health is { } dm2 && dm2.Slots.OfType<BrakePart>().FirstOrDefault() is { } bp) bp.Nominal *= k;
        }
        return old;
    }

    /// <summary>God mode: no ammo use and no damage, via <see cref="Combat.UnlimitedAmmo"/> and
    /// <see cref="DamageModel.UnlimitedArmour"/>+<see cref="DamageModel.UnlimitedChassis"/>, all switched together.</summary>
    public static bool SetGodMode(SimSession s, bool on)
    {
        if (!Allowed(s) || s.Combat is not { } c) return false;
        c.UnlimitedAmmo = on;
        if (c.Damage is DamageModel dm) { dm.UnlimitedArmour = on; dm.UnlimitedChassis = on; }
        return true;
    }
    /// <summary>
    /// True only when all three flags are set; a mixed state reads as off.
    /// </summary>
    public static bool GodMode(SimSession s) => s.Combat is { UnlimitedAmmo: true, Damage: DamageModel { UnlimitedArmour: true, UnlimitedChassis: true } };

    /// <summary>Drop the nearest other non-human vehicle that can be reset <paramref name="ahead"/> m out along `to`'s heading,
    /// nose toward it, the same way <see cref="Teleport"/> does. Null when not allowed, nothing qualifies or the teleport fails.</summary>
    public static Vehicle? BringNearest(SimSession s, Vehicle to, float ahead = 30f)
    {
        if (!Allowed(s)) return null;
        var at = to.Pos.ToVector3();
        // Nearest by squared 3D distance; ties keep World.Vehicles order.
        var from = s.World.Vehicles.Where(v => !ReferenceEquals(v, to) && !s.World.IsHuman(v) && UprightReset.Can(v)).OrderBy(v => Vector3.DistanceSquared(v.Pos.ToVector3(), at)).FirstOrDefault();
        if (from is null) return null;
        var f = to.Rot.Forward; var d = new Vector3(f.X, 0f, f.Z);
        d = d.LengthSquared() > 1e-6f ? Vector3.Normalize(d) : Vector3.UnitZ;
        // Heading is taken from -d, so the arriving car faces back toward `to`.
        return Teleport(s, from, at.X + d.X * ahead, at.Z + d.Z * ahead, HeadingOf(-d)) ? from : null;
    }
}
