namespace I76.Game.Boot;

using System;
using Godot;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using I76.Formats.Input;
using I76.Formats.Installers;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using Environment = System.Environment;

/// The title screen, when more than one game is present: two logos, black
/// between them, Left / Right to choose, Enter starts.
/// Esc here quits.
public partial class GameChooser : CanvasLayer
{
    public enum PadAct { None, Accept, Quit }

    private const string Section = "chooser";
    private const string LastKey = "last";
    /// <summary>
    /// These are bit masks over the step's buttons: bit 0 accepts, and bits 1 and 2 (6) quit.
    /// </summary>
    private const int AcceptButtons = 1;
    private const int QuitButtons = 6;

    private readonly List<Logo> _logos = [];
    private readonly PadRepeater _pad = new();
    private Task _loading;
    private Control _root;
    private bool _chosen;

    public required List<AvailableGame> Games { get; init; }
    public Action<AvailableGame> OnChosen { get; init; }

    /// Whether switching games is offered; I76_SHOW_SWITCH=1 turns it on
    /// from the start.
    public static bool SwitchAvailable =
        Environment.GetEnvironmentVariable("I76_SHOW_SWITCH") == "1";

    /// True from _Ready until the logos are loaded and the tiles are built.
    public static bool Loading { get; private set; }

    /// Which game was chosen last. Null when there is no record.
    public static GogGame? Last()
    {
        var cfg = new ConfigFile();
        if (cfg.Load("user://settings.cfg") != Error.Ok) return null;
        // Any value other than the two known names reads as no record.
        return (string)cfg.GetValue(Section, LastKey, "") switch
        {
            "i76" => GogGame.I76,
            "nitro" => GogGame.Nitro,
            _ => null,
        };
    }

    /// The choice is remembered for the next start.
    public static void RememberChoice(GogGame g)
    {
        var cfg = new ConfigFile();
        // The load result is ignored: with no file yet, this writes a fresh one that holds just
        // this key.
        cfg.Load("user://settings.cfg");
        // Every game other than Nitro is stored as "i76".
        cfg.SetValue(Section, LastKey, g == GogGame.Nitro ? "nitro" : "i76");
        cfg.Save("user://settings.cfg");
    }

