using I76.Formats.Bwd2;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using System.Numerics;

namespace I76.Sim.Weapons;

/// <summary>
/// Damage dealt by one hit: four channel amounts, a mask, flags, the damage
/// <see cref="Kind"/> and the attacker.
/// </summary>
public sealed class DamagePacket
{
    /// <summary>
    /// Four damage channels; Total adds them and can overflow for very large amounts.
    /// </summary>
    public readonly int[] Ch = new int[4];
    public ushort Mask;
    public ushort Flags;
    public DamageKind Kind;
    public object? Attacker;
    public int Total => Ch[0] + Ch[1] + Ch[2] + Ch[3];
}

public interface IDamageSink
{
    void Apply(object victim, DamagePacket p, Vector3 hitLocal);

    /// <summary>
    /// Apply a hit on a given node; by default the node is ignored.
    /// </summary>
    void Apply(object victim, DamagePacket p, Vector3 hitLocal, int node) => Apply(victim, p, hitLocal);

    /// <summary>
    /// Caltrop hit on a vehicle's tyre; does nothing by default.
    /// </summary>
    void CaltropTyreHit(I76.Sim.Vehicles.Vehicle v, Vector3 at) { }
}

/// <summary>
/// A projectile in flight.
/// </summary>
public sealed class Round
{
    public required uint Kind;
    public required Vehicle? Shooter;
    public required GizmoDef Def;
    public required OrdnanceDef Ord;
    public Vector3 Pos;
    public Rows Rot;
    public Vector3 LocalVel;
    public float Life;
    public float Age;
    public float Travelled;
    public int Damage;
    public object? Target;
    public Vector3 PrevPos;
    public Vector3 Vel;

    /// <summary>
    /// Rounds fired together start at a count of one.
    /// </summary>
    public int Count = 1;

    public bool Launched;
    public bool Settled;
    public int NetId;
}

/// <summary>The ordnance kinds (<see cref="Round.Kind"/>) callers name.</summary>
public enum PylonKind : uint
{
    /// <summary>The oil dropper's round, which lies on the map as a slick.</summary>
    Oil = 12,
}
