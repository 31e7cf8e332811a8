using I76.Game.Shell.Garage3D;

namespace I76.Game.Shell;

public sealed record MeleeChassis(
    int Model, int Variant,
    Action<int> Done,
    Action Cancel)
{
    /// <summary>Per-race reward numbers.</summary>
    public MeleeData? Data { get; init; }

    public Action<int, int>? DoneAs { get; init; }
}

public sealed class PartsCatalogScreen : ShellScreen
{
    public override bool EscapeOpensOptions => false;
    public required ShellScreen Back { get; init; }
    public override void Enter() => Repaint();
    public override void Repaint()
    {
        //Background 4 is the whole catalogue panel; its back button is (249,452)-(388,469).
        Frame.LoadBackground(Shell.Db, 4, true);
    }

    /// <summary>
    /// The pad region and the click test in Tick must both follow the back button rectangle in the
    /// background.
    /// </summary>
    public override IReadOnlyList<PadRegion> PadRegions => new[] { PadRegion.Of((249, 388, 452, 469)) };
    public override void Tick()
    {
        var m = Shell.Mouse;
        if (Shell.Keys.Contains(Godot.Key.Escape)) { Shell.Go(Back); return; }
        // Bounds are exclusive on every side, the same as In in the popups.
        if (Shell.Clicked && 249 < m.X && m.X < 388 && 452 < m.Y && m.Y < 469)
        {
            Shell.Sound(Sfx.Select);
            Shell.Go(Back);
        }
    }
}

public static class ChassisForm
{
    /// <summary>Opens the 3D garage room unless the setting is off or
    /// I76_GARAGE_2D=1 forces the 2D garage screen.</summary>
    public static ShellScreen Create(Shell shell, MeleeChassis mc)
        => !shell.Settings.Garage3D || Environment.GetEnvironmentVariable("I76_GARAGE_2D") == "1"
            ? new GarageScreen { Melee = mc }
        : new Garage3DScreen { Melee = mc };
}

/// <summary>The ink palette shared by the 3D garage room and the 2D screens:
/// one tan paper, one strong orange/red accent family.</summary>
public static class GarageInk
{
    public static readonly Godot.Color Paper = new(0.9372549f, 0.7411765f, 0.3529412f);
    public static readonly Godot.Color Ink = new(0.1882353f, 0.14509805f, 0.06666667f);
    public static readonly Godot.Color Rule = new(0.47058824f, 0.38431373f, 0.25882354f, 0.9f);
    public static readonly Godot.Color Bar = new(0.89411765f, 0.85490197f, 0.76862746f, 0.5f);
    public static readonly Godot.Color Red = new(0.5882353f, 0.14117648f, 0.08627451f);
    public static readonly Godot.Color Orange = new(0.92941177f, 0.61960787f, 0.2901961f);
    public static readonly Godot.Color OrangeHi = new(0.98039216f, 0.6901961f, 0.36078432f);
    public static readonly Godot.Color OrangeLo = new(0.74509805f, 0.4862745f, 0.21960784f);
    public static readonly Godot.Color OrangeEdge = new(0.36078432f, 0.22745098f, 0.08627451f);
    public static readonly Godot.Color Label = new(0.3372549f, 0.25882354f, 0.14901961f);
    public static readonly Godot.Color Green = new(0.5882353f, 0.6901961f, 0.30588236f, 0.88f);
    public static readonly Godot.Color Shadow = new(0f, 0f, 0f, 0.92f);
}

/// <summary>The chassis forms' typefaces: the hand-lettered entries and the printed sans.</summary>
public enum GFace { Sans, SansBold, Hand }

/// <summary>One text role for the garage -- the 3D tooltips and the 2D richtext
/// meters name these instead of carrying raw face/size constants around.</summary>
public readonly record struct GText(GFace Face, float Size)
{
    /// <summary>Instruments/toggles.</summary>
    public static readonly GText Label = new(GFace.Sans, 12.5f);
    public static readonly GText Note = new(GFace.Sans, 12f);
    public static readonly GText Value = new(GFace.Hand, 15f);
    /// <summary>Spinner strings.</summary>
    public static readonly GText Entry = new(GFace.Hand, 15f);
    public static readonly GText Name = new(GFace.Hand, 16.5f);
    public static readonly GText Heading = new(GFace.SansBold, 12.5f);
    public static readonly GText ButtonBig = new(GFace.SansBold, 14.5f);
    public static readonly GText ButtonSmall = new(GFace.SansBold, 11.5f);
}

/// <summary>The fonts the garage draws with, loaded once per hand-font path.</summary>
public static class GarageFonts
{
    private static Godot.Font? _hand, _sans, _bold;
    private static string? _handPath;
    private static bool _loaded;

    /// <param name="leePath">Path of the hand-lettered font file, or null to
    /// use the sans face in its place.</param>
    public static void Load(string? leePath)
    {
        // Loading again with the same path does nothing; a different path, null included, reloads
        // all three faces.
        if (_loaded && _handPath == leePath) return;
        _loaded = true; _handPath = leePath;
        _hand = null;
        if (leePath is not null)
        {
            var ff = new Godot.FontFile { Antialiasing = Godot.TextServer.FontAntialiasing.Gray,
                                          Hinting = Godot.TextServer.Hinting.None,
                                          SubpixelPositioning = Godot.TextServer.SubpixelPositioning.Auto };
            // If the font file fails to load, _hand stays null and falls back to sans below.
            if (ff.LoadDynamicFont(leePath) == Godot.Error.Ok) _hand = ff;
        }
        //The sans faces come from HdAssets; the hand face falls back to sans.
        _sans = HdAssets.Arial(false, Godot.TextServer.FontAntialiasing.Gray, Godot.TextServer.Hinting.None);
        _bold = HdAssets.Arial(true, Godot.TextServer.FontAntialiasing.Gray, Godot.TextServer.Hinting.None);
        // The fallback comes after _sans is set so the hand face is never null once Load has run.
        _hand ??= _sans;
    }

    /// <summary>
    /// Any face other than Hand or Sans is given the bold face. Before Load runs the fields are
    /// null, and the null-forgiving operator only hides that.
    /// </summary>
    public static Godot.Font Of(GFace f) => f switch
    {
        GFace.Hand => _hand!,
        GFace.Sans => _sans!,
        _ => _bold!
    };
}
