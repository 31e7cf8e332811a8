using System;
using System.Globalization;
using Godot;
using I76.Game.Sim;
using I76.Sim.Views;

namespace I76.Game.Camera;

// The Interstate '76 driving view -- CarModel\GameRule_\Camera \Mounts\Track\Zoom.scr, zoom level 0
// (chase), the only level Track\ enables.
public partial class ChaseCamera : Godot.Camera3D
{
    // Mouse look (001222E4).
    private const float StickYawRate = 180f;
    private const float StickPitchRate = 90f;
    private bool _orbiting;    // carry on the death orbit while this view is off

    // Zoom: the eye's distance scales with the zoom factor. Both default to the scr's values.
    private const float DefaultPitch = MathF.PI / 6f;   // zoom.scr XAngle 30 deg
    private const float DefaultZoom = 3f;                // zoom.scr ZoomX/Y
    private float _yawT, _pitchT = DefaultPitch, _zoomT = DefaultZoom;       // targets: the keys move these
    private float _zoom = DefaultZoom;          // eased: the camera chases it (012FB71C)
    private float _heading = float.NaN;          // the smoothed car yaw, never spun (0131CCBA)
    private int _epoch = MouseCamera.ZoomEpoch;  // the wheel setting (0134A86C)
    private float _wheel = MouseCamera.ZoomOf(ViewZoom.Kind.Tracking); // the wheel value the eye chases (012FB720)

    private readonly DeathOrbit _death = new();
    private readonly ChaseOrbit _orbit = new() { Pitch = DefaultPitch };
    public Godot.Node3D Target { get; set; }
    public Vector3 LocalCentre { get; set; } = new(0f, 0.7f, 0f);   // the body-local eye point (136E584)
    public float Radius { get; set; } = 2.5f;                        // 136659C
    public Func<bool> Orbit { get; set; }                            // the death-orbit predicate
    // The terrain under a point; the eye is lifted to ride the surface.
    public Func<float, float, float> Ground { get; set; }
    public (float P, float Y, float Ep)? Fixed { get; set; }         // the rear-view mirror's mount

    public ChaseCamera()
    {
        Fov = 73.74f;
        // Start-up overrides for the chase yaw (degrees) and distance.
        if (float.TryParse(System.Environment.GetEnvironmentVariable("I76_CHASE_YAW"), NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw))
            _orbit.Yaw = _yawT = Mathf.DegToRad(yaw);
        if (float.TryParse(System.Environment.GetEnvironmentVariable("I76_CHASE_ZOOM"), NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom))
            _zoomT = _zoom = Math.Clamp(zoom, 1f, 10f);
    }

    // The game's display conversion: our model is built x-negated and handedness-flipped (SimModel), so
    // a model vector, in '76's frame, lands in the world as (x, y, -z).
    private static Vector3 Game(Vector3 g) => new(g.X, g.Y, -g.Z);

    // ---- the viewpoint, captured whole ----
    // The camera's eased fields and its heading smoother, in the order below. They are the game frame's
    // small memory -- SaveState/LoadState are a checkpoint's and a rewind's eye of them.
    public float[] SaveState() => new[] { _pitchT, _yawT, _zoomT, _orbit.Pitch, _orbit.Yaw, _zoom, _heading, _death.Yaw, _orbiting ? 1f : 0f };

    // Restore the captured fields, then reset the orbit's ease.
    public void LoadState(float[] s)
    {
        // A shorter array is ignored whole, so no field is restored from a partial state.
        if (s.Length < 9) return;
        _pitchT = s[0]; _yawT = s[1]; _zoomT = s[2];
        _orbit.Pitch = s[3]; _orbit.Yaw = s[4];
        _zoom = s[5]; _heading = s[6]; _death.Yaw = s[7];
        _orbiting = s[8] != 0f;
        _orbit.Reset();
    }

