using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Sim;
using Vector3 = Godot.Vector3;
using Vector4 = Godot.Vector4;

namespace I76.Game.World;

/// <summary>Projected drop shadows: every caster mesh from Casters is
/// flattened along the light onto its receiving plane by a shader
/// (shaders/drop_shadow_1997.gdshader). Soft mode stacks Layers jittered
/// passes, and a single-pass level beyond FeatherReach.</summary>
public partial class DropShadows : Node3D
{
    const int Layers = 10;      // soft mode: ring count
    const float Spread = 0.09f; // soft mode: jitter radius (~5 degrees)
    const float Reach = 50f;          // standard mode: forward cull distance
    const float FeatherReach = 120f;  // soft mode: beyond this, the far level
    const float MinAngle = 0.012f;    // far casters smaller than this angle are skipped
    const int MaxBuilds = 3;          // soft mode: draped meshes cut per frame
    static readonly StringName LayerAlpha = "layer_alpha";
    static readonly StringName Jitter = "jitter";
    static readonly StringName SpreadName = "spread";
    static readonly StringName FadeFrom = "fade_from";
    static readonly StringName FadeTo = "fade_to";
    static readonly StringName UseGround = "use_ground";
    static readonly StringName AllFaces = "all_faces";
    static readonly StringName PlaneName = "plane";
    static readonly StringName CasterLight = "caster_light";

    public float Strength { get; set; } = 0.55f;

    readonly ShaderMaterial[] _softMats = new ShaderMaterial[Layers];
    bool _soft;
    ShaderMaterial _soft0;
    ShaderMaterial _far;
    /// <summary>
    /// NaN never equals a float, so the first soft frame always applies Strength.
    /// </summary>
    float _strengthSet = float.NaN;
    /// <summary>
    /// The value -1 differs from any reach, so the first soft frame always sets the fade.
    /// </summary>
    float _fadeAt = -1f;
    int _builds;
    System.Numerics.Vector3 _drapedOrigin;
    Vector3 _drapedLight;
    readonly List<Slot> _slots = new();
    readonly List<MeshInstance3D> _pool = new();
    /// <summary>
    /// The key uses the transform's origin only. The same mesh at the same spot with a different
    /// rotation reuses the first cut.
    /// </summary>
    readonly Dictionary<(Mesh, Vector3), ArrayMesh> _draped = new();

    /// <summary>Ground height at game-space (x, z).</summary>
    public required Func<float, float, float> Ground { get; init; }
    /// <summary>Optional surface height (structures included) at game-space (x, y, z).</summary>
    public Func<float, float, float, float> Surface { get; init; }
    /// <summary>Game-space position of the scene origin.</summary>
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    /// <summary>Caster meshes with their transforms; the flag marks casters
    /// projected onto the ground only.</summary>
    public required Func<IEnumerable<(Mesh, Transform3D, bool)>> Casters { get; init; }
    public required Func<Vector3> Light { get; init; }
    /// <summary>Optional per-position light direction (standard mode only).</summary>
    public Func<Vector3, Vector3?> LightAt { get; init; }

    public float SoftReach { get; set; } = 130f;
    /// <summary>Cap on new pool instances created per frame.</summary>
    public int GrowPerFrame { get; set; } = int.MaxValue;

    public bool Soft
    {
        get => _soft;
        set
        {
            _soft = value;
            // _slots runs parallel to _pool index for index, so each slot's cached Mat must follow
            // the override.
            for (int i = 0; i < _pool.Count; i++)
                _pool[i].MaterialOverride = _slots[i].Mat = _soft ? _soft0 : _mat;
        }
    }

    // Soft mode stacks Layers passes; each layer's alpha solves
    // 1 - (1 - a)^Layers = strength, so the whole stack darkens by
    // Strength. The far level is a single pass at Strength itself.
    void SetStrength(float s)
    {
        _strengthSet = s;
        // Worked example: Strength 0.55 over 10 layers gives a = 1 - 0.45^(1/10), about 0.077, and
        // ten such passes darken by 0.55 in total. The clamp to 0.95 keeps a below 1, where it
        // would reach about 0.26.
        var a = 1f - Mathf.Pow(1f - Mathf.Clamp(s, 0f, 0.95f), 1f / Layers);
        foreach (var m in _softMats)
            m.SetShaderParameter(LayerAlpha, a);
        _far.SetShaderParameter(LayerAlpha, Mathf.Clamp(s, 0f, 0.95f));
    }

