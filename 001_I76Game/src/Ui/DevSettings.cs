namespace I76.Game.Ui;

using System.Linq;
using I76.Game.Shell;
using Godot;

/// The developer panel's part of the marked settings: how a value is read, when it shows.
///
/// A value shows at the step nearest it rather than not at all, so a hand-edited number
/// is still visible.
/// <param name="Key">As it is written in the ini.</param>
/// <param name="Values">The steps shown.</param>
/// <param name="Get">Index of the step nearest the current value.</param>
/// <param name="Set">Takes the list's own index.</param>
/// <param name="When">When a change takes effect, as the operator is told.</param>
/// <param name="Apply">Run after a change is saved, to push it into global state. Null where there is none.</param>
public sealed record DevSetting(string Key, string[] Values, System.Func<ShellSettings, int> Get,
    System.Action<ShellSettings, int> Set, DevWhen When, System.Action<ShellSettings> Apply = null);

/// <summary>When a developer setting's change takes effect.</summary>
public enum DevWhen
{
    Live,
    NextScreen,
    NextMission,
    NextStart,
}

public static class DevSettings
{
    public const string PortMark = "*";
    const string M = PortMark;  // below: every value's port mark

    // What the operator is told about, and how it reads at a glance.
    public static string WhenText(DevWhen w) => w switch
    {
        DevWhen.Live => "live",
        DevWhen.NextScreen => "next screen",
        DevWhen.NextMission => "next mission",
        _ => "next start",
    };
    public static Color WhenColour(DevWhen w) => w switch
    {
        DevWhen.Live => new Color(0.6f, 0.9f, 0.6f, 1f),
        DevWhen.NextScreen or DevWhen.NextMission => new Color(0.95f, 0.8f, 0.45f, 1f),
        _ => new Color(0.65f, 0.68f, 0.72f, 1f),
    };

