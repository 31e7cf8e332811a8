using System.Text.Json;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary>
/// A part picked up after a mission, looked up by stem. A health of -1 together with
/// <paramref name="RandomCondition"/> rolls the part's condition when it is added.
/// </summary>
public sealed record SalvageItem(string Name, int Health = -1, bool RandomCondition = false);

/// <summary>
/// Everything the car owns on the trip: what is fitted, what lies in the van, what was picked up
/// in the field and what waits for repair. It lives outside any mission, so a win hands it back
/// carrying the damage found on the way.
/// </summary>
public sealed class TripInventory
{
    public TripCar Car { get; private set; } = new();
    public List<CarSlot> Slots { get; } = new();
    public List<PartNode> Nodes { get; } = new();
    public List<PartNode> Repairs { get; } = new();
    public string MakeModel { get; private set; } = "";
    /// Vehicle mass read from the VDFC chunk.
    public float VehicleMass { get; private set; }

    public const int RepairBudget = 32;
    private static readonly string[] WheelLabels =
        { "WHL FR", "WHL FL", "WHL MR", "WHL ML", "WHL BR", "WHL BL" };
    /// Used to check that a remapped wheel file exists.
    private I76.Formats.Vfs.AssetVfs? _wheelFiles;

    /// <summary>
    /// Builds the inventory from a car: engine, suspension, brakes, wheels, weapons at their
    /// hardpoints and the three specials. Empty slots get no part node.
    /// </summary>
    public static TripInventory FromCar(TripCar car, PartsDatabase db,
                                        I76.Formats.Vfs.AssetVfs vfs)
    {
        PartDef Component(int type, int ordinal) =>
            db.Parts.FirstOrDefault(k => k.Type == type && !k.IsEmpty && k.Ordinal == ordinal)
            ?? db.Empty(type);
        var inv = new TripInventory { Car = car, _wheelFiles = vfs };

        var hardpoints = vfs.TryRead(car.Vdf) is { } vdf
            ? I76.Formats.Bwd2.Hardpoint.Read(new I76.Formats.Bwd2.Bwd2File(vdf))
            : new List<I76.Formats.Bwd2.Hardpoint>();
        if (vfs.TryRead(car.Vdf) is { } vfile &&
            new I76.Formats.Bwd2.Bwd2File(vfile) is var vb && vb.First("VDFC") is { } vc)
        {
            inv.MakeModel = I76.Formats.Bin.CStr(vfile, vc.PayloadOffset, 20);
            inv.VehicleMass = I76.Formats.Bin.F32(vfile, vc.PayloadOffset + 48); // VDFC + 0x30
        }

        inv.Fit(new CarSlot(PartsDatabase.TypeEngine, "ENGINE", -1), Component(PartsDatabase.TypeEngine, car.Engine));
        inv.Fit(new CarSlot(PartsDatabase.TypeSusp,   "SUSP",   -1), Component(PartsDatabase.TypeSusp,   car.Suspension));
        inv.Fit(new CarSlot(PartsDatabase.TypeBrake,  "BRAKE",  -1), Component(PartsDatabase.TypeBrake,  car.Brakes));
        for (int i = 0; i < 6; i++)
        {
            // Wheel i uses axle i/2. Slots 0-1 come from axle 0, 2-3 from axle 1 and 4-5 from axle
            // 2. An empty or "null" axle adds no wheel slot at all.
            var stem = car.Wdf[i / 2];
            if (stem.Length == 0 || stem.Equals("null", StringComparison.OrdinalIgnoreCase)) continue;
            inv.Fit(new CarSlot(PartsDatabase.TypeWheel, WheelLabels[i], -1), db.ByStem(stem) ?? db.Empty(PartsDatabase.TypeWheel));
        }
        foreach (var (hp, gdf) in car.Mounts(hardpoints))
        {
            var mount = hardpoints.FirstOrDefault(x => x.Id == hp);
            var weapon = ChassisRules.WeaponSlot(hp, mount);
            inv.Fit(weapon, db.ByStem(gdf) ?? db.Empty(weapon.Type));
        }
        for (int i = 0; i < 3; i++)
        {
            int sp = car.Specials[i];
            // Specials are 1-based: 3 gives SpecialNames[2] and stem "spc03". Zero or out of range
            // gives an empty SPECIAL slot.
            if (sp > 0 && sp <= PartsDatabase.SpecialNames.Length)
                inv.Fit(new CarSlot(12, PartsDatabase.SpecialNames[sp - 1], -1),
                        db.ByStem($"spc{sp:00}") ?? db.Empty(13));
            else
                inv.Fit(new CarSlot(12, "SPECIAL", -1), db.Empty(13));
        }
        return inv;
    }

