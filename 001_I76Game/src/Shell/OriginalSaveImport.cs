using I76.Formats.Bwd2;
using I76.Formats.Save;
using I76.Formats.Vfs;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// An original save that has been converted. It holds the save's entry, the
/// inventory built from the save, and notes on what didn't carry over.
/// </summary>
public sealed record ImportedSave(OriginalSaveEntry Entry, TripInventory Inventory,
    List<string> Notes)
{
    public int Mission => Entry.Scene;
    public string Name => Entry.Name;
    public int State => Entry.State;
    /// <summary>
    /// Bit 1 (value 2) of the save's flags.
    /// </summary>
    public bool NoSalvage => (Entry.Flags & 2) != 0;
}

/// <summary>
/// Converts an original savegame into this game's terms: the car (variant, model
/// files, engine, suspension, brakes, armour, chassis and specials), its
/// hardpoints, and the saved parts with their wear. Mounted parts go back into the
/// slots their labels name. Queued parts go to the repair list.
/// </summary>
public static class OriginalSaveImport
{
    /// <summary>The garage holds this many weapons. A save's weapons past it are
    /// put in Field Salvage.</summary>
    public const int WeaponListCap = 11;

    /// <summary>
    /// The running game's inventory from a save's own lineup. Parts are matched by
    /// type and stem, and fall back to the stem alone.
    /// </summary>
    public static ImportedSave Convert(OriginalSaveEntry entry, OriginalSave save,
        PartsDatabase db, AssetVfs vfs)
    {
        // An empty definition counts as no part, so the slot's ordinal falls back to 0.
        PartDef? Stock(string name, int type)
        {
            var def = db.ById(name, type);
            return def == null || def.IsEmpty ? null : def;
        }

        var notes = new List<string>();
        var bwd2Bytes = vfs.TryRead(save.Vdf) ?? throw new InvalidDataException($"the install has no {save.Vdf}");
        var bwd2 = Hardpoint.Read(new Bwd2File(bwd2Bytes));
        // Types 7 and 8 are the weapons. The first four weapon registry rows are matched to
        // hardpoints by label.
        var regWeapons = save.Registry.Where(r => r.Type is 7 or 8).ToList();
        var weaponHp = new int[4];
        for (int k = 0; k < 4; k++)
        {
            var hp = k < regWeapons.Count
                ? bwd2.FirstOrDefault(h => h.Name.Equals(regWeapons[k].Label, StringComparison.OrdinalIgnoreCase))
                : null;
            // -1 marks a weapon with no matching hardpoint, so LabelFor never finds it.
            weaponHp[k] = hp == null ? -1 : (int)hp.Id;
        }

        var car = new TripCar
        {
            Variant = save.Variant, Vdf = save.Vdf, Vtf = save.Vtf,
            Engine = Stock(save.Equipped[0], 2)?.Ordinal ?? 0,
            Suspension = Stock(save.Equipped[1], 3)?.Ordinal ?? 0,
            Brakes = Stock(save.Equipped[2], 4)?.Ordinal ?? 0,
            Wdf = [.. save.Wdf.Select(w => w.Length == 0 ? "null" : w)],
            Armour = (int[])save.Armour.Clone(),
            Chassis = (int[])save.Chassis.Clone(),
            Ninth = save.Ninth,
        };
        // The three specials follow the eleven weapon rows in Equipped. A name is stored as its
        // SpecialNames index plus one, with 0 for none. Example: index 2 gives 3.
        for (int i = 0; i < 3; i++)
        {
            var nm = save.Equipped[WeaponListCap + i];
            var sp = Array.FindIndex(PartsDatabase.SpecialNames,
                n => n.Equals(nm, StringComparison.OrdinalIgnoreCase));
            car.Specials[i] = sp >= 0 ? sp + 1 : 0;
        }
        foreach (var h in bwd2)
            car.Weapons.Add(((int)h.Id, "null"));

        // FromCar builds the slots from the car. A save lists only weapons and specials as parts
        // (OriginalPart), so the engine, springs, brakes and wheels FromCar fitted from the car's
        // own fields stay; its other parts and repairs are cleared so that the save's parts fill
        // them.
        var inventory = TripInventory.FromCar(car, db, vfs);
        inventory.Nodes.RemoveAll(n => n.Part.Type is not (2 or 3 or 4 or 5));
        inventory.Repairs.Clear();

        // The array is indexed like save.Inventory. A null entry is a part the install lacks.
        var nodes = new PartNode?[save.Inventory.Count];
        int weaponsSeen = 0;
        for (int i = 0; i < save.Inventory.Count; i++)
        {
            var part = save.Inventory[i];
            // Type and stem are tried first, then the stem alone, so a part listed under another
            // type still imports.
            var found = db.Parts.FirstOrDefault(d =>
                    !d.IsEmpty && d.Type == part.Type && d.Stem.Equals(part.Def, StringComparison.OrdinalIgnoreCase))
                ?? db.ByStem(part.Def);
            if (found == null)
            {
                notes.Add($"{part.Name} ({part.Def}) is not a part of this install: left out");
                continue;
            }
            var state = part.State switch
            {
                1 => PartState.Car,
                3 => PartState.Repair,
                4 => PartState.Field,
                _ => PartState.Van,
            };
            // Field Salvage weapons don't count toward the cap. Only the twelfth counted weapon
            // and those after it move.
            if (part.Type is 7 or 8 && state != PartState.Field && ++weaponsSeen > WeaponListCap)
            {
                notes.Add($"{part.Name}: past the garage's {WeaponListCap} weapons, in Field Salvage as the original puts it");
                state = PartState.Field;
            }
            // A mounted part starts in the van. It becomes Mounted only once a slot claims it
            // below. Negative wear is clamped to 0.
            nodes[i] = new PartNode(found, Math.Max(part.Condition, 0),
                state == PartState.Car ? PartState.Van : state, -1)
            {
                Saved = state == PartState.Field ? PartState.Field : PartState.Van,
            };
        }

        // A named part that isn't mounted, or is no longer in the inventory, leaves
        // its slot empty.
        var mounted = Enumerable.Range(0, nodes.Length)
            .Where(i => nodes[i] is { } n && save.Inventory[i].State == 1
                && n.State != PartState.Field)
            .ToList();
        for (int i = 0; i < inventory.Slots.Count; i++)
        {
            var label = LabelFor(inventory.Slots, i, save.Equipped, weaponHp);
            if (label == null || OriginalSave.IsEmpty(label) || inventory.InSlot(i) != null) continue;
            // Type 12 slots are matched against list 13.
            var list = TripInventory.ListOf(inventory.Slots[i].Type == 12 ? 13 : inventory.Slots[i].Type);
            // This lambda's i shadows the slot index. It runs over the remaining mounted part
            // indices, and -1 means none.
            int match = mounted.FirstOrDefault(i => save.Inventory[i].Name == label
                && TripInventory.ListOf(nodes[i]!.Part.Type) == list, -1);
            if (match < 0)
            {
                notes.Add($"{inventory.Slots[i].Label}: {label} is named but not on the car: empty");
                continue;
            }
            // Each part fills one slot at most, so two slots with the same label take two
            // different parts.
            mounted.Remove(match);
            var node = nodes[match]!;
            node.State = PartState.Car;
            node.Saved = PartState.Car;
            node.Slot = i;
        }

        // Mounted parts that no slot claimed stay in the van.
        foreach (int extra in mounted)
            notes.Add($"{save.Inventory[extra].Name}: mounted but in no slot of this car: in the van");

        foreach (var n in nodes)
            if (n != null) inventory.Nodes.Add(n);
        // The save's own queue order first, then any other queued part once.
        var queued = save.QueuedInventory()
            .Where(i => nodes[i] is { State: PartState.Repair })
            .ToList();
        queued.AddRange(Enumerable.Range(0, nodes.Length)
            .Where(i => nodes[i] is { State: PartState.Repair }
                && !queued.Contains(i)));
        foreach (int i in queued) inventory.Repairs.Add(nodes[i]!);
        // This writes the claimed slots back into the car.
        inventory.ToCar();
        return new(entry, inventory, notes);
    }

