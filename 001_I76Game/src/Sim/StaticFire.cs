/*
 * Builds a static fire from three children: a flame mesh shared by all fires with the same clamped
 * size, ember particles, and an orange omni light. The constructor clamps height and width to
 * 1.5–9 and derives a scale _k from the height. That scale sets the ember speed, the light's range
 * and placement, and the particle bounds. Meshes are cached in a static dictionary, and the one
 * flame material is created with the first mesh; SceneLight does nothing before that. Set toggles
 * visibility and embers and, while on, computes a flickering light energy from time, so it must be
 * called repeatedly for the light to flutter.
 */
using System.Collections.Generic;
using Godot;

namespace I76.Game.Sim;

/// <summary>Static fire for level props. Couples fractal boundary noise
/// (static_flame.gdshader), up-drifted embers (GpuParticles3D) and point
/// illumination (OmniLight3D with per-frame flutter). Every element
/// stretches by a shared height/width pair so shape varies without one
/// flame per prop in memory.</summary>
public partial class StaticFire : Node3D
{
    private readonly GpuParticles3D _embers;
    private readonly OmniLight3D _light;
    private readonly float _k;

    /// <summary>The flame shader's reach.</summary>
    public const float Reach = 130f;

    private static ShaderMaterial _mat;

    /// <summary>
    /// A random offset of up to 100 seconds keeps neighbouring fires from flickering in step.
    /// </summary>
    private readonly float _phase = GD.Randf() * 100f;

    public StaticFire(float height, float width)
    {
        // Init runs before EmberProc and EmberMesh are read below.
        WreckFire.Shared.Init();
        height = Mathf.Clamp(height, 1.5f, 9f);
        width = Mathf.Clamp(width, 1.5f, 9f);

        // Example: height 5.2 gives _k = 2, so ember speeds scale by 1.6, the light sits at y 1.8
        // with range 15, and the ember bounds are 24 high.
        _k = height / 2.6f;

        // Every vertex lies at y 0 and each sprite's four corners share one point, so the mesh's
        // own bounds are flat. This box, from y −1 to 2.2·height − 1, keeps the flames from being
        // culled.
        AddChild(new MeshInstance3D {
            Mesh = FireMesh(height, width),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Name = "Flames",
            CustomAabb = new Aabb(
                new Vector3(-width, -1f, -width),
                new Vector3(2 * width, 2.2f * height, 2 * width)),
        });

        // Example: width 5 gives a 1.5 half-extent for the ember box.
        var d = Mathf.Clamp(width * 0.3f, 0.4f, 3f);
        // Duplicating keeps the per-fire extents and velocities off the shared material.
        var embers = (ParticleProcessMaterial)WreckFire.Shared.EmberProc.Duplicate();
        embers.EmissionBoxExtents = new Vector3(d, 0.3f, d);
        embers.EmissionShapeOffset = new Vector3(0f, 0.6f, 0f);
        embers.InitialVelocityMin *= 0.8f * _k;
        embers.InitialVelocityMax *= 0.8f * _k;

        _embers = new GpuParticles3D {
            ProcessMaterial = embers,
            DrawPass1 = WreckFire.Shared.EmberMesh,
            Amount = 24,
            Lifetime = 2.2,
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Name = "Embers",
            VisibilityAabb = new Aabb(
                new Vector3(-12f, -3f, -12f), new Vector3(24, 8f + 8f * _k, 24)),
            Emitting = true,
        };
        AddChild(_embers);

        // The light stays hidden until Set is called with lit true.
        _light = new OmniLight3D {
            LightColor = new Color(1f, 0.5f, 0.18f),
            OmniRange = 9f + 3f * _k,
            OmniAttenuation = 1.3f,
            ShadowEnabled = false,
            Position = new Vector3(0f, 0.9f * _k, 0f),
            Name = "Glow",
            Visible = false,
        };
        AddChild(_light);
    }

    /// <summary>Scene light level of the shared flame material.</summary>
    public static float SceneLight { set => _mat?.SetShaderParameter("scene_light", value); }

    /// <summary>Every static fire shares the whole geometry, so one mesh
    /// per (h, w) is cached instead of rebuilt per emplacement. The
    /// material is shared by all of them.</summary>
    private static readonly Dictionary<(float, float), Mesh> Meshes = new();