    /// Every slot is kept; an empty part gets no node.
    private void Fit(CarSlot slot, PartDef part)
    {
        Slots.Add(slot);
        // A node's Slot is its index in Slots, so slots must only be appended.
        if (!part.IsEmpty) Nodes.Add(new PartNode(part, part.MaxHp, PartState.Car, Slots.Count - 1));
    }

    /// The part fitted in a slot, or null.
    public PartNode? InSlot(int slot) =>
        Nodes.FirstOrDefault(n => n.State == PartState.Car && n.Slot == slot);

    /// <summary>
    /// The range check lets callers index Slots[n.Slot] without going out of bounds.
    /// </summary>
    private bool Fitted(PartNode n) => n.State == PartState.Car && n.Slot >= 0 && n.Slot < Slots.Count;

    /// Takes a fitted part off the car and puts it in the van.
    public void Strip(PartNode n)
    {
        if (n.State != PartState.Car) return;
        n.State = PartState.Van;
        n.Slot = -1;
    }

    /// Parts the picker offers for a slot type; field parts are never offered.
    public IEnumerable<PartNode> PickerParts(int type) =>
        Nodes.Where(n => n.State != PartState.Field && n.Part.Type switch
        {
            6 or 7 or 9 or 10 or 11 => type == 7,
            8 => type == 8,
            12 or 13 => type == 12,
            1 or 4 => type == 4,
            var t => t == type,
        });

    /// The list a part type is shown in, -1 for none.
    public static int ListOf(int type) => type switch
    {
        2 => 0,
        3 => 1,
        1 or 4 => 2,
        5 => 3,
        >= 6 and <= 11 => 4,
        12 or 13 => 5,
        _ => -1,
    };

    public IEnumerable<PartNode> In(PartState state, int list) =>
        Nodes.Where(n => n.State == state && ListOf(n.Part.Type) == list);

    /// <summary>
    /// Copies the health the mission ended with onto the fitted parts, clamped to each part's maximum.
    /// </summary>
    public void ApplyState(CarState s)
    {
        foreach (var n in Nodes.Where(Fitted))
        {
            var slot = Slots[n.Slot];
            switch (slot.Type)
            {
                case PartsDatabase.TypeEngine: n.Health = s.EngineHp; break;
                case PartsDatabase.TypeBrake:  n.Health = s.BrakeHp;  break;
                case PartsDatabase.TypeSusp:   n.Health = s.SuspensionHp; break;
                // Wheel health follows the slot label's position in WheelLabels. A label not in
                // that list reads position 0.
                case PartsDatabase.TypeWheel:  n.Health = s.Wheels[Array.IndexOf(WheelLabels, slot.Label) is var i and >= 0 ? i : 0]; break;
                case PartsDatabase.TypeFront or PartsDatabase.TypeRear:
                    var w = s.Weapons.FirstOrDefault(x => x.Hardpoint == slot.Hardpoint);
                    if (s.Weapons.Any(x => x.Hardpoint == slot.Hardpoint)) n.Health = w.Health;
                    break;
            }
            // Math.Clamp throws when min exceeds max, so a negative maximum is raised to 0 first.
            n.Health = Math.Clamp(n.Health, 0, Math.Max(n.Part.MaxHp, 0));
        }
    }

