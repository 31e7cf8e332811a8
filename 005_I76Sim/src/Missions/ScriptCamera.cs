using System.Numerics;
using I76.Sim.Math;
using I76.Sim.Save;
namespace I76.Sim.Missions;
/// <summary>
/// The scripted camera: pushCam/popCam and the cam* place ops, and the view they take over. It is driven by
/// the host and read by the host; nothing in it touches the scene.
/// </summary>
public sealed class ScriptCamera
{
    public const int StackDepth = 8;
    /// <summary>The ground height under a point, for heights measured above it.</summary>
    private readonly Func<double, double, float> _ground;
    public ScriptCamera(Func<double, double, float> ground) { _ground = ground; }

    public Action<string> Log { get; set; } = _ => { };
    public int Depth { get; private set; }
    /// <summary>Set by a network client's mirror; not saved.</summary>
    public bool Personal { get; set; }
    public string Op { get => _op; }
    public bool Active => Depth > 0 && _op.Length > 0;

    /// <summary>
    /// What Push saves: whether a camera was active, and its placement.
    /// </summary>
    private readonly List<(bool Active, Vector3 Eye, Vector3? LookAt, Rows? Basis)> _stack = new();

    public void Push()
    {
        if (Depth >= StackDepth) { Log("pushCam: camera stack Underfow"); return; }
        // Saves whether a camera was active, so Pop can tell a held view from an empty one. The
        // stack count always equals Depth.
        _stack.Add((Active, Eye, LookAt, Basis));
        Depth++;
        _arrived = false;
        // Clearing the followed path makes the next FollowPath start its chase again from the
        // first point.
        _onPath = null;
    }

    public void Pop()
    {
        if (Depth == 0) { Log("popCam: camera stack 0verfow"); return; }
        Depth--;
        var (held, e, l, bs) = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        _arrived = false;
        _onPath = null;
        _path = null;
        _a = [];
        _o = [];
        _cut = true;
        // Only a camera that was active at push time and is still under another push is held.
        // Popping to depth 0 leaves the camera inactive.
        if (Depth > 0 && held) { _op = HeldOp; Eye = e; _heldLook = l; _heldBasis = bs; } else { _op = ""; }
    }

    /// <summary>
    /// A client copies the host's camera placement as it is received.
    /// </summary>
    public void Mirror(bool active, Vector3 prevEye, Vector3? prevLookAt, Vector3 eye, Vector3? lookAt, Rows? basis)
    {
        // A client has no stack of its own. Depth 1 only makes Active true while an op is set.
        Depth = active ? 1 : 0;
        _op = active ? "(host)" : "";
        (PrevEye, PrevLookAt, Eye, LookAt, Basis) = (prevEye, prevLookAt, eye, lookAt, basis);
    }

    /// <summary>
    /// Arrival is reported once, and the flag is cleared when read.
    /// </summary>
    public bool ConsumeArrived()
    {
        var a = _arrived;
        _arrived = false;
        return a;
    }

    // A popped camera that was active keeps the placement it had when it was pushed.
    public const string HeldOp = "(held)";
    Vector3? _heldLook;
    Rows? _heldBasis;

    string _op = "";
    int[] _a = [];
    Entity[] _o = [];

    public void Set(string op, int[] ints, Entity[] objs, IReadOnlyList<Vector3> path)
    {
        // Any change in op, arguments, objects or path starts a new view. The op is compared
        // lower-cased because the switch matches lower-case names.
        if (_op != op.ToLowerInvariant() || !ints.AsSpan().SequenceEqual(_a)
            || !SameObjects(objs, _o)
            || (path is null ? _path is not null : _path is null || !SamePath(_path, path))) _cut = true;
        _op = op.ToLowerInvariant();
        _a = ints;
        _o = objs;
        _path = path;
    }

