using System.Linq;
using Godot;
using I76.Formats.Vfs;

namespace I76.Game.Ui;

/// <summary>
/// A banner announcing a checkpoint return or restart over the HUD. It holds for
/// <see cref="Hold"/>, fades over <see cref="Fade"/> and then frees itself.
/// While the tree is paused its timer does not advance.
/// </summary>
public partial class CheckpointNotice : CanvasLayer
{
    /// <summary>
    /// Used both to locate the banner font and as the fallback folder when the install lookup finds
    /// nothing.
    /// </summary>
    public required string InstallDir { get; init; }
    /// <summary>
    /// When set, the font is drawn without antialiasing.
    /// </summary>
    public bool Faithful { get; init; }

    /// <summary>The banner's own line.</summary>
    public string Text { get; init; } = "Checkpoint";

    /// <summary>How long the banner holds at full strength (it then fades over <see cref="Fade"/>).</summary>
    public double Hold { get; init; } = 1.6;
    private const double Fade = 0.9;

    private Label? _label;
    private double _t;

    public override void _Ready()
    {
        // Drawn above lower canvas layers so the banner sits over the HUD.
        Layer = 30;
        // Keeps processing while paused; _Process itself stops the timer then.
        ProcessMode = ProcessModeEnum.Always;

        _label = new Label
        {
            Text = Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var inst = new GameInstall(InstallDir);
        var font = new FontFile { Antialiasing = Faithful ? TextServer.FontAntialiasing.None : TextServer.FontAntialiasing.Gray };
        // A failed load leaves the label on the theme's default font instead of throwing.
        if (font.LoadDynamicFont(inst.FindFile("Lee_____.ttf") ?? System.IO.Path.Combine(InstallDir, "Lee_____.ttf")) == Error.Ok)
            _label.AddThemeFontOverride("font", font);
        _label.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.75f, 1f));
        _label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        AddChild(_label);
        Place();
    }

    private void Place()
    {
        var size = GetViewport().GetVisibleRect().Size;
        // Scaled against a 480-pixel-high reference screen.
        float s = size.Y / 480f;
        // Floors of 12 px font and 2 px outline keep the text legible on very small windows; e.g.
        // 720 px high gives s = 1.5, font 39, outline 7.
        _label!.AddThemeFontSizeOverride("font_size", Mathf.Max(12, (int)(26f * s)));
        _label.AddThemeConstantOverride("outline_size", Mathf.Max(2, (int)(5f * s)));
        int lines = Text.Count(c => c == '\n') + 1;
        _label.Size = new Vector2(size.X, 40f * s * lines);
        // Bottom-center, just above the HUD's prompt band.
        _label.Position = new Vector2(0f, size.Y - 172f * s - 32f * s * (lines - 1));
    }

    public override void _Process(double delta)
    {
        if (GetTree().Paused) return;   // the timer stops while the game is paused
        _t += delta;
        // Re-placed every frame so a window resize is followed while the banner is up.
        Place();
        // Alpha goes linearly from 1 to 0 over Fade; e.g. with Hold 1.6, at t = 2.05 it is 0.5.
        float alpha = _t < Hold ? 1f : (float)System.Math.Max(0, 1 - (_t - Hold) / Fade);
        _label!.Modulate = new Color(1f, 1f, 1f, alpha);
        if (_t > Hold + Fade) QueueFree();
    }
}
