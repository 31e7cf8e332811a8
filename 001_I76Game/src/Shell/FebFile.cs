namespace I76.Game.Shell;

/// <summary>Records of the Nitro shell database that the popups name rather than number.</summary>
public static class FebFile
{
    public enum Code
    {
        /// <summary>The native bank of the popups' art; the restrictions panel is its sprite 43.</summary>
        RestrictTitle = 30,
        /// <summary>The small lettering font.</summary>
        SmallFou = 71,
    }
}
