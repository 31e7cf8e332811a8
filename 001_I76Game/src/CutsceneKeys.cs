namespace I76.Game;

using I76.Formats.Input;

/// <summary>
/// The rule for who acts on a key-down while a cutscene's Esc-swallow for this frame was polled
/// and the camera is held. Throttle and brake stay with the camera hold; every other key is
/// swallowed by the cutscene.
/// </summary>
public static class CutsceneKeys
{
    /// <summary>
    /// Throttle and brake pass through even while the other two conditions hold; with either
    /// condition false no key is swallowed.
    /// </summary>
    public static bool Swallowed(bool skipPolled, bool cameraHeld, GameKey key)
        => skipPolled && cameraHeld && key is not (GameKey.Accelerate or GameKey.Brake);
}