    /// <summary>
    /// Keys are exact float pairs and nothing is evicted, so each distinct clamped size keeps its
    /// own mesh for the process's life.
    /// </summary>
    private static Mesh FireMesh(float h, float w)
    {
        if (Meshes.TryGetValue((h, w), out var m)) {
            return m;
        }
        // Created only once, so every cached mesh shares this material.
        if (_mat == null) {
            _mat = new ShaderMaterial {
                Shader = GD.Load<Shader>("res://Shaders/static_flame.gdshader"),
            };
            _mat.SetShaderParameter("noise_tex", DamageSmoke.Noise);
            _mat.SetShaderParameter("reach", Reach);
        }
        var hw = w * 0.5f;
        // Per sprite: offset on the plan, size ratios and height share.
        var shape = new (float x, float z, float sx, float sz, float h)[] {
            ( 0.00f,  0.05f, 0.80f, 1.00f, 0.75f),
            (-0.42f, -0.15f, 0.55f, 0.72f, 0.00f),
            ( 0.45f,  0.10f, 0.55f, 0.80f, 0.00f),
            ( 0.10f, -0.50f, 0.50f, 0.58f, 0.00f),
            (-0.15f,  0.50f, 0.50f, 0.62f, 0.00f),
            ( 0.60f, -0.45f, 0.35f, 0.40f, 0.00f),
            (-0.62f,  0.40f, 0.35f, 0.36f, 0.00f),
        };

        var nSprites = shape.Length;
        var verts = new Vector3[nSprites * 4];
        var uvs = new Vector2[nSprites * 4];
        var uv2 = new Vector2[nSprites * 4];
        var cols = new Color[nSprites * 4];
        var idx = new int[nSprites * 6];
        for (var s = 0; s < nSprites; s++) {
            var (x, zz, sx, sz, ht) = shape[s];
            for (var q = 0; q < 4; q++) {
                // The colour's red channel holds a noise phase; sprite 1 gets 0.381966 + 0.13 =
                // 0.511966. Green holds ht/(1+ht), about 0.43 for the centre sprite and 0 for the
                // rest.
                var v = s * 4 + q;
                // hw halves the width, so the plan offsets of −0.62 to 0.6 span about ±0.31·w.
                verts[v] = new Vector3(x * hw, 0f, zz * hw);
                // q 0–3 maps to corners (0,0), (1,0), (0,1), (1,1).
                uvs[v] = new Vector2(q & 1, q >> 1);
                // UV2 carries the sprite's size; with w 4 and h 6, the centre sprite gets (3.2,
                // 6·1.75 = 10.5).
                uv2[v] = new Vector2(sx * w, sz * h * (1f + ht));
                // Sprites need differing noise phases: spread by the golden
                // ratio, the fractional part is the phase.
                cols[v] = new Color((s * 0.381966f + .13f) % 1f, ht / (1f + ht), 0f);
            }
            var bi = s * 4;
            var ii = s * 6;
            // Two triangles per quad, (0,1,2) and (2,1,3), over the corner order above.
            idx[ii] = bi; idx[ii + 1] = bi + 1; idx[ii + 2] = bi + 2;
            idx[ii + 3] = bi + 2; idx[ii + 4] = bi + 1; idx[ii + 5] = bi + 3;
        }

        var arrays = new Godot.Collections.Array();
        // Resizing to Max creates every slot; the ones not set below stay empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = uv2;
        arrays[(int)Mesh.ArrayType.Color] = cols;
        arrays[(int)Mesh.ArrayType.Index] = idx;
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
        mesh.SurfaceSetMaterial(0, _mat);
        return Meshes[(h, w)] = mesh;
    }

    public void Set(bool on, bool lit, bool sparks = false)
    {
        Visible = on;
        // Embers emit only while the fire is on and sparks is requested.
        _embers.Emitting = on && sparks;
        if (!on) {
            // When off, the light keeps its last state but is hidden with this node.
            return;
        }

        var t = Time.GetTicksMsec() / 1000f + _phase;
        // The sine amplitudes sum to 0.28, so f stays within 0.44–1.0 and the energy within about
        // 1.5–3.4.
        var f = 0.72f + 0.12f * Mathf.Sin(t * 13.1f) + 0.09f * Mathf.Sin(t * 7.3f + 1.3f)
            + 0.07f * Mathf.Sin(t * 23.7f + 4.1f);
        _light.LightEnergy = 3.4f * f;
        _light.Visible = lit;
    }
}
