using System;
using System.Collections.Generic;
using I76.Net.Anet;
using I76.Sim.Missions;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// The choices the multiplayer menu leaves behind for one network session.
/// </summary>
/// <param name="Mode">How the player asked to reach a network game.</param>
public sealed record NetLaunch(int Mode)
{
    /// <summary>
    /// Null means nothing to connect to, and a non-null value is the address to join. A host menu
    /// leaves it null.
    /// </summary>
    public string? Connect { get; init; }
    /// <summary>
    /// Used both as the port to listen on when hosting and the port to dial when joining. 7676
    /// unless the menu set another.
    /// </summary>
    public int Port { get; init; } = 7676;
    public string GameName { get; init; } = "";
    public int MaxPlayers { get; init; } = 4;
    public bool TeamPlay { get; init; }
    public bool InviteOnly { get; init; }
    public string Password { get; init; } = "";
    public WeaponRestrictions Restrictions { get; init; } = WeaponRestrictions.None;
    public bool Hidden { get; init; }
    public bool Turrets { get; init; }
    public int MaxScore { get; init; }
    public int Team { get; init; }
    public MeleeKind? Kind { get; init; }
    public MeleeGoal Goal { get; init; }
    public int GoalValue { get; init; }
    /// <summary>
    /// Starts at 2 so a capture-the-flag game always has two sides unless the menu asks for more.
    /// </summary>
    public int CtfTeams { get; init; } = 2;
    public int Minutes { get; init; }
    public string? AnetServer { get; init; }
    public AnetSession? AnetGame { get; init; }
    public string? ListOn { get; init; }
    public bool ShareMaps { get; init; } = true;
    public bool CarReset { get; init; } = true;
    public bool IgnitionStaysOn { get; init; }
    public bool Cb { get; init; } = true;
    public bool Crosshair { get; init; }
    public bool Turrets1997 { get; init; }
    public int Bots { get; init; }
    public BotSkill BotSkill { get; init; } = BotSkill.Vigilante;
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> BotCars { get; init; } = Array.Empty<string>();
    public int Rate { get; init; }
    public bool Coop { get; init; }
    public bool StoryCar { get; init; }
    /// <summary>
    /// A multiplier, so the default of 1 leaves co-op damage unchanged.
    /// </summary>
    public float CoopDamage { get; init; } = 1f;
    public int CoopScale { get; init; }
    public bool CoopRollingStart { get; init; }
    public bool InLobby { get; init; }
}

/// <summary>
/// One row of the standings panel shown at the end of a network game.
/// </summary>
/// <param name="Driver">The row's driver name.</param>
/// <param name="Car">The row's car name.</param>
/// <param name="Deaths">The row's deaths.</param>
/// <param name="Kills">The row's kills.</param>
/// <param name="Score">The row's score.</param>
/// <param name="Team">The row's team.</param>
public sealed record StandingRow(string Driver, string Car, int Deaths, int Kills, int Score,
    int Team = 0);
