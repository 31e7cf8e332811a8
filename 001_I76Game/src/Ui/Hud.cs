using System;
using System.Collections.Generic;
using I76.Formats;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Game.Sim;
using I76.Sim;
using I76.Sim.Missions;
using I76.Sim.Vehicles;
using I76.Sim.Views;
using I76.Sim.Weapons;
using Godot;

namespace I76.Game.Ui;

/// <summary>HUD: the 2-D overlay above the 3-D world — crosshairs,
/// target indicator, external instruments, the CB handset and the binocular mask.
/// World anchors arrive as delegates, not vehicle/sim references, so the 2-D layer
/// renders synthetic worlds unchanged.</summary>
public partial class Hud : CanvasLayer
{
    public int Variant { get; set; } = 1;
    public Func<Vehicle> Car { get; set; }
    public MissionScript Script { get; set; }
    public Combat Combat { get; set; }
    public Func<System.Numerics.Vector3> Origin { get; set; }
    public Func<Vehicle, Node3D> CarOf { get; set; }
    public Func<bool> InCockpit { get; set; }
    public Func<bool> ExtInstruments { get; init; }
    public Func<Cockpit> Pit { get; set; }
    public Func<bool> Cutscene { get; set; }
    public Func<bool> Transmitting { get; set; }
    public Func<bool> Network { get; set; }
    public Func<bool> HostAllowsCrosshair { get; set; }
    public Func<string, Texture2D> Texture { get; set; }     // 2-D decode
    public Func<bool> Faithful { get; set; }
    public Palette Palette { get; set; }                      // PIC word colors
    public ObjectiveText Objectives { get; set; }             // the 1997 objective page
    public Func<bool> Debug { get; set; }
    public Func<string, byte[]> ReadFile { get; set; }       // resource bytes
    public bool Staged { get; init; }                         // tests: steps run manually

    private ExtInstruments _instruments;
    private TextureRect _handset;
    private Texture2D _handsetHalf, _handsetUp;
    private double _handsetT = -1;   // CB placement anim
    private Label _banner, _cb;
    private ColorRect _binoMask;   // the binocular viewport overlay

    public override void _Ready()
    {
        if (Staged) return;
        // Draining the enumerator runs every setup step at once; in staged mode tests advance
        // ReadySteps themselves and must finish it before _Process runs, since _cb and _banner
        // only exist once the steps complete.
        foreach (var _ in ReadySteps()) { }
    }

