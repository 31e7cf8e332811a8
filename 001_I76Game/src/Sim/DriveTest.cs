using System.Numerics;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;

namespace I76.Game.Sim;

// Derived: scripted drive-test controls (I76_TEST_STEER/CRUISE/HEADING/BRAKE).
public sealed class DriveTest
{
    private readonly List<(float Steer, int From, int To)> _steer = new();
    private float? _cruise;
    private (int From, int To)? _brake;
    private bool _heading;
    private bool _log;
    private List<Vector2>? _route;
    private int _rk = -1;
    private float _routeSpeed = 1000f; // derived: "it still drives" = mission rate-to-win
    private float? _boost;             // derived: feeds a precise speed to a heading/steer probe
    private Vector3? _startFwd;
    private float _prevHeading = float.NaN;

    /// <summary>
    /// Returns null when no test variable is set, so callers can skip the test entirely; malformed
    /// values throw from Parse.
    /// </summary>
    public static DriveTest? FromEnvironment()
    {
        var d = new DriveTest();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (Env("I76_TEST_CRUISE") is string c) d._cruise = float.Parse(c, inv);
        if (Env("I76_TEST_STEER") is string s)
            foreach (var seg in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = seg.Split('@');
                // Each segment reads "steer@from-to", e.g. "-1@100-200" steers full one way from
                // tick 100 through 200 inclusive.
                var r = p[1].Split('-');
                d._steer.Add((float.Parse(p[0], inv), int.Parse(r[0]), int.Parse(r[1])));
            }
        // Only an exact "from-to" pair enables braking; any other shape is ignored silently.
        if (Env("I76_TEST_BRAKE") is string b && b.Split('-') is [var bf, var bt])
            d._brake = (int.Parse(bf), int.Parse(bt));
        if (Env("I76_TEST_BOOST") is string bo) d._boost = float.Parse(bo, inv);
        d._heading = Env("I76_TEST_HEADING") is not null;
        d._log = Env("I76_TELEMETRY") is not null;
        // Route reads "speed;x,z x,z ..."; without exactly one ';' the route is ignored and the
        // default speed stays.
        if (Env("I76_TEST_ROUTE") is string rt && rt.Split(';') is [var rs, var rp])
        {
            d._routeSpeed = float.Parse(rs, inv);
            d._route = rp.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(','))
                .Select(p => new Vector2(float.Parse(p[0], inv), float.Parse(p[1], inv)))
                .ToList();
        }
        return d._cruise is null && d._steer.Count == 0 && d._brake is null && d._boost is null
               && !d._heading && !d._log && d._route is null ? null : d;
    }

    /// <summary>True when the test drives the car itself; a log-only test leaves the keys to the player.</summary>
    public bool Drives => _cruise is not null || _steer.Count > 0 || _brake is not null || _boost is not null
                          || _heading || _route is not null;

    public void Controls(Vehicle v, int tick)
    {
        // Captured once on the first call, flattened to the ground plane, as the heading the hold
        // steers back toward.
        _startFwd ??= v.Rot.Forward with { Y = 0 };
        // Boost applies only once the vehicle already moves above 5, and upward velocity is
        // dropped so it cannot lift off.
        if (_boost is { } boost && v.Speed > 5f)
        {
            var go = Vector3.Normalize(v.Rot.Forward with { Y = 0 });
            v.Vel = new Vector3(go.X * boost, MathF.Min(v.Vel.Y, 0f), go.Z * boost); // launched from the ground, not a ramp
        }
        if (_route is { } path) // drive _routeSpeed along the path, wires/traffic aside — the win-rate probe
        {
            var p = new Vector2((float)v.Pos.X, (float)v.Pos.Z);
            // Rewind to wherever along the route we actually are, else a loop crossing itself
            // captures us at the far branch; -1 (no lap yet) = start after the closest marker.
            if (_rk < 0) _rk = (Enumerable.Range(0, path.Count).MinBy(i => Vector2.Distance(p, path[i])) + 1) % path.Count;
            while (Vector2.Distance(p, path[_rk]) < 20f) _rk = (_rk + 1) % path.Count;
            var to = path[_rk] - p;
            var want = Wrap(MathF.Atan2(to.X, to.Y) - MathF.Atan2(v.Rot.Forward.X, v.Rot.Forward.Z));
            // A 0.03 radian dead band stops steering from flipping every tick when nearly on line;
            // positive error maps to negative steer.
            v.Steer = want > 0.03f ? -1 : want < -0.03f ? 1 : 0;
            // Hold _routeSpeed along the way: full throttle below it, full reverse above it plus 3.
            v.Throttle = v.Speed < _routeSpeed ? 0.9999f : v.Speed > _routeSpeed + 3f ? -0.9999f : 0f;
            // A route overrides cruise, brake, steer and heading entirely.
            return;
        }
        if (_cruise is { } target)
        {
            // Signed: negative speed IS the Reverse verb's reality (corpus), so regulate to the
            // magnitude ALONG the body, else a reversing cruise test reads as stationary and floors
            // it all run (the transmax probe saw exactly that).
            var signed = v.Speed * (Vector3.Dot(v.Vel, v.Rot.Forward) < 0 ? -1 : 1);
            // Gain 0.6 saturates once 1.7 off target; forward throttle stops just under 1.
            v.Throttle = Math.Clamp((target - signed) * 0.6f, -1f, 0.9999f);  // derived: simple proportional hold
        }
        // Brake runs after cruise so it wins over the cruise throttle within its tick range.
        if (_brake is { } brake && tick >= brake.From && tick <= brake.To) v.Throttle = -0.9999f;
        var steered = false;
        foreach (var (steer, from, to) in _steer)
            if (tick >= from && tick <= to) { v.Steer = steer; steered = true; }
        if (!steered && _heading)
        {
            // Hold the starting heading against any terrain-induced spin (calibration: yaw response only).
            var dot = Vector3.Dot(Vector3.Normalize(_startFwd!.Value), -v.Rot.Right);
            v.Steer = Math.Clamp(dot * 3f, -1f, 1f);
        }
        else if (!steered && _steer.Count > 0)
        {
            // Outside every steer window the wheel is centred rather than left at the last
            // segment's value.
            v.Steer = 0f;
        }
    }

    public void Log(Vehicle v, IGround ground, int tick, float dt)
    {
        if (!_log) return;
        var fwd = v.Rot.Forward;
        var heading = MathF.Atan2(fwd.X, fwd.Z);
        // First logged tick reports zero yaw rate since no previous heading exists; wrapping
        // avoids a 2π jump across ±π.
        var yawRate = float.IsNaN(_prevHeading) ? 0f : Wrap(heading - _prevHeading) / dt;
        _prevHeading = heading;
        var above = v.Pos.Y - ground.Query(v.Pos.X, v.Pos.Y, v.Pos.Z).Item1;
        var pitch = MathF.Asin(Math.Clamp(fwd.Y, -1f, 1f));
        var roll = MathF.Asin(Math.Clamp(v.Rot.Right.Y, -1f, 1f));
        var slip = Vector3.Dot(v.Vel, v.Rot.Right); // derived: lateral velocity = drift angle cue
        Godot.GD.Print(FormattableString.Invariant($"tel {tick} x {v.Pos.X:0.00} y {v.Pos.Y:0.000} z {v.Pos.Z:0.00} v {v.Speed:0.000} yawrate {yawRate:0.0000} heading {heading:0.0000} above {above:0.000} pitch {pitch:0.0000} roll {roll:0.0000} slip {slip:0.000} steer {v.Steer:0.000} thr {v.Throttle:0.000} air {((v.Flags & VehicleFlags.InAir) != 0 ? 1 : 0)} slide {((v.Flags & VehicleFlags.SideOfRoad) != 0 ? 1 : 0)} blend {((v.Flags & VehicleFlags.BlendingWithTerrain) != 0 ? 1 : 0)} vy {v.Vel.Y:0.000} gear {v.Engine.Gear} eforce {v.Engine.Force:0}"));
    }

    internal static string? Env(string n) { var v = System.Environment.GetEnvironmentVariable(n); return v is { Length: > 0 } ? v : null; }
    /// <summary>
    /// Corrects only one turn, which is enough for a difference of two angles each within ±π.
    /// </summary>
    private static float Wrap(float a) => a > MathF.PI ? a - MathF.Tau : a < -MathF.PI ? a + MathF.Tau : a;
}