    // One shader per layer, each with its own compare constant baked into
    // the code. Static, so they are built once per process.
    static Shader[] _layerShaders;
    static Shader _farShader;
    public static void PrepareShaders()
    {
        // This returns early only when every layer shader and the far shader exist. A partly built
        // set is completed by the ??= assignments below.
        if (_layerShaders is { } cur
            && cur.All(s => s is not null) && _farShader is not null) return;
        var code = ResourceLoader.Load<Shader>(
            "res://Shaders/drop_shadow_soft.gdshader").Code;
        _layerShaders ??= new Shader[Layers];
        for (int i = 0; i < Layers; i++)
            _layerShaders[i] ??= new() { Code = code.Replace(
                "compare_not_equal, 1;",
                $"compare_not_equal, {i + 1};") };
        _farShader ??= new() { Code = code };
    }

    ShaderMaterial _mat; // the non-soft material

    /// <summary>True: the owner steps ReadySteps itself instead of _Ready
    /// running them all at once.</summary>
    public bool Staged { get; init; }

    public override void _Ready()
    {
        if (Staged) return; // the owner steps ReadySteps
        // Running the enumerator to its end performs the whole setup in one call.
        foreach (var _ in ReadySteps()) { }
    }

    /// <summary>Yields after each piece of the material setup, so an owner
    /// can spread it over several frames.</summary>
    public IEnumerable<object> ReadySteps()
    {
        _mat = new() { Shader = ResourceLoader.Load<Shader>(
            "res://Shaders/drop_shadow_1997.gdshader") };
        PrepareShaders();
        yield return null;
        for (int i = 0; i < Layers; i++)
        {
            // Evenly spread, low-discrepancy jitter; which layer is which
            // never matters (all layers are equal and order-independent).
            float r = Mathf.Sqrt((i + 0.5f) / Layers);
            float t = i * 2.39996f;          // golden angle
            var m = new ShaderMaterial { Shader = _layerShaders[i] };
            m.SetShaderParameter(Jitter, new Vector2(
                Mathf.Cos(t), Mathf.Sin(t)) * r);
            m.SetShaderParameter(SpreadName, Spread);
            m.RenderPriority = -100 + i;
            // Layers are chained through NextPass, so assigning _soft0 to an instance draws all
            // ten. RenderPriority rises along the chain, from -100 to -91.
            if (i > 0)
                _softMats[i - 1].NextPass = m;
            _softMats[i] = m;
            yield return null;
        }
        _far = new() { Shader = _farShader };
        _far.SetShaderParameter(Jitter, Vector2.Zero);
        _far.SetShaderParameter(SpreadName, Spread);
        _far.RenderPriority = -100;
        _soft0 = _softMats[0];
        SetStrength(Strength);
    }

    float GroundY(Godot.Vector3 godot)
    {
        var o = Origin();
        var p = Coords.ToGame(godot) + o;
        return Ground(p.X, p.Z) - o.Y;
    }

    /// <summary>True when this frame's caster walk stopped at the
    /// GrowPerFrame cap on new pool instances.</summary>
    public bool Growing { get; private set; }

