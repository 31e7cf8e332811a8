using I76.Formats.Bwd2;

namespace I76.Sim.Trip;

/// <summary>
/// The chassis screen's testable half, headless. The catalogue builders filter at build time: the grid shows only
/// what the rule allows, and hidden content is screened through <c>HiddenContent.Offered</c>. Alongside them sit
/// the legality rule, the named secrets, the balance spreader, the armour nudge and what "Done" decides before it
/// stamps — each a plan the UI carries out against its widget bank.
/// </summary>
public static class ChassisRules
{
    /// <summary>
    /// The zone a picker's Up/Down <i>nudge</i> shifts toward — 1 L, 2 R, 3 F, 4 B in the exe's index. The port's
    /// zones are 0 Front · 1 Right · 2 Left · 3 Rear, so 2 and 3 swap.
    /// </summary>
    public static readonly int[] Zone = { 0, 2, 1, 3 };

    /// <summary>What "Done" decides, cut at every point that spends a real decision (see <see cref="PlanDone"/>).</summary>
    public enum DoneKind
    {
        /// <summary>An un-slotted weapon — nothing is saved.</summary>
        Invalid,
        /// <summary>Nothing differs from the loaded car — back to the editor.</summary>
        Unchanged,
        /// <summary>A changed build that still needs a name of its own before it can be saved.</summary>
        NeedsName,
        /// <summary>A changed build under an existing non-stock name — ask before overwriting it.</summary>
        AskOverwrite,
        /// <summary>A changed build under a name the bank has never seen — ask before saving it as new.</summary>
        AskSaveNew,
    }

    /// <summary>What "Done" does, decided before any UI moves so the headless tests can read the whole table.
    /// For <see cref="DoneKind.NeedsName"/>, <see cref="Notice"/> is 30; <see cref="Save"/> is the section the save goes to.</summary>
    public sealed record DonePlan(DoneKind Kind, int Notice = 0, int Save = 0);