    IReadOnlyList<Vector3>? _path;
    bool _arrived;
    IReadOnlyList<Vector3>? _onPath;   // the path followed so far; restart signal
    int _seg;
    double _t;                         // parameter along the segment: 0 at point[_seg], 1 at point[_seg+1]
    double _invLen;                    // 1/|delta| of the current segment
    Vector2 _target, _dir, _cam;       // flat xz; _dir is the current segment's delta
    /// <summary>
    /// Arguments past those the script gave read as 0, and missing objects read as null.
    /// </summary>
    int A(int i) => i < _a.Length ? _a[i] : 0;
    Entity? O(int i) => i < _o.Length ? _o[i] : null;
    /// <summary>
    /// The angle is in hundredths of a degree, wrapped at a full turn. For example, 9000 is pi/2. A
    /// negative value stays negative.
    /// </summary>
    static float Angle(int v) => v % 36000 * MathF.PI / 18000;

    /// <summary>The ground height under a point, from the script host's terrain.</summary>
    float Ground(Vector3 p) => _ground(p.X, p.Z);

    // A height above the ground, never less than half a unit above it.
    Vector3 AtHeight(Vector3 p, int h)
    {
        float g = Ground(p);
        // The height is in hundredths of a unit, so h = 250 puts the eye 2.5 above the ground. Any
        // h below 50 gives 0.5.
        p.Y = MathF.Max(g + h / 100f, g + 0.5f);
        return p;
    }

    // A camera never goes underground, whether it is asked to or is following an object that drove there.
    Vector3 Clamp(Vector3 p)
    {
        p.Y = MathF.Max(p.Y, Ground(p) + 0.5f);
        return p;
    }

    public Vector3 Eye { get; private set; }
    public Vector3? LookAt { get; private set; }
    public Rows? Basis { get; private set; }

    // The placement before the last Update.
    public Vector3 PrevEye { get; private set; }
    public Vector3? PrevLookAt { get; private set; }

    // The next frame is a new view rather than a continuation of this one: a new placing, or a frame after
    // the camera was inactive.
    bool _cut = true;

    public void Update(float dt)
    {
        if (!Active) { _cut = true; return; }
        // Takes the last frame's placement before Place overwrites it. LookAt and Basis are
        // cleared so an op that sets neither leaves none.
        PrevEye = Eye;
        PrevLookAt = LookAt;
        LookAt = null;
        Basis = null;
        try
        {
            Place(dt);
        }
        finally
        {
            // In finally, so a cut is consumed even when Place throws.
            EndUpdate();
        }
    }

    void Place(float dt)
    {
        switch (_op)
        {
            case HeldOp:
                LookAt = _heldLook;
                Basis = _heldBasis;
                return;
            case "camobjobj":
                // camObjObj: the eye rides at a point in the first object's frame and looks at another object.
                if (O(0) is not { } subject) return;
                _arrived = false;
                Eye = Clamp(subject.Position + subject.Rot.ToWorld(new Vector3(A(1), A(2), A(3)) / 100f));
                LookAt = O(4)?.Position;
                return;
            case "camobjdir":
                // camObjDir: the camera rides with the object at a point in its own frame, faces the same way,
                // and the script adds the three angles on top.
                if (O(0) is not { } o) return;
                _arrived = false;
                Eye = Clamp(o.Position + o.Rot.ToWorld(new Vector3(A(1), A(2), A(3)) / 100f));
                // The script's angles are applied on top of the object's own orientation. They are
                // passed in the order 4, 6, 5.
                Basis = Rows.Concat(Rows.Euler(Angle(A(4)), Angle(A(6)), Angle(A(5))), o.Rot);
                return;
            case "camposobj":
                FollowPath(dt, 0, A(1), O(2));
                return;
            case "camposdir":
                // camPosDir: a fixed eye at the path's first point, at a height above the ground, with the
                // three angles.
                _arrived = false;
                if (_path is { Count: > 0 }) Eye = AtHeight(_path[0], A(1));
                Basis = Rows.Euler(Angle(A(2)), Angle(A(4)), Angle(A(3)));
                return;
            case "camtransobj":
                FollowPath(dt, A(2) / 100f, A(1), O(3));
                return;
            case "camtransdir":
                FollowPath(dt, A(2) / 100f, A(1), null);
                Basis = Rows.Euler(Angle(A(3)), Angle(A(5)), Angle(A(4)));
                return;
            case "camf12":
                // camF12: the eye stays behind the first object, raised, looking past it toward the second.
                // It is recomputed every frame. Distance and height are in hundredths.
                if (O(0) is { } anchor && O(1) is { } aim)
                {
                    _arrived = false;
                    (Eye, LookAt) = F12(anchor.Position, aim.Position, A(2) / 100f, A(3) / 100f);
                }
                return;
        }
    }

