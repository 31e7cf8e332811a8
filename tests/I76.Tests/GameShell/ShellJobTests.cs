using Godot;
using I76.Game.Shell;
using I76.Sim.Trip;
using Xunit;

namespace I76.Tests.GameShell;

/// <summary>The jobs through the screens as a player reaches them: G3 the trip between missions, G4 the melee.</summary>
// The engine stand-in has one user folder for the process, so its tests run one at a time.
[Collection("engine stand-in")]
public sealed class ShellJobTests
{
    /// <summary>Where the 2D garage lists slot <paramref name="i"/> (GarageScreen: rows of 17 from y 57).</summary>
    static (int X, int Y) Slot(int i) => (30, 57 + 17 * i + 8);

    static void Type(ShellRig rig, string text, Key end)
    {
        foreach (char c in text)
            rig.Shell._Input(new InputEventKey { Pressed = true, Keycode = Key.A, Unicode = c });
        rig.Step();
        rig.Shell._Input(new InputEventKey { Pressed = true, Keycode = end });
        rig.Step();
    }

    [Fact]
    public void G3_WonMission_SalvageGarageFitRepairBookmark()
    {
        using var rig = new ShellRig();
        var vfs = rig.Vfs();
        string salvage = PartsDatabase.Build(vfs).Parts.First(p => p.Type == 7 && !p.IsEmpty).Stem;
        // The first mission was won with a worn gun and another gun left on the field; the van holds two of one special.
        var special = PartsDatabase.Build(vfs).ByStem("spc02")!;
        rig.TripCar(1, inv =>
        {
            inv.Nodes.First(n => n.Part.Stem == salvage).Health /= 2;
            inv.Nodes.AddRange([new PartNode(special, 0, PartState.Van), new PartNode(special, 0, PartState.Van)]);
        });
        rig.Start(new ShellLaunch("t01", GameKind.Trip, "vehscn.vcf"), MissionResult.Won, new TripResult(null!, [new SalvageItem(salvage)]));
        rig.Step(2);
        Assert.IsType<FieldSalvageScreen>(rig.Current);
        Assert.Equal(2, rig.Shell.Trip.Mission);

        // Leaving the field with nothing moved asks first (mission 2); yes goes to the garage.
        rig.Click(400, 459);
        Assert.IsType<ConfirmPopup>(rig.Current);
        rig.Click(393, 258);
        var garage = Assert.IsType<GarageScreen>(rig.Current);
        var inv = garage.Inventory;

        // Both into the special slots: the second leaves the first slot, so the car carries the special once.
        int sp = inv.Slots.FindIndex(s => s.Type == 12);
        rig.Click(Slot(sp).X, Slot(sp).Y);
        rig.Click(376, 40 + 47 + 8);
        rig.Click(Slot(sp + 1).X, Slot(sp + 1).Y);
        rig.Click(376, 40 + 47 + 17 + 8);
        Assert.Single(inv.Nodes, n => n.Part == special && n.State == PartState.Car);

        // Fit the other gun into the first weapon slot through the picker.
        int slot = inv.Slots.FindIndex(s => s.Type == PartsDatabase.TypeFront);
        var offered = inv.PickerParts(PartsDatabase.TypeFront).Where(n => ChassisRules.Accepts(inv.Slots[slot], n.Part)).ToList();
        var other = offered.Last();
        rig.Click(Slot(slot).X, Slot(slot).Y);
        Assert.IsType<PartPicker>(rig.Current);
        rig.Click(376, 40 + 47 + 17 * (offered.Count - 1) + 8);
        Assert.Same(other, inv.InSlot(slot));

        // The console queues the worn gun's repair within the budget: the weapons column sorts by
        // class, number and health, so it comes first.
        var worn = inv.Nodes.First(n => n.Part.Stem == salvage && n.State == PartState.Van);
        rig.Click(400, 418);
        Assert.IsType<InventoryPopup>(rig.Current);
        rig.Click(16 + 157 + 20, 96 + 49 + 2 + 8);
        rig.Click(384, 366);
        Assert.Contains(worn, inv.Repairs);
        Assert.IsType<GarageScreen>(rig.Current);

        // A bookmark keeps the car as it stands.
        rig.Click(560, 459);
        Assert.IsType<SaveBookmarkScreen>(rig.Current);
        Type(rig, "Kept", Key.Enter);
        var mark = Assert.Single(Bookmarks.Load().Entries);
        Assert.Equal(("Kept", 2), (mark.Name, mark.Mission));
        var kept = Bookmarks.ReadCar(mark.Stem, rig.Shell.Parts, rig.Shell.Vfs);
        Assert.Equal(other.Part.Id, kept.InSlot(slot)!.Part.Id);

        // Accept drives on to the next mission in this car.
        rig.Click(400, 459);
        Assert.Equal(("t02", GameKind.Trip), (rig.Launched!.Mission, rig.Launched.Kind));
        Assert.Equal(2, rig.Launched.TripStart!.Mission);
    }