    /// <summary>
    /// The yields only split the work into stages that tests can step through. Each step adds
    /// children in a fixed order, and later children draw on top.
    /// </summary>
    public System.Collections.Generic.IEnumerable<object> ReadySteps()
    {
        if (Combat != null && Origin != null)        // chase FPSs have no crosshairs
            AddChild(new ChaseCrosshair { Player = () => Car?.Invoke(), Combat = Combat,
                Origin = Origin, CarOf = CarOf, Pit = Pit, InCockpit = () => InCockpit?.Invoke() ?? false,
                Faithful = () => Faithful?.Invoke() ?? false, Name = "Crosshair" });
        yield return null;
        if (Pit != null) AddChild(_instruments = new ExtInstruments
            { Pit = Pit, InCockpit = () => InCockpit?.Invoke() ?? false,
               Name = "ExtInstruments", Visible = false });
        _cb = Label(18); _cb.HorizontalAlignment = HorizontalAlignment.Left;
        // Both anchors at 1 pin the label to the bottom edge, 244 px in from the left and 60 px
        // up.
        _cb.AnchorTop = _cb.AnchorBottom = 1; _cb.OffsetLeft = 244; _cb.OffsetTop = -60;
        AddChild(_cb);
        yield return null;
        if (Combat != null && Origin != null)
        {
            AddChild(new TargetIndicator
            {
                Player = () => Car?.Invoke(), Combat = Combat, Origin = Origin,
                CarOf = CarOf, Name = "Target",
                // Style 1's 1997 indicator; Style 0 keeps the origin arrow
                Look1997 = new TargetIndicator1997 { On = () => Faithful?.Invoke() ?? false,
                    Combat = Combat, Origin = Origin, CarOf = CarOf,
                    Texture = n => Texture?.Invoke(n), Palette = Palette }
            });
        }
        yield return null;
        // The binoculars' circular viewport
        var mask = BinocularMaskMaterial();
        if (mask != null)
        {
            _binoMask = new ColorRect { Name = "Binoculars", Material = mask,
                MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
            _binoMask.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_binoMask);
        }
        _banner = Label(40);
        _banner.HorizontalAlignment = HorizontalAlignment.Center;
        _banner.AnchorLeft = 0; _banner.AnchorRight = 1;
        // Equal top and bottom anchors at 0.3 place the banner at 30% of the height, spanning the
        // full width.
        _banner.AnchorTop = _banner.AnchorBottom = 0.3f;
        _banner.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_banner);
    }

    public override void _UnhandledInput(InputEvent e) {}

    private void UpdateScript()
    {
        if (Script == null) { _banner.Visible = _cb.Visible = false; return; }
        var host = Script.Host;
        // The throughput instrument: current CB line, debug-only
        _cb.Visible = host.Cb.Current != null && (Debug?.Invoke() ?? true);
        if (host.Cb.Current is {} line)
            _cb.Text = $"CB: {(line.Speaker as Entity)?.Name ?? "radio"} ({line.Name})";
        // The banner stays hidden.
        _banner.Visible = false;
    }

    private static Label Label(int size)
    {
        // Right alignment is the default, so callers that want other alignment override it after
        // creation.
        var l = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", new Color(1, 0.92f, 0.75f));
        l.AddThemeColorOverride("font_outline_color", Colors.Black);
        l.AddThemeConstantOverride("outline_size", 6);
        return l;
    }

    /// <summary>The CB HandSet art: the ZCBH6 bitmaps stretched to a 256×128 slot
    /// (scaled to 480 lines), bottom-centered; shown while the player transmits,
    /// half-raised briefly on the way up and on the way down.</summary>
    private void UpdateHandset(double delta)
    {
        Texture2D Upright(Texture2D t)
        {
            var img = t?.GetImage();
            if (img == null) return null;
            img.FlipY();                                  // upload-frame → engine-frame
            return ImageTexture.CreateFromImage(img);
        }
        if (_handset == null)
        {
            _handsetHalf = Upright(Texture?.Invoke($"ZCBH6{Variant}01"));
            _handsetUp = Upright(Texture?.Invoke($"ZCBH6{Variant}02"));
            if (_handsetUp == null) return;
            AddChild(_handset = new TextureRect { Name = "Handset",
                StretchMode = TextureRect.StretchModeEnum.Scale,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false });
            // Inserting at the mask's index places the handset below the binocular mask, so the
            // mask covers it.
            if (_binoMask != null) MoveChild(_handset, _binoMask.GetIndex());
        }
        var host = Script?.Host;
        // A null ExtInstruments counts as shown, so the handset still appears when no setting is
        // wired.
        bool shown = (InCockpit?.Invoke() ?? false) || (ExtInstruments?.Invoke() ?? true);
        // The handset rises either when the current CB line's speaker is the player or when
        // Transmitting reports true. Both are suppressed during cutscenes.
        bool transmit = (host?.Cb.Current?.Speaker is {} speaker && speaker == host.Player
            || (Transmitting?.Invoke() ?? false)) && !(Cutscene?.Invoke() ?? false);
        // _handsetT is the time since the raise began while transmitting, and -1 means hidden. The
        // first shown frame starts at 0, not delta, so the half-raised frame always appears.
        if (transmit && shown) _handsetT = _handsetT < 0 ? 0 : _handsetT + delta;
        else if (_handsetT >= 0) _handsetT = -delta;      // the reversed fade
        else if (_handsetT > -1) _handsetT -= delta;
        // The half-raised art covers 0 to 0.1 s going up and the first 0.1 s going down. At 60 fps
        // that is about six frames each way.
        Texture2D tex = _handsetT >= 0.1 ? _handsetUp
            : _handsetT >= 0 || _handsetT > -0.1 ? _handsetHalf : null;
        _handset.Visible = tex != null;
        if (tex == null) return;
        _handset.Texture = tex;
        _handset.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        var s = GetViewport().GetVisibleRect().Size;
        // The art is sized for 480 lines. At 1080 lines, f = 2.25, which gives a 576×288 handset
        // centred on the bottom edge.
        float f = s.Y / 480f;
        _handset.Size = new Vector2(256, 128) * f;
        _handset.Position = new Vector2(s.X / 2 - 128 * f, s.Y - 128 * f);
    }

    public override void _Process(double delta)
    {
        var car = Car?.Invoke();
        // ejection: cockpit gone before Sim's despawn (the spec derives the desired
        // view in Sim; these layer fades mirror it on the game side until then)
        bool ejecting = car != null && ((int)car.Flags & 0x20) != 0;
        // Forcing -1 skips the downward half frame, so the handset vanishes at once.
        if (_handset != null && ejecting) _handsetT = -1;          // no CB art left
        UpdateHandset(delta);
        UpdateScript();
        bool cutscene = Cutscene?.Invoke() ?? false;
        // Ejection hides the target, crosshair, instruments and binocular mask just as a cutscene
        // does.
        if (ejecting) cutscene = true;                            // the cockpit hides the HUD
        if (_instruments != null)
        {
            var pit = Pit?.Invoke();
            bool inCockpit = InCockpit?.Invoke() ?? false;
            // Instruments show only when there is a car and no cutscene. In the cockpit they also
            // need a pit without the 3-D dash or binoculars; outside it, they need the
            // ExtInstruments setting.
            _instruments.Visible = Car?.Invoke() != null && !cutscene
                && (inCockpit
                    ? pit != null                    // the 3-D dash replaces
                        && !pit.Dash3D && !pit.Binoculars   // it (bino too)
                    : ExtInstruments?.Invoke() ?? false);
        }
        var target = GetNodeOrNull<CanvasItem>("Target");
        if (target != null) target.Visible = !cutscene;           // the sentry bit
        var ch = GetNodeOrNull<CanvasItem>("Crosshair");
        if (ch != null) ch.Visible = !cutscene &&                // dumb-FPS crosshair
            CrosshairPolicy.Shown(ChaseCrosshair.Enabled, Network?.Invoke() ?? false,
                HostAllowsCrosshair?.Invoke() ?? false);
        if (_binoMask != null)
        {
            _binoMask.Visible = !cutscene && (InCockpit?.Invoke() ?? false)
                && Pit?.Invoke() is {} bp && bp.Binoculars;
            if (_binoMask.Visible && _binoMask.Material is ShaderMaterial m)
            {
                m.SetShaderParameter("faithful", Faithful?.Invoke() ?? false);
                // The size is pushed every visible frame, so the mask follows viewport resizes.
                m.SetShaderParameter("screen_size", _binoMask.Size);
            }
        }
    }

    // The binocular viewport geometry: a hard 640×480 mask sampled
    // nearest, and a blurred 800×600 mask for the soft pass.
    private ShaderMaterial BinocularMaskMaterial()
    {
        var href = ReadFile?.Invoke("bmask640.msk");
        // The 800×600 mask is read only when the 640×480 one exists; if either is missing there is
        // no material and no binocular overlay.
        var md = href == null ? null : ReadFile?.Invoke("bmask800.msk");
        if (href == null || md == null) return null;
#if BINOCULAR_MASK // the .msk files' layout is nowhere in the project's code, so no decoder can be written
        var hard = BinocularMask.Decode(href, 640, 480);
        // Decode yields 0 or 1 per pixel, so this spreads the hard mask to 0 or 255 for the L8
        // texture.
        for (int i = 0; i < hard.Length; i++) hard[i] *= 255;     // 0/255 both ways
        // The soft side receives the blurred mask.
        var soft = Blur(BinocularMask.Decode(md, 800, 600), 800, 600, 2);
        var m = new ShaderMaterial { Shader =
            GD.Load<Shader>("res://Shaders/binocular_mask.gdshader") };
        m.SetShaderParameter("mask_nearest", ImageTex(hard, 640, 480));
        m.SetShaderParameter("mask_soft", ImageTex(soft, 800, 600));
        return m;
#else
        return null;
#endif
    }

    /// <summary>A separable box blur of radius r with clamped edges, scaled
    /// to 0..255.</summary>
    private static byte[] Blur(byte[] mask, int w, int h, int r)
    {
        var tmp = new float[mask.Length];
        var dst = new float[mask.Length];
        for (int i = 0; i < mask.Length; i++) tmp[i] = mask[i];
        float n = 2 * r + 1;
        for (int y = 0; y < h; y++)                       // horizontal
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                // Clamping repeats the border pixel, so edge rows and columns aren't darkened by
                // samples off the image.
                for (int k = -r; k <= r; k++) s += tmp[y * w + Math.Clamp(x + k, 0, w - 1)];
                dst[y * w + x] = s / n;
            }
        var outp = new byte[mask.Length];
        for (int y = 0; y < h; y++)                       // vertical
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                for (int k = -r; k <= r; k++) s += dst[Math.Clamp(y + k, 0, h - 1) * w + x];
                // The input is 0/1, so 255*s/n maps the averaged value onto 0..255. For example, 3
                // of 5 ones in a window give 255*3/5 = 153.
                outp[y * w + x] = (byte)Math.Round(255 * s / n);
            }
        return outp;
    }

    /// <summary>
    /// L8 is one byte per pixel, so px must hold exactly w*h bytes.
    /// </summary>
    internal static ImageTexture ImageTex(byte[] px, int w, int h) =>
        ImageTexture.CreateFromImage(Image.CreateFromData(w, h, false, Image.Format.L8, px));
}
