using System.Numerics;

namespace I76.Sim.Collision;

using Math = System.Math;

/// A collision polygon: plane normal N, plane distance D and its vertices V.
/// Node is the owning node, -1 when there is none.
public sealed record Poly(Vector3 N, float D, Vector3[] V)
{
    public int Node { get; init; } = -1;
}

/// A level structure a vehicle can crash into, with its damage state,
/// explosion class and optional gate motion.
public sealed class StructureNode
{
    public int Hp;
    public int MaxHp;
    public bool Destroyed;
    public required string Name { get; init; }
    public uint Type { get; init; }
    public uint Flags { get; init; }
    public int Walk { get; init; }
    /// Structure types that take damage.
    public bool Damageable => Type is 2 or 3 or 11 or 12 or 92;
    /// Gate structures (Type 7 or 10) that have not been stripped.
    public bool GateSlot => Type is 7 or 10 && !Stripped;
    public bool Stripped { get; set; }
    public bool Sign => Type == 4;
    public bool Wreck { get; init; }
    public GateMotion? Gate { get; set; }
    public string? Explosion => Type == 3 ? null
        : (Flags & 0x400000) != 0 ? "x1_bldx1"
        : (Flags & 0x800000) != 0 ? "x1_cars1" : null;
    public Vector3? Base { get; set; }
    /// Turns parent ordinals into a world order: chains rooted at -1 are walked
    /// depth-first, every child ranked after its parent.
    public static int[] Order(IReadOnlyList<int> parents)
    {
        var rank = new int[parents.Count];
        // Ranks start at 1 so that 0 marks a structure never reached from a root.
        int next = 1;
        void Visit(int parent, int depth)
        {
            // Recursion stops past depth 64, so deeper descendants, and entries in parent cycles
            // never reached from -1, keep rank 0.
            if (depth > 64) return;
            for (int c = parents.Count - 1; c >= 0; c--)
                if (parents[c] == parent && c != parent)
                {
                    rank[c] = next++;
                    Visit(c, depth + 1);
                }
        }
        Visit(-1, 0);
        return rank;
    }
    public int Parent { get; init; } = -1;
}

/// A structure's scripted travel between its rest position (X = 0) and its end
/// position (X = 1).
public sealed class GateMotion
{
    public float X;
    public bool Moving;
    public float Target = 1f;
    public required Vector3 Offset { get; init; }
    public required Vector3 Delta { get; init; }
    public Vector3 World { get; set; }
    public required float Rate { get; init; }

    /// Starts the motion; a structure already in motion ignores the trigger.
    public bool Trigger()
    {
        if (Moving) return false;
        Moving = true;
        return true;
    }

    /// One motion tick: moves X a fraction of the way to the target and snaps
    /// once every axis of the remaining travel is within 0.2, then reverses the
    /// target for the next trigger. Returns whether the structure moved.
    public bool Tick(float dt)
    {
        if (!Moving) return false;
        // f is the fraction of the remaining distance covered this tick, e.g. dt 0.05 at Rate 4
        // gives 0.2, so X goes from 0 to 0.2 toward a target of 1.
        float f = dt * Rate, d = Target - X;
        X = f is >= 0f and <= .95f ? X + f * d : Target; // a fraction outside [0, 0.95] jumps to the target
        d = Math.Abs(Target - X);
        // Remaining travel is scaled by each axis of Delta, so a long gate snaps later in X than a
        // short one; at Delta.X 10, X must be within 0.02 of the target.
        if (Math.Abs(Delta.X) * d < .2f && Math.Abs(Delta.Y) * d < .2f
            && Math.Abs(Delta.Z) * d < .2f) { X = Target; Target = 1f - Target; Moving = false; }
        return true;
    }

    /// <summary>
    /// Scales World by progress, giving zero offset at rest and the full World at X = 1.
    /// </summary>
    public Vector3 Shift => World * X;
}
