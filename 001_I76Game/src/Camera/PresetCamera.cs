using System;
using Godot;
using I76.Sim.Views;

namespace I76.Game.Camera;

/// <summary>Preset views that follow a car: Orbit eases toward the head pose behind the car,
/// Side and SideBack sit rigidly beside it, and Overhead looks straight down from a height the
/// player zooms in whole simulation steps.</summary>
public partial class PresetCamera : Godot.Camera3D
{
    public enum View { Orbit, Side, SideBack, Overhead }

    public View Mode { get; set; }
    /// <summary>The car's centre offset in its own body space.</summary>
    public Vector3 LocalCentre { get; set; } = new(0, 0.7f, 0);
    public float Radius { get; set; } = 2.5f;

    /// <summary>Car node this camera follows each frame.</summary>
    public Node3D Target { get; set; }
    public Func<float, float, float> Ground { get; set; }
    /// <summary>The head pose as (yaw, pitch, roll) in radians.</summary>
    public Func<(float x, float y, float z)> Head { get; set; }

    private readonly OverviewZoom _zoom = new();
    /// <summary>
    /// Each wheel zoom starts at its current shared value, so a fresh camera doesn't ease in from
    /// elsewhere.
    /// </summary>
    private float _wheelSide = MouseCamera.ZoomOf(ViewZoom.Kind.Side);
    private float _wheelBumper = MouseCamera.ZoomOf(ViewZoom.Kind.Bumper);
    private float _wheelOver = MouseCamera.ZoomOf(ViewZoom.Kind.Overview);
    private int _epoch = MouseCamera.ZoomEpoch;
    private float _yaw, _pitch, _roll;
    private float _zoomAcc;                         // overhead zoom: time not yet spent in SimClock steps
    /// <summary>
    /// A 4:3 aspect ratio, used to turn the 60° half-angle into the Orbit field of view.
    /// </summary>
    private const float Four3 = 3f / 4f;

    public PresetCamera()
    {
        Near = 0.25f;
        Far = 20000f;
        Fov = 73.74f;
    }

