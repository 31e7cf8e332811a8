/*
 * Builds the Graphics options overlay as a scrolling list of caption/value rows, where clicking a
 * value cycles it to its next step. Build first snapshots the graphics byte array and every
 * setting the screen edits, then adds six rows backed by native graphics bytes, followed by rows
 * backed by named settings fields. Some clicks apply at once through the window, render-scale,
 * field-of-view, frame-limiter and material helpers, while the rest only change the settings. Done
 * saves and returns to Options; Cancel writes the snapshot back and re-applies the live parts;
 * Reset loads defaults without leaving the screen.
 */
using I76.Game.Assets;
using I76.Game.Boot;
using I76.Sim.Views;
using I76.Formats.Imaging;

namespace I76.Game.Shell;

/// <summary>Graphics submenu. Non-native rows draw in the native Options
/// frame's style and colour.</summary>
public sealed class GraphicsScreen : ScrollingOverlayScreen
{
    /// <summary>
    /// Captured on each Build so that Cancel can put every edited setting back.
    /// </summary>
    private bool _savedHd, _savedLook, _savedSoftware, _savedGrade;
    private int _savedBlur, _savedVeg, _savedDraw, _savedMaxFps;
    private RendererChoice _savedRenderer;
    private int _savedScale, _savedFov;
    private string _savedRes = "";
    private bool _savedVSync, _savedLog, _saved3D, _savedInteriors;
    /// <summary>
    /// Stays empty until Build clones the graphics bytes into it.
    /// </summary>
    private byte[] _saved = System.Array.Empty<byte>();
    // The scrolling row list on the native Graphics frame.
    private const int ListY = 118;
    /// <summary>
    /// How many list rows are visible at once, counting down from ListY.
    /// </summary>
    private const int Shown = 14;

    protected override int Record => 9;

    // Native Graphics rows: label, index into the graphics bytes, and the values cycled.
    private static readonly (string, int, string[])[] Rows =
    {
        ("Monitor Brightness", 12, ["0.00", "1.00", "2.00", "3.00", "4.00", "5.00", "6.00", "7.00", "8.00", "9.00", "10.00"]),
        ("Ext. Instrum. Disp", 14, ["Off", "On"]),
        ("Rear Mirror", 13, ["Off", "Low", "High"]),
        ("Shadow Detail", 6, ["Off", "Low", "High"]),
        ("Terrain Detail", 2, ["Low", "High"]),
        ("Anti-Aliasing", 8, RenderScale.AntiAliasing),
    };

    /// <summary>
    /// Next list slot. Build resets it to 0, and each Row call advances it once.
    /// </summary>
    private int _slot;

    /// <summary>
    /// The caption and the clickable value are listed under the same slot, so they scroll together.
    /// The value is a function, so it is re-read on each draw and always shows the current setting.
    /// </summary>
    private void Row(string label, System.Func<string> value, System.Action click)
    {
        Listed(Add(200, ListY, label, null), _slot);
        Listed(Add(397, ListY, value, click), _slot);
        _slot++;
    }

    /// <summary>
    /// Keeps the stored HD flag and the live HdAssets switch in step. The HD row, Reset and Cancel
    /// all go through it.
    /// </summary>
    private void Apply(bool on) { Shell.Settings.HdMenuArt = on; HdAssets.Enabled = on; }

    // The menu values column (captions flush x 200, values x 397).
    protected override int MarkX => 386;