    /// <summary>
    /// Adds salvage as field parts. A random-condition item with health -1 gets full health 5% of
    /// the time, three quarters 25%, a quarter 20% and half the rest.
    /// </summary>
    public void AddSalvage(IEnumerable<SalvageItem> items, PartsDatabase db, Func<int> rand)
    {
        foreach (var s in items)
        {
            var def = db.ByStem(s.Name);
            if (def == null) continue;                  // unknown stem - nothing to attach a part to
            int hp = s.Health;
            if (hp == -1 && s.RandomCondition)
            {
                int r = rand() % 100;
                // For MaxHp 100, r 0-4 gives 100, 5-29 gives 75, 30-49 gives 25, and 50-99 gives
                // 50. Integer division rounds down, so MaxHp 10 gives 7, 2 or 5.
                hp = r < 5 ? def.MaxHp : r < 30 ? def.MaxHp * 3 / 4 : r < 50 ? def.MaxHp / 4 : def.MaxHp / 2;
            }
            Nodes.Add(new PartNode(def, hp, PartState.Field));
        }
    }

    /// <summary>
    /// A won mission: the car's damage is applied, queued repairs finish, old field parts go and
    /// the new salvage is added.
    /// </summary>
    public void MissionWon(CarState? state, IEnumerable<SalvageItem>? salvage, PartsDatabase db,
                           Func<int> rand)
    {
        // The order matters. Damage lands before repairs finish, and old field parts go before new
        // salvage is added, so the new salvage survives.
        if (state != null) ApplyState(state);
        FinishRepairs();
        LeaveField();
        if (salvage != null) AddSalvage(salvage, db, rand);
    }

    /// <summary>
    /// A lost trip: field parts are lost; parts under repair come back repaired into the van.
    /// </summary>
    public void DreamOver()
    {
        Nodes.RemoveAll(n => n.State == PartState.Field);
        foreach (var n in Repairs) { n.Health = n.Part.MaxHp; n.State = PartState.Van; n.Slot = -1; }
        Repairs.Clear();
    }

    /// <summary>
    /// Drops every part still lying in the field.
    /// </summary>
    public void LeaveField() => Nodes.RemoveAll(n => n.State == PartState.Field);

    /// <summary>
    /// Fits <paramref name="picked"/> into <paramref name="slot"/>. The part it replaces, and any
    /// part with the same id in one of the <paramref name="sameName"/> slots, comes off: into the
    /// van, or out of the inventory when <paramref name="catalogue"/> is set.
    /// </summary>
    public void Install(int slot, PartNode picked, bool catalogue = false,
                        IEnumerable<int>? sameName = null)
    {
        void Out(PartNode n)
        {
            if (catalogue) Nodes.Remove(n);
            else { n.State = PartState.Van; n.Slot = -1; }
        }
        var old = InSlot(slot);
        // Re-picking the part already in the slot leaves it fitted.
        if (old != null && old != picked) Out(old);
        foreach (int j in sameName ?? System.Array.Empty<int>())
        {
            if (j == slot) continue;
            var same = InSlot(j);
            if (same != null && same != picked && same.Part.Id == picked.Part.Id) Out(same);
        }
        // A part picked from the repair queue leaves the queue before it is fitted.
        if (picked.State == PartState.Repair) Unqueue(picked);
        // Catalogue parts are not in the node list yet, and Contains keeps one from being added
        // twice.
        if (catalogue && !Nodes.Contains(picked)) Nodes.Add(picked);
        picked.State = PartState.Car; picked.Slot = slot;
    }

    /// <summary>
    /// Fits a wheel on both sides of an axle: the mate slot gets a copy of the part unless it
    /// already holds the same one.
    /// </summary>
    public void InstallAxle(int slot, int mate, PartNode picked)
    {
        Install(slot, picked, catalogue: true);
        if (mate < 0 || mate == slot) return;
        var m = InSlot(mate);
        if (m != null && m.Part.Id == picked.Part.Id) return;      // already both
        // The mate gets its own node with the same part and health, so the two sides take damage
        // separately.
        Install(mate, new PartNode(picked.Part, picked.Health, PartState.Van), catalogue: true);
    }

