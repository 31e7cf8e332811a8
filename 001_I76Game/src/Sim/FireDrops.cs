/*
 * Keeps burning ground fire in step with the live rounds of one kind that are passed to Frame each
 * frame, and only while the modern flag is set. Frame matches rounds to a fixed pool of patches by
 * round identity. It can join a new round to the same shooter's previous live round when they are
 * close in place and age, then lays out its tongues, places a scorch decal and borrows an ember
 * emitter. Each frame it then rewrites the tongue MultiMesh and hands the lights to the strongest
 * patches. Patches whose round has disappeared are marked dead, hold and fade their scorch, and
 * are then freed; pool entries and ember slots are reclaimed oldest first.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Sim;

/// <summary>Fire left on the ground by burning rounds in the modern scheme. Each round leaves a patch
/// that burns while the round lives. Patches are drawn as one MultiMesh of soft tongues laid round the
/// round's touchdown, with a scorch decal under each one. A small fixed pool of ember emitters follows
/// the newest patches, and the brightest nearby patches each get one of a few lights.</summary>
public partial class FireDrops : Node3D
{
    /// <summary>
    /// Pool size; with PerPatch at 23 the MultiMesh holds 40 × 23 = 920 instances.
    /// </summary>
    private const int MaxPatches = 40;
    private const int Tongues    = 9;
    private const int Along      = 14;   // at most one tongue per metre of run between two joined rounds
    /// <summary>
    /// Fixed room per patch: 9 tongues round the point plus up to 14 along a joined run, so
    /// Patch.Off and Patch.Sc never need to grow.
    /// </summary>
    private const int PerPatch   = Tongues + Along;
    private const int Slots      = 8;
    private const int Lights     = 3;

    /// <summary>
    /// Join test limits: the two rounds may be at most 25 apart in simulation space and at most 3
    /// apart in age.
    /// </summary>
    private const float Reach     = 25f;
    private const float Within    = 3f;
    /// <summary>
    /// Fade-out length for flames; it also marks when a patch with embers may give up its slot.
    /// </summary>
    private const float BurnDown  = 5f;
    /// <summary>
    /// A dead patch's scorch stays fully opaque for 5 s, then fades over 6 s, so the patch is freed
    /// 11 s after death.
    /// </summary>
    private const float ScorchHold = 5f;
    private const float ScorchFade = 6f;
    /// <summary>
    /// Side of the square scorch under a lone patch.
    /// </summary>
    private const float Size      = 4f;

    private MultiMesh _mm;
    private readonly Patch[] _patches = new Patch[MaxPatches];
    /// <summary>
    /// Live rounds to their patches; dead patches are removed from this map while they finish
    /// fading.
    /// </summary>
    private readonly Dictionary<Round, Patch> _byRound = [];
    /// <summary>
    /// Rebuilt every frame: each shooter's latest kind-17 round seen so far in list order, used as
    /// the join candidate for the next new round.
    /// </summary>
    private readonly Dictionary<Vehicle, Round> _last = [];
    /// <summary>
    /// Scratch list, because _byRound cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<Round> _gone = [];
    private readonly GpuParticles3D[] _embers = new GpuParticles3D[Slots];
    /// <summary>
    /// Reverse link from each ember slot to the patch using it, or null when the slot is free.
    /// </summary>
    private readonly Patch[] _slotOwner = new Patch[Slots];
    private readonly OmniLight3D[] _lights = new OmniLight3D[Lights];
    /// <summary>
    /// Frame counter stamped on every patch seen this frame; a tracked patch whose stamp lags
    /// behind has lost its round.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Rising birth order; the smallest Born value marks the oldest patch or slot owner to take
    /// over.
    /// </summary>
    private int _bornSeq;
    private double _t;

    // Ground height, passed on to every scorch decal.
    public required Func<Vector3, float> GroundAt { get; init; }

    // The strip textures are drawn once per process and shared by every drop.
    private static Texture2D _ribbonS, _puddleS, _glowRibbonS, _glowPuddleS;
    /// <summary>
    /// Per-instance copies of the static textures, taken in _Ready after Prebake has filled them.
    /// </summary>
    private Texture2D _ribbon, _puddle, _glowRibbon, _glowPuddle;

    public override void _Ready()
    {
        for (int i = 0; i < MaxPatches; i++) _patches[i] = new();
        // Drawn on the loading screen when the game has one; a bare scene still builds them here.
        Prebake();
        // Prebake must run first, or these copies would be null.
        _ribbon = _ribbonS; _puddle = _puddleS; _glowRibbon = _glowRibbonS; _glowPuddle = _glowPuddleS;

        var tongues = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/fire_patch.gdshader") };
        _mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData   = true,
            Mesh = new QuadMesh { Size = new Vector2(1.5f, 1.6f), CenterOffset = new Vector3(0f, 0.7f, 0f), Material = tongues },
            InstanceCount = MaxPatches * PerPatch,
            VisibleInstanceCount = 0,
        };
        // The fixed 6000 × 600 × 6000 box stands in for computed bounds, so the tongues are not
        // culled while patches sit anywhere inside it.
        AddChild(new MultiMeshInstance3D
        {
            Multimesh = _mm,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(new Vector3(-3000, -200, -3000), new Vector3(6000, 600, 6000)),
            Name = "Tongues",
        });

        var sprite = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = Vector3.One,
            Direction = Vector3.Up,
            Spread = 30f,
            InitialVelocityMin = 1.5f,
            InitialVelocityMax = 3.5f,
            Gravity = new Vector3(0, 1.2f, 0),
            DampingMin = 0.8f,
            DampingMax = 1.5f,
            LifetimeRandomness = 0.5,
            ColorRamp = new GradientTexture1D
            {
                Gradient = new Gradient
                {
                    Offsets = new[] { 0f, .4f, 1f },
                    Colors = new[] { new Color(1, 0.75f, 0.35f), new Color(1, 0.4f, 0.08f), new Color(0.6f, 0.1f, 0.02f, 0) },
                },
            },
        };
        // Each ember is a tiny additive quad whose shader turns it to face the camera while
        // keeping the model's scale, and flickers it per instance.
        var spark = new QuadMesh
        {
            Size = new Vector2(0.06f, 0.06f),
            Material = new ShaderMaterial
            {
                Shader = new Shader
                {
                    // Billboarded in the vertex shader, unshaded and additive.
                    Code = "shader_type spatial;\n" +
                           "render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;\n" +
                           "varying float v_seed;\n" +
                           "void vertex() {\n" +
                           "    v_seed = float(INSTANCE_ID) * 2.4;\n" +
                           "    float sc = length(MODEL_MATRIX[0].xyz);\n" +
                           "    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * sc, INV_VIEW_MATRIX[1] * sc, INV_VIEW_MATRIX[2] * sc, MODEL_MATRIX[3]);\n" +
                           "}\n" +
                           "void fragment() {\n" +
                           "    float r = 1.0 - smoothstep(0.2, 1.0, length(UV * 2.0 - 1.0));\n" +
                           "    float f = 0.6 + 0.4 * sin(TIME * 23.0 + v_seed);\n" +
                           "    ALBEDO = COLOR.rgb * 6.0 * COLOR.a * r * f;\n" +
                           "}",
                },
            },
        };
        // Visibility box for the embers, wide enough for the largest emission box: 1.4 + 6 = 7.4
        // each way, plus drift upward.
        var aabb = new Aabb(new Vector3(-12, -3, -12), new Vector3(24, 30, 24));
        // Each slot gets its own copy of the process material, so setting EmissionBoxExtents for
        // one patch does not move another slot's embers.
        for (int s = 0; s < Slots; s++)
            _embers[s] = Emitter(((ParticleProcessMaterial)sprite.Duplicate(false)), spark, amount: 8, life: 1.4, aabb);

        for (int i = 0; i < Lights; i++)
        {
            _lights[i] = new OmniLight3D
            {
                LightColor = new Color(1.0f, 0.52f, 0.2f),
                OmniRange = 9f, OmniAttenuation = 1.4f,
                ShadowEnabled = false, Visible = false,
            };
            AddChild(_lights[i]);
        }
    }

    private GpuParticles3D Emitter(ParticleProcessMaterial proc, Mesh mesh, int amount, double life, Aabb aabb)
    {
        // LocalCoords off leaves embers already emitted in world space when the emitter is moved
        // to a new patch.
        var e = new GpuParticles3D
        {
            ProcessMaterial = proc, DrawPass1 = mesh, Amount = amount, Lifetime = life,
            LocalCoords = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = aabb, Emitting = false,
        };
        AddChild(e);
        return e;
    }

    /// <summary>Draws the shared strip textures ahead of time, so the first burst does not pay for
    /// them. Does nothing once they exist.</summary>
    public static void Prebake()
    {
        // The last texture assigned is the one checked, so a finished bake is never repeated.
        if (_glowPuddleS != null) return;
        // A fixed seed gives the same four textures on every run.
        var rnd = new Random(0x1DBB);
        _ribbonS     = Bake(false, rnd.Next(), false);
        _puddleS     = Bake(true,  rnd.Next(), false);
        _glowRibbonS = Bake(false, rnd.Next(), true);
        _glowPuddleS = Bake(true,  rnd.Next(), true);
    }

    private static CurveTexture Curve1(params (float, float)[] pts)
    {
        // Sets the curve's top value to the largest given value, so no point is clipped.
        var c = new Curve { MaxValue = pts.Max(p => p.Item2) };
        foreach (var (o, v) in pts) c.AddPoint(new Vector2(o, v));
        return new CurveTexture { Curve = c };
    }

    /// <summary>
    /// Integer hash of a lattice point and seed; the low 16 bits divided by 65535 give a value from
    /// 0 to 1.
    /// </summary>
    private static float Hash(int x, int y, int s) { unchecked
    {
        int h = x * 374761393 + y * 668265263 + s * 144665;
        h = (h ^ (h >>> 13)) * 1274126177;
        return (uint)((h ^ (h >>> 16)) & 0xFFFF) / 65535f;
    }}
    /// <summary>
    /// Value noise: hashes the four lattice corners around (x, y) and blends them with a smoothstep
    /// weight, so the result runs smoothly from 0 to 1.
    /// </summary>
    private static float Noise(float x, float y, int s)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
        return Mathf.Lerp(Mathf.Lerp(Hash(ix, iy, s), Hash(ix + 1, iy, s), fx),
                          Mathf.Lerp(Hash(ix, iy + 1, s), Hash(ix + 1, iy + 1, s), fx), fy);
    }
    /// <summary>
    /// Three octaves at rising frequency whose weights add to 1.0, so the sum stays between 0 and
    /// 1.
    /// </summary>
    private static float Fbm(float x, float y, int s) =>
        Noise(x, y, s) * 0.55f + Noise(x * 2.1f, y * 2.1f, (s + 1)) * 0.30f + Noise(x * 4.3f, y * 4.3f, (s + 2)) * 0.15f;

    /// <summary>
    /// Paints one 128-wide RGBA texture with mipmaps: 256 rows for a ribbon and 128 for a puddle.
    /// fr is a noisy distance from the middle, reaching 1 at the edge. Glow textures hold an orange
    /// heat colour and plain ones a dark char colour.
    /// </summary>
    private static Texture2D Bake(bool puddle, int seed, bool glow)
    {
        const int w = 128, h = 256;
        uint s = (uint)(seed & 0xFFFF);
        int rows = puddle ? w : h; // puddles are square
        var img = Image.CreateEmpty(w, rows, true, Image.Format.Rgba8);
        for (int y = 0; y < rows; y++)
        for (int x = 0; x < w; x++)
        {
            float u = (x + 0.5f) / w * 2f - 1f;       // -1 at one edge, +1 at the other
            float v = (y + 0.5f) / rows;              // 0 leading, 1 trailing
            float fr, solid = 1f;
            // Puddle: radial distance divided by a noisy radius near 0.82 that changes with angle,
            // plus a small noise wobble, which gives a ragged round outline.
            if (puddle) { float vv = v * 2f - 1f, th = MathF.Atan2(vv, u); fr = MathF.Sqrt(u * u + vv * vv) / (0.82f + 0.14f * (Fbm((MathF.Cos(th) * 1.6f + 3f), (MathF.Sin(th) * 1.6f + 3f), (int)s) - 0.5f) * 3.2f); fr += (Fbm(u * 5f + 9f, vv * 5f + 9f, (int)s + 5) - 0.5f) * .3f; }
            else          { float edge = 0.78f + 0.2f * (Fbm(v * 3f, .5f, (int)s) - 0.5f) * 2f; fr = MathF.Abs(u) / edge + (Fbm(u * 2f + 4, v * 5f, (int)s + 3) - 0.5f) * .7f; solid = Mathf.SmoothStep(0, .15f, MathF.Min(v, 1f - v) + (Fbm(u * 3f, v * 9f, (int)s + 8) - .5f) * .1f); }
            // Reversed smoothstep: fr at 0.55 or less gives full cover, and fr at 1 or more gives
            // none.
            float mask = Mathf.SmoothStep(1f, 0.55f, fr) * solid;
            float cr = Fbm(u * 6f + 30f, v * (puddle ? 6 : 12) + 30f, (int)s + 9);
            if (glow)
            {
                // Heat is strongest toward the middle and where the crackle noise is high, and is
                // cut away toward the outer rim.
                float hot = Mathf.SmoothStep(0.55f, 0.9f, cr + (1f - fr) * 0.55f - 0.25f) * Mathf.SmoothStep(0.9f, 0.3f, fr);
                img.SetPixel(x, y, new Color(hot, hot * 0.38f, hot * 0.05f, mask));
            }
            else
            {
                float charred = Mathf.SmoothStep(0.5f, 0.95f, fr) * 0.5f; // the middle keeps its colour
                float g = 0.025f + 0.035f * cr + charred * 0.09f;
                // Alpha falls from 0.92 to 0.77 where charring is strongest, so the rim reads
                // thinner than the middle.
                img.SetPixel(x, y, new Color(g * 1.1f, g, g * 0.9f, mask * (0.92f - 0.3f * charred)));
            }
        }
        img.GenerateMipmaps();
        return ImageTexture.CreateFromImage(img);
    }

    private GroundMark NewDecal()
    {
        // Decals start fading at 100 and are gone 30 further on.
        var decal = new GroundMark
        {
            GroundAt = GroundAt,
            FadeBegin = 100f, FadeLength = 30f,
        };
        AddChild(decal);
        return decal;
    }

    /// <summary>
    /// Clamped smoothstep; for example Smooth(0, 0.6, 0.3) gives t = 0.5, which returns 0.5.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    { float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f); return t * t * (3f - 2f * t); }

    /// <summary>
    /// Returns the first unused patch. If none is free, it frees and returns the one with the
    /// smallest Born.
    /// </summary>
    private Patch Take()
    {
        Patch oldest = null;
        foreach (var p in _patches)
        {
            if (!p.Used) return p;
            if (oldest == null || p.Born < oldest.Born) oldest = p;
        }
        if (oldest != null) { Release(oldest); return oldest; }
        return null;
    }
    /// <summary>
    /// Keeps the scorch decal for reuse and only hides it; Frame creates a decal only when the
    /// patch has none yet.
    /// </summary>
    private void Release(Patch p)
    {
        if (p.R != null) _byRound.Remove(p.R);
        if (p.Scorch != null) p.Scorch.Visible = false;
        if (p.Slot >= 0) { _embers[p.Slot].Emitting = false; _slotOwner[p.Slot] = null; p.Slot = -1; }
        p.Used = false; p.R = null; p.Dead = false;
    }
    /// <summary>
    /// Returns a free ember slot, or takes the slot of the oldest owner. That owner's Slot is
    /// cleared here, but the emitter keeps running for its new patch.
    /// </summary>
    private int FreeSlot()
    {
        int oldest = -1;
        for (int s = 0; s < Slots; s++)
        {
            Patch owner = _slotOwner[s];
            if (owner == null) return s;
            if (oldest < 0 || owner.Born < _slotOwner[oldest].Born) oldest = s;
        }
        _slotOwner[oldest].Slot = -1; _slotOwner[oldest] = null;
        return oldest;
    }

    private void HideAll()
    {
        // Returns early when already hidden, so repeated non-modern frames cost nothing.
        if (!Visible) return;
        Visible = false;
        foreach (var p in _patches) if (p.Used) Release(p);
        // Cleared as well, because dead patches stay in the pool but are no longer in this map.
        _byRound.Clear();
        _mm.VisibleInstanceCount = 0;
    }

    public void Frame(IReadOnlyList<Round> rounds, bool modern, Func<System.Numerics.Vector3, Vector3> toGodot, Vector3 cam)
    {
        if (!modern) { HideAll(); return; }
        Visible = true;
        double t = Time.GetTicksMsec() * 0.001;
        _t = t;
        _gen++;
        // Cleared each frame so joins only link rounds present in the same list.
        _last.Clear();

        for (int i = 0; i < rounds.Count; i++)
        {
            var r = rounds[i];
            if (r.Kind != 17u) continue;
            _last.TryGetValue(r.Shooter, out var prev);
            if (!_byRound.TryGetValue(r, out var p))
            {
                p = Take();
                if (p == null) continue;
                p.Used = true; p.R = r; p.Dead = false; p.Born = ++_bornSeq;
                p.Pos = toGodot(r.Pos);
                p.Joined = false;
                p.Variant = (int)(uint)(r.Pos.X * 7f + r.Pos.Z * 13f) & 0x7FFFFFFF;
                // Joins only to a previous round that still has a live patch. For example, rounds
                // 10 apart and 1.5 apart in age pass both limits.
                if (prev != null && _byRound.ContainsKey(prev) &&
                    (r.Pos - prev.Pos).Length() <= Reach && prev.Age - r.Age <= Within)
                {
                    var from = toGodot(prev.Pos);
                    // A run under 0.05 long is left unjoined, so later steps never divide by a
                    // near-zero length.
                    if ((p.Pos - from).Length() > 0.05f) { p.Joined = true; p.From = from; }
                }
                Layout(p);
                p.Scorch ??= NewDecal();
                p.Scorch.TextureAlbedo   = p.Joined ? _ribbon : _puddle;
                p.Scorch.TextureEmission = p.Joined ? _glowRibbon : _glowPuddle;
                if (p.Joined)
                {
                    var ax = (p.Pos - p.From) with { Y = 0 };
                    float len = ax.Length(); var f = ax / len;
                    // The strip's forward axis runs along the flat From-to-Pos line; it is centred
                    // between them, 3.8 wide and 4 longer than the run.
                    p.Scorch.Place(new Basis(f.Cross(Vector3.Up), Vector3.Up, f), (p.From + p.Pos) / 2f, 3.8f, len + 4f);
                }
                else
                    p.Scorch.Place(Basis.FromEuler(new Vector3(0, Hash(p.Variant, 9, 4) * Mathf.Tau, 0)),
                                   p.Pos, Size, Size);
                p.Scorch.Visible = true;
                int slot = FreeSlot();
                if (slot >= 0)
                {
                    p.Slot = slot; _slotOwner[slot] = p;
                    var centre = p.Joined ? (p.From + p.Pos) / 2f : p.Pos;
                    // Ember box widens with half the run, capped at 6; a joined run of 8 gives
                    // extents of 5.4 × 0.1 × 5.4.
                    float run = p.Joined ? MathF.Min((p.Pos - p.From).Length() * 0.5f, 6f) : 0f;
                    var ext = new Vector3(1.4f + run, 0.1f, 1.4f + run);
                    ((ParticleProcessMaterial)_embers[slot].ProcessMaterial).EmissionBoxExtents = ext;
                    _embers[slot].GlobalPosition = centre + Vector3.Up * 0.2f;
                    _embers[slot].Emitting = true;
                }
                _byRound[r] = p;
            }
            _last[r.Shooter] = r;
            // Stamped so the pass below can tell that this patch's round is still alive.
            p.Gen = _gen;
            // Fades in over the round's first 0.6s and down over its last five.
            p.Level = Smooth(0f, 0.6f, r.Age) * Smooth(0f, BurnDown, r.Life);
            if (p.Level > 0.5f)
                I76.Game.World.BrushImpacts.Heat(p.Pos, 2.4f, 0.15f);
        }
        // Patches not stamped this frame have lost their round and are collected first, then
        // marked dead outside the enumeration.
        foreach (var kv in _byRound) if (kv.Value.Gen != _gen && !kv.Value.Dead) _gone.Add(kv.Key);
        foreach (var r in _gone) { var p = _byRound[r]; p.Dead = true; p.DeathT = _t; p.Level = 0f; _byRound.Remove(r); p.R = null; }
        _gone.Clear();
        int n = 0;
        foreach (var p in _patches)
        {
            if (!p.Used) continue;
            // A dead patch's scorch holds, then fades, and then the patch is freed.
            float scorchA = 1f;
            if (p.Dead)
            {
                double age = t - p.DeathT;
                if (age > ScorchHold + ScorchFade) { Release(p); continue; }
                // For example, 8 s after death Smooth(5, 11, 8) is 0.5, so the scorch is at half
                // opacity.
                scorchA = 1f - Smooth(ScorchHold, ScorchHold + ScorchFade, (float)age);
                p.Level = 0f;
            }
            else scorchA = Smooth(0f, 0.5f, p.R.Age);
            if (p.Scorch != null)
            {
                p.Scorch.Modulate = new Color(1, 1, 1, scorchA);
                p.Scorch.EmissionEnergy = p.Level * 2.2f * (0.85f + 0.15f * MathF.Sin((float)_t * 9f + p.Variant));
            }
            if (p.Slot >= 0)
            {
                // Embers give up their slot once a dying patch has all but gone out.
                if ((p.Dead || p.R.Life < BurnDown) && p.Level < 0.04f)
                { _embers[p.Slot].Emitting = false; _slotOwner[p.Slot] = null; p.Slot = -1; }
                else _embers[p.Slot].AmountRatio = p.Level;
            }
            // Tongues of dead or nearly spent patches are skipped, and n counts only the instances
            // written this frame.
            if (p.Level > 0.02f)
                for (int i = 0; i < p.Count; i++)
                {
                    // Size down as it dies, so a patch retreats into the road rather than cutting short.
                    float ls = p.Sc[i] * (0.35f + 0.65f * p.Level);
                    var b = Basis.FromScale(new Vector3(ls, ls, ls));
                    _mm.SetInstanceTransform(n, new Transform3D(b, p.Pos + p.Off[i]));
                    // Values hashed from tongue index and Variant stay the same from frame to
                    // frame, so each tongue keeps its own look.
                    _mm.SetInstanceCustomData(n, new Color(0f, 0.12f + 0.2f * Hash(i, p.Variant, 2), 0f, Hash(p.Variant, i, 7)));
                    n++;
                }
        }
        // Instances at n and above keep stale data but are not drawn.
        _mm.VisibleInstanceCount = n;

        // Each light goes to the brightest patch left, weighed by its distance from the camera. It
        // flickers, hangs a little above the patch and reaches further over a joined strip.
        foreach (var p in _patches) p.Chosen = false;
        for (int L = 0; L < Lights; L++)
        {
            Patch best = null;
            // Starting score: a patch must beat 0.04. At full Level that means 4 + 0.02d² < 25, so
            // about 32 from the camera.
            float score = 0.04f;
            foreach (var p in _patches)
            {
                if (!p.Used || p.Chosen || p.Level <= 0.04f) continue;
                // Level over 4 plus 0.02 × distance squared; Level 1 at 10 away scores 1 / 6 ≈
                // 0.167.
                float s = p.Level / (4f + (p.Pos - cam).LengthSquared() * 0.02f);
                if (s > score) { score = s; best = p; }
            }
            var l = _lights[L];
            if (best == null) { l.Visible = false; continue; }
            // Marked so the next light goes to a different patch.
            best.Chosen = true;
            float ph = (float)_t + best.Variant;
            // Three sines at unrelated rates, phased by Variant, keep neighbouring lights out of
            // step; the result swings around 0.72.
            float flick = 0.72f + 0.12f * MathF.Sin(ph * 13.1f) + 0.09f * MathF.Sin(ph * 7.3f + 1.3f)
                        + 0.07f * MathF.Sin(ph * 23.7f + 4.1f);
            l.GlobalPosition = (best.Joined ? (best.From + best.Pos) / 2f : best.Pos) + Vector3.Up * 1.2f;
            l.LightEnergy = best.Level * 2.6f * flick;
            l.OmniRange = 6f + (best.Joined ? 4f : 0f);  // reach across the strip it lights
            l.Visible = true;
        }
    }

    // Tongues reach out from the round's own point, and a run of them fills the ground between two
    // rounds close enough to have left one burst, so the patch reads as covered ground.
    private static void Layout(Patch p)
    {
        // Fills Off and Sc with offsets from Pos and a scale for each tongue; Count is how many
        // Frame draws.
        int k = 0;
        for (int i = 0; i < Tongues; i++)
        {
            float a = Hash(p.Variant, i, 11) * Mathf.Tau;
            // Square root of the hash spreads tongues evenly over the disc, from 0.2 to 1.5 out.
            float d = 0.2f + 1.3f * MathF.Sqrt(Hash(p.Variant, i, 12));
            p.Off[k] = new Vector3(MathF.Cos(a) * d, 0.02f, MathF.Sin(a) * d);
            p.Sc[k++] = 0.75f + 0.6f * Hash(p.Variant, i, 13);
        }
        if (p.Joined)
        {
            var d = p.Pos - p.From;
            float len = d.Length();
            // One tongue per whole metre, capped at 14; a run of 6.5 gives 6 steps and a Count of
            // 15.
            int steps = Math.Min(Along, (int)(len / 1f));
            for (int i = 0; i < steps; i++)
            {
                // Midpoint of each step: 0.083, 0.25 and so on for 6 steps. The tongue at step 0
                // sits nearest From.
                float a = (i + 0.5f) / steps;
                // Random sideways push of up to 0.9 either way, at right angles to the flat run.
                var side = new Vector3(-d.Z, 0, d.X).Normalized() * ((Hash(p.Variant, i, Along) - 0.5f) * 1.8f);
                p.Off[k] = (p.From - p.Pos) * (1f - a) + side;
                p.Sc[k++] = 0.7f + 0.5f * Hash(p.Variant, i, 15);
            }
        }
        p.Count = k;
    }

    /// <summary>
    /// Reusable pool entry: one round's fire, its scorch decal, its ember slot and its laid-out
    /// tongues.
    /// </summary>
    private sealed class Patch
    {
        /// <summary>
        /// Used marks a pool entry in use; Dead marks one whose round is gone and whose scorch is
        /// fading.
        /// </summary>
        public bool Used, Dead;
        public Round R;
        public int Gen;
        public int Born;
        public Vector3 Pos, From;
        public bool Joined;
        /// <summary>
        /// Slot is -1 when the patch has no ember emitter.
        /// </summary>
        public int Variant, Slot = -1;
        public GroundMark Scorch;
        public double DeathT;
        /// <summary>
        /// Burn strength from 0 to 1; it scales tongues, embers, glow and lights.
        /// </summary>
        public float Level;
        public int Count;
        public readonly Vector3[] Off = new Vector3[PerPatch];
        public readonly float[] Sc = new float[PerPatch];
        public bool Chosen;
    }
}
