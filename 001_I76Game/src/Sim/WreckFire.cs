/*
 * Drives the flame, smoke, ember and glow effects over a wrecked car and fades each one by the
 * wreck's age. _Ready sizes three particle emitters and an omni light from the car's body bounds,
 * using materials and meshes that Shared builds once. Each frame _Process advances the age and
 * keeps the node on the car, and Apply turns the age into flame, heat and smoke levels. Apply
 * pushes those levels to the emitters, the light, the car's burn state, the ground brushing and
 * the damage-smoke system. Once the car leaves the tree, every level drops to zero and Finished is
 * raised after the last smoke has had time to expire.
 */
using System;
using System.Linq;
using Godot;
using Environment = System.Environment;

namespace I76.Game.Sim;

public partial class WreckFire : Node3D
{
    /// <summary>
    /// The effect is off only when the variable is exactly "0"; unset or any other value, including
    /// a "heat:" value, leaves it on.
    /// </summary>
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("I76_WRECK_FIRE") != "0";
    /// <summary>
    /// A value such as "heat:0.5" parses to 0.5 with invariant culture, and Apply then uses it
    /// instead of the heat curve; any other or unparsable value gives null.
    /// </summary>
    private static readonly float? HeldHeat =
        Environment.GetEnvironmentVariable("I76_WRECK_FIRE") is string h && h.StartsWith("heat:")
        && float.TryParse(h[5..], System.Globalization.CultureInfo.InvariantCulture, out float v)
            ? v
            : null;

    public required CarNode Car { get; init; }
    public float SceneLight { get; init; } = 1f;

    /// <summary>
    /// Timeline in seconds of wreck age: flames stay full until 10 and are out by 40, heat is out
    /// by 75, smoke thins from 10 to 45 and fades out from 150 to 240.
    /// </summary>
    public const float FlamesFull = 10f, FlamesOut = 40f,
        HeatOut = 75f, SmokeThin = 45f, SmokeGone = 240f;

    /// <summary>
    /// Flames stay at 1 until 10 s and then ease to 0 at 40 s; at 25 s, t is 0.5, the smoothstep is
    /// 0.5, and flames are 0.5.
    /// </summary>
    public static float Flames(double age) => 1f - Smooth(FlamesFull, FlamesOut, (float)age);

    public static float Heat(double age)
    {
        // s falls from 1 at 4 s to 0 at 75 s, and the result blends 35% of its smoothstep with 65%
        // of s; at s = 0.25 that is 0.156*0.35 + 0.1625 ≈ 0.217.
        float s = 1f - Smooth(4f, HeatOut, (float)age);
        return s * s * (3f - 2f * s) * 0.35f + s * 0.65f;
    }

    /// <summary>
    /// Density eases from 1 to 0.35 between 10 s and 45 s, holds at 0.35, and is then multiplied by
    /// a fade from 1 at 150 s to 0 at 240 s.
    /// </summary>
    public static float Smoke(double age) => Mathf.Lerp(1f, 0.35f, Smooth(FlamesFull, SmokeThin, (float)age))
                                            * (1f - Smooth(150f, SmokeGone, (float)age));

