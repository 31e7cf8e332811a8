using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>The ground a tumbling vegetation piece rolls over.</summary>
public interface ITumbleGround
{
    bool Has(float x, float z);
    float Height(float x, float z);
    /// <summary>Whether something blocks the point within the radius.</summary>
    bool Blocked(Vector2 p, float radius);

    /// <summary>The rough ground height; by default the height.</summary>
    float Rough(float x, float z) => Height(x, z);

    /// <summary>A shrub at the point, with its radius; none by default.</summary>
    (Vector2 Position, float Radius)? Shrub(Vector2 p) => null;

    /// <summary>Whether the ground here suits a tumble; true by default.</summary>
    bool Suitable(float x, float z) => true;
}

/// <summary>A car's position and velocity for the tumble.</summary>
public readonly record struct TumbleCar(Vector3 Position, Vector3 Velocity);