    /// <summary>
    /// Restores the parts in storage to full health, finishes all repairs and swaps the fitted
    /// engine for the catalogue engine whose code carries '4' at position 4, fitting it into the
    /// engine slot when none is fitted.
    /// </summary>
    public void WakeUp(PartsDatabase db)
    {
        var dbrw = db.Parts.FirstOrDefault(p => p.Type == PartsDatabase.TypeEngine
            && p.Code.Length > 4 && p.Code[4] == '4');
        // Field and Bag parts are healed in place. Queued parts are healed into the van, not back
        // to their saved state.
        foreach (var n in Nodes)
            if (n.State is PartState.Field or PartState.Bag) n.Health = n.Part.MaxHp;
            else if (n.State == PartState.Repair)
            { n.Health = n.Part.MaxHp; n.State = PartState.Van; n.Slot = -1; }
        Repairs.Clear();
        if (dbrw == null) return;
        // The fitted engine node keeps its health and slot; only its part changes.
        if (Nodes.FirstOrDefault(n =>
                n.State == PartState.Car && n.Part.Type == PartsDatabase.TypeEngine) is { } carried)
        { carried.Part = dbrw; return; }
        int slot = Slots.FindIndex(sl => sl.Type == PartsDatabase.TypeEngine);
        if (slot >= 0) Nodes.Add(new PartNode(dbrw, dbrw.MaxHp, PartState.Car, slot));
    }

    /// <summary>
    /// Total cost of the repair queue, and how many queued parts fit within the budget in order.
    /// </summary>
    public (int Spent, int Repaired) RepairTotal()
    {
        int spent = 0, n = 0;
        // Costs add up in queue order. A part counts only while the running total stays within the
        // budget. Costs 10, 20, 5 give spent 35 and repaired 2.
        foreach (var p in Repairs) { spent += p.RepairCost; if (spent <= RepairBudget) n++; }
        return (spent, n);
    }

    /// Queues a damaged part for repair; false when the budget would be exceeded.
    public bool QueueRepair(PartNode n)
    {
        // A part at full health or already queued needs nothing, and that still counts as success.
        if (n.Health >= n.Part.MaxHp || n.State == PartState.Repair) return true;
        if (RepairTotal().Spent + n.RepairCost > RepairBudget) return false;
        // The state before queueing is kept so Unqueue and FinishRepairs can put the part back.
        n.Saved = n.State;
        n.State = PartState.Repair;
        Repairs.Add(n);
        return true;
    }

    /// Takes a part off the repair queue and back to where it was.
    public void Unqueue(PartNode n)
    {
        if (!Repairs.Remove(n)) return;
        n.State = n.Saved;
    }

    /// Repairs what the budget covers into the van; the rest goes back to where it was.
    public void FinishRepairs()
    {
        int repaired = RepairTotal().Repaired;
        for (int i = 0; i < Repairs.Count; i++)
        {
            var n = Repairs[i];
            if (i < repaired) { n.Health = n.Part.MaxHp; n.State = PartState.Van; n.Slot = -1; }
            else n.State = n.Saved;
        }
        Repairs.Clear();
    }

    /// Fitted parts, a tenth of armour and chassis points, and the vehicle mass in pounds.
    public int Weight() => (int)(Nodes
        .Where(n => n.State == PartState.Car && n.Slot >= 0)
        .Sum(n => n.Part.Weight)
        + 0.1f * (Car.Armour.Sum() + Car.Chassis.Sum()) + 2.2046f * VehicleMass);

