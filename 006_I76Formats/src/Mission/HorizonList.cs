namespace I76.Formats.Mission;

/// <summary>
/// The backdrop skyline: whitespace-separated panel names; Parse keeps the first Panels
/// of them, or returns null when there are fewer.
/// </summary>
public static class HorizonList
{
    public const int Panels = 16;
    public const float Radius = 6000f;
    public const float PanelHeight = 1170.542f;

    public static string[] Parse(byte[] d)
    {
        if (d is null) return null;
        // A null separator array makes Split break on any whitespace; runs of whitespace give no
        // empty names.
        var names = Bin.Latin1(d).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Extra names beyond Panels are dropped; too few give null, not a partial skyline.
        return names.Length < Panels ? null : names[..Panels];
    }
}
