using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Game.Assets;
using I76.Game.Boot;
using I76.Game.Sim;
using I76.Sim.Session;
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Game.Shell;

/// <summary>The Options menu (record 6). The first five rows open their
/// screens; Credits and Exit open theirs; Done closes the menu.</summary>
public sealed class OptionsScreen : OverlayScreen
{
    protected override int Record => 6;

    public override void Enter()
    {
        Shell.ReloadSettings();       // reset to what is saved
        Shell.StopVoice();            // no voice plays under the menu
        base.Enter();
        Shell.Sound(Sfx.Select);
    }

    protected override void Build()
    {
        var trip = Shell.InTrip;
        // Over the main menu; Switch Game also needs another game to switch to.
        var fresh = Shell.Underneath is MainMenuScreen;
        if (Shell.Install.IsNitro)
        {
            Add(202, 119, "Play Options", () => Shell.Overlay(new PlayOptionsScreen()));
            Add(202, 142, "Graphic Detail", () => Shell.Overlay(new GraphicsScreen()));
            Add(202, 165, "Audio Control", () => Shell.Overlay(new AudioScreen()));
            Add(202, 211, "Control Configuration", () => Shell.Overlay(new ControlsScreen()));
            Add(202, 234, "Mouse Options", () => Shell.Overlay(new MouseOptionsScreen()));
            Add(202, 280, "Credits", () => Shell.Overlay(new CreditsScreen { FromOptions = true }));
            if (fresh && GameChooser.SwitchAvailable) Add(202, 303, "Switch Game", () => Shell.SwitchGame());
            Add(202, 326, "Exit Interstate '76", () => Shell.Overlay(new ExitScreen()));
            Add(402, 438, () => "Done", () => Shell.Overlay(null), Small);
            return;
        }
        if (trip || fresh)
            Add(202, 119, "Play Options", () => Shell.Overlay(new PlayOptionsScreen()));
        Add(202, 142, "Graphic Detail", () => Shell.Overlay(new GraphicsScreen()));
        Add(202, 165, "Audio Control", () => Shell.Overlay(new AudioScreen()));
        Add(202, 211, "Control Configuration", () => Shell.Overlay(new ControlsScreen()));
        Add(202, 234, "Mouse Options", () => Shell.Overlay(new MouseOptionsScreen()));
        Add(202, 280, "Load Bookmark", () => Shell.Overlay(new LoadBookmarkScreen()));
        if (trip) Add(202, 303, "Save Bookmark", () => Shell.Overlay(new SaveBookmarkScreen()));
        Add(202, 349, "Credits", () => Shell.Overlay(new CreditsScreen { FromOptions = true }));
        if (fresh && GameChooser.SwitchAvailable) Add(202, 372, "Switch Game", () => Shell.SwitchGame());
        Add(202, 395, "Exit Interstate '76", () => Shell.Overlay(new ExitScreen()));
        if (trip) Add(202, 418, "Exit\tTrip".Replace('\t', ' '), () => { Shell.Overlay(null); Shell.Go(new MainMenuScreen()); });
        Add(402, 438, () => "Done", () => Shell.Overlay(null), Small);
    }

    protected override void Escape() => Shell.Overlay(null);      // Esc is Done
}

/// <summary>A menu whose middle rows scroll by wheel, keys and pad, while the
/// rows outside the list (Done / Cancel) stay where they are.</summary>
public abstract class ScrollingOverlayScreen : OverlayScreen
{
    protected readonly ScrollRows<Item> List = new();

    /// <summary>Registers a row on its list slot, so it moves with the scroll.</summary>
    protected Item Listed(Item it, int slot, int dy = 0) => List.Add(it, slot, dy);