    public override void _Process(double delta)
    {
        if (Target is null) return;

        var t = Target.GlobalTransform;
        var centreG = t * LocalCentre;
        // The clamp keeps a stalled or zero frame from freezing or overshooting the eases.
        var dt = Math.Clamp((float)delta, 0.001f, 0.2f);

        if (Orbit?.Invoke() == true) { DeathOrbit(t, centreG, dt); return; }
        // Any frame outside the orbit clears the flag, so the next death starts a fresh orbit.
        _orbiting = false;

        var flying = Current;

        // The chase view's four keys accumulate into targets; the eye chases them (ChaseOrbit).
        // Track\ only enables ToZoomLevel 0, so this is the only view wanted.
        if (Fixed is null && flying)
        {
            if (Controls.Down("track_yaw_minus")) _yawT -= Mathf.DegToRad(StickPitchRate) * dt;
            if (Controls.Down("track_yaw_plus")) _yawT += Mathf.DegToRad(StickPitchRate) * dt;
            if (Controls.Down("track_pitch_plus")) _pitchT += Mathf.DegToRad(45f) * dt;
            if (Controls.Down("track_pitch_minus")) _pitchT -= Mathf.DegToRad(45f) * dt;

            // The right stick and the pointer, turned as one (001222E4 / 001EF670).
            var (lx, ly) = Controls.CameraAxes;
            var (mx, my) = MouseCamera.Take();
            _orbit.Move(lx * Mathf.DegToRad(StickYawRate) * dt, ly * Mathf.DegToRad(StickPitchRate) * dt,
                        mx, my, dt, MouseCamera.ReturnBehind);
        }
        else
        {
            // The pointer's motion is drained unless the cockpit view owns it; the orbit is reset.
            if (!MouseCamera.CockpitActive) MouseCamera.Take();
            _orbit.Reset();
        }
        if (flying && Controls.Down("track_distance_plus")) _zoomT += 2f * dt;
        if (flying && Controls.Down("track_distance_minus")) _zoomT -= 2f * dt;
        // The chase reset.
        if (flying && Controls.Down("zoom_factor_reset"))
        {
            _yawT = 0f; _pitchT = DefaultPitch; _zoomT = DefaultZoom;
            MouseCamera.ResetZoom(ViewZoom.Kind.Tracking);
            _orbit.Reset();
        }

        // Pitch stays between 1 degree and straight down, and zoom between 1 and 10, the same
        // range the start-up override uses.
        _pitchT = Math.Clamp(_pitchT, MathF.PI / 180f, MathF.PI / 2);
        _zoomT = Math.Clamp(_zoomT, 1f, 10f);

        var step = dt * 2f;
        _zoom = Approach(_zoom, _zoomT, step);
        _orbit.Ease(_pitchT, _yawT, dt);

        // A new wheel setting jumps the wheel value straight to its new setting rather than easing
        // toward it, and drops the orbit's ease.
        if (_epoch != MouseCamera.ZoomEpoch)
        {
            _epoch = MouseCamera.ZoomEpoch;
            _wheel = MouseCamera.ZoomOf(ViewZoom.Kind.Tracking);
            _orbit.Reset();
        }
        // The wheel's own ease, the same at every frame rate.
        _wheel = ChaseZoom.Ease(_wheel, MouseCamera.ZoomOf(ViewZoom.Kind.Tracking), dt, 9f);

        Fov = ViewFov.Main;

        var (pitch, yaw) = _orbit.View;
        // The mirror's mount overrides the eased angles and writes them back into the orbit, so
        // leaving the mirror resumes from there.
        if (Fixed is { } pyF) { _orbit.Pitch = pyF.P; _orbit.Yaw = pyF.Y; (pitch, yaw) = (pyF.P, pyF.Y); }
        // The heading is eased toward where the car is pointed, so a hairpin's 180 degree slew swings
        // around the car instead of spinning the whole frame at once (0131CCBA). The slew wraps the
        // shortest way, so a turn is a turn.
        var fwd = Game(-t.Basis.Z);
        // A car pointed nearly straight up has no usable heading, so the last one is kept; NaN
        // means none has been seen yet, and the first usable yaw is taken whole.
        if (fwd.X * fwd.X + fwd.Z * fwd.Z >= 0.001f)   // straight up: no heading
        {
            var p = MathF.Atan2(fwd.X, fwd.Z);   // the game-frame yaw of the course (005DE4BA)
            _heading = float.IsNaN(_heading)
                ? p
                : _heading + Mathf.Wrap(p - _heading, -MathF.PI, MathF.PI) * MathF.Min(dt + dt, 1f);
        }
        // Falls back to 0 so the sines below never see NaN when the first frames give no heading.
        if (float.IsNaN(_heading)) _heading = 0f;

        var (sp, cp) = MathF.SinCos(pitch);          // the eased pitch and yaw (012FB71C)
        var (sy, cyw) = MathF.SinCos(yaw);

        var (sh, cy) = MathF.SinCos(_heading);       // the eased heading, never spun
        var Mpitch = new Basis3(new(1f, 0f, 0f), new(0f, cp, sp), new(0f, -sp, cp));   // Rot_X(-pitch)
        var Myaw = new Basis3(new(cyw, 0f, sy), new(0f, 1f, 0f), new(-sy, 0f, cyw));    // Rot_Y(yaw)
        var Mhead = new Basis3(new(cy, 0f, -sh), new(0f, 1f, 0f), new(sh, 0f, cy));     // Rot_Y(heading)

        // The rows give the view's frame: R2 is the direction the eye looks along and R1 its up,
        // both used below to place and aim the eye.
        var R = Mpitch * Myaw * Mhead;                // the orbit, whole (Track_First, 002B17F2)

        // The zoom's pull-out, capped at 150 m; the eye is kept above the terrain.
        var dist = MathF.Min(_zoom * Radius * _wheel, 150f);
        var aim = Game(centreG) + (Fixed is { } fy ? new Vector3(0f, fy.Ep, 0f) : Vector3.Zero);
        // The eye sits back along the view axis from the aim point, so a steep pitch lifts it and
        // a shallow one pulls it level.
        var pos = aim - R.R2 * dist;                  // the whole angle, straight any tilt (Track_First, 002B15FB)
        var gy = Ground?.Invoke(pos.X, pos.Z) ?? float.NegativeInfinity;
        // Lifts the eye only when it sits within 0.6 m of the ground, and then to exactly 0.6 m
        // above it, so a point just clear of the surface is left where it is. With no Ground the
        // floor is negative infinity and nothing is lifted.
        if (pos.Y - 0.1f < gy + 0.5f) pos.Y = gy + 0.6f;

        Position = Game(pos);
        LookAt(Position + Game(R.R2), Game(R.R1));   // the orbit's axis
    }