    /// <summary>The four corner wheel slots, in the order the save lists their wheels.</summary>
    static readonly string[] TyreLabels = ["WHL FR", "WHL FL", "WHL BR", "WHL BL"];

    /// <summary>
    /// The save's equipped label for one slot, or null where the save names no part
    /// for it. The wheels go by the slot's label, the weapons by their hardpoints,
    /// and the specials by their order.
    /// </summary>
    static string? LabelFor(List<CarSlot> slots, int i, string[] equipped, int[] weaponHp)
    {
        var slot = slots[i];
        switch (slot.Type)
        {
            case 2: return equipped[0];
            case 3: return equipped[1];
            case 4: return equipped[2];
            case 5:
                int ty = Array.IndexOf(TyreLabels, slot.Label);
                // An index into TyreLabels follows the save's wheel order from equipped[3]. The
                // middle wheels reuse the front entries 3 and 4.
                return ty >= 0 ? equipped[3 + ty]
                    : slot.Label == "WHL MR" ? equipped[3] : slot.Label == "WHL ML" ? equipped[4] : null;
            case 7 or 8:
                // A weapon slot with no hardpoint gets no label.
                if (slot.Hardpoint < 0) break;
                int weapon = Array.IndexOf(weaponHp, slot.Hardpoint);
                // Weapon labels start at equipped[7], in the order of weaponHp.
                return weapon < 0 ? null : equipped[7 + weapon];
            case 12:
                // The nth special slot (counting type 12 slots before i) reads the nth special
                // after the weapon rows.
                return equipped[WeaponListCap + slots.Take(i).Count(x => x.Type == 12)];
        }
        return null;
    }

}
