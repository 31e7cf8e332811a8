using System.Collections.Generic;
using I76.Sim.Vehicles;

namespace I76.Sim.Session;

/// <summary>The vehicles a rebuild created and dropped.</summary>
/// <param name="Created">Vehicles new to the rebuilt fleet.</param>
/// <param name="Dropped">Earlier vehicles the rebuilt fleet left out.</param>
public sealed record class RestoreResult(
    IReadOnlyList<Vehicle> Created,
    IReadOnlyList<Vehicle> Dropped);
