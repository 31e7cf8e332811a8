/*
 * Builds a mesh for each desert plant species from a seed and a detail tier, and registers the
 * builders in the All dictionary keyed by species id. Branching species build an L-system with
 * Fan, rewrite it a fixed number of times and walk the result with a Turtle into a skeleton.
 * FromSkeleton then turns that skeleton and a per-species Style into tubes, leaf cards, pads and
 * knobs. Rosette, grass and card species place tubes, blades and cards through Shapes directly.
 * Each builder draws from a VegRng made from its seed, so the order of draws fixes the result.
 * Detail 0 is the finest tier; tiers 1 and 2 thin geometry, cut ring counts or fall back to
 * crossed cards.
 */
using System.Globalization;
using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>
/// Procedural builders for desert plant species, plus a registry of those
/// species by id.
/// </summary>
public static class SpeciesCatalog
{
    /// <summary>
    /// Picks the trunk length range, blade colours, blade counts, two-head odds and flower-stalk
    /// odds inside Yucca.
    /// </summary>
    public enum YuccaKind
    {
        Soaptree,
        Soapweed,
        Torrey
    }

    /// <summary>
    /// Chooses the tuft parameters in FormOf and the seed-head style in Tuft. Sacaton has no arm of
    /// its own in either switch, so it always takes their default arms.
    /// </summary>
    public enum GrassKind
    {
        Grama,
        Tobosa,
        Sacaton,
        Dropseed,
        ChinoGrama,
        Sideoats,
        Bluestem
    }

    /// <summary>Display colours (sRGB bytes) converted to the linear space vertices hold.</summary>
    public static Vector4 Srgb(int r, int g, int b)
    {
        // Standard sRGB decoding of one channel. Values at or below 0.04045, which means byte
        // values up to 10, use the straight segment. For example, 10 becomes 0.0392 / 12.92, about
        // 0.003.
        static float Lin(int c)
        {
            var v = c / 255f;
            // Worked example: byte 128 gives v = 0.502, then ((0.502 + 0.055) / 1.055)^2.4, which
            // is about 0.216. Mid-grey bytes land well below half in linear space.
            return v <= 0.04045f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
        }
        // Alpha is always 1; only the three colour channels are decoded.
        return new Vector4(Lin(r), Lin(g), Lin(b), 1f);
    }

    /// <summary>
    /// Returns a randomly varied copy of a colour and consumes two Bell draws from rng on every
    /// call. Callers therefore shift the random sequence by the same amount however the colour
    /// looks. Alpha is forced back to 1.
    /// </summary>
    private static Vector4 Vary(Vector4 c, ref VegRng rng, float amount)
    {
        // Mostly lightness, with a little warm/cool tint: recolouring by hue alone
        // flattens wood into one tone.
        var light = 1f + amount * rng.Bell();
        // The warm term is 0.6 of the lightness spread. It raises red and lowers blue by the same
        // fraction, or the reverse when negative. With amount 0.1 and Bell draws of 1, light is
        // 1.1 and red and blue are scaled by 1.06 and 0.94.
        var warm = amount * 0.6f * rng.Bell();
        // Green takes only the lightness factor, so the tint moves along a red/blue axis and
        // leaves green as the reference.
        return new Vector4(c.X * light * (1f + warm), c.Y * light, c.Z * light * (1f - warm), 1f);
    }

    // Invariant formatting is load-bearing: an L-system is rewritten per instance,
    // so a comma-decimal culture would change produced geometry (and species output).
    private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // ---- skeleton -> mesh ---------------------------------------------------

    private sealed class Style
    {
        /// <summary>
        /// Colour and tuning bundle read by FromSkeleton. JointColour and JointTip are used only
        /// for Joint segments, PadColour only for pads, and BarkBase/BarkTip only for branch tubes.
        /// A species that leaves one unset gets the zero vector for that colour.
        /// </summary>
        public Vector4 BarkBase, BarkTip, JointColour, JointTip, PadColour;
        /// <summary>
        /// Atlas cell for the leaf cards; each species overrides it when it has leaves.
        /// </summary>
        public AtlasCell Leaf = AtlasCell.Creosote;
        public Vector4 LeafColour = Vector4.One;
        /// <summary>
        /// Spread passed to Vary for each leaf card colour.
        /// </summary>
        public float LeafVary = 0.08f;
        public int LeafPlanes = 2;
        /// <summary>
        /// Branch segments whose start radius is below this are not drawn at detail 0.
        /// Lod1MinRadius plays the same part at detail 1.
        /// </summary>
        public float DrawMinRadius = 0.003f;
        public float Lod1MinRadius = 0.012f;
        /// <summary>
        /// At detail 2 the floor is max(0.02, 2 × Lod1MinRadius) unless this is set to a
        /// non-negative value. For example, Lod1MinRadius 0.012 gives a far floor of 0.024.
        /// </summary>
        public float FarMinRadius = -1f;   // -1 = double the LOD1 floor
        /// <summary>
        /// Tint and size factor for spine clusters and fruits. Knobs are drawn only at detail 0, or
        /// at detail 1 when a skeleton has fewer than eight.
        /// </summary>
        public Vector4 KnobColour = Srgb(200, 180, 60);
        public float KnobScale = 1f;
        public float JointBulge = 0.12f;
        public float Roundness = 0.75f;
        /// <summary>
        /// Caps are only requested at detail 0 and for near-vertical leaves; species with Caps
        /// false never get them.
        /// </summary>
        public bool Caps = true;
    }

    /// <summary>
    /// Turns a turtle skeleton into a mesh in plant space, sitting on the ground.
    /// A branch tube that starts where an earlier tube ended, with the same ring
    /// count, reuses that tube's end ring.
    /// </summary>
    private static PlantMesh FromSkeleton(PlantSkeleton sk, Style st, int detail, ref VegRng rng)
    {
        // Works in three passes: tubes for segments, cards for leaves, ellipsoids for pads and
        // knobs. The shared rng advances in that order, so adding or removing a pass changes every
        // later colour.
        var mesh = new PlantMesh();
        // Only the upper bound of the skeleton is used; its top height sets the scale for sway and
        // colour ramps.
        var (_, maxB) = sk.Bounds();
        // The 0.2 floor keeps divisions by height meaningful for very flat skeletons. Example of
        // Sway: a point at full height on the axis gives 1^1.4 = 1. One height out sideways adds
        // the capped 0.15.
        var height = MathF.Max(0.2f, maxB.Y);
        // Sway weight grows with height and, a little, with distance from the stem.
        float Sway(Vector3 p) =>
            MathF.Pow(Math.Clamp(p.Y / height, 0f, 1.2f), 1.4f)
            + 0.15f * MathF.Min(1f, new Vector2(p.X, p.Z).Length() / height);

        // Foliage centroid, for interior-leaf detection and inward card tips.
        var centre = Vector3.Zero;
        // With leaves, the centre is their mean position pulled 15% toward the ground. Without
        // leaves it falls back to mid-height on the stem axis.
        if (sk.Leaves.Count > 0)
        {
            foreach (var l in sk.Leaves) centre += l.Pos;
            centre /= sk.Leaves.Count;
            centre.Y *= 0.85f;   // weight density downward slightly
        }
        else centre = new Vector3(0f, height * 0.5f, 0f);

        // childTube[end] = (tube index, ring count) of the last tube ending there.
        var childTube = new Dictionary<Vector3, (int tube, int n)>();
        // Segments are handled in list order. A tube can only reuse an end ring from a segment
        // that came earlier in the list and was actually drawn.
        foreach (var s in sk.Segments)
        {
            // Joint segments are always drawn whatever their radius. They are never entered in
            // childTube, so branch tubes never reuse a joint's ring.
            if (s.Kind == SegmentKind.Joint)
            {
                // Joint side count by tier: 7 at detail 0, 4 at detail 1, 3 at detail 2.
                var sides = detail == 1 ? 4 : detail == 0 ? 7 : 3;
                // Each joint draws its own colour variation. The tip colour sits halfway between
                // that colour and JointTip, so the whole joint shares one shade.
                var c1 = Vary(st.JointColour, ref rng, 0.06f);
                var c2 = Vector4.Lerp(c1, st.JointTip, 0.5f);
                // The final -1 is the same no-reuse value that branch tubes pass as from when no
                // end ring matches.
                Shapes.Tube(mesh, s.A, s.B, s.Ra, s.Rb, sides, s.Side, c1, c2,
                    Sway(s.A), Sway(s.B), AtlasCell.Cholla, 1f, detail == 0 ? 2 : 1, st.JointBulge,
                    detail < 2, detail == 0 ? 0.12f : 0f, rng.Next(), -1);
                continue;
            }

            // Picks the radius floor for this tier: detail 0 uses DrawMinRadius, detail 1 uses
            // Lod1MinRadius, and detail 2 uses FarMinRadius or the doubled LOD1 floor.
            var drawMin = detail == 1 ? st.Lod1MinRadius
                : detail == 0 ? st.DrawMinRadius
                : (st.FarMinRadius >= 0 ? st.FarMinRadius : MathF.Max(0.02f, st.Lod1MinRadius * 2f));
            // The test uses the start radius Ra. A skipped segment also never enters childTube, so
            // a child that starts at its end cannot reuse a ring.
            if (s.Ra < drawMin) continue;

            // Ring count by start radius and tier. For example, a 0.045 trunk gets 6 sides at
            // detail 0 and 4 at detail 1; anything at detail 2 or thinner than 0.01 gets 3.
            int n = detail == 2 ? 3
                : s.Ra > 0.03f ? (detail == 0 ? 6 : 4)
                : s.Ra > 0.01f ? (detail == 0 ? 4 : 3)
                : 3;
            // Bark colour runs from BarkBase at the ground to BarkTip at the top, by each end's
            // height as a fraction of plant height. Ends above the top clamp to 1.
            var t01 = Math.Clamp(s.A.Y / height, 0f, 1f);
            var t11 = Math.Clamp(s.B.Y / height, 0f, 1f);
            // Reuse needs an exact Vector3 match between this start and a stored end, and the same
            // ring count. A segment thicker or thinner in ring terms than its parent starts its
            // own ring.
            var reuse = childTube.TryGetValue(s.A, out var cr) && cr.n == n ? cr.tube : -1;
            // Removing the entry stops a second child at the same fork from sharing the ring too;
            // later children build their own start rings.
            if (reuse >= 0) childTube.Remove(s.A); // an end ring is reused only once

            var ti = Shapes.Tube(mesh, s.A, s.B, s.Ra, s.Rb, n, s.Side,
                Vector4.Lerp(st.BarkBase, st.BarkTip, t01), Vector4.Lerp(st.BarkBase, st.BarkTip, t11),
                Sway(s.A), Sway(s.B), AtlasCell.Bark, from: reuse);
            // A later tube ending at the same point overwrites the entry. Only a non-negative
            // index returned by Tube is recorded.
            if (ti >= 0) childTube[s.B] = (ti, n);
        }

        // ---- foliage ----
        var leaves = sk.Leaves;

        // Coarser tiers keep every few leaves and enlarge them so the crown
        // keeps its mass.
        if (detail > 0 && leaves.Count > 12)
        {
            // Trims leaves on tiers 1 and 2 when there are more than 12. For example, 100 leaves
            // at detail 1 keep indices 0, 3, …, 99, which is 34 leaves each 1.45 times larger. At
            // detail 2 they keep every sixth, 17 leaves at twice the size.
            var big = leaves.Count > 60;
            var skip = detail == 1 ? (big ? 3 : 2) : (big ? 6 : 4);
            var grow = detail == 1 ? (big ? 1.45f : 1.3f) : (big ? 2.0f : 1.75f);
            var kept = new List<Leaf>();
            for (var i = 0; i < leaves.Count; i++)
            {
                if (i % skip != 0) continue;
                // The with expression makes enlarged copies into a new list, so the skeleton's own
                // Leaves list is left untouched.
                kept.Add(leaves[i] with { Size = leaves[i].Size * grow });
            }
            leaves = kept;
        }

        // Leaves are drawn after all tubes, so their colour draws come after every joint and bark
        // draw.
        foreach (var raw in leaves)
        {
            // Lift leaves whose cards would reach below the ground.
            var l = raw.Pos.Y < raw.Size * 0.5f ? raw with { Pos = raw.Pos with { Y = raw.Size * 0.5f } } : raw;
            // The line above it lifts the card centre to half the card size. For example, a 0.26
            // leaf sitting at y 0.05 moves up to 0.13.
            var col = Vary(st.LeafColour, ref rng, st.LeafVary);
            // Shading by distance from the foliage centre: leaves near the centre are darkened
            // down to 75%, and those beyond 0.6 × height are brightened up to 105%.
            var interior = Math.Clamp(Vector3.Distance(l.Pos, centre) / (height * 0.6f), 0.75f, 1.05f);
            col = new Vector4(col.X * interior, col.Y * interior, col.Z * interior, 1f);
            // Spins each card's up vector by a random angle around its facing, so neighbouring
            // cards do not share an orientation.
            var up = Turtle.Rotate(l.Up, l.Dir, rng.Range(0f, MathF.PI * 2f));
            Shapes.Cards(mesh, l.Pos, l.Dir, up, l.Size, st.Leaf, col, Sway(l.Pos) * 1.1f,
                centre, st.LeafPlanes, lift: 0.35f, roundness: st.Roundness,
                cap: st.Caps && detail == 0 && MathF.Abs(l.Dir.Y) > 0.5f); // viewed end-on from above
        }

        // ---- pads ----
        foreach (var p in sk.Pads)
        {
            // Each pad is an ellipsoid centred halfway along its length. Its thickness is 7% of
            // the length but never below 0.012. Detail sets the ring counts: 4 and 8 at detail 0,
            // 3 and 6 at detail 1, 3 and 4 at detail 2.
            var col = Vary(st.PadColour, ref rng, 0.07f);
            var padCentre = p.Base + p.Dir * (p.Length * 0.5f);
            // The pad's width axis is perpendicular to both its growth direction and its face
            // normal.
            var sideDir = Vector3.Cross(p.Normal, p.Dir);
            Shapes.Ellipsoid(mesh, padCentre, p.Dir, sideDir, p.Length * 0.5f, p.Width * 0.5f,
                MathF.Max(0.012f, p.Length * 0.07f), detail == 0 ? 4 : 3,
                detail == 0 ? 8 : detail == 1 ? 6 : 4, col, Sway(padCentre) * 0.3f, AtlasCell.PadSkin);
        }

        // ---- knobs: spine clusters and fruits ----
        if (detail == 0 || (detail == 1 && sk.Knobs.Count < 8))
        {
            // Each knob is pushed out along its direction by 0.8 of its radius so it sits on the
            // surface, and stretched to 1.25 times along that direction.
            foreach (var k in sk.Knobs)
            {
                var col = Vary(st.KnobColour, ref rng, 0.1f);
                var r = k.Size * st.KnobScale;
                Shapes.Ellipsoid(mesh, k.Pos + k.Dir * r * 0.8f, k.Dir, Shapes.AnyPerpendicular(k.Dir),
                    r * 1.25f, r, r, 3, 5, col * 1.2f, Sway(k.Pos), AtlasCell.Bark);
            }
        }

        // All builders that go through FromSkeleton pass through this press as their last step.
        PressOntoGround(mesh);
        return mesh;
    }