    /// <summary>
    /// Returns an eye and a point 100 units along the view direction from it, not the aim object's
    /// position.
    /// </summary>
    internal (Vector3 Eye, Vector3 LookAt) F12(Vector3 a, Vector3 b, float dist, float h)
    {
        // Aims 2 units above the second object. On a zero gap the direction falls back to +Z so
        // the division below stays finite.
        Vector3 dir = b - a + new Vector3(0, 2, 0);
        float r = dir.Length();
        if (r < 1e-6f) dir = new Vector3(0, 0, 1);
        Vector3 u = dir / MathF.Max(r, 1e-6f);
        float near = 1f / MathF.Max(r, 1e-6f);
        // Closer than about 33 units the view tilts down, the more the closer, by at most 30 degrees.
        if (near > 0.03f)
        {
            // The tilt is five times the amount by which 1/r exceeds 0.03, in radians, capped at
            // pi/6. For example, r = 10 gives 1/r = 0.1 and a tilt of 0.35 rad, about 20 degrees.
            float g = MathF.Min((near - 0.03f) * 5f, 0.523598795520394f);
            float rxz = MathF.Sqrt(u.X * u.X + u.Z * u.Z);
            if (rxz > 1e-6f)
            {
                float pitch = MathF.Atan2(u.Y, rxz) - g;
                // Keeps the horizontal heading and replaces only the pitch. A straight-up
                // direction (rxz near 0) is left untilted.
                u = new Vector3(u.X / rxz * MathF.Cos(pitch), MathF.Sin(pitch), u.Z / rxz * MathF.Cos(pitch));
            }
        }
        Vector3 eye = Clamp(a + new Vector3(0, h, 0) - u * dist);
        return (eye, eye + u * 100f);
    }

    void EndUpdate()
    {
        if (_cut)
        {
            // After a cut the previous placement equals the new one, so nothing blends across the
            // jump.
            PrevEye = Eye;
            PrevLookAt = LookAt;
            _cut = false;
        }
    }

    // camPosObj/camTransObj/camTransDir: a flat point moves along the path segment by segment, and the
    // camera chases it.
    void FollowPath(float dt, float speed, int h, Entity? at)
    {
        if (_path is not { Count: > 0 } path) return;
        if (!SamePath(_onPath, path))
        {
            // On a new path the chase point starts exactly on the first point, with no glide in.
            Segment(path, 0, 0);
            _cam = _target;
            _onPath = path;
        }
        // The advance along the segment's parameter this frame.
        double step = dt * speed * _invLen;
        // The segment change is tested before this frame's advance, so an overshoot shows for one
        // frame before the next segment takes it.
        if (_t > 1)
        {
            // The last segment runs from point Count-2 to Count-1, so passing its end finishes the
            // path.
            if (path.Count <= _seg + 2)
            {
                _onPath = null;
                _arrived = true;
                // On arrival the look-at stays where the last frame had it.
                LookAt = PrevLookAt;
                return;
            }
            // Keeps the fractional overshoot as the start parameter on the next segment. For
            // example, _t = 1.3 carries 0.3, and _t = 1.7 gives -0.3 + 1 = 0.7.
            double fract = _t - System.Math.Round(_t);
            if (fract < 0) fract++;
            Segment(path, (float)fract, _seg + 1);
        }
        _arrived = false;
        // The eye is placed from the chase point before it moves this frame, so it trails the
        // chase by one frame.
        Eye = AtHeight(new Vector3(_cam.X, 0, _cam.Y), h);
        LookAt = at?.Position;
        // The camera chases the flat point separately in each horizontal coordinate, three tenths of the
        // remaining gap per frame, and stops once within 0.005 of it.
        if (MathF.Abs(_target.X - _cam.X) >= 0.005f) _cam.X += 0.3f * (_target.X - _cam.X);
        if (MathF.Abs(_target.Y - _cam.Y) >= 0.005f) _cam.Y += 0.3f * (_target.Y - _cam.Y);
        _t += step;
        _target += _dir * (float)step;
    }

