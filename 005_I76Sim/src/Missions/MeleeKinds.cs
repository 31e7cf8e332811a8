namespace I76.Sim.Missions;

/// <summary>What a melee is played for. Several members are one value under the names callers use.</summary>
public enum MeleeKind : byte
{
    DeathMatch = 0, Deathmatch = DeathMatch, Combat = DeathMatch, Classic = DeathMatch, Demolition = DeathMatch, Free = DeathMatch,
    Destruction = DeathMatch, Massacre = DeathMatch,
    Race = 1, Rampage = Race, TailTag = Race,
    Capture = 2, Ctf = Capture, CTF = Capture, CaptureTheFlag = Capture, Spanky = Capture, Dogfight = Capture, Payload = Capture,
    /// <summary>The team variants (a kind played with <see cref="MeleeRules.TeamPlay"/>), for screens only; past 3, the
    /// values the wire carries (3 marks coop): nothing sends or stores them.</summary>
    TeamBG = 4, TeamCapture = 5,
}

/// <summary>What a melee's scores count (<see cref="MeleeRules.Goal"/>); the default resolves from the kind.</summary>
public enum MeleeGoal : byte
{
    Default = 0, None = Default, Massacre = Default,
    Kills = 1, KillCount = Kills, Tag = Kills,
    Points = 2, Deathmatch = Points, FragLimit = Points,
    Laps = 3, Team = Laps, LapRace = Laps,
    Captures = 4, Ctf = Captures, CaptureTheFlag = Captures,
    Timed = 5,
}

/// <summary>Why a co-op seat came back (<see cref="CoopRespawned"/>).</summary>
public enum CoopReturn
{
    Died,
    LeftMap,
    Gate,
    Joined,
}

/// <summary>Who is credited with a melee player's death, and when it happened.</summary>
public sealed record DeathCredit(MeleePlayer? Killer, float At);

/// <summary>How well a melee's bots drive and shoot (<see cref="MeleePlayer.BotSkill"/>: 0 is the human).</summary>
public enum BotSkill
{
    Easy = 1,
    Normal = 2, Medium = Normal,
    Vigilante = 3,
}