    /// <summary>
    /// Moves vertices below the floor back toward it, keeping only 20% of their depth. For example,
    /// with the default floor -0.08 a vertex at -0.18 ends at -0.10. Vertices above the floor and
    /// all non-position data are left alone.
    /// </summary>
    private static void PressOntoGround(PlantMesh m, float floor = -0.08f)
    {
        for (var i = 0; i < m.Positions.Count; i++)
            if (m.Positions[i].Y < floor)
                m.Positions[i] = m.Positions[i] with { Y = floor + (m.Positions[i].Y - floor) * 0.2f };
    }

    // ---- species ------------------------------------------------------------

    /// <summary>Stems fanned around the base on a golden-angle spiral, optionally spread along the ground.</summary>
    private static string Fan(int n, float lean0, float lean1, string stem, ref VegRng rng, float spread = 0f)
    {
        // Builds one bracketed command group per stem, so each stem starts from the base turtle
        // state.
        var sb = new System.Text.StringBuilder();
        // A random starting azimuth, then steps of 137.5° plus or minus 15°. Successive stems land
        // far apart around the base instead of bunching.
        var az = rng.Range(0f, 360f);
        for (var i = 0; i < n; i++)
        {
            // Draw order per stem is azimuth jitter, then the optional spread distance, then the
            // lean. Changing it changes every species that uses Fan.
            az += 137.5f + rng.Range(-15f, 15f);
            sb.Append('[').Append(LSystem.Cmd('/', az % 360f));
            // Only when spread is positive: the & 90 / ^ 90 pair brackets an f move of spread ×
            // sqrt(uniform). The square root spreads stem bases evenly over a disc instead of
            // crowding them at the centre.
            if (spread > 0) sb.Append(LSystem.Cmd('&', 90f)).Append(LSystem.Cmd('f', spread * MathF.Sqrt(rng.Float()))).Append(LSystem.Cmd('^', 90f));
            // The lean is drawn uniformly between lean0 and lean1 degrees, and the stem string is
            // appended unchanged.
            sb.Append(LSystem.Cmd('&', rng.Range(lean0, lean1))).Append(stem).Append(']');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Creosote: five or more stems fanned with 8–34° lean. The four B rules have probabilities
    /// summing to 1, as do the rule sets of every other system here. The count draw happens before
    /// Fan runs, so it comes first in the random sequence.
    /// </summary>
    public static LSystem CreosoteSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(5 + rng.Int(4), 8f, 34f, "!(1)FB", ref rng),
        Productions =
        [
            new Production('B', 0.24f, "F'[+(26)!B]/(90)B"),
            new Production('B', 0.21f, "F'[-(26)!B]/(90)B"),
            new Production('B', 0.25f, "F'B"),
            new Production('B', 0.30f, "F[&(55)~L]'B"),
        ],
        Finish = { ['B'] = "F[&(35)L]L" }
    };

    /// <summary>
    /// Builds the system, rewrites it four times, walks it with the turtle, then meshes it with rng
    /// in the state the turtle left it.
    /// </summary>
    private static PlantMesh Creosote(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sys = CreosoteSystem(ref rng);
        var str = sys.Rewrite(4, ref rng);
        // Upward tropism with susceptibility 0.5. The radius floor of 0.0025 sits below the
        // style's DrawMinRadius of 0.0035, so the thinnest twigs exist in the skeleton but are not
        // drawn.
        var sk = new Turtle { Angle = 22f, Jitter = 9f, Length = 0.17f, LengthDecay = 0.93f,
            Radius = 0.011f, WidthDecay = 0.8f, Taper = 0.9f, MinRadius = 0.0025f,
            LeafSize = 0.26f, LeafDecay = 0.85f, Tropism = Vector3.UnitY, Susceptibility = 0.5f }.Run(str, ref rng);
        // The Lod1MinRadius of 0.008 also sets the far floor: max(0.02, 0.016) = 0.02.
        var st = new Style
        {
            BarkBase = Srgb(128, 118, 104), BarkTip = Srgb(146, 134, 110),
            Leaf = AtlasCell.Creosote, LeafColour = Srgb(245, 245, 236), LeafVary = 0.10f,
            DrawMinRadius = 0.0035f, Lod1MinRadius = 0.008f, Roundness = 0.6f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>
    /// Saltbush: a denser fan of nine or more stems with wider lean, and leaves placed along the
    /// branches by every rule.
    /// </summary>
    public static LSystem SaltbushSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(9 + rng.Int(5), 25f, 70f, "!(1)B", ref rng),
        Productions =
        [
            new Production('B', 0.40f, "F[+(38)!'L B]'B"),
            new Production('B', 0.35f, "F[-(38)!'L B]/(90)'B"),
            new Production('B', 0.25f, "FL'B"),
        ],
        Finish = { ['B'] = "L" }
    };

    /// <summary>
    /// Three rewrites instead of four, with a high upward susceptibility of 1.1.
    /// </summary>
    private static PlantMesh Saltbush(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sk = new Turtle { Angle = 35f, Jitter = 12f, Length = 0.19f, LengthDecay = 0.86f,
            Radius = 0.012f, Taper = 0.86f, MinRadius = 0.003f,
            LeafSize = 0.42f, LeafDecay = 0.95f, Tropism = Vector3.UnitY, Susceptibility = 1.1f }.Run(SaltbushSystem(ref rng).Rewrite(3, ref rng), ref rng);
        var st = new Style
        {
            BarkBase = Srgb(150, 140, 118), BarkTip = Srgb(170, 162, 140),
            Leaf = AtlasCell.Saltbush, LeafColour = Srgb(250, 250, 246), LeafVary = 0.07f,
            DrawMinRadius = 0.006f, Lod1MinRadius = 0.02f, Roundness = 0.85f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>
    /// Mesquite: three or more stems, each starting with an extra F before branching, and zig-zag
    /// rules turning + and - 15–17° around each fork.
    /// </summary>
    public static LSystem MesquiteSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(3 + rng.Int(4), 28f, 55f, "!(1)F'B", ref rng),
        Productions =
        [
            new Production('B', 0.40f, "F+(17)[&(42)!'B]F-(17)~L'B"),
            new Production('B', 0.30f, "F-(17)[&(38)/(180)!'B]F+(17)'B"),
            new Production('B', 0.30f, "F+(15)LF-(15)'B"),
        ],
        Finish = { ['B'] = "[&(25)L]F(0.12)L" }
    };

    /// <summary>
    /// A thick 0.045 base radius with strong width decay; tropism points downward here, unlike most
    /// species.
    /// </summary>
    private static PlantMesh Mesquite(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sk = new Turtle { Angle = 28f, Jitter = 8f, Length = 0.30f, LengthDecay = 0.87f,
            Radius = 0.045f, WidthDecay = 0.68f, Taper = 0.9f, MinRadius = 0.004f,
            LeafSize = 0.42f, LeafDecay = 0.92f, Tropism = -Vector3.UnitY, Susceptibility = 0.22f }.Run(MesquiteSystem(ref rng).Rewrite(4, ref rng), ref rng);
        // Dark bark with a lighter tip. Lod1MinRadius 0.014 gives a far floor of max(0.02, 0.028)
        // = 0.028.
        var st = new Style
        {
            BarkBase = Srgb(92, 78, 66), BarkTip = Srgb(120, 100, 80),
            Leaf = AtlasCell.Mesquite, LeafColour = Srgb(246, 250, 236), LeafVary = 0.08f,
            DrawMinRadius = 0.005f, Lod1MinRadius = 0.014f, Roundness = 0.7f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>Tree cholla: jointed cactus with disc spine knobs and fruits at the tips.</summary>
    public static LSystem ChollaSystem(ref VegRng rng) => new()
    {
        Axiom = $"F({Num(rng.Range(0.12f, 0.30f))})/(40)F(0.14)!(0.75)'(1)C",
        Productions =
        [
            new Production('C', 0.34f, "J'/(137)[&(58)C]/(137)[&(62)C]"),
            new Production('C', 0.24f, "J'/(120)[&(60)C]/(120)[&(60)C]/(120)C"),
            new Production('C', 0.32f, "J'/(90)[&(65)C]C"),
            new Production('C', 0.10f, "J'K"),
        ],
        Finish = { ['C'] = "J" }
    };

    /// <summary>
    /// Five rewrites. MinRadius 0.035 is high because the joints are fat cylinders, not twigs.
    /// </summary>
    private static PlantMesh Cholla(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sk = new Turtle { Angle = 45f, Jitter = 10f, Length = 0.20f, LengthDecay = 0.96f, LengthJitter = 0.2f,
            Radius = 0.06f, Taper = 0.95f, MinRadius = 0.035f, Tropism = Vector3.UnitY, Susceptibility = 0.7f }.Run(ChollaSystem(ref rng).Rewrite(5, ref rng), ref rng);
        // No leaf settings: cholla skeletons are drawn from Joint segments and knobs, and
        // BarkBase/BarkTip only colour any plain F segments.
        var st = new Style
        {
            BarkBase = Srgb(150, 140, 120), BarkTip = Srgb(160, 150, 128),
            JointColour = Srgb(240, 242, 232), JointTip = Srgb(252, 248, 232),
            KnobColour = Srgb(206, 180, 64), KnobScale = 0.45f, JointBulge = 0.10f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>Prickly pear: flattened pads budding from pad notches, with spine tufts.</summary>
    public static LSystem PricklyPearSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(3 + rng.Int(3), 28f, 62f, "P Q", ref rng),
        Productions =
        [
            new Production('Q', 0.26f, "[+(32)/(22)P Q]"),
            new Production('Q', 0.26f, "[-(32)\\(22)P Q]"),
            new Production('Q', 0.30f, "[+(36)/(18)P Q][-(36)\\(18)P Q]"),
            new Production('Q', 0.10f, "[+(10)K][-(25)K]"),
            new Production('Q', 0.08f, "")
        ],
        Finish = { ['Q'] = "" }
    };

    /// <summary>
    /// The Turtle sets no Radius here; pads come from the P symbols and the Floor and PadWidth
    /// settings.
    /// </summary>
    private static PlantMesh PricklyPear(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        // Knob sizes are replaced after the turtle run and before meshing, so FromSkeleton sees
        // them all at 0.028.
        var sk = new Turtle { Angle = 32f, Jitter = 9f, Length = 0.25f, LengthDecay = 0.97f, PadWidth = 0.8f,
            Floor = 0.02f, Tropism = Vector3.UnitY, Susceptibility = 1.2f }.Run(PricklyPearSystem(ref rng).Rewrite(4, ref rng), ref rng);
        // Areoles are small dark dots: small knobs read as a faint specked crown.
        for (var i = 0; i < sk.Knobs.Count; i++) sk.Knobs[i] = sk.Knobs[i] with { Size = 0.028f };
        // Only pad and knob colours are set; the other Style colours keep their defaults.
        var st = new Style
        {
            PadColour = Srgb(242, 246, 238),
            KnobColour = Srgb(118, 34, 64), KnobScale = 1f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    public static LSystem TamariskSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(8 + rng.Int(4), 6f, 30f, "!(1)FB", ref rng, spread: 0.35f),
        Productions =
        [
            new Production('B', 0.35f, "F[+(30)!'BL]'B"),
            new Production('B', 0.35f, "F[-(30)!'BL]/(90)'B"),
            new Production('B', 0.30f, "FL'B"),
        ],
        Finish = { ['B'] = "LF(0.15)L" }
    };

    /// <summary>
    /// Long 0.36 segments with downward tropism and a low susceptibility of 0.12.
    /// </summary>
    private static PlantMesh Tamarisk(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sk = new Turtle { Angle = 30f, Jitter = 10f, Length = 0.36f, LengthDecay = 0.90f,
            Radius = 0.022f, WidthDecay = 0.7f, Taper = 0.9f, MinRadius = 0.003f,
            LeafSize = 0.62f, LeafDecay = 0.95f, Tropism = -Vector3.UnitY, Susceptibility = 0.12f }.Run(TamariskSystem(ref rng).Rewrite(4, ref rng), ref rng);
        // Caps is false, so tamarisk leaf cards never get end caps even at detail 0.
        var st = new Style
        {
            BarkBase = Srgb(96, 52, 40), BarkTip = Srgb(130, 70, 54),
            Leaf = AtlasCell.Tamarisk, LeafColour = Srgb(248, 248, 244), LeafVary = 0.08f,
            DrawMinRadius = 0.006f, Lod1MinRadius = 0.014f, Roundness = 0.7f, Caps = false,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    public static LSystem WillowSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(7 + rng.Int(5), 0f, 18f, "!(1)F(0.25)A", ref rng, spread: 0.9f),
        Productions =
        [
            new Production('A', 0.30f, "F[+(28)L]/(137)'A"),
            new Production('A', 0.30f, "F[-(28)L][+(20)/(90)L]/(137)'A"),
            new Production('A', 0.25f, "F[+(35)!F(0.2)L]/(137)'A"),
            new Production('A', 0.15f, "FL'A"),
        ],
        Finish = { ['A'] = "LF(0.15)L" }
    };

    /// <summary>
    /// Six rewrites and a LengthDecay of 0.97 keep willow wands long and thin.
    /// </summary>
    private static PlantMesh Willow(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sk = new Turtle { Angle = 24f, Jitter = 6f, Length = 0.32f, LengthDecay = 0.97f,
            Radius = 0.013f, Taper = 0.94f, MinRadius = 0.003f,
            LeafSize = 0.46f, LeafDecay = 0.95f, Tropism = Vector3.UnitY, Susceptibility = 0.3f }.Run(WillowSystem(ref rng).Rewrite(6, ref rng), ref rng);
        var st = new Style
        {
            BarkBase = Srgb(110, 84, 54), BarkTip = Srgb(150, 110, 62),
            Leaf = AtlasCell.Willow, LeafColour = Srgb(246, 248, 240), LeafVary = 0.07f,
            DrawMinRadius = 0.005f, Lod1MinRadius = 0.01f, Roundness = 0.6f, Caps = false,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>Yucca: blade rosettes on an optional trunk with a dead-leaf skirt, and now and then a flower stalk.</summary>
    private static PlantMesh Yucca(ulong seed, int detail, YuccaKind kind)
    {
        // form is forked before any other draw, and only the flower stalk reads it. The stalk
        // choice and sizes therefore do not depend on how many blades a tier drew from rng.
        var rng = new VegRng(seed);
        var form = rng.Fork(0xF10);
        var mesh = new PlantMesh();

        // Soapweed has no trunk (0). Soaptree draws 0.4–1.4 and Torrey 0.9–2.1.
        var trunk = kind == YuccaKind.Soaptree ? rng.Range(0.4f, 1.4f)
            : kind == YuccaKind.Torrey ? rng.Range(0.9f, 2.1f) : 0f;
        var green = kind == YuccaKind.Soaptree ? Srgb(150, 164, 96)
            : kind == YuccaKind.Torrey ? Srgb(104, 124, 66) : Srgb(132, 152, 112);
        var dark = kind == YuccaKind.Soaptree ? Srgb(120, 140, 80)
            : kind == YuccaKind.Torrey ? Srgb(92, 112, 60) : Srgb(110, 132, 100);
        var dry = Srgb(150, 136, 110);
        var wood = Srgb(132, 120, 100);

        // Tall soaptrees and torreys sometimes carry two heads.
        var rosettes = kind == YuccaKind.Soaptree && trunk > 1.1f && rng.Float() < 0.45f ? 2
            : kind == YuccaKind.Torrey && trunk > 1.3f && rng.Float() < 0.6f ? 2 : 1;

        // Sway values for skirt leaves and rosette blades are scaled by heights over this crown
        // height.
        var top = trunk + 0.7f; // rosette crown height for sway ratios

        if (trunk > 0f)
        {
            Shapes.Tube(mesh, Vector3.Zero, new Vector3(0, trunk, 0),
                kind == YuccaKind.Torrey ? 0.12f : 0.085f, kind == YuccaKind.Torrey ? 0.09f : 0.07f,
                detail == 0 ? 6 : 4, Vector3.UnitX, wood, wood, swayA: 0f, swayB: 0.3f,
                AtlasCell.Bark);

            // Dead skirt sheathing the upper trunk.
            var skirt = detail switch { 1 => 14, 0 => 34, _ => 0 };
            // Skirt blade count: 14 at detail 1 and 34 at detail 0, times 5/2 for Torrey. Torrey
            // at detail 0 gets 85, others 34. Detail 2 gets none.
            var dead = skirt * (kind == YuccaKind.Torrey ? 5 : 2) / 2;
            var spread = kind == YuccaKind.Torrey ? 0.05f : 0.02f;
            for (var i = 0; i < dead; i++)
            {
                // Each dead blade hangs from a random height below the trunk top. Torrey uses up
                // to 85% of the trunk, others at most 0.6 or 60% of it.
                var y = trunk - rng.Range(0.02f, kind == YuccaKind.Torrey ? trunk * 0.85f
                    : MathF.Min(0.6f, trunk * 0.6f));
                var az = i * 2.39996f + rng.Range(-0.2f, 0.2f); // golden-angle spiral
                var rad = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
                // The blade points outward and down; Torrey skirts flare twice as far out as the
                // others.
                var up = Vector3.Normalize(rad * (kind == YuccaKind.Torrey ? 0.7f : 0.35f) - Vector3.UnitY);
                var deadCol = kind == YuccaKind.Torrey ? Srgb(168, 156, 128) : dry;
                Shapes.Blade(mesh, new Vector3(0, y, 0) + rad * (kind == YuccaKind.Torrey ? 0.1f : 0.08f), up, rad * 0.08f,
                    kind == YuccaKind.Torrey ? rng.Range(0.4f, 0.6f) : rng.Range(0.3f, 0.45f), spread,
                    segments: 1, Vary(deadCol, ref rng, 0.08f), Vary(deadCol, ref rng, 0.10f) * 0.85f,
                    swayBase: y / top * 0.3f, swayTip: y / top * 0.3f, AtlasCell.DeadLeaves,
                    crown: new Vector3(0, y + 0.1f, 0));
            }
        }

        for (var r = 0; r < rosettes; r++)
        {
            // Trunkless soapweed heads sit at 0.1 above the ground.
            var head = new Vector3(0, MathF.Max(0.1f, trunk), 0);
            if (rosettes > 1)
            {
                // A two-headed plant branches each head from 0.1 below the trunk top. Each head
                // takes its own random azimuth plus r·π, and its branch tip becomes the head.
                var off = rng.Range(0f, MathF.PI * 2f) + r * MathF.PI;
                var tip = head + new Vector3(MathF.Cos(off) * 0.3f, 0.35f, MathF.Sin(off) * 0.3f);
                Shapes.Tube(mesh, head - new Vector3(0, 0.1f, 0), tip, 0.07f, 0.06f,
                    detail == 0 ? 5 : 3, Vector3.UnitX, wood, wood, 0.25f, 0.35f, AtlasCell.Bark);
                head = tip;
            }

            // Blade count per head is split between heads with integer division. Detail 1 keeps
            // 2/5 and detail 2 keeps 1/5; for example, a single soaptree head has 160, 64 or 32
            // blades.
            var count = (kind == YuccaKind.Soaptree ? 160 : kind == YuccaKind.Torrey ? 140 : 64) / rosettes;
            if (detail > 0) count = count * (detail == 1 ? 2 : 1) / 5;
            var bladeLength = kind == YuccaKind.Soaptree ? 0.7f : kind == YuccaKind.Torrey ? 0.85f : 0.52f;
            var width = kind == YuccaKind.Torrey ? (detail == 0 ? 0.048f : 0.062f) : 0.024f;
            for (var i = 0; i < count; i++)
            {
                // Blades sweep evenly in sine of elevation from a low start to straight up. With a
                // trunk the start is sin −0.77 (soaptree) or −0.6 (Torrey), so lower blades hang
                // down. Trunkless soapweed starts at −0.12.
                var lat = (i + 0.5f) / count;
                var el = MathF.Asin((trunk > 0 ? (kind == YuccaKind.Torrey ? -0.6f : -0.77f) : -0.12f)
                    + (1f - (trunk > 0 ? (kind == YuccaKind.Torrey ? -0.6f : -0.77f) : -0.12f)) * lat);
                var az = i * 2.39996f + rng.Range(-0.1f, 0.1f); // phyllotactic spiral
                var dir = new Vector3(MathF.Cos(el) * MathF.Cos(az), MathF.Sin(el), MathF.Cos(el) * MathF.Sin(az));
                // Upward blades are shorter: a vertical blade gets 0.7 of the base length, a
                // horizontal one 1.05.
                var len = bladeLength * rng.Range(0.8f, 1.15f) * (1.05f - 0.35f * MathF.Max(0f, dir.Y));
                // Blades pointing more than about 11.5° below horizontal count as outer and are
                // blended toward dry colours.
                var outer = dir.Y < -0.2f;
                var g = outer ? Vector4.Lerp(green, dry, 0.55f) : green;
                var d = outer ? Vector4.Lerp(dark, dry, 0.7f) : dark;

                Shapes.Blade(mesh, head + dir * 0.04f, dir,
                    new Vector3(0, kind == YuccaKind.Torrey ? -0.03f : -0.06f, 0), len,
                    width, segments: detail == 0 ? 2 : 1, Vary(g, ref rng, 0.06f), Vary(d, ref rng, 0.06f),
                    swayBase: (head.Y + 0.2f) / (top + 0.2f) * 0.7f,
                    swayTip: (head.Y + 0.2f) / (top + 0.2f), AtlasCell.Blade,
                    keel: kind == YuccaKind.Torrey ? 0.25f : 0f, twist: 0f, tipWidth: 0.002f,
                    belly: kind == YuccaKind.Torrey ? 0.35f : 0f,
                    crown: trunk > 0f ? head : head - new Vector3(0, 0.25f, 0), 0.7f);
            }

            // Only the first head can carry a stalk, and only the form stream decides whether it
            // does.
            if (r != 0) continue; // flower stalk rides the main rosette only
            // A stalk appears when the form draw is below 0.45 for soaptree or 0.35 for the other
            // kinds.
            if (form.Float() >= (kind == YuccaKind.Soaptree ? 0.45f : kind == YuccaKind.Torrey ? 0.35f : 0.35f)) continue;
            var h = kind == YuccaKind.Soaptree ? form.Range(1.0f, 1.8f)
                : kind == YuccaKind.Torrey ? form.Range(0.6f, 0.95f) : form.Range(0.5f, 0.9f);
            var stem0 = head + new Vector3(0f, 0.15f, 0f);
            var tiltDir = new Vector3(form.Range(-0.08f, 0.08f), 1f, form.Range(-0.08f, 0.08f));
            var stem1 = stem0 + Vector3.Normalize(tiltDir) * h;
            var stem = Srgb(130, 120, 80);
            Shapes.Tube(mesh, stem0, stem1, 0.018f, 0.008f, 4,
                Vector3.UnitX, stem, stem, 0.6f, 1.1f, AtlasCell.Bark);

            // One flowering cluster as a stack of cards along the upper stem.
            var clusters = detail switch { 1 => 2, 0 => 5, _ => 1 };
            var lo = kind == YuccaKind.Torrey ? 0.25f : 0.5f;
            var size = kind == YuccaKind.Torrey ? 0.55f : 0.32f;
            for (var c = 0; c < clusters; c++)
            {
                // Clusters start at fraction lo of the stem and step evenly upward without
                // reaching the tip. Torrey with five clusters sits at 0.25, 0.40, 0.55, 0.70 and
                // 0.85.
                var t = lo + (1f - lo) * c / clusters;
                var p = Vector3.Lerp(stem0, stem1, t);
                var az = c * 2.4f;
                var normal = Vector3.Normalize(new Vector3(MathF.Cos(az) * 0.6f, 1f, MathF.Sin(az) * 0.6f));
                // Cards shrink toward the top: size goes from 1.2 × h × size at t 0 down to 0.8 ×
                // h × size at t 1.
                Shapes.Cards(mesh, p, normal, Vector3.UnitX, h * size * (1.2f - 0.4f * t),
                    AtlasCell.YuccaFlowers, Srgb(250, 246, 226),
                    sway: 0.9f, crown: stem1 - new Vector3(0, h * 0.25f, 0),
                    planes: 2, lift: 0.35f, roundness: 0.5f);
            }
        }

        PressOntoGround(mesh);
        return mesh;
    }

    /// <summary>Per-kind grass tuft parameters.</summary>
    private readonly record struct GrassForm(int Blades, float Length, float Width, float Upright,
        Vector4 Green, Vector4 Dry, float Dead, float Crown, int Stems);

    /// <summary>
    /// Maps each grass kind to its tuft parameters. Sacaton is the only enum member without an
    /// explicit arm, so it takes the default: the most blades (70), the longest length (0.62) and
    /// the widest crown.
    /// </summary>
    private static GrassForm FormOf(GrassKind kind) => kind switch
    {
        GrassKind.Grama => new GrassForm(54, 0.22f, 0.010f, 0.40f, Srgb(124, 132, 92), Srgb(190, 172, 126), 0.40f, 0.06f, 7),
        GrassKind.Tobosa => new GrassForm(54, 0.36f, 0.011f, 0.75f, Srgb(126, 134, 100), Srgb(178, 166, 132), 0.50f, 0.07f, 0),
        GrassKind.Dropseed => new GrassForm(48, 0.30f, 0.010f, 0.55f, Srgb(128, 138, 94), Srgb(192, 178, 132), 0.38f, 0.06f, 5),
        GrassKind.ChinoGrama => new GrassForm(44, 0.15f, 0.009f, 0.35f, Srgb(126, 136, 96), Srgb(194, 178, 134), 0.45f, 0.05f, 9),
        GrassKind.Sideoats => new GrassForm(44, 0.28f, 0.012f, 0.55f, Srgb(116, 136, 86), Srgb(182, 162, 118), 0.38f, 0.06f, 6),
        GrassKind.Bluestem => new GrassForm(58, 0.44f, 0.010f, 0.85f, Srgb(108, 130, 118), Srgb(180, 126, 84), 0.45f, 0.07f, 7),
        _ => new GrassForm(70, 0.62f, 0.010f, 0.65f, Srgb(136, 140, 98), Srgb(198, 182, 138), 0.45f, 0.11f, 9),
    };

    /// <summary>
    /// Decides the clump layout, then builds either full tufts (detail 0) or crossed cards sized
    /// from a blade-only tuft. Last, it squeezes everything below 0.006 up to that height.
    /// </summary>
    private static PlantMesh Grass(ulong seed, int detail, GrassKind kind)
    {
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        var form = FormOf(kind);

        // Clump layout decides how many tufts and where they stand.
        var clumps = new List<(Vector3 pos, float scale)>();
        // One draw picks the layout: below 0.4 a single tuft; 0.4–0.75 a full tuft plus one or
        // more small satellites; otherwise three tufts around an empty centre.
        var shape = rng.Float();
        if (shape < 0.4f)
        {
            clumps.Add((Vector3.Zero, 1f));
        }
        else if (shape < 0.75f)
        {
            clumps.Add((Vector3.Zero, 1f));
            var n = 1 + rng.Int(2);
            var az0 = rng.Range(0f, MathF.PI * 2f);
            for (var i = 0; i < n; i++)
            {
                var az = az0 + i * rng.Range(1.6f, 2.6f);
                // Satellites stand 0.9–1.5 blade lengths out at 35–60% scale. In the three-tuft
                // layout the tufts sit closer, 0.45–0.8 lengths out, with the first at 0.85 scale.
                var dist = form.Length * rng.Range(0.9f, 1.5f);
                clumps.Add((new Vector3(MathF.Cos(az) * dist, 0, MathF.Sin(az) * dist),
                    rng.Range(0.35f, 0.6f)));
            }
        }
        else
        {
            var az0 = rng.Range(0f, MathF.PI * 2f);
            for (var i = 0; i < 3; i++)
            {
                var az = az0 + i * 2.1f + rng.Range(-0.3f, 0.3f);
                var dist = form.Length * rng.Range(0.45f, 0.8f);
                clumps.Add((new Vector3(MathF.Cos(az) * dist, 0, MathF.Sin(az) * dist),
                    i == 0 ? 0.85f : rng.Range(0.5f, 0.75f)));
            }
        }

        foreach (var (pos, scale) in clumps)
        {
            // Each clump gets its own generator seeded from one rng draw. How much a tuft draws
            // cannot shift the positions or seeds of later clumps.
            var cr = new VegRng(rng.Next());
            if (detail == 0) Tuft(mesh, ref cr, form, kind, pos, scale);
            else
            {
                var tuft = new PlantMesh();
                // The sizing tuft draws from the copy tr. cr still starts at the clump seed when
                // it picks the card angles.
                var tr = cr;
                Tuft(tuft, ref tr, form, kind, Vector3.Zero, scale, blades: true);
                var radii = tuft.Positions.Select(p => new Vector2(p.X, p.Z).Length()).Order().ToList();
                var heights = tuft.Positions.Select(p => p.Y).Order().ToList();
                // Card half-width is 2.1 × the 90th-percentile horizontal radius of the blade
                // vertices. Height is 1.1 × the 95th-percentile height, so a few stray blades do
                // not inflate the card.
                var radius = 2.1f * radii[(int)(radii.Count * 0.9f)];
                var topH = heights[(int)(heights.Count * 0.95f)] * 1.1f;
                // Full-size clumps get 3 planes at detail 1 and 2 at detail 2; clumps below 0.7
                // scale get a single plane.
                var planes = scale >= 0.7f ? (detail == 1 ? 3 : 2) : 1;
                // The card colour is 30% toward dry and dimmed to 95%. W is reset because scaling
                // the vector also scaled alpha.
                var c = (Vector4.Lerp(form.Green, form.Dry, 0.3f) * 0.95f) with { W = 1f };
                var az0 = cr.Range(0f, MathF.PI);
                for (var p = 0; p < planes; p++)
                {
                    // Planes are spread evenly over half a turn, with small jitter, from a random
                    // start.
                    var a = az0 + p * MathF.PI / planes + cr.Range(-0.15f, 0.15f);
                    Shapes.SplitCard(mesh, pos, new Vector3(MathF.Cos(a), 0, MathF.Sin(a)), Vector3.UnitY,
                        radius, topH, AtlasCell.GrassTuft, Vary(c, ref cr, 0.06f), 0.9f,
                        pos - new Vector3(0, topH * 0.8f, 0), 0.45f);
                }
            }
        }

        // Flatten onto the ground: grass is laid against terrain.
        for (var i = 0; i < mesh.Positions.Count; i++)
            if (mesh.Positions[i].Y < 0.006f)
                mesh.Positions[i] = mesh.Positions[i] with
                {
                    Y = 0.006f + (mesh.Positions[i].Y - 0.006f) * 0.04f
                };

        // The flatten above keeps 4% of the depth below 0.006. For example, a vertex at −0.1 ends
        // at about 0.0018.
        return mesh;
    }

    /// <summary>
    /// Adds one tuft at position at: living and dead blades, then fallen thatch, then seed stems
    /// for tufts at scale 0.5 or more. With blades set it stops after the living blades, and Grass
    /// uses that to measure card size.
    /// </summary>
    private static void Tuft(PlantMesh m, ref VegRng rng, GrassForm f, GrassKind kind, Vector3 at, float sc, bool blades = false)
    {
        // Crown width, blade length and blade count grow with tuft scale.
        var crown = f.Crown * MathF.Sqrt(sc);
        var len = f.Length * sc;
        // At least eight blades. For example, grama at scale 0.5 gets (int)(54 × 0.707) = 38.
        var n = Math.Max(8, (int)(f.Blades * MathF.Sqrt(sc)));
        var ashy = Srgb(150, 144, 128);
        for (var i = 0; i < n; i++)
        {
            var az = i * 2.39996f + rng.Range(-0.4f, 0.4f);
            // sqrt of a uniform draw spreads blade roots evenly over the crown disc; rF near 1
            // means an outer blade.
            var rF = MathF.Sqrt(rng.Float());
            var dir = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            var stray = rng.Float() < 0.13f; // stray bending bladelet
            // Lean is elevation above horizontal in radians, capped at 1.5, just under vertical.
            // Stray blades lie low at 0.2–0.5. Others lean out more the farther they stand from
            // the centre; for grama (Upright 0.4) an edge blade gets about 1.45 − 0.67 = 0.78.
            var lean = stray ? rng.Range(0.2f, 0.5f) : 1.45f - rF * (0.85f - f.Upright * 0.45f) + rng.Range(-0.18f, 0.18f);
            lean = MathF.Min(lean, 1.5f);
            // Only non-stray blades can be tipped, with 60% odds. Tipped blades are 28–65% of full
            // length and stand 0.15 more upright.
            var tipped = !stray && rng.Float() < 0.6f;
            var bladeLen = len * (tipped ? rng.Range(0.28f, 0.65f) : rng.Range(0.7f, 1.15f)) * (stray ? 1.1f : 1f);
            if (tipped) lean = MathF.Min(1.5f, lean + 0.15f);
            // Curl grows for less upright kinds, longer blades and outer blades. Stray blades get
            // an extra 0.35.
            var curl = rng.Range(0.25f, 0.85f) * (1.1f - f.Upright * 0.7f) * MathF.Pow(bladeLen / len, 0.7f) * (0.6f + 0.6f * rF) + (stray ? 0.35f : 0f);
            var side = Vector3.Cross(dir, Vector3.UnitY);
            var up = Vector3.Normalize(dir * MathF.Cos(lean) + Vector3.UnitY * MathF.Sin(lean));
            var droop = -Vector3.UnitY * curl + dir * (curl * 0.25f) + side * rng.Range(-0.25f, 0.25f);
            // Dead blades are straw-coloured from base to tip.
            var tipFrac = stray || rng.Float() < f.Dead * (0.55f + 0.9f * rF);
            Vector4 colBase, colTip;
            if (tipFrac)
            {
                var straw = Vary(f.Dry, ref rng, 0.09f);
                // This extra draw only happens for dead blades; 40% of them are blended halfway to
                // the ashy grey.
                if (rng.Float() < 0.4f) straw = Vector4.Lerp(straw, ashy, 0.5f);
                colBase = straw * 0.82f;
                colTip = straw * 1.06f;
            }
            else
            {
                var green = Vary(f.Green, ref rng, 0.08f);
                colBase = green * 0.9f;
                colTip = Vector4.Lerp(green, f.Dry, rng.Range(0.35f, 0.75f)) * 1.05f;
            }
            // Scaling the colours also scaled alpha, so both are reset to 1.
            colBase.W = colTip.W = 1f;
            // Grass bends under wind, so sway = whole blade above the root
            Shapes.Blade(m, at + dir * (crown * rF), up, droop, bladeLen, f.Width * rng.Range(0.75f, 1.3f) * MathF.Sqrt(sc),
                segments: tipped ? 2 : 3,
                colBase: colBase, colTip: colTip,
                swayBase: 0f, swayTip: 1f,
                cell: AtlasCell.Grass, keel: 0f, twist: rng.Range(-1.4f, 1.4f), tipWidth: 0f, belly: 0f,
                crown: null, 0.6f, 0.6f, rng.Float());
        }

        // Returning here skips the thatch and seed-stem draws too, so a blade-only tuft consumes
        // fewer random numbers than a full one.
        if (blades) return; // blades only: used to size the card tiers

        // Dead thatch from last season, lying about the tuft.
        var thatch = (int)(n * 0.4f);
        for (var i = 0; i < thatch; i++)
        {
            var az = rng.Range(0f, MathF.PI * 2f);
            var rF2 = MathF.Sqrt(rng.Float()) * 1.25f;
            var d = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            var lean2 = rng.Range(0.3f, 1.25f);
            var tDir = Vector3.Normalize(d * MathF.Cos(lean2) + Vector3.UnitY * MathF.Sin(lean2));
            var tc = (Vary(Vector4.Lerp(f.Dry, ashy, rng.Range(0.3f, 0.8f)), ref rng, 0.08f) * 0.78f) with { W = 1f };
            Shapes.Blade(m, at + d * (crown * rF2), tDir, -Vector3.UnitY * rng.Range(0.1f, 0.5f),
                len * rng.Range(0.15f, 0.35f), f.Width * 1.8f * MathF.Sqrt(sc),
                segments: 2, colBase: tc * 0.85f, colTip: tc, swayBase: 0f, swayTip: 0.3f,
                cell: AtlasCell.Grass, keel: 0f, twist: rng.Range(-1f, 1f), tipWidth: 0f, belly: 0f,
                crown: null, 0.6f, 0.6f, rng.Float());
        }

        // Flower and seedhead stems standing over the clump.
        if (sc < 0.5f) return;
        var seeds = kind is GrassKind.Grama or GrassKind.ChinoGrama;
        var stemTint = kind == GrassKind.Bluestem ? Srgb(150, 112, 84) : Srgb(162, 148, 110);
        var stems = (int)MathF.Round(f.Stems * sc);
        for (var i = 0; i < stems; i++)
        {
            var az = rng.Range(0f, MathF.PI * 2f);
            var to = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            var dir = Vector3.Normalize(to * rng.Range(0.12f, 0.4f) + Vector3.UnitY);
            // Stem height by kind, scaled by sc. Tobosa never reaches this switch, so its default
            // arm serves only Sacaton.
            var height = sc * kind switch
            {
                GrassKind.Grama => rng.Range(0.28f, 0.42f),
                GrassKind.ChinoGrama => rng.Range(0.20f, 0.30f),
                GrassKind.Dropseed => rng.Range(0.45f, 0.72f),
                GrassKind.Sideoats => rng.Range(0.50f, 0.78f),
                GrassKind.Bluestem => rng.Range(0.60f, 0.92f),
                _ => rng.Range(0.80f, 1.05f),
            };
            var droop = to * 0.1f - Vector3.UnitY * rng.Range(0.05f, 0.15f);
            var base_ = at + to * (crown * 0.4f);
            // The stem curve is quadratic: straight growth along dir plus droop that grows with
            // t², so the tip bends most.
            Vector3 Along(float t) => base_ + dir * (height * t) + droop * (height * t * t);
            var tip = Along(1f);
            var headDir = Vector3.Normalize(dir + droop * 2f);
            Shapes.Blade(m, base_, dir, droop, height, 0.0045f, 3, stemTint * 0.85f, stemTint,
                swayBase: 0f, swayTip: 1.1f, AtlasCell.Grass, keel: 0f, twist: 0f, tipWidth: 0.003f, belly: 0f,
                crown: null, 0.6f, 0.6f, 0f);
            // The tiny added offset keeps the vector non-zero when headDir is vertical, where its
            // cross product with UnitY vanishes.
            var side = Vector3.Normalize(Vector3.Cross(headDir, Vector3.UnitY) + new Vector3(0.0001f));
            if (seeds)
            {
                // Grama gets one small flag at the tip. Chino grama gets two on opposite sides,
                // the second 12% of the height lower.
                for (var s = 0; s < (kind == GrassKind.ChinoGrama ? 2 : 1); s++)
                {
                    var anchor = Along(1f - 0.12f * s);
                    var dirOut = s == 0 ? side : -side;
                    Shapes.Blade(m, anchor, Vector3.Normalize(dirOut + headDir * 0.5f), new Vector3(0, -0.5f, 0),
                        0.045f, 0.011f, 2, Srgb(132, 104, 82), Srgb(168, 140, 104),
                        swayBase: 1.1f, swayTip: 1.2f, AtlasCell.Grass, keel: 0f, twist: 0.6f, tipWidth: 0f, belly: 0f,
                        crown: null, 0.6f, 0.6f, rng.Float());
                }
            }
            else if (kind == GrassKind.Sideoats)
            {
                // Sideoats hangs twelve small pods down one side of the upper half of the stem, at
                // t from 0.5 to just under 1.
                for (var pod = 0; pod < 12; pod++)
                {
                    var t = 0.5f + 0.5f * pod / 12f;
                    var pd = Vector3.Normalize(side * 0.55f - Vector3.UnitY + dir * 0.1f);
                    Shapes.Blade(m, Along(t), pd, Vector3.Zero, 0.024f, 0.010f, 1,
                        Srgb(156, 124, 100), Srgb(182, 146, 108), 1.1f, 1.15f, AtlasCell.Grass,
                        0f, 0f, 0f, 0f, null, 0.6f, 0.6f);
                }
            }
            else if (kind == GrassKind.Bluestem)
            {
                for (var s = 0; s < 2; s++)
                {
                    // Bluestem gets two panicle cards, at 80% and 64% of the stem.
                    Shapes.Cards(m, Along(0.8f - 0.16f * s), headDir, Vector3.UnitX, 0.12f * sc,
                        AtlasCell.Panicle, Srgb(236, 232, 222), 1.1f, Along(0.5f), planes: 1, lift: 0.35f, roundness: 0.3f);
                }
            }
            else
            {
                // Dropseed and Sacaton get one spike card ending near the tip. Dropseed's spike is
                // 0.22 × sc long, Sacaton's 0.32 × sc.
                var spikeLen = (kind == GrassKind.Dropseed ? 0.22f : 0.32f) * sc;
                Shapes.Cards(m, tip - headDir * (spikeLen * 0.78f), headDir, Vector3.UnitX, spikeLen,
                    AtlasCell.Panicle, kind == GrassKind.Dropseed ? Srgb(232, 220, 192) : Srgb(244, 238, 222), 1.1f, tip - headDir * (spikeLen * 1.25f), 1, 0.35f, 0.3f);
            }
        }
    }

    /// <summary>
    /// A seated tumbleweed: single-plane cards around a centre at 0.85 × radius. It is not pressed
    /// onto the ground.
    /// </summary>
    private static PlantMesh Tumbleweed(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        var radius = rng.Range(0.25f, 0.4f);
        var centre = new Vector3(0, radius * 0.85f, 0);
        // Card count by tier: 4 at detail 0, 2 otherwise.
        var pairs = detail == 0 ? 4 : 2;
        var dry = rng.Float() < 0.4f ? Srgb(214, 226, 196) : Srgb(250, 244, 230);
        for (var p = 0; p < pairs; p++)
        {
            var normal = Vector3.Normalize(new Vector3(rng.Bell(), 1.5f, rng.Bell())); // tilted over
            // Each card's up vector turns around its normal by p·π/pairs, so the cards cross at
            // even angles.
            var up = Turtle.Rotate(Vector3.UnitX, normal, p * MathF.PI / pairs);
            // Each card is placed one radius back along its normal from the centre.
            Shapes.Cards(mesh, centre - normal * radius, normal, up, 2f * radius,
                AtlasCell.Tumbleweed, Vary(dry, ref rng, 0.06f), 0.6f, centre - new Vector3(0, radius, 0),
                planes: 1, lift: 0.5f, roundness: 0.8f);
        }
        return mesh;
    }

    /// <summary>
    /// A loose tumbleweed ball for rolling: six cards crossing at a common centre
    /// two units above the origin, turned together by a random rotation and
    /// shaded once.
    /// </summary>
    public static PlantMesh RollingTumbleweed(ulong seed)
    {
        // Has no detail tier and no entry in All. It bakes its own shading before returning.
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        var centre = new Vector3(0, 2f, 0);
        const float phi = 1.618034f;
        // Six axes through opposite vertex pairs of an icosahedron.
        Vector3[] axes =
        [
            new(0f, 1f, phi), new(0f, 1f, -phi), new(1f, phi, 0f),
            new(-1f, phi, 0f), new(phi, 0f, 1f), new(-phi, 0f, 1f),
        ];
        // A quaternion from three Bell draws and w = 1, normalised, gives one random rotation
        // shared by all six cards.
        var turn = Quaternion.Normalize(new Quaternion(rng.Bell(), rng.Bell(), rng.Bell(), 1f));
        var dry = Srgb(222, 208, 186);
        foreach (var axis in axes)
        {
            var up = Vector3.Normalize(Vector3.Transform(axis, turn));
            // Builds a normal perpendicular to the card's up axis, crossing with UnitX instead
            // when up is within about 25° of vertical, where a cross with UnitY would be near
            // zero.
            var normal = Vector3.Normalize(Vector3.Cross(up, MathF.Abs(up.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
            // Cards vary from 1.84 to 2.1 across, roughly the ball's diameter.
            var size = 2f * rng.Range(0.92f, 1.05f);
            Shapes.Cards(mesh, centre - normal * (size * 0.5f), normal, up, size,
                AtlasCell.Tumbleweed, Vary(dry, ref rng, 0.07f), 0.6f, centre,
                planes: 1, lift: 0.5f, roundness: 0.8f);
        }
        PlantShading.Bake(mesh, null);
        return mesh;
    }

    private static PlantMesh Snakeweed(ulong seed, int detail)
    {
        // Broom snakeweed (Gutierrezia sarothrae): a low cloud of slender stems
        // with small yellow heads, drawn as crossed cards.
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        // Cards are 1.6 × the drawn height, and their crown point sits 0.4 × height below the
        // ground.
        var height = rng.Range(0.3f, 0.5f);
        // Three crossed planes at detail 0 and two otherwise, evenly spread over half a turn with
        // ±0.2 radian jitter.
        var planes = detail == 0 ? 3 : 2;
        var gold = Srgb(246, 248, 238);
        for (var p = 0; p < planes; p++)
        {
            var u = p * MathF.PI / planes + rng.Range(-0.2f, 0.2f);
            var normal = new Vector3(MathF.Cos(u), 0, MathF.Sin(u));
            Shapes.Cards(mesh, Vector3.Zero, Vector3.UnitY, normal, height * 1.6f,
                AtlasCell.Forb, Vary(gold, ref rng, 0.06f), 0.8f,
                new Vector3(0f, -height * 0.4f, 0f), planes: 1, lift: 0.5f, roundness: 0.6f);
        }
        return mesh;
    }

    // ---- whole undergrowth, per-instance geometry ---------------------------

    public static LSystem SandSageSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(9 + rng.Int(5), 10f, 42f, "!(1)B", ref rng),
        Productions =
        [
            new Production('B', 0.36f, "F[+(30)!'L B]'B"),
            new Production('B', 0.36f, "F[-(30)!' B]/(90)'B"),
            new Production('B', 0.28f, "F'B"),
        ],
        Finish = { ['B'] = "[&(20)L]L" }
    };

    /// <summary>
    /// Three rewrites, with thin 0.009 stems and moderate upward tropism.
    /// </summary>
    private static PlantMesh SandSage(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sys = SandSageSystem(ref rng);
        var str = sys.Rewrite(3, ref rng);
        var sk = new Turtle { Angle = 28f, Jitter = 10f, Length = 0.21f, LengthDecay = 0.90f,
            Radius = 0.009f, Taper = 0.86f, MinRadius = 0.0025f,
            LeafSize = 0.36f, LeafDecay = 0.95f, Tropism = Vector3.UnitY, Susceptibility = 0.6f }.Run(str, ref rng);
        var st = new Style
        {
            BarkBase = Srgb(110, 102, 88), BarkTip = Srgb(132, 126, 110),
            Leaf = AtlasCell.SandSage, LeafColour = Srgb(240, 246, 248), LeafVary = 0.08f,
            DrawMinRadius = 0.004f, Lod1MinRadius = 0.012f, Roundness = 0.65f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    public static LSystem ShinnerySystem(ref VegRng rng) => new()
    {
        Axiom = Fan(14 + rng.Int(9), 10f, 42f, "!(1)F(0.06)L A", ref rng, spread: 1.2f),
        Productions =
        [
            new Production('A', 0.30f, "F[+(48)!'L A][&(60)L]'A"),
            new Production('A', 0.30f, "F[-(48)!'L A]/(90)L'A"),
            new Production('A', 0.40f, "F[&(55)L]L'A"),
        ],
        Finish = { ['A'] = "[&(30)L]L" }
    };

    /// <summary>
    /// Short 0.16 segments and low susceptibility keep the shoots low.
    /// </summary>
    private static PlantMesh Shinnery(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sys = ShinnerySystem(ref rng);
        var str = sys.Rewrite(3, ref rng);
        var sk = new Turtle { Angle = 35f, Jitter = 12f, Length = 0.16f, LengthDecay = 0.90f,
            Radius = 0.010f, Taper = 0.88f, MinRadius = 0.003f,
            LeafSize = 0.30f, LeafDecay = 0.95f, Tropism = Vector3.UnitY, Susceptibility = 0.35f }.Run(str, ref rng);
        var st = new Style
        {
            BarkBase = Srgb(100, 90, 78), BarkTip = Srgb(120, 108, 90),
            Leaf = AtlasCell.ShinOak, LeafColour = Srgb(246, 248, 240), LeafVary = 0.10f,
            DrawMinRadius = 0.005f, Lod1MinRadius = 0.011f, Roundness = 0.8f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>Gray oak shrub form: low multi-stemmed spreading shrub.</summary>
    public static LSystem GrayOakSystem(ref VegRng rng) => new()
    {
        Axiom = Fan(4 + rng.Int(4), 12f, 40f, "!(1)F[&(60)L]'B", ref rng, spread: 0.35f),
        Productions =
        [
            new Production('B', 0.32f, "F[+(38)!'B]/(137)~L'B"),
            new Production('B', 0.28f, "F[-(38)!'B]/(137)'B"),
            new Production('B', 0.22f, "F[&(55)~L]+(18)'B"),   // low outer branches
            new Production('B', 0.18f, "F[+(32)!'B][-(32)!'B]'B"), // fork point
        ],
        Finish = { ['B'] = "[&(30)L]F(0.1)L" }
    };

    /// <summary>
    /// Thick 0.040 base radius with fast width decay. Lod1MinRadius 0.016 gives a far floor of
    /// 0.032.
    /// </summary>
    private static PlantMesh GrayOak(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sys = GrayOakSystem(ref rng);
        var str = sys.Rewrite(4, ref rng);
        var sk = new Turtle { Angle = 30f, Jitter = 12f, Length = 0.30f, LengthDecay = 0.84f,
            Radius = 0.040f, WidthDecay = 0.68f, Taper = 0.88f, MinRadius = 0.004f,
            LeafSize = 0.46f, LeafDecay = 0.90f, Tropism = Vector3.UnitY, Susceptibility = 0.25f }.Run(str, ref rng);
        var st = new Style
        {
            BarkBase = Srgb(92, 86, 80), BarkTip = Srgb(112, 104, 94),
            Leaf = AtlasCell.GrayOak, LeafColour = Srgb(240, 246, 236), LeafVary = 0.08f,
            DrawMinRadius = 0.006f, Lod1MinRadius = 0.016f, Roundness = 0.8f,
        };
        return FromSkeleton(sk, st, detail, ref rng);
    }

    /// <summary>Ocotillo: many straight, rarely branching stems clustered from the base.</summary>
    public static LSystem OcotilloSystem(ref VegRng rng)
    {
        // Wand-like stems rising from a small base, each with its own lean and
        // length, built from long straight segments.
        var sb = new System.Text.StringBuilder();
        // Eight or more wands, each placed like Fan places stems with spread 0.12. Each also
        // carries a length factor of 0.6–1.15 through the ' command.
        var stems = 8 + rng.Int(13);
        var az = rng.Range(0f, 360f);
        for (var i = 0; i < stems; i++)
        {
            az += 137.5f + rng.Range(-15f, 15f);
            sb.Append('[').Append(LSystem.Cmd('/', az % 360f))
              .Append(LSystem.Cmd('&', 90f)).Append(LSystem.Cmd('f', 0.12f * MathF.Sqrt(rng.Float()))).Append(LSystem.Cmd('^', 90f))
              .Append(LSystem.Cmd('&', rng.Range(3f, 24f))).Append(LSystem.Cmd('\'', rng.Range(0.6f, 1.15f)))
              .Append("!(1)C]");
        }
        // C grows one straight segment tipped by a leaf per rewrite with 96% odds, and otherwise
        // forks a short side wand. After nine rewrites most wands are long straight chains.
        return new()
        {
            Axiom = sb.ToString(),
            Productions =
            [
                new Production('C', 0.96f, "FLC"),    // one straight segment, tipped by a leaf cluster
                new Production('C', 0.04f, "F[+(16)!(0.8)FLC]LC"),
            ],
            Finish = { ['C'] = "FL" }
        };
    }

    /// <summary>
    /// Rewrites nine times with LengthDecay 1, so segment lengths vary only through LengthJitter
    /// and the per-wand ' factor.
    /// </summary>
    private static PlantMesh Ocotillo(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var sys = OcotilloSystem(ref rng);
        var str = sys.Rewrite(9, ref rng);
        var sk = new Turtle { Angle = 20f, Jitter = 3f, Length = 0.36f, LengthDecay = 1f, LengthJitter = 0.12f,
            Radius = 0.022f, Taper = 0.93f, MinRadius = 0.008f,
            LeafSize = 0.30f, LeafDecay = 1f, Tropism = Vector3.UnitY, Susceptibility = 0.03f }.Run(str, ref rng);

        // Ocotillo leafs out only after rain: many plants stand bare, and only
        // some carry blooms.
        var hasApical = rng.Float() < 0.6f;        // 60% of plants show any green
        // Bloom odds are drawn whether or not the plant has leaves, so the draw sequence does not
        // depend on hasApical.
        var blooms = rng.Float() < 0.5f;            // 50% of plants bloom
        if (!hasApical) sk.Leaves.Clear();

        // Blooms sit on stem tips that nothing grows on from.
        var bloomTips = new List<(Vector3 near, Vector3 dir)>();
        if (blooms)
        {
            // A tip is a segment end where no segment starts. Each such tip is kept with 70% odds,
            // and its direction comes from its own segment.
            var parentEnds = new HashSet<Vector3>(sk.Segments.Select(x => x.A));
            foreach (var seg in sk.Segments) if (!parentEnds.Contains(seg.B) && rng.Float() < 0.7f)
                    bloomTips.Add((seg.B, Vector3.Normalize(seg.B - seg.A)));
        }

        // Tips are found before merging. Merging keeps the B of each run's last segment, and a run
        // always stops at a free tip, so every tip position is still a stem end after the merge.
        if (detail > 0) MergeChains(sk, detail + 1);

        // Bare plants get greyer bark. The explicit FarMinRadius of 0.008 replaces the
        // doubled-floor rule, which would give max(0.02, 0.012) = 0.02 at detail 2.
        var st = new Style
        {
            BarkBase = hasApical ? Srgb(110, 102, 86) : Srgb(128, 122, 110),
            BarkTip = hasApical ? Srgb(128, 118, 96) : Srgb(146, 140, 126),
            Leaf = AtlasCell.OcotilloLeaf, LeafColour = Srgb(240, 246, 230), LeafVary = 0.08f,
            DrawMinRadius = 0.004f, Lod1MinRadius = 0.006f, FarMinRadius = 0.008f,
            Roundness = 0.5f, Caps = false,
        };

        var mesh = FromSkeleton(sk, st, detail, ref rng);

        // Red blooms at the free stem tips.
        foreach (var (near, dir) in bloomTips)
        {
            // Bloom cards are added after FromSkeleton's ground press, so they are never pressed.
            Shapes.Cards(mesh, near - dir * 0.05f, dir, Shapes.AnyPerpendicular(dir), 0.24f,
                AtlasCell.RedFlowers, Srgb(250, 244, 240), 1.1f, near - dir * 0.6f,
                planes: detail == 2 ? 1 : 2, lift: 0.45f, roundness: 0.4f);
        }
        return mesh;
    }

    /// <summary>
    /// Walks the segment list in order and joins up to n consecutive branch segments when each
    /// starts exactly where the one before it ended. The result keeps the first segment's start,
    /// start radius and other fields, with the last one's end and end radius. Joint segments always
    /// pass through alone.
    /// </summary>
    private static void MergeChains(PlantSkeleton sk, int n)
    {
        // Joins runs of up to n connected branch segments into one segment,
        // keeping the first start and the last end.
        var merged = new List<Segment>();
        for (var i = 0; i < sk.Segments.Count; )
        {
            var seg = sk.Segments[i];
            var j = i + 1;
            // A run stops at the list end, at n segments, at a non-branch segment or at the first
            // break in the chain. For example, with n 3, a chain of seven linked branches becomes
            // three segments covering 3, 3 and 1.
            while (j < sk.Segments.Count && (j - i) < n
                && sk.Segments[j].Kind == SegmentKind.Branch && seg.Kind == SegmentKind.Branch
                && sk.Segments[j].A == sk.Segments[j - 1].B)
            {
                j++;
            }
            merged.Add(seg with { B = sk.Segments[j - 1].B, Rb = sk.Segments[j - 1].Rb });
            i = j;
        }
        // The skeleton's segment list is replaced in place, so the caller's skeleton holds the
        // merged list afterward.
        sk.Segments.Clear();
        sk.Segments.AddRange(merged);
    }

    /// <summary>Sotol: clump of long ribbon-like leaves fanning outward.</summary>
    private static PlantMesh Sotol(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        // The stalk choice and sizes come only from this separate stream forked at the start.
        var form = rng.Fork(0xF10);
        var mesh = new PlantMesh();
        var height = rng.Range(0.3f, 0.5f);
        var trunkTop = new Vector3(0, height, 0);
        var green = Srgb(122, 142, 96);
        var olive = Srgb(150, 154, 112);
        var dry = Srgb(160, 146, 116);
        // Ribbon count and width trade off by tier: 200 narrow ribbons at detail 0, 80 at detail 1
        // and 34 wide ones at detail 2.
        var ribbons = detail switch { 1 => 80, 0 => 200, _ => 34 };
        var width = detail switch { 1 => 0.042f, 0 => 0.028f, _ => 0.060f };
        for (var i = 0; i < ribbons; i++)
        {
            var lat = (i + 0.5f) / ribbons;
            // Sine of elevation runs from −0.45 up to 1.0 across the ribbons, so the first ribbons
            // droop and the last point straight up.
            var el = MathF.Asin(-0.45f + 1.45f * lat);
            var az = i * 2.39996f + rng.Range(-0.15f, 0.15f);
            var dir = new Vector3(MathF.Cos(el) * MathF.Cos(az), MathF.Sin(el), MathF.Cos(el) * MathF.Sin(az));
            // Upright ribbons are up to 20% shorter than level ones.
            var len = rng.Range(0.65f, 0.95f) * (1f - 0.2f * MathF.Max(0f, dir.Y));
            var outer = dir.Y < -0.15f;
            var g = outer ? Vector4.Lerp(green, dry, 0.6f) : green;
            var d = outer ? dry : olive;
            // Droop is strongest for near-horizontal ribbons, 0.22 downward, and weakest for
            // vertical ones, 0.1.
            var p = new Vector3(0f, -0.1f - 0.12f * (1f - MathF.Abs(dir.Y)), 0f);
            Shapes.Blade(mesh, trunkTop + dir * 0.05f, dir, p, len,
                width, segments: detail == 0 ? 2 : 1,
                Vary(g, ref rng, 0.06f), Vary(d, ref rng, 0.08f),
                swayBase: 0.3f, swayTip: 1f, AtlasCell.Blade, keel: 0,
                twist: rng.Range(-0.6f, 0.6f), tipWidth: width * 0.3f, belly: 0f, crown: trunkTop, 0.7f);
        }

        // 30% of plants carry a tall stalk between 2 and 3.8 long.
        if (form.Float() < 0.3f)
        {
            var h = form.Range(2f, 3.8f);
            var stem0 = trunkTop + new Vector3(0f, 0.2f, 0f);
            var tilt = Vector3.Normalize(new Vector3(form.Range(-0.04f, 0.04f), 1, form.Range(-0.04f, 0.04f)));
            var stem1 = stem0 + tilt * h;
            var wood = Srgb(150, 132, 92);
            Shapes.Tube(mesh, stem0, stem1, 0.025f, 0.01f, detail == 0 ? 5 : 3,
                Vector3.UnitX, wood, wood, swayA: 0.4f, swayB: 1f, AtlasCell.Bark);
            var clusters = detail switch { 1 => 3, 0 => 7, _ => 2 };
            for (var c = 0; c < clusters; c++)
            {
                // Clusters sit on the upper part of the stalk from t 0.52 upward. Card size is h ×
                // (0.5 / clusters + 0.08), so fewer clusters get larger cards; with 7, each is
                // about 0.15 h.
                var t = 0.52f + 0.44f * c / clusters;
                var p = Vector3.Lerp(stem0, stem1, t);
                Shapes.Cards(mesh, p, stem1 - stem0, Vector3.UnitX, h * (0.5f / clusters + 0.08f),
                    AtlasCell.Panicle, Srgb(236, 222, 180), sway: 1f,
                    crown: p - (stem1 - stem0) * 0.1f, planes: 2, lift: 0.5f, roundness: 0.3f);
            }
        }

        // The shallower floor of −0.03 keeps the drooping ribbons closer to the ground plane.
        PressOntoGround(mesh, floor: -0.03f);
        return mesh;
    }

    /// <summary>Beargrass (Nolina): dense mop of grass-like leaves, sometimes with a tall flower stalk.</summary>
    private static PlantMesh Beargrass(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        // Separate stream for the flower stalk, as in Sotol and Yucca.
        var form = rng.Fork(0xF10);
        var mesh = new PlantMesh();
        var green = Srgb(110, 132, 72);
        var sheath = Srgb(146, 148, 96);
        var dry = Srgb(172, 158, 120);
        // Leaf count and width trade off by tier: 120 narrow leaves at detail 0 down to 22 wide
        // ones at detail 2.
        var count = detail switch { 1 => 50, 0 => 120, _ => 22 };
        var width = detail switch { 1 => 0.020f, 0 => 0.013f, _ => 0.030f };
        for (var i = 0; i < count; i++)
        {
            var az = i * 2.39996f + rng.Range(-0.2f, 0.2f);
            var rad = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            // spread is the horizontal share of the leaf direction. Leaves that lean further out
            // also droop more, with up to 0.18 + 0.27 of downward pull.
            var spread = rng.Range(0.05f, 0.6f);
            var dir = Vector3.Normalize(rad * spread + Vector3.UnitY);
            var len = rng.Range(0.9f, 1.3f);
            var droop = rad * 0.15f - Vector3.UnitY * (0.18f + 0.45f * spread);
            // About 12% of leaves use dry colours at both base and tip.
            var bad = rng.Float() < 0.12f;
            Shapes.Blade(mesh, rad * rng.Range(0f, 0.06f), dir, droop,
                len, width, detail switch { 1 => 3, 0 => 4, _ => 2 },
                Vary(bad ? dry : green, ref rng, 0.07f),
                Vary(bad ? dry : sheath, ref rng, 0.08f),
                swayBase: 0f, swayTip: 1f, AtlasCell.Grass, keel: 0,
                twist: rng.Range(-1f, 1f), tipWidth: width * 0.2f);
        }

        if (form.Float() < 0.3f)
        {
            var h = form.Range(1.1f, 1.7f);
            var tipDir = new Vector3(form.Range(-0.15f, 0.15f), 1, form.Range(-0.15f, 0.15f));
            // The stalk rises from the origin with slight tilt. Detail 0 hangs three panicle cards
            // at 62%, 74% and 86% of the tip vector; other tiers hang one.
            var tip = Vector3.Normalize(tipDir) * h;
            var stem = Srgb(170, 160, 112);
            Shapes.Tube(mesh, Vector3.Zero, tip, 0.01f, 0.005f, 3,
                Vector3.UnitX, stem, stem, swayA: 0f, swayB: 1f, AtlasCell.Bark);
            var segs = detail == 0 ? 3 : 1;
            for (var c = 0; c < segs; c++)
            {
                Shapes.Cards(mesh, tip * (0.62f + 0.12f * c), tip, Vector3.UnitX, h * 0.4f,
                    AtlasCell.Panicle, Srgb(244, 236, 206), 1.1f, tip * 0.4f, planes: 2, lift: 0.45f, roundness: 0.3f);
            }
        }

        PressOntoGround(mesh, floor: -0.03f);
        return mesh;
    }

    /// <summary>Century plant (agave): low grey-green blade rosette, rarely with a tall branched flower stalk.</summary>
    private static PlantMesh Agave(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var form = rng.Fork(0xF10);
        var mesh = new PlantMesh();
        var grey = Srgb(150, 172, 166);
        var teal = Srgb(136, 158, 148);
        // One overall size factor per plant, 0.85–1.15, scales every blade length.
        var scale = rng.Range(0.85f, 1.15f);
        // Blade count by tier: 40, 24 or 14. The random phase turns the whole spiral so plants
        // don't line up.
        var count = detail switch { 1 => 24, 0 => 40, _ => 14 };
        var phase = rng.Range(0f, MathF.PI * 2f);
        for (var i = 0; i < count; i++)
        {
            var lat = (i + 0.5f) / count;
            var az = phase + i * 2.39996f + rng.Range(-0.08f, 0.08f);
            var rad = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            // Elevation runs from 10° for the first, outer blades to about 82° for the last, inner
            // ones, rising fastest at first because of the 0.75 power.
            var el = (10f + 72f * MathF.Pow(lat, 0.75f)) * MathF.PI / 180f;
            var dir = rad * MathF.Cos(el) + Vector3.UnitY * MathF.Sin(el);
            // Outer blades are longest: 0.66 × scale at the start down to 0.48 × scale for the
            // innermost.
            var len = scale * (0.66f - 0.18f * lat * lat) * rng.Range(0.92f, 1.08f);
            var width = len * (detail == 0 ? 0.26f : 0.30f);
            // Outer blades get an upward bend of up to 0.22, fading to none for inner ones, plus a
            // slight inward pull.
            var droop = new Vector3(0f, 0.22f * (1f - lat), 0f) - rad * 0.04f;
            Shapes.Blade(mesh, rad * 0.05f + new Vector3(0f, 0.05f, 0f), dir, droop,
                len, width, detail == 0 ? 3 : 2,
                Vary(grey, ref rng, 0.05f), Vary(teal, ref rng, 0.05f),
                swayBase: 0.1f, swayTip: 0.3f, AtlasCell.AgaveBlade,
                keel: 0.3f, twist: 0f, tipWidth: 0.012f, belly: 0.55f);
        }

        // Only 10% of plants carry the tall stalk.
        if (form.Float() < 0.1f)
        {
            var h = form.Range(3f, 4.5f);
            var tip = new Vector3(form.Range(-0.06f, 0.06f), 1, form.Range(-0.06f, 0.06f));
            var stem1 = Vector3.Normalize(tip) * h;
            var wood = Srgb(140, 120, 82);
            Shapes.Tube(mesh, new Vector3(0f, 0.2f, 0f), stem1, 0.05f, 0.02f,
                detail == 0 ? 5 : 3, Vector3.UnitX, wood, wood, swayA: 0.1f, swayB: 1f, AtlasCell.Bark);
            // Seven side branches, or three at detail 2, climb the top 40% of the stalk on a
            // golden-angle spiral. Their reach shrinks toward the top.
            var segs = detail == 2 ? 3 : 7;
            for (var c = 0; c < segs; c++)
            {
                var t = 0.6f + 0.38f * c / segs;
                var p = stem1 * t;
                var az = c * 2.39996f;
                var outward = new Vector3(MathF.Cos(az), 0.35f, MathF.Sin(az));
                var pp = p + Vector3.Normalize(outward) * (0.35f * (1.2f - t));
                // Branch tubes are drawn only on tiers 0 and 1; at detail 2 the flower cards float
                // at the branch ends.
                if (detail < 2) Shapes.Tube(mesh, p, pp, 0.012f, 0.008f, 3, Vector3.UnitY, wood, wood, swayA: 1f, swayB: 1.1f, AtlasCell.Bark);
                Shapes.Cards(mesh, pp - new Vector3(0f, 0.08f, 0f), Vector3.UnitY, outward, 0.32f,
                    AtlasCell.YuccaFlowers, Srgb(240, 206, 90), 1.1f, p,
                    detail == 2 ? 1 : 2, 0.4f, 0.5f, false);
            }
        }

        PressOntoGround(mesh, floor: -0.03f);
        return mesh;
    }

    /// <summary>Lechuguilla (Agave lechuguilla): tight cluster of small spiky rosettes.</summary>
    private static PlantMesh Lechuguilla(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        // Uses a different fork salt from the other rosette species; this stream decides rosette
        // count, placement, scale and the stalk.
        var form = rng.Fork(417);
        var mesh = new PlantMesh();
        var green = Srgb(150, 166, 94);
        var olive = Srgb(160, 160, 98);
        // The first rosette sits at the centre at full scale. Later ones sit 0.25–0.5 out at
        // 55–85% scale.
        var rosettes = 1 + form.Int(4);
        for (var r = 0; r < rosettes; r++)
        {
            var az = form.Range(0f, MathF.PI * 2f);
            var off = r == 0 ? 0f : form.Range(0.25f, 0.5f);
            var center = new Vector3(MathF.Cos(az) * off, 0, MathF.Sin(az) * off);
            var scale = r == 0 ? 1f : form.Range(0.55f, 0.85f);
            // Each rosette's blades draw from their own fork of rng, keyed by rosette index, so
            // one rosette's blade draws do not shift another's.
            var rr = rng.Fork((ulong)r + 1);
            var blades = detail switch { 1 => 14, 0 => 26, _ => 8 };
            for (var i = 0; i < blades; i++)
            {
                var lat = (i + 0.5f) / blades;
                var az2 = i * 2.39996f + rr.Range(-0.2f, 0.2f);
                var rad = new Vector3(MathF.Cos(az2), 0f, MathF.Sin(az2));
                // Blades range from 28° to 80° elevation. Length drops by up to 25% toward the
                // inner blades, and width is a fixed share of length.
                var el = (28f + 52f * lat) * MathF.PI / 180f;
                var dir = rad * MathF.Cos(el) + Vector3.UnitY * MathF.Sin(el);
                var len = scale * rr.Range(0.32f, 0.46f) * (1f - 0.25f * lat);
                var width = len * (detail == 0 ? 0.10f : 0.130f);
                // Droop bends blades upward and inward, cupping the rosette.
                var droop = new Vector3(0f, 0.22f, 0f) - rad * 0.14f;
                Shapes.Blade(mesh, center + rad * 0.02f, dir, droop,
                    len, width, detail == 0 ? 2 : 1,
                    Vary(green, ref rr, 0.07f), Vary(olive, ref rr, 0.07f),
                    swayBase: 0.1f, swayTip: 0.4f, AtlasCell.AgaveBlade,
                    keel: 0.4f, tipWidth: 0.002f, belly: 0.35f);
            }
        }

        // 12% of plants carry a stalk 2–3 tall with panicle clusters on its upper half.
        if (form.Float() < 0.12f)
        {
            var h = form.Range(2f, 3f);
            var tip = Vector3.Normalize(new Vector3(form.Range(-0.08f, 0.08f), 1, form.Range(-0.08f, 0.08f))) * h;
            var stem = Srgb(140, 128, 84);
            Shapes.Tube(mesh, new Vector3(0f, 0.1f, 0f), tip, 0.018f, 0.006f, 3,
                Vector3.UnitX, stem, stem, swayA: 0.1f, swayB: 1f, AtlasCell.Bark);
            var clusters = detail switch { 1 => 2, 0 => 4, _ => 2 };
            for (var c = 0; c < clusters; c++)
            {
                Shapes.Cards(mesh, tip * (0.55f + 0.42f * c / clusters), tip, Vector3.UnitX, h * 0.18f,
                    AtlasCell.Panicle, Srgb(220, 196, 120), sway: 1f,
                    crown: tip * 0.4f, planes: 2, lift: 0.5f, roundness: 0.3f);
            }
        }

        PressOntoGround(mesh, floor: -0.03f);
        return mesh;
    }

    /// <summary>
    /// Candelilla: spindly leafless green-ashy wax stems massed knee-high near
    /// the ground. Coarser tiers use crossed cards.
    /// </summary>
    private static PlantMesh Candelilla(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        var height = rng.Range(0.32f, 0.55f);

        // Tiers 1 and 2 return crossed cards only: 3 planes at detail 1, 2 at detail 2, each
        // slightly wider than tall.
        if (detail > 0) // Cards fallback LOD
        {
            var planes = detail switch { 1 => 3, _ => 2 };
            var a0l = rng.Range(0f, MathF.PI);
            for (var p = 0; p < planes; p++)
            {
                var a = a0l + p * MathF.PI / planes;
                Shapes.Card(mesh, Vector3.Zero,
                    new Vector3(MathF.Cos(a), 0, MathF.Sin(a)), Vector3.UnitY,
                    height * 1.1f, height * 1.05f, AtlasCell.Candelilla,
                    Vary(Srgb(236, 240, 236), ref rng, 0.05f), sway: 0.9f,
                    crown: new Vector3(0f, -height * 0.5f, 0f), roundness: 0.5f);
            }
            return mesh;
        }

        // Each stem has two legs: a first one leaning out from near the centre,
        // and a second one continuing upward that reuses the first leg's end ring.
        var count = 40 + rng.Int(24);
        var wood = Srgb(138, 154, 128);
        for (var i = 0; i < count; i++)
        {
            var az = i * 2.39996f + rng.Range(-0.3f, 0.3f);
            var rad = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
            // Stem bases spread over a disc of radius 0.16. Stems nearer the edge lean out more,
            // since the outward term scales by 0.5 + 4 × rF, up to 1.14.
            var rF = 0.16f * MathF.Sqrt(rng.Float());
            var pivot = rad * rF; // stem base, spread around the centre
            var reach = height * rng.Range(0.55f, 1.1f);
            var azRad = rad * rng.Range(0.02f, 0.25f) * (0.5f + rF * 4f);
            var dirA = Vector3.Normalize(azRad + Vector3.UnitY);
            var A = pivot + dirA * (reach * 0.5f);
            // The second leg turns slightly from the first, by at most 0.12 outward or 0.08
            // inward, before normalising.
            var dirB = Vector3.Normalize(dirA + rad * rng.Range(-0.08f, 0.12f));
            var B = A + dirB * (reach * 0.5f);
            var col = Vary(wood, ref rng, 0.06f);
            // The first leg's tube index is kept so the second leg can pass it as from and reuse
            // its end ring.
            var lo = Shapes.Tube(mesh, pivot, A, 0.0055f, 0.005f, 3, rad,
                col, col, swayA: 0f, swayB: 0.5f,
                AtlasCell.Blade);
            Shapes.Tube(mesh, A, B, 0.005f, 0.0042f, 3, rad,
                col, col * 1.05f, swayA: 0.5f, swayB: 1f,
                AtlasCell.Blade, 1f, 1, 0f, true, 0f, 0ul, lo);
        }
        // Candelilla skips the ground press; all stems start at y 0 and rise.
        return mesh;
    }

    /// <summary>
    /// Buffalograss: a low prostrate mat of short curled blades pressed onto
    /// the ground. Coarser tiers use crossed cards.
    /// </summary>
    private static PlantMesh Buffalograss(ulong seed, int detail)
    {
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        var bladeLen = rng.Range(0.10f, 0.15f);
        var spread = rng.Range(0.55f, 0.8f);

        // Coarse tiers draw crossed cards 0.85 × spread wide and 0.7 × blade length tall: 3 planes
        // at detail 1, 2 at detail 2.
        if (detail > 0) // Cards fallback LOD
        {
            var planes = detail switch { 1 => 3, _ => 2 };
            var a0l = rng.Range(0f, MathF.PI);
            for (var p = 0; p < planes; p++)
            {
                var a = a0l + p * MathF.PI / planes + rng.Range(-0.15f, 0.15f);
                Shapes.Card(mesh, Vector3.Zero,
                    new Vector3(MathF.Cos(a), 0, MathF.Sin(a)), Vector3.UnitY,
                    spread * 0.85f, bladeLen * 0.7f, AtlasCell.Buffalograss,
                    Vary(Srgb(146, 146, 106), ref rng, 0.07f), sway: 0.6f,
                    crown: new Vector3(0f, -0.4f, 0f), roundness: 0.5f);
            }
            return mesh;
        }

        // A mat of small shoots, each a spray of short curling blades; shoots
        // near the edge are shorter.
        var topGreen = Srgb(126, 138, 96);
        var turfTan = Srgb(184, 170, 126);
        var shoots = 11 + rng.Int(5);
        for (var s = 0; s < shoots; s++)
        {
            var az = rng.Range(0f, MathF.PI * 2f);
            // Shoots fill a disc of radius 0.42 × spread. sqrt of a uniform draw spreads them
            // evenly over its area.
            var dist = spread * 0.42f * MathF.Sqrt(rng.Float());
            var bpos = new Vector3(MathF.Cos(az) * dist, 0, MathF.Sin(az) * dist);
            // Shoots shrink toward the edge: at the centre the footprint is 1.1 × blade length. At
            // the farthest possible distance, 0.84 of half the spread, it is about 0.6 ×.
            var footprint = bladeLen * (1.1f - 0.6f * dist / (spread * 0.5f));
            var blades = 10 + rng.Int(5);
            for (var i = 0; i < blades; i++)
            {
                var a = i * 2.39996f + rng.Range(-0.4f, 0.4f);
                var radial = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
                var spreadK = rng.Range(0.75f, 1.4f);
                // spreadK is elevation in radians, about 43° to 80°, so shoots splay from fairly
                // low to nearly upright.
                var dir = Vector3.Normalize(radial * MathF.Cos(spreadK) + Vector3.UnitY * MathF.Sin(spreadK));
                var len = footprint * rng.Range(0.7f, 1.5f);
                var side = Vector3.Cross(radial, Vector3.UnitY);
                var droop = radial * 0.3f + side * rng.Range(-0.5f, 0.5f) - Vector3.UnitY * rng.Range(0.35f, 0.8f);
                // About 35% of blades are tan throughout. The rest fade from green to halfway
                // toward tan at the tip.
                var tanBlade = rng.Float() < 0.35f; // some blades have cured to tan
                var cbase = Vary(tanBlade ? turfTan : topGreen, ref rng, 0.08f);
                var ctip = tanBlade ? cbase * 1.05f : Vector4.Lerp(cbase, turfTan, 0.5f);
                // Alpha is reset because the multiplications above scaled it along with the
                // colour.
                cbase.W = ctip.W = 1f;
                Shapes.Blade(mesh, bpos + radial * 0.01f, dir, droop, len, rng.Range(0.008f, 0.011f), segments: 3,
                    cbase * 0.85f, ctip, swayBase: 0f, swayTip: 1f,
                    AtlasCell.Grass, keel: 0f, twist: rng.Range(-1.2f, 1.2f), tipWidth: 0.002f, belly: 0f,
                    crown: null, 0.6f, 0.6f, rng.Float());
            }
        }

        // Press the mat onto the ground.
        for (var i = 0; i < mesh.Positions.Count; i++)
            if (mesh.Positions[i].Y < 0.006f)
                mesh.Positions[i] = mesh.Positions[i] with
                {
                    Y = 0.006f + (mesh.Positions[i].Y - 0.006f) * 0.04f
                };

        // The press above keeps 4% of the depth below 0.006, as in Grass, so the mat lies almost
        // flat on the ground.
        return mesh;
    }

    /// <summary>Shared low wildflower builder: crossed cards, flower look supplied by the species' atlas cell.</summary>
    private static PlantMesh Wildflower(ulong seed, int detail, AtlasCell cell,
        float heightLo, float heightHi, float widthK)
    {
        var rng = new VegRng(seed);
        var mesh = new PlantMesh();
        // Width is height × widthK, so each species sets how squat its cards are through the
        // registry.
        var h = rng.Range(heightLo, heightHi);
        // Three crossed planes at detail 0 and two otherwise, spread over half a turn with small
        // jitter.
        var planes = detail == 0 ? 3 : 2;
        var a0w = rng.Range(0f, MathF.PI);
        for (var p = 0; p < planes; p++)
        {
            var a = a0w + p * MathF.PI / planes + rng.Range(-0.2f, 0.2f);
            Shapes.Card(mesh, Vector3.Zero, new Vector3(MathF.Cos(a), 0, MathF.Sin(a)), Vector3.UnitY,
                h * widthK, h, cell, Vary(Srgb(248, 248, 244), ref rng, 0.05f),
                sway: 0.9f, crown: new Vector3(0f, -h * 0.4f, 0f), roundness: 0.55f);
        }
        return mesh;
    }

    /// <summary>
    /// Thirty-three species, keyed by Id. ToDictionary throws on a duplicate id, and since this is
    /// a static field initializer the error surfaces when the class is first used. Build takes a
    /// seed and a detail tier; the yucca, grass and wildflower entries bind their kind, cell or
    /// size through lambdas. Grass is set only on grass entries, buffalograss among them, and Sink
    /// only on ground-layer entries.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SpeciesDef> All = new SpeciesDef[]
    {
        new()
        {
            // Entries not setting ScaleMin, ScaleMax, Variants or Sink take whatever defaults
            // SpeciesDef gives them.
            Id = "creosote", Name = "Creosote bush (Larrea tridentata)",
            Layer = VegLayer.Shrub, Stiffness = 0.45f, Radius = 0.7f,
            Variants = 4, Build = Creosote,
        },
        new()
        {
            Id = "saltbush", Name = "Four-wing saltbush (Atriplex canescens)",
            Layer = VegLayer.Shrub, Stiffness = 0.5f, Radius = 0.8f, Build = Saltbush,
        },
        new()
        {
            Id = "mesquite", Name = "Honey mesquite, shrub form (Prosopis glandulosa)",
            Layer = VegLayer.Shrub, Stiffness = 0.4f, Radius = 1.4f,
            ScaleMin = 0.75f, ScaleMax = 1.2f, Build = Mesquite,
        },
        new()
        {
            Id = "cholla", Name = "Tree cholla (Cylindropuntia imbricata)",
            Layer = VegLayer.Shrub, Stiffness = 0.95f, Radius = 0.6f, Build = Cholla,
        },
        new()
        {
            Id = "pricklypear", Name = "Prickly pear (Opuntia phaeacantha)",
            Layer = VegLayer.Shrub, Stiffness = 1.0f, Radius = 0.7f, Build = PricklyPear,
        },
        new()
        {
            Id = "soaptree", Name = "Soaptree yucca (Yucca elata)",
            Layer = VegLayer.Shrub, Stiffness = 0.85f, Radius = 0.7f,
            ScaleMin = 0.75f, ScaleMax = 1.2f, Build = (s, d) => Yucca(s, d, YuccaKind.Soaptree),
        },
        new()
        {
            Id = "soapweed", Name = "Soapweed yucca (Yucca glauca)",
            Layer = VegLayer.Shrub, Stiffness = 0.85f, Radius = 0.5f,
            Build = (s, d) => Yucca(s, d, YuccaKind.Soapweed),
        },
        new()
        {
            Id = "tamarisk", Name = "Salt cedar, shrub (Tamarix chinensis)",
            Layer = VegLayer.Shrub, Stiffness = 0.30f, Radius = 1.3f,
            ScaleMin = 0.75f, ScaleMax = 1.25f, Build = Tamarisk,
        },
        new()
        {
            Id = "willow", Name = "Coyote willow (Salix exigua)",
            Layer = VegLayer.Shrub, Stiffness = 0.30f, Radius = 1.1f, Build = Willow,
        },
        new()
        {
            Id = "grama", Name = "Blue grama (Bouteloua gracilis)",
            Layer = VegLayer.Ground, Stiffness = 0.1f, Radius = 0.2f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.6f, ScaleMax = 1.35f,
            Build = (s, d) => Grass(s, d, GrassKind.Grama),
        },
        new()
        {
            Id = "tobosa", Name = "Tobosa (Pleuraphis mutica)",
            Layer = VegLayer.Ground, Stiffness = 0.15f, Radius = 0.3f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.75f, ScaleMax = 1.3f,
            Build = (s, d) => Grass(s, d, GrassKind.Tobosa),
        },
        new()
        {
            Id = "sacaton", Name = "Alkali sacaton (Sporobolus airoides)",
            Layer = VegLayer.Ground, Stiffness = 0.15f, Radius = 0.45f, Sink = 0.03f, Grass = true,
            Build = (s, d) => Grass(s, d, GrassKind.Sacaton),
        },
        new()
        {
            Id = "tumbleweed", Name = "Russian thistle, tumbleweed (Salsola tragus)",
            Layer = VegLayer.Ground, Stiffness = 0.6f, Radius = 0.35f, Sink = 0.08f,
            ScaleMin = 0.6f, ScaleMax = 1.3f, Build = Tumbleweed,
        },
        new()
        {
            Id = "snakeweed", Name = "Broom snakeweed (Gutierrezia sarothrae)",
            Layer = VegLayer.Ground, Stiffness = 0.35f, Radius = 0.3f, Sink = 0.03f, Build = Snakeweed,
        },
        new()
        {
            Id = "sandsage", Name = "Sand sagebrush (Artemisia filifolia)",
            Layer = VegLayer.Shrub, Stiffness = 0.45f, Radius = 0.6f, Build = SandSage,
        },
        new()
        {
            Id = "shinnery", Name = "Shinnery oak (Quercus havardii)",
            Layer = VegLayer.Shrub, Stiffness = 0.5f, Radius = 1.3f,
            ScaleMin = 0.75f, ScaleMax = 1.25f, Variants = 4, Build = Shinnery,
        },
        new()
        {
            Id = "buffalograss", Name = "Buffalograss (Bouteloua dactyloides)",
            Layer = VegLayer.Ground, Stiffness = 0.20f, Radius = 0.35f, Sink = 0.01f, Grass = true,
            ScaleMin = 0.75f, ScaleMax = 1.3f, Build = Buffalograss,
        },
        new()
        {
            Id = "dropseed", Name = "Sand dropseed (Sporobolus cryptandrus)",
            Layer = VegLayer.Ground, Stiffness = 0.15f, Radius = 0.3f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.75f, ScaleMax = 1.25f,
            Build = (s, d) => Grass(s, d, GrassKind.Dropseed),
        },
        new()
        {
            Id = "indianblanket", Name = "Indian blanket, firewheel (Gaillardia pulchella)",
            Layer = VegLayer.Ground, Stiffness = 0.35f, Radius = 0.25f, Sink = 0.02f,
            Build = (s, d) => Wildflower(s, d, AtlasCell.IndianBlanket, 0.28f, 0.45f, 1.4f),
        },
        new()
        {
            Id = "pricklypoppy", Name = "Prickly poppy (Argemone polyanthemos)",
            Layer = VegLayer.Ground, Stiffness = 0.40f, Radius = 0.3f, Sink = 0.02f,
            Build = (s, d) => Wildflower(s, d, AtlasCell.PricklyPoppy, 0.5f, 0.8f, 1f),
        },
        new()
        {
            Id = "horsemint", Name = "Purple horsemint (Monarda citriodora)",
            Layer = VegLayer.Ground, Stiffness = 0.35f, Radius = 0.22f, Sink = 0.02f,
            Build = (s, d) => Wildflower(s, d, AtlasCell.Horsemint, 0.32f, 0.55f, 0.9f),
        },
        new()
        {
            Id = "lechuguilla", Name = "Lechuguilla (Agave lechuguilla)",
            Layer = VegLayer.Ground, Stiffness = 0.95f, Radius = 0.35f, Sink = 0.03f, Variants = 4,
            Build = Lechuguilla,
        },
        new()
        {
            Id = "ocotillo", Name = "Ocotillo (Fouquieria splendens)",
            Layer = VegLayer.Shrub, Stiffness = 0.55f, Radius = 1.0f,
            ScaleMin = 0.75f, ScaleMax = 1.2f, Variants = 4, Build = Ocotillo,
        },
        new()
        {
            Id = "sotol", Name = "Sotol (Dasylirion leiophyllum)",
            Layer = VegLayer.Shrub, Stiffness = 0.75f, Radius = 0.8f, Build = Sotol,
        },
        new()
        {
            Id = "torrey", Name = "Torrey yucca (Yucca treculeana)",
            Layer = VegLayer.Shrub, Stiffness = 0.85f, Radius = 0.8f,
            ScaleMin = 0.75f, ScaleMax = 1.2f, Build = (s, d) => Yucca(s, d, YuccaKind.Torrey),
        },
        new()
        {
            Id = "candelilla", Name = "Candelilla (Euphorbia antisyphilitica)",
            Layer = VegLayer.Ground, Stiffness = 0.70f, Radius = 0.30f, Sink = 0.02f,
            Build = Candelilla,
        },
        new()
        {
            Id = "chinograma", Name = "Chino grama (Bouteloua ramosa)",
            Layer = VegLayer.Ground, Stiffness = 0.10f, Radius = 0.2f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.7f, ScaleMax = 1.3f,
            Build = (s, d) => Grass(s, d, GrassKind.ChinoGrama),
        },
        new()
        {
            Id = "sideoats", Name = "Sideoats grama (Bouteloua curtipendula)",
            Layer = VegLayer.Ground, Stiffness = 0.12f, Radius = 0.25f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.75f, ScaleMax = 1.25f,
            Build = (s, d) => Grass(s, d, GrassKind.Sideoats),
        },
        new()
        {
            Id = "bluestem", Name = "Little bluestem (Schizachyrium scoparium)",
            Layer = VegLayer.Ground, Stiffness = 0.15f, Radius = 0.3f, Sink = 0.02f, Grass = true,
            ScaleMin = 0.75f, ScaleMax = 1.25f,
            Build = (s, d) => Grass(s, d, GrassKind.Bluestem),
        },
        new()
        {
            Id = "beargrass", Name = "Beargrass (Nolina microcarpa)",
            Layer = VegLayer.Shrub, Stiffness = 0.35f, Radius = 0.7f, Build = Beargrass,
        },
        new()
        {
            Id = "agave", Name = "Havard agave, century plant (Agave havardiana)",
            Layer = VegLayer.Shrub, Stiffness = 0.95f, Radius = 0.75f, Build = Agave,
        },
        new()
        {
            Id = "grayoak", Name = "Gray oak, shrub form (Quercus grisea)",
            Layer = VegLayer.Shrub, Stiffness = 0.45f, Radius = 1.3f,
            ScaleMin = 0.75f, ScaleMax = 1.2f, Build = GrayOak,
        },
        new()
        {
            Id = "pickleweed", Name = "Pickleweed, iodine bush (Allenrolfea occidentalis)",
            Layer = VegLayer.Ground, Stiffness = 0.5f, Radius = 0.35f, Sink = 0.03f,
            Build = (s, d) => Wildflower(s, d, AtlasCell.Pickleweed, 0.25f, 0.45f, 1.6f),
        },
    }.ToDictionary(s => s.Id);
}
