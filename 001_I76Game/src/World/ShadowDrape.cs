/*
 * Projects shadows onto height-field terrain by marching from a point away from the light in unit
 * steps of toLight, for up to Ray steps, until a sample reaches the surface, then interpolating
 * between the last two samples. Plane turns the hit into an upward-facing ground plane, and Of
 * returns the shadow foot with the caster's height. Split subdivides a normal-carrying triangle so
 * it can follow terrain, and Connected tests whether a segment hugs the ground.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace I76.Game.World;



public static class ShadowDrape
{
    
    public const float Ray = 128f;

    
    public const float MaxRise = 2f;

    
    public const float MaxEdge = 4f;

    const int MaxTriangles = 30_000;

    
    /// <summary>
    /// Returns null when no surface is met within Ray steps; otherwise the plane is returned as
    /// (normal, d) with dot(normal, p) = d.
    /// </summary>
    public static Vector4? Plane(Vector3 centre, Vector3 toLight, Func<float, float, float, float> surface)
    {
        Vector3? hit = null;
        float prev = 0f;
        for (float s = 0; s <= Ray; s++)
        {
            Vector3 p = centre - toLight * s;
            float dy = p.Y - surface(p.X, p.Y, p.Z);
            if (dy <= 0)
            {
                // With prev = 0.6 and dy = -0.2, f = 0.75, so the hit lies three quarters of the
                // way from step s-1 to step s.
                float f = s == 0 ? 0 : prev / (prev - dy);
                hit = centre - toLight * (s - 1 + f);
                break;
            }
            prev = dy;
        }

        if (hit is not Vector3 w) return null;

        Vector3 At(float dx, float dz)
        {
            float x = w.X + dx, z = w.Z + dz;
            // Clamping each sample to within MaxRise of the hit height keeps a nearby ledge from
            // tilting the plane steeply.
            float y = Math.Clamp(surface(x, w.Y + 0.5f, z), w.Y - MaxRise, w.Y + MaxRise);
            return new(x, y, z);
        }

        Vector3 a = At(-2f, 2f), b = At(2f, 2f), c = At(0f, -2f);

        Vector3 nrm = Vector3.Normalize(Vector3.Cross(b - a, c - a));
        if (nrm.Y < 0) nrm = -nrm;
        return new Vector4(nrm, Vector3.Dot(nrm, a));
    }

    
    public static (Vector3 Foot, float Rise) Of(Vector3 w, Vector3 toLight, Func<float, float, float> ground)
    {
        float d0 = w.Y - ground(w.X, w.Z);
        if (d0 <= 0) return (w, d0);
        float prev = d0;
        for (float s = 1; s <= Ray; s++)
        {
            Vector3 p = w - toLight * s;
            float d = p.Y - ground(p.X, p.Z);
            if (d <= 0)
            {
                float f = prev / (prev - d);
                return (w - toLight * (s - 1 + f), d0);
            }
            prev = d;
        }
        // With no crossing, this descends d0 as if the ground were level: for d0 = 3 and toLight.Y
        // = 0.5, cover is 6. The 0.05 floor avoids dividing by zero for near-horizontal light.
        float cover = d0 / MathF.Max(toLight.Y, 0.05f);
        return (w - toLight * cover, d0);
    }

    
    public static List<(Vector3 P, Vector3 N)[]> Split(
        (Vector3 P, Vector3 N) a, (Vector3 P, Vector3 N) b, (Vector3 P, Vector3 N) c,
        float maxEdge, int budget = MaxTriangles)
    {
        var done = new List<(Vector3, Vector3)[]>();
        var stack = new Stack<(Vector3, Vector3)[]>();
        stack.Push([a, b, c]);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            float l0 = Vector3.Distance(t[0].Item1, t[1].Item1);
            float l1 = Vector3.Distance(t[1].Item1, t[2].Item1);
            float l2 = Vector3.Distance(t[2].Item1, t[0].Item1);
            float longest = MathF.Max(l0, MathF.Max(l1, l2));
            // Once finished plus pending triangles reach the budget, the remaining triangles are
            // accepted unsplit, which bounds the output.
            if (longest <= maxEdge || done.Count + stack.Count >= budget)
            {
                done.Add(t);
                continue;
            }
            // The longest edge runs from apex to u and is cut at its midpoint with averaged
            // normals; both halves keep the original vertex order.
            int apex = l0 == longest ? 0 : l1 == longest ? 1 : 2;
            int u = (apex + 1) % 3, v = (apex + 2) % 3;
            var mid = ((t[apex].Item1 + t[u].Item1) * 0.5f,
                       Vector3.Normalize(t[apex].Item2 + t[u].Item2));
            stack.Push([t[apex], mid, t[v]]);
            stack.Push([mid, t[u], t[v]]);
        }
        return done;
    }

    
    public static bool Connected(Vector3 a, Vector3 b, Func<float, float, float> ground)
    {
        float dx = b.X - a.X, dz = b.Z - a.Z;
        float h = MathF.Sqrt(dx * dx + dz * dz);
        // For h = 10, tol is 2 and 10 steps sample t = 0.1 to 0.9; the endpoints themselves are
        // never tested.
        float tol = 1f + 0.1f * h;
        int steps = Math.Clamp((int)MathF.Ceiling(h), 2, 64);
        for (int k = 1; k < steps; k++)
        {
            float t = (float)k / steps;
            float surf = ground(a.X + dx * t, a.Z + dz * t);
            float segY = a.Y + (b.Y - a.Y) * t;
            if (MathF.Abs(surf - segY) > tol) return false;
        }
        return true;
    }
}
