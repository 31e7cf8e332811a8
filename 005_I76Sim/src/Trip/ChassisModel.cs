using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats;
using I76.Formats.Bwd2;
using I76.Formats.Imaging;
using I76.Formats.Vfs;

namespace I76.Sim.Trip;

/// <summary>
/// Everything the editor does to one fetched car: its parts, mods, wheels, paint,
/// colours and defence. Wraps the editor's TripInventory so the existing
/// inventory rules carry over unchanged.
/// </summary>
public sealed class ChassisModel
{
    private readonly PartsDatabase _db;
    private readonly AssetVfs      _vfs;

    public TripInventory Inv { get; }

    // Flags from the fetched car.
    public bool Nitro  { get; }
    public bool Hidden { get; }

    // What the car came in as.
    public string EntryName { get; }
    public string EntryVtf  { get; }

    public bool Changed { get; private set; }
    public bool Renamed { get; private set; }

    public ChassisModel(TripCar car, PartsDatabase db, AssetVfs vfs, bool nitro, bool hidden,
        CarPaint? colours = null)
    {
        _db     = db;
        _vfs    = vfs;
        Nitro   = nitro;
        Hidden  = hidden;
        Inv     = TripInventory.FromCar(car, db, vfs);
        (EntryName, EntryVtf) = (Inv.Car.Variant, Inv.Car.Vtf);
        Colours = EntryColours = colours;
    }

    // --- Paint colours ---------------------------------------------------------

    public CarPaint? Colours      { get; private set; }
    public CarPaint? EntryColours { get; }      // whatever the fetched car carried

    /// <summary>Choose colours. A change marks the car as changed.</summary>
    public void SetColours(CarPaint? colours)
    {
        // Equals handles null on either side, so setting the same colours or null twice does not
        // mark the car changed.
        if (Equals(colours, Colours)) return;
        Colours = colours;
        Changed = true;
    }

    /// <summary>The colours to save - none when there are none or they are empty.</summary>
    public CarPaint? ColoursToSave =>
        Colours is { IsNone: false } c ? c : null;

    /// <summary>
    /// Round-trips through the VCF form so the snapshot shares no objects with the live inventory;
    /// later edits leave it untouched.
    /// </summary>
    public TripCar Snapshot() => TripCar.FromVcf(Inv.ToCar().ToVcf(), null);

    // TripInventory's queries, re-exported so the modal reaches only the model.
    public string MakeModel => Inv.MakeModel;
    public int    SlotOf(int type, string? label = null) =>
        Inv.Slots.FindIndex(s => s.Type == type && (label is null || s.Label == label));

    // --- Mods ------------------------------------------------------------------

    public sealed record Mount(int Slot, string Label, int Type, int Hardpoint);

    /// <summary>Mount buttons in the #1/#2 front, #1 top, #1 rear naming order.</summary>
    public List<Mount> Mounts()
    {
        string[] zone = { "Fwd", "Top", "Rear" };
        var used = new int[3];
        var r = new List<Mount>();
        // Weapons are sorted by zone before numbering so each zone counts from #1 on its own, e.g.
        // two front and one rear give "#1 Fwd", "#2 Fwd", "#1 Rear".
        foreach (var (s, i) in Inv.Slots.Select((x, i) => (x, i)).Where(x => x.x.Type == 7).OrderBy(x => Ns(x.x)))
        {
            int z = Ns(s);
            // The label uses the post-incremented counter of the zone just reached, so numbering
            // starts at 1.
            r.Add(new(i, $"#{++used[z]} {zone[z]}", 7, s.Hardpoint));
        }
        int drop = 0;
        // Droppers keep their slot order and share one counter, independent of weapon zones.
        foreach (var (s, i) in Inv.Slots.Select((x, i) => (x, i)).Where(x => x.x.Type == 8))
            r.Add(new(i, $"#{++drop} Dropper", 8, s.Hardpoint));
        return r;
    }

