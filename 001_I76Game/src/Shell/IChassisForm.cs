namespace I76.Game.Shell;

/// <summary>A screen that edits a melee car (<see cref="MeleeChassis"/>): the 2D garage or the 3D one.
/// A hosted shell's Escape calls it off.</summary>
public interface IChassisForm
{
    /// <summary>Leaves without saving, back to whoever opened the form.</summary>
    void CancelMelee();
}
