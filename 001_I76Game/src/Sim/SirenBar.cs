using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Game.Assets;
using Environment = System.Environment;

namespace I76.Game.Sim;

/// <summary>
/// A siren light bar: RED and BLUE lamps that ALTERNATE. The lamps aren't separate geometry — the bar's lens faces carry an animated .tmt,
/// and each frame's red and blue saturation drives how lit each lamp is.
///
/// The lens faces are drawn once as an additive, unshaded glow that maps each lamp's saturated colour onto its own tint, scaled per instance
/// by the current frame's levels. At night each side also gets an OmniLight3D, but only the bars nearest the camera light up.
/// </summary>
public sealed partial class SirenBar : Node3D
{
    const float LightRange = 24, LightFar = 180;

    /// <summary>How many bars, nearest the camera first, get real lights; I76_SIREN_LIGHTS overrides it, and a negative value turns sirens off.</summary>
    public static readonly int MaxLit = int.TryParse(Environment.GetEnvironmentVariable("I76_SIREN_LIGHTS"), out int n) ? n : 4;
    const float RedEnergy = 11, BlueEnergy = 14;
    const float GlowLevel = 2.6f;

    /// <summary>
    /// In the shader, saturation is multiplied by 2.5, so a margin of 0.4 or more gives a full
    /// mask. The brightness factor stays between 0.45 and 1.
    /// </summary>
    const string GlowSource = """
        shader_type spatial;
        render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;
        uniform sampler2D tex_red : source_color, filter_linear_mipmap;
        uniform sampler2D tex_blue : source_color, filter_linear_mipmap;
        uniform vec3 tint_red : source_color = vec3(1.0, 0.1, 0.04);
        uniform vec3 tint_blue : source_color = vec3(0.12, 0.3, 1.0);
        instance uniform float level_red = 0.0;
        instance uniform float level_blue = 0.0;
        void fragment() {
            vec4 r = texture(tex_red, UV);
            vec4 b = texture(tex_blue, UV);
            float mr = clamp((r.r - max(r.g, r.b)) * 2.5, 0.0, 1.0) * (0.45 + 0.55 * min(r.r * 1.3, 1.0));
            float mb = clamp((b.b - b.r) * 2.5, 0.0, 1.0) * (0.45 + 0.55 * min(b.b * 1.3, 1.0));
            ALBEDO = tint_red * mr * level_red + tint_blue * mb * level_blue;
        }
        """;
    static Shader _shader;

    static readonly List<SirenBar> All = [];

    readonly float[] _redLevel, _blueLevel;
    readonly float _fps;
    readonly MeshInstance3D _glow;
    readonly OmniLight3D _redLight, _blueLight;
    readonly MeshInstance3D _redFlare, _blueFlare;
    static ShaderMaterial _redFlareMat, _blueFlareMat;
    static QuadMesh _quad;

