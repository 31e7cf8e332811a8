namespace I76.Formats.Imaging;

/// <summary>The draw distance setting: 0 the original's, 1 (the default) far.</summary>
public static class DrawDistance
{
    public static readonly string[] Names = ["1997", "Far"];

    /// <summary>The camera's far plane for a setting, in world units.</summary>
    public static float CameraFar(int setting) => setting <= 0 ? 600f : 6000f;

    /// <summary>A stored setting, or the default when none is stored; out-of-range values are clamped.</summary>
    public static int Parse(int? stored) => Math.Clamp(stored ?? 1, 0, Names.Length - 1);
}
