using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>3-D turtle interpretation of an L-system word.</summary>
public sealed class Turtle
{
    public float Angle { get; init; } = 25f;
    public float Roll { get; init; } = 137.5f;
    public float Jitter { get; init; } = 6f;
    public float LengthJitter { get; init; } = 0.15f;
    public float Length { get; init; } = 0.2f;
    public float Radius { get; init; } = 0.02f;
    public float LeafSize { get; init; } = 0.2f;
    public float LengthDecay { get; init; } = 0.85f;
    public float WidthDecay { get; init; } = 0.7f;
    public float LeafDecay { get; init; } = 0.9f;
    public float Taper { get; init; } = 0.92f;
    public float MinRadius { get; init; } = 0.002f;
    public Vector3 Tropism { get; init; } = Vector3.UnitY;
    public float Susceptibility { get; init; }
    public float PadWidth { get; init; } = 0.75f;
    public float Floor { get; init; } = -0.05f;

    /// <summary>
    /// One turtle pose: position, the orthonormal frame H (heading), L (lateral) and U (up), and
    /// the current segment length, radius and leaf size.
    /// </summary>
    private struct State
    {
        public Vector3 P, H, L, U;
        public float Len, Rad, Leaf;
        public int Depth;
    }

    /// <summary>
    /// Reads the word in order. Every random draw comes from rng, so the same seed and word always
    /// give the same plant.
    /// </summary>
    public PlantSkeleton Run(string program, ref VegRng rng)
    {
        var sk = new PlantSkeleton();
        // Starts at the origin heading up +Y, lateral -X and up +Z.
        var st = new State { P = Vector3.Zero, H = Vector3.UnitY, L = -Vector3.UnitX, U = Vector3.UnitZ, Len = Length, Rad = Radius, Leaf = LeafSize };
        var stack = new Stack<State>();

        foreach (var (c, arg) in LSystem.Tokens(program))
        {
            var num = LSystem.Number(arg);
            switch (c)
            {
                case 'F' or 'J': // forward — grow a segment, or extend a petiole along its lateral
                {
                    // With LengthJitter 0.15, each segment's length is scaled by 1 plus 0.15 times
                    // a Bell draw.
                    float len = (num ?? st.Len) * (1f + LengthJitter * rng.Bell());
                    var to = st.P + st.H * len;
                    if (to.Y < Floor) to.Y = Floor;                     // stop a limb going below the ground
                    // Each segment tapers; with Taper 0.92 a 0.02 radius ends at 0.0184, and it
                    // never drops below MinRadius.
                    float rb = MathF.Max(st.Rad * Taper, MinRadius);
                    sk.Segments.Add(new Segment(st.P, to, st.Rad, rb, st.Depth, c == 'J' ? SegmentKind.Joint : SegmentKind.Branch, st.L));
                    st.P = to; st.Rad = rb;
                    // Bending comes after the segment is added, so it only turns the next step.
                    Bend(ref st, len);
                    break;
                }
                case 'f': st.P += st.H * (num ?? st.Len); break;        // move with no geometry
                case 'P':                                                  // a flat padel along the stem
                {
                    var len = (num ?? st.Len) * (1f + LengthJitter * rng.Bell());
                    var at = st.P;
                    // The pitch changes only the heading that growth and bending use afterwards.
                    // The pad itself is still added with the old frame's values, taken before the
                    // call.
                    if (at.Y + st.H.Y * len < Floor) Pitch(ref st, -20f);  // a downward stem points back up instead of through the ground
                    sk.Pads.Add(new Pad(at, st.H, st.U, len, len * PadWidth * (1f + 0.1f * rng.Bell()), st.Depth));
                    // The stem moves on 92% of the pad's length, so the next pad overlaps this one
                    // slightly.
                    st.P = at + st.H * len * 0.92f;                    // growth moves further than the leaf is wide
                    Bend(ref st, len);
                    break;
                }
                case 'L': sk.Leaves.Add(new Leaf(st.P, st.H, st.U, (num ?? st.Leaf) * (1f + 0.2f * rng.Bell()), st.Depth)); break;
                // The default knob size is twice the current radius.
                case 'K': sk.Knobs.Add(new Knob(st.P, st.H, num ?? st.Rad * 2f)); break; // a bloom or fruit — a small cap, not a fan
                case '+': Yaw(ref st, (num ?? Angle) + Jitter * rng.Bell()); break;
                case '-': Yaw(ref st, -(num ?? Angle) + Jitter * rng.Bell()); break;
                case '&': Pitch(ref st, (num ?? Angle) + Jitter * rng.Bell()); break;
                case '^': Pitch(ref st, -(num ?? Angle) + Jitter * rng.Bell()); break;
                case '\\': RollBy(ref st, (num ?? Roll) + Jitter * rng.Bell()); break;
                case '/': RollBy(ref st, -(num ?? Roll) + Jitter * rng.Bell()); break;
                case '|': Yaw(ref st, 180f); break;
                case '$': // level off — bring the lateral horizontal, heading unchanged
                {
                    // L is rebuilt horizontal as the cross product of world up and the heading.
                    // When the heading is close to vertical that product nears zero, so the frame
                    // is left as it is.
                    var l = Vector3.Cross(Vector3.UnitY, st.H);
                    if (l.LengthSquared() > 1e-6f) { st.L = Vector3.Normalize(l); st.U = Vector3.Cross(st.H, st.L); }
                    break;
                }
                // The pushed copy keeps the old depth, so popping also drops back a depth level.
                case '[': stack.Push(st); st.Depth++; break;
                // An unmatched ']' is ignored instead of throwing.
                case ']': if (stack.Count > 0) st = stack.Pop(); break;
                case '!': st.Rad *= num ?? WidthDecay; break;
                case '\'': st.Len *= num ?? LengthDecay; break;
                case '~': st.Leaf *= num ?? LeafDecay; break;
            }
        }

        return sk;
    }