    // Per frame: cull the casters and fill one pooled MeshInstance3D per
    // surviving caster; unused pool entries are hidden.
    public override void _Process(double delta)
    {
        int used = 0;
        int builds = 0; // new pool instances this frame
        Growing = false;
        var origin = Origin();
        var sunNow = Light().Normalized();
        // The draped cache is keyed by mesh and position only. Its lift values depend on the scene
        // origin and the sun, so any origin move, or a sun turn of more than 0.002, drops every
        // entry.
        if (origin != _drapedOrigin || sunNow.DistanceTo(_drapedLight) > 2e-3f)
        {
            _draped.Clear();
            _drapedOrigin = origin;
            _drapedLight = sunNow;
        }
        // Only the soft and far materials depend on Strength. The standard material is never
        // changed here.
        if (_soft && Strength != _strengthSet) SetStrength(Strength);
        if (!Visible || GetViewport().GetCamera3D() is not { } cam)
        {
            // Nothing renders while hidden or without a camera: hide the pool.
            for (int i = 0; i < _pool.Count; i++) // mesh refs deliberately kept
                if (_slots[i].Visible)
                    _pool[i].Visible = _slots[i].Visible = false;
            return;
        }
        Vector3 eye = cam.GlobalPosition;
        Vector3 fwd = -cam.GlobalBasis.Z;
        var sun = Light().Normalized();
        float reach = _soft ? Mathf.Min(SoftReach, cam.Far) : Reach;
        // The fade parameters are written only when the effective reach changes, for example when
        // SoftReach or the camera's Far changes.
        if (_soft && reach != _fadeAt) SetFade(_fadeAt = reach);
        _builds = 0;

        foreach (var (mesh, xf, onGround) in Casters())
        {
            bool feather = false;
            var center = xf * mesh.GetAabb().GetCenter();
            if (_soft)
            {
                // Soft culling uses the camera's distance to the caster's
                // world box, in every direction.
                var ge = xf * mesh.GetAabb();
                // This is the closest point of the world box to the eye. With the eye inside the
                // box, dist is 0.
                var cl = new Vector3(
                    Mathf.Clamp(eye.X, ge.Position.X, ge.End.X),
                    Mathf.Clamp(eye.Y, ge.Position.Y, ge.End.Y),
                    Mathf.Clamp(eye.Z, ge.Position.Z, ge.End.Z));
                float dist = cl.DistanceTo(eye);
                if (dist >= reach) continue;
                feather = dist > FeatherReach;
                // Far casters that subtend less than MinAngle are skipped.
                if (feather && ge.Size.Length() < dist * MinAngle)
                    continue;
            }
            else
            {
                // In standard mode, culling uses depth along the view axis only. Casters behind
                // the camera or at Reach and beyond are skipped, however far off to the side they
                // are.
                if ((center - eye).Dot(fwd) is var rel && (rel <= 0 || rel >= reach))
                    continue;
            }

            // Draped-mesh budget spent this frame: held until cut.
            if (_soft && onGround && _builds >= MaxBuilds && !DrapedReady(mesh, xf))
                continue;
            var lightHere = _soft ? null : LightAt?.Invoke(center);
            // When LightAt is absent or returns null, the caster uses the global sun. In soft
            // mode, lightHere is always null.
            var casterLight = lightHere is { } hp ? hp : sun;
            var plane = Plane(center, casterLight, !onGround);
            if (plane is not { } pl)
                continue; // sun parallel to the ground in it: nothing to project on
            Vector4 p = pl;

            if (used == _pool.Count)
            {
                // Once the cap is reached, the rest of the casters stay undrawn this frame.
                // Growing tells the owner that more instances are still to come.
                if (builds++ >= GrowPerFrame) { Growing = true; break; }
                var node = new MeshInstance3D
                {
                    MaterialOverride = _soft ? _soft0 : _mat,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                };
                AddChild(node);
                _pool.Add(node);
                // A new slot records the material and visibility it starts with. The -1 defaults
                // on UseGround and AllFaces force their first write, because valid values are only
                // 0 or 1.
                _slots.Add(new() { Mat = node.MaterialOverride, Visible = true });
            }
            // Assign only what changed since the slot's last pass: a pooled
            // instance keeps most residents for many frames, and even no-op
            // SetInstanceShaderParameter/Visible writes cost server round
            // trips.
            var node2 = _pool[used];
            var slot = _slots[used++];
            // Draped meshes are baked for the global sun. A caster lit by a different LightAt
            // direction keeps its plain mesh.
            Mesh drawn = onGround && casterLight == sun
                ? Draped(mesh, xf, sun) : null;
            ShaderMaterial next = !_soft ? _mat : feather ? _far : _soft0;
            if (slot.Mat != next)
                node2.MaterialOverride = slot.Mat = next;
            Mesh key = drawn ?? mesh;
            if (slot.Mesh != key)
                node2.Mesh = slot.Mesh = key;
            float ug = drawn == null ? 0f : 1f;
            float af = onGround ? 0f : 1f;
            if (slot.UseGround != ug)
                node2.SetInstanceShaderParameter(
                    UseGround, slot.UseGround = ug);
            if (slot.AllFaces != af)
                node2.SetInstanceShaderParameter(
                    AllFaces, slot.AllFaces = af);
            if (slot.Xf != xf)
                node2.GlobalTransform = slot.Xf = xf;
            if (slot.Plane != p)
                node2.SetInstanceShaderParameter(PlaneName, slot.Plane = p);
            if (!_soft)
            {
                var cl = new Vector4(casterLight.X, casterLight.Y, casterLight.Z, 1f);
                if (!slot.LightSet || slot.Light != cl)
                {
                    node2.SetInstanceShaderParameter(CasterLight, cl);
                    slot.Light = cl;
                    slot.LightSet = true;
                }
            }
            if (!slot.Visible)
                node2.Visible = slot.Visible = true;
        }
        // Pool entries past the last one used this frame are hidden, but keep their mesh and
        // material for reuse.
        for (int i = used; i < _pool.Count; i++)
            if (_slots[i].Visible)
                _pool[i].Visible = _slots[i].Visible = false;
    }