    /// <summary>The first three special slots.</summary>
    public List<Mount> SpecialSlots()
    {
        var r = new List<Mount>();
        int n = 0;
        foreach (var (s, i) in Inv.Slots.Select((x, i) => (x, i))
                     .Where(x => x.x.Type == 12).Take(3))
            r.Add(new(i, $"Special {++n}", 12, -1));
        return r;
    }

    /// <summary>What sits in a slot.</summary>
    public PartNode? Fitted(int slot) => slot < 0 ? null : Inv.InSlot(slot);

    /// <summary>Parts a slot type can take, catalogue order.</summary>
    public List<PartNode> Catalogue(int type) =>
        ChassisRules.Catalogue(_db, type, Nitro, Hidden, Inv.Car.Variant);

    /// <summary>Catalogue rows the slot accepts. Unless <see cref="UnlimTurrets"/> is set, a turret
    /// fitted in another slot drops every turret from the list.</summary>
    public List<PartNode> CatalogueFor(int slot)
    {
        var s = Inv.Slots[slot];
        // Only turrets in other slots count, so a slot that already holds the car's one turret can
        // still swap it for another.
        bool other = !UnlimTurrets && Inv.Slots.Select((x, i) => (x, i))
            .Any(t => t.i != slot && Fitted(t.i) is { Part: { } p } && p.IsTurret);
        var r = new List<PartNode>();
        foreach (var n in Catalogue(s.Type))
        {
            if (!ChassisRules.Accepts(s, n.Part)) continue;
            if (n.Part.IsTurret && other) continue;
            r.Add(n);
        }
        return r;
    }

    /// <summary>Whether a slot holds that part - same stem, type and ordinal.</summary>
    public bool Is(int slot, PartDef part) =>
        Fitted(slot) is { } n && n.Part.Stem.Equals(part.Stem, StringComparison.OrdinalIgnoreCase)
                              && n.Part.Type == part.Type && n.Part.Ordinal == part.Ordinal;

    public void Fit(int slot, PartDef part, IEnumerable<int>? sameName = null)
    {
        // A freshly fitted part always starts at full hit points and in the Van state, whatever
        // the slot held before.
        Inv.Install(slot, new PartNode(part, part.MaxHp, PartState.Van), catalogue: true, sameName: sameName);
        Changed = true;
    }

    public void Strip(int slot)
    {
        // An empty slot is a no-op and leaves Changed alone.
        if (Fitted(slot) is not { } n) return;
        Inv.Nodes.Remove(n);
        Changed = true;
    }

    // --- Wheels ----------------------------------------------------------------

    /// <summary>Corner slots of an axle. The middle axle is the sixth-wheel set.</summary>
    public List<int> WheelSlots(Axle a)
    {
        string[] names = a switch
        {
            Axle.Front  => new[] { "WHL FR", "WHL FL" },
            Axle.Middle => new[] { "WHL MR", "WHL ML" },
            _           => new[] { "WHL BR", "WHL BL" },
        };
        // Slots the car lacks are dropped, so an axle with no corner slots yields an empty list
        // and HasAxle reports false.
        return names.Select(n => SlotOf(5, n)).Where(i => i >= 0).ToList();
    }

    public bool HasAxle(Axle a) => WheelSlots(a).Count > 0;

    /// <summary>The axle's present stem, for marking the one in use.</summary>
    public string? WheelStem(Axle a) =>
        WheelSlots(a) is [var first, ..] && Fitted(first) is { } n ? n.Part.Stem : null;

    /// <summary>Every non-empty wheel part, sorted by stem.</summary>
    public List<PartDef> AllWheels()
    {
        var r = new List<PartDef>();
        foreach (var w in _db.Parts.Where(p => p.Type == 5 && !p.IsEmpty)
                              .OrderBy(p => p.Stem, StringComparer.OrdinalIgnoreCase)) r.Add(w);
        return r;
    }

    public void FitAxle(Axle a, PartDef wheel)
    {
        foreach (int s in WheelSlots(a))
            Inv.Install(s, new PartNode(wheel, wheel.MaxHp, PartState.Van) { Exact = true }, catalogue: true);
        Changed = true;
    }

