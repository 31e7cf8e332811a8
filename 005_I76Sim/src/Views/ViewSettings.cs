using System;

namespace I76.Sim.Views;

/// <summary>The field of view the graphics screen offers: horizontal degrees on a 4:3 picture,
/// by index (0 is the original 90). The cameras take the vertical angle, <see cref="Main"/>.</summary>
public static class ViewFov
{
    public static readonly int[] Across = [90, 75, 100, 110, 120];
    public static readonly string[] Names = ["90 (original)", "75", "100", "110", "120"];

    /// <summary>The vertical angle in degrees the cameras use now.</summary>
    public static float Main { get; private set; } = Vertical(Across[0]);

    public static void Apply(int index) => Main = Vertical(Across[System.Math.Clamp(index, 0, Across.Length - 1)]);

    /// <summary>The index for a saved angle; the original for any angle not offered.</summary>
    public static int Parse(int degrees) => System.Math.Max(0, Array.IndexOf(Across, degrees));

    /// <summary>The vertical angle of a horizontal one on a 4:3 picture.</summary>
    private static float Vertical(float across)
        => 2f * MathF.Atan(MathF.Tan(across * MathF.PI / 360f) * 0.75f) * 180f / MathF.PI;
}

/// <summary>The crash blur setting: off or on, as the file writes it.</summary>
public static class CrashBlurMode
{
    public static readonly string[] Names = ["Off", "On"];

    public static int Parse(string word) => string.Equals(word, "off", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    public static string Word(int mode) => mode == 0 ? "off" : "on";

    public static bool Resolve(int mode) => mode != 0;
}

/// <summary>
/// The mouse camera: off, or on at a sensitivity. The old levels (slow, medium, fast) stand for
/// sensitivities and are still what the file's mouse_camera holds.
/// </summary>
public static class MouseLook
{
    public static readonly string[] Names = ["Off", "Slow", "Medium", "Fast"];
    private static readonly float[] LevelSensitivity = [1f, 0.5f, 1f, 1.5f];

    public const float Min = 0.25f, Max = 3f, Step = 0.25f;

    /// <summary>Radians a count of mouse travel turns the camera at sensitivity 1.</summary>
    public const float Radians = 0.0025f;

    public static float ClampSensitivity(float s) => float.IsFinite(s) ? System.Math.Clamp(s, Min, Max) : 1f;

    public static float SensitivityFromLevel(int level) => LevelSensitivity[System.Math.Clamp(level, 0, LevelSensitivity.Length - 1)];

    /// <summary>Off when <paramref name="on"/> is false; else the level nearest the sensitivity.</summary>
    public static int LevelFromSensitivity(bool on, float sensitivity)
    {
        if (!on) return 0;
        float s = ClampSensitivity(sensitivity);
        int best = 1;
        for (int i = 2; i < LevelSensitivity.Length; i++)
            if (System.Math.Abs(LevelSensitivity[i] - s) < System.Math.Abs(LevelSensitivity[best] - s)) best = i;
        return best;
    }

    /// <summary>One step up or down; past an end it stays, or wraps round when asked.</summary>
    public static float NextSensitivity(float sensitivity, int dir, bool wrap = false)
    {
        float n = MathF.Round(ClampSensitivity(sensitivity) / Step) * Step + dir * Step;
        if (n > Max + 1e-4f) return wrap ? Min : Max;
        if (n < Min - 1e-4f) return wrap ? Max : Min;
        return n;
    }

    /// <summary>The turn of a mouse motion: yaw and pitch in radians, the pitch turned over
    /// unless <paramref name="invertY"/>; nothing when the camera doesn't follow the mouse.</summary>
    public static (float Yaw, float Pitch) Orbit(float dx, float dy, bool cockpit, float sensitivity, bool invertY)
    {
        if (!cockpit) return (0f, 0f);
        float k = Radians * ClampSensitivity(sensitivity);
        return (-dx * k, (invertY ? dy : -dy) * k);
    }
}

/// <summary>
/// The mouse wheel's zoom on the outside views. Each kind keeps one zoom (1 is the view's own
/// distance or angle); views that share a camera share a kind.
/// </summary>
public static class ViewZoom
{
    public enum Kind
    {
        /// <summary>The chase camera.</summary>
        Tracking = 0, ChaseTrail = Tracking,
        /// <summary>The target view.</summary>
        Target = 1, External = Target,
        /// <summary>Following a round in flight.</summary>
        Round = 2, Projectile = Round,
        /// <summary>The side and ground presets.</summary>
        Side = 3, Ground = Side,
        /// <summary>The orbit about the car.</summary>
        Bumper = 4, Sphere = Bumper,
        /// <summary>The overhead view.</summary>
        Overview = 5, Overhead = Overview,
    }

