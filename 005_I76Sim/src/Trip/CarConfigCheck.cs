using System.Text.RegularExpressions;
using I76.Formats.Bwd2;
using I76.Formats.Vfs;
using I76.Sim.Vehicles;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary>The host's checks of a player's chosen car configuration.</summary>
public static class CarConfigCheck
{
    /// <summary>A chosen car over this many bytes is refused.</summary>
    public const int MaxBytes = 2048;

    // The most weapons a chosen car may carry.
    private const int MaxWeapons = 16;

    /// <summary>The hardpoint style a turret must sit on.</summary>
    public const uint TurretMount = 1;

    /// <summary>The hardpoint style of a dropper mount: droppers go only there, and nothing else does.</summary>
    public const uint DropperMount = 4;

    /// <summary>
    /// Checks a player's chosen car file against the model and this install.
    /// Returns the checked car file, or null with the reason in <paramref name="error"/>.
    /// </summary>
    public static byte[]? Check(AssetVfs vfs, PartsDatabase db, string stem, byte[] vcf, out string error, bool allowHidden = false, bool allowTurrets = false)
    {
        error = "";
        // An empty file is refused as well as an oversized one, before any parsing is tried.
        if (vcf.Length > MaxBytes || vcf.Length == 0)
        {
            error = $"a car configuration of {vcf.Length} bytes";
            return null;
        }

        TripCar car;
        try
        {
            var hdr = new Bwd2File(vcf).First("VCFC");
            // A VCFC chunk under 125 bytes is refused here, before TripCar.FromVcf reads the
            // fields.
            if (hdr == null || hdr.Value.PayloadSize < 125)
            {
                error = "not a car file";
                return null;
            }

            car = TripCar.FromVcf(vcf);
        }
        catch (Exception)
        {
            error = "not a car file";
            return null;
        }

        // Stock car 1 of the model stands for the model: if it is absent, the model counts as not
        // installed.
        var vdf1 = vfs.TryRead(stem + "1.vcf");
        (string, string, string)? specVcf = null;
        if (vdf1 != null)
        {
            specVcf = new Bwd2File(vdf1).VcfcFields();
        }

        if (specVcf == null)
        {
            error = "the model is not in this install";
            return null;
        }

        var specialBody = HiddenContent.SecretBodyOf(vfs, stem, car.Vdf);
        if (specialBody != null && !allowHidden)
        {
            // The host's "hidden weapons & cars" switch is off for this game.
            error = $"a {car.Variant} body ({car.Vdf}) is a hidden car and " +
                    "this game has Hidden Weapons & Cars off (the host's setting when it started the game): " +
                    "pick a stock car, or the host turns Hidden Wpns & Cars on in the host form and hosts again";
            return null;
        }

        // A stock car must keep the body named by the model's first car. A hidden body has already
        // been accepted above.
        if (specialBody == null && !car.Vdf.Equals(specVcf.Value.Item2, StringComparison.OrdinalIgnoreCase))
        {
            error = $"the body {car.Vdf} is not the {stem} model's";
            return null;
        }

        // A paint scheme of up to eight characters, present in this install.
        if (!Regex.IsMatch(car.Vtf, @"^[A-Za-z0-9_]{1,8}\.vtf$") || vfs.TryRead(car.Vtf) == null)
        {
            error = $"no paint scheme {car.Vtf}";
            return null;
        }

        if (car.Variant.Length == 0 || car.Variant.Any(char.IsControl))
        {
            error = "a nameless variant";
            return null;
        }

        // The armour bound: the largest of the model's stock cars, plus a hidden body's own.
        long bound = 0;
        // Stock cars are read from 1 to 9 and the loop stops at the first gap. For example, stock
        // totals of 300 and 350 plus a hidden body's 50 give a bound of 400.
        for (int i = 1; i < 10; i++)
        {
            var vcfEntry = vfs.TryRead(stem + i + ".vcf");
            if (vcfEntry == null)
            {
                break;
            }

            bound = Math.Max(bound, ArmourTotal(TripCar.FromVcf(vcfEntry)));
        }

        if (specialBody != null)
        {
            bound += specialBody.Total;
        }

        // Negative pieces are refused on their own, because they could otherwise lower the total
        // under the bound.
        if (car.Armour.Any(a => a < 0) ||
            car.Chassis.Any(c => c < 0) ||
            car.Ninth < 0 ||
            ArmourTotal(car) > bound)
        {
            error = "armour beyond the model's";
            return null;
        }

        // The parts database keys engines by component id, so the file's engine id is converted
        // before the lookup and restored at the end.
        car.Engine = VehicleFactory.EngineCompId(vfs, car.Engine);
        if (!db.Parts.Any(p => p.Type == 2 && !p.IsEmpty && p.Ordinal == car.Engine) ||
            !db.Parts.Any(p => p.Type == 3 && !p.IsEmpty && p.Ordinal == car.Suspension) ||
            !db.Parts.Any(p => p.Type == 4 && !p.IsEmpty && p.Ordinal == car.Brakes))
        {
            error = "an engine, suspension or brakes this install does not have";
            return null;
        }

        // Each tyre is a hidden body's own or one of this install's.
        foreach (var w in car.Wdf)
        {
            // An empty name or "null" is an empty wheel slot and is not looked up.
            if (!w.Equals("null", StringComparison.OrdinalIgnoreCase) && w.Length > 0 &&
                (specialBody == null || !specialBody.Wdf.Contains(w, StringComparer.OrdinalIgnoreCase)) &&
                !db.Parts.Any(p => p.Type == 5 && !p.IsEmpty && p.Stem.Equals(w, StringComparison.OrdinalIgnoreCase)))
            {
                error = "no tyre " + w;
                return null;
            }
        }

        // Each weapon sits on its own hardpoint of the body and fits that mount.
        var body = vfs.TryRead(car.Vdf);
        var hardpoints = body != null ? Hardpoint.Read(new Bwd2File(body)) : new List<Hardpoint>();
        // The weapon count is checked before the per-weapon loop, so an oversized list is refused
        // without any lookups.
        if (car.Weapons.Count > MaxWeapons)
        {
            error = "too many weapons";
            return null;
        }

        var taken = new HashSet<int>();
        foreach (var (hp, gdf) in car.Weapons)
        {
            var mount = hardpoints.FirstOrDefault(h => h.Id == hp);
            // A hardpoint must exist on the body and may be used only once. A second weapon on the
            // same id fails here.
            if (mount == null || !taken.Add(hp))
            {
                error = $"no free hardpoint {hp} on the {stem} body";
                return null;
            }

            if (gdf.Length > 0 && !gdf.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                // Part type 8 is required on a dropper mount and type 7 on every other mount
                // style.
                int mountType = mount.Style == DropperMount ? 8 : 7;
                var weaponPart = db.ByStem(gdf);
                if (weaponPart == null || weaponPart.Type != mountType)
                {
                    error = $"{gdf} does not fit hardpoint {hp}";
                    return null;
                }
            }
        }

        foreach (var special in car.Specials)
        {
            // The upper bound is inclusive, and the count differs when the install is Nitro.
            if (special < 0 || special > PartsDatabase.SpecialCount(vfs.Install.IsNitro))
            {
                error = "an unknown special";
                return null;
            }
        }

        // The garage's own check, for stock bodies.
        var inv = TripInventory.FromCar(car, db, vfs);
        // A hidden body skips the garage's check, which works from stock bodies.
        if (specialBody == null)
        {
            int? bad = inv.Validate(allowTurrets);
            if (bad != null)
            {
                error = $"the car fails the garage's check {bad}";
                return null;
            }
        }

        // The engine goes back to the id the car file named.
        car.Engine = TripCar.FromVcf(vcf).Engine;
        return car.ToVcf();
    }