    /// <summary>A lamp's flare: a glare quad at <paramref name="at"/> in the lamp's colour, its level
    /// set per frame; one shared material per colour.</summary>
    MeshInstance3D Flare(Vector3 at, Color tint)
    {
        _quad ??= new QuadMesh { Size = new Vector2(1.2f, 1.2f) };
        ref var mat = ref tint.R > tint.B ? ref _redFlareMat : ref _blueFlareMat;
        if (mat == null)
        {
            mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/headlight_glare.gdshader"), RenderPriority = 2 };
            mat.SetShaderParameter("tint", tint);
        }
        var flare = new MeshInstance3D { Mesh = _quad, MaterialOverride = mat, Position = at, Name = "SirenFlare",
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        AddChild(flare);
        return flare;
    }

    /// <summary>Squared distance to the camera at the last Update; MaxValue while hidden or without a camera.</summary>
    float _dist2 = float.MaxValue;

    SirenBar(Mesh glowMesh, Texture2D red, Texture2D blue, float[] redLevel, float[] blueLevel, float fps, Vector3 redAt, Vector3 blueAt, bool night)
    {
        Name = nameof(SirenBar);
        _redLevel = redLevel;
        _blueLevel = blueLevel;
        _fps = fps;
        _shader ??= new Shader { Code = GlowSource };
        // The higher priority draws this additive glow after the glass.
        var mat = new ShaderMaterial { Shader = _shader, RenderPriority = 1 };   // after the glass, wherever it is
        mat.SetShaderParameter("tex_red", red);
        mat.SetShaderParameter("tex_blue", blue);
        var mesh = (ArrayMesh)glowMesh;
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            mesh.SurfaceSetMaterial(i, mat);
        }
        _glow = new MeshInstance3D { Mesh = mesh, Name = "SirenGlow", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        AddChild(_glow);
        _redFlare = Flare(redAt, new(1, 0.12f, 0.05f));
        _blueFlare = Flare(blueAt, new(0.15f, 0.35f, 1));

        if (night)
        {
            // The lights sit 1.1 units above each lamp's centroid.
            _redLight = new OmniLight3D { Position = redAt + new Vector3(0, 1.1f, 0), OmniRange = LightRange, LightEnergy = 0,
                LightColor = new(1, 0.1f, 0.04f), ShadowEnabled = false, Visible = false, Name = "SirenRed", OmniAttenuation = 0.65f };
            _blueLight = new OmniLight3D { Position = blueAt + new Vector3(0, 1.1f, 0), OmniRange = LightRange, LightEnergy = 0,
                LightColor = new(0.1f, 0.25f, 1), ShadowEnabled = false, Visible = false, Name = "SirenBlue", OmniAttenuation = 0.65f };
            AddChild(_redLight);
            AddChild(_blueLight);
        }

        All.Add(this);
    }

    /// <summary>
    /// Removing the bar here keeps Rank from counting bars that have left the tree.
    /// </summary>
    public override void _ExitTree() => All.Remove(this);
    public static SirenBar Build(MeshBuilder meshes, AssembledModel model, bool night)
    {
        // The cache is keyed by definition name, ignoring case. It also stores a null result, so a
        // model that failed analysis is not analysed again. Entries live only as long as their
        // MeshBuilder.
        var made = Made.GetValue(meshes, _ => new(StringComparer.OrdinalIgnoreCase));
        if (made.TryGetValue(model.Definition, out var a) is false)
        {
            made[model.Definition] = a = Analyse(meshes, model);
        }
        return a is null ? null : new(a.Mesh, a.Red, a.Blue, a.RedLevel, a.BlueLevel, a.Fps, a.RedAt, a.BlueAt, night);
    }

    /// <summary>
    /// Finds the bar's parts by name, its lens faces by their .tmt texture, and from the texture's frames works out how lit each lamp is
    /// per frame and where on the bar each lamp sits.
    /// </summary>
    static Analysis Analyse(MeshBuilder meshes, AssembledModel model)
    {
        // Characters 4 to 7 of the node name must read SIRN. Names shorter than 8 characters are
        // skipped so that Substring cannot throw.
        bool Bar(ModelPart p) => p.NodeName.Length >= 8
            && p.NodeName.Substring(4, 4).Equals("SIRN", StringComparison.OrdinalIgnoreCase);

        if (MaxLit < 0)
        {
            return null;   // sirens switched off
        }
        var faces = model.Parts.Where(Bar).SelectMany(p => from f in p.Mesh.Faces where Given(f) select (p, f)).ToList();
        if (faces.Count == 0)
        {
            return null;
        }
        var animated = meshes.AnimatedTextures(faces[0].f.Texture);
        // At least two frames are needed, because a single frame cannot alternate.
        if (animated is not { } anim || anim.Item1.Length < 2)
        {
            return null;
        }
        var (frames, fps) = anim;

        Image[] images = [.. frames.Select(t => t.GetImage())];
        if (images.Any(i => i is null))
        {
            return null;
        }
        // GetPixel needs uncompressed data.
        foreach (var image in images)
        {
            if (image.IsCompressed())
            {
                image.Decompress();
            }
        }

        // Rescales the per-frame sums so the dimmest frame is 0 and the brightest is 1. For
        // example, sums of [2, 5, 8] become [0, 0.5, 1]. A series that barely changes becomes all
        // zeros, so that lamp never lights.
        float[] Norm(float[] v) => [.. v.Select(x => v.Max() - v.Min() < 0.001f ? 0 : (x - v.Min()) / (v.Max() - v.Min()))];

        float[] redSums = [.. images.Select(i => Mean(i, true))];
        float[] blueSums = [.. images.Select(i => Mean(i, false))];
        var redLevel = Norm(redSums);
        var blueLevel = Norm(blueSums);
        // The lamp's "lit" frame is the one with the most saturation; on a tie, IndexOf takes the
        // first such frame.
        var (redLit, blueLit) = (Array.IndexOf(redSums, redSums.Max()), Array.IndexOf(blueSums, blueSums.Max()));

        // Each lamp's position is the centroid of the lens faces whose UV lands on its lit colour — there's no separate geometry to measure.
        var (redAt, blueAt) = (Vector3.Zero, Vector3.Zero);
        int redN = 0, blueN = 0;
        foreach (var (p, f) in faces)
        {
            if (f.Vertices.Length < 3)
            {
                continue;
            }
            var centroid = Vector3.Zero;
            (float u, float v) uv = (0, 0);
            foreach (var v in f.Vertices)
            {
                if (v.Index >= p.Mesh.Vertices.Length)
                {
                    continue;
                }
                centroid += Coords.ToGodot(p.ToModel.Apply(p.Mesh.Vertices[v.Index]));
                uv = (uv.u + v.U, uv.v + v.V);
            }
            centroid /= f.Vertices.Length;
            uv = (uv.u / f.Vertices.Length, uv.v / f.Vertices.Length);
            // The face's mean UV is sampled in the red-lit frame. The clamp keeps a UV of exactly
            // 1.0 inside the image.
            int x = Mathf.Clamp((int)(uv.u * images[redLit].GetWidth()), 0, images[redLit].GetWidth() - 1);
            int y = Mathf.Clamp((int)(uv.v * images[redLit].GetHeight()), 0, images[redLit].GetHeight() - 1);
            // The blue frame may have a different size, so its coordinates are clamped separately.
            var (lamp, other) = (images[redLit].GetPixel(x, y), images[blueLit].GetPixel(Mathf.Clamp(x, 0, images[blueLit].GetWidth() - 1),
                Mathf.Clamp(y, 0, images[blueLit].GetHeight() - 1)));
            // The red test runs first, so a face counts as a blue lamp only when it isn't red in
            // the red frame. The 0.1 margins use the same saturation measure as Mean.
            if (lamp.R - Mathf.Max(lamp.G, lamp.B) > 0.1f)
            {
                redAt += centroid;
                redN++;
            }
            else if (other.B - other.R > 0.1f)
            {
                blueAt += centroid;
                blueN++;
            }
        }
        // Both lamps must be found, or there would be nowhere to place a light.
        if (redN == 0 || blueN == 0)
        {
            return null;
        }
        redAt /= redN;
        blueAt /= blueN;

        var mesh = meshes.Build(model, false, Bar, default, (p, f) => !Given(f), false);
        return mesh is null ? null : new(mesh, frames[redLit], frames[blueLit], redLevel, blueLevel, fps, redAt, blueAt);
    }

    sealed record Analysis(Mesh Mesh, Texture2D Red, Texture2D Blue, float[] RedLevel, float[] BlueLevel, float Fps, Vector3 RedAt, Vector3 BlueAt);

    public void Update(bool shown, bool alive, bool modern)
    {
        // Here "active" ignores shown, so a bar that isn't shown still keeps its distance and can
        // hold its lights. Only the glow and flares follow shown.
        bool active = alive && modern && IsVisibleInTree();
        bool visible = active && shown;
        _redFlare.Visible = _blueFlare.Visible = _glow.Visible = visible;

        // Picks the texture frame from the shared clock, so every bar with the same fps flashes in
        // step. For example, at 4 fps and a clock of 2.6 s, frame 10 wraps to 1 on a three-frame
        // animation.
        int frame = (int)(MaterialLibrary.Clock * _fps) % _redLevel.Length;
        var (red, blue) = (_redLevel[frame], _blueLevel[frame]);
        // Levels run from 0 to 1, so the glow peaks at 2.6 times the tint.
        _glow.SetInstanceShaderParameter("level_red", red * GlowLevel);
        _glow.SetInstanceShaderParameter("level_blue", blue * GlowLevel);
        _redFlare.SetInstanceShaderParameter("level", red);
        _blueFlare.SetInstanceShaderParameter("level", blue);

        if (_redLight is null || _blueLight is null)
        {
            return;   // no lights by day
        }
        var camera = GetViewport()?.GetCamera3D();
        // A hidden bar, or one with no camera, gets MaxValue, so it is never counted as closer
        // than a visible bar and never takes a light slot.
        _dist2 = active && camera is not null ? camera.GlobalPosition.DistanceSquaredTo(GlobalPosition) : float.MaxValue;
        // A bar is lit only when fewer than MaxLit other bars are strictly closer. Bars at exactly
        // the same distance share a rank.
        bool lit = active && _dist2 < LightFar * LightFar && Rank() < MaxLit;
        // Lights that are nearly dark are hidden rather than left running with almost no energy.
        _redLight.Visible = lit && red > 0.02f;
        _blueLight.Visible = lit && blue > 0.02f;
        _redLight.LightEnergy = RedEnergy * red;
        _blueLight.LightEnergy = BlueEnergy * blue;
    }

    int Rank()
    {
        int n = 0;
        foreach (var other in All)
        {
            // Every bar stays listed in All until it leaves the tree, so this loop is O(n) per bar
            // and O(n²) per frame.
            n += other != this && other._dist2 < _dist2 ? 1 : 0;
        }
        return n;
    }

    // One analysis per model definition, kept per mesh builder.
    static readonly ConditionalWeakTable<MeshBuilder, Dictionary<string, Analysis>> Made = [];

    /// <summary>Lens faces are the ones textured with an animated .tmt.</summary>
    internal static bool Given(GeoFace f) => f.Texture.EndsWith(".tmt", StringComparison.OrdinalIgnoreCase);

    /// <summary>The red (or blue) saturation of the image, summed over every pixel.</summary>
    internal static float Mean(Image im, bool red)
    {
        float s = 0;
        for (int y = 0; y < im.GetHeight(); y++)
        {
            for (int x = 0; x < im.GetWidth(); x++)
            {
                var c = im.GetPixel(x, y);
                s += red ? Mathf.Max(0, c.R - Mathf.Max(c.G, c.B)) : Mathf.Max(0, c.B - c.R);
            }
        }
        return s;
    }
}
