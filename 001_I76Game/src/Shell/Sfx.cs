namespace I76.Game.Shell;

/// <summary>The shell's sound records that screens play by name (<see cref="Shell.Sound"/>).</summary>
public static class Sfx
{
    /// <summary>The menu click: a pick, a row step, a button.</summary>
    public const int Select = 82;
}