    private void DeathOrbit(Transform3D t, Vector3 centreG, float dt)
    {
        var step = 1f - Mathf.Exp(-6f * dt);     // damping, not a 31 ms gate (Camera_Where, 0131CB89)
        // The orbit starts from the camera's current bearing to the car, so the swing begins where
        // the chase view left off.
        if (!_orbiting)
        {
            var v = Position - t.Origin;
            _death.Start(Mathf.Atan2(v.X, v.Z));
            _orbiting = true;
        }
        _death.Advance(dt, SimClock.Tick);
        var dist = MathF.Min(_zoom * Radius, 150f);
        var off = Position - centreG;
        // Eases toward 1.3 times the chase distance out and 0.6 times it up, half the damping step
        // per frame.
        var horiz = Mathf.Lerp(new Vector2(off.X, off.Z).Length(), dist * 1.3f, step * 0.5f);
        var spanY = Mathf.Lerp(off.Y, dist * 0.6f, step * 0.5f);
        Position = centreG + new Vector3(Mathf.Sin(_death.Yaw) * horiz, spanY, Mathf.Cos(_death.Yaw) * horiz);
        LookAt(centreG, Vector3.Up);
    }

    private static float Approach(float cur, float want, float f)
        => f is >= 0f and <= 0.95f && MathF.Abs(want - cur) >= 0.005f ? cur + (want - cur) * f : want;

    // A 3x3 matrix by rows.
    private readonly record struct Basis3(Vector3 R0, Vector3 R1, Vector3 R2)
    {
        private static Vector3 Row(Vector3 r, Basis3 b) => r.X * b.R0 + r.Y * b.R1 + r.Z * b.R2;

        public static Basis3 operator *(Basis3 a, Basis3 b) => new(Row(a.R0, b), Row(a.R1, b), Row(a.R2, b));
    }
}
