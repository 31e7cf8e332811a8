namespace I76.Sim.Views;

/// <summary>
/// Zooms the chase camera. It holds one scale on the view, which the notch
/// keys step or which eases toward a requested value.
/// </summary>
public static class ChaseZoom
{
    public const float Default = 1f;
    public const float Min = 0.35f;
    public const float Max = 2.5f;
    /// <summary>
    /// One notch scales by 1.15, so three notches in take 1 to 1/1.15³, about 0.66.
    /// </summary>
    public const float Step = 1.15f;

    /// <summary>
    /// The scale held in [<see cref="Min"/>, <see cref="Max"/>]. A non-finite
    /// value falls back to <see cref="Default"/>.
    /// </summary>
    public static float Clamp(float scale) =>
        float.IsFinite(scale) ? System.Math.Clamp(scale, Min, Max) : Default;

    /// <summary>
    /// Steps the scale by whole or fractional notches. Positive notches
    /// shrink it.
    /// </summary>
    public static float Notch(float scale, float notches) =>
        Clamp(scale * MathF.Pow(Step, -notches));

    /// <summary>
    /// A geometric ease from the current scale toward the wanted one, at the
    /// given rate per second.
    /// </summary>
    public static float Ease(float cur, float want, float dt, float rate = 9f)
    {
        // The fraction does not depend on how the frames are split. At 9 per second and dt 1/60, f
        // is about 0.139.
        float f = 1f - MathF.Exp(-rate * dt);
        // The ease works on the ratio, so zooming in and out take the same time. cur and want must
        // be positive; Clamp keeps them at 0.35 or more.
        return cur * MathF.Pow(want / cur, f);
    }
}

/// <summary>
/// An offset on the chase camera's orbit, driven by input motion. Yaw
/// accumulates and pitch is clamped. After a period without motion, both
/// settle back to zero.
/// </summary>
public sealed class MouseOrbitOffset
{
    /// <summary>Seconds without motion before the offset starts returning.</summary>
    public const float IdleSeconds = 4.5f;
    /// <summary>Exponential rate of the return, per second.</summary>
    public const float ReturnRate = 3.5f;
    /// <summary>The pitch offset's limits.</summary>
    public const float PitchDown = -0.45f;
    public const float PitchUp = 0.8f;

    private float _idle;

    public float Yaw { get; private set; }
    public float Pitch { get; private set; }

    /// <summary>Adds one motion report and restarts the idle clock. A zero
    /// report is not motion.</summary>
    public void Add(float yaw, float pitch)
    {
        // Without this return, a zero report would restart the idle clock and the offset would
        // never settle.
        if (yaw == 0f && pitch == 0f) return;
        Yaw += yaw;
        // Only pitch is clamped; yaw grows with no bound until Step folds it.
        Pitch = System.Math.Clamp(Pitch + pitch, PitchDown, PitchUp);
        _idle = 0f;
    }

    /// <summary>Advances the idle clock. Once the idle period has passed, and
    /// if <paramref name="returnBehind"/> is set, the offset settles toward
    /// zero.</summary>
    public void Step(float dt, bool returnBehind = true)
    {
        _idle += dt;
        if (!returnBehind || _idle < IdleSeconds) return;
        // Home is the nearest whole turn, so the yaw first drops its full
        // turns.
        Yaw -= MathF.Round(Yaw / MathF.Tau) * MathF.Tau;
        float f = 1f - MathF.Exp(-ReturnRate * dt);
        Yaw -= Yaw * f;
        Pitch -= Pitch * f;
        // These snaps let the offset reach exactly zero, because the exponential decay alone never
        // would.
        if (MathF.Abs(Yaw) < 1e-4f) Yaw = 0f;
        if (MathF.Abs(Pitch) < 1e-4f) Pitch = 0f;
    }

    public void Reset() { Yaw = Pitch = 0f; _idle = 0f; }

    /// <summary>Restarts the idle clock without moving the offset.</summary>
    public void Touch() => _idle = 0f;
}