    /// <summary>Fades the soft shadows out between 70% of reach and
    /// reach, on every layer and the far level.</summary>
    void SetFade(float reach)
    {
        foreach (var m in _softMats)
        {
            m.SetShaderParameter(FadeFrom, reach * 0.7f);
            m.SetShaderParameter(FadeTo, reach);
        }
        _far.SetShaderParameter(FadeFrom, reach * 0.7f);
        _far.SetShaderParameter(FadeTo, reach);
    }

    /// <summary>True once this caster's draped mesh exists (or it
    /// isn't draped at all): the frame budget holds the caster back
    /// until it is cut.</summary>
    bool DrapedReady(Mesh mesh, Transform3D xf) =>
        mesh.GetAabb() is var a
            ? Mathf.Max(a.Size.X, a.Size.Z) < 8
                || _draped.ContainsKey((mesh, xf.Origin))
            : true;

    /// <summary>Caster copy with its triangles split and each vertex tagged
    /// with its draped ground point and lift along the light (CUSTOM0).
    /// Meshes under 8 m across return null and draw as-is. Results are
    /// cached per mesh and position.</summary>
    ArrayMesh Draped(Mesh mesh, Transform3D xf, Vector3 l)
    {
        // The 8 m threshold must match DrapedReady. Otherwise the per-frame budget would hold back
        // casters that are never cut.
        if (mesh.GetAabb() is var ab
            && Mathf.Max(ab.Size.X, ab.Size.Z) < 8)
            return null;
        var key = (mesh, xf.Origin);
        if (_draped.TryGetValue(key, out var cached)) return cached;
        // When the cache grows past 2048 entries, it is emptied whole rather than trimmed.
        if (_draped.Count > 2048) _draped.Clear();
        // Every cut counts against MaxBuilds, including one whose result turns out null.
        _builds++;

        // Split first: source triangles are cut into pieces small enough
        // to follow the ground before each corner is draped.
        var am = new ArrayMesh();
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            if (mesh is ArrayMesh am2
                && am2.SurfaceGetPrimitiveType(s)
                    != Mesh.PrimitiveType.Triangles)
                continue;
            var arr = mesh.SurfaceGetArrays(s);
            var v = arr[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            if (v == null || v.Length == 0) continue;
            var norms = arr[(int)Mesh.ArrayType.Normal].AsVector3Array();
            // Surfaces without normals use Up for every vertex.
            Vector3 Nrm(int k) => norms is { Length: > 0 } ? norms[k] : Vector3.Up;
            var ix = arr[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Without an index array, vertices are taken as consecutive triples. Any one or two
            // leftover vertices are dropped by the integer division.
            int n = (ix is { Length: > 0 } ? ix.Length : v.Length) / 3;
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var lift = new List<float>();
            for (int t = 0; t < n; t++)
            {
                int ia = ix is { Length: > 0 } ? ix[t * 3] : t * 3;
                int ib = ix is { Length: > 0 } ? ix[t * 3 + 1] : t * 3 + 1;
                int ic = ix is { Length: > 0 } ? ix[t * 3 + 2] : t * 3 + 2;
                foreach (var tri in ShadowDrape.Split(
                    (N(v[ia]), N(Nrm(ia))), (N(v[ib]), N(Nrm(ib))),
                    (N(v[ic]), N(Nrm(ic))), 4f, 30000))
                {
                    // Drape each corner of the piece along the light.
                    var h = new (System.Numerics.Vector3 P, float H)[3];
                    for (int k = 0; k < 3; k++)
                        h[k] = ShadowDrape.Of(N(xf * V(tri[k].Item1)), N(l), GroundN);
                    // Drop the piece when two lifted corners more than a
                    // metre apart are not connected over the ground.
                    bool ok = true;
                    for (int i = 0; i < 3 && ok; i++)
                    {
                        var p = h[i];
                        var q = h[(i + 1) % 3];
                        // Only edges whose corners are both lifted and more than 1 m apart are
                        // tested. All other edges are kept.
                        if (p.H > 0 && q.H > 0
                            && System.Numerics.Vector3.Distance(p.P, q.P) > 1.0f)
                            ok = ShadowDrape.Connected(p.P, q.P, GroundN);
                    }
                    if (ok)
                        for (int k = 0; k < 3; k++)
                        {
                            pos.Add(V(tri[k].Item1));
                            nrm.Add(V(tri[k].Item2));
                            // Each vertex adds exactly four floats here, matching the RgbaFloat
                            // CUSTOM0 format declared below.
                            lift.Add(h[k].P.X);
                            lift.Add(h[k].P.Y);
                            lift.Add(h[k].P.Z);
                            lift.Add(h[k].H);
                        }
                }
            }
            if (pos.Count == 0) continue;
            // CUSTOM0 carries each vertex's draped point (xyz) and lift (w).
            var sa = new Godot.Collections.Array();
            sa.Resize((int)Mesh.ArrayType.Max);
            sa[(int)Mesh.ArrayType.Vertex] = pos.ToArray();
            sa[(int)Mesh.ArrayType.Normal] = nrm.ToArray();
            sa[(int)Mesh.ArrayType.Custom0] = lift.ToArray();
            MeshArrays.AddSurfaceArrays(
                am, Mesh.PrimitiveType.Triangles, sa,
                (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat
                    << (int)Mesh.ArrayFormat.FormatCustom0Shift));
        }
        var result = am.GetSurfaceCount() > 0 ? am : null;
        // A null result is cached too, so a mesh that yields no triangles is not cut again until
        // the cache is cleared.
        _draped[key] = result;
        return result;
    }

    /// <summary>Receiver height at a local point: Surface when given,
    /// otherwise Ground, relative to the origin's height.</summary>
    float SurfaceN(float x, float y, float z)
    {
        var o = Origin();
        var p = Coords.ToGame(new Vector3(x, y, z)) + o;
        // Without a Surface function, the receiver height is the ground height and structures are
        // ignored.
        return (Surface?.Invoke(p.X, p.Y, p.Z) ?? Ground(p.X, p.Z))
            - o.Y;
    }

    static System.Numerics.Vector3 N(Vector3 v) => new(v.X, v.Y, v.Z);
    static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    float GroundN(float x, float z) => GroundY(new(x, 0f, z));

    /// <summary>
    /// This returns null when ShadowDrape.Plane finds no plane, and the caller then skips the
    /// caster.
    /// </summary>
    Vector4? Plane(Godot.Vector3 centre, Godot.Vector3 l, bool onStructures) =>
        ShadowDrape.Plane(N(centre), N(l),
            onStructures
                ? new Func<float, float, float, float>(SurfaceN)
                : (x, _, z) => GroundN(x, z)) is { } pl
            ? new Vector4(pl.X, pl.Y, pl.Z, pl.W) : null;

    sealed class Slot
    {
        public Material Mat;
        public Mesh Mesh;
        public Transform3D Xf;
        public Vector4 Plane;
        public Vector4 Light;
        public bool Visible;
        public bool LightSet;
        public float UseGround = -1f;
        public float AllFaces = -1f;
    }
}
