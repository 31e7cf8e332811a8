using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using Quaternion = Godot.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

/// <summary>
/// Rocket contrail — a smoke balloon, not a trail line.
///
/// Each puff carries its own drifting position: it is spawned at the emitter
/// with a share of the rocket's velocity plus its own slow sideways spread,
/// and then simply moves along as a point in space. Stacked, the puffs read as
/// one swelling mass that rises, spreads and thins out.
/// </summary>
public partial class RocketSmoke : Node3D
{
    /// <summary>Per-emitter spawn distance, carried across frames.</summary>
    private struct Emitter { public Vector3 Last; public float Carry; public bool Has; }
    /// <summary>
    /// One smoke puff. Everything advances per rendered frame; spawning is
    /// distance-based (<see cref="Spacing"/>) to keep the trail even.
    /// </summary>
    private struct Puff { public bool Live; public double X, Y, Z; public float Vx, Vy, Vz, Age, Life, End, Dens, Seed; }

    private const int Cap = 2400;
    /// <summary>Live distance between spawns, metres.</summary>
    private const float Spacing = 0.4f;
    /// <summary>Base puff lifetime, seconds.</summary>
    private const float Life = 1.9f;
    // Low start so the plume leaves the engine as a tight jet stream and only
    // broadens as it disperses.
    private const float Start = 0.5f, End = 2.2f;
    /// <summary>Caps the puffs spawned per emit call.</summary>
    private const int MaxPerFrame = 160;
    /// <summary>Wind drift, uniform world-wide, taken from the vegetation wind direction.</summary>
    private static readonly Vector3 Wind = new(Formats.Vegetation.Wind.Direction.X * 1.2f,
                                               0f, Formats.Vegetation.Wind.Direction.Y * 1.2f);

    /// <summary>Scene lighting factor passed to the smoke shader.</summary>
    public float SceneLight { get; set; } = 1f;

    /// <summary>
    /// Colour these puffs produce, in linear RGB. White means no tint.
    /// </summary>
    public Vector3 Tint { get; init; } = Vector3.One;

    private readonly Puff[] _pool = new Puff[Cap];
    private readonly Dictionary<object, Emitter> _emitters = new();
    private readonly Random _rng = new(1976);

    // Per-instance scratch, allocated once so drawing does not allocate every frame.
    private readonly float[] _buf = new float[Cap * 16];
    private readonly float[] _key = new float[Cap];
    private readonly int[] _idx = new int[Cap];

    private int _next, _live;
    MirrorDraw _mirror;

    private MultiMesh _mm;
    private ShaderMaterial _mat;
    private DirectionalLight3D _sun;

    public required Func<Vector3> Origin { get; init; }