    /// <summary>Bend the heading toward the tropism.</summary>
    private void Bend(ref State st, float len)
    {
        if (Susceptibility == 0f) return;
        // A longer segment bends more, because the pull scales with both susceptibility and
        // length.
        var bent = st.H + Tropism * (Susceptibility * len);
        if (bent.LengthSquared() < 1e-8f) return;
        var target = Vector3.Normalize(bent);
        var axis = Vector3.Cross(st.H, target);
        float s = axis.Length();
        if (s < 1e-6f) return;            // already on the tropism — nothing to bend
        // The sine is capped at 1 so float error cannot push Asin out of its domain and return
        // NaN.
        float ang = MathF.Asin(MathF.Min(1f, s));
        axis /= s;
        // L and U turn with H so the frame stays orthonormal.
        st.L = Rotate(st.L, axis, ang); st.U = Rotate(st.U, axis, ang); st.H = target;
    }

    // Rotations are about the turtle's own axes (degrees): yaw about U, pitch about L, roll about H.
    private static void Yaw(ref State st, float deg) { float a = deg * MathF.PI / 180f; st.H = Rotate(st.H, st.U, a); st.L = Rotate(st.L, st.U, a); }
    private static void Pitch(ref State st, float deg) { float a = deg * MathF.PI / 180f; st.H = Rotate(st.H, st.L, a); st.U = Rotate(st.U, st.L, a); }
    private static void RollBy(ref State st, float deg) { float a = deg * MathF.PI / 180f; st.L = Rotate(st.L, st.H, a); st.U = Rotate(st.U, st.H, a); }

    /// <summary>Rodrigues' rotation of <paramref name="v"/> about the unit axis <paramref name="k"/>.</summary>
    public static Vector3 Rotate(Vector3 v, Vector3 k, float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return v * c + Vector3.Cross(k, v) * s + k * (Vector3.Dot(k, v) * (1f - c));
    }
}
