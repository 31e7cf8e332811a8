using I76.Game.Shell.Garage3D;

namespace I76.Game.Shell;

/// <summary>The main menu over its background record: the ways into play, the bookmarks, the
/// options and the way out. Escape opens the options, as over any menu.</summary>
public sealed class MainMenuScreen : OverlayScreen
{
    protected override int Record => 1;

    protected override void Build()
    {
        int y = 140;
        void Row(string text, System.Action click) { Add(220, y, text, click); y += 26; }
        if (Shell.Install.IsNitro)
            Row("Scenarios", () => Shell.Go(new ScenarioScreen()));
        else
        {
            Row("New Trip", () => { Shell.Trip.New(); PlayTrip(); });
            // A trip under way goes on from its own mission, in the car it kept.
            if (Shell.Trip.Mission > 1) Row("Continue Trip", PlayTrip);
        }
        Row("Melee", () => Shell.Go(new MeleeScreen { Mode = 0 }));
        Row("Multiplayer", () => Shell.Go(new MeleeScreen { Mode = 2 }));
        if (!Shell.Install.IsNitro) Row("Load Bookmark", () => Shell.Overlay(new LoadBookmarkScreen()));
        Row("Options", () => Shell.Overlay(new OptionsScreen()));
        Row("Exit", () => Shell.Overlay(new ExitScreen()));
    }

    /// <summary>Each time the menu is drawn anew (entered, or shown again from under an overlay or a
    /// pop-up) it starts the garage's warm-up, which runs while the menu stays on screen.</summary>
    protected override void Redraw()
    {
        base.Redraw();
        // Start asks Wanted first.
        GarageWarmup.Start(Shell, this);
    }

    /// <summary>The trip's current mission, in the kept car or else the mission's stock car.</summary>
    private void PlayTrip()
        => Shell.LaunchTrip(Shell.Trip.Inventory(Shell) ?? Shell.Trip.StockCar(Shell, $"vppt{Shell.Trip.Mission:00}.vcf"));
}
