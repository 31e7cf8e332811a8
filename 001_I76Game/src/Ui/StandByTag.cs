using System;
using Godot;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using I76.Game.Boot;
using I76.Game.Shell;

namespace I76.Game.Ui;

/// <summary>The stand-by screen's label, in the impact font at a third of its scale, set bottom-right of the
/// 640x480 picture, with the loading clip's ink as the fallback where the font is not available.</summary>
public partial class StandByTag : Control
{
    private const float Scale = 0.33f;
    private const float Margin = 14;
    private const float Opacity = 1f;
    public const double FadeSeconds = 0.4;

    public required GameInstall Install { get; init; }
    public Vector2 Picture { get; set; } = new(640, 480);

    private bool _fading;
    private ImpactLayer _impact;   // the polished pipeline, if it can reach the file
    private TextureRect _art;      // else the picture itself
    private Vector2I _artSize;
    private Vector2 _laidFor = -Vector2.One;
    private Rect2I _ink, _box;
    private ImpactLabels.Spec _spec;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        bool nitro = Install.IsNitro;
        (_box, _spec) = BootSplash.StandBy(nitro);
        _ink = BootSplash.StandByInk(nitro);
        Visible = false;   // nothing over the loading frame

        // The impact font where it is available; otherwise the ink cut from loadgame.pcx.
        _impact = new ImpactLayer { Name = "Impact" };
        AddChild(_impact);
        // With the impact font available the ink clip is never loaded, so _art stays null and
        // Layout touches only the impact layer.
        if (_impact.Available) return;
        _impact.QueueFree();
        _impact = null;
        var image = Art();
        if (image is null) return;
        _artSize = new Vector2I(image.GetWidth(), image.GetHeight());
        _art = new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(image),  // once; a new Image per frame is a new GPU texture
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_art);
    }

    /// <summary>The clip's ink, scaled and snapped back to its palette; null where the file is missing,
    /// unreadable or too small for the ink.</summary>
    private Image Art()
    {
        var path = Install.Resolve("addon", "loadgame.pcx") ?? Install.FindFile("loadgame.pcx");
        if (path is null) return null;
        Pcx clip;
        try { clip = Pcx.Parse(System.IO.File.ReadAllBytes(path)); }
        catch (Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException) { return null; }

        var ink = _ink;
        // The ink rectangle must lie inside the clip; an empty or out-of-bounds rectangle gives
        // null, so no label is drawn.
        if (ink.Size.X <= 0 || ink.End.X > clip.Width || ink.End.Y > clip.Height) return null;
        var full = Image.CreateEmpty(ink.Size.X, ink.Size.Y, false, Image.Format.Rgb8);
        for (int y = 0; y < ink.Size.Y; y++)
            for (int x = 0; x < ink.Size.X; x++)
            {
                // Each pixel is a palette index; three bytes per entry give the offset of its red,
                // green and blue.
                int o = clip.Pixels[(ink.Position.Y + y) * clip.Width + ink.Position.X + x] * 3;
                full.SetPixel(x, y, Color.Color8(clip.Palette[o], clip.Palette[o + 1], clip.Palette[o + 2]));
            }
        // Scaled down, then each texel snapped to the nearest palette entry; near-black goes transparent.
        int w = Mathf.Max(1, Mathf.RoundToInt(ink.Size.X * Scale));
        int h = Mathf.Max(1, Mathf.RoundToInt(ink.Size.Y * Scale));
        full.Resize(w, h, Image.Interpolation.Lanczos);
        var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = full.GetPixel(x, y);          // the resampled texel's colour
                int i = 0, best = int.MaxValue;
                for (int p = 0; p < 256; p++)         // and redrawn from the palette
                {
                    // Colour channels are floats from 0 to 1, so they are scaled back to 0..255
                    // before comparing with palette bytes.
                    int dr = clip.Palette[p * 3] - (int)(c.R * 255), dg = clip.Palette[p * 3 + 1] - (int)(c.G * 255), db = clip.Palette[p * 3 + 2] - (int)(c.B * 255);
                    // Uses squared RGB distance with a strict less-than, so on a tie the lowest
                    // palette index wins.
                    if (dr * dr + dg * dg + db * db < best) { best = dr * dr + dg * dg + db * db; i = p; }
                }
                var g = Color.Color8(clip.Palette[i * 3], clip.Palette[i * 3 + 1], clip.Palette[i * 3 + 2]);
                // A snapped colour whose channel sum is at most 60 out of 765 becomes transparent,
                // which drops the clip's dark background.
                img.SetPixel(x, y, g.R8 + g.G8 + g.B8 <= 60 ? Colors.Transparent : g);
            }
        return img;
    }

    public void FadeIn()
    {
        // Once a fade has started, further calls return at once; a second tween would reset alpha
        // to 0 and darken the label again.
        if (_fading) return;   // restarting the tween restarts the dark
        _fading = true;
        Modulate = new Color(1, 1, 1, 0);
        Visible = true;
        // The tween uses Process pause mode, so the fade still runs while the tree is paused, as
        // on a loading screen.
        CreateTween().SetPauseMode(Tween.TweenPauseMode.Process).TweenProperty(this, "modulate:a", Opacity, FadeSeconds);
    }

    public override void _Process(double delta)
    {
        // Laid out again only when the viewport's size has changed.
        if (Visible && GetViewportRect().Size != _laidFor) Layout();
    }

    /// <summary>The picture fitted into the viewport at its aspect ratio, centred.</summary>
    private Rect2 PictureRect()
    {
        Vector2 window = GetViewportRect().Size;
        float k = Mathf.Min(window.X / Picture.X, window.Y / Picture.Y);
        Vector2 picture = Picture * k;
        return new Rect2((window - picture) / 2, picture);
    }

    private void Layout()
    {
        // The size is stored first, so a rect of zero width still counts as laid out and is not
        // retried each frame.
        _laidFor = GetViewportRect().Size;
        var rect = PictureRect();
        if (rect.Size.X <= 0) return;
        float k = rect.Size.Y / Picture.Y;    // picture pixels -> physical pixels
        var ink = new Vector2(_ink.Size.X, _ink.Size.Y) * Scale;
        var at = new Vector2(Picture.X - Margin - ink.X, Picture.Y - Margin - ink.Y).Round();

        // The clip scales by whole multiples only.
        if (_art != null)
        {
            // The fallback art is scaled by k rounded to a whole number, never below 1, to keep
            // nearest-filtered pixels even; a 1280x960 viewport gives k = 2.
            int ke = Mathf.Max(1, Mathf.RoundToInt(k));
            var size = new Vector2(_artSize.X * ke, _artSize.Y * ke);
            // The art's bottom-right corner sits Margin picture pixels inside the fitted picture,
            // converted to the node's local space.
            _art.Position = (rect.End - Vector2.One * Margin * k).Round() - size - GlobalPosition;
            _art.Size = size;
        }

        if (_impact != null)
        {
            Vector2 window = GetViewportRect().Size;
            float fit = Mathf.Min(window.X / 640, window.Y / 480);
            var origin = (window - new Vector2(640, 480) * fit) / 2;   // the 640x480 plane, centred
            // The impact layer works on a fixed 640x480 plane, so the physical position is mapped
            // back onto it and moved by the box-to-ink offset.
            var p = (rect.Position + at * k - origin) / fit - new Vector2(_ink.Position.X - _box.Position.X, _ink.Position.Y - _box.Position.Y) * Scale;
            // Every metric of the font spec is scaled by the same factor as the ink, so text and
            // fallback art are the same size.
            var spec = _spec with { Size = _spec.Size * Scale, Track = _spec.Track * Scale, X = _spec.X * Scale, Baseline = _spec.Baseline * Scale, WordSpace = _spec.WordSpace * Scale };
            _impact.Clear();
            int x = Mathf.RoundToInt(p.X), y = Mathf.RoundToInt(p.Y);
            // The shadow is put first so the white text draws over it.
            _impact.Put(x + 1, y + 1, 0, 0, spec, new Color(0, 0, 0, 0.45f));   // drop shadow
            _impact.Put(x, y, 0, 0, spec, Colors.White);
        }
    }
}
