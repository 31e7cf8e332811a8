using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.World;
using I76.Sim.Weapons;

namespace I76.Game.Sim;

/// <summary>
/// Draws the napalm streams. Each live flame becomes a camera-facing ribbon along its
/// averaged centerline. Flame licks, embers and smoke puffs rise at and along the
/// impact stretch, and flickering omni lights sit at the nozzle and at the impact point.
/// A spent stream retracts and keeps smoking where it hit until its glow has faded.
/// </summary>
public partial class NapalmModern : Node3D
{
    private const int MaxPuffs = 260;
    private const float GrowRate = 45f;
    private const float RetractRate = 70f;

    // per-style width scale
    private static readonly float[] StyleSize = { 0.6f, 0.8f, 1f };

    private sealed class Stream
    {
        public Vector3[] C = new Vector3[19];
        public int Count;
        public int Style;
        public float Reach;
        public float Glow;
        public bool Alive;
        public int FirstHit = -1;
        public Vector3 HitAt;
        public double AccSmoke;
        public double AccLick;
        public double AccEmber;
        public OmniLight3D Nozzle;
        public OmniLight3D Impact;
    }

    private readonly Dictionary<Flame, Stream> _streams = new();
    private readonly List<Puff> _puffs = new();
    private readonly RandomNumberGenerator _rng = new();
    private ImmediateMesh _mesh;
    private ShaderMaterial _jet, _fire, _smoke;
    private double _t;

    public override void _Ready()
    {
        var shader = GD.Load<Shader>("res://Shaders/napalm_stream.gdshader");
        ShaderMaterial Mat(int mode)
        {
            var mat = new ShaderMaterial { Shader = shader };
            mat.SetShaderParameter("mode", mode);
            return mat;
        }
        _jet = Mat(0); _fire = Mat(1); _smoke = Mat(2);
        _mesh = new ImmediateMesh();
        AddChild(new MeshInstance3D { Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 100 });
        // A fixed seed makes the particle randomness repeat the same way from run to run.
        _rng.Seed = 76;
    }

    public void Clear()
    {
        _mesh.ClearSurfaces();
        foreach (var s in _streams.Values)
        { s.Nozzle?.QueueFree(); s.Impact?.QueueFree(); }
        _streams.Clear();
        _puffs.Clear();
    }

    /// <summary>
    /// Takes the packer's (flame, centers) pairs. Each centerline point is the mean of
    /// three consecutive centers, so the stream logic follows the flame's Count and
    /// FirstHit directly.
    /// </summary>
    public void Update(double dt,
        List<(Flame f, Vector3[] c)> live)
    {
        _t += dt;
        float df = (float)dt;

        // 1) every live flame refreshes its stream's centerline
        foreach (var s in _streams.Values) s.Alive = false;
        foreach (var (h, c) in live)
        {
            if (!_streams.TryGetValue(h, out var s)) _streams[h] = s = new Stream { Style = Math.Clamp(h.Style, 0, 2) };
            s.Alive = true; s.Count = h.Count; s.FirstHit = h.FirstHit;
            // Each centerline point averages centers 3q, 3q+1 and 3q+2, so c must hold at least
            // 3*Count entries. Only the first Count slots of C are rewritten, so stale points past
            // Count stay in the array but are never read.
            for (int q = 0; q < h.Count; q++) s.C[q] = (c[q * 3] + c[q * 3 + 1] + c[q * 3 + 2]) / 3f;
        }

        // 2) reach/glow + ribbons + emission
        var cam = GetViewport()?.GetCamera3D();
        Vector3 camPos = cam == null ? Vector3.Zero : ToLocal(cam.GlobalPosition);
        Basis cb = cam == null ? Basis.Identity : cam.GlobalBasis;
        _mesh.ClearSurfaces();
        bool open = false;
        // The loop runs over a snapshot because finished streams are removed from the dictionary
        // inside it. All ribbons share one surface on the jet material, which is opened by the
        // first stream that needs one.
        foreach (var (h, s) in _streams.ToArray())
        {
            // Reach is a float index into the centerline. It grows toward the last point while
            // alive and retracts to 0 once spent, and retraction is faster than growth.
            float target = s.Alive ? s.Count - 1 : 0;
            s.Reach = target > s.Reach ? Math.Min(target, s.Reach + GrowRate * df)
                                       : Math.Max(target, s.Reach - RetractRate * df);
            // A hit only counts when it lies before the last point. At 60 fps the 0.8 s glow fade
            // drops Glow by about 0.021 per frame.
            bool burning = s.Alive && s.FirstHit >= 0 && s.FirstHit < s.Count - 1;
            s.Glow = burning ? 1f : Math.Max(0f, s.Glow - df / 0.8f);
            // A stream is dropped only when it is spent, fully retracted and its glow is gone. Its
            // lights are freed with it, because Clear only frees lights of streams still in the
            // dictionary.
            if (!s.Alive && s.Reach <= 0.01f && s.Glow <= 0)
            { s.Nozzle?.QueueFree(); s.Impact?.QueueFree(); _streams.Remove(h); continue; }

            if (s.Reach > 0.02f)
            {
                if (!open) { _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, _jet); open = true; }
                Ribbon(s, camPos);
            }
            Emit(s, df);
            Lights(s);
        }
        if (open) _mesh.SurfaceEnd();

