namespace I76.Sim.Session;

using Math = System.Math;

using System.Numerics;
using I76.Sim.Vehicles;

/// <summary>
/// Driver-assist layer for keyboard steering: eases the held steer key into an analog steer
/// fraction, adds a countersteer term against the slip angle, and limits the steering lock by the
/// grip and lateral-force allotment of the car's current motion.
/// </summary>
public sealed class KeyStick
{
    /// <summary>0.25 — the lowest steering authority left once a limit applies.</summary>
    public const float MinHold = 0.25f;

    /// <summary>Time constants, countersteer gain and limit settings of the assist.</summary>
    public sealed record Assist(
      float SteerTau, float CentreTau,
      float CsGain, float CsLimit, float GripLimit, float LimitHold, float LimitLift,
      bool CsSlidingOnly = true, float LatCap = 0f);
    readonly Assist _a = Default;
    float _eased, _heldFor, _throttle;
    int _heldKey;
    DriverState _ramp;
    const CarButtons DriveKeys = CarButtons.ThrottleUp | CarButtons.ThrottleDown
      | CarButtons.SteerLeft | CarButtons.SteerRight;
    public static readonly Assist Default = new(
      SteerTau: 0.2f, CentreTau: 0.05f,
      CsGain: 2f, CsLimit: 1f, GripLimit: 0.98f, LimitHold: 0.6f, LimitLift: 0.3f, CsSlidingOnly: true, LatCap: 25f);

    public readonly record struct Motion(
      float ForwardSpeed, float Slip, float BlendLock = 0f, float Pull = 0f,
      bool Sliding = true, float LatPerLock = 0f);
    /// <summary>
    /// Every value except "original", ignoring case and surrounding space, turns the assist on, and
    /// so does null.
    /// </summary>
    public static bool AssistedFromKeyboardSteering(string? word) => !string.Equals(word?.Trim(),
      "original", StringComparison.OrdinalIgnoreCase);

    /// <summary>The <see cref="Motion"/> of a vehicle, using the ground's grip under it.</summary>
    public static Motion MotionOf(Vehicle v, I76.Sim.Terrain.IGround? ground)
      => MotionOf(v, ground is null ? float.NaN : SurfaceGrip(v, ground));

    /// <summary>The grip of the surface under <paramref name="v"/>; zero when the vehicle is flagged
    /// <see cref="VehicleFlags.NoGripOnLowSurface"/> and the grip is above 0.2.</summary>
    public static float SurfaceGrip(Vehicle v, I76.Sim.Terrain.IGround ground)
    {
        float raw = ground.Surface(v.Surface).Grip;
        // This flag drops grip to zero on surfaces whose grip is above 0.2.
        return raw > 0.2f && (v.Flags & VehicleFlags.NoGripOnLowSurface) != 0 ? 0f : raw;
    }

    /// <summary>The <see cref="Motion"/> of a vehicle; without a surface grip no blend lock is given.</summary>
    public static Motion MotionOf(Vehicle v, float surfaceGrip = float.NaN)
    {
        float forward = Vector3.Dot(v.Vel, v.Rot.Forward);
        float lateral = -Vector3.Dot(v.Vel, v.Rot.Right);
        float blend = float.IsNaN(surfaceGrip) ? 0f : BlendLock(v, forward, surfaceGrip);
        float latPerLock = LatPerLock(v, forward);
        float pull = v.FrontLeft.Blown == v.FrontRight.Blown ? 0f : v.FrontLeft.Blown ? 0.3f : -0.3f;
        bool sliding = (v.Flags & VehicleFlags.Sliding) != 0;
        // Below 1 unit of speed the slip angle is too noisy to use, so it is reported as zero.
        if (forward * forward + lateral * lateral < 1f)
            return new Motion(forward, 0f, blend, pull, sliding, latPerLock);
        float slip = MathF.Atan2(lateral, MathF.Abs(forward));
        // Slip is mirrored when reversing, so countersteer keeps the right sign going backwards.
        return new Motion(forward, forward < 0f ? -slip : slip, blend, pull, sliding, latPerLock);
    }

    /// <summary>Lateral force per unit of steering lock: speed² · steer gain, capped by the wheels' grip.</summary>
    public static float LatPerLock(Vehicle v, float forwardSpeed)
    {
        float grip = v.RearRight.Grip + v.RearLeft.Grip + v.FrontRight.Grip + v.FrontLeft.Grip;
        return MathF.Min(forwardSpeed * forwardSpeed * v.P.SteerGain, grip * 7.84f);
    }

    /// <summary>The share of the steering lock the load-based grip allows; infinite when the car
    /// produces almost no lateral force.</summary>
    public static float BlendLock(Vehicle v, float forwardSpeed, float surfaceGrip)
    {
        float grip = v.RearRight.Grip + v.RearLeft.Grip + v.FrontRight.Grip + v.FrontLeft.Grip;
        float loadGrip = v.NormalLoad * v.P.ChassisGrip * surfaceGrip * grip * MinHold;
        float cap = (v.Flags & VehicleFlags.LoadBasedCornering) == 0 ? grip * 7.84f : loadGrip;
        float lateral = MathF.Min(forwardSpeed * forwardSpeed * v.P.SteerGain, cap);
        // With a cap of 10 and a load grip of 5 this gives 0.5, meaning half lock; near-zero
        // lateral force means no limit.
        return lateral > 0.001f ? loadGrip / lateral : float.PositiveInfinity;
    }

