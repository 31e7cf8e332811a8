/*
 * Turns a map's placed-tree definition name into a species record and grows the pine model as a
 * PlantMesh. Pine builds a trunk from chained tube segments, then climbs from a clear height to
 * 93% of the tree's height in randomly spaced whorls, each with limbs carrying needle sprays and
 * tufts against the trunk, and finishes with cards at the top. Randomness comes from one VegRng
 * seeded by the caller, forked per whorl, limb and tuft with keys taken from the whorl height and
 * loop index.
 */
using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>Trees the maps place by definition name: the pine models are grown here, the other placed tree models
/// stand for species of the catalog.</summary>
public static class PlacedTrees
{
    /// <summary>The share of the placed model's width the pine's crown takes; also the pine's stiffness and the lower
    /// bound of its needle sprays' length jitter.</summary>
    public const float PineCrownShare = 0.85f;

    /// <summary>The placed model a definition name names — `ntree*` / `npinetr*`, case-insensitive, any extension —
    /// as the catalog record its tree is; <c>null</c> for every other vegetation.</summary>
    public static SpeciesDef? For(string definition, float height, float width)
    {
        // Extension and case are removed first, so "NPINETR1.DEF" becomes "npinetr1" before the
        // ordinal prefix test.
        var name = Path.GetFileNameWithoutExtension(definition).ToLowerInvariant();
        // The Build lambda captures height and width, so the pine is grown at those values with a
        // crown 85% as wide as the model.
        if (name.StartsWith("npinetr", StringComparison.Ordinal))
            return new SpeciesDef { Id = name, Name = "Pine (the maps' placed pines)", Layer = VegLayer.Shrub,
                Stiffness = PineCrownShare, Radius = width * 0.45f, ScaleMin = 1f, ScaleMax = 1f, Sink = 0.05f,
                Build = (s, d) => Pine(s, d, height, width * PineCrownShare) };
        // Only these four names map to catalog species; any other name, pine-like or not, yields
        // null.
        return name switch { "ntree1" or "ntree2" => SpeciesCatalog.All["mesquite"], "ntree3" or "ntree4" => SpeciesCatalog.All["soaptree"], _ => null };
    }

