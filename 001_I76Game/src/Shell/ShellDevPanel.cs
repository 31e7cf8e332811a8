/*
 * Builds a full-screen developer overlay of two side-by-side panels: the left holds save tools and
 * a Close button, the right holds port settings built by DevSettings. A rescale closure re-applies
 * DevScale sizing to both panels on each viewport resize, and the second panel sits 12 scaled
 * units past the first panel's right edge. The subscription is removed when the node leaves the
 * tree. Every key and button handler calls the injected Close action before opening anything on
 * the Shell, so Shell and Close must be set before _Ready runs.
 */
using Godot;
using I76.Game.Ui;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Game.Shell;

/// <summary>
/// Developer panels over the shell. Their Close button, Ctrl+backtick, Ctrl+F2 or Escape closes them.
/// </summary>
public partial class ShellDevPanel : Control
{
    public required Shell Shell { get; init; }
    public required Action Close { get; init; }

    Action? _rescale;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Stop keeps mouse clicks from reaching the shell underneath the panels.
        MouseFilter = MouseFilterEnum.Stop;

        var theme = new Theme { DefaultFontSize = 15 };
        var bg = new StyleBoxFlat { BgColor = DevScale.Background, BorderColor = new Color(0.85f, 0.6f, 0.2f) };

        var (panel, scroll, col) = DevScale.Frame(theme, bg);
        AddChild(panel);
        var (panel2, scroll2, col2) = DevScale.Frame(theme, bg);
        AddChild(panel2);

        _rescale = () =>
        {
            var f = DevScale.Factor(GetViewportRect().Size.Y);
            DevScale.Apply(panel, scroll, col, theme, bg, f);
            DevScale.Apply(panel2, scroll2, col2, theme, bg, f, () => new Vector2(panel.GetRect().End.X + 12 * f, 16 * f));
        };
        // Follow gets the same position rule that the rescale closure gives the second panel: 12
        // scaled units right of the first panel's end and 16 scaled units down, worked out again
        // from the current viewport height.
        DevScale.Follow(panel, panel2, () => new Vector2(
            panel.GetRect().End.X + 12 * DevScale.Factor(GetViewportRect().Size.Y),
            16 * DevScale.Factor(GetViewportRect().Size.Y)));
        GetViewport().SizeChanged += _rescale;
        // Unsubscribe with the panel, or the next resize would call a disposed one.
        TreeExiting += () => GetViewport().SizeChanged -= _rescale;

        col.AddChild(Heading("Developer  (Ctrl+F2, Ctrl+` or Esc closes)"));

        // The original game's saves, moved: its bookmarks, car and parts, into ours. The Nitro Pack
        // has no trip, so there is nothing to import or bookmark there.
        col.AddChild(Heading("Saves"));
        bool noTrip = Shell.Install.IsNitro;
        col.AddChild(Row(
            Button("Import Saves", ImportSaves, enabled: !noTrip),
            Note("the original game's bookmarks, car and parts included")));
        col.AddChild(Row(
            Button("All Scenes", AllScenes, enabled: !noTrip),
            Note("a bookmark for every scene of the trip, in its own car")));
        if (noTrip)
            col.AddChild(Note("(the Nitro Pack has no trip)"));

        col2.AddChild(Heading("Settings (shell.cfg [port], saved at once)"));
        DevSettings.Build(col2, Shell.Settings);
        col2.AddChild(Note("Signals (force feedback, rumble, telemetry) are on the mission's panel."));

        // The empty expanding control takes up the spare width, which pushes Close to the right
        // end of the row.
        col.AddChild(Row(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill },
            Button("Close", Close)));

        // Run once here so the panels are sized before any resize event arrives.
        _rescale();
    }

    public override void _Input(InputEvent e)
    {
        // Only fresh presses count, so holding a key closes the panel once, not on every repeat.
        if (e is not InputEventKey { Pressed: true, Echo: false } key) return;
        var toggle = key.Keycode == Key.Quoteleft
            || key.Keycode == Key.F2;
        // Escape closes on its own, but backtick and F2 need Ctrl: a plain F2 is left for other
        // handlers.
        bool wants = key.Keycode == Key.Escape || (toggle && key.CtrlPressed);
        if (!wants) return;
        // Marked handled before closing so the same key press does not reach other nodes as well.
        GetViewport().SetInputAsHandled();
        Close();
    }

    void ImportSaves()
    {
        Close();
        Shell.Overlay(new ImportSavesScreen { Direct = true });
    }

    void AllScenes()
    {
        Close();
        Shell.Modal(new ConfirmPopup
        {
            Lines = ["Make a bookmark for every scene", "of the trip, each in its own car?"],
            Answer = yes =>
            {
                if (!yes) return;
                // Generate gets three callbacks: one that names scene n, one that builds scene n's
                // trip inventory from its car file in the Vfs, and one that writes a car into a
                // bookmark folder. It returns how many bookmarks were made and how many were kept.
                var saves = Bookmarks.Load();
                var vfs = Shell.Vfs;
                var (made, kept) = SceneBookmarks.Generate(saves, n => SceneBookmarks.NameOf(Shell.Install, n),
                    n => TripInventory.FromCar(TripCar.FromVcf(vfs.Read(SceneBookmarks.CarFile(n)),
                        c => VehicleFactory.EngineCompId(vfs, c)), Shell.Parts, vfs).Save(),
                    (folder, car) => Bookmarks.WriteCar(folder, car));
                // The bookmarks are saved once, after all scenes have been generated.
                saves.Save();
                // For example, made 1 and kept 0 gives "1 bookmark made."; made 3 and kept 2 gives
                // "3 bookmarks made. 2 already were."
                string line = $"{made} bookmark{(made == 1 ? "" : "s")} made."
                    + (kept > 0 ? $" {kept} already were." : "");
                // Dismissing the notice opens the load-bookmark screen, so the new bookmarks can
                // be picked straight away.
                Shell.Modal(new NoticePopup
                {
                    Sprite = 17,
                    Ok = new Rect2I(119, 61, 42, 16),
                    Text = line,
                    Closed = () => Shell.Overlay(new LoadBookmarkScreen { Direct = true }),
                });
            }
        });
    }

    static Label Heading(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeColorOverride("font_color", new Color(0.95f, 0.65f, 0.25f));
        return l;
    }

    static Label Note(string text) => new() { Text = text, SizeFlagsHorizontal = SizeFlags.ExpandFill };

    static Button Button(string text, Action pressed, bool enabled = true)
    {
        // FocusMode None keeps the buttons from taking keyboard focus, so keys still reach _Input.
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, Disabled = !enabled };
        DevScale.Min(b, 120);
        b.Pressed += pressed;
        return b;
    }

    static HBoxContainer Row(params Control[] items)
    {
        var h = DevScale.Sep(new HBoxContainer(), 6);
        foreach (var c in items) h.AddChild(c);
        return h;
    }
}
