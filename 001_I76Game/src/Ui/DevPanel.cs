/*
 * Builds a developer overlay from two floating panels and routes nearly every control to a call on
 * the host, showing the returned line through Say. _Ready builds both panels once, filling each
 * picker from a host list. The matching list is kept in the same order as the picker's items, so a
 * picker's Selected index reads straight into it. _Process refreshes the status line every frame,
 * and _Input closes the panel on Escape, Ctrl+F2 or Ctrl+`. The layout scale is worked out again
 * from the viewport height whenever the viewport's size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Shell;
using I76.Sim.Session;
using static I76.Game.Ui.DevScale;

namespace I76.Game.Ui;

/// <summary>The developer's handles: start a scene from any chosen race, move the driver about
/// the loaded scene, repair and refill the car, lay the car out as with the menu's own pickers,
/// and keep and return to any position inside the scene. Ctrl+F2 opens it anytime (see
/// <see cref="BootScreen"/>).</summary>
public partial class DevPanel : Control
{
    /// <summary>
    /// Every action, list and status line in the panel comes from this host; the panel itself holds
    /// no game state beyond its pickers' choices.
    /// </summary>
    public required IDevHost Host { get; init; }

    /// <summary>
    /// The speed picker's item index maps straight into this array, so reordering it changes what
    /// each item sets.
    /// </summary>
    private static readonly double[] Scales = { 0.1, 0.25, 0.5, 1, 2, 4 };

    /// <summary>
    /// Kept as a field so the very same delegate can be removed from SizeChanged when the panel
    /// leaves the tree.
    /// </summary>
    private System.Action? _rescale;
    private Label _status = null!;
    private Label _message = null!;
    private Label _stored = null!;
    /// <summary>
    /// Each picker pairs with a list in the same item order: _missions with _missionList, _cars
    /// with _carFiles, and _points with _pointList.
    /// </summary>
    private OptionButton _points = null!, _scale = null!, _missions = null!, _cars = null!;
    private LineEdit _x = null!, _z = null!, _heading = null!, _keepName = null!;
    private CheckBox _god = null!, _freeze = null!;
    private IReadOnlyList<(string Id, string Name)> _missionList = System.Array.Empty<(string, string)>();
    private readonly List<string> _carFiles = new();
    /// <summary>
    /// Current is rewritten after each swap, so ApplyLoadout compares against what was last applied
    /// rather than what the car started with.
    /// </summary>
    private readonly List<(DevMount Mount, OptionButton Picker)> _mounts = new();
    private IReadOnlyList<DevPoint> _pointList = System.Array.Empty<DevPoint>();
    /// <summary>
    /// Static, so the chosen teleport place outlives this panel and is picked again the next time a
    /// panel is built.
    /// </summary>
    private static int _lastPoint;

    public override void _Ready()
    {
        ProcessMode = Node.ProcessModeEnum.Always;     // the game under the panel is paused
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;          // the game stays usable with the panel open
        Theme theme = new() { DefaultFontSize = 15 };
        StyleBoxFlat bg = new() { BgColor = Background, BorderColor = new Color(0.85f, 0.6f, 0.2f) };
        (PanelContainer panel, ScrollContainer scroll, VBoxContainer col) = Frame(theme, bg);
        AddChild(panel);
        // A second floating panel beside the first, for the signals and the settings.
        (PanelContainer signals, ScrollContainer signalsScroll, VBoxContainer signalsCol) = Frame(theme, bg);
        AddChild(signals);
        // The factor comes from the viewport height and sizes both frames alike. The second frame
        // sits 12*k right of the first and 16*k down, so k = 2 gives a 24 gap and a 32 offset.
        _rescale = () =>
        {
            int k = I76.Game.Ui.DevScale.Factor(GetViewportRect().Size.Y);
            I76.Game.Ui.DevScale.Apply(panel, scroll, col, theme, bg, k, null);
            I76.Game.Ui.DevScale.Apply(signals, signalsScroll, signalsCol, theme, bg, k,
                () => new Vector2(panel.GetRect().End.X + 12 * k, 16 * k));
        };
        // Uses the same offset formula as _rescale, so the signals frame keeps beside the main one
        // between rescales.
        Follow(panel, signals, () => new Vector2(
            panel.GetRect().End.X + 12 * DevScale.Factor(GetViewportRect().Size.Y),
            16 * DevScale.Factor(GetViewportRect().Size.Y)));
        GetViewport().SizeChanged += _rescale;
        TreeExiting += () => GetViewport().SizeChanged -= _rescale!;

        col.AddChild(Heading("Developer  (Ctrl+F2, Ctrl+` or Esc closes)"));
        _status = Min(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill },
            400, 0);
        _status.AddThemeColorOverride("font_color", new Color(0.75f, 0.9f, 0.75f));
        _status.Text = Host.DevStatus();
        col.AddChild(_status);

        col.AddChild(Heading("Scene"));
        _missionList = Host.DevMissions();
        _missions = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false };
        foreach ((_, string name) in _missionList) _missions.AddItem(name);
        // IndexOf gives -1 when the host's current mission is not in the list; the Max below then
        // falls back to the first item.
        int select = _missionList.Select(m => m.Id).ToList().IndexOf(Host.DevMission);
        // With no missions the one placeholder item is shown disabled, and StartMission returns
        // early, so the placeholder is never used as an index into _missionList.
        if (_missionList.Count == 0)
        {
            _missions.AddItem("(no missions found)");
            _missions.Disabled = true;
        }
        else _missions.Selected = System.Math.Max(0, select);
        _cars = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false };
        // The current car goes first, so the default selection 0 restarts with the car already
        // driven; when there is none, the mission's own car is item 0.
        if (Host.DevCurrentCar is { } mine)
        {
            _cars.AddItem($"this car ({mine})");
            _carFiles.Add(mine);
        }
        _cars.AddItem("the mission's own car");
        _carFiles.Add("");
        foreach (string file in Host.DevCars())
        {
            _cars.AddItem(file);
            _carFiles.Add(file);
        }
        _cars.Selected = 0;
        col.AddChild(Row(_missions, _cars, Button("Start", StartMission)));

        col.AddChild(Heading("Teleport"));
        _points = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false };
        // Clamping inside FillPoints keeps a stale saved index valid if the host's list has
        // shrunk.
        FillPoints(_lastPoint);
        col.AddChild(Row(_points, Button("Go", GoPoint)));
        _keepName = new LineEdit { PlaceholderText = "name for this place", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddChild(Row(_keepName, Button("Keep", Keep), Button("Forget", Forget)));
        _x = Field("x");
        _z = Field("z");
        _heading = Field("heading");
        col.AddChild(Row(_x, _z, _heading, Button("Go", GoCoords), Button("Here", FillHere)));
        // Prefills the coordinate fields with the car's present position, when the host reports
        // one.
        FillHere();

        col.AddChild(Heading("Car"));
        _god = new CheckBox { Text = "God mode", ButtonPressed = Host.DevGodOn };
        _god.Toggled += on => Say(Host.DevGod(on));
        col.AddChild(Row(Button("Repair & refill", () => Say(Host.DevRepair())),
            _god, Button("Bring nearest car", () => Say(Host.DevBring()))));

        col.AddChild(Heading("Loadout"));
        foreach (DevMount mount in Host.DevMounts())
        {
            OptionButton pick = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false };
            for (int i = 0; i < mount.Options.Count; i++)
            {
                pick.AddItem($"{mount.Options[i].Name}  ({mount.Options[i].Component})");
                if (mount.Options[i].Component.Equals(mount.Current, StringComparison.OrdinalIgnoreCase))
                    pick.Selected = i;
            }
            _mounts.Add((mount, pick));
            col.AddChild(Row(Min(new Label { Text = mount.Label }, 110, 0), pick));
        }
        if (_mounts.Count == 0)
            col.AddChild(new Label { Text = "(the car has no weapons)" });
        col.AddChild(Row(Button("Apply", ApplyLoadout), Button("Refill ammo & specials", () => Say(Host.DevRefill()))));

        col.AddChild(Heading("State"));
        _stored = new Label();
        // Only Store changes what is stored, so only it refreshes the label; Restore leaves it as
        // it is.
        col.AddChild(Row(Button("Store", () => { Say(Host.DevStore()); ShowStored(); }),
            Button("Restore", () => Say(Host.DevRestore())), _stored));
        ShowStored();

        col.AddChild(Heading("Time"));
        _freeze = new CheckBox { Text = "Freeze", ButtonPressed = Host.DevFrozen };
        _freeze.Toggled += on =>
        {
            Host.DevFrozen = on;
            Say(on ? "frozen: no ticks run until Freeze is off (Step runs one)" : "running");
        };
        _scale = new OptionButton();
        foreach (double s in Scales) _scale.AddItem($"x{s:0.##}");
        // A host scale missing from Scales gives -1, and Max(0, ...) then shows the first choice
        // instead.
        _scale.Selected = System.Math.Max(0, System.Array.IndexOf(Scales, Host.DevScale));
        _scale.ItemSelected += i =>
        {
            Host.DevScale = Scales[i];
            Say($"time scale x{Scales[i]:0.##} (the ticks are the same; only their pace changes)");
        };
        col.AddChild(Row(_freeze, Button("Step 1 tick", () => Say(Host.DevStep(1))),
            Button("Step 10", () => Say(Host.DevStep(10))), new Label { Text = "speed" }, _scale));

        signalsCol.AddChild(Heading("Signals (the last 3 s)"));
        CheckBox shown = new() { Text = "show over the game when this panel is closed", ButtonPressed = Host.DevSignalsShown };
        shown.Toggled += on => Host.DevSignalsShown = on;
        signalsCol.AddChild(shown);
        signalsCol.AddChild(new SignalsView());

        signalsCol.AddChild(Heading("Settings (shell.cfg [port], saved at once)"));
        // Each settings change goes to the host first, then is reported as one line.
        DevSettings.Build(signalsCol, I76.Game.Shell.ShellSettings.Load(), (s, e) =>
        {
            Host.DevSettingChanged(s);
            Say(DevSettings.Line(e, s));
        });

        _message = Min(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart }, 400, 0);
        _message.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.5f));
        col.AddChild(_message);
        col.AddChild(Row(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }, Button("Close", Host.DevClose)));
        // The first scaling runs only after every child exists, so both frames are sized with
        // their full contents.
        _rescale();
    }

    public override void _Process(double delta)
    {
        // Polled every frame, so the status line follows the game even while it is paused under
        // the panel.
        _status.Text = Host.DevStatus();
    }

    public override void _Input(InputEvent e)
    {
        // Only fresh presses count; key-repeat echoes are dropped so holding a key fires the close
        // just once.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        // Ctrl+F2 and Ctrl+` close as well as open (BootScreen takes the open). Escape closes
        // too, no ctrl needed.
        bool toggle = k.Keycode == Key.Escape
            || ((k.Keycode == Key.Quoteleft || k.Keycode == Key.F2) && k.CtrlPressed);
        if (!toggle) return;
        // Marking the event handled stops the same key press from reaching other nodes, such as
        // the one that opens the panel.
        GetViewport().SetInputAsHandled();
        Host.DevClose();
    }

    private void GoPoint()
    {
        // Guards the disabled "(no places)" placeholder, which has no entry in _pointList.
        if (_pointList.Count == 0) return;
        _lastPoint = _points.Selected;
        DevPoint p = _pointList[_points.Selected];
        Say(Host.DevTeleport(p.X, p.Z, p.Heading));
        // After the jump the coordinate fields show where the car landed.
        FillHere();
    }

    private void StartMission()
    {
        if (_missionList.Count == 0) return;
        // Both Selected indices read straight into the lists that were filled in step with the
        // pickers.
        Say(Host.DevStart(_missionList[_missions.Selected].Id, _carFiles[_cars.Selected]));
    }

    private void FillPoints(int select)
    {
        // Reloaded from the host each time, since Keep and Forget change the host's list of
        // places.
        _pointList = Host.DevPoints();
        _points.Clear();
        foreach (DevPoint p in _pointList) _points.AddItem($"{p.Name}  ({p.X:0}, {p.Z:0})");
        _points.Disabled = _pointList.Count == 0;
        // Returns before Selected is set, so the placeholder stays the only item and GoPoint and
        // Forget see an empty list.
        if (_pointList.Count == 0) { _points.AddItem("(no places)"); return; }
        // With five places and index 4 chosen, forgetting the last one leaves four, and Clamp
        // moves the selection to 3.
        _points.Selected = System.Math.Clamp(select, 0, _pointList.Count - 1);
    }

    private void Keep()
    {
        Say(Host.DevKeep(_keepName.Text));
        _keepName.Text = "";
        FillPoints(0);
    }

    private void Forget()
    {
        if (_pointList.Count == 0) return;
        Say(Host.DevForget(_pointList[_points.Selected].Name));
        // Keeping the same index lets the place after the forgotten one take its slot in the
        // picker.
        FillPoints(_points.Selected);
    }

    /// <summary>Apply every mount the visitor changed; a mount left as it stands is left out, so
    /// the answer names only what came to something.</summary>
    private void ApplyLoadout()
    {
        List<string> lines = new();
        for (int i = 0; i < _mounts.Count; i++)
        {
            (DevMount mount, OptionButton pick) = _mounts[i];
            // A negative index means the picker has no item chosen, so that mount is skipped.
            if (pick.Selected < 0) continue;
            string component = mount.Options[pick.Selected].Component;
            if (component.Equals(mount.Current, StringComparison.OrdinalIgnoreCase)) continue;
            lines.Add(Host.DevSwap(mount.Hardpoint, component));
            // The record copy updates Current, so pressing Apply again reports the loadout
            // unchanged instead of swapping again.
            _mounts[i] = (mount with { Current = component }, pick);
        }
        Say(lines.Count == 0 ? "the loadout is as chosen already" : string.Join("\n", lines));
    }

    private void GoCoords()
    {
        // Invariant culture reads '.' as the decimal mark in every locale, matching the format
        // FillHere writes.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        if (!double.TryParse(_x.Text, c, out double x)
            || !double.TryParse(_z.Text, c, out double z))
        {
            Say("x and z must be numbers (game units)");
            return;
        }
        // An empty or unreadable heading becomes 0, yet the jump still goes ahead.
        float h = float.TryParse(_heading.Text, c, out float hf) ? hf : 0;
        Say(Host.DevTeleport(x, z, h));
    }

    private void FillHere()
    {
        // When the host reports no position, the fields keep whatever they held.
        if (Host.DevHere() is not (double x, double z, float h)) return;
        var c = System.Globalization.CultureInfo.InvariantCulture;
        _x.Text = x.ToString("0.0", c);
        _z.Text = z.ToString("0.0", c);
        _heading.Text = h.ToString("0", c);
    }

    /// <summary>
    /// A null from the host shows "(nothing stored)" instead.
    /// </summary>
    private void ShowStored() => _stored.Text = Host.DevStored ?? "(nothing stored)";

    private void Say(string line)
    {
        _message.Text = line;
        // Each message is also written to the Godot output, so it outlasts the label's next
        // change.
        GD.Print($"developer: {line}");
    }

    private static Label Heading(string text)
    {
        Label l = new() { Text = text };
        l.AddThemeColorOverride("font_color", new Color(0.95f, 0.65f, 0.25f));
        return l;
    }

    private static Button Button(string text, System.Action pressed)
    {
        // These buttons never take keyboard focus.
        Button b = new() { Text = text, FocusMode = FocusModeEnum.None };
        b.Pressed += pressed;
        return b;
    }

    private static LineEdit Field(string hint)
    {
        return Min(new LineEdit { PlaceholderText = hint }, 76, 0);
    }

    private static HBoxContainer Row(params Control[] items)
    {
        HBoxContainer r = Sep(new HBoxContainer(), 6);
        foreach (Control c in items) r.AddChild(c);
        return r;
    }
}
