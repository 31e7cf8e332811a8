using System.Linq;
using Godot;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Game.Shell;

/// <summary>
/// The 2D garage. The car's slots are listed with the part each holds; clicking a slot opens the
/// picker of the parts that fit it. On a trip the parts come from the van, the console (CONSOLE2)
/// queues repairs within the budget, and Accept checks the car and drives on to the next mission.
/// Opened for a melee car (<see cref="Melee"/>) the parts come from the catalogue, the top row
/// takes the car's name, and Done saves the car as a variant.
/// </summary>
public sealed class GarageScreen : GarageBase, IChassisForm
{
    public MeleeChassis? Melee { get; init; }
    public TripInventory Inventory => Inv;

    private ChassisModel? _chassis;
    private MeleeData? _data;
    private bool _naming;
    private string _name = "";

    private const int Record = 5;
    /// <summary>The slot rows: one of <see cref="GarageBase.P"/> pixels per slot, the label then the part.</summary>
    private const int SlotX = 24, SlotY = 57, SlotW = 290, PartX = 114, Rows = 22;
    private static readonly (int X0, int X1, int Y0, int Y1) NameRow = (23, 315, 36, 53);
    private static readonly (int X0, int X1, int Y0, int Y1) Console = (331, 471, 410, 427);
    private static readonly (int X0, int X1, int Y0, int Y1) Catalogue = (490, 631, 410, 427);
    private static readonly (int X0, int X1, int Y0, int Y1) Accept = (331, 471, 452, 467);
    private static readonly (int X0, int X1, int Y0, int Y1) Bookmark = (490, 631, 450, 469);

    public override bool EscapeOpensOptions => Melee is null;
    public override bool TextEditing => _naming;
    public override void StopEditing() { _naming = false; _chassis!.Rename(_name); DrawName(); }

    public override void Enter()
    {
        // Coming back from the catalogue keeps the car being worked on.
        if (Inv is null)
        {
            if (Melee is { } mc)
            {
                (_data, _chassis) = OpenMelee(Shell, mc);
                Setup(_chassis.Inv);
            }
            else
            {
                Setup();
                Shell.Trip.GarageVisited = true;
            }
        }
        Repaint();
    }

    public override void Repaint()
    {
        Frame.LoadBackground(Shell.Db, Record);
        DrawName();
        for (int i = 0; i < Inv.Slots.Count && i < Rows; i++)
        {
            int y = SlotY + i * P;
            Text(F47, SlotX, y, Inv.Slots[i].Label);
            if (Inv.InSlot(i) is { } n) Entry(n, PartX, y, false);
        }
        Text(F47, Accept.X0 + 4, Accept.Y0 + 2, Melee is null ? "Accept" : "Done");
        Text(F47, Bookmark.X0 + 4, Bookmark.Y0 + 2, Melee is null ? "Bookmark" : "Cancel");
        Text(F47, Catalogue.X0 + 4, Catalogue.Y0 + 2, "Catalogue");
        Text(F47, Console.X0 + 4, Console.Y0 - 2 * P, $"Weight {Inv.Weight()}");
        if (Melee is null)
        {
            var (spent, _) = Inv.RepairTotal();
            Text(F47, Console.X0 + 4, Console.Y0 - P, $"Repairs {spent}/{TripInventory.RepairBudget}");
            Text(F47, Console.X0 + 4, Console.Y0 + 2, "Repair");
        }
    }

    /// <summary>The top row: the car's make, or a melee car's own name while it is typed.</summary>
    private void DrawName()
    {
        Frame.Restore(NameRow.X0, NameRow.Y0, NameRow.X1 - NameRow.X0, NameRow.Y1 - NameRow.Y0);
        Text(F47, NameRow.X0 + 2, NameRow.Y0 + 2, Melee is null ? Inv.MakeModel : _naming ? _name + "_" : Inv.Car.Variant);
    }