    /// <summary>
    /// The garage's stricter checks: a repeated special, a second turret (unless
    /// turrets are allowed), and a weapon on a mount whose style cannot carry it.
    /// Returns the reason, or null when the car passes or its body is a hidden one.
    /// </summary>
    public static string? Strict(AssetVfs vfs, TripCar car, string? stem, bool allowTurrets = false)
    {
        // Special 0 is an empty slot, so repeated zeros are allowed.
        var specials = car.Specials.Where(s => s != 0).ToList();
        if (specials.Count != specials.Distinct().Count())
        {
            return "the same special twice";
        }

        // A hidden body has no body file of its own to check against.
        if (stem != null && (HiddenContent.SecretBodyOf(vfs, stem, car.Vdf) != null ||
                            HiddenContent.CompleteVehicles.Contains(stem, StringComparer.OrdinalIgnoreCase)))
        {
            return null;
        }

        var hardpoints = ReadHardpoints();
        int turrets = 0;
        foreach (var (hp, gdf) in car.Weapons)
        {
            // A weapon with no restriction key is skipped entirely: it counts neither as a turret
            // nor as a dropper.
            if (WeaponRestrictions.KeyOf(vfs, gdf) is not var (act, cost))
            {
                continue;
            }

            // A cost of 100 or more marks a turret, the same test WithoutExtraTurrets uses.
            bool turret = cost >= 100;
            bool dropper = act == 6;
            var name = HiddenContent.WeaponName(vfs, gdf);
            if (turret && ++turrets > 1 && !allowTurrets)
            {
                return $"a second turret ({name})";
            }

            var mount = hardpoints.FirstOrDefault(h => h.Id == hp);
            // A weapon on a hardpoint the body does not list passes the mount checks; Check is
            // where missing hardpoints are refused.
            if (mount != null)
            {
                if (dropper && mount.Style != DropperMount)
                {
                    return $"{name} off a dropper mount";
                }

                if (!dropper && mount.Style == DropperMount)
                {
                    return $"{name} on a dropper mount";
                }

                if (turret && mount.Style != TurretMount)
                {
                    return $"{name} off a turret mount";
                }
            }
        }

        return null;

        // Only these three exception types are treated as an unreadable body. Any other exception
        // propagates.
        List<Hardpoint> ReadHardpoints()
        {
            try
            {
                var body = vfs.TryRead(car.Vdf);
                return body != null ? Hardpoint.Read(new Bwd2File(body)) : new List<Hardpoint>();
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException)
            {
                // A payload that is not a body's own: nothing to check against.
                return new List<Hardpoint>();
            }
        }
    }

