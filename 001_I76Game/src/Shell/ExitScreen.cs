namespace I76.Game.Shell;

/// <summary>Exit Game: the overlay prompt over the native Options frame.</summary>
public sealed class ExitScreen : OverlayScreen
{
    protected override int Record => 8;
    protected override void Build()
    {
        Add(213, 142, "Are you gonna", null);
        // Both lines are placed by hand, with no wrapping.
        Add(208, 164, "leave me, Sweetheart ?", null);
        // Yes quits at once with no further prompt.
        Add(218, 254, "Yes", () => Shell.Quit());
        Add(318, 254, "No", () => Shell.Overlay(new OptionsScreen()));
    }
}