    [Fact]
    public void G3_LoadBookmark_AndImportAnOriginalSave()
    {
        using var rig = new ShellRig();
        File.WriteAllBytes(Path.Combine(rig.Root, "savegame.dir"), OriginalSaves.Dir(("Old run", "save0", 3)));
        File.WriteAllBytes(Path.Combine(rig.Root, "save0.cmp"), OriginalSaves.Cmp(("Box gun", "gmlight.gdf", 7, 2, 30)));
        rig.Start();
        Assert.IsType<MainMenuScreen>(rig.Current);

        // Main menu, Load Bookmark, Import: the original save comes across as a bookmark.
        rig.Click(225, 222);
        Assert.IsType<LoadBookmarkScreen>(rig.Current);
        rig.Click(255, 425);
        Assert.IsType<ImportSavesScreen>(rig.Current);
        rig.Click(200, 190);
        rig.Click(332, 425);
        var mark = Assert.Single(Bookmarks.Load().Entries);
        Assert.Equal(("Old run", 3), (mark.Name, mark.Mission));

        // Loading it puts the trip at its mission, in its car, and on to the router.
        Assert.IsType<LoadBookmarkScreen>(rig.Current);
        rig.Click(200, 190);
        rig.Click(332, 425);
        Assert.Equal(3, rig.Shell.Trip.Mission);
        var gun = Assert.Single(rig.Shell.Trip.Inventory(rig.Shell).Nodes, n => n.Part.Stem == "gmlight.gdf");
        Assert.Equal((30, PartState.Van), (gun.Health, gun.State));

        // New Trip starts from scratch: mission 1 in the stock car, not the car the bookmark left.
        rig.Start();
        rig.Click(225, 144);
        Assert.Equal(1, rig.Launched!.TripStart!.Mission);
        Assert.DoesNotContain(rig.Shell.Trip.Inventory(rig.Shell).Nodes, n => n.Part.Stem == "gmlight.gdf" && n.Health == 30);
    }

    [Fact]
    public void G1_TheMainMenuIsDrawnAgainWhenItsFirstNoticeCloses()
    {
        using var rig = new ShellRig();
        I76.Game.Boot.RenderBackend.NoticeShown = false;
        rig.Start(settings: "renderer=\"Vulkan\"\n");
        rig.Click(318, 263);
        // The last of the six rows (y 275), which the notice covered, is there again.
        Assert.True(rig.Shell.Frame.Pixels.Slice(270 * ShellFrame.W, 16 * ShellFrame.W).ToArray().Distinct().Count() > 1);
        // F9's mission list, as the game lays it over the menu: a click on it is no click on the Melee row under it.
        rig.Shell.GetParent().AddChild(new Node { Name = "MissionList" });
        rig.Click(225, 170);
        Assert.IsType<MainMenuScreen>(rig.Current);
    }

    [Fact]
    public void G4_TheScenarioListOpensFromTheMainMenuOfANitroInstall()
    {
        using var rig = new ShellRig(nitro: true);
        rig.Start();
        rig.Click(225, 144);
        rig.Step(2);
        // Without the scenario data it reads, the screen goes straight back to the main menu.
        Assert.IsType<ScenarioScreen>(rig.Current);
        // The variant list's Done takes the marked row (its Delete acts on that row too).
        rig.Click(443, 426);
        Assert.IsType<ListPopup>(rig.Current);
        rig.Click(320, 343);
        Assert.IsType<ScenarioScreen>(rig.Current);
        // Melee's Start plays the install's .cbt arena (Nitro's list), in a car of nitcar.def.
        rig.Start();
        rig.Click(225, 170);
        rig.Click(85, 240);
        Assert.Equal("m05.cbt", rig.Launched?.Mission);
    }

