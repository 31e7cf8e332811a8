using System.Linq;
using System.Numerics;
using I76.Sim.Math;
using I76.Sim.Terrain;

namespace I76.Sim.Vehicles;

/// <summary>
/// The R-key upright reset.
/// </summary>
public static class UprightReset
{
    /// <summary>
    /// <i>Is this object of a kind the reset touches?</i> — a living wheeled ground vehicle, and
    /// nothing else.
    /// </summary>
    public static bool Can(Vehicle v) =>
        v.ObjectClass == 1u
        && !v.IsHeli && !v.IsEmplacement && (v.Flags & VehicleFlags.Dead) == 0;

    /// <summary>
    /// Upright the vehicle: rebuild its orientation from the terrain, zero its motion, clear its
    /// airborne record.
    /// </summary>
    public static void Apply(SimWorld world, Vehicle v)
    {
        var g = world.Ground;
        var x = v.Pos.X;
        var z = v.Pos.Z;
        var y = g.BareHeight(x, z);
        var up = g.BareNormal(x, z);
        // A near-vertical or downward terrain normal falls back to straight up.
        if (up.Y < 0.05f) up = Vector3.UnitY;
        up = Vector3.Normalize(up);

        var fwd = new Vector3(v.Rot.Forward.X, 0f, v.Rot.Forward.Z);
        // The forward axis is nearly vertical, so the heading comes from the up axis, flipped by
        // which way the nose points, or else from the right axis turned a quarter.
        if (fwd.LengthSquared() < 0.04f)
        {
            var h = new Vector3(v.Rot.Up.X, 0f, v.Rot.Up.Z);
            if (h.LengthSquared() > 1e-6f)
                fwd = v.Rot.Forward.Y > 0f ? -h : h;
            else
                fwd = new Vector3(v.Rot.Right.Z, 0f, -v.Rot.Right.X);
            if (fwd.LengthSquared() < 1e-6f) fwd = Vector3.UnitZ;
        }
        fwd = Vector3.Normalize(fwd);
        var t = fwd;
        if (up.Y > 1e-4f)
            t.Y = -(up.Z * t.Z + up.X * t.X) / up.Y;
        var f = Vector3.Normalize(Vector3.Cross(up, t));
        v.Rot = new Rows(f, up, Vector3.Cross(f, up));

        // Motion zeroed and the contact state cleared.
        v.Pos = new Double3(x, y, z);
        v.Vel = Vector3.Zero;
        v.AngVel = Vector3.Zero;
        v.Accel = Vector3.Zero;
        v.Speed = 0f;
        v.Steer = 0f;
        v.Throttle = 0f;
        v.Flags &= ~(VehicleFlags.Airborne | VehicleFlags.GlancingTouch | VehicleFlags.TouchingGround);
        v.Rec = default;
        v.GroundNormal = up;
        v.GroundHeight = y;
        v.HeightAboveGround = 0f;

        // Every wheel is placed at rest under the new pose.
        foreach (var w in v.Wheels.Concat(v.MiddleWheels))
        {
            w.Travel = 0f;
            w.PrevRate = 0f;
            w.Ground = y;
            w.AtLimit = false;
        }
        // The bump marks the changed pose for network peers.
        v.NetGeneration++;
    }
}