    /// <summary>
    /// The first fault that keeps the car from driving, or null: no engine (21), suspension (22)
    /// or brakes (23), missing wheels (24), mismatched wheel pairs (27), more than one turret (26)
    /// or a turret on a slot that cannot carry one (28).
    /// </summary>
    /// <param name="unlimTurrets">Allows more than one turret.</param>
    public int? Validate(bool unlimTurrets = false)
    {
        bool Has(int type) => Slots.Select((s, i) => (s, i))
                                   .Any(x => x.s.Type == type && InSlot(x.i) != null);
        if (!Has(PartsDatabase.TypeEngine)) return 21;
        if (!Has(PartsDatabase.TypeSusp))   return 22;
        if (!Has(PartsDatabase.TypeBrake))  return 23;
        var wheels = Slots.Select((s, i) => (s, i))
                          .Where(x => x.s.Type == PartsDatabase.TypeWheel)
                          .Select(x => InSlot(x.i)).ToList();
        // Trucks and the UFO may have no wheels at all.
        bool wheelless = wheels.Count == 0 &&
            (Car.Vdf.StartsWith("vu", StringComparison.OrdinalIgnoreCase) ||
             Car.Vdf.Equals("vxufo.vdf", StringComparison.OrdinalIgnoreCase));
        if (!wheelless)
        {
            // Only the first four wheel slots must be filled and paired; pairs 0-1 and 2-3 compare
            // ids ignoring case.
            if (wheels.Count < 4 || wheels.Take(4).Any(t => t == null)) return 24;
            if (!wheels[0]!.Part.Id.Equals(wheels[1]!.Part.Id, StringComparison.OrdinalIgnoreCase) ||
                !wheels[2]!.Part.Id.Equals(wheels[3]!.Part.Id, StringComparison.OrdinalIgnoreCase))
                return 27;
        }
        var turrets = Nodes.Where(n => Fitted(n) && n.Part.IsTurret).ToList();
        // The turret count is not limited on a wheelless car, but the mount check below always
        // applies.
        if (turrets.Count > 1 && !unlimTurrets && !wheelless) return 26;
        if (turrets.Any(t => !ChassisRules.TurretMount(Slots[t.Slot]))) return 28;
        return null;
    }

    /// <summary>
    /// Writes the fitted parts back into a new car, which becomes <see cref="Car"/>.
    /// </summary>
    public TripCar ToCar()
    {
        // This uses the first slot of the type; no slot or an empty slot writes ordinal 0.
        int Ordinal(int type) => Slots.Select((s, i) => (s, i))
            .Where(x => x.s.Type == type)
            .Select(x => InSlot(x.i)?.Part.Ordinal)
            .FirstOrDefault() ?? 0;

        var wheels = Slots.Select((s, i) => (s, i))
                          .Where(x => x.s.Type == PartsDatabase.TypeWheel)
                          .Select(x => InSlot(x.i)).ToList();
        // Six wheel slots write axles from wheels 0, 2 and 4. Four or fewer write wheel 0, "null",
        // then wheel 2 as the rear.
        var car = new TripCar
        {
            Variant = Car.Variant,
            Vdf = Car.Vdf,
            Vtf = Car.Vtf,
            Ninth = Car.Ninth,
            Armour = (int[])Car.Armour.Clone(),
            Chassis = (int[])Car.Chassis.Clone(),
            Engine = Ordinal(PartsDatabase.TypeEngine),
            Suspension = Ordinal(PartsDatabase.TypeSusp),
            Brakes = Ordinal(PartsDatabase.TypeBrake),
            Wdf = new[]
            {
                WheelStem(0, wheels.ElementAtOrDefault(0)),
                wheels.Count > 4 ? WheelStem(1, wheels[2]) : "null",
                WheelStem(2, wheels.ElementAtOrDefault(wheels.Count > 4 ? 4 : 2)),
            },
        };
        // Empty hardpoints are written as "null" so every hardpoint keeps its entry.
        for (int i = 0; i < Slots.Count; i++)
            if (Slots[i].Hardpoint >= 0)
                car.Weapons.Add((Slots[i].Hardpoint, InSlot(i)?.Part.Stem ?? "null"));
        var specials = Slots.Select((s, i) => (s, i))
                            .Where(x => x.s.Type == 12)
                            .Select(x => InSlot(x.i)).ToList();
        for (int i = 0; i < 3; i++)
        {
            var sp = specials.ElementAtOrDefault(i);
            // This writes the ordinal back 1-based, the inverse of FromCar's sp - 1; 0 means
            // empty.
            car.Specials[i] = sp != null ? sp.Part.Ordinal + 1 : 0;
        }
        // WheelStem above read Car.Wdf, so tyres were mapped against the previous car before it is
        // replaced here.
        Car = car;
        return car;
    }