    /// <summary>One part as the garage lists it: its wear stroke, then its name after the
    /// state's mark when <paramref name="legend"/> is set.</summary>
    public void Entry(PartNode n, int x, int y, bool legend)
    {
        Stroke(n, x, y);
        Text(F45, x, y, (legend ? Legend(n) : "") + n.Part.Id);
    }

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var r = new List<PadRegion> { PadRegion.Of(Accept), PadRegion.Of(Bookmark), PadRegion.Of(Catalogue) };
            if (Melee is null) r.Add(PadRegion.Of(Console));
            else r.Add(PadRegion.Of(NameRow));
            for (int i = 0; i < Inv.Slots.Count && i < Rows; i++) r.Add(PadRegion.Of(SlotX, SlotY + i * P, SlotW, P));
            return r;
        }
    }

    public override void Tick()
    {
        if (_naming)
        {
            if (Typing.Edit(Shell, ref _name, 15)) StopEditing();
            else DrawName();
            return;
        }
        if (Melee is not null && Shell.Keys.Contains(Key.Escape)) { CancelMelee(); return; }
        if (!Shell.Clicked) return;
        var m = Shell.Mouse;
        if (In(m, Accept)) { Shell.Sound(Sfx.Select); Done(); return; }
        if (In(m, Bookmark))
        {
            Shell.Sound(Sfx.Select);
            if (Melee is null) SaveBookmark();
            else CancelMelee();
            return;
        }
        if (In(m, Catalogue)) { Shell.Sound(Sfx.Select); Shell.Go(new PartsCatalogScreen { Back = this }); return; }
        if (Melee is null && In(m, Console)) { Shell.Sound(Sfx.Select); Shell.Modal(new InventoryPopup { Owner = this }); return; }
        if (Melee is not null && In(m, NameRow)) { _name = Inv.Car.Variant; _naming = true; DrawName(); return; }
        int row = (m.Y - SlotY) / P;
        if (m.X > SlotX && m.X < SlotX + SlotW && m.Y >= SlotY && row < Math.Min(Rows, Inv.Slots.Count)) Pick(row);
    }

    /// <summary>Opens the picker for one slot: the catalogue's parts for a melee car, else the
    /// trip's own parts that the slot takes.</summary>
    private void Pick(int slot)
    {
        var s = Inv.Slots[slot];
        var items = _chassis is not null
            ? _chassis.CatalogueFor(slot)
            : Inv.PickerParts(s.Type).Where(n => ChassisRules.Accepts(s, n.Part)).ToList();
        Shell.Sound(Sfx.Select);
        Shell.Modal(new PartPicker
        {
            Sprite = 9, X = 330, Y = 40, Visible = 9, RowAt = new(15, 48),
            List = (16, 158, 47, 198), Up = (18, 36, 12, 25), Down = (18, 36, 204, 217), Cancel = (89, 158, 209, 225),
            Items = items, Owner = this,
            Picked = n => Fit(slot, n),
        });
    }

    private void Fit(int slot, PartNode n)
    {
        // A special goes on once: picked again, it leaves the special slot it was in.
        var specials = Enumerable.Range(0, Inv.Slots.Count).Where(i => Inv.Slots[i].Type == 12);
        if (_chassis is null) Inv.Install(slot, n, sameName: specials);
        // A melee wheel goes on both corners of its axle.
        else if (AxleOf(_chassis, slot) is { } axle) _chassis.FitAxle(axle, n.Part);
        else _chassis.Fit(slot, n.Part, specials);
        Repaint();
    }

    private void Done()
    {
        if (Melee is not { } mc)
        {
            // The car must drive before the next mission starts; the queued repairs are done
            // while it does (TripInventory.MissionWon).
            if (Inv.Validate(Shell.UnlimTurrets) is int fault) { Notice(fault); return; }
            Shell.Trip.Save();
            Shell.LaunchTrip(Inv);
            return;
        }
        MeleeDone(Shell, _chassis!, _data!, mc, n => Notice(n), Repaint);
    }

    /// <summary>A melee car's menu data and its chassis, from the car the form was opened on.</summary>
    internal static (MeleeData, ChassisModel) OpenMelee(Shell shell, MeleeChassis mc)
    {
        var data = mc.Data ?? shell.Melee;
        var vfs = shell.Vfs;
        var car = TripCar.FromVcf(vfs.Read(data.Vcf(mc.Model, mc.Variant)), n => VehicleFactory.EngineCompId(vfs, n));
        return (data, new ChassisModel(car, shell.Parts, vfs, shell.Install.IsNitro, shell.Settings.HiddenContent,
            data.Colours(mc.Model, mc.Variant)) { UnlimTurrets = shell.UnlimTurrets });
    }

    /// <summary>The axle whose corner the slot is, or null for a slot that is no wheel's.</summary>
    internal static Axle? AxleOf(ChassisModel chassis, int slot) =>
        new[] { Axle.Front, Axle.Middle, Axle.Rear }.Where(a => chassis.WheelSlots(a).Contains(slot)).Select(a => (Axle?)a).FirstOrDefault();

    /// <summary>Done on a melee car, as <see cref="ChassisModel.PlanDone"/> lays it out: a car that
    /// can't drive or still needs a name of its own gets its notice, an unchanged one goes back as it
    /// was, a changed one is saved as a variant once the player says so.</summary>
    internal static void MeleeDone(Shell shell, ChassisModel chassis, MeleeData data, MeleeChassis mc,
        Action<int> notice, Action repaint)
    {
        var model = data.Models[mc.Model];
        var plan = chassis.PlanDone(mc.Variant, model.Variants, model.Base);
        switch (plan.Kind)
        {
            case ChassisRules.DoneKind.Invalid:
            case ChassisRules.DoneKind.NeedsName:
                notice(plan.Notice);
                return;
            case ChassisRules.DoneKind.Unchanged:
                mc.Done(mc.Variant);
                return;
            default:
                shell.Modal(new ConfirmPopup
                {
                    Lines = [plan.Kind == ChassisRules.DoneKind.AskOverwrite ? "Save over this car?" : "Save as a new car?"],
                    Answer = yes =>
                    {
                        if (!yes) { repaint(); return; }
                        data.SaveVariant(mc.Model, plan.Save, chassis.VariantFile(), chassis.Inv.Car.Variant, chassis.ColoursToSave, true);
                        mc.Done(plan.Save);
                    },
                });
                return;
        }
    }

    public void CancelMelee() => Melee?.Cancel();
}
