/*
 * Immutable records that bundle the outcome data the shell passes around: standings rows with an
 * error text, per-driver melee stats, a car state with salvage, and opponent name/car pairs.
 */
using Godot;
using I76.Editor;
using I76.Formats;
using I76.Net;
using I76.Server;
using I76.Sim;
using I76.Sim.Missions;
using I76.Sim.Trip;

namespace I76.Game.Shell;
/// <summary>
/// TeamPlay and Kind have defaults, so constructing with only rows and an error gives a non-team
/// Classic result.
/// </summary>
public sealed record NetResult(System.Collections.Generic.IReadOnlyList<StandingRow> Rows, string Error, bool TeamPlay = false, I76.Sim.Missions.MeleeKind Kind = I76.Sim.Missions.MeleeKind.Classic);

public sealed record MeleeResult(string Driver, string Model, int Deaths, int Kills, int Score, bool Won, float Mass);

/// <summary>
/// Record equality compares Salvage by list reference, not by its items.
/// </summary>
public sealed record TripResult(I76.Sim.Trip.CarState State, System.Collections.Generic.List<SalvageItem> Salvage);

public sealed record MeleeOpponent(string Name, string Car);