    public float Steer { get; private set; }
    public float LastRamp { get; private set; }
    public float LastCountersteer { get; private set; }
    public float LastLimit { get; private set; }
    public void Reset()
    {
        Steer = _eased = _heldFor = 0f;
        _heldKey = 0;
        _throttle = 0f;
        _ramp = default;
    }

    public CarInput Apply(CarInput input, float dt, float? timeBasedTick, Motion m = default)
    {
        bool sl = input.Has(CarButtons.SteerLeft), sr = input.Has(CarButtons.SteerRight);
        // Left wins when both steer keys are held; the sign is +1 for left.
        int center = sl ? 1 : sr ? -1 : 0;
        bool keys = (input.Buttons & (CarButtons.ThrottleUp | CarButtons.ThrottleDown
          | CarButtons.SteerLeft | CarButtons.SteerRight)) != 0;
        // An analog stick with no drive keys clears the keyboard state so a later key press starts
        // from rest.
        if (!keys && input.Has(CarButtons.Analog))
        {
            // analog stick without drive keys: pass it through and remember its throttle
            Reset();
            _throttle = input.Throttle / 32767f;
            return input;
        }
        // Hold time only builds while the same key stays held; switching keys restarts it at dt,
        // and releasing clears it.
        _heldFor = center != 0 && center == _heldKey ? _heldFor + dt : center != 0 ? dt : 0f;
        _heldKey = center;
        // Exponential easing toward the held key, with a slow time constant while a key is held
        // and a fast one when returning to centre; the 1e-4 floor keeps a zero tau from dividing
        // by zero.
        _eased += (center - _eased) * (1f - MathF.Exp(-dt / MathF.Max(center != 0 ? _a.SteerTau : _a.CentreTau, 1e-4f)));
        if (center == 0 && MathF.Abs(_eased) < 1e-3f) _eased = 0f; // settle
        // Countersteer follows the slip angle, scaled by CsGain and clamped to ±CsLimit; with
        // CsSlidingOnly it is zero unless the car is flagged sliding.
        float cs = Math.Clamp((_a.CsSlidingOnly && !m.Sliding ? 0f : m.Slip) * _a.CsGain, -_a.CsLimit, _a.CsLimit);
        float combined = _eased;
        LastLimit = float.NaN;
        float limit = 1f;
        if (_a.GripLimit > 0f && m.BlendLock > 0f)
            limit = Math.Min(limit, _a.GripLimit * m.BlendLock);
        if (_a.LatCap > 0f && m.LatPerLock > 0f)
            limit = Math.Min(limit, _a.LatCap / m.LatPerLock);
        if (limit < 1f)
        {
            // Even under a tight limit at least MinHold of the lock stays available, so the car
            // can still turn.
            float steerAuthority = Math.Clamp(limit, MinHold, 1f);
            float opposite = Math.Clamp(steerAuthority - m.Pull, MinHold, 1f);
            float normal = Math.Clamp(steerAuthority + m.Pull, MinHold, 1f);
            float lift = _heldFor > _a.LimitHold
              ? (_a.LimitLift > 0f ? Math.Min(1f, (_heldFor - _a.LimitHold) / _a.LimitLift) : 1f)
              : 0f;
            opposite += (1f - opposite) * lift;
            normal += (1f - normal) * lift;
            // The clamp is asymmetric: pull from a single blown front tyre widens one side and
            // narrows the other, and holding the key past LimitHold lifts both sides linearly to
            // full lock over LimitLift seconds.
            combined = Math.Clamp(combined, -normal, opposite);
            LastLimit = combined >= 0f ? opposite : normal;
        }
        LastRamp = combined;
        LastCountersteer = cs;
        Steer = Math.Clamp(cs + combined, -1f, 1f);
        // Anything smaller than half a wire step would round to zero anyway; forcing it keeps the
        // "nothing to send" test below exact.
        if (Math.Abs(Steer) < 0.5f / 32767f) Steer = 0f;  // rounds to zero on the wire
        if (!keys)
        {
            // No drive key held: only a remaining countersteer is sent, with neutral throttle.
            _ramp = default;
            _throttle = 0f;
            if (Steer == 0f) return input;                // nothing to say; keep the usual auto-centre
            input.Buttons |= CarButtons.Analog;
            input.Steer = Wire(Steer);
            input.Throttle = 0;
            return input;
        }
        // holding a drive key: the steer is taken, combined with the countersteer
        var resolved = input;
        // the steering is settled above; the ramp only works out the throttle
        resolved.Buttons &= ~(CarButtons.SteerLeft | CarButtons.SteerRight | CarButtons.TimeBased);
        float ignored = 0f;
        KeyRamp.Apply(ref _ramp, resolved, dt, timeBasedTick, ref _throttle, ref ignored);
        input.Buttons |= CarButtons.Analog;
        input.Steer = Wire(Steer);
        input.Throttle = Wire(_throttle);
        return input;
    }

    /// <summary>
    /// Maps [-1,1] onto the signed 16-bit axis, for example 0.5 → 16384.
    /// </summary>
    static short Wire(float x) => (short)MathF.Round(Math.Clamp(x, -1f, 1f) * 32767f);
}