/// <summary>
/// The chase camera's orbit. Pitch and yaw ease toward a target that carries
/// the stick's offset. A separately eased mouse offset is added on top.
/// </summary>
public sealed class ChaseOrbit
{
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    /// <summary>The pitch limits of the orbit: one degree to straight down.</summary>
    public const float MinPitch = 0.017453292f;
    public const float MaxPitch = MathF.PI / 2f;
    // The mouse offset's ease rate per second, capped at 0.95 of the gap per
    // tick.
    public const float MouseEase = 18f;

    private readonly MouseOrbitOffset _stick = new();
    private readonly MouseOrbitOffset _mouse = new();

    /// <summary>
    /// The eased mouse offset.
    /// </summary>
    public float MousePitch { get; private set; }
    public float MouseYaw { get; private set; }

    /// <summary>
    /// The orbit with the mouse offset added, pitch clamped to its limits.
    /// </summary>
    public (float pitch, float yaw) View =>
        (System.Math.Clamp(Pitch + MousePitch, MinPitch, MaxPitch), Yaw + MouseYaw);

    /// <summary>Feeds one tick of input to both offsets. Motion on either one
    /// restarts the other's idle clock.</summary>
    public void Move(float stickYaw, float stickPitch, float mouseYaw, float mousePitch, float dt, bool returnBehind)
    {
        _stick.Add(stickYaw, stickPitch);
        _mouse.Add(mouseYaw, mousePitch);
        // Moving either input holds off the other's return, so the two offsets never settle
        // against each other.
        if (mouseYaw != 0f || mousePitch != 0f) _stick.Touch();
        if (stickYaw != 0f || stickPitch != 0f) _mouse.Touch();
        _stick.Step(dt, returnBehind);
        float before = _mouse.Yaw;
        _mouse.Step(dt, returnBehind);
        // A whole-turn wrap of the mouse offset is carried into the eased
        // value, so the ease does not spin back round.
        MouseYaw += MathF.Round((_mouse.Yaw - before) / MathF.Tau) * MathF.Tau;
    }

    public void Reset()
    {
        _stick.Reset();
        _mouse.Reset();
        MousePitch = MouseYaw = 0f;
    }

    /// <summary>
    /// Eases one tick toward the target plus the stick's offset, with yaw
    /// taking the short way round. The mouse offset eases at its own rate.
    /// </summary>
    public void Ease(float pitchT, float yawT, float dt)
    {
        // The rate is a fixed 2 per second as a fraction per tick. Above about 0.475 s, f passes
        // 0.95 and EaseTo snaps to the target.
        float f = dt + dt;
        float pt = System.Math.Clamp(pitchT + _stick.Pitch, MinPitch, MaxPitch);
        float yt = yawT + _stick.Yaw;
        Pitch = EaseTo(Pitch, pt, f);
        // Wrap picks the target within half a turn of the current yaw, so the ease takes the short
        // way.
        Yaw = EaseTo(Yaw, Yaw + Wrap(yt - Yaw), f);
        float fm = MathF.Min(0.95f, MouseEase * dt);
        MousePitch = EaseTo(MousePitch, _mouse.Pitch, fm);
        MouseYaw = EaseTo(MouseYaw, _mouse.Yaw, fm);
    }

    /// <summary>Moves a fraction f of the way toward want. It snaps to want
    /// when f is outside [0, 0.95] or the gap is under 0.005.</summary>
    public static float EaseTo(float cur, float want, float f) =>
        f is >= 0f and <= 0.95f && MathF.Abs(want - cur) >= 5e-3f
            ? cur + (want - cur) * f
            : want;

    /// <summary>
    /// This maps an angle into [-π, π). The inner + Tau fixes C#'s negative remainder. For example,
    /// 4 becomes about -2.283.
    /// </summary>
    public static float Wrap(float a) => -MathF.PI + ((a - -MathF.PI) % MathF.Tau + MathF.Tau) % MathF.Tau;
}

/// <summary>Whether the crosshair shows. It follows the setting, and in a
/// network session it shows only where the host allows it.</summary>
public static class CrosshairPolicy
{
    public static bool Shown(bool setting, bool network, bool hostAllows) =>
        setting && (!network || hostAllows);
}
