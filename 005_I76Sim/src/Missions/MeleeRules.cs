namespace I76.Sim.Missions;

public sealed record MeleeRules
{
    public bool Network { get; init; }
    public bool TeamPlay { get; init; }
    /// <summary>
    /// The score at which a match on the default points goal ends.
    /// </summary>
    public int MaxScore { get; init; }
    public MeleeKind Kind { get; init; }
    /// <summary>
    /// The number of teams in a capture the flag match, 2 unless set.
    /// </summary>
    public int CtfTeams { get; init; } = 2;
    /// <summary>
    /// What the match's scores count. The default resolves from the match's kind,
    /// see <see cref="ResolvedGoal"/>.
    /// </summary>
    public MeleeGoal Goal { get; init; }
    /// <summary>
    /// The amount at which the goal is reached, zero for none of its own.
    /// </summary>
    public int GoalValue { get; init; }
    /// <summary>The score kind the match resolves to: the default takes laps for a race,
    /// captures for capture the flag and points for anything else.</summary>
    public MeleeGoal ResolvedGoal => Goal is MeleeGoal.Default
        ? Kind is MeleeKind.Race ? MeleeGoal.Laps : Kind is MeleeKind.Ctf ? MeleeGoal.Captures : MeleeGoal.Points
        : Goal;

    /// <summary>
    /// The amount at which the match ends: the goal's own, and otherwise, for the default
    /// points goal, the mission's (<c>MaxScore</c>), and for everything else none at all.
    /// </summary>
    public int ResolvedValue => GoalValue > 0 ? GoalValue : ResolvedGoal is MeleeGoal.Points ? MaxScore : 0;
    public float TimeLimit { get; init; }
    /// <summary>
    /// 5 unless set.
    /// </summary>
    public float RespawnDelay { get; init; } = 5f;
    public bool IgnitionStaysOn { get; init; }

    /// <summary>
    /// Every setting keeps its default: no network, no teams, a two-team flag count and a
    /// five-second respawn.
    /// </summary>
    public static MeleeRules SinglePlayer { get; } = new();
}
