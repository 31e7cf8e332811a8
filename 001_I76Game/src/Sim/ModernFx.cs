/*
 * Builds and animates the game's modern visual effects as children of this node: tracer ribbons,
 * one-shot particle bursts, flipbook explosion and smoke sprites, keyed fireballs with flame
 * tails, smoke trails and short-lived lights. ReadySteps loads the flipbook sheets and creates the
 * shared meshes and particle materials that the spawn methods reuse. It runs from _Ready, or is
 * stepped by the caller when Staged is set. Spawn methods only create nodes and record them with
 * start or expiry times on the _t clock. _Process advances that clock each frame, animates
 * sprites, fading tails and flashes, and frees what has expired. Clear frees everything tracked
 * and bumps a generation counter so queued firework shells are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Sim;

/// <summary>Everything visual that post-dates the game: tracers, sparks, explosions, fireballs, trails, smoke.</summary>
public partial class ModernFx : Node3D
{
    /// <summary>Tracer ribbons and exhaust trails are placed in world space by their shader or
    /// particles, so their own bounds would cull them the moment the camera moved.</summary>
    private static readonly Aabb Everywhere = new(new Vector3(-1e5f, -1e5f, -1e5f), new Vector3(2e5f, 2e5f, 2e5f));

    /// <summary>
    /// One material shared by every tracer; each tracer's ends, colour, width and energy travel as
    /// per-instance shader parameters.
    /// </summary>
    private ShaderMaterial _tracer;
    /// <summary>
    /// Unit square in the XY plane whose vertex positions only carry the 0..1 coordinates for the
    /// tracer shader to place.
    /// </summary>
    private ArrayMesh _strip;
    /// <summary>
    /// Created once in ReadySteps and shared by every burst of that kind.
    /// </summary>
    private ParticleProcessMaterial _sparkProc, _dustProc, _smokeProc;
    private Mesh _sparkMesh, _puffMesh;
    private QuadMesh _quad;
    /// <summary>
    /// Each is null when its sheet could not be loaded, and each spawn path checks for that before
    /// using it.
    /// </summary>
    private Flipbook _explosionHd, _explosion, _fireball, _smoke;
    /// <summary>
    /// Seconds accumulated by _Process; every Start, Expires and Until value in the lists below is
    /// on this clock, not wall time.
    /// </summary>
    private double _t;
    /// <summary>
    /// Incremented by Clear; firework timers capture it and do nothing if it has changed by the
    /// time they fire.
    /// </summary>
    private int _clearGen;
    /// <summary>Only this many fireballs carry their own light at once.</summary>
    private const int MaxBallLights = 3;
    /// <summary>
    /// Fireworks picks one of these per shell at random.
    /// </summary>
    private static readonly Color[] ShellColours =
    {
        new(1, 0.25f, 0.2f), new(0.3f, 0.6f, 1), new(0.35f, 1, 0.35f),
        new(1, 0.85f, 0.25f), new(1, 0.4f, 1), new(0.95f, 0.95f, 1),
    };
    /// <summary>
    /// Static, so every instance and PrepareVfx share it; keyed by file name, and null entries
    /// remember misses so the disk is not probed again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> VfxCache = new();
    /// <summary>Fireball cards, back to front: scale, frame rate, frame offset, spin rate, tint.</summary>
    private static readonly (float Scale, float Rate, float Offset, float Spin, Color Tint)[] BallLayers =
    {
        (1.7f, 20, 0, 0.7f, new Color(1, 0.62f, 0.34f)),
        (1.15f, 26, 29, -1.1f, new Color(1.35f, 1, 0.62f)),
        (0.5f, 31, 13, 1.9f, new Color(1.9f, 1.55f, 1.05f)),
    };
    /// <summary>
    /// Defaults to 1; GunSmoke reads it once, when it first builds its material.
    /// </summary>
    private float _sceneLight = 1;
    public float SceneLight
    {
        get => _sceneLight;
        // Books that are still null are skipped, so a value set before ReadySteps is only stored
        // here. A value set later reaches the shared book materials and therefore every live
        // sprite drawn from them.
        set
        {
            _sceneLight = value;
            foreach (var b in new[] { _explosionHd, _explosion, _fireball, _smoke })
                b?.Material.SetShaderParameter("scene_light", value);
        }
    }
    /// <summary>When set, _Ready builds nothing and the caller steps through ReadySteps itself.</summary>
    public bool Staged { get; init; }

    /// <summary>
    /// Nodes freed by _Process once _t reaches Expires: bursts, constant lights, stopped trails and
    /// released embers.
    /// </summary>
    private readonly List<(Node Node, double Expires)> _expiring = new();
    /// <summary>
    /// Lights whose energy falls from Energy to zero over Life seconds counted from Start.
    /// </summary>
    private readonly List<(OmniLight3D Light, double Start, double Life, float Energy)> _flashes = new();
    private readonly List<Sprite> _sprites = new();
    /// <summary>
    /// Keyed by caller objects; the key's equality decides which fireball a call to Fireball
    /// drives.
    /// </summary>
    private readonly Dictionary<object, Ball> _balls = new();
    /// <summary>
    /// Tails of released fireballs, still updated at their last position until Until so their live
    /// puffs finish rising and shrinking.
    /// </summary>
    private readonly List<(Tail Tail, Vector3 At, double Until)> _fadingTails = new();

    /// <summary>
    /// A material with atlas and grid already set; Frames is columns times rows.
    /// </summary>
    private sealed record Flipbook(ShaderMaterial Material, int Frames);

    /// <summary>
    /// One flipbook card driven by _Process. It stays hidden until _t reaches Start, then lives
    /// Life seconds, drifting from At at Velocity and growing from Size0 to Size1.
    /// </summary>
    private sealed class Sprite
    {
        public required MeshInstance3D Node;
        public required Flipbook Book;
        public double Start;
        public double Life;
        /// <summary>
        /// When true, frames advance at FrameRate and wrap; when false, the sheet plays once across
        /// Life.
        /// </summary>
        public bool Loop;
        public float FrameRate;
        public Vector3 At;
        public Vector3 Velocity;
        public float Size0;
        public float Size1;
        /// <summary>
        /// Fractions of Life over which opacity ramps up at the start and down at the end; zero
        /// turns the ramp off.
        /// </summary>
        public float FadeIn;
        public float FadeOut;
        /// <summary>
        /// Multiplies the faded opacity; smoke puffs use 0.6.
        /// </summary>
        public float Opacity = 1;
    }

    /// <summary>
    /// The nodes behind one keyed fireball.
    /// </summary>
    private sealed class Ball
    {
        public required MeshInstance3D[] Cards;
        public OmniLight3D Light;
        public required GpuParticles3D Embers;
        public required Tail Flames;
        public Vector3 Last;
        public float Seed;
        public double Born;

        /// <summary>
        /// Frees every part at once, the flame tail included, whereas ReleaseFireball lets the tail
        /// and embers die out.
        /// </summary>
        public void Free()
        {
            foreach (var c in Cards)
                if (GodotObject.IsInstanceValid(c)) c.QueueFree();
            if (Light != null && GodotObject.IsInstanceValid(Light)) Light.QueueFree();
            if (GodotObject.IsInstanceValid(Embers)) Embers.QueueFree();
            if (GodotObject.IsInstanceValid(Flames.Node)) Flames.Node.QueueFree();
        }
    }

    /// <summary>Flame puffs dropped every Spacing metres along a fireball's path, each rising and
    /// shrinking for Life seconds; drawn as one multimesh.</summary>
    private sealed class Tail
    {
        /// <summary>
        /// Size of the puff ring; once Cap puffs exist, the oldest slot is overwritten.
        /// </summary>
        public const int Cap = 72;
        public const float Spacing = 0.22f;
        public const float Life = 0.42f;

        public readonly MultiMeshInstance3D Node;
        private readonly MultiMesh _mm;
        /// <summary>
        /// Next ring slot to fill.
        /// </summary>
        private int _next;
        /// <summary>
        /// Distance travelled since the last puff, carried across frames so the Spacing holds even
        /// when a frame moves less than one spacing.
        /// </summary>
        private float _carry;
        private Vector3 _last;
        /// <summary>
        /// False until the first Update, so the first call measures no step from the origin.
        /// </summary>
        private bool _has;
        private readonly Vector3[] _at = new Vector3[Cap];
        private readonly float[] _age = new float[Cap];
        private readonly float[] _seed = new float[Cap];
        private readonly float[] _size = new float[Cap];
        private readonly float[] _rise = new float[Cap];
        /// <summary>
        /// Sixteen floats per instance: twelve for the three transform rows, then four of custom
        /// data, matching the Transform3D layout with custom data on.
        /// </summary>
        private readonly float[] _buf = new float[Cap * 16];

        public Tail(ShaderMaterial mat)
        {
            _mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = new QuadMesh { Size = Vector2.One, Material = mat },
                InstanceCount = Cap,
                VisibleInstanceCount = 0,
            };
            // float.MaxValue marks a slot as empty; adding dt keeps it at or above Life, so the
            // aging loop skips it.
            for (int i = 0; i < Cap; i++) _age[i] = float.MaxValue;
            // TopLevel stops the parent transform from moving the puffs, since their positions are
            // already in world space. The wide cull margin keeps puffs spread along the path from
            // being culled.
            Node = new MultiMeshInstance3D
            {
                Multimesh = _mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 1000, TopLevel = true,
            };
        }

        /// <summary>
        /// Called once per frame with the current position: lays puffs along the step from the
        /// previous position, then ages every puff and rewrites the whole instance buffer.
        /// </summary>
        public void Update(Vector3 at, float dt)
        {
            if (!_has)
            {
                _last = at;
                _has = true;
            }
            var step = at - _last;
            float dist = step.Length();
            _carry += dist;
            // Whole spacings held in the carry, capped at 24 a frame. Example: 0.1 m carried plus
            // a 0.5 m step gives 0.6 m, so 0.6 / 0.22 yields 2 puffs.
            int spawn = Mathf.Min((int)(_carry / Spacing), 24);
            for (int i = 1; i <= spawn && dist > 0.0001f; i++)
            {
                // Puff i sits i spacings beyond the last puff, which lay (_carry - dist) behind
                // _last. With carry 0.6 and dist 0.5: puff 1 at (0.22 - 0.1) / 0.5 = 0.24 of the
                // step, puff 2 at 0.68.
                float f = Mathf.Clamp((i * Spacing - (_carry - dist)) / dist, 0, 1);
                int slot = _next;
                _next = (_next + 1) % Cap;
                _at[slot] = _last + step * f + new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.4f, GD.Randf() - 0.5f) * 0.25f;
                // puffs laid down earlier in this frame's stretch start a little older
                _age[slot] = (spawn - i) * Spacing / Mathf.Max(dist / Mathf.Max(dt, 0.001f), 1);
                _seed[slot] = GD.Randf();
                // Sizes span 0.8 to 1.3 and rise speeds 0.5 to 1.4 m/s.
                _size[slot] = 0.8f + GD.Randf() * 0.5f;
                _rise[slot] = 0.5f + GD.Randf() * 0.9f;
            }
            _carry -= spawn * Spacing;
            // When the 24 cap or a near-zero step leaves more than a spacing unspawned, the
            // backlog is dropped rather than released as a clump next frame.
            if (_carry > Spacing) _carry = 0;
            _last = at;

            int live = 0;
            // Live puffs are packed to the front of the buffer in slot order, not age order;
            // expired ones are marked empty again.
            for (int i = 0; i < Cap; i++)
            {
                if ((_age[i] += dt) >= Life)
                {
                    _age[i] = float.MaxValue;
                    continue;
                }
                // k runs 0 to 1 over Life; the puff shrinks to 30% of its size and rises at its
                // own speed.
                float k = _age[i] / Life;
                float size = _size[i] * Mathf.Lerp(1, 0.3f, k);
                var p = _at[i] + Vector3.Up * (_rise[i] * _age[i]);
                int o = live++ * 16;
                // A uniform-scale basis in each row's first three floats, with the position in the
                // fourth.
                _buf[o] = size; _buf[o + 1] = 0; _buf[o + 2] = 0; _buf[o + 3] = p.X;
                _buf[o + 4] = 0; _buf[o + 5] = size; _buf[o + 6] = 0; _buf[o + 7] = p.Y;
                _buf[o + 8] = 0; _buf[o + 9] = 0; _buf[o + 10] = size; _buf[o + 11] = p.Z;
                // custom data: life fraction, atlas frame, spin
                _buf[o + 12] = k;
                // The seed picks a starting frame; frames then advance at 24 per second and wrap
                // modulo 63.
                _buf[o + 13] = (_seed[i] * 63 + _age[i] * 24) % 63;
                _buf[o + 14] = _seed[i] * Mathf.Tau;
                _buf[o + 15] = 0;
            }
            // Only the first live entries are drawn, so stale data left after them does no harm.
            _mm.VisibleInstanceCount = live;
            _mm.Buffer = _buf;
        }
    }

    public override void _Ready()
    {
        // Unstaged, every step runs at once here.
        if (!Staged) foreach (var _ in ReadySteps()) ;
    }

    /// <summary>
    /// Each yield marks a point where a loader can resume on a later frame. The spawn methods read
    /// the fields set here, so they rely on the steps having run.
    /// </summary>
    public IEnumerable<object> ReadySteps()
    {
        _tracer = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/tracer.gdshader") };
        _quad = new QuadMesh { Size = Vector2.One };
        var book = GD.Load<Shader>("res://Shaders/flipbook.gdshader");
        // Both explosion sheets are 5x5 and blend normally; only the fireball sheet is additive.
        _explosionHd = LoadBook(book, "Explosion02HD_5x5.tga", 5, 5, additive: false);
        _explosion = LoadBook(book, "Explosion01_5x5.tga", 5, 5, additive: false);
        _fireball = LoadBook(book, "FireBall02_8x8.tga", 8, 8, additive: true);
        _smoke = LoadBook(book, "WispySmoke01_8x8.tga", 8, 8, additive: false);
        yield return null;
        // Going through the setter pushes the stored scene light into the book materials that have
        // only just been created.
        SceneLight = _sceneLight;
        // one ribbon, positioned per draw by the instance shader
        var e = new SurfaceTool();
        e.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (u, v) in new[] { (0f, 0f), (1f, 0f), (1f, 1f), (0f, 0f), (1f, 1f), (0f, 1f) })
        {
            e.SetUV(new Vector2(u, v));
            e.AddVertex(new Vector3(u, v, 0));
        }
        _strip = e.Commit();
        // spark shards: thin additive blades aligned to their velocity
        var sparkShader = new Shader
        {
            Code = "shader_type spatial;\nrender_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;\n"
                + "void fragment() { ALBEDO = COLOR.rgb * 7.0 * COLOR.a; }",
        };
        _sparkMesh = new BoxMesh { Size = new Vector3(0.025f, 0.35f, 0.025f), Material = new ShaderMaterial { Shader = sparkShader } };
        // A 55 degree cone around the emitter's Y axis, which Burst turns to the spray direction.
        _sparkProc = new ParticleProcessMaterial
        {
            Direction = Vector3.Up, Spread = 55, InitialVelocityMin = 5, InitialVelocityMax = 15,
            Gravity = new Vector3(0, -20, 0), DampingMin = 1, DampingMax = 3,
            ColorRamp = Ramp((0, new Color(1, 0.95f, 0.75f)), (0.35f, new Color(1, 0.6f, 0.2f)), (1, new Color(0.8f, 0.2f, 0.05f, 0))),
            ScaleCurve = Curve1((0, 1), (1, 0.3f)),
        };
        // Aligning Y to velocity lays the box's long side along the motion, so each spark reads as
        // a streak.
        _sparkProc.SetParticleFlag(ParticleProcessMaterial.ParticleFlags.AlignYToVelocity, true);
        yield return null;
        // one shared billboard puff for dust and exhaust: a soft radial falloff, no square
        // edges nor hard opacity cut.
        var puffGrad = new GradientTexture2D
        {
            Gradient = new() { Offsets = new[] { 0f, 0.55f, 1 }, Colors = new[] { new Color(1, 1, 1), new Color(1, 1, 1, 0.45f), new Color(1, 1, 1, 0) } },
            Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new(0.5f, 0.5f), FillTo = new(1, 0.5f),
            Width = 64, Height = 64,
        };
        // The particle colour ramp arrives as vertex colour and tints the texture; proximity fade
        // softens the quad where it cuts into geometry.
        var puff = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = puffGrad,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ProximityFadeEnabled = true, ProximityFadeDistance = 0.6f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        _puffMesh = new QuadMesh { Size = Vector2.One, Material = puff };
        yield return null;
        // Dust kicked up by ground hits: brownish, slowly falling, growing from 0.6 to 2.2 times
        // its size.
        _dustProc = new ParticleProcessMaterial
        {
            Direction = Vector3.Up, Spread = 35, InitialVelocityMin = 1.5f, InitialVelocityMax = 4,
            Gravity = new Vector3(0, -1.5f, 0), DampingMin = 2, DampingMax = 3,
            ScaleMin = 0.5f, ScaleMax = 0.9f,
            ColorRamp = Ramp((0, new Color(0.58f, 0.42f, 0.3f, 0.75f)), (1, new Color(0.6f, 0.47f, 0.36f, 0))),
            ScaleCurve = Curve1((0, 0.6f), (1, 2.2f)),
        };
        // Smoke for Trail: emitted in every direction, drifting upward under positive gravity and
        // growing to three times its size.
        _smokeProc = new ParticleProcessMaterial
        {
            Direction = Vector3.Up, Spread = 180, InitialVelocityMin = 0.2f, InitialVelocityMax = 0.8f,
            Gravity = new Vector3(0, 0.6f, 0), DampingMin = 0.5f, DampingMax = 1f,
            ScaleMin = 0.35f, ScaleMax = 0.55f,
            ColorRamp = Ramp((0, new Color(0.9f, 0.85f, 0.78f, 0.55f)), (0.3f, new Color(0.62f, 0.6f, 0.57f, 0.4f)), (1, new Color(0.55f, 0.53f, 0.5f, 0))),
            ScaleCurve = Curve1((0, 0.5f), (1, 3.0f)),
        };
    }

    /// <summary>
    /// Builds a one-dimensional gradient texture from (offset, colour) stops in the order given.
    /// </summary>
    private static GradientTexture1D Ramp(params (float At, Color Colour)[] stops) => new()
    {
        Gradient = new Gradient
        {
            Offsets = stops.Select(s => s.At).ToArray(),
            Colors = stops.Select(s => s.Colour).ToArray(),
        },
    };

    private static CurveTexture Curve1(params (float X, float Y)[] pts)
    {
        // A Curve's range defaults to 0..1, so the maximum is raised to the largest Y; the scale
        // curves here reach 3.
        var curve = new Curve { MaxValue = pts.Max(p => p.Y) };
        foreach (var (x, y) in pts)
            curve.AddPoint(new Vector2(x, y));
        return new CurveTexture { Curve = curve };
    }

    /// <summary>Frees every live effect; pending firework shells are dropped too.</summary>
    public void Clear()
    {
        // The generation is bumped so that shells already queued by Fireworks find a mismatch and
        // skip.
        _clearGen++;
        foreach (var s in _sprites)
            if (IsInstanceValid(s.Node)) s.Node.QueueFree();
        _sprites.Clear();
        foreach (var f in _flashes)
            if (IsInstanceValid(f.Light)) f.Light.QueueFree();
        _flashes.Clear();
        foreach (var x in _expiring)
            if (IsInstanceValid(x.Node)) x.Node.QueueFree();
        _expiring.Clear();
        // Ball.Free frees the flame tails at once instead of letting them fade.
        foreach (var b in _balls.Values) b.Free();
        _balls.Clear();
        foreach (var f in _fadingTails)
            if (IsInstanceValid(f.Tail.Node)) f.Tail.Node.QueueFree();
        _fadingTails.Clear();
    }

    public MeshInstance3D NewTracer()
    {
        // This node is in no list here, so neither Clear nor _Process frees it.
        var m = new MeshInstance3D
        {
            Mesh = _strip, MaterialOverride = _tracer,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, CustomAabb = Everywhere,
        };
        // Added to this node, which SetTracer then drives.
        AddChild(m);
        return m;
    }

    /// <summary>
    /// Static, since it only writes per-instance parameters; all tracers keep sharing one material.
    /// </summary>
    public static void SetTracer(MeshInstance3D m, Vector3 tail, Vector3 head, Color tint, float width, float energy)
    {
        m.SetInstanceShaderParameter("tail", tail);
        m.SetInstanceShaderParameter("head", head);
        m.SetInstanceShaderParameter("tint", tint);
        m.SetInstanceShaderParameter("width", width);
        m.SetInstanceShaderParameter("energy", energy);
    }

    private void Burst(ParticleProcessMaterial proc, Mesh mesh, int amount, double life, Vector3 at, Vector3 up)
    {
        // One-shot with Explosiveness 1, so every particle leaves at once. Particles are simulated
        // in world space, so moving this node does not drag them.
        var p = new GpuParticles3D
        {
            ProcessMaterial = proc, DrawPass1 = mesh, Amount = amount, Lifetime = life,
            OneShot = true, Explosiveness = 1, LocalCoords = false,
            VisibilityAabb = new Aabb(new Vector3(-10, -10, -10), new Vector3(20, 20, 20)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(p);
        // Set after AddChild, because a global transform needs the node in the tree.
        p.GlobalTransform = new Transform3D(Facing(up), at);
        p.Emitting = true;
        // Freed 0.2 s after the particle lifetime so the last particles finish.
        _expiring.Add((p, _t + life + 0.2));
    }

    /// <summary>A basis whose Y axis points along <paramref name="up"/>.</summary>
    private static Basis Facing(Vector3 up)
    {
        // A near-zero up falls back to world up. Crossing with Forward, or with Right when nearly
        // parallel, keeps the cross product away from zero. For up = Up, x = (-1,0,0) and z = x ×
        // y = (0,0,-1), a half turn about Y.
        var y = up.LengthSquared() > 1e-6f ? up.Normalized() : Vector3.Up;
        var x = Mathf.Abs(y.Dot(Vector3.Forward)) < 0.9f
            ? y.Cross(Vector3.Forward).Normalized()
            : y.Cross(Vector3.Right).Normalized();
        return new Basis(x, y, x.Cross(y));
    }

    /// <summary>Each shell gets its own burst material; only the colour varies.</summary>
    private ParticleProcessMaterial ShellProc(Color c)
    {
        // Spread 180 throws stars in every direction. The ramp flashes near-white for the first 8%
        // of life, then holds the shell colour and fades to 70% of it.
        var proc = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 180,
            InitialVelocityMin = 9,
            InitialVelocityMax = 15,
            Gravity = new Vector3(0, -5, 0),
            DampingMin = 2.5f,
            DampingMax = 3.5f,
            ColorRamp = Ramp((0, new Color(1, 1, 0.9f)), (0.08f, new Color(c, 1)), (0.7f, new Color(c, 0.9f)), (1, new Color(c * 0.7f, 0))),
            ScaleCurve = Curve1((0, 1.4f), (1, 0.6f)),
        };
        proc.SetParticleFlag(ParticleProcessMaterial.ParticleFlags.AlignYToVelocity, true);
        return proc;
    }

    private Mesh _starMesh;

    /// <summary>Firework stars: thin boxes whose unshaded shader takes colour and alpha from the particle ramp.</summary>
    private Mesh StarMesh() => _starMesh ??= new BoxMesh
    {
        Size = new Vector3(0.1f, 0.7f, 0.1f),
        Material = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = "shader_type spatial;\nrender_mode unshaded, blend_mix, cull_disabled, "
                + "depth_draw_never, shadows_disabled, fog_disabled;\nvoid fragment() "
                + "{ ALBEDO = COLOR.rgb * 1.3; ALPHA = COLOR.a; }",
            },
        },
    };

    /// <summary>Nine shells burst 6-13 m above the point over about 2.6 s, each with a coloured
    /// star burst and a short flash.</summary>
    public void Fireworks(Vector3 at)
    {
        // Captured by every shell's timer, so a Clear during the show cancels the shells still
        // waiting.
        int gen = _clearGen;
        var rng = new RandomNumberGenerator();
        for (int i = 0; i < 9; i++)
        {
            // The first shell bursts almost at once; the other eight land anywhere from 0.1 to 2.6
            // s.
            double delay = i == 0 ? 0.05 : rng.RandfRange(0.1f, 2.6f);
            var col = ShellColours[rng.RandiRange(0, ShellColours.Length - 1)];
            // Within 7 m horizontally of the point.
            var p = at + new Vector3(rng.RandfRange(-7, 7), rng.RandfRange(6, 13), rng.RandfRange(-7, 7));
            var proc = ShellProc(col);
            // Each closure keeps its own material, position and colour.
            GetTree().CreateTimer(delay).Timeout += () =>
            {
                if (!IsInsideTree() || gen != _clearGen) return; // left the tree, or Clear ran since the shell was queued
                Burst(proc, StarMesh(), 70, 1.8, p, Vector3.Up);
                Light(p, 6, 25, 0.35, col);
            };
        }
    }

    /// <summary>A bullet hit: sparks along the spray, dust when it hit the ground, and a brief flash.</summary>
    public void Strike(Vector3 at, Vector3 spray, bool ground, bool heavy)
    {
        // Heavy hits throw 22 sparks instead of 12 and, on the ground, 10 dust puffs instead of 6.
        Burst(_sparkProc, _sparkMesh, heavy ? 22 : 12, 0.45, at, spray);
        if (ground) Burst(_dustProc, _puffMesh, heavy ? 10 : 6, 0.9, at, Vector3.Up);
        // A 0.06 s flash, 0.3 m out along the spray.
        Light(at + spray.Normalized() * 0.3f, heavy ? 3.5f : 2, heavy ? 6 : 4, 0.06, new Color(1, 0.7f, 0.35f));
    }

    public void Light(Vector3 at, float energy, float range, double life, Color color)
    {
        // Energy stays constant until _expiring frees the light; only _flashes lights decay.
        var l = new OmniLight3D { LightColor = color, LightEnergy = energy, OmniRange = range, ShadowEnabled = false };
        AddChild(l);
        l.GlobalPosition = at;
        _expiring.Add((l, _t + life));
    }

    private ShaderMaterial _muzzleMat;

    /// <summary>Three planes crossed along the barrel (COLOR black) plus a flat disc across the
    /// bore (COLOR red); muzzle_flash.gdshader tells them apart by colour.</summary>
    private ArrayMesh _muzzleMesh;

    public MeshInstance3D NewMuzzleFlash()
    {
        // Mesh and material are built on the first call and shared by every flash. The node
        // returned is hidden and not added to the tree here.
        if (_muzzleMesh == null)
        {
            var st = new SurfaceTool();

            // Emits one quad as triangles 0-1-2 and 0-2-3, with every vertex given the same colour
            // and normal.
            void Quad(Vector3[] v, Vector2[] uv, Vector3 n, Color g)
            {
                foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
                {
                    st.SetColor(g); st.SetNormal(n); st.SetUV(uv[k]); st.AddVertex(v[k]);
                }
            }

            st.Begin(Mesh.PrimitiveType.Triangles);
            var planeUv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            // Three planes 60 degrees apart around the barrel axis, each 1 m across and reaching 1
            // m along Forward (-Z).
            for (int i = 0; i < 3; i++)
            {
                float angle = i * MathF.PI / 3;
                var half = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * 0.5f;
                Quad(new[] { -half, half, half + Vector3.Forward, -half + Vector3.Forward }, planeUv,
                    half.Cross(Vector3.Forward).Normalized(), Colors.Black);
            }
            // A 1.5 m square just behind the origin, facing Back (+Z).
            Quad(new[] { new Vector3(-0.75f, -0.75f, -0.04f), new Vector3(0.75f, -0.75f, -0.04f), new Vector3(0.75f, 0.75f, -0.04f), new Vector3(-0.75f, 0.75f, -0.04f) },
                new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }, Vector3.Back, Colors.Red);
            _muzzleMesh = st.Commit();
            _muzzleMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/muzzle_flash.gdshader") };
        }
        return new MeshInstance3D
        {
            Mesh = _muzzleMesh, MaterialOverride = _muzzleMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
        };
    }

    /// <summary>
    /// Static: writes per-instance parameters only, so every flash keeps the shared material.
    /// </summary>
    public static void SetMuzzleFlash(MeshInstance3D m, float age, float seed, float energy)
    {
        m.SetInstanceShaderParameter("age", age);
        m.SetInstanceShaderParameter("seed", seed);
        m.SetInstanceShaderParameter("energy", energy);
    }

    private ParticleProcessMaterial _gunSmokeProc;

    /// <summary>A faint puff from the muzzle; guns with size above 1.2 get two.</summary>
    public void GunSmoke(Vector3 at, Vector3 forward, float size)
    {
        if (_gunSmokeProc == null)
        {
            // The material is built once, so the scene light at that moment is baked in; later
            // SceneLight changes leave it as it was. At a scene light of 0.5, RGB is halved.
            float a = Mathf.Clamp(_sceneLight, 0.25f, 1); // darker scenes get darker smoke
            _gunSmokeProc =
 new ParticleProcessMaterial
                {
                    Direction = Vector3.Up, Spread = 15, InitialVelocityMin = 3, InitialVelocityMax = 6,
                    Gravity = new Vector3(0, 0.4f, 0), DampingMin = 5, DampingMax = 8,
                    ScaleMin = 0.18f, ScaleMax = 0.3f,
                    ColorRamp = Ramp(
                        (0, new Color(0.7f * a, 0.68f * a, 0.65f * a, 0.12f)),
                        (0.3f, new Color(0.62f * a, 0.61f * a, 0.59f * a, 0.08f)),
                        (1, new Color(0.55f * a, 0.55f * a, 0.53f * a, 0)))
,
                    ScaleCurve = Curve1((0, 0.5f), (1, 3f)),
                };
        }
        // The puffs are aimed along forward, and last 1.1 s.
        Burst(_gunSmokeProc, _puffMesh, size > 1.2f ? 2 : 1, 1.1, at, forward);
    }

    private ParticleProcessMaterial _emberProc;
    private Mesh _emberMesh;
    private ShaderMaterial _tailMat;

    public bool HasExplosions => _explosionHd != null || _explosion != null;

    /// <summary>Uses the imported resource when there is one, otherwise decodes the file under
    /// res://vfx from disk; a failed decode gives an empty image, not null. Misses are cached too.</summary>
    public static Texture2D LoadVfx(string file)
    {
        // A cached null is returned as well, so a missing file is looked up only once.
        if (VfxCache.TryGetValue(file, out var c)) return c;
        string path = "res://vfx/" + file;
        Texture2D t = null;
        // An imported resource is preferred; the raw file is read from the globalized path only
        // when none loads.
        if (ResourceLoader.Exists(path)) t = GD.Load<Texture2D>(path);
        if (t == null && System.IO.File.Exists(ProjectSettings.GlobalizePath(path)))
        {
            var img = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
            // A failed decode is caught here by IsEmpty and leaves t null.
            if (img != null && !img.IsEmpty())
            {
                img.GenerateMipmaps(); // stops fine grain shimmering when the sheets are drawn small
                t = ImageTexture.CreateFromImage(img);
            }
        }
        // Stores the result, null included.
        return VfxCache[file] = t;
    }

    /// <summary>Loads the sheets and shaders ahead of time so the first effect doesn't pay for them.</summary>
    public static void PrepareVfx()
    {
        // Static, so the cache can be filled before any instance exists.
        foreach (var f in new[] { "Explosion02HD_5x5.tga", "Explosion01_5x5.tga", "FireBall02_8x8.tga", "WispySmoke01_8x8.tga" })
            LoadVfx(f);
        GD.Load<Shader>("res://Shaders/flipbook.gdshader");
        GD.Load<Shader>("res://Shaders/tracer.gdshader");
    }

    private static Flipbook LoadBook(Shader shader, string file, int cols, int rows, bool additive)
    {
        var tex = LoadVfx(file);
        // Null propagates, so the matching flipbook field stays null and its effects are skipped.
        if (tex == null) return null;
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("atlas", tex);
        mat.SetShaderParameter("grid", new Vector2(cols, rows));
        mat.SetShaderParameter("additive", additive);
        // Turned on only for the WispySmoke sheets.
        mat.SetShaderParameter("clip_cab", file.StartsWith("WispySmoke"));
        return new(mat, cols * rows);
    }

    private Sprite AddSprite(Flipbook book, Vector3 at, float size0, float size1, double delay, double life, float spin)
    {
        // Hidden until _Process reaches its start time. The ±1 custom box is scaled by the
        // sprite's transform.
        var n = new MeshInstance3D
        {
            Mesh = _quad,
            MaterialOverride = book.Material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
            // room for the quad to spin in the shader
            CustomAabb = new Aabb(-Vector3.One, Vector3.One * 2),
        };
        AddChild(n);
        // Spin is fixed here for the sprite's whole life.
        n.SetInstanceShaderParameter("spin", spin);
        var s = new Sprite { Node = n, Book = book, Start = _t + delay, Life = life, At = at, Size0 = size0, Size1 = size1 };
        _sprites.Add(s);
        return s;
    }

    /// <summary>One blast: one to three explosion sheets by size, a looping fireball core when
    /// fire is above 0.5, rising smoke puffs, a fading light and a spark burst. Large blasts prefer
    /// the HD sheet, small ones the classic; false when neither loaded.</summary>
    public bool Explode(Vector3 at, float size, double life, Color smoke, float fire = 1)
    {
        // Blasts of size 4 and up prefer the HD sheet and smaller ones the classic, each falling
        // back to the other.
        var main = size >= 4 ? _explosionHd ?? _explosion : _explosion ?? _explosionHd;
        if (main == null) return false;
        // Size 6 and up gets three sheets, 4 to 6 gets two, anything smaller one.
        int n = size >= 6 ? 3 : size >= 4 ? 2 : 1;
        for (int i = 0; i < n; i++)
        {
            // The first sheet sits centred; later ones are scattered further out and placed
            // higher.
            var off = new Vector3(GD.Randf() - 0.5f, 0, GD.Randf() - 0.5f) * size * 0.35f * i;
            // At size 4: sheet 0 has s = 8.4 and sheet 1 has 7.2. Each grows from 0.9 s to 1.1 s,
            // starts 0.09 s after the previous and lives 0.9, then 0.82, times life.
            float s = size * (2.1f - 0.3f * i);
            var cloud = AddSprite(main, at + off + Vector3.Up * size * (0.55f + 0.15f * i), s * 0.9f, s * 1.1f,
                i * 0.09, life * (0.9 - 0.08f * i), GD.Randf() * Mathf.Tau);
            cloud.Velocity = Vector3.Up * size * 0.12f;
            cloud.FadeOut = 0.25f;
            // Weaker fire lightens the clouds with a tint above 1.
            if (fire < 1) cloud.Node.SetInstanceShaderParameter("tint", new Color(1.15f, 1.15f, 1.15f, 1));
        }
        if (_fireball != null && fire > 0.5f)
        {
            // Lives a fixed 0.55 s regardless of life, growing from 1.4 to 2.4 times size.
            var core = AddSprite(_fireball, at + Vector3.Up * size * 0.5f, size * 1.4f, size * 2.4f, 0, 0.55, GD.Randf() * Mathf.Tau);
            core.Loop = true;
            core.FrameRate = 40;
            core.FadeOut = 0.7f;
        }
        if (_smoke != null)
        for (int i = 0; i < n * 2; i++)
        {
            var off = new Vector3(GD.Randf() - 0.5f, 0, GD.Randf() - 0.5f) * size * 0.8f;
            var puff = AddSprite(_smoke, at + off + Vector3.Up * size * 0.8f, size * 1.3f, size * 3.2f, life * (0.35 + 0.08 * i), 3.5 + GD.Randf(),
                GD.Randf() * Mathf.Tau);
            puff.Loop = true;
            puff.FrameRate = 14;
            puff.FadeIn = 0.2f;
            puff.FadeOut = 0.6f;
            puff.Opacity = 0.6f;
            puff.Velocity = new Vector3(GD.Randf() - 0.5f, 2.2f + GD.Randf() * 1.5f, GD.Randf() - 0.5f);
            // The smoke colour moved 20% toward white, then brightened by 1.6.
            puff.Node.SetInstanceShaderParameter("tint", smoke.Lerp(Colors.White, 0.2f) * 1.6f);
        }
        var fl = new OmniLight3D
        {
            LightColor = new Color(1f, 0.65f, 0.3f),
            LightEnergy = 6 * fire,
            OmniRange = size * 5,
            ShadowEnabled = false,
        };
        AddChild(fl);
        fl.GlobalPosition = at + Vector3.Up * size * 0.5f;
        // At size 4 the flash reaches 20 m and decays over 0.61 s.
        _flashes.Add((fl, _t, 0.45 + size * 0.04, fl.LightEnergy));
        // Sparks are size × 6, held between 12 and 48: size 1 gives 12, size 4 gives 24, size 10
        // gives 48.
        Burst(_sparkProc, _sparkMesh, (int)Mathf.Clamp(size * 6, 12, 48), 0.7, at + Vector3.Up * 0.3f, Vector3.Up);
        return true;
    }

    /// <summary>Plays each effect once up front so its first real use doesn't stall.</summary>
    public void Warm(Vector3 at)
    {
        // Runs every step at once.
        foreach (var _ in WarmSteps(at)) ;
    }

    public IEnumerable<object> WarmSteps(Vector3 at)
    {
        // Size 6 takes the three-sheet path, so every explosion sprite kind is exercised.
        Explode(at, 6, 1, new Color(0.3f, 0.3f, 0.3f));
        yield return null;
        FireBurst(at);
        yield return null;
        GunSmoke(at, Vector3.Up, 2);
        // show every sprite right away and keep it up for a while
        foreach (var s in _sprites)
        {
            // Starting now removes the staggered delays, so everything draws this frame; a 10 s
            // life keeps it drawing.
            s.Start = _t;
            s.Life = 10;
        }
    }

    /// <summary>Keeps the burning fireball for <paramref name="key"/> at <paramref name="at"/>: layered
    /// flickering cards, embers, a flame tail and, for the first few, a light. Created on first call.</summary>
    public void Fireball(object key, Vector3 at)
    {
        if (_fireball == null) return;
        // The fireball is created on the first call for a key; later calls only animate it. A key
        // that stops being passed is not removed here.
        if (!_balls.TryGetValue(key, out var ball))
        {
            _emberMesh ??= EmberMesh();
            // Built once, then shared by every fireball's embers.
            _emberProc ??= new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.3f,
                Direction = Vector3.Up, Spread = 180, InitialVelocityMin = 0.6f, InitialVelocityMax = 2.4f,
                Gravity = new Vector3(0, 1.6f, 0), DampingMin = 0.8f, DampingMax = 1.8f,
                ScaleMin = 0.5f, ScaleMax = 1,
                ColorRamp = Ramp((0, new Color(1, 0.9f, 0.55f)), (0.4f, new Color(1, 0.45f, 0.1f, 0.9f)), (1, new Color(0.7f, 0.1f, 0.02f, 0))),
                ScaleCurve = Curve1((0, 1), (1, 0.2f)),
            };
            // Emits continuously in world space, so the embers trail behind as the fireball moves.
            var embers = new GpuParticles3D
            {
                ProcessMaterial = _emberProc, DrawPass1 = _emberMesh, Amount = 26, Lifetime = 0.9, LocalCoords = false,
                VisibilityAabb = new Aabb(new Vector3(-20, -20, -20), new Vector3(40, 40, 40)),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Emitting = true,
            };
            AddChild(embers);
            var cards = new MeshInstance3D[BallLayers.Length];
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i] = new MeshInstance3D
                {
                    Mesh = _quad, MaterialOverride = _fireball.Material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    CustomAabb = new Aabb(-Vector3.One, Vector3.One * 2),
                };
                AddChild(cards[i]);
            }
            OmniLight3D light = null;
            // Counted only at creation, so a fireball made while three lit ones exist stays unlit
            // for its whole life.
            if (_balls.Values.Count(b => b.Light != null) < MaxBallLights)
            {
                light = new OmniLight3D
                {
                    LightColor = new Color(1, 0.55f, 0.22f), OmniRange = 11, OmniAttenuation = 1.4f, ShadowEnabled = false,
                };
                AddChild(light);
            }
            ball = new Ball
            {
                Cards = cards, Light = light, Embers = embers, Flames = NewTail(),
                Last = at, Seed = GD.Randf() * 100, Born = _t,
            };
            _balls[key] = ball;
        }
        double age = _t - ball.Born;
        // Two sines at different rates give an irregular flicker between 0 and 1.
        float flicker = 0.5f + 0.25f * Mathf.Sin((float)age * 23 + ball.Seed) + 0.25f * Mathf.Sin((float)age * 37.1f + ball.Seed * 2.3f);
        for (int i = 0; i < ball.Cards.Length; i++)
        {
            var (scale, rate, offset, spin, tint) = BallLayers[i];
            var card = ball.Cards[i];
            // Inner layers pulse harder: at flicker 1, the back card scales by 1.06 and the front
            // by 1.18.
            scale *= 1 + 0.12f * (flicker - 0.5f) * (i + 1);
            // Each layer runs at its own rate and offset, wrapping at the sheet's frame count.
            card.SetInstanceShaderParameter("frame", (float)((age * rate + offset + ball.Seed) % _fireball.Frames));
            card.SetInstanceShaderParameter("spin", ball.Seed + (float)age * spin);
            card.SetInstanceShaderParameter("tint", tint);
            card.SetInstanceShaderParameter("opacity", i == 0 ? 0.8f : 1f);
            // Only scale and position are set; the rotation comes from the spin parameter in the
            // shader.
            card.GlobalTransform = new Transform3D(Basis.Identity.Scaled(Vector3.One * scale), at);
        }
        ball.Embers.GlobalPosition = at;
        ball.Last = at;
        // The tail only advances when Fireball is called, using this frame's delta.
        ball.Flames.Update(at, (float)GetProcessDeltaTime());
        if (ball.Light is { } l)
        {
            l.GlobalPosition = at;
            // Between 3.2 and 5.4 as flicker runs from 0 to 1.
            l.LightEnergy = 3.2f + 2.2f * flicker;
        }
    }

    /// <summary>A short burst of flame with sparks and a fading light.</summary>
    public void FireBurst(Vector3 at)
    {
        if (_fireball == null) return;
        // Two looping flame sprites, the second slightly higher, larger at the start and
        // longer-lived.
        for (int i = 0; i < 2; i++)
        {
            var flame = AddSprite(_fireball,
                at + Vector3.Up * (0.7f + 0.5f * i) + new Vector3(GD.Randf() - 0.5f, 0, GD.Randf() - 0.5f) * 0.8f,
                1.6f + i * 0.5f, 3.4f - i * 0.4f, i * 0.05, 0.75 + 0.15 * i, GD.Randf() * Mathf.Tau);
            flame.Loop = true;
            flame.FrameRate = 34;
            flame.FadeOut = 0.75f;
            flame.Velocity = Vector3.Up * 1.2f;
            flame.Node.SetInstanceShaderParameter("tint", new Color(1.1f, 0.75f, 0.45f));
        }
        Burst(_sparkProc, _sparkMesh, 20, 0.7, at + Vector3.Up * 0.4f, Vector3.Up);
        var fl = new OmniLight3D
        {
            LightColor = new Color(1, 0.55f, 0.22f),
            LightEnergy = 5,
            OmniRange = 12,
            ShadowEnabled = false,
        };
        AddChild(fl);
        fl.GlobalPosition = at + Vector3.Up;
        _flashes.Add((fl, _t, 0.6, fl.LightEnergy));
    }

    /// <summary>Drops the fireball for <paramref name="key"/>; its tail and embers die out on their own.</summary>
    public void ReleaseFireball(object key)
    {
        // An unknown key is ignored.
        if (!_balls.Remove(key, out var ball)) return;
        foreach (var c in ball.Cards) c.QueueFree();
        ball.Light?.QueueFree();
        // The tail keeps updating at the last position until every puff has passed its Life.
        _fadingTails.Add((ball.Flames, ball.Last, _t + Tail.Life + 0.1));
        ball.Embers.Emitting = false;
        // Freed after 1.1 s, longer than the 0.9 s ember lifetime, so the last embers finish.
        _expiring.Add((ball.Embers, _t + 1.1));
    }

    private Tail NewTail()
    {
        // The material is shared by all tails and reads the same fireball sheet.
        if (_tailMat == null)
        {
            _tailMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/fireball_tail.gdshader") };
            _tailMat.SetShaderParameter("atlas", LoadVfx("FireBall02_8x8.tga"));
        }
        var tail = new Tail(_tailMat);
        AddChild(tail.Node);
        return tail;
    }

    /// <summary>Small additive camera-facing discs for the embers.</summary>
    private static Mesh EmberMesh() => new QuadMesh
    {
        Size = new Vector2(0.12f, 0.12f),
        Material = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = "shader_type spatial;\n"
                + "render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;\n"
                + "void vertex() {\n"
                + "    float sc = length(MODEL_MATRIX[0].xyz);\n"
                + "    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * sc, INV_VIEW_MATRIX[1] * sc, INV_VIEW_MATRIX[2] * sc, MODEL_MATRIX[3]);\n"
                + "}\n"
                + "void fragment() {\n"
                + "    float r = length(UV - vec2(0.5)) * 2.0;\n"
                + "    ALBEDO = COLOR.rgb * 6.0 * COLOR.a * clamp(1.0 - r, 0.0, 1.0);\n"
                + "}",
            },
        },
    };

    /// <summary>A smoke trail the caller moves along; stop it with EndTrail.</summary>
    public GpuParticles3D Trail()
    {
        // The caller moves the returned node; its particles stay where they were emitted.
        var p = new GpuParticles3D
        {
            ProcessMaterial = _smokeProc, DrawPass1 = _puffMesh, Amount = 90, Lifetime = 1.6, LocalCoords = false,
            VisibilityAabb = Everywhere, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Emitting = true,
        };
        AddChild(p);
        return p;
    }

    public void EndTrail(GpuParticles3D p)
    {
        p.Emitting = false;
        // Stops emission, then frees the node once the last particles have lived out their
        // lifetime.
        _expiring.Add((p, _t + p.Lifetime + 0.1));
    }

    public override void _Process(double delta)
    {
        // Each list is walked backwards so RemoveAt does not shift entries still to be visited.
        _t += delta;
        for (int i = _sprites.Count - 1; i >= 0; i--)
        {
            var s = _sprites[i];
            double age = _t - s.Start;
            // Not started yet: stays hidden.
            if (age < 0) continue;
            float k = (float)(age / s.Life);
            if (k >= 1)
            {
                s.Node.QueueFree();
                _sprites.RemoveAt(i);
                continue;
            }
            s.Node.Visible = true;
            // A non-looping 25-frame sheet at k = 0.5 shows frame 12.
            float frame = s.Loop ? (float)(age * s.FrameRate % s.Book.Frames) : k * (s.Book.Frames - 1);
            // With FadeOut 0.25 at k = 0.9, the opacity is 0.1 / 0.25 = 0.4.
            float fade = (s.FadeIn > 0 ? Mathf.Clamp(k / s.FadeIn, 0, 1) : 1)
                * (s.FadeOut > 0 ? Mathf.Clamp((1 - k) / s.FadeOut, 0, 1) : 1);
            s.Node.SetInstanceShaderParameter("frame", frame);
            s.Node.SetInstanceShaderParameter("opacity", fade * s.Opacity);
            // Ease-out growth: halfway through its life, a sprite is already 75% of the way from
            // Size0 to Size1.
            float size = Mathf.Lerp(s.Size0, s.Size1, 1 - (1 - k) * (1 - k));
            // The drift is linear from At.
            s.Node.GlobalTransform = new Transform3D(Basis.Identity.Scaled(Vector3.One * size), s.At + s.Velocity * (float)age);
        }
        for (int i = _fadingTails.Count - 1; i >= 0; i--)
        {
            var (tail, at, until) = _fadingTails[i];
            if (_t >= until)
            {
                tail.Node.QueueFree();
                _fadingTails.RemoveAt(i);
            }
            else tail.Update(at, (float)delta);
        }
        for (int i = _flashes.Count - 1; i >= 0; i--)
        {
            var (light, start, life, energy) = _flashes[i];
            float k = (float)((_t - start) / life);
            if (k >= 1)
            {
                light.QueueFree();
                _flashes.RemoveAt(i);
            }
            else light.LightEnergy = energy * (1 - k) * (1 - k);
        }
        for (int i = _expiring.Count - 1; i >= 0; i--)
        {
            if (_t < _expiring[i].Expires) continue;
            // Nodes already freed elsewhere are simply dropped from the list.
            if (IsInstanceValid(_expiring[i].Node)) _expiring[i].Node.QueueFree();
            _expiring.RemoveAt(i);
        }
    }
}
