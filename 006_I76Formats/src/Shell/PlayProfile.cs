namespace I76.Formats.Shell;

/// <summary>
/// The per-world gameplay profile: bonus and flags from the world's own entry,
/// else from the base game's. On Nitro the bonus is masked to the bits it supports.
/// </summary>
public static class PlayProfile
{
    /// <summary>
    /// Only bits 0 and 5 survive on Nitro, e.g. a bonus of 0x23 becomes 0x21.
    /// </summary>
    public const int NitroMask = 0x21;

    public static int Mask(bool nitro, int flags) => nitro ? flags & NitroMask : flags;

    public static (int Bonus, int Flags) Resolve(bool nitro, (int Bonus, int Flags)? own,
        (int Bonus, int Flags)? baseGame)
    {
        // The world's own entry wins whole; bonus and flags are never mixed from the two entries.
        var r = own ?? baseGame ?? (0, 0);
        // Flags pass unmasked; only the bonus is masked.
        return (Mask(nitro, r.Bonus), r.Flags);
    }
}