    /// <summary>
    /// The health of the fitted parts as the mission starts with it; a wheel position the car
    /// lacks is -1.
    /// </summary>
    public CarState State()
    {
        int Hp(int type) => Slots.Select((s, i) => (s, i))
            .Where(x => x.s.Type == type)
            .Select(x => InSlot(x.i)?.Health)
            .FirstOrDefault() ?? 0;

        var wheels = new int[6];
        for (int k = 0; k < 6; k++)
        {
            var hit = Slots.Select((s, i) => (s, i))
                .FirstOrDefault(x => x.s.Type == PartsDatabase.TypeWheel && x.s.Label == WheelLabels[k]);
            // A wheel position with no slot gives -1; a slot with no part gives 0.
            wheels[k] = hit.s is null ? -1 : InSlot(hit.i)?.Health ?? 0;
        }
        var weapons = Slots.Select((s, i) => (s, i))
            .Where(x => x.s.Hardpoint >= 0 && InSlot(x.i) != null)
            .Select(x => (x.s.Hardpoint, InSlot(x.i)!.Health, -1))
            .ToList();
        return new CarState(Hp(PartsDatabase.TypeEngine), Hp(PartsDatabase.TypeBrake), Hp(PartsDatabase.TypeSusp), wheels, weapons);
    }

    /// <summary>
    /// The whole inventory as JSON; repairs are stored as indexes into the node list.
    /// </summary>
    public string Save()
    {
        var c = Car;
        var dto = new TripCarDto(c.Variant, c.Vdf, c.Vtf, c.Engine, c.Suspension, c.Brakes, c.Wdf,
                                 c.Armour, c.Chassis, c.Ninth, c.Specials,
                                 c.Weapons.Select(w => w.Item1).ToList(),
                                 c.Weapons.Select(w => w.Item2).ToList());
        var nodes = Nodes.Select(n => new SavedNode(n.Part.Stem, n.Part.Type, n.Part.Id, n.Health,
                                                    (int)n.State, n.Slot, (int)n.Saved)).ToList();
        // Nodes.IndexOf gives -1 for a queued part no longer in the node list, and Load skips that
        // index.
        return JsonSerializer.Serialize(new Saved(dto, nodes, Repairs.Select(r => Nodes.IndexOf(r)).ToList(),
                                                  Slots, MakeModel, VehicleMass));
    }