    /// <summary>Places the listed rows for the current scroll, hiding those
    /// off the list, then the lines that follow them, then the row pass.</summary>
    protected override void Redraw()
    {
        // Positions come from the scroll on every redraw, so a row's own Y is only meaningful
        // after Layout has run.
        foreach (var (it, y, shown) in List.Layout()) { it.Y = y; it.Hidden = !shown; }
        PrepareLines();
        base.Redraw();
    }

    protected virtual void PrepareLines() { }

    /// <summary>
    /// Only the sign is used, so a fast wheel that reports several rows still moves the list by
    /// one.
    /// </summary>
    protected override bool Wheeled(int rows)
        => List.ScrollBy(Math.Sign(rows));   // one row per notch, whatever the size

    public override void Tick()
    {
        var keys = Shell.Keys;
        int by = List.KeyStep(keys.Contains(Key.Up), keys.Contains(Key.Down), keys.Contains(Key.Pageup), keys.Contains(Key.Pagedown));
        // A key scroll is taken before the base tick so the same frame's activation sees the new
        // row positions.
        bool key = by != 0 && List.ScrollBy(by);
        base.Tick();   // wheel, mouse, pad, activation
        // The redraw is skipped when activation has moved to another screen, so a key scroll never
        // paints over the screen that replaced this one.
        if (key && Shell.Current == this) Redraw();
    }

    /// <summary>
    /// Only rows with a click, a width and not hidden get a pad region; listed rows also get an
    /// edge handler that scrolls the list when the pad moves past the first or last shown line.
    /// </summary>
    public override IReadOnlyList<PadRegion> PadRegions =>
        [
            .. from i in Items
               where i.Click != null && i.W > 0 && !i.Hidden
               select PadRegion.Of(i.X, i.Y, i.W, i.H,
                   List.SlotOf(i) < 0 ? null : d =>
                   {
                       int @by = List.EdgeStep(i, d);
                       return @by != 0 && ScrollThenDraw(@by);
                   }),
        ];

    /// <summary>A pad move past the list's edge scrolls it and redraws; false
    /// when the list did not move.</summary>
    private bool ScrollThenDraw(int by)
    {
        if (!List.ScrollBy(by)) return false;
        Redraw();
        return true;
    }

    /// <summary>The scroll marker at MarkX, with an arrow above or below
    /// where the list goes on.</summary>
    protected override void DrawExtra()
    {
        var m = List.Mark();
        // Mark gives nothing when there is no marker to draw, and then nothing is drawn.
        if (m is not var (markY, markH, scanY, scanH, above, below)) return;
        int x = MarkX;
        Frame.Fill(x + 2, markY, 1, markH, 200);    // the column
        Frame.Fill(x, scanY, 5, scanH, 200);        // the marker
        for (int d = 0; d < 4; d++)
        {
            // Each of the four lines widens by two pixels, 1, 3, 5 then 7 wide, centred on the
            // column at x + 2; the arrow below runs the same widths in reverse so it points down.
            if (above) Frame.Fill(x + 2 - d, markY - 7 + d, 1 + 2 * d, 1, 200);                // the arrow above
            if (below) Frame.Fill(x + 2 - (3 - d), markY + markH + 3 + d, 1 + 2 * (3 - d), 1, 200);
        }
    }

    /// <summary>The x of the scroll marker.</summary>
    protected abstract int MarkX { get; }
}

