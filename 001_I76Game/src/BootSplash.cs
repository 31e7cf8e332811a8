using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Shell;
using I76.Game.Shell;

/// <summary>Stand-by screen / boot splash: the install's loading card over black.</summary>
public static class BootSplash
{
    const string EnginePath = "res://Assets/boot_splash.png";
    /// <summary>
    /// Both the HD card and the retail card are brought to this 4:3 size, so the fitting boxes
    /// scale by 3.
    /// </summary>
    const int W = 1920, H = 1440;

    static CanvasLayer _overlay;
    static bool _shown;
    static TextureRect _overlayPic;

    /// <summary>One splash-time fitting: the card's measured ink, the box painted over, and the text spec.</summary>
    sealed record Line(Rect2I Ink, Rect2I Box, ImpactLabels.Spec Spec);
    static readonly Line[] Lines =
    {
        new(new(213, 395, 249, 27), new(205, 388, 265, 40), new("PLEASE STAND BY . . .", 32f, 0f, 6.695f, 33.094f, 0.062f, null, 18.5f, false, false, 0x6D6D6D)),
        new(new(195, 415, 263, 31), new(187, 408, 280, 44), new("PLEASE STAND BY...", 37f, 0f, 6.34f, 36.884f, 0.062f, null, 18.625f, false, false, 0x6D6D6D)),
    };

    /// <summary>The stand-by card's text fitting, the base game's card or Nitro's: the box the
    /// words are painted into and how they are set.</summary>
    internal static (Rect2I Box, ImpactLabels.Spec Spec) StandBy(bool nitro)
    {
        var line = Lines[nitro ? 1 : 0];
        return (line.Box, line.Spec);
    }

    /// <summary>Where the stand-by card's own words stand (its measured ink).</summary>
    internal static Rect2I StandByInk(bool nitro) => Lines[nitro ? 1 : 0].Ink;

    /// <summary>Whether the Impact face is installed at the default rendering.</summary>
    static bool ImpactInstalled() =>
        HdAssets.Impact(TextServer.FontAntialiasing.Gray, TextServer.Hinting.Light) != null;

    /// <summary>The card itself: the installed HD card when allowed and present, else the retail card with
    /// its fitting's box blacked out.</summary>
    /// <param name="faithful">The card is the installed retail loadgame.pcx, with no fitting.</param>
    static (Image Picture, Line Line) Prepare(string path, string hdPath, bool faithful, bool impact)
    {
        if (!faithful && hdPath != null && HdAssets.LoadImage(hdPath) is { } hd)
        {
            // Rgb8 matches the retail path, so both branches yield the same format.
            hd.Convert(Image.Format.Rgb8);
            if (hd.GetWidth() != W || hd.GetHeight() != H)
                hd.Resize(W, H, Image.Interpolation.Lanczos);
            return (hd, null);
        }
        Pcx pcx = Pcx.Parse(File.ReadAllBytes(path));
        var rgb = new byte[pcx.Width * pcx.Height * 3];
        // Each palette index expands to its three RGB bytes.
        for (int i = 0; i < pcx.Pixels.Length; i++)
            Array.Copy(pcx.Palette, pcx.Pixels[i] * 3, rgb, i * 3, 3);
        Rect2I ink = Ink(pcx, rgb);
        // Only the stock 640×480 card gets a fitting, and only the one whose ink matches.
        Line line = !faithful && impact && pcx.Width == 640 && pcx.Height == 480
            ? Lines.FirstOrDefault(l => l.Ink == ink) : null;
        var img = Image.CreateFromData(pcx.Width, pcx.Height, false, Image.Format.Rgb8, rgb);
        // The box is blacked out before the resize, in 640×480 coordinates.
        if (line != null) img.FillRect(line.Box, Colors.Black);
        img.Resize(W, H, Image.Interpolation.Lanczos);
        return (img, line);
    }

    internal static void ResetForGameSwitch()
    {
        Dismiss(true);
        _shown = false;
    }