    protected override void Build()
    {
        var graphics = Shell.Settings.Graphics;
        List.Top = ListY;
        List.Shown = Shown;
        _slot = 0;
        // A copy, because row clicks write straight into the live graphics array. Cancel copies
        // its first 16 bytes back.
        _saved = (byte[])graphics.Clone();
        _savedHd = Shell.Settings.HdMenuArt;
        _savedLook = Shell.Settings.Look1997;
        _savedSoftware = Shell.Settings.SoftwareRenderer;
        _savedGrade = Shell.Settings.PaletteGrade;
        _savedBlur = Shell.Settings.CrashBlur;
        _savedVeg = Shell.Settings.Vegetation;
        _savedDraw = Shell.Settings.DrawDistance;
        _savedMaxFps = Shell.Settings.MaxFps;
        _savedVSync = Shell.Settings.VSync;
        _savedLog = Shell.Settings.LogFile;
        _savedRenderer = Shell.Settings.Renderer;
        _saved3D = Shell.Settings.Garage3D;
        _savedInteriors = Shell.Settings.CarInteriors;
        _savedRes = Shell.Settings.Resolution;
        _savedScale = Shell.Settings.RenderScale;
        _savedFov = Shell.Settings.FieldOfView;
        // The shown value is clamped to the last name. For example, a Monitor Brightness byte of
        // 14 reads "10.00", and a click turns it into (14 + 1) % 11 = 4. Each pair of lambdas
        // captures its own idx and values.
        foreach (var (label, idx, values) in Rows)
            Row(label, () => values[System.Math.Min(graphics[idx], values.Length - 1)],
                () => graphics[idx] = (byte)((graphics[idx] + 1) % values.Length));
        // Window settings: Resolution steps through the sizes that fit the
        // desktop (an empty value keeps the default), Render Scale and Field of
        // View cycle their named steps and apply at once.
        var st = Shell.Settings;
        // The label is derived from the stored string on each draw, so an empty Resolution shows
        // whatever WindowSizes.Label gives for the parsed default.
        Row("Resolution", () => WindowSizes.Label(WindowSizes.Parse(st.Resolution)),
            () =>
            {
                var desk = WindowApplier.Desktop;
                var next = WindowSizes.Next(WindowSizes.Parse(st.Resolution), desk.Item1, desk.Item2);
                // When WindowSizes.Next yields no size, the empty string is stored, which keeps
                // the default size.
                st.Resolution = next is { } size ? WindowSizes.Format(size.Item1, size.Item2) : "";
                WindowApplier.Apply(st);
            });
        Row("Render Scale", () => RenderScale.Names[System.Math.Clamp(st.RenderScale, 0, RenderScale.Names.Length - 1)],
            () =>
            {
                // Wraps to 0 after the last named step and is applied immediately.
                st.RenderScale = (st.RenderScale + 1) % RenderScale.Names.Length;
                RenderScale.Apply(st);
            });
        Row("Field of View", () => ViewFov.Names[System.Math.Clamp(st.FieldOfView, 0, ViewFov.Names.Length - 1)],
            () =>
            {
                st.FieldOfView = (st.FieldOfView + 1) % ViewFov.Names.Length;
                ViewFov.Apply(st.FieldOfView);
            });
        // HD Menu Art only with HD art installed, its label beside the row.
        if (HdAssets.Installed)
        {
            Row("HD Menu Art", () => st.HdMenuArt ? "On" : "Off", () => Apply(!st.HdMenuArt));
            // The HD art label is listed under the HD row's slot (_slot - 1), so it scrolls with
            // that row.
            Listed(Add(318, 121, () => HdAssets.Label ?? "", null, Small), _slot - 1, 3);
        }
        // 1997 Mode: off, the 3D card look or the software renderer look.
        string[] modes = ["Off", "3D Card", "Software"];
        // The three modes come from two flags. Look1997 off means Off; on with SoftwareRenderer
        // means Software; on without it means 3D Card. A click from Software gives (2 + 1) % 3 =
        // 0, which clears both flags.
        Row("1997 Mode", () => modes[!st.Look1997 ? 0 : st.SoftwareRenderer ? 2 : 1],
            () =>
            {
                var next = ((!st.Look1997 ? 0 : st.SoftwareRenderer ? 2 : 1) + 1) % 3;
                st.Look1997 = next != 0;
                st.SoftwareRenderer = next == 2;
            });
        Row("Palette Grade", () => st.PaletteGrade ? "On" : "Off",
            () => st.PaletteGrade = !st.PaletteGrade);
        // Clamping before flipping keeps the value in 0..1. A stored 5 reads as 1, and a click
        // then sets it to 0.
        Row("Crash Blur", () => CrashBlurMode.Names[System.Math.Clamp(st.CrashBlur, 0, 1)],
            () => st.CrashBlur = 1 - System.Math.Clamp(st.CrashBlur, 0, 1));
        // Vegetation's three tiers and draw distance's two steps.
        string[] veg = ["Off", "Low", "High"];
        Row("Vegetation", () => veg[System.Math.Clamp(st.Vegetation, 0, 2)],
            () => st.Vegetation = (st.Vegetation + 1) % 3);
        // Flips between 0 and 1 on each click.
        Row("Draw Distance", () => DrawDistance.Names[st.DrawDistance],
            () => st.DrawDistance = 1 - st.DrawDistance);
        // The frame-rate cap, applied at once.
        Row("Max FPS", () => FrameLimit.Names[System.Math.Clamp(st.MaxFps, 0, FrameLimit.Names.Length - 1)],
            () =>
            {
                st.MaxFps = (st.MaxFps + 1) % FrameLimit.Names.Length;
                FrameLimiter.Apply(st);
            });
        // VSync applies at once; the log file takes effect on the next launch.
        Row("VSync", () => st.VSync ? "On" : "Off",
            () =>
            {
                st.VSync = !st.VSync;
                FrameLimiter.Apply(st);
            });
        Row("Log (restart)", () => st.LogFile ? "On" : "Off", () => st.LogFile = !st.LogFile);
        Row("3D Garage", () => st.Garage3D ? "On" : "Off", () => st.Garage3D = !st.Garage3D);
        // Car interiors, on by default, applied to the materials at once.
        Row("Car Interiors", () => st.CarInteriors ? "On" : "Off",
            () => { st.CarInteriors = !st.CarInteriors; MaterialLibrary.ApplyCarInteriors(st.CarInteriors); });
        // Renderer choice, applied at start, shown with the driver in use.
        // D3D12 sits between Vulkan and OpenGL where it is offered.
        Row("Renderer (restart)", () => StartupSettings.RowText(st.Renderer,
                StartupSettings.D3D12Offered, global::Godot.RenderingServer.GetCurrentRenderingDriverName()),
            () =>
            {
                var cycle = StartupSettings.D3D12Offered
                    ? new[] { RendererChoice.Auto, RendererChoice.Vulkan, RendererChoice.D3D12, RendererChoice.OpenGL }
                    : new[] { RendererChoice.Auto, RendererChoice.Vulkan, RendererChoice.OpenGL };
                // A stored renderer missing from the current cycle, such as D3D12 where it is not
                // offered, gives IndexOf -1. Max turns that into 0, so the next click lands on
                // Vulkan.
                st.Renderer = cycle[(System.Math.Max(0, System.Array.IndexOf(cycle, st.Renderer)) + 1) % cycle.Length];
            });
        // Reset, Done and Cancel in the small font.
        Add(288, 438, "Reset", () =>
        {
            // Window, render scale, field of view and frame-rate settings are applied immediately;
            // the others are only stored. Log and Renderer are left as they are, and nothing is
            // saved until Done.
            Shell.Settings.Resolution = "";
            WindowApplier.Apply(Shell.Settings);
            Shell.Settings.RenderScale = 0;
            RenderScale.Apply(Shell.Settings);
            Shell.Settings.FieldOfView = 0;
            ViewFov.Apply(0);
            Shell.Settings.MaxFps = 7;
            Shell.Settings.VSync = true;
            FrameLimiter.Apply(Shell.Settings);
            // This copy and the one in Cancel both take exactly 16 bytes, so the graphics array
            // must hold at least that many.
            System.Array.Copy(ShellSettings.DefaultGraphics, graphics, 16);
            Apply(true);
            Shell.Settings.Look1997 = false; Shell.Settings.SoftwareRenderer = false; Shell.Settings.PaletteGrade = false;
            Shell.Settings.CrashBlur = 1; Shell.Settings.Vegetation = 1; Shell.Settings.DrawDistance = 1;
            Shell.Settings.Garage3D = true;
            Shell.Settings.CarInteriors = true; MaterialLibrary.ApplyCarInteriors(true);
        }, Small);
        // The only action on this screen that writes the settings to disk.
        Add(350, 438, "Done", () => { Shell.Settings.Save(); Shell.Overlay(new OptionsScreen()); }, Small);
        Add(402, 438, "Cancel", () =>
        {
            // Restores every snapshotted value. It then re-applies window, render scale, field of
            // view, frame limiter and car interiors, because those rows changed live state. It
            // leaves without saving.
            System.Array.Copy(_saved, graphics, 16);
            Apply(_savedHd);
            Shell.Settings.Look1997 = _savedLook;
            Shell.Settings.SoftwareRenderer = _savedSoftware;
            Shell.Settings.PaletteGrade = _savedGrade;
            Shell.Settings.CrashBlur = _savedBlur;
            Shell.Settings.Vegetation = _savedVeg;
            Shell.Settings.DrawDistance = _savedDraw;
            Shell.Settings.LogFile = _savedLog;
            Shell.Settings.Renderer = _savedRenderer;
            Shell.Settings.Garage3D = _saved3D;
            Shell.Settings.CarInteriors = _savedInteriors;
            MaterialLibrary.ApplyCarInteriors(_savedInteriors);
            Shell.Settings.Resolution = _savedRes;
            WindowApplier.Apply(Shell.Settings);
            Shell.Settings.RenderScale = _savedScale;
            RenderScale.Apply(Shell.Settings);
            Shell.Settings.FieldOfView = _savedFov;
            ViewFov.Apply(_savedFov);
            Shell.Settings.MaxFps = _savedMaxFps;
            Shell.Settings.VSync = _savedVSync;
            FrameLimiter.Apply(Shell.Settings);
            Shell.Overlay(new OptionsScreen());
        }, Small);
    }
}