    /// <summary>Every PartToCheck override table — one name for every slot of a car.</summary>
    public static void Secrets(TripCar car, string makeModel, bool nitro)
    {
        void Body(string vdf, string vtf)
        {
            car.Vdf = vdf;
            car.Vtf = vtf;
            // Only the front zone is set, on armour and chassis both; the other three zones keep
            // what the build already had.
            car.Armour[0] = car.Chassis[0] = 3000;
        }
        // Every override is keyed to this make and model. Any other car keeps its build untouched,
        // whatever its variant name.
        if (!makeModel.Equals("phaedra rattler", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        string model = car.Variant;
        // natk and knat share the tank body and guns but differ in armour. natk gets 6000 per zone
        // on armour and chassis alike, knat gets 1500.
        bool natk = model.StartsWith("natk", StringComparison.OrdinalIgnoreCase);
        if (natk || model.StartsWith("knat", StringComparison.OrdinalIgnoreCase))
        {
            car.Vdf = "vstank.vdf";
            car.Vtf = "tank1.vtf";
            car.Wdf[0] = "wctnk_1a.wdf";
            car.Wdf[2] = "wdtnk_1a.wdf";
            for (int i = 0; i < 4; i++)
            {
                car.Armour[i] = car.Chassis[i] = natk ? 6000 : 1500;
            }
        }
        else if (model.StartsWith("retpocileh", StringComparison.OrdinalIgnoreCase))
        {
            Body("vuhuey.vdf", "huey2.vtf");
        }
        else if (nitro && model.StartsWith("hotair", StringComparison.OrdinalIgnoreCase))
        {
            Body("vuballon.vdf", "balloon1.vtf");
        }
        else if (nitro && model.StartsWith("thetruthishere", StringComparison.OrdinalIgnoreCase))
        {
            Body("vxufo.vdf", "ufo1.vtf");
        }
    }

    /// <summary>What "Done" decides before stamping, with no UI anywhere — the un-slotted-weapon refusal, the unchanged
    /// shortcut and the naming prompts. <paramref name="stock"/> is the count of the bank's own names; <paramref name="variants"/>
    /// is every bank name, in the order the picker lists them.</summary>
    public static DonePlan PlanDone(TripInventory inv, bool changed, bool renamed, int variant, System.Collections.Generic.IReadOnlyList<string> variants, int stock, bool unlimTurrets = false)
    {
        // The refusal comes first, so an un-slotted weapon blocks the save even when nothing else
        // changed; the value Validate returns becomes the plan's notice.
        if (inv.Validate(unlimTurrets) is { } unslotted)
        {
            return new(DoneKind.Invalid, unslotted);
        }
        if (!renamed)
        {
            if (!changed)
            {
                return new(DoneKind.Unchanged);
            }
            // Without a rename, variant is taken as 1-based against the bank's own names. Any
            // index up to stock is a stock name and must be renamed first; past it, the loaded
            // section is overwritten in place.
            return variant <= stock ? new(DoneKind.NeedsName, 30) : new(DoneKind.AskOverwrite, 0, variant);
        }
        // -1 marks a name not found in the picker list. It sends the plan to AskSaveNew at
        // variants.Count + 1: with five listed names the new build goes to section 6.
        int chosen = -1;
        for (int i = 0; i < variants.Count; i++)
        {
            // Names match case-insensitively, so a rename that only changes case still lands on
            // the existing entry and counts as an overwrite, not as a new save.
            if (variants[i].Equals(inv.Car.Variant, StringComparison.OrdinalIgnoreCase))
            {
                chosen = i;
                break;
            }
        }
        // The section index: the position of the loaded name in the picker list, plus one for section 0; a name
        // the bank has never seen takes the slot past the last entry.
        return chosen < 0 ? new(DoneKind.AskSaveNew, 0, variants.Count + 1)
            : chosen < stock ? new(DoneKind.NeedsName, 30)
            : new(DoneKind.AskOverwrite, 0, chosen + 1);
    }

    /// <summary>Stamps the car's <b>secrets</b> — <see cref="Secrets"/> — and returns its <c>.vcf</c>:
    /// what is rewritten on Done, and what the car sale puts on the buyer's model's file.</summary>
    public static byte[] VariantFile(TripInventory inv, string makeModel, bool nitro, out TripCar car)
    {
        car = inv.ToCar();
        // Secrets runs after ToCar and before ToVcf, so the override values are the ones written
        // to the file, whatever the inventory holds.
        Secrets(car, makeModel, nitro);
        return car.ToVcf();
    }

    /// <summary>
    /// SetupPartsList's grid, in display order. Weapons (type 7) are one catalogue sorted by class and then by code
    /// number (Ppc 3 before Ppc 27). Armour and chassis (type 4) take parts of types 1 and 4 in file order. Types 7
    /// and 8 are screened for hidden content. Everything else is served as the file has it.
    /// </summary>
    public static List<PartNode> Catalogue(PartsDatabase db, int type, bool nitro, bool hidden, string variantName)
    {
        bool natk = variantName.StartsWith("natk", StringComparison.OrdinalIgnoreCase);
        // Empty entries are dropped before the type filter. A slot type not listed here gets an
        // empty catalogue, not every part.
        var pool = db.Parts.Where(p => !p.IsEmpty && type switch
        {
            2 or 3 or 5 => p.Type == type,
            4 => p.Type is 1 or 4,
            7 => p.Type is 6 or 7 or (>= 9 and <= 11) && HiddenContent.Offered(p.Stem, nitro, natk, hidden),
            8 => p.Type == 8 && HiddenContent.Offered(p.Stem, nitro, natk, hidden),
            12 => p.Type is 12 or 13,
            _ => false,
        }).Select(p => new PartNode(p, p.MaxHp, PartState.Van))
        .ToList();
        // Only the weapon catalogue is reordered. Every other type keeps the parts file order,
        // which the grid shows as it is.
        if (type != 7)
        {
            return pool;
        }
        var list = new List<PartNode>();
        foreach (var n in pool.OrderBy(n => WeaponClass(n.Part)).ThenBy(n => CodeNumber(n.Part)))
        {
            list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Spreads the whole total — armour, chassis and the ninth — evenly over the eight zones, the remainder on front
    /// armour, and empties the ninth.
    /// </summary>
    public static void Balance(TripCar c)
    {
        int t = c.Armour.Sum() + c.Chassis.Sum() + c.Ninth;
        for (int i = 0; i < 4; i++)
        {
            // Integer division floors twice; t / 4 / 2 equals t / 8. With t = 8005, each of the
            // eight zones gets 1000, and t % 8 = 5 goes back on front armour below, so the total
            // is kept exactly.
            c.Armour[i] = t / 4 / 2;
            c.Chassis[i] = t / 4 / 2;
        }
        c.Armour[0] += t % 8;
        c.Ninth = 0;
    }

    /// <summary>
    /// One nudge — ten up or down. Down is refused where the zone would drop below a thirty-second of the total,
    /// and pays the ten into the ninth. Up comes off the ninth and is refused when it holds less than ten.
    /// </summary>
    public static bool Adjust(TripCar c, int zone, bool chassis, bool more)
    {
        // The floor is a thirty-second of the whole total, the ninth included. With a total of
        // 6400 no zone may go below 200, so a zone at 205 refuses Down.
        int floor = (c.Armour.Sum() + c.Chassis.Sum() + c.Ninth) / 8 / 4;
        var side = chassis ? c.Chassis : c.Armour;
        if (more)
        {
            // Up only moves points already paid into the ninth, so nudging never raises the car's
            // total; the total changes only through Secrets or the parts.
            if (c.Ninth < 10)
            {
                return false;
            }
            side[zone] += 10;
            c.Ninth -= 10;
        }
        else
        {
            // The check runs before the subtraction, so a refused Down leaves both the zone and
            // the ninth unchanged.
            if (side[zone] - 10 < floor)
            {
                return false;
            }
            side[zone] -= 10;
            c.Ninth += 10;
        }
        return true;
    }

    /// <summary>Whether a part can go on a slot of this type — the codes the parts file carries, not the slot's label.
    /// The pickers only ever ask about their own type.</summary>
    public static bool TypeFits(int slotType, int partType) => slotType switch
    {
        2 or 3 or 5 or 8 => partType == slotType,
        4 => partType is 1 or 4,
        7 => partType is 6 or 7 or (>= 9 and <= 11),
        12 => partType is 12 or 13,
        _ => false,
    };

    /// <summary>Whether the part fits the slot's type; a turret part on a weapon button needs a turret mount.</summary>
    public static bool Accepts(CarSlot slot, PartDef part) => TypeFits(slot.Type, part.Type) && (slot.Type != 7 || !part.IsTurret || TurretMount(slot));

    /// <summary>
    /// The number that follows a weapon code's three-letter prefix — Ppc 3 before Ppc 27. A code with no digits
    /// there reads as zero.
    /// </summary>
    public static int CodeNumber(PartDef p) =>
        p.Code.Length <= 3 || !int.TryParse(new string(p.Code.Skip(3).TakeWhile(char.IsDigit).ToArray()), out var n) ? 0 : n;

    /// <summary>
    /// One of the picker's weapon buttons per hardpoint: a style-4 mount takes type 8, every other style the type 7
    /// catalogue. A missing hardpoint reads as style 1, facing 1.
    /// </summary>
    public static CarSlot WeaponSlot(int hardpoint, Hardpoint? h)
    {
        uint style = h?.Style ?? 1u;
        // Style 4 alone maps to type 8. A missing hardpoint reads as style 1, which is also the
        // turret mount, so such a slot accepts turret parts.
        return new(style == 4u ? 8 : 7, $"HP {hardpoint}", hardpoint, (int)style, (int)(h?.Facing ?? 1u));
    }

    /// <summary>
    /// The catalogue a weapon button lists; <see cref="Accepts"/> screens the rest.
    /// </summary>
    public static List<PartDef> WeaponsFor(PartsDatabase db, CarSlot slot, bool nitro, bool hidden) =>
        [.. Catalogue(db, slot.Type, nitro, hidden, "").Select(n => n.Part).Where(p => Accepts(slot, p))];

    /// <summary>Whether the slot is the style-1 mount, the one that takes turret parts on a weapon button.</summary>
    public static bool TurretMount(CarSlot slot) => slot.MountStyle == 1;

    /// <summary>The weapon classes, selected off the part's code prefix, in the order the catalogue lists them:
    /// slg, spp, flm, mor, then everything else.</summary>
    public static int WeaponClass(PartDef p) => p.Code.Length < 3 ? 4 : p.Code[..3] switch
    {
        "slg" => 0,
        "spp" => 1,
        "flm" => 2,
        "mor" => 3,
        _ => 4,
    };
}