    public override void _Ready()
    {
        Layer = 100;
        // Once the chooser has been shown, switching stays offered for the rest of the process.
        SwitchAvailable = true;
        Loading = true;
        var black = new ColorRect { Color = Godot.Colors.Black };
        black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(black);
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Pass };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        foreach (var g in Games) _logos.Add(new Logo { Game = g });
        // Decoding runs off the main thread. The tiles are only built once this task completes,
        // and _Process checks that.
        _loading = Task.Run(() => { foreach (var l in _logos) l.Image = LoadLogo(l.Game); });
    }

    public override void _Process(double delta)
    {
        if (_loading == null)
        {
            PollPad(delta);
            return;
        }
        // Until the load finishes there are no tiles, so pad input is ignored and not acted on.
        if (!_loading.IsCompleted) return;
        _loading = null;
        // A pad button held all through the logo load does nothing but repeat.
        _pad.Settle();
        Build();
        Loading = false;
    }

    /// Through Controls.Focused too: a background game window must not let
    /// it route B to quit.
    private void PollPad(double delta)
    {
        IReadOnlyList<PadRaw> pads = Controls.PadSource.Read();
        // With no pad, or when the window is not focused, an empty reading still goes to the
        // repeater so that it sees the release.
        PadRaw raw = pads.Count > 0 && Controls.Focused() ? pads[0] : default;
        var step = _pad.Update(raw, delta);
        switch (Act(step))
        {
            case PadAct.Accept:
                // Accept needs a focused tile. A second accept after a choice does nothing.
                if (_chosen || GetViewport().GuiGetFocusOwner() is not Tile tile) break;
                Choose(tile.Game);
                break;
            case PadAct.Quit:
                // This stops a later accept from choosing while the quit is under way.
                _chosen = true;
                GetTree().Quit();
                break;
        }
    }

    /// A choice needs the accept button and nothing else; the quit buttons
    /// quit.
    public static PadAct Act(PadRepeater.Step step)
    {
        if (((int)step.Buttons & AcceptButtons) != 0) return PadAct.Accept;
        // Accept is tested first, so a step that holds both accept and a quit button chooses
        // rather than quits.
        if (((int)step.Buttons & QuitButtons) != 0) return PadAct.Quit;
        return PadAct.None;
    }

    /// The logo as it is drawn: native colours, cropped to the art. null
    /// when a logo can't be used - the buttons are then the game title.
    public static Image LoadLogo(AvailableGame g)
    {
        try
        {
            // An installed game reads the database from disk. Otherwise it is read out of the
            // installer, and a missing file becomes FileNotFoundException so that it lands in the
            // catch below.
            ShellDatabase db = g.InstallDir != null
                ? ShellDatabase.Open(new GameInstall(g.InstallDir)
                    .FindFile(g.ShellDatabaseName)
                    ?? throw new FileNotFoundException(g.ShellDatabaseName), translate: true)
                : new ShellDatabase(GogInstaller.Open(g.InstallerPath)
                    .ReadFile(g.ShellDatabaseName)
                    ?? throw new FileNotFoundException(g.ShellDatabaseName), translate: true);
            return Crop(db.Background(26));
        }
        catch (Exception e) when (
            e is IOException or InstallerException or InvalidDataException
            or UnauthorizedAccessException or KeyNotFoundException)
        {
            GD.PushWarning($"chooser: no logo for {g.Title}: {e.Message}");
            return null;
        }
    }

    private static Image Crop(Pcx p)
    {
        var data = new byte[p.Width * p.Height * 4];
        // Bounds start inverted, so that x1 staying at -1 means no pixel above the threshold was
        // found.
        int x0 = p.Width, y0 = p.Height, x1 = -1, y1 = -1;
        for (int y = 0; y < p.Height; y++)
            for (int x = 0; x < p.Width; x++)
            {
                int i = y * p.Width + x, px = p.Pixels[i];
                byte r = p.Palette[px * 3], g = p.Palette[px * 3 + 1], b = p.Palette[px * 3 + 2];
                data[i * 4] = r; data[i * 4 + 1] = g; data[i * 4 + 2] = b; data[i * 4 + 3] = 255;
                // Near-black counts as background for the crop.
                if (r + g + b > 60)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
                    x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
            }
        var img = Image.CreateFromData(p.Width, p.Height, false, Image.Format.Rgba8, data);
        // An all-dark image is returned whole, uncropped.
        if (x1 < 0) return img;
        // A 10 px margin is kept round the art, clamped to the image. For example, art spanning x
        // 5..90 on a 100-wide image crops to 0..99.
        x0 = Math.Max(0, x0 - 10);
        y0 = Math.Max(0, y0 - 10);
        x1 = Math.Min(p.Width - 1, x1 + 10);
        y1 = Math.Min(p.Height - 1, y1 + 10);
        return img.GetRegion(new Rect2I(x0, y0, x1 - x0 + 1, y1 - y0 + 1));
    }

    private void Build()
    {
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        row.OffsetLeft = row.OffsetRight = 0;
        row.OffsetTop = 60;
        row.OffsetBottom = -60;
        row.AddThemeConstantOverride("separation", 24);
        _root.AddChild(row);
        // Focus starts on the game chosen last, else on the first.
        var last = Last();
        Tile focus = null;
        var tiles = new List<Tile>();
        foreach (var l in _logos)
        {
            var tile = new Tile(l.Game, l.Image);
            tile.Pressed += () => Choose(tile.Game);
            row.AddChild(tile);
            tiles.Add(tile);
            // The first tile is the default. A later tile whose game matches the last choice takes
            // focus over it.
            if (focus == null || l.Game.Game == last) focus = tile;
        }
        // Wraparound so the pad never dead-ends on the outer tiles.
        for (int i = 0; i < tiles.Count; i++)
        {
            // Adding Count - 1 before the modulo keeps the index non-negative: tile 0's left is
            // the last tile.
            tiles[i].FocusNeighborLeft = tiles[(i + tiles.Count - 1) % tiles.Count].GetPath();
            tiles[i].FocusNeighborRight = tiles[(i + 1) % tiles.Count].GetPath();
        }
        var hint = new Label
        {
            Text = "Left / Right to choose   Enter to start   Esc to quit",
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1, 1, 1, 0.35f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
        hint.OffsetTop = -28;
        hint.OffsetBottom = -8;
        _root.AddChild(hint);
        // Which build this is.
        var build = new Label
        {
            Text = BuildInfo.Line,
            Name = "Build",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            Modulate = new Color(1, 1, 1, 0.35f),
        };
        build.AddThemeFontSizeOverride("font_size", 11);
        build.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight);
        build.GrowHorizontal = Control.GrowDirection.Begin;
        build.OffsetLeft = -300;
        build.OffsetRight = -6;
        build.OffsetTop = -20;
        build.OffsetBottom = -4;
        _root.AddChild(build);
        _root.AddChild(UpdateNotice.Link());
        UpdateNotice.Start(_root);
        // Deferred, so that the grab happens after the row has entered the tree and been laid out.
        focus?.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// Test entry: choose a game by id, so every branch is reachable headlessly.
    public void Pick(GogGame g) => Choose(Games.First(x => x.Game == g));

    private void Choose(AvailableGame g)
    {
        // Only the first choice counts; clicks and pad presses after it are ignored.
        if (_chosen) return;
        _chosen = true;
        GD.Print($"chooser: {g.Title} ({(g.Installed ? g.InstallDir : g.InstallerPath)})");
        RememberChoice(g.Game);
        OnChosen?.Invoke(g);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Esc quits here from anywhere, since nothing else handles ui_cancel.
        if (e.IsActionPressed("ui_cancel"))
        {
            GetTree().Quit();
            GetViewport().SetInputAsHandled();
        }
    }

    /// A game and its decoded logo, filled in off the main thread.
    private sealed class Logo
    {
        public AvailableGame Game;
        public Image Image;
    }

    /// One tile: logo (or the title in its place) and, when not installed,
    /// the note that it will be unpacked.
    private sealed partial class Tile : Button
    {
        private readonly TextureRect _pic;
        private Godot.Tween _fade;

        public AvailableGame Game { get; }

        public Tile(AvailableGame game, Image logo)
        {
            Game = game;
            Flat = true;
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            CustomMinimumSize = new Vector2(200, 120);
            FocusMode = Control.FocusModeEnum.All;
            // No boxes around the tile; the light level shows focus instead.
            var none = new StyleBoxEmpty();
            // Every state gets the empty box, so no state draws a frame.
            foreach (var s in new[] { "normal", "pressed", "disabled" })
                AddThemeStyleboxOverride(s, none);
            AddThemeStyleboxOverride("hover", none);
            AddThemeStyleboxOverride("focus", none);
            AddThemeStyleboxOverride("hover_pressed", none);
            _pic = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _pic.SetAnchorsPreset(LayoutPreset.FullRect);
            _pic.OffsetLeft = _pic.OffsetTop = 12;
            _pic.OffsetRight = -12;
            // On an uninstalled tile the picture leaves room at the bottom for the unpack note.
            _pic.OffsetBottom = game.Installed ? -12 : -56;
            if (logo != null) _pic.Texture = ImageTexture.CreateFromImage(logo);
            AddChild(_pic);
            if (logo == null)
            {
                var label = new Label
                {
                    Text = game.Title,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                label.AddThemeFontSizeOverride("font_size", 28);
                label.SetAnchorsPreset(LayoutPreset.FullRect);
                AddChild(label);
            }
            if (!game.Installed)
            {
                var note = new Label
                {
                    Text = game.Title + " will be unpacked from the GOG installer\n("
                        + GogInstaller.Mb(game.InstallerBytes) + ")",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Modulate = new Color(1, 1, 1, 0.6f),
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                note.AddThemeFontSizeOverride("font_size", 13);
                note.SetAnchorsPreset(LayoutPreset.BottomWide);
                note.OffsetTop = -50;
                note.OffsetBottom = -8;
                AddChild(note);
            }
            // The pointer takes the focus, whichever tile has the focus reads
            // bright, and the change eases in.
            MouseEntered += () => { if (!HasFocus()) GrabFocus(); };
            FocusEntered += Lit;
            FocusExited += Lit;
            // This sets the starting look before the tile is in the tree, where Lit applies it
            // directly without tweening.
            Lit();
        }

        private void Lit()
        {
            var to = HasFocus() ? Godot.Colors.White : new Color(0.20f, 0.20f, 0.20f);
            // A running fade is stopped so that two tweens never fight over the modulate.
            _fade?.Kill();
            // CreateTween needs the node inside the tree, so outside it the colour is set at once.
            if (!IsInsideTree())
            {
                _pic.Modulate = to;
                return;
            }
            _fade = CreateTween();
            _fade.TweenProperty(_pic, "modulate", to, 0.18);
        }
    }
}
