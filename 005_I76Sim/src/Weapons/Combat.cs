using I76.Sim.Math;
using I76.Sim.Vehicles;
using System.Numerics;

namespace I76.Sim.Weapons;

/// <summary>
/// Distance to the thing a fire line hits; Car is set when the victim is a vehicle.
/// </summary>
public readonly record struct FireLine(float Distance, object Victim, bool Car);

public abstract record CombatEvent;

/// <summary>
/// Raised when a weapon fires, with the muzzle position and its forward axis.
/// </summary>
public sealed record ShotFired(Vehicle Shooter, Weapon Weapon, Vector3 Muzzle, Vector3 Forward) : CombatEvent;