    /// <summary>A wheel design's own radius, roll resistance and grip from WDFC - per stem, not per axle.</summary>
    public (float Radius, int Roll, float Grip)? WheelStats(PartDef wheel)
    {
        var bytes = _vfs.TryRead(wheel.Stem);
        // A missing file or a file without a WDFC chunk gives null rather than throwing, so
        // callers must handle a wheel with no stats.
        if (bytes is null || new Bwd2File(bytes).First("WDFC") is not { } c) return null;
        int o = c.PayloadOffset;
        // The three fields sit at fixed offsets into the WDFC payload and are read out of order:
        // radius at +48, roll resistance at +40, grip at +44.
        return (Bin.F32(bytes, o + 48), Bin.I32(bytes, o + 40), Bin.F32(bytes, o + 44));
    }

    // --- Paint and defence -----------------------------------------------------

    /// <summary>Paintjobs sharing the car's four-letter VTF stem.</summary>
    public List<PartDef> PaintSchemes()
    {
        // Vtf names shorter than four characters are used whole as the prefix instead of throwing
        // on the slice.
        string stem = Inv.Car.Vtf.Length >= 4 ? Inv.Car.Vtf[..4] : Inv.Car.Vtf;
        var r = new List<PartDef>();
        foreach (var pj in _db.Parts.Where(p => p.Type == 14 &&
                                                p.Stem.StartsWith(stem, StringComparison.OrdinalIgnoreCase))) r.Add(pj);
        return r;
    }

    /// <summary>The paintjob matching the car's VTF, if any.</summary>
    public PartDef? Paint => _db.Parts.FirstOrDefault(p => p.Type == 14 &&
                                                           p.Stem.Equals(Inv.Car.Vtf, StringComparison.OrdinalIgnoreCase));

    public void SetPaint(string vtf) { Inv.Car.Vtf = vtf; Changed = true; }

    public void Rename(string name)
    {
        // Names are cut to 15 characters; Renamed compares the cut name, so typing back the entry
        // name clears it.
        Inv.Car.Variant = name.Length > 15 ? name[..15] : name;
        Renamed = Inv.Car.Variant != EntryName;
    }

    /// <summary>Plus-minus adjust one defence row.</summary>
    public bool AdjustDefense(int row, bool chassis, bool more)
    {
        bool moved = ChassisRules.Adjust(Inv.Car, ChassisRules.Zone[row], chassis, more);
        // Marks the car changed even when the adjustment could not move.
        Changed = true;
        return moved;
    }

    public void Balance() { ChassisRules.Balance(Inv.Car); Changed = true; }

    /// <summary>
    /// Back to what the car came in as: name, paint and colours. Anything fitted still stands.
    /// </summary>
    public void RestoreEntry()
    {
        (Inv.Car.Variant, Inv.Car.Vtf) = (EntryName, EntryVtf);
        Colours = EntryColours;
        Renamed = false;
    }

    // --- Done ------------------------------------------------------------------

    /// <summary>Done, laid out for the caller by <see cref="ChassisRules.PlanDone"/>.</summary>
    public ChassisRules.DonePlan PlanDone(int variant, IReadOnlyList<string> variants, int stock) =>
        ChassisRules.PlanDone(Inv, Changed, Renamed, variant, variants, stock, UnlimTurrets);

    /// <summary>Lifts the one-turret cap in <see cref="CatalogueFor"/>.</summary>
    public bool UnlimTurrets { get; set; }

    /// <summary>The .VAR file for this car.</summary>
    public byte[] VariantFile() => ChassisRules.VariantFile(Inv, Inv.MakeModel, Nitro, out _);

    /// <summary>Zone of a weapon slot: 0 front, 1 top, 2 rear.</summary>
    internal static int Ns(CarSlot s) =>
        s.MountStyle is 1 or 3 ? 1 : s.Facing == 2 ? 2 : 0;
}
