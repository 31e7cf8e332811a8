/*
 * Two sealed DamageEvent records; being records, their instances compare by value, not reference.
 */
using I76.Sim.Collision;
using I76.Sim.Vehicles;
using System.Numerics;

namespace I76.Sim.Damage;

public sealed record IgnitionStarted(Vehicle Vehicle, string Sound) : DamageEvent;

public sealed record SignKnocked(StaticObject Object, Vector3 Velocity) : DamageEvent;
