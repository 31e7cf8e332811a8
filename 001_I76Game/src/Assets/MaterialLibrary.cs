using System.Collections.Generic;
using Godot;
using I76.Formats.Export;
using I76.Formats.Geo;

namespace I76.Game.Assets;

/// <summary>
/// The materials of the game's models: one shared material per texture file and face mode, so
/// every object drawn with a texture shares it. The library switches them between the modern
/// and the 1997 look, runs their animated frames, and lets a texture be swapped for a composed
/// one (the cockpit's dials).
/// </summary>
public sealed class MaterialLibrary
{
    /// <summary>The face mode the scenery's cutout test names here: <see cref="ModelObj.FaceMode"/>'s.</summary>
    public static class FaceMode { public const ModelObj.FaceMode Cutout = ModelObj.FaceMode.Cutout; }

    /// <summary>How a face draws, from its two texture flag bytes, by <see cref="ModelObj.ModeOf"/>.</summary>
    public static ModelObj.FaceMode ModeOf(byte flags, byte translucent) =>
        ModelObj.ModeOf(new GeoFace { Unk_0x20 = flags, Unk_0x21 = translucent });

    /// <summary>Seconds of the shared animation clock, set each frame by <see cref="Animate"/>.</summary>
    public static double Clock { get; private set; }

    /// <summary>Whether car materials use their modern maps; toggled by a developer key.</summary>
    public static bool CarMaterials { get; private set; } = true;

    /// <summary>Whether car interiors are drawn (the graphics option).</summary>
    public static bool CarInteriors { get; private set; } = true;

    const string Code = @"shader_type spatial;
render_mode cull_back;
uniform sampler2D albedo_tex : source_color, filter_nearest;
uniform vec4 albedo_color : source_color = vec4(1.0);
uniform vec4 albedo_color_software : source_color = vec4(1.0);
uniform bool textured = false;
uniform bool cutout = false;
uniform bool self_lit = false;
global uniform bool i76_mode_1997;
void fragment() {
	vec4 c = textured ? texture(albedo_tex, UV) : albedo_color * COLOR;
	if (cutout && c.a < 0.5) discard;
	ALBEDO = i76_mode_1997 && !textured ? albedo_color_software.rgb : c.rgb;
	if (self_lit) EMISSION = ALBEDO;
}";
    static Shader? _shader;
    static Shader ObjectShader => _shader ??= new Shader { Code = Code };

    private readonly TextureFactory _textures;
    private readonly Dictionary<(string? File, ModelObj.FaceMode Mode, bool SelfLit, bool Keyed), ShaderMaterial> _made = new();
    private readonly Dictionary<string, List<ShaderMaterial>> _byFile = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly List<(ShaderMaterial Mat, Texture2D Tex)> _pending = new();

    public MaterialLibrary(TextureFactory textures) => _textures = textures;

    public TextureFactory Textures => _textures;

    /// <summary>While set (the build runs off the main thread), texture maps given to materials
    /// are held and only set by <see cref="FlushPropMaps"/>.</summary>
    public bool HoldFlush { get; set; }

    public bool Mode1997 { get; private set; }

    /// <summary>The shared material of a texture file (null for a flat colour face).</summary>
    public ShaderMaterial For(string? file, ModelObj.FaceMode mode, bool selfLit = false, bool keyed = true)
    {
        lock (_made)
        {
            if (_made.TryGetValue((file, mode, selfLit, keyed), out var m)) return m;
            m = new ShaderMaterial { Shader = ObjectShader };
            m.SetShaderParameter("cutout", keyed && mode == ModelObj.FaceMode.Cutout);
            m.SetShaderParameter("self_lit", selfLit);
            if (mode == ModelObj.FaceMode.Translucent) m.RenderPriority = 1;
            if (file is not null && _textures.Get(file) is { } entry)
            {
                m.SetShaderParameter("textured", true);
                SetMap(m, entry.Texture);
                if (!_byFile.TryGetValue(file, out var list)) _byFile[file] = list = new();
                list.Add(m);
            }
            return _made[(file, mode, selfLit, keyed)] = m;
        }
    }

    void SetMap(ShaderMaterial m, Texture2D tex)
    {
        if (HoldFlush) lock (_pending) _pending.Add((m, tex));
        else m.SetShaderParameter("albedo_tex", tex);
    }

    /// <summary>Sets the maps held while <see cref="HoldFlush"/> was on.</summary>
    public void FlushPropMaps()
    {
        lock (_pending)
        {
            foreach (var (m, tex) in _pending) m.SetShaderParameter("albedo_tex", tex);
            _pending.Clear();
        }
    }

    /// <summary>Advances the shared clock the animated textures show their frames by.</summary>
    public void Animate(double clock) => Clock = clock;

    public static void ShowFrame(ShaderMaterial mat, Texture2D frame) => mat.SetShaderParameter("albedo_tex", frame);

    /// <summary>Every material drawn with <paramref name="file"/> draws <paramref name="tex"/> instead.</summary>
    public void OverrideTexture(string file, Texture2D tex)
    {
        lock (_made)
            if (_byFile.TryGetValue(file, out var list))
                foreach (var m in list) SetMap(m, tex);
    }

    /// <summary>A copy of a material that shares nothing with the library, for a caller to change.</summary>
    public ShaderMaterial? StripCopy(ShaderMaterial m) => m.Duplicate() as ShaderMaterial;

    /// <summary>Draws a loose piece's inside faces too: its materials get a back-face pass.</summary>
    public void ShowBothSides(Node3D shell)
    {
        var back = new ShaderMaterial { Shader = GD.Load<Shader>(Mode1997 ? "res://Shaders/object_back_1997.gdshader" : "res://Shaders/object_back.gdshader") };
        foreach (var mi in (shell is MeshInstance3D one ? new[] { one } : shell.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>()))
            if (mi.Mesh is { } mesh)
                for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                    if (mesh.SurfaceGetMaterial(s) is ShaderMaterial sm && StripCopy(sm) is { } copy)
                    {
                        copy.NextPass = back;
                        mi.SetSurfaceOverrideMaterial(s, copy);
                    }
    }

    public void SetMode1997(bool on)
    {
        foreach (var _ in SetMode1997Steps(on)) { }
    }

    /// <summary>Switches the look in steps, so a caller can spread the switch over frames.</summary>
    public IEnumerable<object> SetMode1997Steps(bool on)
    {
        Mode1997 = on;
        RenderingServer.GlobalShaderParameterSet("i76_mode_1997", on);
        yield return null!;
        yield return null!;
    }

    public static void ApplyCarInteriors(bool on) => CarInteriors = on;

    /// <summary>Turns the car materials' modern maps off or back on; returns the new state.</summary>
    public static bool ToggleCarMaterials() => CarMaterials = !CarMaterials;
}