/// <summary>The Play Options menu (record 10), a ScrollingOverlayScreen. The
/// difficulty checks flip bits in PlayOptions; Difficulty Level cycles; the
/// port rows cycle or toggle their settings. Done keeps, Cancel rolls back.</summary>
public sealed class PlayOptionsScreen : ScrollingOverlayScreen
{
    private static readonly (string Label, int Bit)[] Checks =
    [
        ("Arcade Phys.", 1), ("No Salv. Manag.", 2), ("Unlim. Ammo", 4),
        ("Unlim. Armor", 8), ("Unlim. Chas. Rein.", 16), ("Unlim. Wiper Fluid", 32),
    ];
    private static readonly string[] Levels = ["Wimp", "Champion", "Badass"];
    public const string Difficulty = "Difficulty Level";
    /// <summary>The row that skips the intro movies.</summary>
    public const string SkipIntroRow = "Skip Intro Movies";
    /// <summary>The port's rows, after Difficulty Level in the scroll list.</summary>
    public static readonly string[] PortRows =
    [
        "Hidden Wpns & Cars", "Modern Physics", "Simulation Rate", "Checkpoints",
        "Force Feedback", "Auto Reverse", "Map Downloads", "Unlim. Turrets",
        "CB Voice", "Check for Updates", "Chase Crosshair", "Rumble",
        "Rumble Strength",
        "Load During Briefing", "Turrets",
        "Keyboard Steering Assist",
        SkipIntroRow,
    ];
    /// <summary>
    /// Both modes get the same list top of 139 and 13 shown lines; the flag has no effect on the
    /// result.
    /// </summary>
    public static (int Lines, int Shown) ListLines(bool nitro) => (139, 13);
    public static string[] ListRows(bool nitro) =>
        [.. from c in Checks where !nitro || (c.Bit & 33) != 0 select c.Label,
            Difficulty, .. PortRows];

    private readonly HashSet<int> _checks = [];
    private int _savedFlags;
    private RumbleMode _savedRumble;
    private int _savedRumbleStrength;
    private bool _savedSteering, _savedAutoReverse, _savedModern, _savedForce, _savedCheckpoints, _savedHidden, _savedTurrets, _savedCb, _savedUpdate, _savedCrosshair, _savedBriefing, _savedTurrets1997, _savedSkipIntro;
    private int _savedRate, _savedDownloads;
    protected override int Record => 10;
    protected override int MarkX => 458;

    private static int NextRate(int hz)
    {
        var rates = SimRate.Offered;
        int i = Array.FindIndex(rates, r => r.Label == hz);
        // An unknown rate gives index -1, so the cycle restarts at the first offered rate.
        return rates[(i + 1) % rates.Length].Label;
    }