    /// <summary>A zoom stepped by the wheel's notches, kept in the chase zoom's range.</summary>
    public static float Notch(Kind kind, float zoom, float notches) => ChaseZoom.Notch(zoom, notches);

    /// <summary>The orbit view's vertical angle at a zoom: its own 2·atan(tan 60° × 0.75),
    /// narrowed as the zoom shrinks.</summary>
    public static float BumperFov(float zoom)
        => 2f * MathF.Atan(MathF.Tan(MathF.PI / 3f) * 0.75f / ChaseZoom.Clamp(zoom)) * 180f / MathF.PI;
}

/// <summary>
/// The overhead view's height: the zoom keys move it at a steady rate per simulation step,
/// between just above the car and the view's far limit.
/// </summary>
public sealed class OverviewZoom
{
    public const float Start = 60f;
    /// <summary>Metres a step moves the height.</summary>
    public const float Rate = 2f;

    public float Height { get; private set; } = Start;

    public void Reset() => Height = Start;

    /// <summary>One simulation step with the zoom keys as held: plus closes in, minus backs off.</summary>
    public void Frame(bool plus, bool minus, float radius, float far, float step)
    {
        if (plus == minus) return;
        Height = System.Math.Clamp(Height + (minus ? Rate : -Rate), Lowest(radius), far);
    }

    /// <summary>The height with the wheel's zoom on it, kept in the same range.</summary>
    public static float Scaled(float height, float wheel, float radius, float far)
        => System.Math.Clamp(height * ChaseZoom.Clamp(wheel), Lowest(radius), far);

    private static float Lowest(float radius) => radius * 2f;
}

/// <summary>The chase camera's swing round a wrecked car: a bearing that turns at a steady rate
/// in whole simulation steps, so it keeps the same pace at any frame rate.</summary>
public sealed class DeathOrbit
{
    /// <summary>Radians per second.</summary>
    public const float Rate = 0.35f;

    private float _pending;

    public float Yaw { get; set; }

    public void Start(float yaw)
    {
        Yaw = yaw;
        _pending = 0f;
    }

    public void Advance(float dt, float tick)
    {
        if (tick <= 0f) return;
        _pending += dt;
        while (_pending >= tick)
        {
            _pending -= tick;
            Yaw += Rate * tick;
        }
    }
}

/// <summary>Where the target views put the eye, in game coordinates (Y up).</summary>
public static class TargetViews
{
    public static readonly System.Numerics.Vector3 Up = System.Numerics.Vector3.UnitY;

    /// <summary>Whether a round of this kind can be followed: the rockets and missiles that
    /// fly with a model of their own, not bullets or dropped weapons.</summary>
    public static bool Followable(uint kind) => kind is 2 or 3 or 4 or 5 or 7 or 8 or 20 or 21;

    /// <summary>Behind and above a round, looking along its flight.</summary>
    public static (System.Numerics.Vector3 Eye, System.Numerics.Vector3 Forward, System.Numerics.Vector3 Up) Projectile(
        System.Numerics.Vector3 at, I76.Sim.Math.Rows rot, float wheel)
    {
        float z = ChaseZoom.Clamp(wheel);
        var eye = at - rot.Forward * (6f * z) + Up * (1.5f * z);
        return (eye, rot.Forward, Up);
    }

    /// <summary>Behind <paramref name="from"/>, looking at <paramref name="to"/>; never under the
    /// ground where there is a ground lookup (game X and Z).</summary>
    public static (System.Numerics.Vector3 Eye, System.Numerics.Vector3 Forward) Look(
        System.Numerics.Vector3 from, System.Numerics.Vector3 to, Func<float, float, float>? ground, float wheel)
    {
        float z = ChaseZoom.Clamp(wheel);
        var along = to - from;
        var dir = along.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(along) : System.Numerics.Vector3.UnitZ;
        var eye = from - dir * (8f * z) + Up * (3f * z);
        if (ground?.Invoke(eye.X, eye.Z) is { } floor && eye.Y < floor + 1f) eye.Y = floor + 1f;
        var look = to - eye;
        return (eye, look.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(look) : dir);
    }
}