    /// <summary>A conical pine: a tapered trunk, whorls of curved, drooping limbs up to 93% of the height carrying
    /// needle sprays, short tufts against the trunk, and crossed cards at the top. The crown swells to 40% of the
    /// whorled span and narrows to the tip.</summary>
    /// <remarks><c>detail</c>: 0 = full, 1 = trimmed, 2 = lowest.</remarks>
    public static PlantMesh Pine(ulong seed, int detail, float height, float crown)
    {
        var r = new VegRng(seed);
        var m = new PlantMesh();
        // s is an eighth of the height and scales most sizes; the lowest whorl starts 14–19% up,
        // e.g. 1.12–1.52 for h = 8.
        float h = height, rMax = crown * 0.5f, s = h / 8f, clear = h * r.Range(0.14f, 0.19f);
        var bark1 = SpeciesCatalog.Srgb(0x56, 0x44, 0x38); var bark0 = SpeciesCatalog.Srgb(0x4A, 0x3E, 0x34);
        var needle = SpeciesCatalog.Srgb(0xEC, 0xF2, 0xEA);
        var trunkLean = new Vector3(r.Range(-0.04f, 0.04f), 0f, r.Range(-0.04f, 0.04f));

        // The height term is clamped at 1.1 before the 1.4 power, and distance from the trunk adds
        // up to 0.12; a point at half height and at rMax gives about 0.38 + 0.12 = 0.50.
        float Sway(Vector3 p) => MathF.Pow(Math.Clamp(p.Y / h, 0f, 1.1f), 1.4f) + 0.12f * MathF.Min(1f, new Vector2(p.X, p.Z).Length() / rMax);
        // The radius tapers from 0.14·s at the base to 0.014·s at the top, floored at 0.02; for h
        // = 8 the top radius is 0.02.
        float TrunkR(float lh) => MathF.Max(0.02f, 0.14f * s * (1f - 0.9f * lh / h));
        // The lean offset grows linearly with y, since (y / h)·h reduces to y, and a seeded
        // sine/cosine wobble of 0.02·s is added.
        Vector3 Axis(float y) => new Vector3(0f, y, 0f) + trunkLean * (y / h) * h * 0.1f
            + new Vector3(MathF.Sin(y * 1.3f + seed % 7), 0, MathF.Cos(y * 0.9f)) * 0.02f * s;
        // A point 0.6·s below the axis serves as the crown centre that Spray bends normals away
        // from.
        Vector3 From(Vector3 p) => Axis(p.Y) - new Vector3(0f, 0.6f * s, 0f);

        int tired = detail == 0 ? 6 : 3;
        int ring = -1;
        for (int i = 0; i < tired; i++)
        {
            // The trunk runs from 0.2 below the ground to 0.97·h in equal spans; h = 8 with 6
            // segments gives spans of about 1.33.
            float a = -0.2f + (h * 0.97f + 0.2f) * i / tired, b = -0.2f + (h * 0.97f + 0.2f) * (i + 1) / tired;
            var pa = Axis(a); var pb = Axis(b);
            // Each tube receives the previous tube's returned value, so the segments join as one
            // trunk; the bark texture repeats every 0.6 units of length.
            ring = Shapes.Tube(m, pa, pb, TrunkR(a), TrunkR(b), detail == 0 ? 7 : detail == 1 ? 5 : 4, Vector3.UnitX,
                Vector4.Lerp(bark1, bark0, a / h), Vector4.Lerp(bark1, bark0, b / h), Sway(pa), Sway(pb), AtlasCell.Bark, (b - a) / 0.6f,
                1, 0f, false, 0f, 0ul, ring);
        }

        float ny = r.Range(0f, MathF.PI * 2f);
        float wy = clear;
        while (wy < h * 0.93f)
        {
            // The whorl's generator is keyed by its height in thousandths.
            var wr = r.Fork((ulong)(wy * 1000f));
            float t = (wy - clear) / (h - clear);
            // The envelope starts at 0.42, reaches 1 at t = 0.4, then falls to 0 at the top; t =
            // 0.7 gives (0.5)^1.15 ≈ 0.45.
            float env = t < 0.4f ? 0.42f + 0.58f * MathF.Pow(t / 0.4f, 0.75f) : MathF.Pow(1f - (t - 0.4f) / 0.6f, 1.15f);
            int limbs = 4 + wr.Int(4);
            // A bare whorl grows no limbs but still gets its trunk tufts.
            bool bare = wr.Float() < 0.12f;
            // The golden angle in radians turns each whorl so limbs of neighbouring whorls do not
            // line up.
            ny += 2.39996f;
            for (int i = 0; i < limbs; i++)
            {
                var br = wr.Fork((ulong)i + 1ul);
                // Besides bare whorls, each limb is dropped when its own draw falls below 0.2.
                if (bare || br.Float() < 0.2f) continue;
                float by = MathF.Min(h * 0.93f, wy + br.Range(-0.16f, 0.16f) * s);
                float ang = ny + i * (MathF.PI * 2f) / limbs + br.Range(-0.5f, 0.5f);
                float len = MathF.Max(0.25f * s, rMax * env * br.Range(0.7f, 1.3f));
                // Pitch rises with height: about −0.59 rad at t = 0 and +0.36 rad at t = 1, before
                // jitter.
                float pitch = 0.95f * (t - 0.62f) + br.Range(-0.18f, 0.12f);
                float droop = len * (0.18f + 0.12f * (1f - t)) * br.Range(0.6f, 1.3f);
                float tipLift = len * br.Range(0.12f, 0.3f);
                var outward = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
                var dir = Vector3.Normalize(outward * MathF.Cos(pitch) + Vector3.UnitY * MathF.Sin(pitch));
                var root = Axis(by) + outward * TrunkR(by) * 0.7f;
                // The limb is a quadratic Bézier; the control point sags by the full droop, the
                // end by 60% of it, then lifts back by tipLift.
                var ctrl = root + dir * len * 0.55f - new Vector3(0f, droop, 0f);
                var end = root + dir * len - new Vector3(0f, droop * 0.6f, 0f) + new Vector3(0f, tipLift, 0f);
                Vector3 At(float u) => (1f - u) * (1f - u) * root + 2f * (1f - u) * u * ctrl + u * u * end;
                Vector3 Tangent(float u) => Vector3.Normalize(2f * (1f - u) * (ctrl - root) + 2f * u * (end - ctrl));
                float limbR = MathF.Max(0.012f, 0.035f * MathF.Sqrt(len / 1.2f)) * MathF.Sqrt(s);

                // At detail 1 only limbs longer than 0.7·s get wood; at detail 2 limbs are sprays
                // only.
                if (detail == 0 || (detail == 1 && len > 0.7f * s))
                {
                    int sides = detail == 0 ? 4 : 3, segs = detail == 0 ? 3 : 2, limb = -1;
                    for (int j = 0; j < segs; j++)
                    {
                        float u0 = (float)j / segs, u1 = (float)(j + 1) / segs;
                        limb = Shapes.Tube(m, At(u0), At(u1), limbR * (1f - 0.7f * u0), limbR * (1f - 0.7f * u1), sides, Vector3.UnitY,
                            Vector4.Lerp(bark1, bark0, u0), bark0, Sway(At(u0)), Sway(At(u1)), AtlasCell.Bark, 1f, 1, 0f, false, 0f, 0ul, limb);
                    }
                }

                // Full detail places about one cluster per 0.3·s of limb: len = 1.2 with s = 1
                // gives 4.
                int clusters = detail switch
                {
                    0 => Math.Max(2, (int)MathF.Ceiling(len / (0.3f * s))),
                    1 => Math.Max(1, (int)MathF.Ceiling(len / (0.55f * s))),
                    _ => len > 0.9f * s ? 2 : 1,
                };
                for (int c = 0; c < clusters; c++)
                {
                    // Clusters spread from 40% to the tip of the limb; a lone cluster sits at 80%.
                    float w = clusters == 1 ? 0.8f : 0.4f + 0.6f * c / (clusters - 1);
                    var anchor = At(w); var tangent = Tangent(w);
                    float sprayLen = (detail == 0 ? 0.64f : detail == 1 ? 0.92f : 1.3f) * s * br.Range(PineCrownShare, 1.15f)
                        * MathF.Min(1f, 0.6f + len / (rMax + 0.01f)) * (0.8f + 0.3f * w);
                    int fan = detail == 0 ? 3 : 2;
                    float roll = br.Range(0f, MathF.PI);
                    for (int f = 0; f < fan; f++)
                    {
                        // The spray direction follows the limb tangent with a small upward bias of
                        // 0.05–0.35.
                        var along = Vector3.Normalize(tangent + new Vector3(br.Range(-0.3f, 0.3f), br.Range(0.05f, 0.35f), br.Range(-0.3f, 0.3f)));
                        // Cards of one fan are rotated π / fan apart about their axis, so they
                        // cross.
                        var side = Turtle.Rotate(Shapes.AnyPerpendicular(along), along, roll + f * MathF.PI / fan + br.Range(-0.2f, 0.2f));
                        float size = sprayLen * (f == 0 ? 1f : br.Range(0.7f, 0.9f));
                        // The card starts 35% of its length behind the anchor so it overlaps the
                        // limb.
                        Spray(m, anchor - along * size * 0.35f, side, along, size, size, Vary(needle, ref br, 0.07f), Sway(anchor), From(anchor));
                    }
                }
            }

            // short tufts against the trunk, fuller where the crown is wide
            int tufts = env > 0.2f ? (detail == 0 ? 3 : detail == 1 ? 2 : 1) : 0;
            for (int k = 0; k < tufts; k++)
            {
                var tr = wr.Fork(256ul + (ulong)k);
                float a = tr.Range(0f, MathF.PI * 2f);
                float ty = wy + tr.Range(0.05f, 0.3f) * s;
                var along = Vector3.Normalize(new Vector3(MathF.Cos(a), tr.Range(-0.3f, 0.3f), MathF.Sin(a)));
                float size = (detail == 0 ? 0.7f : 1f) * s * MathF.Max(0.6f, env);
                var side = Turtle.Rotate(Shapes.AnyPerpendicular(along), along, tr.Range(0f, MathF.PI));
                Spray(m, Axis(ty), side, along, size, size, Vary(needle, ref tr, 0.07f), Sway(Axis(ty)), From(Axis(ty)));
            }
            // Whorls are 0.36–0.52·s apart; the loop ends once wy reaches 0.93·h.
            wy += r.Range(0.36f, 0.52f) * s;
        }

        var top = Axis(h * 0.93f);
        Shapes.Cards(m, top, Vector3.UnitY, Vector3.UnitX, 0.8f * s, AtlasCell.PineSpray, Vary(needle, ref r, 0.05f), 1f, From(top), 2, 0.3f, 0.6f, false);
        if (detail < 2)
        {
            // Lower detail levels skip the two tilted cards below the top.
            for (int i = 0; i < 2; i++)
            {
                float a = r.Range(0f, MathF.PI * 2f);
                var up = Vector3.Normalize(new Vector3(MathF.Cos(a), 1.4f, MathF.Sin(a)));
                Shapes.Cards(m, Axis(h * 0.88f), up, Vector3.UnitY, 0.6f * s, AtlasCell.PineSpray, Vary(needle, ref r, 0.06f), 0.95f,
                    From(Axis(h * 0.88f)), 2, 0.35f, 0.6f, false);
            }
        }
        return m;
    }

