namespace I76.Game.Ui;

/// <summary>How the in-mission escape menu was left; Main acts on it.</summary>
public enum MenuOutcome
{
    Resume,
    Developer,
    RetryCheckpoint,
    Replay,
    Reconfigure,
    Abort,
    Exit,
}
