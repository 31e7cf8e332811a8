using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using I76.Game.Shell;
using Environment = System.Environment;

namespace I76.Game.Ui;

/// <summary>
/// Shown over the main menu while the world loads beneath it. It shows the install's loading
/// card, fades up from white and down to black, and puts a status line at the foot of the screen.
/// </summary>
public partial class LoadingScreen : CanvasLayer
{
    /// <summary>The black-cleared spot in the card that the caption is drawn into.</summary>
    private const int BoxX = 94, BoxY = 386, BoxW = 451, BoxH = 42;

    /// <summary>The caption drawn along the road.</summary>
    private static readonly ImpactLabels.Spec Line = new(
        "SOMEWHERE IN THE SOUTHWEST...", 33, 0,
        9.441f, 34.919f, -0.062f, null, 18);

    private const double Fade = 0.32;

    private string? _shotPath;
    private int _shots;

    public required GameInstall Install { get; init; }

    private Control? _root;

    private Label? _status;

    private Action<int>? _ask;

    /// <summary>
    /// The loader's mission. In Nitro, a mission whose name starts with 'p' picks its own card
    /// from the addon folder when one is there.
    /// </summary>
    public string? Mission { get; init; }

    /// <summary>
    /// Shows the install's own card point-filtered: no HD art, no sharpening shader and no caption.
    /// </summary>
    public bool Faithful { get; init; }

    /// <summary>Seconds each fade takes.</summary>
    public double FadeSeconds { get; init; } = Fade;

    private void Shot()
    {
        // Runs on the render thread's post-draw hook, which can still fire around tree exit; a
        // viewport read outside the tree would fail.
        if (_shotPath is null || !IsInsideTree()) return;
        var image = GetViewport().GetTexture().GetImage()!;
        // Each frame gets its own numbered file, so "shot.png" becomes "shot_00.png",
        // "shot_01.png" and so on. A path without ".png" is written unchanged every frame,
        // overwriting itself.
        image.SavePng(_shotPath.Replace(".png", $"_{_shots++:00}.png"));
    }

    /// <summary>Fades the card up to full white modulation.</summary>
    public SignalAwaiter FadeIn() => Ramp(Colors.White);

    /// <summary>Fades the card down to black.</summary>
    public SignalAwaiter FadeOut() => Ramp(Colors.Black);

    private SignalAwaiter Ramp(Color to)
    {
        // Process pause mode keeps the fade running while the tree is paused, matching the layer's
        // Always process mode.
        var fade = CreateTween().SetPauseMode(Tween.TweenPauseMode.Process);
        // Ramps the modulate of the card root only, so the black backdrop and the status line are
        // never faded.
        fade.TweenProperty(_root, "modulate", to, FadeSeconds);
        return ToSignal(fade, Tween.SignalName.Finished);
    }

    public override void _ExitTree()
    {
        if (_shotPath is not null) RenderingServer.FramePostDraw -= Shot;
    }

    /// <summary>
    /// HD: finer art under <c>nitro/load/</c>, named after the shipped card's own file name.
    /// </summary>
    public static Image? Upscale(string pcxPath)
    {
        string name = Path.GetFileNameWithoutExtension(pcxPath).ToLowerInvariant();
        if (HdAssets.Find("nitro/load/" + name) is not { } png) return null;
        Image? image = HdAssets.LoadImage(png);
        if (image is null) GD.PushWarning($"loading screen: {png} unreadable");
        return image;
    }

    /// <summary>What the loader is working on right now, at the foot of the screen.</summary>
    public string? Status
    {
        set
        {
            if (_status is null) return;
            _status.Text = value ?? "";
        }
    }

