/*
 * Loads a mission's palette, luminance table, sky and ground, and applies them as a
 * software-renderer look through global shader parameters, the sky dome material and a full-screen
 * grading layer. Load reads the mission's world settings and falls back to the caller's palette
 * and luminance names. It decodes the sky and ground into that palette, starts a background build
 * of the inverse palette map, and turns the luminance table into a ramp and a sky band. Apply
 * depends on Load, because Ready needs the palette; it sets the static Active flag, pushes
 * parameters and creates the grading layer on first use. _Process polls the background job,
 * uploads its result once, and keeps the layer hidden until then.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;

namespace I76.Game.World;

/// <summary>
/// The software-renderer look: the mission's palette and luminance table, its own sky and ground
/// textures decoded into that palette, and a full-frame palette grade.
/// </summary>
public partial class SoftwareLook : Node
{
    /// <summary>The documented 320x480 mode.</summary>
    public const int Lines = 480;

    /// <summary>Set while the software look is active.</summary>
    public static bool Active { get; private set; }
    /// <summary>
    /// PaletteName is set only after a 768-byte palette loads; SkyName and GroundName stay null
    /// when not found and print as "-".
    /// </summary>
    public string PaletteName { get; private set; }
    public string SkyName { get; private set; }
    public string GroundName { get; private set; }
    private Palette _palette;
    private byte[] _lum;
    /// <summary>
    /// Holds 64 floats: 32 luminance shades, two entries each, interleaved.
    /// </summary>
    private float[] _ramp;
    private ImageTexture _lut, _ground, _band;
    private Texture2D _sky;
    private CanvasLayer _layer;
    private ShaderMaterial _grade;
    /// <summary>
    /// Started by Load and cleared by _Process after upload; _lutSide is written through BuildLut's
    /// out parameter inside the task, so it is read only once the task has completed.
    /// </summary>
    private Task<byte[]> _lutJob;
    private int _lutSide;

    private bool _software, _grading, _gogHorizon;
    /// <summary>
    /// Null when the variable is unset or does not parse, and then Apply uses Lines.
    /// </summary>
    private static readonly float? LinesOverride =
        float.TryParse(System.Environment.GetEnvironmentVariable("I76_SW_LINES"), out float v) ? v : null;
    /// <summary>
    /// Only the exact value "0" turns this on, and it suppresses the grade only in software mode.
    /// </summary>
    private static readonly bool NoFinalPass = System.Environment.GetEnvironmentVariable("I76_SW_GRADE") == "0";
    // grading-layer tunables: default strength 1 and ordered dither 0.08
    private static readonly float GradeStrength =
        float.TryParse(System.Environment.GetEnvironmentVariable("I76_PALETTE_GRADE_STRENGTH"),
            CultureInfo.InvariantCulture, out float strength) ? strength : 1.0f;
    private static readonly float GradeDither =
        float.TryParse(System.Environment.GetEnvironmentVariable("I76_PALETTE_GRADE_DITHER"),
            CultureInfo.InvariantCulture, out float dither) ? dither : 0.08f;

    private int Brightness { get; set; } = 3;

    /// <summary>Builds the look from the mission's environment fields.</summary>
    public void Load(GameInstall install, AssetVfs vfs, TextureResolver resolver,
        string mission, string fallbackPalette, string fallbackLum)
    {
        // When true, Apply keeps the software sky band off.
        _gogHorizon = install.IsNitro;
        WorldSettings settings = null;
        // A null path leaves settings null, so every choice below takes its fallback.
        string missionPath = install.Resolve("miss8", mission + ".msn");
        if (missionPath is not null)
        {
            // A read failure is logged, and settings stays null.
            try { settings = WorldSettings.Read(new MissionFile(missionPath)); }
            catch (Exception e) { GD.Print($"software look: {missionPath}: {e.Message}"); }
        }
        // With no mission palette, "_16." is removed case-insensitively from the fallback name,
        // e.g. "a_16.pal" becomes "a.pal"; if that read fails, the unchanged fallback name is
        // tried next.
        string palettePath = settings?.Palette is { Length: > 0 } p
            ? p
            : fallbackPalette?.Replace("_16.", ".", StringComparison.OrdinalIgnoreCase);
        byte[] pal = palettePath is null ? null : vfs.TryRead(palettePath);
        if (pal is null && fallbackPalette is not null)
        {
            palettePath = fallbackPalette;
            pal = vfs.TryRead(palettePath);
        }
        // A missing palette, or one that is not 256 RGB triples, returns early with _palette null,
        // so Ready is false and Apply switches the look off.
        if (pal is null || pal.Length != 768)
        {
            GD.Print($"software look: no palette ({palettePath})");
            return;
        }
        _palette = new Palette(pal);
        PaletteName = palettePath;
        // The luminance table may stay null, and then no ramp or band is built.
        _lum = settings?.Luminance is { Length: > 0 } l ? vfs.TryRead(l) : null;
        _lum ??= fallbackLum is null ? null : vfs.TryRead(fallbackLum);

        // the mission's own sky and scenery, decoded into the palette
        var factory = new TextureFactory(resolver, _palette);
        if (settings?.Sky is { Length: > 0 } skyStem)
        {
            string skyPath = resolver.FindByStem(skyStem);
            var sky = skyPath is null ? null : factory.Get(skyPath);
            if (sky is not null) { _sky = sky.Texture; SkyName = skyStem; }
        }
        if (settings?.Ground is { Length: >= 8 } g)
        {
            // The ground stem has its fifth character replaced by "2", e.g. "abcdXefg" becomes
            // "abcd2efg".
            string groundPath = resolver.FindByStem(g[..4] + "2" + g[5..]);
            var ground = groundPath is null ? null : factory.Get(groundPath);
            if (ground is not null) { _ground = ground.Texture; GroundName = groundPath; }
        }

        // build the inverse palette map off the main thread
        var built = _palette;
        _lutJob = Task.Run(() => SoftwarePalette.BuildLut(built, 64, out _lutSide));

        // the luminance table becomes a 64-entry ramp, and the sky band uses the same table
        if (_lum is not null)
        {
            var shades = SoftwarePalette.Ramp(_palette, _lum);
            _ramp = new float[64];
            // Shade i's two values go to slots 2i and 2i+1.
            for (int i = 0; i < 32; i++)
            {
                _ramp[2 * i] = Byte8(shades[i].Item1);
                _ramp[2 * i + 1] = Byte8(shades[i].Item2);
            }
            var band = Image.CreateEmpty(32, 1, false, Image.Format.Rgb8);
            var sc = SoftwarePalette.SkyGradient(_palette, _lum);
            for (int i = 0; i < 32; i++)
                band.SetPixel(i, 0, Color.Color8(sc[i].Item1, sc[i].Item2, sc[i].Item3));
            _band = ImageTexture.CreateFromImage(band);
        }
        GD.Print($"software look: palette {PaletteName}, sky {SkyName ?? "-"}, ground {GroundName ?? "-"}");
    }

    /// <summary>
    /// Quantises to 8 bits after clamping: 0.5 gives 127.5, cast to 127, then 0.498.
    /// </summary>
    private static float Byte8(float v) => ((byte)Math.Clamp(v * 255d, 0d, 255d)) / 255f;

    /// <summary>True once the palette and luminance are loaded.</summary>
    public bool Ready => _palette is not null;

    /// <summary>Applies or reverts the look.</summary>
    public void Apply(bool look1997, bool software, bool grade, float[] cardRamp,
        ShaderMaterial dome, Texture2D cardSky, Godot.Environment env1997, Texture cardCurve,
        int brightness)
    {
        _software = Ready && look1997 && software;
        Active = _software;
        // Grading runs in software mode unless NoFinalPass is set, or in the non-1997 look when
        // grade is requested.
        _grading = Ready && ((_software && !NoFinalPass)
            || (!look1997 && grade));
        RenderingServer.GlobalShaderParameterSet("i76_software", _software);
        // Outside software mode, or with no luminance ramp, the caller's card ramp is used.
        ObjectLight.SetRamp(_software && _ramp is not null ? _ramp : cardRamp);
        // The ground texture is left bound when present, and the on flag alone switches its use.
        if (_ground is not null)
            RenderingServer.GlobalShaderParameterSet("i76_sw_ground", _ground);
        RenderingServer.GlobalShaderParameterSet("i76_sw_ground_on", _software && _ground is not null);
        if (dome is not null && cardSky is not null)
        {
            // Clouds are swapped only when both the dome and the card sky exist.
            dome.SetShaderParameter("clouds", _software && _sky is not null ? _sky : cardSky);
        }
        if (dome is not null)
        {
            if (_band is not null) dome.SetShaderParameter("band", _band);
            // The band is shown only in software mode, when a band exists and the horizon flag is
            // off.
            dome.SetShaderParameter("software_band", _software && _band is not null && !_gogHorizon);
            dome.SetShaderParameter("band_top", 130f);
        }
        // software mode drops the colour curve; the grade layer handles gamma without dither
        env1997.AdjustmentColorCorrection = _software ? null : cardCurve;
        env1997.AdjustmentBrightness = 1f;
        Brightness = brightness;
        // This must run before _grade is used below.
        EnsureLayer();
        // _Process narrows this further, so the layer also waits for the inverse palette map.
        _layer.Visible = _grading;
        // Zero lines outside software mode.
        _grade.SetShaderParameter("lines", _software ? (LinesOverride ?? Lines) : 0);
        _grade.SetShaderParameter("gamma", _software ? Gamma(brightness) : 1f);
        // Software mode uses full strength and no dither; other modes take the environment
        // tunables, with gamma 1.
        _grade.SetShaderParameter("strength", _software ? 1f : GradeStrength);
        _grade.SetShaderParameter("dither", _software ? 0f : GradeDither);
    }

    /// <summary>Feeds the sky band the view direction and the lowest ground height in view.</summary>
    public static void UpdateBand(ShaderMaterial dome, Vector3 forward, float lowestGround)
    {
        dome.SetShaderParameter("view_forward", forward);
        dome.SetShaderParameter("band_ground", lowestGround);
    }

    /// <summary>Clears the global flag when the node leaves the tree.</summary>
    public override void _ExitTree()
    {
        Active = false;
    }

    public static float Gamma(int level) =>
        (float)MonitorBrightness.PaletteGamma(level);

    private void EnsureLayer()
    {
        if (_layer is not null) return;
        // The layer is hidden until _Process uploads the inverse palette map.
        _layer = new CanvasLayer { Layer = 29, Name = "SoftwareGrade", Visible = false };
        _grade = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/software_grade.gdshader") };
        // Ignoring the mouse lets input pass through the full-screen overlay.
        var rect = new ColorRect { Material = _grade, MouseFilter = Control.MouseFilterEnum.Ignore };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(rect);
        AddChild(_layer);
    }

    public override void _Process(double delta)
    {
        // The upload happens once, after the job finishes and after Apply has created _grade.
        if (_lut is null && _lutJob is { IsCompleted: true } real && _grade is not null)
        {
            var img = Image.CreateFromData(_lutSide, _lutSide, false, Image.Format.Rgb8, real.Result);
            _lut = ImageTexture.CreateFromImage(img);
            _grade.SetShaderParameter("lut", _lut);
            // Clearing the job stops a second upload.
            _lutJob = null;
        }
        if (_layer is not null) _layer.Visible = _grading && _lut is not null;
    }
}
