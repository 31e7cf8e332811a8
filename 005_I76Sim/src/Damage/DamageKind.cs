namespace I76.Sim.Damage;

/// <summary>What dealt a damage packet. A ram is a car-on-car collision.</summary>
public enum DamageKind
{
    Shot = 0,
    Splash = 1,
    Collision = 2, Ram = Collision,
    Terrain = 3,
}