    /// <summary>
    /// A question put to the player as a modal over the loading screen, with the mouse shown.
    /// </summary>
    /// <returns>The index answered — <c>-1</c> when the screen was dismissed or Escape pressed.</returns>
    public Task<int> Ask(string question, string[] answers)
    {
        TaskCompletionSource<int> done = new();
        Input.MouseMode = Input.MouseModeEnum.Visible;
        PanelContainer panel = new()
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            GrowHorizontal = Control.GrowDirection.Both, GrowVertical = Control.GrowDirection.Both,
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0.85f),
            BorderColor = new Color(0.8f, 0.7f, 0.4f), BorderWidthTop = 2, BorderWidthBottom = 2,
            BorderWidthLeft = 2, BorderWidthRight = 2,
            ContentMarginLeft = 24, ContentMarginRight = 24, ContentMarginTop = 18, ContentMarginBottom = 18,
        });
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 16);
        Label prompt = new() { Text = question, HorizontalAlignment = HorizontalAlignment.Center };
        prompt.AddThemeFontSizeOverride("font_size", 20);
        box.AddChild(prompt);
        HBoxContainer row = new();
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.AddThemeConstantOverride("separation", 12);
        for (int a = 0; a < answers.Length; a++)
        {
            // Copies the loop index so each button's handler keeps its own answer instead of the
            // final loop value.
            int k = a;
            Button b = new() { Text = answers[a], CustomMinimumSize = new Vector2(120, 36) };
            b.AddThemeFontSizeOverride("font_size", 18);
            b.Pressed += () => Finish(k);
            row.AddChild(b);
            // Deferred because the button is not in the tree yet, and focus can only be grabbed
            // once it is.
            if (a == 0) b.CallDeferred(Control.MethodName.GrabFocus);
        }
        box.AddChild(row);
        panel.AddChild(box);
        AddChild(panel);
        void Finish(int i)
        {
            // Escape, a button, Dismiss and the environment answer can all arrive; only the first
            // one sets the result and frees the panel.
            if (done.Task.IsCompleted) return;
            // Clearing this first stops later Escape presses and the delayed answer from reaching
            // a freed panel.
            _ask = null;
            panel.QueueFree();
            done.SetResult(i);
        }
        _ask = Finish;
        // When the variable is unset or not an integer the question waits for the player.
        if (int.TryParse(Environment.GetEnvironmentVariable("I76_LOADING_ANSWER"), out int answer))
            AnswerLater(answer);
        return done.Task;
    }

    /// <summary>`I76_LOADING_ANSWER` — answers the open question after 60 frames.</summary>
    private async void AnswerLater(int answer)
    {
        // Waits 60 process frames so the question is drawn before it is answered; any answer
        // closes it, even one outside the answer range.
        for (int a = 0; a < 60; a++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GD.Print($"loading screen: I76_LOADING_ANSWER answers {answer}");
        // Goes through the field rather than the closure so a question already closed is left
        // alone.
        _ask?.Invoke(answer);
    }

    /// <summary>Closes an open question, answering it with <c>-1</c>.</summary>
    public void Dismiss() => _ask?.Invoke(-1);

    public override void _UnhandledInput(InputEvent e)
    {
        // Echo repeats are ignored so that holding Escape answers only once.
        if (_ask is null || e is not InputEventKey { Pressed: true, Echo: false } key) return;
        if (key.Keycode == Key.Escape) { _ask(-1); GetViewport().SetInputAsHandled(); }
    }

    public override void _Ready()
    {
        // Layer 100 keeps the screen above the main menu and the loading world.
        Layer = 100;
        // Always keeps fades, questions and input working while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // Something black till the first frame lands.
        AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1,
            MouseFilter = Control.MouseFilterEnum.Ignore });
        // Starts fully black so the first FadeIn ramps up from black.
        _root = new Control { AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = Colors.Black };
        AddChild(_root);
        _status = new Label
        {
            AnchorLeft = 0, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetTop = -40, OffsetBottom = -12,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _status.AddThemeFontSizeOverride("font_size", 18);
        _status.AddThemeColorOverride("font_outline_color", Colors.Black);
        _status.AddThemeConstantOverride("outline_size", 5);
        AddChild(_status);

        string? path;
        // A mission's own card in the addon folder, else the addon's `loadscr.pcx`, else any `loadscr.pcx`.
        string? missionCard = Install.IsNitro && Mission is { Length: > 1 } mm
                              && char.ToLowerInvariant(mm[0]) == 'p'
            ? Install.Resolve("addon", Path.GetFileNameWithoutExtension(mm) + "load.pcx") : null;
        path = missionCard ?? Install.Resolve("addon", "loadscr.pcx")
               ?? Install.FindFile("loadscr.pcx");

        // `I76_LOADING_CARD=name` — picks the addon's `<name>load.pcx` instead.
        if (Environment.GetEnvironmentVariable("I76_LOADING_CARD") is { Length: > 0 } card
            && Install.Resolve("addon", card + "load.pcx") is { } shipped)
            path = shipped;

        // With no card found the screen keeps only its black backdrop and status line, and no
        // screenshot hook is registered.
        if (path is null) return;
        // HD art is skipped in faithful mode, which always shows the shipped pixels.
        Image? hd = Faithful ? null : Upscale(path);
        bool smooth = hd is not null;
        // Nitro card rows are used only when neither faithful mode nor HD art applies.
        NitroCards.Line[]? nitro = !Faithful && !smooth && Install.IsNitro
                && NitroCards.Of(Path.GetFileNameWithoutExtension(path)) is { } rows ? rows : null;
        // The layered Nitro card replaces the flat image only when its lettering is available.
        bool tinted = nitro is not null && NitroCardLayer.HasImpact();
        if (hd is null)
        {
            // The install's own card, decoded through its palette.
            var pcx = Pcx.Parse(File.ReadAllBytes(path));
            hd = Image.CreateEmpty(pcx.Width, pcx.Height, false, Image.Format.Rgb8);
            for (int y = 0; y < pcx.Height; y++)
            for (int x = 0; x < pcx.Width; x++)
            {
                // Each source pixel is a palette index; the palette holds three bytes per entry,
                // so index 5 reads bytes 15, 16 and 17. An index past the palette's end throws.
                int i = pcx.Pixels[y * pcx.Width + x] * 3;
                hd.SetPixel(x, y, Color.Color8(pcx.Palette[i], pcx.Palette[i + 1], pcx.Palette[i + 2]));
            }
        }
        else hd.GenerateMipmaps();

        if (tinted)
        {
            _root.AddChild(new NitroCardLayer { Lines = nitro! });
        }
        else
        _root.AddChild(new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(hd),
            AnchorRight = 1, AnchorBottom = 1, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = Faithful ? CanvasItem.TextureFilterEnum.Nearest
                : smooth ? CanvasItem.TextureFilterEnum.LinearWithMipmaps
                : CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = Faithful || smooth || !Install.IsNitro ? null : new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://Shaders/sharp_card.gdshader"),
            },
        });
        if (Environment.GetEnvironmentVariable("I76_LOADING_SHOT") is { } shot)
        {
            _shotPath = shot;
            RenderingServer.FramePostDraw += Shot;
        }
        // Nitro cards carry no road caption, and faithful mode shows none.
        if (Faithful || Install.IsNitro) return;

        // The caption along the road, over the card.
        ImpactLayer caption = new() { Name = "Impact" };
        _root.AddChild(caption);
        // The caption is skipped when the layer reports itself unavailable.
        if (caption.Available) caption.Put(BoxX, BoxY, BoxW, BoxH, Line, Colors.White);
    }
}