    private static void Spray(PlantMesh m, Vector3 pos, Vector3 side, Vector3 along, float width, float length,
        Vector4 col, float sway, Vector3 crown)
    {
        var n = Vector3.Normalize(Vector3.Cross(side, along));
        // o is the card's base corner, half a width to the side of pos, so the card is centred on
        // pos.
        var o = pos - side * (width * .5f);
        Vector3[] c = { o, o + side * width, o + side * width + along * length, o + along * length };
        Vector2[] uv = { new(0, 1), new(1, 1), new(1, 0), new(0, 0) };
        int bi = m.VertexCount;
        for (int k = 0; k < 4; k++)
        {
            // the normal is bent from the card's face toward the direction out of the crown, so the card lights
            // as foliage rather than as an edge-on card
            var radial = c[k] - crown;
            // A corner lying on the crown centre falls back to the face normal instead of
            // normalising a zero vector.
            radial = radial.LengthSquared() < 1e-8f ? n : Vector3.Normalize(radial);
            // The face is flipped to the side facing away from the crown.
            var face = Vector3.Dot(n, radial) >= 0 ? n : -n;
            // The normal is 70% of the way from the face toward the outward direction.
            var normal = Vector3.Normalize(Vector3.Lerp(face, radial, .7f));
            // The far two corners sway 8% more than the base.
            m.Vertex(c[k], normal, col, Shapes.Uv(AtlasCell.PineSpray, uv[k].X, uv[k].Y), sway * (k >= 2 ? 1.08f : 1f), 1f);
        }
        // The corners go around the card in order, so Quad splits them into two triangles sharing
        // the 0–2 diagonal.
        m.Quad(bi, bi + 1, bi + 2, bi + 3);
    }

    /// <summary>Per-cluster colour variety: an overall brightness jitter plus a small opposing shift of the red and
    /// blue channels.</summary>
    private static Vector4 Vary(Vector4 c, ref VegRng rng, float amount)
    {
        float b = 1f + amount * rng.Bell();
        float g = amount * .5f * rng.Bell();
        // Alpha is always 1, whatever the input colour's alpha.
        return new(c.X * b * (1f + g), c.Y * b, c.Z * b * (1f - g), 1f);
    }
}
