namespace I76.Sim.Terrain;

using System.Numerics;

/// <summary>A terrain surface type: grip, rolling resistance, bump, an unknown value and
/// a damage id.</summary>
public readonly record struct Surface(float Grip, float Rolling, float Bump, float Unk_0x0c, int Damage);

/// <summary>
/// Ground with gradients and a surface type per cell, the contract the vehicle and damage
/// models stand on. Coordinates are world (x, y = height, z).
/// </summary>
public interface IGround
{
    /// <summary>Height at (x, z) and the upward unit normal.</summary>
    (float Height, Vector3 Normal) Query(double x, double y, double z);

    /// <summary>The surface type id under (x, z).</summary>
    int SurfaceId(double x, double z);

    /// <summary>The surface for an id returned by <see cref="SurfaceId"/>.</summary>
    Surface Surface(int id);

    /// <summary>
    /// Ground that the car may not cross on its own; by default everything is passable.
    /// </summary>
    bool Impassable(double x, double z) => false;

    /// <summary>Height at a probe point regardless of drivability; by default the
    /// <see cref="Query"/> height.</summary>
    float BareHeight(double x, double z) => Query(x, 0, z).Height;

    /// <summary>The bare ground's normal at (x, z); by default the <see cref="Query"/> normal.</summary>
    Vector3 BareNormal(double x, double z) => Query(x, 0, z).Normal;
}