    // Starts the segment from point seg to the next one, clamped at the end, at parameter t.
    void Segment(IReadOnlyList<Vector3> p, float t, int seg)
    {
        _seg = seg;
        var a = p[System.Math.Min(seg, p.Count - 1)];
        var b = p[System.Math.Min(seg + 1, p.Count - 1)];
        _dir = new(b.X - a.X, b.Z - a.Z);
        _t = t;
        _target = new Vector2(a.X, a.Z) + _dir * t;
        // One reciprocal square root per segment, not every frame a camera is active.
        float l2 = _dir.LengthSquared();
        _invLen = l2 > 0 ? 1f / MathF.Sqrt(l2) : 0;
    }

    static bool SameObjects(Entity[] a, Entity[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    // A path rebuilt with the same length and ends counts as the same path, so the chase does not restart.
    static bool SamePath(IReadOnlyList<Vector3>? a, IReadOnlyList<Vector3> b) =>
        ReferenceEquals(a, b) || a is not null && a.Count == b.Count && a.Count > 0
        && a[0] == b[0] && a[^1] == b[^1];

    internal static void AuditFields(SaveAudit a) => a.For<ScriptCamera>()
        .Saved("_op", "_a", "_o", "_path", "_arrived", "_onPath", "_seg", "_t", "_invLen", "_target", "_dir",
               "_cam", "Depth", "Eye", "LookAt", "Basis", "PrevEye", "PrevLookAt", "_cut", "_stack", "_heldLook",
               "_heldBasis")
        .Structural(why: "the terrain's height, linked by the script host", "_ground")
        .Transient(why: "a network client's mirror says whether the view is the player's own scene, every frame",
            "Personal")
        .Transient(why: "the host's log", "Log");

    internal void Save(SaveWriter w)
    {
        // The field order here must match Load exactly. The format carries no names.
        w.Str(_op);
        w.Ints(_a);
        w.VarU((uint)_o.Length);
        foreach (var e in _o) w.Ent(e);
        w.Path(_path);
        w.Bool(_arrived);
        w.Path(_onPath);
        w.Int(_seg);
        w.F64(_t);
        w.F64(_invLen);
        w.V2(_target);
        w.V2(_dir);
        w.V2(_cam);
        w.Int(Depth);
        w.V3(Eye);
        w.NV3(LookAt);
        w.NRows(Basis);
        w.V3(PrevEye);
        w.NV3(PrevLookAt);
        w.Bool(_cut);
        w.VarU((uint)_stack.Count);
        foreach (var (held, e, l, bs) in _stack)
        {
            w.Bool(held);
            w.V3(e);
            w.NV3(l);
            w.NRows(bs);
        }
        w.NV3(_heldLook);
        w.NRows(_heldBasis);
    }

    internal void Load(SaveReader r)
    {
        _op = r.Str() ?? "";
        _a = r.Ints();
        _o = new Entity[r.Count()];
        for (int i = 0; i < _o.Length; i++) _o[i] = r.Ent();
        _path = r.Path();
        _arrived = r.Bool();
        _onPath = r.Path();
        _seg = r.Int();
        _t = r.F64();
        _invLen = r.F64();
        _target = r.V2();
        _dir = r.V2();
        _cam = r.V2();
        Depth = r.Int();
        Eye = r.V3();
        LookAt = r.NV3();
        Basis = r.NRows();
        PrevEye = r.V3();
        PrevLookAt = r.NV3();
        _cut = r.Bool();
        _stack.Clear();
        // Each entry is read in Save's order: active flag, eye, look-at, basis.
        for (int n = r.Count(); n > 0; n--) _stack.Add((r.Bool(), r.V3(), r.NV3(), r.NRows()));
        _heldLook = r.NV3();
        _heldBasis = r.NRows();
    }
}
