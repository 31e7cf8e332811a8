using Godot;
using I76.Game.Shell;
using I76.Sim.Trip;
using Xunit;

namespace I76.Tests.GameShell;

/// <summary>The rules the shell's jobs rest on: the repair console's undo, the restrictions popup, the melee car's
/// Done, the bookmarks file.</summary>
// The engine stand-in has one user folder for the process, so its tests run one at a time.
[Collection("engine stand-in")]
public sealed class ShellRuleTests
{
    static void Type(ShellRig rig, string text)
    {
        foreach (char c in text)
            rig.Shell._Input(new InputEventKey { Pressed = true, Keycode = Key.A, Unicode = c });
        rig.Step();
        rig.Shell._Input(new InputEventKey { Pressed = true, Keycode = Key.Enter });
        rig.Step();
    }

    [Fact]
    public void RepairConsole_ClickTogglesTheQueue_CancelUndoesIt()
    {
        using var rig = new ShellRig();
        rig.TripCar(2, inv => inv.Nodes.First(n => n.Part.Type == PartsDatabase.TypeEngine).Health = 10);
        rig.Start();
        var garage = new GarageScreen();
        rig.Shell.Go(garage);
        var engine = garage.Inventory.Nodes.First(n => n.Part.Type == PartsDatabase.TypeEngine);

        rig.Click(400, 418);
        rig.Click(46, 137);
        Assert.Contains(engine, garage.Inventory.Repairs);
        rig.Click(46, 137);
        Assert.DoesNotContain(engine, garage.Inventory.Repairs);
        rig.Click(46, 137);
        // Cancel walks the toggles back: the engine was not queued when the console opened.
        rig.Click(16 + 520, 96 + 270);
        Assert.DoesNotContain(engine, garage.Inventory.Repairs);
        Assert.Equal(PartState.Car, engine.State);
        Assert.Same(garage, rig.Current);
    }

    [Fact]
    public void Restrictions_DoneBuildsTheBan_CancelPutsTheChecksBack()
    {
        // The popup's art is Nitro's (its native bank 30; the base game's record 30 is a background).
        using var rig = new ShellRig(nitro: true);
        rig.Start();
        var list = new RestrictionChecklist(RestrictionChecklist.FromInstall(rig.Shell.Vfs, false));
        WeaponRestrictions? got = WeaponRestrictions.None;
        RestrictionsPopup Popup() => new()
        {
            Font = rig.Shell.Db.Font(71), List = list, Original = 0,
            ColumnX = RestrictionChecklist.GridX, RowY = RestrictionChecklist.GridY, Closed = w => got = w,
        };
        // "All Weapons" sits at column 3, row 17 of the grid; the popup's corner is (34, 25).
        (int X, int Y) all = (34 + RestrictionChecklist.GridX[3] + 5, 25 + RestrictionChecklist.GridY[17] + 5);

        rig.Shell.Modal(Popup());
        rig.Click(all.X, all.Y);
        rig.Click(34 + 500, 25 + 408);
        Assert.Null(got);
        Assert.DoesNotContain(true, list.Checked);

        rig.Shell.Modal(Popup());
        rig.Click(all.X, all.Y);
        rig.Click(34 + 435, 25 + 408);
        Assert.True(got!.All);
        Assert.False(rig.Shell.ModalOpen);
    }

    [Fact]
    public void ConfirmPopup_AnsweredLeavesNoShadowBehind()
    {
        using var rig = new ShellRig();
        rig.Start();
        var before = rig.Shell.Frame.Pixels.ToArray();
        rig.Shell.Modal(new ConfirmPopup { Lines = ["Sure?"], Answer = _ => { } });
        rig.Step();
        rig.Click(440, 258);
        // Its right shadow strip (x 525-530, y 136-355) is gone.
        for (int y = 136; y < 356; y++)
            Assert.Equal(before[(y * ShellFrame.W + 525)..(y * ShellFrame.W + 531)], rig.Shell.Frame.Pixels.Slice(y * ShellFrame.W + 525, 6).ToArray());
    }

    [Fact]
    public void MeleeCar_RenamedAndDone_IsSavedAsANewVariant()
    {
        using var rig = new ShellRig();
        rig.Start(settings: "garage_3d=false\n");
        rig.Click(225, 170);
        var melee = Assert.IsType<MeleeScreen>(rig.Current);
        var data = rig.Shell.Melee;
        int model = MeleeSetup.Load().Model, stock = data.Models[model].Variants.Count;

        rig.Click(465, 114);
        var garage = Assert.IsType<GarageScreen>(rig.Current);
        // A special picked for a second slot leaves the first: the car carries it once.
        int first = garage.Inventory.Slots.FindIndex(s => s.Type == 12);
        foreach (int slot in new[] { first, first + 1 }) { rig.Click(30, 57 + 17 * slot + 8); rig.Click(376, 40 + 47 + 17 + 8); }
        Assert.Single(garage.Inventory.Nodes, n => n.Part.Type == 13);
        // Under a stock name, Done asks for a name of its own first.
        rig.Click(30, 44);
        Type(rig, "Mine");
        rig.Click(400, 459);
        Assert.IsType<ConfirmPopup>(rig.Current);
        rig.Click(393, 258);

        Assert.Same(melee, rig.Current);
        Assert.Equal(stock + 1, MeleeSetup.Load().Variant);
        Assert.Equal("StockMine", data.Models[model].Variants[stock]);
        Assert.True(File.Exists(Path.Combine(rig.User, "addon", data.Vcf(model, stock + 1))));
    }

    [Fact]
    public void Bookmarks_RoundTripTheirEntriesAndCars()
    {
        using var rig = new ShellRig();
        rig.TripCar(4);
        rig.Start();
        var car = rig.Shell.Trip.Inventory(rig.Shell);
        var marks = new Bookmarks();
        marks.Entries.Add(new Bookmarks.Entry(4, "Before the dam", marks.NextStem(), 1, NoSalvage: true));
        marks.Entries.Add(new Bookmarks.Entry(5, "Checkpoint", marks.NextStem(), 0, false, Checkpoint: true));
        Bookmarks.WriteCar(marks.Entries[0].Stem, car.Save());
        marks.Save();

        var back = Bookmarks.Load();
        Assert.Equal(marks.Entries, back.Entries);
        Assert.Equal(("save000", "save001", "save002"), (back.Entries[0].Stem, back.Entries[1].Stem, back.NextStem()));
        // State 1 is a bookmark one scene on.
        Assert.Equal(5, back.Entries[0].Scene);
        Assert.Equal(car.Save(), Bookmarks.ReadCar("save000", rig.Shell.Parts, rig.Shell.Vfs).Save());
        Assert.Null(Bookmarks.ReadCar("save001", rig.Shell.Parts, rig.Shell.Vfs));
    }
}
