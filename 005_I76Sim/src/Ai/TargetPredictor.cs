using System.Numerics;
using I76.Sim.Vehicles;

namespace I76.Sim.Ai;

/// <summary>Where a car will be: its centre carried along its velocity.</summary>
public static class TargetPredictor
{
    /// <summary>The car's body centre t seconds ahead at its present velocity.</summary>
    public static Vector3 Predict(Vehicle v, float t)
    {
        var (o, _) = v.BodySphere();
        return v.Pos.ToVector3() + v.Rot.ToWorld(o) + v.Vel * t;
    }
}
