using System.Numerics;
using I76.Sim.Math;

namespace I76.Sim.Collision;

/// <summary>One frame hop into a node space: the rotation carrying that space's coordinates into
/// the parent's, the origin (in parent coordinates), and the extents of the space.</summary>
public sealed record NodeFrame(Rows Rot, Vector3 Origin, Vector3 Min, Vector3 Max);

/// <summary>A box placed in a frame: its orientation rows, its origin in that frame, its extents
/// on its own axes measured from that origin, and a radius.</summary>
public sealed record NodeBox(Rows Rot, Vector3 Origin, Vector3 Min, Vector3 Max, float Radius)
{
    /// <summary>The middle of the extents box, in the frame's coordinates.</summary>
    public Vector3 Centre => Origin + Rot.ToWorld((Min + Max) * 0.5f);

    /// <summary>The distance from the centre that the box may reach out to; unless set, half the
    /// diagonal of the extents box.</summary>
    public float Reach
    {
        // A negative stored value means unset, so any non-negative init wins, including 0.
        // Example: extents spanning (2,4,4) give a length of 6, so the reach is 3.
        get => _reach >= 0 ? _reach : (Max - Min).Length() * 0.5f;
        init => _reach = value;
    }
    /// <summary>
    /// Starts at -1 so that a record built without an init of Reach falls back to the half
    /// diagonal; init with a negative value also keeps that fallback.
    /// </summary>
    private readonly float _reach = -1;

    /// <summary>The node this record belongs to, or -1 when not set.</summary>
    public int Node { get; init; } = -1;
}

/// <summary>A ball given by its centre and radius.</summary>
public sealed record NodeSphere(Vector3 Centre, float Radius)
{
    /// <summary>The node this record belongs to, or -1 when not set.</summary>
    public int Node { get; init; } = -1;
}