    /// Each setting's key beside its value, two settings to a row of the grid.
    public static void Build(VBoxContainer col, ShellSettings settings, System.Action<ShellSettings, DevSetting> changed = null)
    {
        // The legend, once.
        HBoxContainer legend = DevScale.Sep(new HBoxContainer(), 10);
        // NextScreen has no entry of its own here because it shares NextMission's colour; the
        // NextMission label names both.
        foreach (DevWhen w in new[] { DevWhen.Live, DevWhen.NextMission, DevWhen.NextStart })
        {
            Label l = new() { Text = w == DevWhen.NextMission ? "next screen / mission" : WhenText(w) };
            l.AddThemeColorOverride("font_color", WhenColour(w));
            legend.AddChild(l);
        }
        legend.AddChild(new Label { Text = "(" + PortMark + " the port's)" });
        col.AddChild(legend);

        GridContainer grid = DevScale.Grid(new GridContainer { Columns = 4 }, 8, 4);
        foreach (DevSetting e in All)
        {
            Label k = DevScale.Min(new Label { Text = e.Key, TooltipText = WhenText(e.When) }, 136);
            k.AddThemeColorOverride("font_color", WhenColour(e.When));
            Button opt = DevScale.Min(new Button { FocusMode = Control.FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
                TooltipText = "click: next value, right click: back" }, 84);
            // The shown step is clamped as well, so an index past either end displays the first or
            // last value instead of throwing.
            void Show() => opt.Text = e.Values[System.Math.Clamp(e.Get(settings), 0, e.Values.Length - 1)];
            // Each click runs set, save, apply, notify and redraw in that order, so Apply and the
            // listener see the value that is already on disk.
            void To(int by)
            {
                int n = e.Values.Length;
                // The index wraps both ways: with 8 steps, back from 0 gives ((0 - 1) % 8 + 8) % 8
                // = 7 and forward from 7 gives 0. The current index is clamped first, so a Get
                // outside the list still steps from an end.
                int i = ((System.Math.Clamp(e.Get(settings), 0, n - 1) + by) % n + n) % n;
                e.Set(settings, i);
                settings.Save();
                e.Apply?.Invoke(settings);
                changed?.Invoke(settings, e);
                Show();
            }
            opt.Pressed += () => To(1);
            opt.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Right) To(-1);
            };
            Show();
            grid.AddChild(k);
            grid.AddChild(opt);
        }
        col.AddChild(grid);
    }

    /// The setting as one line: its key, its value without the port mark, and when it applies.
    public static string Line(DevSetting e, ShellSettings s) =>
        $"{e.Key} = {e.Values[System.Math.Clamp(e.Get(s), 0, e.Values.Length - 1)].TrimEnd('*')} ({WhenText(e.When)})";

    static readonly string[] FalseTrue = { "false", "true" + PortMark };

    // Steps in whole per cent; the unmarked one is the default.
    public static readonly int[] MuzzleReachSteps = { 0, 25, 50, 75, 100, 125, 150, 200 };
    /// <summary>
    /// 100 is the one name without the port mark, the default per cent; every other step carries
    /// it.
    /// </summary>
    static readonly string[] MuzzleReachNames = MuzzleReachSteps.Select(p => p == 100 ? $"{p}" : $"{p}{M}").ToArray();

    public static readonly int[] HaloSteps = { 25, 50, 65, 75, 100, 125, 150 };
    /// <summary>
    /// Here 65 is the default and the only unmarked step.
    /// </summary>
    static readonly string[] HaloNames = HaloSteps.Select(p => p == 65 ? $"{p}" : $"{p}{M}").ToArray();

    public static readonly DevSetting[] All =
    {
        new("net_names", FalseTrue, s => s.NetNames ? 1 : 0, (s, v) => s.NetNames = v != 0, DevWhen.NextMission),
        new("telemetry_format", new[] { "i26", "outsim" + PortMark, "outgauge" + PortMark },
            s => (int)Sim.TelemetryPackets.ParseFormat(s.TelemetryFormat).GetValueOrDefault(),
            (s, v) => s.TelemetryFormat = v == 0 ? null : ((Sim.TelemetryFormat)v).ToString().ToLowerInvariant(),
            DevWhen.NextMission),
        new("brush_impacts", new[] { "off", "on" + PortMark }, s => s.BrushImpacts ? 1 : 0,
            (s, v) => s.BrushImpacts = v != 0, DevWhen.Live, s => World.BrushImpacts.Enabled = s.BrushImpacts),
        new("dev_fps", FalseTrue, s => s.DevFps ? 1 : 0, (s, v) => s.DevFps = v != 0, DevWhen.Live),
        new("developer", FalseTrue, s => s.DeveloperTools ? 1 : 0, (s, v) => s.DeveloperTools = v != 0, DevWhen.NextStart),
        new("muzzle_reach", MuzzleReachNames,
            s => Nearest(MuzzleReachSteps, s.MuzzleReach),
            (s, v) => s.MuzzleReach = MuzzleReachSteps[v], DevWhen.Live,
            s => Sim.MuzzleReach.Percent = s.MuzzleReach),
        new("lamp_ramp", new[] { "off", "on" + PortMark }, s => s.LampRamp ? 1 : 0,
            (s, v) => s.LampRamp = v != 0, DevWhen.Live, s => Sim.LampRamp.Setting = s.LampRamp),
        new("lamp_halo", HaloNames, s => Nearest(HaloSteps, s.LampHalo),
            (s, v) => s.LampHalo = HaloSteps[v], DevWhen.Live, s => Sim.LampHalo.Percent = s.LampHalo),
    };

    /// <summary>
    /// MinBy takes the first of equal distances, so a value halfway between two steps shows at the
    /// lower one; with an empty step list it returns 0 and IndexOf gives -1.
    /// </summary>
    static int Nearest(int[] steps, int value) =>
        System.Array.IndexOf(steps, steps.MinBy(p => System.Math.Abs(p - value)));
}