    protected override void Build()
    {
        var s = Shell.Settings;
        // The snapshot is taken on every build, so Cancel rolls back to the values held when this
        // screen was built.
        _savedFlags = s.PlayOptions;
        _savedAutoReverse = s.AutoReverse;
        _savedModern = s.ModernPhysics;
        _savedForce = s.ForceFeedback;
        _savedCheckpoints = s.Checkpoints;
        _savedRate = s.SimRate;
        _savedDownloads = s.MapDownloads;
        _savedHidden = s.HiddenContent;
        _savedTurrets = s.UnlimTurrets;
        _savedCb = s.CbVoice;
        _savedUpdate = s.UpdateCheck;
        _savedCrosshair = s.ChaseCrosshair;
        _savedRumble = s.RumbleMode;
        _savedRumbleStrength = s.RumbleStrength;
        _savedBriefing = s.BriefingWhileLoading;
        _savedTurrets1997 = s.Turrets1997;
        _savedSteering = s.AssistedSteering;
        _savedSkipIntro = s.SkipIntro;
        bool nitro = Shell.Install.IsNitro;
        (List.Top, List.Shown) = ListLines(nitro);
        int slot = 0;
        foreach (var (label, bit) in Checks)            // the rows + their checks
        {
            // Same filter as ListRows: 33 keeps only Arcade Phys. and Unlim. Wiper Fluid in Nitro.
            if (nitro && (bit & 33) == 0) continue;
            // Slots with a check box are recorded so PrepareLines can draw the box back on just
            // those lines.
            _checks.Add(slot);
            Listed(Add(222, 0, label), slot);
            // The click flips only this bit with XOR; dy 1 keeps the box on the row's slot, drawn
            // after its label.
            Listed(Add(205, 0, () => Check((s.PlayOptions & bit) != 0), () => s.PlayOptions ^= bit, Small, 200, 12), slot, 1);
            slot++;
        }
        Listed(Add(222, 0, Difficulty), slot);
        // Cycles 0, 1, 2 and back to 0; any value above 2 also returns to 0.
        Listed(Add(205, 0, () => "", () => s.Difficulty = s.Difficulty >= 2 ? 0 : s.Difficulty + 1, Small, 300, 12), slot, 1);
        // Clamped so an out-of-range saved difficulty still shows a label instead of throwing.
        Listed(Add(398, 0, () => Levels[Math.Clamp(s.Difficulty, 0, 2)]), slot, 2);
        slot++;
        void Toggle(string label, Func<bool> get, Action flip)    // the port rows' uniform shape
        {
            _checks.Add(slot);
            Listed(Add(222, 0, label), slot);
            Listed(Add(205, 0, () => Check(get()), flip, Small, 200, 12), slot, 1);
            slot++;
        }
        void Cycle(string label, Action click, Func<string> value)  // a click row, value on the right
        {
            Listed(Add(222, 0, label), slot);
            Listed(Add(205, 0, () => "", click, Small, 300, 12), slot, 1);
            Listed(Add(398, 0, value), slot, 2);
            slot++;
        }
        Toggle(PortRows[0], () => s.HiddenContent, () => s.HiddenContent = !s.HiddenContent);
        Toggle(PortRows[1], () => s.ModernPhysics, () => s.ModernPhysics = !s.ModernPhysics);
        Cycle(PortRows[2], () => { s.SimRate = NextRate(s.SimRate); WarnRate(); }, () => $"{s.SimRate} Hz");
        Toggle(PortRows[3], () => s.Checkpoints, () => s.Checkpoints = !s.Checkpoints);
        Toggle(PortRows[4], () => s.ForceFeedback, () => s.ForceFeedback = !s.ForceFeedback);
        Toggle(PortRows[5], () => s.AutoReverse, () => s.AutoReverse = !s.AutoReverse);
        Cycle(PortRows[6], () => s.MapDownloads = (s.MapDownloads + 1) % 3,
            () => ShellSettings.MapDownloadNames[Math.Clamp(s.MapDownloads, 0, 2)]);
        Toggle(PortRows[7], () => s.UnlimTurrets, () => s.UnlimTurrets = !s.UnlimTurrets);
        Toggle(PortRows[8], () => s.CbVoice, () => s.CbVoice = !s.CbVoice);
        Toggle(PortRows[9], () => s.UpdateCheck, () => s.UpdateCheck = !s.UpdateCheck);
        Toggle(PortRows[10], () => s.ChaseCrosshair, () => s.ChaseCrosshair = !s.ChaseCrosshair);
        Cycle(PortRows[11], () => s.RumbleMode = (RumbleMode)((int)(s.RumbleMode + 1) % 3), () => s.RumbleMode.ToString());
        Cycle(PortRows[12], () => s.RumbleStrength = RumbleStrength.Next(s.RumbleStrength),
            () => s.RumbleStrength + " %");
        // The two loading-wait options.
        Toggle(PortRows[13], () => s.BriefingWhileLoading, () => s.BriefingWhileLoading = !s.BriefingWhileLoading);
        Cycle(PortRows[14], () => s.Turrets1997 = !s.Turrets1997, () => HostFormArt.TurretsShort(s.Turrets1997));
        // The steering assist, applied to the driver at once.
        Toggle(PortRows[15], () => s.AssistedSteering, () => SimDriver.AssistedSteering = s.AssistedSteering = !s.AssistedSteering);
        Toggle(PortRows[16], () => s.SkipIntro, () => s.SkipIntro = !s.SkipIntro);
        Add(350, 438, "Done", Done, Small);
        Add(402, 438, "Cancel", Cancel, Small);
    }