        // 3) puffs / smoke / sparks – quads on the shared fire or smoke material
        Puffs(df, cb);
    }

    // center-line position at float index u of the stream
    private Vector3 At(Stream s, float u)
    {
        // Clamping to Count-2 keeps i+1 in range, so a u at or past the last point returns the
        // final point instead of reading past Count. This needs Count >= 2.
        int i = Math.Min((int)u, s.Count - 2);
        return s.C[i].Lerp(s.C[i + 1], Math.Min(u - i, 1f));
    }

    // camera-facing ribbon along the centerline up to Reach, 0.5 m resolution; v runs
    // with the travelled distance.
    private void Ribbon(Stream s, Vector3 camPos)
    {
        float jh = StyleSize[s.Style];
        float R = s.Reach;
        // Two segments per metre, with at least 2. For example, Reach 3.3 gives ceil(6.6) = 7
        // segments.
        int segs = Math.Max(2, (int)Math.Ceiling(R * 2f));   // 0.5 m resolution
        float acc = 0;
        var prevLeft = Vector3.Zero; var prevRight = Vector3.Zero; var prevCol = new Color();
        var P0 = At(s, 0f);
        for (int i = 0; i <= segs; i++)
        {
            float u = R * i / segs;
            var p = At(s, u);
            if (i > 0) acc += P0.DistanceTo(p);
            // tangent along the ribbon, width across the camera-facing side axis
            var tan = (At(s, Math.Min(u + 0.25f, s.Count - 1.001f))
                     - At(s, Math.Max(u - 0.25f, 0))).Normalized();
            var side = tan.Cross((camPos - p).Normalized());
            side = side.LengthSquared() < 1e-6f ? Vector3.Up : side.Normalized();
            // half width 0.17..0.55 m scaled by style, 1.5x wider where burning
            float w = u / Math.Max(s.Count - 1, 1);          // along (0 nozzle .. 1 front)
            bool burning = s.FirstHit >= 0 && u >= s.FirstHit;
            float h = burning ? 1f : 0f;
            // At the nozzle (w=0) the half width is 0.17*jh, and at the front (w=1) it is 0.55*jh.
            // The burning part is 1.5x that, so style 2 burning at the front is 0.825 m.
            float half = (0.17f + 0.38f * w) * jh * (burning ? 1.5f : 1f);
            float fade = Mathf.Clamp((R - u) * 2f + 0.15f, 0, 1f)   // soft front end
                       * Mathf.Clamp(R * 3f, 0, 1f);                  // first appearance
            // The vertex colour carries shader data rather than a colour: R is the position along
            // the stream, G is the burning flag, B is the fade and A is the style scale.
            var col = new Color(w, h, fade, jh);
            var l = p - side * half; var r = p + side * half;
            if (i > 0)
            {
                // The distance just added is subtracted back out to get the previous vertex's v.
                // For example, with acc = 3.2 after a 0.5 m step, v0 is 2.7.
                float v0 = acc - P0.DistanceTo(p);
                V(prevLeft, 0, v0, prevCol); V(prevRight, 1, v0, prevCol);
                // The two triangles are (prevLeft, prevRight, r) and (prevLeft, r, l). UV.x is 0
                // on the left edge and 1 on the right edge.
                V(r, 1, acc, col); V(prevLeft, 0, v0, prevCol); V(r, 1, acc, col); V(l, 0, acc, col);
            }
            prevLeft = l; prevRight = r; P0 = p; prevCol = col;
        }
    }

    private void V(Vector3 p, float u, float v, Color c)
    {
        _mesh.SurfaceSetColor(c);
        _mesh.SurfaceSetUV(new Vector2(u, v));
        _mesh.SurfaceAddVertex(p);
    }

    // accumulator emitters for licks, smoke and embers
    private void Emit(Stream s, float dt)
    {
        float jh = StyleSize[s.Style];
        // The impact point follows the front while burning. It is then kept after the flame dies
        // so that smoke and licks stay where the stream last hit.
        if (s.Alive && s.Reach >= 0.5f && s.FirstHit >= 0 && s.FirstHit < s.Count - 1)
            s.HitAt = At(s, Math.Min(s.Reach, s.Count - 1));
        // a spent stream still smokes where it hit and licks itself out
        if (!s.Alive && s.Glow > 0f)
        {
            // The accumulators keep fractional spawn counts across frames. For example, 12 licks/s
            // at dt 1/60 adds 0.2 per frame, so one lick spawns every fifth frame.
            s.AccLick += dt * 12 * s.Glow * jh;
            s.AccSmoke += dt * 8f * jh;
            while (s.AccLick >= 1) { s.AccLick -= 1; Spawn(0, s.HitAt + new Vector3((_rng.Randf() - 0.5f), 0, (_rng.Randf() - 0.5f)) * 0.9f * jh, jh); }
            while (s.AccSmoke >= 1) { s.AccSmoke -= 1; Spawn(3, s.HitAt + Vector3.Up * 0.4f, jh); }
            return;
        }
        if (!s.Alive || s.Reach < 0.5f) return;
        // smoke and embers along the whole stream, licks over the burning stretch
        s.AccSmoke += dt * (14.0 + 2.2 * s.Reach) * jh;
        s.AccEmber += dt * 9 * jh;
        bool hit = s.FirstHit >= 0 && s.FirstHit < s.Count - 1;
        // A longer burning stretch licks more. With Count 19 and FirstHit 9 the rate is 42 per
        // second before jh.
        if (hit) s.AccLick += dt * (22 + 2 * (s.Count - s.FirstHit)) * jh;
        if (hit) BrushImpacts.Heat(s.HitAt, 2.5f * jh, 0.8f);
        while (s.AccSmoke >= 1) { s.AccSmoke -= 1; Spawn(3, At(s, _rng.Randf() * s.Reach), jh); }
        while (s.AccEmber >= 1) { s.AccEmber -= 1; Spawn(2, At(s, _rng.Randf() * s.Reach), jh); }
        while (s.AccLick >= 1)
        {
            s.AccLick -= 1;
            float u = Mathf.Lerp(s.FirstHit, Math.Min(s.Reach, s.Count - 1), _rng.Randf());
            var p = At(s, u) + new Vector3(_rng.Randf() - 0.5f, _rng.Randf() * 0.5f - 0.1f, _rng.Randf() - 0.5f) * 0.9f * jh;
            Spawn(0, p, jh);
            if (_rng.Randf() < 0.2f) Spawn(3, p + Vector3.Up * 0.3f, jh);
            if (_rng.Randf() < 0.2f) Spawn(1, p, jh);
        }
    }

    private struct Puff {
        public Vector3 P, V; public float Age, Life, Size, Grow, Seed; public byte Kind;
        public float Yaw;
    }
    private void Spawn(int what, Vector3 p, float sc)
    {
        // Once the cap is reached, new puffs are silently dropped, so busy scenes lose the latest
        // particles rather than old ones.
        if (_puffs.Count >= MaxPuffs) return;
        float r() => _rng.Randf() - 0.5f;
        var puff = new Puff { P = p, Seed = _rng.Randf(), Yaw = _rng.Randf() * Mathf.Pi };
        switch (what)
        {
            // Puff kinds map as: what 0 gives a flame (Kind 0), 3 gives smoke (Kind 2), and
            // anything else gives an ember or spark (Kind 1). Embers ignore sc.
            case 0: puff.Kind = 0; puff.Life = 0.5f + 0.4f * _rng.Randf(); puff.Size = (0.9f + 0.8f * _rng.Randf()) * sc; puff.V = new Vector3(r() * 0.5f, 1.4f + _rng.Randf(), r() * 0.5f); break;
            case 3: puff.Kind = 2; puff.Life = 1.6f + 1.0f * _rng.Randf(); puff.Size = 0.3f * sc; puff.Grow = 0.8f * sc; puff.V = new Vector3(r() * 0.8f, 1f + _rng.Randf(), r() * 0.8f); break;
            default: puff.Kind = 1; puff.Life = 0.5f + 0.5f * _rng.Randf(); puff.Size = 0.05f; puff.V = new Vector3(r() * 2, 1.5f + 2 * _rng.Randf(), r() * 2); break;
        }
        _puffs.Add(puff);
    }

    private void Puffs(float dt, Basis cb)
    {
        if (_puffs.Count == 0) return;
        for (int i = _puffs.Count - 1; i >= 0; i--)
        {
            var pj = _puffs[i]; pj.Age += dt;
            // This is a swap-remove: the last puff moves into slot i. Iterating backwards means
            // the moved puff has already been aged this frame.
            if (pj.Age >= pj.Life) { _puffs[i] = _puffs[_puffs.Count - 1]; _puffs.RemoveAt(_puffs.Count - 1); continue; }
            float t = pj.Age;
            pj.P += pj.V * dt;
            if (pj.Kind == 2) { pj.V.X += Mathf.Sin(t * 3 + pj.Seed * 20) * dt * 1.2f; pj.V *= 1f - 0.6f * dt; pj.Size += pj.Grow * dt; }
            else if (pj.Kind == 1) { pj.V.Y -= 6 * dt; }        // embers fall back under gravity
            _puffs[i] = pj;
        }
        // one phase per draw run = one material; billboards use the camera's own axes
        var right = cb.X;
        var up = cb.Y;
        // Kind 0 flame / 1 spark / 2 smoke: flames and sparks first, then smoke.
        for (int ph = 0; ph < 2; ph++)
        {
            bool open = false;
            foreach (var pj in _puffs)
            {
                // Phase 0 draws flames and sparks on the fire material, and phase 1 draws smoke on
                // the smoke material. Each phase has its own surface because a surface holds only
                // one material.
                if ((pj.Kind == 2) != (ph == 1)) continue;
                if (!open) { _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, ph == 0 ? _fire : _smoke); open = true; }
                var d = new Color(pj.Age / pj.Life, pj.Seed, pj.Kind == 1 ? 1f : 0f, 1f);
                if (pj.Kind == 0)
                {
                    // a flame tongue grows upwards during the first third of its life
                    float size = pj.Size * (0.45f + 0.65f * Mathf.Min(pj.Age / pj.Life * 3f, 1f));
                    var fv = Vector3.Up * size;
                    for (int kkl = 0; kkl < 3; ++kkl)                    // three upright quads fanned around the puff
                    {
                        // Three quads spaced 60° apart cover 180°, so the tongue reads from any
                        // horizontal angle without billboarding.
                        float yaw = pj.Yaw + kkl * Mathf.Pi / 3f;
                        var rt = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw)) * pj.Size * 0.42f;
                        Q(pj.P - rt, pj.P + rt, pj.P + rt + fv, pj.P - rt + fv, new Color(d.R, d.G, d.B, 0.6f));
                    }
                }
                else
                {
                    var r = right * pj.Size; var u = up * pj.Size;
                    Q(pj.P - r - u, pj.P + r - u, pj.P + r + u, pj.P - r + u, d);
                }
            }
            if (open) _mesh.SurfaceEnd();
        }
    }
    private void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
    { V(a, 0, 1, col); V(b, 1, 1, col); V(c, 1, 0, col); V(a, 0, 1, col); V(c, 1, 0, col); V(d, 0, 0, col); }

    private void Lights(Stream s)
    {
        float flick = 0.8f + 0.2f * Mathf.Sin((float)_t * 41f + s.Style) * Mathf.Sin((float)_t * 17) + 0.1f * _rng.Randf();
        float jh = StyleSize[s.Style];
        if (s.Alive && s.Reach > 0.5f)
        {
            s.Nozzle ??= NewLight();
            s.Impact ??= NewLight();
            s.Nozzle.Position = s.C[0] + Vector3.Up * 0.3f;
            s.Nozzle.LightEnergy = 1.4f * flick * jh;
            s.Nozzle.OmniRange = 5f * jh + 2f;
            s.Nozzle.Visible = true;
            bool hit = s.FirstHit >= 0 && s.FirstHit < s.Count - 1;
            // Impact position and energy are set only on a hit frame. A light lit earlier keeps
            // its last values while Glow lasts.
            s.Impact.Visible = hit || s.Glow > 0;
            if (hit)
            {
                s.Impact.Position = s.HitAt + Vector3.Up * 0.8f;
                s.Impact.LightEnergy = 2.6f * flick * jh;
                s.Impact.OmniRange = 7f * jh + 2f;
            }
        }
        else
        {
            if (s.Nozzle != null) s.Nozzle.Visible = false;
            if (s.Impact != null)
            { s.Impact.Visible = s.Glow > 0; s.Impact.Position = s.HitAt + Vector3.Up * 0.8f; s.Impact.LightEnergy = 2.6f * flick * jh * s.Glow; }
        }
    }

    private OmniLight3D NewLight()
    {
        var l = new OmniLight3D
        {
            LightColor = new Color(1.0f, 0.55f, 0.18f)
            , ShadowEnabled = false, OmniAttenuation = 1.5f
        };
        AddChild(l);
        return l;
    }

    // light level passed to the smoke shader's scene_light parameter
    public float SceneLight { get; set; } = 1f;

    public override void _Process(double delta)
    {
        _smoke.SetShaderParameter("scene_light", SceneLight);
    }
}