    /// <summary>Switches to <paramref name="mode"/>; Orbit starts from the current head pose.</summary>
    public void Start(View mode)
    {
        Mode = mode;
        if (mode == View.Overhead) { _zoom.Reset(); _zoomAcc = 0f; }
        // Orbit takes a narrower field of view from the 60° half-angle: 2·atan(tan 60° × 0.75) ≈
        // 104.9°.
        Fov = mode == View.Orbit
            ? Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(Mathf.DegToRad(60f)) * Four3))
            : ViewFov.Main;
        if (mode == View.Orbit && Head?.Invoke() is { } head) (_yaw, _pitch, _roll) = head;
        else _yaw = _pitch = _roll = 0;
    }

    /// <summary>
    /// Flips Z between the game's axes and Godot's, where forward is -Z.
    /// </summary>
    private static Vector3 Game(Vector3 g) => new(g.X, g.Y, -g.Z);

    public override void _Process(double delta)
    {
        if (Target == null) return;
        // The clamp keeps a stalled or zero frame from freezing or overshooting the eased values;
        // 0.2 s at most.
        float dt = Math.Clamp((float)delta, 0.001f, 0.2f);
        if (Mode != View.Orbit) Fov = ViewFov.Main;
        Transform3D t = Target.GlobalTransform;

        // Re-read the wheel defaults whenever the zoom epoch moves.
        if (_epoch != MouseCamera.ZoomEpoch)
        {
            _epoch = MouseCamera.ZoomEpoch;
            _wheelSide = MouseCamera.ZoomOf(ViewZoom.Kind.Side);
            _wheelBumper = MouseCamera.ZoomOf(ViewZoom.Kind.Bumper);
            _wheelOver = MouseCamera.ZoomOf(ViewZoom.Kind.Overview);
        }
        // Each zoom eases toward its current wheel value, so it never jumps.
        _wheelSide = ChaseZoom.Ease(_wheelSide, MouseCamera.ZoomOf(ViewZoom.Kind.Side), dt, 9f);
        _wheelBumper = ChaseZoom.Ease(_wheelBumper, MouseCamera.ZoomOf(ViewZoom.Kind.Bumper), dt, 9f);
        _wheelOver = ChaseZoom.Ease(_wheelOver, MouseCamera.ZoomOf(ViewZoom.Kind.Overview), dt, 9f);

        if (Current && Controls.Down("zoom_factor_reset")) switch (Mode)
        {
            case View.Orbit: MouseCamera.ResetZoom(ViewZoom.Kind.Bumper); break;
            case View.Overhead: MouseCamera.ResetZoom(ViewZoom.Kind.Overview); break;
            // Side and SideBack share one zoom, so either resets it.
            default: MouseCamera.ResetZoom(ViewZoom.Kind.Side); break;          // the sides share
        }

        switch (Mode)
        {
            case View.Orbit:
            {
                Fov = ViewZoom.BumperFov(_wheelBumper);
                var (tx, tp, tr) = Head?.Invoke() ?? (0, 0, 0);
                // With gain dt×4, each frame closes that share of the gap; at 0.2 s it reaches
                // 0.8.
                float g = dt * 4f;
                // Wrapping the difference to ±π makes the orbit turn the short way round.
                float d = Mathf.Wrap(tx - _yaw, -Mathf.Pi, Mathf.Pi);
                if (Math.Abs(d) >= 0.005f) _yaw = Mathf.Wrap(_yaw + g * d, -2 * Mathf.Pi, 2 * Mathf.Pi);
                // Above a gain of 0.95, or within 0.005 rad, the pose snaps to the target instead
                // of easing.
                _pitch = g <= 0.95f && Math.Abs(tp - _pitch) >= 0.005f ? _pitch + g * (tp - _pitch) : tp;
                _roll = g <= 0.95f && Math.Abs(tr - _roll) >= 0.005f ? _roll + g * (tr - _roll) : tr;
                // Pitch and yaw are negated to turn the head pose's sense into Godot's rotations.
                var q = Basis.FromEuler(new Vector3(-_pitch, -_yaw, _roll), EulerOrder.Yxz);
                GlobalTransform = t * new Transform3D(q, Game(new Vector3(0, 0.7f, 3.5f)));
                break;
            }
            case View.Side:
            case View.SideBack:
            {
                bool back = Mode == View.SideBack;
                // Rigid: fixed at its station in the car's frame, with no mouse look.
                Vector3 o = new(-1.5f * _wheelSide, 0f, back ? -0.25f : 0.2f);
                Basis station = back ? new Basis(Vector3.Up, Mathf.Pi) : Basis.Identity;
                var tt = t * new Transform3D(station, LocalCentre + Game(o));
                // The ground lookup takes game-space Z, so Godot's Z is negated; with no lookup
                // there's no floor.
                float ground = Ground?.Invoke(tt.Origin.X, -tt.Origin.Z) ?? float.NegativeInfinity;
                // If the camera comes within 0.6 of the ground, it is lifted to 0.6 above it.
                if (tt.Origin.Y - 0.1f < ground + 0.5f) tt.Origin = new Vector3(tt.Origin.X, ground + 0.6f, tt.Origin.Z);
                GlobalTransform = tt;
                break;
            }
            case View.Overhead:
            {
                // clock-locked dolly: the frame time drives the shared zoom state in whole
                // SimClock steps, capped at eight so it never piles up.
                float height = Far;                          // the clipping distance
                bool plus = Controls.Down("overview_zoom_plus");
                bool minus = Controls.Down("overview_zoom_minus");
                float step = I76.Game.Sim.SimClock.Tick;
                // The cap stops a long frame from running more than eight zoom steps at once.
                _zoomAcc = Math.Min(_zoomAcc + dt, 8 * step);
                while (_zoomAcc >= step) { _zoom.Frame(plus, minus, Radius, height, step); _zoomAcc -= step; }

                Vector3 pos = t.Origin;
                // Without a ground lookup, the height is measured from the car itself.
                float ground = Ground?.Invoke(pos.X, -pos.Z) ?? pos.Y;
                GlobalTransform = new Transform3D(Basis.LookingAt(Vector3.Down, Vector3.Forward),
                    new Vector3(pos.X, ground + OverviewZoom.Scaled(_zoom.Height, _wheelOver, Radius, height), pos.Z));
                break;
            }
        }
    }
}