    public static void Show(Node host, string installDir, bool faithful)
    {
        try
        {
            // At most one splash per game session; ResetForGameSwitch clears the guard.
            if (_overlay != null || _shown) return;
            _shown = true;
            var (path, hdPath) = Plan(installDir);
            // With no loadgame.pcx, nothing is drawn at all.
            if (path == null) return;
            // The engine's own image spans the window until ours is ready.
            _overlay = new CanvasLayer { Layer = 200, Name = "BootSplash" };
            var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
            black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _overlayPic = new TextureRect
            {
                Texture = EngineSplash(),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _overlayPic.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _overlay.AddChild(black);
            _overlay.AddChild(_overlayPic);
            host.AddChild(_overlay);
            Compose(host.GetTree(), path, hdPath, faithful);
        }
        catch (Exception ex) { GD.PushWarning($"boot splash: no overlay ({ex.Message})"); }
    }

    static Texture2D EngineSplash()
    {
        try { return GD.Load<Texture2D>(EnginePath); } catch { return null; }
    }

    /// <summary>Decode and treat the card off the main thread, render its fitting, and swap it in when
    /// ready.</summary>
    static async void Compose(SceneTree tree, string path, string hdPath, bool faithful)
    {
        try
        {
            // The overlay picture marks the generation: a dismissed splash never gets the late picture.
            var pic = _overlayPic;
            (Image img, Line line) = await Task.Run(() => Prepare(path, hdPath, faithful, ImpactInstalled()));
            // Render needs the scene tree, so it runs after the await returns.
            Image final = line == null ? img : await Render(tree, img, line);
            if (pic != null && GodotObject.IsInstanceValid(pic) && _overlayPic == pic)
                pic.Texture = ImageTexture.CreateFromImage(final);
        }
        catch (Exception ex) { GD.PushWarning($"boot splash: picture not made ({ex.Message})"); }
    }

    /// <summary>Lift the splash: fades over 0.25s, or at once.</summary>
    public static void Dismiss(bool now = false)
    {
        var layer = _overlay;
        if (layer == null || !GodotObject.IsInstanceValid(layer)) { _overlay = null; return; }
        _overlay = null;
        // Clearing this makes the identity check in Compose fail, so a late picture is dropped.
        _overlayPic = null;                         // in-flight decode lands into a dead vessel
        if (now) { layer.QueueFree(); return; }
        var tween = layer.CreateTween();
        foreach (var c in layer.GetChildren(false).OfType<CanvasItem>())
            tween.Parallel().TweenProperty(c, "modulate:a", 0f, 0.25);
        tween.TweenCallback(Callable.From(layer.QueueFree));
    }

    /// <summary>loadgame.pcx, found case-insensitively under addon or the install root, then the HD
    /// image of the same card, when it is there.</summary>
    static (string Path, string HdPath) Plan(string installDir)
    {
        string path = Find(installDir, "addon", "loadgame.pcx") ?? Find(installDir, "loadgame.pcx");
        return path == null ? (null, null) : (path, HdAssets.Find("nitro/load/loadgame"));
    }

    /// <summary>The stand-by card as read from the install: null when the file is missing or unreadable.</summary>
    internal static Pcx StandByPicture(string installDir)
    {
        try
        {
            string p = Plan(installDir).Path;
            return p == null ? null : Pcx.Parse(File.ReadAllBytes(p));
        }
        catch (Exception ex) { GD.PushWarning($"boot splash: stand-by picture not read ({ex.Message})"); return null; }
    }

    static string Find(string root, params string[] parts)
    {
        string cur = root;
        // Each part is matched case-insensitively within the current folder; a missing folder
        // turns the rest of the walk null.
        foreach (string part in parts)
            cur = Directory.Exists(cur)
                ? Directory.EnumerateFileSystemEntries(cur)
                    .FirstOrDefault(p => string.Equals(Path.GetFileName(p), part,
                        StringComparison.OrdinalIgnoreCase))
                : null;
        // The result must be a file; a matching folder name does not count.
        return cur != null && File.Exists(cur) ? cur : null;
    }

    /// <summary>Bounding box of the non-black drawing from row 300 down (the fitting measures against
    /// that).</summary>
    static Rect2I Ink(Pcx pcx, byte[] rgb)
    {
        int l = int.MaxValue, t = int.MaxValue, r = -1, b = -1;
        // Only rows from 300 down are scanned, so the card's upper artwork never enters the
        // bounds.
        for (int y = 300; y < pcx.Height; y++)
        for (int x = 0; x < pcx.Width; x++)
        {
            int i = (y * pcx.Width + x) * 3;
            // Pixels whose channel sum is 60 or less count as black.
            if (rgb[i] + rgb[i + 1] + rgb[i + 2] <= 60) continue;
            l = Mathf.Min(l, x); r = Mathf.Max(r, x);
            t = Mathf.Min(t, y); b = Mathf.Max(b, y);
        }
        // No ink gives an empty rect, which matches no fitting.
        return r < 0 ? new Rect2I() : new Rect2I(l, t, r - l + 1, b - t + 1);
    }

    /// <summary>Paint the card and the chosen Impact line into an image, through an ImpactLayer in a
    /// scratch SubViewport.</summary>
    static async Task<Image> Render(SceneTree tree, Image picture, Line line)
    {
        var vp = new SubViewport { Size = new Vector2I(W, H), Disable3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        vp.AddChild(new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(picture), AnchorRight = 1f, AnchorBottom = 1f,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        });
        var impact = new ImpactLayer();
        vp.AddChild(impact);
        tree.Root.AddChild(vp);
        try
        {
            impact.Put(line.Box.Position.X, line.Box.Position.Y, line.Box.Size.X, line.Box.Size.Y,
                line.Spec, Colors.White);
            // Two frames are awaited so the SubViewport has drawn the label before its texture is
            // read back.
            for (int i = 0; i < 2; i++)
                await tree.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = vp.GetTexture().GetImage();
            img.Convert(Image.Format.Rgb8);
            return img;
        }
        finally { vp.QueueFree(); }
    }
}
