/*
 * Immutable records with value equality describe vehicle, part, structure and engine outcomes, all
 * deriving from one abstract base so a consumer can branch on the concrete event type.
 */
namespace I76.Sim.Damage;

using System;
using System.Collections.Generic;
using System.Numerics;
using I76.Sim.Vehicles;

public abstract record DamageEvent;
public sealed record VehicleKilled(Vehicle Vehicle, bool DriverKilled) : DamageEvent;
public sealed record VehicleWrecked(Vehicle Vehicle) : DamageEvent;
public sealed record TyreBlown(Vehicle Vehicle, int Slot) : DamageEvent;
public sealed record PartFlung(Vehicle Vehicle, int Slot, Vector3 Velocity) : DamageEvent;
public sealed record Debris(Vector3 At, Vector3 Velocity) : DamageEvent;   // freed part mesh
public sealed record StructureDestroyed(Collision.StaticObject Object, IReadOnlyList<int> Booms) : DamageEvent
{
    /// <summary>
    /// Fills Booms with the shared empty array, so an event built without booms carries an empty
    /// list rather than null.
    /// </summary>
    public StructureDestroyed(Collision.StaticObject o) : this(o, Array.Empty<int>()) { }
}
public sealed record ZoneDamaged(Vehicle Vehicle, int Zone, int Level) : DamageEvent;
public sealed record EngineStarted(Vehicle Vehicle) : DamageEvent;
public sealed record EngineStopped(Vehicle Vehicle) : DamageEvent;
