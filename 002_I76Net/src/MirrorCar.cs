namespace I76.Net;

using I76.Sim.Math;
using I76.Sim.Vehicles;
using System.Numerics;

/// <summary>
/// A peer's car: the vehicle wearing the received pose. The drawn pose
/// comes out of a CarTrack; PrevRot/Rot and PrevPos/Pos hold the previous
/// and current pose.
/// </summary>
public sealed class MirrorCar
{
    public required CarInfo Info { get; set; }
    public required Vehicle Vehicle { get; init; }
    /// <summary>
    /// A negative owner marks a car no player owns.
    /// </summary>
    public bool IsPlayer => Info.Owner >= 0;
    public Rows PrevRot;
    public Rows Rot;
    public Double3 PrevPos;
    public Double3 Pos;
    // Whether a snapshot was received this tick.
    public bool Present;
    // What the car draws on this frame (null before its first one).
    public (Rows Rot, Double3 Pos)? Drawn;
    /// <summary>
    /// Compared with the track's version to tell when the pose must be recomputed.
    /// </summary>
    public int PoseVersion;
    internal CarState? Applied;
    internal CarState? PoseFrom;
    internal CarState? PoseTo;
    public CarTrack Track { get; } = new();
    /// <summary>
    /// Set once at creation; null for a car that stands for no other.
    /// </summary>
    public string? StandInFor { get; init; }
}
