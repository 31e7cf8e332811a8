using System.Numerics;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;

namespace I76.Sim.Ai;

/// <summary>
/// A computer driver's hands: steer toward a compass heading and hold a speed, within what the
/// car's grip allows. Headings are compass headings, atan2(x, z), 0 along +z.
/// </summary>
public static class AiDriver
{
    /// <summary>The car's compass heading.</summary>
    public static float Heading(Vehicle v) => MathF.Atan2(v.Rot.Forward.X, v.Rot.Forward.Z);

    /// <summary>b − a wrapped into (−π, π].</summary>
    public static float AngleDelta(float a, float b)
    {
        float d = (b - a) % (2 * MathF.PI);
        if (d > MathF.PI) d -= 2 * MathF.PI;
        else if (d <= -MathF.PI) d += 2 * MathF.PI;
        return d;
    }

    /// <summary>The steering lock the car can use: full on grip, less the faster it goes, and less on a
    /// slippery surface; a far car steers at full lock.</summary>
    public static float SteerLimit(Vehicle v, IGround ground, bool far)
    {
        if (far) return 1f;
        float grip = System.Math.Clamp(ground.Surface(v.Surface).Grip, 0.2f, 2f);
        float speed = MathF.Abs(v.Speed);
        return System.Math.Clamp(grip * 12f / MathF.Max(12f, speed), 0.25f, 1f);
    }

    /// <summary>Steers toward a heading: the lock is proportional to the heading error, within the
    /// limit. A positive steer turns left (toward a larger heading).</summary>
    public static void Steer(Vehicle v, AiBlock ai, IGround ground, float heading, float dt, bool far)
    {
        float err = AngleDelta(Heading(v), heading);
        // Reversing, the car turns the other way for the same lock.
        if (v.Gear < 0) err = -err;
        float limit = SteerLimit(v, ground, far);
        float want = System.Math.Clamp(-err * (1f + ai.Skill), -limit, limit);
        v.Steer = System.Math.Clamp(want, -0.9999f, 0.9999f);
    }

    /// <summary>Holds a speed: throttle up below it, brake above it, each within the traction limit.</summary>
    public static void Throttle(Vehicle v, AiBlock ai, IGround ground, float speed, float dt, Func<float, float> tractionLimit)
    {
        float now = Vector3.Dot(v.Vel, v.Rot.Forward);
        float err = speed - now;
        float want = System.Math.Clamp(err / MathF.Max(1f, MathF.Abs(speed) * 0.25f), -1f, 1f);
        float cap = tractionLimit(want >= 0 ? 1f : -1f);
        want = want >= 0 ? MathF.Min(want, MathF.Abs(cap)) : MathF.Max(want, -MathF.Abs(cap));
        v.Throttle = System.Math.Clamp(want, -0.9999f, 0.9999f);
    }

    /// <summary>Drives at a point: steers at it and holds the speed, slowing inside the stop radius.</summary>
    public static void DriveTo(Vehicle v, AiBlock ai, IGround ground, Vector3 goal, float speed, float dt, float stopRadius,
        Func<float, float> tractionLimit)
    {
        var d = goal - v.Pos.ToVector3();
        float dist = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
        if (dist < 0.01f) { v.Throttle = -1f; v.Steer = 0f; return; }
        Steer(v, ai, ground, MathF.Atan2(d.X, d.Z), dt, false);
        Throttle(v, ai, ground, dist < stopRadius ? speed * dist / stopRadius : speed, dt, tractionLimit);
    }
}
