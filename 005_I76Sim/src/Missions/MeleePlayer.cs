using I76.Formats.Imaging;
using I76.Sim.Missions;
using I76.Sim.Save;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

public sealed class MeleePlayer
{
    public required Vehicle Car { get; init; }
    public required Entity Entity { get; init; }
    public string Name { get; init; } = "";

    /// <summary>
    /// A bot's slot; -1 for the human.
    /// </summary>
    public int BotSlot { get; set; } = -1;

    /// <summary>0 is the human; anything larger is a bot.</summary>
    public int BotSkill { get; init; }
    /// <summary>
    /// Bot status is read from the skill, not from BotSlot or the name suffix.
    /// </summary>
    public bool IsBot => BotSkill > 0;

    /// <summary>The team of the player's entity.</summary>
    public int Team => Entity.Team;

    /// <summary>
    /// The player's vehicle file.
    /// </summary>
    public required string CarFile { get; set; }

    /// <summary>A chassis change waiting to replace <see cref="CarFile"/>.</summary>
    public string? NextCar { get; set; }

    /// <summary>
    /// The player's paint scheme.
    /// </summary>
    public CarPaint? Paint { get; set; }

    public int CarEpoch { get; internal set; }

    public int Score { get; internal set; }

    /// <summary>
    /// The player's kills, the count that laps and captures are read from as well.
    /// </summary>
    public int Kills { get; internal set; }

    /// <summary>
    /// A player's laps, which a race counts in <see cref="Kills"/>.
    /// </summary>
    public int Laps => Kills;

    /// <summary>
    /// A player's captures, which capture the flag counts in <see cref="Kills"/>.
    /// </summary>
    public int Captures => Kills;

    public int Deaths { get; internal set; }

    public bool Destroyed { get; internal set; }

    public float? RespawnAt { get; internal set; }

    public bool RespawnWanted { get; internal set; }

    internal BotBrain? Brain;

    internal float RegenAt;

    internal bool OffPad;

    public DeathCredit? Death { get; internal set; }
}
