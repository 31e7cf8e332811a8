namespace I76.Game.Camera;

/// <summary>How far the in-car view reaches up and down: the vertical angle the cameras use now
/// (<see cref="I76.Sim.Views.ViewFov.Main"/>), taken each frame.</summary>
public static class CockpitReach
{
    /// <summary>The vertical angle of view, in degrees.</summary>
    public static float ViewHeight { get; set; }
}