    /// <summary>
    /// Reads what <see cref="Save"/> wrote; null when the JSON cannot be read. A save without
    /// slots rebuilds them from the car. Parts the catalogue no longer knows are dropped, and a
    /// fitted part whose slot is gone goes to the van.
    /// </summary>
    public static TripInventory? Load(string json, PartsDatabase db, I76.Formats.Vfs.AssetVfs vfs)
    {
        Saved? saved;
        try { saved = JsonSerializer.Deserialize<Saved>(json); }
        catch (JsonException) { return null; }
        if (saved == null) return null;

        var dto = saved.Car;
        var car = new TripCar
        {
            Variant = dto.Variant,
            Vdf = dto.Vdf,
            Vtf = dto.Vtf,
            Engine = dto.Engine,
            Suspension = dto.Suspension,
            Brakes = dto.Brakes,
            Wdf = dto.Wdf,
            Armour = dto.Armour,
            Chassis = dto.Chassis,
            Ninth = dto.Ninth,
            Specials = dto.Specials,
            Weapons = dto.Hardpoints.Zip(dto.Gdfs).ToList(),
        };
        // A null or empty slot list rebuilds slots with FromCar.
        bool hasSlots = saved.Slots is { Count: > 0 };
        var inv = hasSlots
            ? new TripInventory { Car = car, MakeModel = saved.MakeModel ?? "", VehicleMass = saved.VehicleMass, _wheelFiles = vfs }
            : FromCar(car, db, vfs);
        if (hasSlots) inv.Slots.AddRange(saved.Slots!);

        // FromCar has already fitted nodes from the car, so they are cleared and the saved nodes
        // replace them.
        inv.Nodes.Clear();
        foreach (var n in saved.Nodes)
        {
            // A match on both type and stem wins; a match on stem alone is the fallback.
            var def = db.Parts.FirstOrDefault(p => !p.IsEmpty && p.Type == n.Type &&
                                                   p.Stem.Equals(n.Stem, StringComparison.OrdinalIgnoreCase))
                      ?? db.ByStem(n.Stem);
            // A null stands in for an unknown part so that later positions still match the indexes
            // saved in the repair list; nulls are removed just below.
            inv.Nodes.Add(def != null
                ? new PartNode(def, n.Health, (PartState)n.State, n.Slot) { Saved = (PartState)n.Saved }
                : null!);
        }
        var byIndex = inv.Nodes.ToList();   // saved indexes, before unknown parts drop out
        inv.Nodes.RemoveAll(n => n == null);
        foreach (var n in inv.Nodes)
        {
            // A slot index outside the loaded slot list means the slot is gone. A queued part that
            // came off the car will return to the van, not to that slot.
            if (n.Slot >= 0 && n.Slot < inv.Slots.Count) continue;
            if (n.State == PartState.Car) { n.State = PartState.Van; n.Slot = -1; }
            else if (n.State == PartState.Repair && n.Saved == PartState.Car) n.Saved = PartState.Van;
        }
        // Repair indexes point into the node list as saved. An index that is out of range, -1, or
        // points at a dropped part is skipped.
        foreach (int i in saved.Repairs)
            if (i >= 0 && i < byIndex.Count && byIndex[i] is { } r) inv.Repairs.Add(r);
        return inv;
    }

    /// <summary>
    /// The wheel file a tyre is written back as. A tyre that is not the car's own keeps its size
    /// suffix but takes the car's 7-letter prefix, so it fits the car's wheel size; when that file
    /// does not exist the car's own wheel is used.
    /// </summary>
    private string WheelStem(int axle, PartNode? tyre)
    {
        if (tyre == null) return "null";
        var stem = tyre.Part.Stem;
        if (tyre.Exact || stem.Equals(Car.Wdf[axle], StringComparison.OrdinalIgnoreCase)) return stem;
        var stock = Car.Wdf[axle];
        // An axle with no stock wheel maps against axle 2's wheel when it is axle 1, else against
        // its own.
        if (stock.Length == 0 || stock.Equals("null", StringComparison.OrdinalIgnoreCase))
            stock = Car.Wdf[axle == 1 ? 2 : axle];
        if (stock.Length < 7 || stock.Equals("null", StringComparison.OrdinalIgnoreCase) || stem.Length < 7)
            return stem;
        var mapped = stem.StartsWith("wm113_1", StringComparison.OrdinalIgnoreCase)
            ? stock
            : stock.Substring(0, 7) + stem.Substring(7);
        // Without a file system the mapped name is used unchecked.
        return _wheelFiles == null || _wheelFiles.Exists(mapped) ? mapped : stock;
    }

    private sealed record SavedNode(string Stem, int Type, string Id, int Health, int State, int Slot, int Saved);

    private sealed record Saved(TripCarDto Car, List<SavedNode> Nodes, List<int> Repairs,
                                List<CarSlot>? Slots = null, string? MakeModel = null, float VehicleMass = 0f);

    private sealed record TripCarDto(string Variant, string Vdf, string Vtf, int Engine, int Suspension, int Brakes,
                                     string[] Wdf, int[] Armour, int[] Chassis, int Ninth, int[] Specials,
                                     List<int> Hardpoints, List<string> Gdfs);
}