    /// <summary>
    /// Clamped Hermite smoothstep, which is 0 at or before a and 1 at or after b; a must differ
    /// from b.
    /// </summary>
    private static float Smooth(float a, float b, float x) { float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f); return t * t * (3f - 2f * t); }

    /// <summary>
    /// Apply returns early once this is set, so it no longer touches the car or the emitters;
    /// nothing here undoes it.
    /// </summary>
    public void Detach()
    {
        _detached = true;
        Visible = false;
        SetProcess(false);
    }

    public bool Finished { get; private set; }
    /// <summary>
    /// Holds the age at which the car was first seen invalid or out of the tree; -1 means the car
    /// is still present.
    /// </summary>
    private double _gone = -1;
    /// <summary>
    /// Starts true to match the default Visible, so the first non-modern frame hides the node.
    /// </summary>
    private bool _wasModern = true;

    public override void _Ready()
    {
        // Must run before Emitter, which reads the shared materials and meshes.
        Shared.Init();
        // A random phase keeps the flicker of different wrecks out of step.
        _phase = GD.Randf() * 100f;
        var aabb = Car.BodyBounds;
        _centre = aabb.GetCenter();
        // The clamps keep emission boxes between 1–4 wide and 2–12 long whatever the bounds
        // report; the boxes are 32% of that size.
        _width = Mathf.Clamp(aabb.Size.X, 1f, 4f);
        _length = Mathf.Clamp(aabb.Size.Z, 2f, 12f);
        var box = new Vector3(_width * 0.32f, 0.12f, _length * 0.32f);
        float y = aabb.Size.Y * 0.15f;
        _flames = Emitter(Shared.FlameProc, Shared.FlameMesh, 30, 0.85, box, y);
        _smoke = Emitter(Shared.SmokeProc, Shared.SmokeMesh, 36, 8.0, box * 0.8f, y + 0.5f);
        _embers = Emitter(Shared.EmberProc, Shared.EmberMesh, 14, 1.8, box, y + 0.2f);
        _smoke.SetInstanceShaderParameter("scene_light", SceneLight);
        AddChild(_light = new OmniLight3D
        {
            LightColor = new Color(1f, 0.52f, 0.2f), OmniRange = 9f, OmniAttenuation = 1.4f,
            ShadowEnabled = false, Position = new Vector3(0, aabb.Size.Y * 0.5f + 0.6f, 0), Name = "Glow",
        });
        // Places the node and sets the levels before the first frame is processed.
        Follow();
        Apply();
    }

    private GpuParticles3D _flames, _smoke, _embers;
    private OmniLight3D _light;
    private double _age;
    private float _phase;
    private Vector3 _centre;
    private float _width, _length;
    private bool _detached;

    private GpuParticles3D Emitter(ParticleProcessMaterial proc, Mesh mesh, int amount, double life,
                                   Vector3 box, float y)
    {
        // World-space particles stay where they were emitted when the node moves; the fixed
        // visibility box reaches 31 units up for the rising smoke.
        var p = new GpuParticles3D { ProcessMaterial = proc, DrawPass1 = mesh, Amount = amount,
            Lifetime = life, LocalCoords = false, Position = new Vector3(0, y, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-12, -3, -12), new Vector3(24, 34, 24)), Emitting = true };
        // A duplicate is made so that setting this wreck's box extents leaves the shared material
        // for other wrecks unchanged.
        var m = (ParticleProcessMaterial)proc.Duplicate();
        m.EmissionBoxExtents = box;
        p.ProcessMaterial = m;
        AddChild(p);
        return p;
    }

    /// <summary>
    /// Moves to the car's transformed body centre and keeps only yaw from the flattened Z axis, so
    /// the flames rise vertically even on a tilted wreck; yaw falls back to 0 when that axis is
    /// near vertical.
    /// </summary>
    private void Follow()
    {
        if (!GodotObject.IsInstanceValid(Car) || !Car.IsInsideTree()) return;
        var t = Car.GlobalTransform;
        var f = t.Basis.Z; f.Y = 0;
        float yaw = f.LengthSquared() > 1e-4f ? Mathf.Atan2(f.X, f.Z) : 0f;
        GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw), t * _centre);
    }

    public override void _Process(double delta)
    {
        using (Hitch.Time(Hitch.Phase.Views))
        {
            _age += delta;
            bool gone = !GodotObject.IsInstanceValid(Car) || !Car.IsInsideTree();
            if (gone && _gone < 0) _gone = _age;
            // After the car is gone, the node stays at its last position.
            if (!gone) Follow();
            Apply(delta);
        }
    }

    private void Apply(double delta = 0)
    {
        // An invalid car counts as modern, so the effects stay visible while they die out.
        bool modern = !GodotObject.IsInstanceValid(Car) || Car.Modern;
        bool dead = _gone >= 0;
        // The levels are worked out before the detach check, and dead forces them all to zero.
        float f = dead ? 0f : Flames(_age);
        float h = dead ? 0f : (HeldHeat ?? Heat(_age));
        float s = dead ? 0f : Smoke(_age);
        if (_detached) return;
        if (!dead) Car.SetBurn(1f, h);
        // cook the ground: the hot wreck turns the sand to black char discs.
        if (!dead && modern && f > 0.3f) World.BrushImpacts.Heat(Car.GlobalPosition, 4f, 0.12f * f);
        // Visibility is written only when the modern state changes.
        if (modern != _wasModern) { _wasModern = modern; Visible = modern; }
        _flames.Emitting = modern && f > 0.02f;
        // The ratio is floored at 0.2, while emission itself stops below 0.02.
        _flames.AmountRatio = Mathf.Max(f, 0.2f);
        _flames.SetInstanceShaderParameter("level", f);
        _embers.Emitting = modern && f > 0.15f;
        _embers.AmountRatio = f;
        // If DamageSmoke.Current takes the smoke (Burn returns true), the wreck's own smoke
        // emitter stays off; with no Current, nothing is swallowed. Dead makes s zero, so Car is
        // not read here once it is gone.
        bool swallowed = modern && s > 0.02f &&
            (DamageSmoke.Current?.Burn(this, GlobalPosition + Vector3.Up * (Car.BodyBounds.Size.Y * 0.15f + 0.5f),
                Mathf.Clamp(s, 0.25f, 1f), delta, MathF.Min(_width, _length) * 0.5f) ?? false);
        if (!swallowed) DamageSmoke.Current?.Extinguish(this);
        _smoke.Emitting = modern && s > 0.02f && !swallowed;
        _smoke.AmountRatio = Mathf.Clamp(s, 0.25f, 1f);
        // Maps s from 0.35–1 onto 0–1, so the plateau of 0.35 gives a thickness of 0.
        _smoke.SetInstanceShaderParameter("thick", Mathf.Clamp((s - 0.35f) / 0.65f, 0f, 1f));
        _smoke.SetInstanceShaderParameter("fire", f);
        // flame flicker = layered sines.
        float w = (float)_age * 1f + _phase;
        // The multiplier stays within 0.44 to 1.0.
        float mul = 0.72f + 0.12f * Mathf.Sin(w * 13.1f) + 0.09f * Mathf.Sin(w * 7.3f + 1.3f)
                          + 0.07f * Mathf.Sin(w * 23.7f + 4.1f);
        // At f = 1, h = 1 and mul = 0.72, energy is about 2.30 + 0.7, with the heat part wavering
        // by ±10%.
        _light.LightEnergy = f * 3.2f * mul + h * 0.7f * (0.9f + 0.1f * Mathf.Sin(w * 2.3f));
        // The range grows from 6 to 11 with the flames.
        _light.OmniRange = 6f + 5f * f;
        _light.Visible = modern && _light.LightEnergy > 0.02f;
        // A gone car finishes 8.5 s after it vanished; a present one after 248 s only if heat is
        // 0, so a positive held heat keeps the effect running.
        if ((dead && _age - _gone > _smoke.Lifetime + 0.5) || (!dead && _age > SmokeGone + _smoke.Lifetime && h <= 0f)) Finished = true;
    }

    /// <summary>
    /// Built once on first use and shared by every wreck; _done makes any later Init call return at
    /// once.
    /// </summary>
    internal static class Shared
    {
        public static ParticleProcessMaterial FlameProc, SmokeProc, EmberProc;
        public static Mesh FlameMesh, SmokeMesh, EmberMesh;
        private static bool _done;
        public static void Init()
        {
            if (_done) return;
            _done = true;
            FlameProc = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box, EmissionBoxExtents = Vector3.One,
                Direction = Vector3.Up, Spread = 10f, InitialVelocityMin = 0.6f, InitialVelocityMax = 1.6f,
                Gravity = new Vector3(0, 2.2f, 0), DampingMin = 0.5f, DampingMax = 1.0f,
                ScaleMin = 0.8f, ScaleMax = 1.5f,
                ScaleCurve = Curve1((0f, 0.55f), (0.35f, 1.0f), (1f, 0.6f)),
                LifetimeRandomness = 0.35f,
            };
            var fm = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/wreck_flame.gdshader") };
            FlameMesh = new QuadMesh { Size = new Vector2(1f, 1.7f), CenterOffset = new Vector3(0, 0.75f, 0), Material = fm };
            SmokeProc = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box, EmissionBoxExtents = Vector3.One,
                Direction = Vector3.Up, Spread = 12f, InitialVelocityMin = 1.6f, InitialVelocityMax = 2.6f,
                Gravity = new Vector3(0.35f, 0.25f, 0.15f), DampingMin = 0.15f, DampingMax = 0.35f,
                AngleMin = -180f, AngleMax = 180f, AngularVelocityMin = -14f, AngularVelocityMax = 14f,
                ScaleMin = 1.2f, ScaleMax = 1.9f,
                ScaleCurve = Curve1((0f, 0.55f), (0.4f, 2.1f), (1f, 4.2f)),
                LifetimeRandomness = 0.25f,
            };
            var sm = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/wreck_smoke.gdshader") };
            // The atlas is optional; has_atlas tells the shader whether it was set.
            if (ModernFx.LoadVfx("WispySmoke01_8x8.tga") is { } smoke)
            {
                sm.SetShaderParameter("atlas", smoke);
                sm.SetShaderParameter("has_atlas", true);
            }
            SmokeMesh = new QuadMesh { Size = new Vector2(1.4f, 1.4f), Material = sm };
            // embers: colour by life: hot yellow → orange → dark.
            EmberProc = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box, EmissionBoxExtents = Vector3.One,
                Direction = Vector3.Up, Spread = 30f, InitialVelocityMin = 1.5f, InitialVelocityMax = 3.5f,
                Gravity = new Vector3(0, 1.2f, 0), DampingMin = 0.8f, DampingMax = 1.5f,
                TurbulenceEnabled = false, LifetimeRandomness = 0.5f,
                ColorRamp = new GradientTexture1D { Gradient = new Gradient
                {
                    Offsets = new float[] { 0f, 0.4f, 1f },
                    Colors = new Color[] { new Color(1f, 0.75f, 0.35f), new Color(1f, 0.4f, 0.08f), new Color(0.6f, 0.1f, 0.02f, 0f) },
                } },
            };
            // The vertex stage billboards each quad by rebuilding its modelview from the inverse
            // view basis scaled by model scale; the fragment stage adds a round falloff and a
            // per-instance flicker.
            var em = new ShaderMaterial { Shader = new Shader { Code =
                "shader_type spatial;\n" +
                "#include \"res://Shaders/cab_clip.gdshaderinc\"\n" +
                "render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;\n" +
                "varying float v_seed;\n" +
                "void vertex() {\n" +
                "    v_seed = float(INSTANCE_ID) * 2.4;\n" +
                "    float sc = length(MODEL_MATRIX[0].xyz);\n" +
                "    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * sc, INV_VIEW_MATRIX[1] * sc, INV_VIEW_MATRIX[2] * sc, MODEL_MATRIX[3]);\n" +
                "}\n" +
                "void fragment() {\n" +
                "    CAB_CLIP\n" +
                "    float r = 1.0 - smoothstep(0.2, 1.0, length(UV * 2.0 - 1.0));\n" +
                "    float f = 0.6 + 0.4 * sin(TIME * 23.0 + v_seed);\n" +
                "    ALBEDO = COLOR.rgb * 6.0 * COLOR.a * r * f;\n" +
                "}" } };
            EmberMesh = new QuadMesh { Size = new Vector2(0.06f, 0.06f), Material = em };
        }
        private static CurveTexture Curve1(params (float x, float y)[] pts)
        {
            // MaxValue is set to the largest y so that points above 1, such as 2.1 and 4.2, keep
            // their height.
            var c = new Curve { MaxValue = pts.Max(p => p.y) };
            foreach (var (x, y) in pts) c.AddPoint(new Vector2(x, y));
            return new CurveTexture { Curve = c };
        }
    }
}