    /// <summary>
    /// Leaves off every turret after the first: the car, changed in place, with
    /// only its first turret. Null when there is no second turret to leave off
    /// or the body is a hidden one.
    /// </summary>
    public static TripCar? WithoutExtraTurrets(AssetVfs? vfs, TripCar car, string? stem)
    {
        // A special body has no body file of its own here.
        if (stem != null && (HiddenContent.SecretBodyOf(vfs, stem, car.Vdf) != null ||
                            HiddenContent.CompleteVehicles.Contains(stem, StringComparer.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Turrets are found by the same cost of 100 or more as in Strict, and their order is kept.
        var turrets = car.Weapons.Where(w => WeaponRestrictions.KeyOf(vfs, w.Item2) is { Item2: >= 100 }).ToList();
        if (turrets.Count < 2)
        {
            return null;
        }

        // The first turret in weapon order is kept, and the later ones are removed by tuple
        // equality.
        var drop = turrets.Skip(1).ToList();
        car.Weapons = car.Weapons.Where(w => !drop.Contains(w)).ToList();
        return car;
    }

    /// <summary>The car's total armour points: its armour, chassis and ninth piece.</summary>
    internal static long ArmourTotal(TripCar c) => c.Armour.Sum(a => (long)a) + c.Chassis.Sum(x => (long)x) + c.Ninth;
}