    [Fact]
    public void G4_MeleeWithOwnCarAndChosenBotCars_ThenStandings()
    {
        using var rig = new ShellRig();
        rig.Start();
        rig.Click(225, 170);
        var melee = Assert.IsType<MeleeScreen>(rig.Current);
        var data = rig.Shell.Melee;
        int model = MeleeSetup.Load().Model, stock = data.Models[model].Variants.Count;

        // Car setup: the 3D chassis form. The fourth slot's list, its first part, a name of the
        // car's own in the title bar, Done and yes: a new variant, driven from here on.
        rig.Click(465, 114);
        Assert.IsType<I76.Game.Shell.Garage3D.Garage3DScreen>(rig.Current);
        // The armour form (at 8,352): FRONT armour's minus, REAR armour's plus, ten moved front to rear.
        var car = TripCar.FromVcf(rig.Shell.Vfs.Read(data.Vcf(model, MeleeSetup.Load().Variant)), null);
        rig.Click(8 + 105, 352 + 9);
        rig.Click(8 + 150, 352 + 3 * 17 + 9);
        rig.Click(30, 40 + 17 * 3 + 8);
        rig.Click(250, 48 + 5 + 8);
        rig.Click(30, 18);
        Type(rig, "Mine", Key.Enter);
        rig.Click(60, 445);
        Assert.IsType<ConfirmPopup>(rig.Current);
        rig.Click(393, 258);
        Assert.Same(melee, rig.Current);
        Assert.Equal(stock + 1, MeleeSetup.Load().Variant);
        Assert.Equal("StockMine", data.Models[model].Variants[stock]);
        var saved = TripCar.FromVcf(rig.Shell.Vfs.Read(data.Vcf(model, stock + 1)), null);
        Assert.Equal((car.Armour[0] - 10, car.Armour[3] + 10), (saved.Armour[0], saved.Armour[3]));

        // A.I. CARS: step the first seat from random to the first model, then Done.
        rig.Click(465, 138);
        Assert.IsType<BotCarsPopup>(rig.Current);
        rig.Click(BotCarsPopup.X + 252 + 5, 2 * 62 + 5);
        rig.Click(544 - 2 * 73 - 10 + 30, BotCarsPopup.Y + 62 + 25 + 4 + 10 + 8);
        Assert.IsType<MeleeScreen>(rig.Current);
        var chosen = MeleeSetup.Load().BotCars[0];
        Assert.NotEqual("", chosen);

        // The arena: stepped to the fifth of the game's own list, the one the tiny install has.
        for (int i = 0; i < 4; i++) rig.Click(265, 114);
        rig.Click(85, 240);
        var launched = rig.Launched!;
        Assert.Equal(("m05", GameKind.AutoMelee), (launched.Mission, launched.Kind));
        Assert.Equal(chosen, launched.Opponents![0].Car);

        // Back from the arena: the standings.
        rig.Start(launched, MissionResult.Won, melee: new MeleeResult("Unnamed", launched.Model, 0, 3, 300, true, 1500));
        Assert.IsType<StandingsScreen>(rig.Current);
    }
    [Fact]
    public void G4_NetworkGameOptionsRestrictionsTeamAndPassword_GoWithTheHostedGame()
    {
        // A game listed on the anet server the game is pointed at shows in the menu.
        using var server = new AnetStandIn.AnetListingServer();
        var sock = I76.Tests.Net.FindingTests.Socket(out var layer);
        using var lister = new I76.Net.Anet.AnetClient(new I76.Net.Anet.LiteNetAnetTransport(sock, layer), "127.0.0.1", server.Port, 18726);
        lister.Publish(I76.Tests.Net.FindingTests.Game("Listed"));
        using var rig = new ShellRig();
        rig.Start(settings: "hidden_content=true\nshare_maps=false\nhost_crosshair=true\n", anet: $"127.0.0.1:{server.Port}");
        rig.Click(225, 196);
        var melee = Assert.IsType<MeleeScreen>(rig.Current);
        Assert.True(I76.Tests.Net.Loop.Until(() => melee.GamesFound == 1, () => { sock.PollEvents(); lister.Update(); }, () => rig.Step()));

        // GAME OPTIONS: the fourth row turns team play on, the seventh invite-only; Done.
        rig.Click(465, 138);
        Assert.IsType<GameOptionsPopup>(rig.Current);
        rig.Click(400, 96 + 39 + 3 * 22 + 4);
        rig.Click(400, 96 + 39 + 6 * 22 + 4);
        rig.Click(450, 96 + 39 + 7 * 22 + 14 + 6 + 7 + 8);
        // RESTRICTIONS: "All Weapons", Done.
        rig.Click(465, 162);
        Assert.IsType<RestrictionsPopup>(rig.Current);
        rig.Click(34 + RestrictionChecklist.GridX[3] + 5, 25 + RestrictionChecklist.GridY[17] + 5);
        rig.Click(34 + 435, 25 + 408);
        // Team play gives the team button: the second team, Done.
        rig.Click(465, 186);
        Assert.IsType<TeamPopup>(rig.Current);
        rig.Click(191 + 60, 83 + 88);
        rig.Click(191 + 120, 83 + 294);
        rig.Click(465, 210);
        Assert.IsType<PasswordPopup>(rig.Current);
        Type(rig, "pw", Key.Enter);

        rig.Click(85, 240);
        var net = rig.Launched!.Net!;
        Assert.Equal(GameKind.Multiplayer, rig.Launched.Kind);
        Assert.Equal((true, 2, "pw", true), (net.TeamPlay, net.Team, net.Password, net.Restrictions.All));
        Assert.Equal((true, true, $"127.0.0.1:{server.Port}"), (net.InviteOnly, net.Hidden, net.ListOn));
        // The host's own saved choices go with it.
        Assert.Equal((false, true), (net.ShareMaps, net.Crosshair));
        sock.Stop();
    }
}
