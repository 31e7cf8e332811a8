using System.Numerics;

namespace I76.Sim.Damage;

/// The per-build damage fields of a vehicle: armour, chassis and wheel hit points,
/// engine/brake/suspension hit points, the suspension impact scale and the specials.
public sealed record VehicleBuild(
    int[] Armour, int[] Chassis, int[] WheelHp,
    int EngineHp, int BrakeHp, int SuspensionHp,
    float SuspensionImpactScale, List<int> Specials);