    public override void _Ready()
    {
        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/damage_smoke_modern.gdshader") };
        _mat.SetShaderParameter("noise_tex", DamageSmoke.Noise);
        _mat.SetShaderParameter("tint", new Godot.Vector3(Tint.X, Tint.Y, Tint.Z));
        _mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Godot.Vector2.One, Material = _mat },
            InstanceCount = Cap,
            VisibleInstanceCount = 0
        };
        AddChild(new MultiMeshInstance3D
        {
            Multimesh = _mm,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1000,
            Name = "Exhaust"
        });
    }

    /// <summary>
    /// Emit along a path, keyed by an emitter object. The first call for a key
    /// primes without spawning; after that it deposits puffs at fixed
    /// distance intervals between the previous and current sample.
    /// <paramref name="vel"/> seeds each puff's own drift velocity, so a puff
    /// fired forward keeps that heading rather than turning with whatever the
    /// emitter does afterwards.
    /// </summary>
    public void Emit(object key, Vector3 at, Vector3 vel, float scale = 1f, float dens = 0.42f)
    {
        // A missing key yields a default Emitter with Has false, which routes the first call into
        // priming.
        _emitters.TryGetValue(key, out Emitter e);
        // Priming stores the point and returns, so a fresh emitter never draws a streak back from
        // the origin.
        if (!e.Has) { e.Has = true; e.Last = at; _emitters[key] = e; return; }

        Vector3 delta = at - e.Last;
        float dist = delta.Length();

        // Fill-driven spacing: sparser once the pool is filling up.
        const int cap = Cap;
        float fill = _live / (float)cap;
        // Past 45% fill the spacing stretches linearly, up to 2.65 times at a full pool, so a busy
        // sky thins out before the ring overwrites live puffs.
        float spacing = Spacing * scale * (1f + 3f * MathF.Max(0f, fill - 0.45f));

        e.Carry += dist;
        int n = Math.Min((int)(e.Carry / spacing), MaxPerFrame);
        // A stationary emitter spawns nothing, which also keeps the division below off zero.
        if (dist > 1e-5f)
            for (int k = 1; k <= n; k++)
            {
                // Fraction of this segment where the k-th spawn falls. Carry minus dist is the
                // leftover from earlier frames, so with spacing 0.4, carry-in 0.3 and dist 1.0,
                // k=1 lands at 0.1 and k=2 at 0.5.
                float along = (k * spacing - (e.Carry - dist)) / dist;
                Spawn(e.Last + delta * Math.Clamp(along, 0f, 1f), vel, scale, dens,
                      (n - k) * spacing / MathF.Max(vel.Length(), 1f));
            }
        // Drop only whole spacings so the remainder carries into the next call; spawns cut off by
        // MaxPerFrame are dropped as well, not deferred.
        e.Carry -= (int)(e.Carry / spacing) * spacing;
        e.Last = at;
        _emitters[key] = e;
    }

    /// <summary>Start a new emitter without connecting across a gap.</summary>
    public void Release(object key) => _emitters.Remove(key);

    /// <summary>Wipe all trails — called between races so a fresh one starts clean.</summary>
    public void Clear()
    {
        Array.Clear(_pool);
        _emitters.Clear();
        _live = 0;
        if (_mm != null) _mm.VisibleInstanceCount = 0;
        // Publish an empty frame so the smoke layer drops these puffs too.
        SmokeLayer.Submit(this, _buf, 0, Tint);
    }

    /// <summary>
    /// Place a puff at its own starting point, carrying a share of the
    /// emitter's velocity plus a random heading of its own, so puffs from a
    /// manoeuvring rocket do not all travel the same way.
    /// </summary>
    void Spawn(Vector3 g, Vector3 vel, float scale, float dens, float age)
    {
        // Four draws, taken before the slot claim.
        float r0 = (float)_rng.NextDouble(), r1 = (float)_rng.NextDouble();
        float g0 = (float)_rng.NextDouble(), g1 = (float)_rng.NextDouble();

        // Ring slot claim: once Cap puffs exist the oldest slot is overwritten, live or not.
        ref Puff p = ref _pool[_next];
        _next = (_next + 1) % Cap;
        p = new()
        {
            Live = true,
            X = g.X + (r0 - 0.5f) * 0.12f, Y = g.Y + (r1 - 0.5f) * 0.12f, Z = g.Z + (g0 - 0.5f) * 0.12f,
            Vx = vel.X * 0.02f + (g1 - 0.5f) * 0.5f + Wind.X * 0.6f,
            Vy = 0.35f + r1 * 0.5f,
            Vz = vel.Z * 0.02f + (r0 - 0.5f) * 0.5f + Wind.Z * 0.6f,
            Age = age, Life = Life * (0.85f + g0 * 0.3f),
            End = End * scale * (0.8f + Spacing * g1), Dens = dens, Seed = r0
        };
    }

    /// <summary>
    /// Age, drift and feed the live puffs to <see cref="SmokeLayer"/>, or draw
    /// them through this node's own MultiMesh when the layer is not active.
    /// Runs per rendered frame.
    /// </summary>
    public override void _Process(double delta)
    {
        _mat.SetShaderParameter("scene_light", SceneLight);
        // Clamped to a quarter second so a hitch does not age out or fling every puff in a single
        // step.
        float dt = (float)Math.Min(delta, 0.25);
        var cam = GetViewport().GetCamera3D();
        int live = 0;

        for (int i = 0; i < Cap; i++)
        {
            ref var p = ref _pool[i];
            if (!p.Live) continue;
            if ((p.Age += dt) >= p.Life) { p.Live = false; continue; }
            p.X += dt * p.Vx; p.Y += dt * p.Vy; p.Z += dt * p.Vz;
            live++;
        }
        // Fill feedback for Emit's spacing; it counts every live puff, including ones later culled
        // by depth.
        _live = live;

        // The MultiMesh path needs a camera to sort against; with none, both outputs are emptied.
        if (cam == null || live == 0)
        {
            _mm.VisibleInstanceCount = 0;
            // Empty frame, not a no-op: the smoke layer drops this node's puffs.
            SmokeLayer.Submit(this, _buf, 0, Tint);
            return;
        }

        var t = cam.GlobalTransform;
        var orig = Origin();
        Basis invB = t.Basis.Inverse();

        if (_sun == null)
        {
            // Searched once and cached; if no sun exists the search repeats every frame and the
            // fixed fallback direction is used.
            var suns = GetTree().Root.FindChildren("*", "DirectionalLight3D", true, false).OfType<DirectionalLight3D>().ToArray();
            _sun = suns.FirstOrDefault();
        }
        var sunDir = _sun != null ? _sun.GlobalTransform.Basis.Z : new Godot.Vector3(0.3f, 0.8f, 0.5f);
        _mat.SetShaderParameter("sun_view", invB * sunDir);

        // Back-to-front so alpha blending composites correctly.
        int n = 0;
        for (int i = 0; i < Cap; i++)
        {
            ref var p = ref _pool[i];
            if (!p.Live) continue;
            // Origin-relative with Z flipped, the same placement written into the buffer below, so
            // sort depth matches what is drawn.
            var world = new Godot.Vector3((float)(p.X - orig.X), (float)(p.Y - orig.Y), (float)-(p.Z - orig.Z));
            float depth = -t.Basis.Z.Dot(world - t.Origin);
            // Puffs behind the near plane or past 150 m are neither sorted nor drawn.
            if (depth < cam.Near || depth > 150f) continue;
            // Negated depth makes the ascending sort put the farthest puff first.
            _key[n] = -depth; _idx[n++] = i;
        }
        // Only the first n keys are sorted; stale entries past n are ignored.
        System.Array.Sort(_key, _idx, 0, n);

        var buf = _buf;
        for (int k = 0; k < n; k++)
        {
            ref var p = ref _pool[_idx[k]];
            // u runs from 0 to below 1, since puffs at or past Life were retired above.
            float u = p.Age / p.Life;
            // Quick early growth, then a slow spread.
            float ease = 1 - (1 - u) * (1 - u);
            float s = Godot.Mathf.Lerp(Start, p.End, ease);

            // Sixteen floats per instance: a 3x4 row-major transform with uniform scale s, then
            // four custom values: life fraction, density, a fixed 0.08 and the seed.
            buf[k * 16] = s;
            buf[k * 16 + 1] = 0;
            buf[k * 16 + 2] = 0;
            buf[k * 16 + 3] = (float)(p.X - orig.X);
            buf[k * 16 + 4] = 0;
            buf[k * 16 + 5] = s;
            buf[k * 16 + 6] = 0;
            buf[k * 16 + 7] = (float)(p.Y - orig.Y);
            buf[k * 16 + 8] = 0;
            buf[k * 16 + 9] = 0;
            buf[k * 16 + 10] = s;
            buf[k * 16 + 11] = -(float)(p.Z - orig.Z);
            buf[k * 16 + 12] = u;
            buf[k * 16 + 13] = p.Dens;
            buf[k * 16 + 14] = 0.08f;
            buf[k * 16 + 15] = p.Seed;
        }
        if (SmokeLayer.Active)
        {
            SmokeLayer.SceneLight = SceneLight;
            SmokeLayer.Submit(this, buf, n, Tint);
            // The mirror view is fed the same buffer.
            if (_mirror == null) _mirror = new MirrorDraw(this, Cap, Tint);
            _mirror.Update(buf, n, SceneLight);
            // The layer draws the puffs, so the own MultiMesh is hidden to avoid drawing them
            // twice.
            _mm.VisibleInstanceCount = 0;
            return;
        }
        SmokeLayer.Thin(buf, n, cam);
        SmokeLayer.Lights(_mat);

        // Buffer is sized for Cap instances; VisibleInstanceCount limits drawing to the n sorted
        // ones.
        _mm.Buffer = buf;
        _mm.VisibleInstanceCount = n;
    }

    public override void _ExitTree()
    {
        // Take this node's particles out of the smoke layer.
        SmokeLayer.Release(this);
    }
}
