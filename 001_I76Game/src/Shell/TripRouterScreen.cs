using I76.Formats.Input;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// GRT042's choice over the previous trip's outcome, resolved from world state:
///
/// <code>
///   if (cur mission == 17) -> 0 (auto stock car)
///   else if (play-opts bit1) -> 29 (trust disabled)
///   else if (cur mission == 13) -> 31 (miscalibrated)
///   else if (${co000000}() == NULL) stockcar(dname(cur mission)); -> 32 (field salvage)
///</code>
/// </summary>
public sealed class TripRouterScreen : TripScreen
{
    public override void Enter() { }

    public override void Tick()
    {
        // The order is the routing rule: mission 17 wins over the play-options bit, and the bit
        // wins over mission 13, so mission 13 with bit 2 set shows record 29, not 31.
        int m = Shell.Trip.Mission;
        if (m == 17) { Shell.Go(new ChooseVehicleScreen()); return; }
        if ((Shell.Settings.PlayOptions & 2) != 0) { Shell.Go(new NoRepairScreen { Record = 29 }); return; }
        if (m == 13) { Shell.Go(new NoRepairScreen { Record = 31 }); return; }
        // Salvage always follows; a stock car is made first only when nothing was kept, so the
        // salvage screen never starts from a null inventory.
        if (Shell.Trip.Inventory(Shell) is null)  // nothing kept: only nothing left at all puts you in a stock car
            Shell.Trip.StockCar(Shell, $"vppt{m:00}.vcf");
        Shell.Go(new FieldSalvageScreen());
    }
}

/// <summary>
/// GRT003C and GRT003D - Mechanic No Repair and Trust Disabled.
/// The art is shared; the record picks the background shown.
/// </summary>
public sealed class NoRepairScreen : TripScreen
{
    public required int Record { get; init; }

    /// <summary>
    /// Record 31 with play-options bit1 clear: the player wakes up in whatever was kept.
    /// </summary>
    private bool Unconscious =>
        Record == 31 && (Shell.Settings.PlayOptions & 2) == 0;

    public override void Enter()
    {
        // Only record 31 with bit 2 clear builds an inventory here; record 29 just shows its
        // background.
        if (Unconscious)
        {
            // If nothing was kept, you get the mission's stock car.
            TripInventory? keep = Shell.Trip.Inventory(Shell);
            // The stock car file comes from the mission number padded to two digits, so mission 5
            // loads vppt05.vcf.
            keep ??= Shell.Trip.StockCar(Shell, $"vppt{Shell.Trip.Mission:00}.vcf");
            keep.WakeUp(Shell.Parts);
        }

        Repaint();
    }

    public override void Repaint() => Frame.LoadBackground(Shell.Db, Record, true);

    private void NextMission()
    { if (Unconscious)
        {
            TripInventory? keep = Shell.Trip.Inventory(Shell);
            // A kept inventory is launched as is; any other case falls through to the stock
            // launch.
            if (keep is not null) { Shell.LaunchTrip(keep); return; }
        }

        LaunchStock();
    }

    public override IReadOnlyList<PadRegion> PadRegions => new[]
    {
        PadRegion.Of((182, 296, 273, 291)),
        PadRegion.Of((308, 447, 273, 291)),
    };
    public override void Tick()
    {
        if (!Shell.Clicked) return;
        var m = Shell.Mouse;
        // These rectangles must match PadRegions above, or pad and mouse input would hit different
        // buttons.
        if (In(m, 182, 296, 273, 291))
        { Shell.Sound(82);
            NextMission();
        }
        else if (In(m, 308, 447, 273, 291))
        { Shell.Sound(82);
            SaveBookmark();
        }
    }
}

/// <summary>
/// GRT007 - Choose Vehicle.
/// </summary>
public sealed class ChooseVehicleScreen : TripScreen
{
    private I76.Formats.Shell.SpriteBank _bank = null!;

    public override void Enter() { _bank = Shell.Db.Bank(64); Repaint(); }
    public override void Repaint() { Frame.LoadBackground(Shell.Db, 27, true); _hot = -1; }
    public override bool HoverShows => true;

    /// <summary>
    /// American Heli (23,57,60,79) has no hover - vehicle[7].has_press_pic = 0 in GRT007.r.
    /// </summary>
    private static readonly (int X, int Y, int W, int H, int Sprite, int RX, int RY, string File)[] Cars =
    {
        (8, 198, 195, 294, 0, 8, 195, "vcgcourf.vcf"), (191, 386, 195, 305, 1, 191, 195, "vgoonf.vcf"),
        (304, 590, 160, 282, 2, 304, 160, "vstankf.vcf"), (23, 57, 60, 79, -1, 0, 0, "vhelif.vcf"),
    };
    public override IReadOnlyList<PadRegion> PadRegions =>
        Cars.Select(c => PadRegion.Of((c.X, c.Y, c.W, c.H))).ToArray();

    private int _hot = -1;

    public override void Tick()
    {
        var m = Shell.Mouse;
        // FindIndex gives -1 when the mouse is over no car, which clears the hover.
        int hot = Array.FindIndex(Cars, c => In(m, c.X, c.Y, c.W, c.H));
        if (hot != _hot)
        { // hover plays no sound
            // The old highlight is restored before _hot moves on, since afterwards the previous
            // index is gone.
            if (_hot >= 0 && Cars[_hot].Sprite >= 0 && _bank[Cars[_hot].Sprite] is { } old)
                Frame.Restore(Cars[_hot].RX, Cars[_hot].RY, old.Width, old.Height);
            _hot = hot;
            // The helicopter's sprite of -1 means hovering it leaves the screen unchanged.
            if (_hot >= 0 && Cars[_hot].Sprite >= 0)
                Frame.Blit(_bank[Cars[_hot].Sprite], Cars[_hot].RX, Cars[_hot].RY);
        }

        // The click uses this frame's hit, so it works even when the hover state did not change.
        if (Shell.Clicked && hot >= 0)
        {
            var f = Shell.Trip.StockCar(Shell, Cars[hot].File);
            Shell.LaunchTrip(f);
        }
    }
}
