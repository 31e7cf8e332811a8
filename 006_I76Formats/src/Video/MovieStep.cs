namespace I76.Formats.Video;

/// <summary>What <see cref="MovieWatch.Step"/> tells the player to do.</summary>
public enum MovieStep { Playing, NoFirstFrame, Over, Stalled }
