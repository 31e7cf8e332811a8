namespace I76.Game.Shell;

/// <summary>The shell's voice lines that screens play by name (<see cref="Shell.Voice"/>).</summary>
public enum Voice
{
    /// <summary>"... can only have one part of a class undergoing repair". Which record holds it is not known
    /// from the code; 78 is the first after the field salvage's lines and its accept sound (73 to 77).</summary>
    OnlyOneRepair = 78,
}
