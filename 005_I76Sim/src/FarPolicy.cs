namespace I76.Sim;

/// <summary>Which viewpoints keep cars on the full step (<see cref="SimWorld.IsFar"/>).</summary>
public enum FarPolicy : byte
{
    /// <summary>The single-player default: every car is stepped in full whenever there is no player.</summary>
    Player,
    /// <summary>Only the player's viewpoint and the humans' keep cars near; with no player, every car is far.</summary>
    Humans,
}
