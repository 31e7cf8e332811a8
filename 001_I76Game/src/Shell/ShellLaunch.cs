using System;
using System.Collections.Generic;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>What kind of play a launch from the shell starts.</summary>
public enum GameKind
{
    Trip,
    Scenario,
    Melee,
    AutoMelee,
    Multiplayer,
}

/// <summary>How the last launch came back to the shell.</summary>
public enum MissionResult
{
    FirstEntry,
    Won,
    Lost,
    Quit,
    Reconfigure,
}

/// <summary>
/// A trip mission's start: the mission number and the trip's saved car, kept so a checkpoint
/// bookmark can be written with the car it started from.
/// </summary>
public sealed record TripStart(int Mission, string Car);

/// <summary>
/// One launch out of the shell: the mission, the kind of play and the car file it loads. Main
/// keeps it through the mission and hands it back to the shell afterwards.
/// </summary>
public sealed record ShellLaunch(string Mission, GameKind Kind, string Car)
{
    public string Driver { get; init; } = "";
    /// <summary>The car's make and model as the menus show it.</summary>
    public string Model { get; init; } = "";
    /// <summary>The car's index in the menu's car list; -1 when the launch has none.</summary>
    public int ModelIndex { get; init; } = -1;
    /// <summary>A trip car's state carried into the mission.</summary>
    public CarState? State { get; init; }
    public bool NoSalvage { get; init; }
    public TripStart? TripStart { get; init; }
    /// <summary>A checkpoint bookmark's data to resume at; null starts the mission over.</summary>
    public byte[]? Resume { get; init; }
    public IReadOnlyList<MeleeOpponent> Opponents { get; init; } = Array.Empty<MeleeOpponent>();
    /// <summary>The network session's choices, for <see cref="GameKind.Multiplayer"/>.</summary>
    public NetLaunch? Net { get; init; }
}
