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