    /// <summary>Warns once when the simulation rate leaves the default.</summary>
    private void WarnRate()
    {
        var s = Shell.Settings;
        // The warning shows at most once per saved settings, and never while the rate is at the
        // default.
        if (s.SimRateWarned || s.SimRate == SimRate.Default.Label) return;
        s.SimRateWarned = true;
        Shell.Modal(new NoticePopup
        {
            Sprite = 17, Ok = new Rect2I(119, 61, 42, 16), Closed = Redraw,
            Text = "This can break the game. Leave it at 20 Hz for the best results.",
        });
    }

    /// <summary>Clears the box column of each visible line, then draws the
    /// check box back on the lines that hold a check row.</summary>
    protected override void PrepareLines()
    {
        for (int i = 0; i < List.Shown; i++)
        {
            int y = List.Top + List.LineH * i;
            // The box column is wiped first because a line may now hold a row without a check,
            // such as Difficulty Level or a cycling row.
            Frame.CopyBackground(300, y, 22, 18, 200, y);
            // The empty box is copied from the original art at y 139 onto the line.
            if (_checks.Contains(List.SlotOn(i))) Frame.CopyOriginal(200, 139, 22, 18, 200, y);
        }
    }

    internal static List<string> MicChoices()
    {
        // Any failure reading the input devices falls back to the choices built from an empty
        // list.
        try
        {
            return MicNames.Choices(AudioServer.GetInputDeviceList());
        }
        catch
        {
            return MicNames.Choices(Array.Empty<string>());
        }
    }

    internal static string NextMic(string now)
    {
        var choices = MicChoices();
        int i = choices.IndexOf(now);
        // A microphone no longer listed gives index -1, so the first choice is picked.
        return choices[(i + 1) % choices.Count];
    }

    internal static string MicLabel(string mic)
    {
        var name = MicNames.Of(mic);
        // Names of up to 26 characters are shown whole; longer ones become 25 characters plus a
        // dot, still 26 wide.
        if (name.Length <= 26) return name;
        return name.Substring(0, 25) + ".";
    }

    private void Cancel()
    {
        var s = Shell.Settings;
        s.CbVoice = _savedCb;                              // roll back the bare toggles
        s.UpdateCheck = _savedUpdate;
        s.ChaseCrosshair = _savedCrosshair;
        s.RumbleMode = _savedRumble;
        s.RumbleStrength = _savedRumbleStrength;
        s.BriefingWhileLoading = _savedBriefing;
        s.Turrets1997 = _savedTurrets1997;
        // The driver is rolled back with the setting, since the toggle changed it at once.
        SimDriver.AssistedSteering = s.AssistedSteering = _savedSteering;
        s.SkipIntro = _savedSkipIntro;
        s.PlayOptions = _savedFlags;                      // roll back the toggles
        s.AutoReverse = _savedAutoReverse;
        s.ModernPhysics = _savedModern;
        s.ForceFeedback = _savedForce;
        s.Checkpoints = _savedCheckpoints;
        s.SimRate = _savedRate;
        s.MapDownloads = _savedDownloads;
        s.HiddenContent = _savedHidden;
        s.UnlimTurrets = _savedTurrets;
        // Nothing is saved here; reopening the Options menu reloads the saved settings on Enter.
        Shell.Overlay(new OptionsScreen());
    }

    private void Done()
    {
        // 28 is bits 4, 8 and 16, which stop the trip from advancing, so saving them needs a
        // confirmation.
        if ((Shell.Settings.PlayOptions & 28) != 0)       // unlimited ammo, armor or chassis reinforcement
        {
            Shell.Modal(new ConfirmPopup
            {
                Lines = ["You have chosen an option which", "will not allow you to advance in", "the trip. Do you wish to continue?"],
                Answer = yes =>
                {
                    if (yes) { Shell.Settings.Save(); Shell.Overlay(new OptionsScreen()); }
                    else Redraw();
                },
            });
            return;
        }
        Shell.Settings.Save();
        Shell.Overlay(new OptionsScreen());
    }
}
