/*
 * Lays tyre-mark ribbons behind the two rear wheels of ground vehicles and draws each ribbon as a
 * triangle mesh. Each frame, _Process takes the style from the first car and converts the existing
 * strips when that style changes. It then samples the wheels, every frame in the modern style or
 * only when SimClock.Take returns a positive count otherwise, and afterwards ages, fades and
 * rebuilds the strips. Strips come from a pool: Begin allocates up to a cap and then recycles, and
 * Newest finds the strip a (vehicle, wheel) key is extending by its highest Seq. Points are kept
 * in game coordinates and only become Godot coordinates relative to the origin inside Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using I76.Sim.Vehicles;
using I76.Sim.Terrain;
using I76.Game.World;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

/// <summary>Per-wheel tyre marks. Original style: a fixed pool of 16 ribbons, 31 points each, 0.2 game units apart, laid only while braking and below the grip limit, with no taper, gone after 60 s.
/// 
///     Modern style: 48 strips × up to 160 points at least 0.14 apart, coloured by the surface grip under the wheel (asphalt dark, dirt pale), 0.3 units wide with start and end tapers, fading over the last 25 s of a 100 s life.</summary>
public partial class SkidMarks : Node3D
{
    /// <summary>
    /// Maps each sim vehicle to its scene node; the Modern flag of the first value picks the style
    /// for every mark.
    /// </summary>
    public required Dictionary<Vehicle, CarNode> Cars { get; init; }
    /// <summary>
    /// Read in _Ready and again every frame; every mesh vertex is built relative to this point.
    /// </summary>
    public required Func<Vector3> Origin { get; init; }
    /// <summary>
    /// Optional; without it, modern points keep the transformed wheel height with grip 2, and the
    /// other style takes w.Ground as the height.
    /// </summary>
    public IGround? Ground { get; init; }
    /// <summary>
    /// Used only by OnDrawn, to place non-modern ribbon vertices on drawn road heights.
    /// </summary>
    public MissionBuilder? Builder { get; init; }
    /// <summary>Scene light level passed to the ribbon shader.</summary>
    public float SceneLight { get; init; } = 1;
    private static readonly Color Col1997 = new(0.0627451f, 0.0627451f, 0.0627451f, 0.75f);
    private static readonly Color Asphalt = new(0.05f, 0.05f, 0.055f, 0.85f);
    private static readonly Color Dirt = new(0.24f, 0.17f, 0.1f, 0.78f);
    /// <summary>
    /// A null Key marks a free strip. P and C are parallel lists with one colour per point. Dirty
    /// asks for a mesh rebuild, Ended allows the end taper, and Seq tells Newest which strip of a
    /// key is the latest.
    /// </summary>
    private sealed class Strip { public (Vehicle, int)? Key; public int Seq; public float Born; public bool Ended; public bool Dirty; public bool NoStartTaper, NoEndTaper; public MeshInstance3D? Node; public readonly List<Vector3> P = new(); public readonly List<Color> C = new(); public ArrayMesh Mesh = new(); public void Clear() { Key = null; P.Clear(); C.Clear(); Ended = false; NoStartTaper = false; NoEndTaper = false; Dirty = true; } }
    private readonly List<Strip> _strips = new();
    private ShaderMaterial? _mat;
    /// <summary>
    /// Keys of wheels that are laying a mark right now; it is cleared on a style change so that
    /// each wheel starts a fresh strip.
    /// </summary>
    private readonly HashSet<(Vehicle, int)> _active = new();
    private bool _modern = true;
    private bool _seen;
    private int _seq;
    private int _lastTick = SimClock.Now;
    /// <summary>
    /// Seconds summed from the _Process delta; Born and the age checks are measured on this clock.
    /// </summary>
    private float _t;
    private Vector3 _origin;
    private I76.Game.World.Drawn1997? _drawn;
    /// <summary>
    /// Round-robin slot used once the non-modern pool is full; it is reset to 0 by Restyle.
    /// </summary>
    private int _ring;
    private const int Cap1997 = 16;
    private const int Points1997 = 31;
    private const float Step1997 = 0.2f;
    private const float Life1997 = 60;
    private const float Lift1997 = 0.03f;
    private const int CapModern = 48;
    private const int PointsModern = 160;
    private const float StepModern = 0.14f;
    private const float WidthModern = 0.3f;
    private const float LifeModern = 100, FadeModern = 25;
    private const float LiftModern = 0.04f;
    private const float Start = 0.7f;     // start and end taper lengths
    private const float End = 0.5f;
    /// <summary>
    /// Example: grip 2.3 gives (2.3 - 0.9) / 2.8 = 0.5, half way between Dirt and Asphalt. Grip at
    /// or below 0.9 is pure Dirt, and grip at or above 3.7 is pure Asphalt.
    /// </summary>
    private static Color SurfaceColour(float grip) => grip <= 0.9f ? Dirt : grip >= 3.7f ? Asphalt : Dirt.Lerp(Asphalt, (grip - 0.9f) / 2.8f);
    public override void _Ready()
    {
        // One material is shared by every strip node; each strip's fade is set as an instance
        // parameter instead.
        _mat = new() { Shader = GD.Load<Shader>("res://Shaders/skid_mark.gdshader") };
        _mat.SetShaderParameter("scene_light", SceneLight);
        _origin = Origin();
    }
    public override void _Process(double delta)
    {
        _t += (float)delta;
        // With no cars at all, the modern style is assumed.
        bool modern = Cars.Values.FirstOrDefault()?.Modern ?? true;
        // On the first frame there are no strips yet, so the style is only recorded; later changes
        // convert the existing strips.
        if (!_seen || modern != _modern) { bool first = !_seen; _seen = true; _modern = modern; if (!first) Restyle(modern); _active.Clear(); _mat!.SetShaderParameter("modern", modern); }
        Vector3 o = Origin();
        if (o != _origin) { _origin = o; foreach (var s in _strips) s.Dirty = true; } // Strips are drawn relative to the origin, so an origin change rebuilds them.
        if (modern) FrameModern();
        else if (SimClock.Take(ref _lastTick, 4) > 0) TickOriginal();
        float life = modern ? LifeModern : Life1997;
        foreach (var s in _strips)
        {
            // A free, empty strip only needs its mesh cleared once after Clear.
            if (s.Key == null && s.P.Count == 0) { if (s.Dirty) Rebuild(s); continue; }
            float age = _t - s.Born;
            // An expired strip becomes free and its mesh is emptied, but its node is kept so Begin
            // can reuse it.
            if (age > life) { s.Clear(); Rebuild(s); continue; }
            // Example: with a life of 100 s, age 80 gives (100 - 80) / 25 = 0.8; any age up to 75
            // clamps to 1.
            if (modern) ((GeometryInstance3D?)s.Node)?.SetInstanceShaderParameter("fade", Mathf.Clamp((life - age) / FadeModern, 0, 1)); // fade over the last FadeModern seconds of life
            if (s.Dirty) Rebuild(s);
        }
    }
    private void Restyle(bool modern)
    {
        // Strips with fewer than two points are dropped. Sorting newest first means the non-modern
        // cap keeps the 16 most recent strips.
        var keep = _strips.Where(s => s.P.Count >= 2).OrderByDescending(s => s.Born).ToList();
        if (!modern) keep = keep.Take(Cap1997).ToList();
        foreach (var s in _strips) if (!keep.Contains(s)) s.Node?.QueueFree();
        _strips.Clear(); _strips.AddRange(keep); _ring = 0;
        foreach (var s in keep)
        {
            // This key never equals a real wheel key, and it is not null, so the strip is neither
            // free nor extended; it simply ages out.
            s.Key = (null!, -1);
            // There is no per-point surface data to reuse, so every point gets the grip-2.3
            // colour, and the strip is treated as ended with both tapers.
            if (modern) { s.C.Clear(); foreach (var _ in s.P) s.C.Add(SurfaceColour(2.3f)); s.Ended = true; s.NoEndTaper = s.NoStartTaper = false; }
            else
            {
                // Resamples the points so they are at least Step1997 apart in XZ, keeping the
                // first point and at most Points1997 points.
                var q = new List<Vector3> { s.P[0] };
                foreach (var p in s.P.Skip(1))
                {
                    var last = q[^1];
                    float dx = p.X - last.X, dz = p.Z - last.Z;
                    if (MathF.Sqrt(dx * dx + dz * dz) >= Step1997) q.Add(p);
                }
                s.P.Clear(); s.P.AddRange(q.Take(Points1997));
                // Non-modern Rebuild ignores C and uses Col1997; these entries only keep C the
                // same length as P.
                s.C.Clear(); foreach (var _ in s.P) s.C.Add(default);
            }
            s.Dirty = true;
        }
    }
    private static IEnumerable<(int, Wheel)> Rears(Vehicle v)
    {
        yield return (0, v.RearLeft);
        yield return (1, v.RearRight);
    }
    /// <summary>
    /// Helicopters and emplacements never mark; another vehicle qualifies if either rear wheel has
    /// a non-zero Z offset or the rear-left wheel has a non-zero X offset.
    /// </summary>
    private static bool Marks(Vehicle v) => !v.IsHeli && !v.IsEmplacement && (v.RearLeft.Offset.Z != 0 || v.RearRight.Offset.Z != 0 || v.RearLeft.Offset.X != 0);
    private void TickOriginal()
    {
        foreach (var (car, node) in Cars)
        {
            if (!IsInstanceValid(node) || !node.IsInsideTree() || !Marks(car)) continue;
            bool brake = car.Throttle < 0f || car.Handbrake != 0;
            foreach (var (i, w) in Rears(car))
            {
                var key = (car, i);
                // A key stays active only while braking below the grip limit. Dropping it here
                // does not end the strip, but the next braking calls Begin for a new one.
                if (!brake || w.AtLimit) { _active.Remove(key); continue; }
                var rot = car.Rot;
                // World position of the wheel, from the car pose and the wheel offsets in the
                // car's frame.
                Vector3 p = car.Pos.ToVector3() + rot.Right * w.Offset.X + rot.Forward * w.Offset.Z + rot.Up * w.Mount.Y;
                p.Y = w.Ground != 0 || Ground == null ? w.Ground : Ground.Query(p.X, p.Y, p.Z).Height;
                // HashSet.Add returns true only for a key that was not active, which starts a new
                // strip.
                if (_active.Add(key)) Begin(key, p, default);
                else
                {
                    // The live strip is the newest one with this key; cap the ribbon like the original's fixed pool
                    var s = Newest(key);
                    // A strip that has reached 31 points just stops growing while its key stays
                    // active.
                    if (s == null || s.P.Count >= Points1997) continue;
                    var last = s.P[^1];
                    float dx = p.X - last.X, dz = p.Z - last.Z;
                    if (MathF.Sqrt(dx * dx + dz * dz) < Step1997) continue;
                    s.P.Add(p);
                    s.Dirty = true;
                }
            }
        }
    }
    private void FrameModern()
    {
        foreach (var (car, node) in Cars)
        {
            if (!IsInstanceValid(node) || !node.IsInsideTree() || !Marks(car)) continue;
            // Modern marks need braking without accelerating, whereas the original style ignores
            // the throttle and instead stops at the grip limit.
            // The sim keeps braking as a negative throttle or the handbrake.
            bool mark = (car.Throttle < 0f || car.Handbrake != 0) && !(car.Throttle > 0f);
            foreach (var (i, w) in Rears(car))
            {
                var key = (car, i);
                // Releasing a wheel ends its strip, so the end taper is drawn.
                if (!mark) { if (_active.Remove(key)) { var old = Newest(key); if (old != null) { old.Ended = true; old.Dirty = true; } } continue; }
                Godot.Vector3 vp = node.GlobalTransform * new Godot.Vector3(w.Offset.X, w.Mount.Y, -w.Offset.Z); // physics to Godot frame, then the car node's own transform
                // The node transform is relative to the origin, so the origin is added back to get
                // game coordinates.
                var p = Coords.ToGame(vp) + _origin;
                // Default grip 2 gives (2 - 0.9) / 2.8 ≈ 0.39 of the way from Dirt to Asphalt.
                float grip = 2;
                if (Ground != null)
                {
                    p.Y = Ground.Query(p.X, p.Y, p.Z).Height;
                    grip = Ground.Surface(Ground.SurfaceId(p.X, p.Z)).Grip;
                }
                var col = SurfaceColour(grip);
                // Newest can return null when another wheel has recycled this wheel's strip; the
                // wheel then begins again.
                var cur = _active.Contains(key) ? Newest(key) : null;
                if (cur == null) { _active.Add(key); Begin(key, p, col); continue; }
                var last = cur.P[^1];
                float dx = p.X - last.X, dz = p.Z - last.Z;
                // 0.0196 is 0.14 squared, so points closer than StepModern in XZ are skipped.
                if (dx * dx + dz * dz < 0.0196f) continue;
                // 625 is 25 squared; a jump of more than 25 units ends the strip instead of
                // bridging the gap.
                if ((p - last).LengthSquared() > 625) { cur.Ended = true; cur.Dirty = true; Begin(key, p, col); continue; }
                cur.P.Add(p);
                cur.C.Add(col);
                cur.Dirty = true;
                // A full strip ends without an end taper, and a new strip starts at the same point
                // without a start taper, so the join looks continuous.
                if (cur.P.Count >= PointsModern) { cur.Ended = true; cur.NoEndTaper = true; Begin(key, p, col, false); }
            }
        }
    }
    private Strip? Newest((Vehicle, int) key)
    {
        Strip? best = null;
        foreach (var s in _strips) if (s.Key == key && (best == null || s.Seq > best.Seq)) best = s;
        return best;
    }
    private void Begin((Vehicle, int) key, Vector3 at, Color col, bool taper = true)
    {
        // _Process sets _modern before any sampling, so the cap matches the current style.
        int cap = _modern ? CapModern : Cap1997;
        Strip s;
        if (_strips.Count < cap)
        {
            s = new Strip();
            // The node starts hidden; Rebuild shows it once the strip has two points.
            s.Node = new MeshInstance3D { Mesh = s.Mesh, MaterialOverride = _mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 4, Visible = false };
            AddChild(s.Node);
            _strips.Add(s);
        }
        else if (_modern)
        {
            // Reuse a free strip first, then the oldest ended one, then the oldest live one
            s = _strips.OrderBy(x => x.Key == null ? -1 : x.Ended ? 0 : 1).ThenBy(x => x.Seq).First();
        }
        else s = _strips[_ring++ % cap];
        s.Clear();
        s.Key = key;
        s.Seq = ++_seq;
        s.Born = _t;
        s.P.Add(at);
        s.C.Add(col);
        s.Dirty = true;
        ((GeometryInstance3D?)s.Node)?.SetInstanceShaderParameter("fade", 1);
        s.NoStartTaper = !taper;
    }
    /// <summary>
    /// Subtracts the origin, raises Y by lift and negates Z into Godot's frame.
    /// </summary>
    private Godot.Vector3 G(Vector3 p, float lift) { var l = p - _origin; return new Godot.Vector3(l.X, l.Y + lift, -l.Z); }
    /// <summary>Puts a point on the drawn road height where the ground there is bare terrain; elsewhere, or without a mission world, the point is returned unchanged.</summary>
    private Vector3 OnDrawn(Vector3 p)
    {
        var world = Builder?.World;
        if (world == null) return p;
        // Built lazily once and then reused.
        _drawn ??= new I76.Game.World.Drawn1997(world, Builder!.RoadPieces);
        // A query height more than 0.05 away from bare terrain means something else already lies
        // there, so the point is left unchanged.
        if (Ground != null && MathF.Abs(Ground.Query(p.X, p.Y, p.Z).Height - Ground.BareHeight(p.X, p.Z)) > 0.05f) return p;
        return p with { Y = _drawn.Height(p.X, p.Z) };
    }
    private void Rebuild(Strip s)
    {
        s.Dirty = false;
        s.Mesh.ClearSurfaces();
        int n = s.P.Count;
        if (s.Node == null) return;
        // A strip with fewer than two points has no quad, so it stays hidden with an empty mesh.
        if (n < 2) { s.Node.Visible = false; return; }
        var verts = new List<Godot.Vector3>(n * 2);
        var cols = new List<Color>(n * 2);
        var uvs = new List<Godot.Vector2>(n * 2);
        var idx = new List<int>((n - 1) * 6);
        if (!_modern)
        {
            for (int i = 0; i < n; i++)
            {
                var p = s.P[i];
                var prev = i == 0 ? s.P[0] : s.P[i - 1];
                var next = i == 0 ? s.P[1] : p;
                // The tangent runs from P[0] to P[1] for the first point and from P[i-1] to P[i]
                // after that.
                float tx = next.X - prev.X, tz = next.Z - prev.Z, tl = MathF.Sqrt(tx * tx + tz * tz);
                float sc = tl > 1e-6f ? Step1997 / tl : 0;
                // The left edge is the point itself; the right edge lies Step1997 away along (tz,
                // -tx). Example: moving 0.2 along +X gives sc = 1 and a right edge at Z - 0.2. A
                // zero tangent gives sc = 0, so both edges sit on the point.
                var l = OnDrawn(p); var r = OnDrawn(new Vector3(p.X + tz * sc, p.Y, p.Z - tx * sc));
                verts.Add(G(l, Lift1997)); verts.Add(G(r, Lift1997));
                cols.Add(Col1997); cols.Add(Col1997); uvs.Add(new(0, 0)); uvs.Add(new(1, 0));
            }
        }
        else
        {
            float len = 0;
            for (int i = 0; i < n; i++)
            {
                // Central difference, clamped at both ends of the strip.
                var p = s.P[Math.Max(i - 1, 0)]; var next = s.P[Math.Min(i + 1, n - 1)];
                float dx = next.X - p.X, dz = next.Z - p.Z, l = MathF.Sqrt(dx * dx + dz * dz);
                // Coincident neighbours fall back to the +Z direction.
                if (l < 1e-6f) { dx = 0; dz = 1; l = 1; }
                // Half the width, 0.15, along the perpendicular (dz, -dx).
                float hx = dz / l * WidthModern * 0.5f, hz = -dx / l * WidthModern * 0.5f;
                // len is the XZ distance travelled up to this point; remain, computed below, is
                // the distance left to the end.
                if (i > 0) { var dd = s.P[i] - s.P[i - 1]; len += MathF.Sqrt(dd.X * dd.X + dd.Z * dd.Z); }
                var c = s.P[i]; var col = s.C[i];
                float remain = 0;
                for (int j = i; j < n - 1; j++) { var dd = s.P[j + 1] - s.P[j]; remain += MathF.Sqrt(dd.X * dd.X + dd.Z * dd.Z); }
                // Example: len 0.35 gives 0.35 / 0.7 = 0.5, and SmoothStep gives 0.5.
                float fade = s.NoStartTaper ? 1 : Godot.Mathf.SmoothStep(0, 1, Godot.Mathf.Clamp(len / Start, 0, 1));
                if (s.Ended && !s.NoEndTaper) fade *= Godot.Mathf.SmoothStep(0, 1, Godot.Mathf.Clamp(remain / End, 0, 1));
                col.A *= fade;
                verts.Add(G(new Vector3(c.X - hx, c.Y, c.Z - hz), LiftModern));
                verts.Add(G(new Vector3(c.X + hx, c.Y, c.Z + hz), LiftModern));
                cols.Add(col); cols.Add(col);
                // Tiled along travel
                uvs.Add(new(0, len)); uvs.Add(new(1, len));
            }
        }
        // Vertices 2i and 2i+1 are the two edges at point i; each pair of neighbouring points
        // forms two triangles.
        for (int i = 0; i < n - 1; i++)
        {
            int v = i * 2;
            idx.Add(v); idx.Add(v + 1); idx.Add(v + 2);
            idx.Add(v + 1); idx.Add(v + 3); idx.Add(v + 2);
        }
        var arr = new Godot.Collections.Array();
        // The surface array needs one slot per array type; the slots left unset stay empty.
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arr[(int)Mesh.ArrayType.Color] = cols.ToArray();
        arr[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arr[(int)Mesh.ArrayType.Index] = idx.ToArray();
        MeshArrays.AddSurfaceArrays(s.Mesh, Mesh.PrimitiveType.Triangles, arr);
        s.Node.Visible = true;
    }
}
