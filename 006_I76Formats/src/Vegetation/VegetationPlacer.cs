using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace I76.Formats.Vegetation;

/// <summary>
/// One biome's vegetation: the per-cell density, the per-species mixture and the
/// queries for which species a cell gets and how much grass covers the ground.
/// Shrubs are placed on a coarse lattice, ground plants on a finer one; the two
/// species lists are held here as one, shrubs first.
/// </summary>
public sealed class VegetationPlacer
{
    /// <summary>
    /// Width in metres of the strip beside a road where road surface may still carry plants.
    /// </summary>
    public const float RoadsideStrip = 5f;

    /// <summary>Rough land: the shrub cover multiplier, before its clump noise.</summary>
    public const float RoughShrubs = 3.2f;

    /// <summary>The scale in metres the shrubs clump on across rough land.</summary>
    public const float RoughClump = 18f;
    /// <summary>
    /// Cover multiplier for ground that is not open, and for ground plants and grass on rough land.
    /// </summary>
    public const float RoughGround = 0.7f;

    /// <summary>
    /// Indexed alike with Species: shrubs from 0, ground from Biome.Shrubs.Length.
    /// </summary>
    private readonly BiomeSpecies[] _entries;           // shrubs then ground
    private readonly bool[] _roadside;      // per layer: some species grows by the road
    private readonly float[] _motte;        // per layer: the highest motte share of its species

    public Biome Biome { get; }
    public VegetationParams Params { get; }
    public IVegTerrain Terrain { get; }
    public VegMask Mask { get; }
    public ulong Seed { get; }

    /// <summary>Every species the layers hand back by index.</summary>
    public IReadOnlyList<SpeciesDef> Species { get; }

    public VegetationPlacer(Biome biome, VegetationParams p, IVegTerrain terrain, VegMask mask, ulong seed)
    {
        Biome = biome;
        Params = p;
        Terrain = terrain;
        Mask = mask;
        Seed = seed;
        // The layer ranges in PlaceCell and Weights rely on this order, shrubs before ground.
        _entries = [.. biome.Shrubs, .. biome.Ground];
        Species = [.. _entries.Select(e => SpeciesCatalog.All.TryGetValue(e.Id, out var d)
                ? d
                : throw new ArgumentException($"biome {biome.Name}: no species {e.Id}"))];
        _roadside = [biome.Shrubs.Any(e => e.Roadside > 0f), biome.Ground.Any(e => e.Roadside > 0f)];
        // An empty list gives 0, so a layer without species never widens the early gate.
        _motte = [biome.Shrubs.Select(e => e.Motte).DefaultIfEmpty(0f).Max(),
                  biome.Ground.Select(e => e.Motte).DefaultIfEmpty(0f).Max()];
    }

    public float CellSize(VegLayer layer) => layer == VegLayer.Shrub ? Biome.ShrubCell : Biome.GroundCell;

    /// <summary>
    /// 1 at or below the low level up to 0.4 of the band above it, falling smoothly to 0 at the
    /// full band.
    /// </summary>
    public float Riparian(float height) =>
        1f - SmoothStep(Biome.RiparianBand * 0.4f, Biome.RiparianBand, height - Params.LowLevel);

    /// <summary>The instances a square window of the world holds.</summary>
    public List<PlantInstance> Place(VegLayer layer, float x0, float z0, float size)
    {
        var instances = new List<PlantInstance>();
        float cell = CellSize(layer);
        // Floor and ceiling cover every cell the window touches, including partly covered ones at
        // its edges.
        int i0 = (int)float.Floor(x0 / cell), i1 = (int)float.Ceiling((x0 + size) / cell);
        int j0 = (int)float.Floor(z0 / cell), j1 = (int)float.Ceiling((z0 + size) / cell);
        for (int j = j0; j < j1; j++)
            for (int i = i0; i < i1; i++)
                if (PlaceCell(layer, i, j) is { } p) instances.Add(p);
        return instances;
    }

    /// <summary>The one species one cell keeps, with its place and size — or null.</summary>
    public PlantInstance? PlaceCell(VegLayer layer, int i, int j)
    {
        Interlocked.Increment(ref Counts[0]);
        float s = CellSize(layer);
        // The key mixes seed, layer and cell, so a cell draws the same plant on every call and in
        // any window order; i and j are packed as 32-bit halves so negative indices stay distinct.
        var rng = new VegRng(VegHash.Mix(Seed, (ulong)layer + 1, ((ulong)(uint)i << 32) | (uint)j));
        float x = (i + rng.Range(0.1f, 0.9f)) * s;          // inside the cell, never its edge
        float z = (j + rng.Range(0.1f, 0.9f)) * s;
        // Both rolls are drawn before any early return, so the draws after them (scale, variant,
        // rotation) keep their order whatever the gates decide.
        float roll = rng.Float(), sizeRoll = rng.Float();
        if (!Terrain.Has(x, z)) { Interlocked.Increment(ref Counts[1]); return null; }
        float slope = Terrain.Slope(x, z);
        if (slope > 1.2f) { Interlocked.Increment(ref Counts[2]); return null; }
        float height = Terrain.Height(x, z);
        var site = Site(layer, x, z, slope, height);
        bool shrubs = layer == VegLayer.Shrub;
        if (BareRoadSurface(x, z, site.Rip)) { Interlocked.Increment(ref Counts[3]); return null; }
        // With zero density the level is the largest float, so every cell fails the cover tests
        // below.
        float level = Params.Density > 0 ? roll / Params.Density : float.MaxValue;
        // A cheap early gate: the largest motte share this layer could reach bounds the final
        // level test, so cells past it skip the weight work.
        if (level >= site.Cover + (1f - site.Cover) * _motte[(int)layer]) { Interlocked.Increment(ref Counts[3]); return null; }
        int first = shrubs ? 0 : Biome.Shrubs.Length, count = shrubs ? Biome.Shrubs.Length : Biome.Ground.Length;
        if (count == 0) { Interlocked.Increment(ref Counts[3]); return null; }
        Span<float> w = stackalloc float[count];
        var (sum, motteShare, motte) = Weights(layer, x, z, slope, site, w);
        float extra = site.Cover + (1f - site.Cover) * motteShare;
        if (level >= extra) { Interlocked.Increment(ref Counts[3]); return null; }
        // The part of the cover owed to the motte; for example a cover of 0.4 raised to 0.5 by the
        // motte gives a share of 0.2.
        float share = extra > 0f ? (extra - site.Cover) / extra : 0f;
        // The motte takes its share of the second roll; the rest is drawn by weight.
        int index;
        if (sizeRoll < share && motte >= 0)
            index = motte;
        else
        {
            // Every weight is zero here, so no species fits the site even though the cover allowed
            // a plant.
            if (sum <= 1e-6f) return null;
            // The second roll is rescaled past the motte's part to 0..sum, so the remaining cells
            // pick species in proportion to their weights.
            float u = (sizeRoll - share) / float.Max(1e-6f, 1f - share) * sum;
            // Defaults to the last species, so rounding that leaves u just above zero after the
            // loop still yields a valid index.
            index = count - 1;
            for (int p = 0; p < count; p++)
            {
                u -= w[p];
                if (u < 0f) { index = p; break; }
            }
        }
        var sp = Species[first + index];
        float scale = rng.Range(sp.ScaleMin, sp.ScaleMax);
        // Grass tufts grow larger where they clump.
        if (!shrubs && sp.Grass && Biome.TuftClump > 0f) scale *= 0.75f + 0.5f * site.Tufts;
        float radius = sp.Radius * scale;
        var at = new Vector2(x, z);
        if (Mask.Blocked(at,
            (shrubs ? Params.ShrubRoadClearance : Params.GroundRoadClearance) + radius,
            (shrubs ? Params.ShrubObjectClearance : Params.GroundObjectClearance) + radius,
            (shrubs ? Params.ShrubLineClearance : Params.GroundLineClearance) + radius,
            true))
        {
            Interlocked.Increment(ref Counts[4]);
            return null;
        }
        Interlocked.Increment(ref Counts[5]);
        // The plant is sunk by its own depth plus a slope term capped at 0.4, so its base does not
        // float above the downhill side.
        float sy = height - sp.Sink * scale - float.Min(0.4f, slope * sp.Radius * scale * 0.5f);
        return new PlantInstance(first + index, rng.Int(sp.Variants),
            new Vector3(x, sy, z), rng.Range(0f, MathF.PI * 2), scale, rng.Float());
    }

    /// <summary>
    /// Road surface is bare only outside the riparian band and more than the roadside strip from a
    /// road line.
    /// </summary>
    private bool BareRoadSurface(float x, float z, float rip) =>
        rip <= 0f && Terrain.RoadSurface(x, z) && Mask.RoadDistance(new Vector2(x, z), RoadsideStrip) >= RoadsideStrip;

    /// <summary>What the biome meets at one point: its cover adjusted by the riparian band,
    /// the patch field, tuft clumping, rough ground and slope, plus how rocky the site is
    /// and how near a road.  Shared by the cell and the mixture.</summary>
    private SiteInfo Site(VegLayer layer, float x, float z, float slope, float h)
    {
        float rip = Params.LowGround ? Riparian(h) : 0f;
        bool shrubs = layer == VegLayer.Shrub;
        bool open = Terrain.Open(x, z);
        float cover = shrubs
            ? Lerp(Biome.ShrubCover, Biome.RiparianShrubCover, rip)
            : Lerp(Biome.GroundCover, Biome.RiparianGroundCover, rip);
        // The patches run on the biome's own scale.
        float patch = Fbm(x / Biome.PatchScale, z / Biome.PatchScale, VegHash.Mix(Seed, 0xC0DEu));
        // The patch noise lies in 0..1, so patchiness p scales cover between 1 - 1.25p and 1 +
        // 1.25p, clamped at zero.
        cover *= float.Max(0f, 1f + Biome.Patchiness * (2f * patch - 1f) * 1.25f);
        // In the riparian band the cover is broken up by a second, finer patch field.
        if (rip > 0f)
            cover *= Lerp(1f, 0.35f + 1.3f * Fbm(x / 22f, z / 22f, VegHash.Mix(Seed, 0xB0Bu)), rip);
        // Shrubs and biomes without tuft clumping see a neutral 0.5, which leaves tuft scaling
        // unchanged at factor 1.
        float tufting = 0.5f;
        if (!shrubs && Biome.TuftClump > 0f)
        {
            tufting = Fbm(x / Biome.TuftClump, z / Biome.TuftClump, VegHash.Mix(Seed, 0x7EAu));
            cover *= float.Max(0f, 1f + Biome.TuftClumpiness * (2f * tufting - 1f) * 1.25f);
        }
        if (!open) cover *= RoughGround;
        cover *= 1f - SmoothStep(0.3f, 1.1f, slope);
        bool rough = Terrain.Rough(x, z);
        if (rough) cover *= shrubs
            ? RoughShrubs * (0.1f + 1.8f * Fbm(x / RoughClump, z / RoughClump, VegHash.Mix(Seed, 0x40C4u)))
            : RoughGround;
        float rocky = float.Max(SmoothStep(0.12f, 0.5f, slope), open ? 0f : 0.5f);
        // Nearness is 1 within 1.5 m of a road, fading to 0 at the roadside band; skipped when no
        // species of the layer cares for roads.
        float near = _roadside[(int)layer] ? 1f - SmoothStep(1.5f, Params.RoadsideBand, Mask.RoadDistance(new Vector2(x, z), Params.RoadsideBand)) : 0f;
        return new SiteInfo(cover, rip, open, rocky, near, tufting, rough);
    }

    /// <summary>Each species' weight at one point, written to <paramref name="w"/>: its base
    /// weight scaled by the riparian band, its clump noise, its slope limit, rockiness,
    /// nearness to a road and rough ground.  Returns the weight sum, the strongest motte
    /// share and the index of the species holding it (-1 for none).</summary>
    private (float Sum, float MotteShare, int Motte) Weights(
        VegLayer layer, float x, float z, float slope, SiteInfo site, Span<float> w)
    {
        int first = layer == VegLayer.Shrub ? 0 : Biome.Shrubs.Length;
        float sum = 0f, mottePrick = 0f;
        int motte = -1;
        for (int i = 0; i < w.Length; i++)
        {
            var e = _entries[first + i];
            // A positive riparian value favours the band (weight rises from 1 - r to 1); a
            // negative one lowers the weight to 1 + r inside it.
            float rip = e.Riparian >= 0 ? Lerp(1 - e.Riparian, 1, site.Rip) : Lerp(1, 1 + e.Riparian, site.Rip);
            float g = e.Clump > 0 ? Fbm(x / e.Clump, z / e.Clump, VegHash.Mix(Seed, (ulong)(first + i) + 100)) : 0.5f;
            float clump = e.Clump > 0 ? 0.25f + 1.5f * g : 1f;
            float load = 1f - SmoothStep(e.MaxSlope * 0.6f, e.MaxSlope, slope);
            float rocky = float.Max(0f, 1f + e.Rocky * (2f * site.Rocky - 1f));
            // Roadside r blends from 1 - r away from roads to 1 + 2r beside them.
            float road = e.Roadside > 0 ? 1f - e.Roadside + 3f * e.Roadside * site.Near : 1f;
            w[i] = float.Max(0f, e.Weight * rip * clump * load * rocky * road * (site.Rough ? e.Rough : 1f));
            sum += w[i];
            if (e.Motte > 0f)
            {
                // Only the high end of the clump noise, above 0.62, makes a motte, and it is
                // damped by the same slope, rock and riparian factors as the weight.
                float p = e.Motte * SmoothStep(0.62f, 0.85f, g) * load * float.Min(1f, rocky) * rip;
                if (p > mottePrick) { mottePrick = p; motte = i; }
            }
        }
        return (sum, mottePrick, motte);
    }

    // ---- grass cover ----

    /// <summary>The grass's share of the ground at a point — zero where the ground is bare.</summary>
    public float Sward(float x, float z)
    {
        if (Biome.Sward <= 0f || Biome.Ground.Length == 0 || !Terrain.Has(x, z)) return 0f;
        var (broad, share) = SwardBroad(x, z);
        return SwardFine(x, z, broad, share);
    }

    /// <summary>The slowly varying half of the grass cover — the cover, the riparian band,
    /// the patches and rough ground — and the grass's share of the ground species' weight
    /// at the site.  Suited to baking on a coarse lattice and interpolating.</summary>
    public (float Broad, float GrassShare) SwardBroad(float x, float z)
    {
        if (Biome.Sward <= 0f || Biome.Ground.Length == 0) return (0f, 0f);
        float slope = Terrain.Slope(x, z);
        float rip = Params.LowGround ? Riparian(Terrain.Ground(x, z)) : 0f;
        float cover = Lerp(Biome.GroundCover, Biome.RiparianGroundCover, rip);
        if (cover <= 0f) return (0f, 0f);
        // Must repeat the noise keys and scales of Site so the baked grass lines up with the
        // placed ground plants.
        float broad = float.Max(0f, 1f + Biome.Patchiness
            * (2f * Fbm(x / Biome.PatchScale, z / Biome.PatchScale, VegHash.Mix(Seed, 0xC0DEu)) - 1f) * 1.25f);
        if (rip > 0f)
            broad *= Lerp(1f, 0.35f + 1.3f * Fbm(x / 22f, z / 22f, VegHash.Mix(Seed, 0xB0Bu)), rip);
        // Rescales by the riparian cover over the plain cover; a biome whose ground cover is zero
        // gives no finite result here.
        broad *= cover / Biome.GroundCover;
        if (Terrain.Rough(x, z)) broad *= RoughGround;
        bool open = Terrain.Open(x, z);
        // Cover and nearness are zero and tufting neutral, leaving tufts to SwardFine; rockiness
        // follows the same rule as in Site.
        var site = new SiteInfo(0f, rip, open, float.Max(SmoothStep(0.12f, 0.5f, slope), open ? 0f : 0.5f), 0f, 0.5f,
            Terrain.Rough(x, z));
        Span<float> w = stackalloc float[Biome.Ground.Length];
        float sum = Weights(VegLayer.Ground, x, z, slope, site, w).Sum;
        if (sum <= 1e-6f) return (broad, 0f);
        float grass = 0f;
        for (int i = 0; i < w.Length; i++)
            if (Species[Biome.Shrubs.Length + i].Grass) grass += w[i];
        return (broad, grass / sum);
    }

    /// <summary>The half of the grass cover that changes over a metre — the road surface,
    /// the tuft clumping, rough ground, slope and the mask — applied on the broad half.</summary>
    public float SwardFine(float x, float z, float broad, float share)
    {
        if (broad * share <= 0f) return 0f;
        // Bare road surface outside the riparian band grows no grass.
        if (Terrain.RoadSurface(x, z) && !(Params.LowGround && Riparian(Terrain.Ground(x, z)) > 0f)
            && Mask.RoadDistance(new Vector2(x, z), RoadsideStrip) >= RoadsideStrip) return 0f;
        float slope = Terrain.Slope(x, z);
        if (slope > 1.2f) return 0f;
        float b = broad;
        // Same key and scale as the tufting in Site, so grass thickens where the tufts bunch.
        if (Biome.TuftClump > 0f)                                // by the same clump the tufts bunch on
            b *= float.Max(0f, 1f + Biome.TuftClumpiness
                * (2f * Fbm(x / Biome.TuftClump, z / Biome.TuftClump, VegHash.Mix(Seed, 0x7EAu)) - 1f) * 1.25f);
        if (!Terrain.Open(x, z)) b *= RoughGround;
        b *= 1f - SmoothStep(0.3f, 1.1f, slope);
        // A negative line clearance disables the line test, so only roads touching the point and
        // objects within 0.5 m clear grass.
        if (b <= 0f || Mask.Blocked(new Vector2(x, z), 0f, 0.5f, -1e9f, false)) return 0f;
        return float.Clamp(Biome.Sward * b * share, 0f, 1f);
    }

    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    static float SmoothStep(float a, float b, float x)
    {
        float t = float.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    /// <summary>Smoothed value noise (0..1) on the unit lattice.</summary>
    public static float Value(float x, float z, ulong key)
    {
        int x0 = (int)float.Floor(x), z0 = (int)float.Floor(z);
        float fx = x - x0, fz = z - z0;
        fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
        float n00 = VegHash.Unit(x0, z0, key), n10 = VegHash.Unit(x0 + 1, z0, key);
        float n01 = VegHash.Unit(x0, z0 + 1, key), n11 = VegHash.Unit(x0 + 1, z0 + 1, key);
        return Lerp(Lerp(n00, n10, fx), Lerp(n01, n11, fx), fz);
    }

    public static float Fbm(float x, float z, ulong key)
    {
        float v = 0, amp = 0.5f, total = 0;
        for (int o = 0; o < 3; o++)
        {
            // Each octave gets its own key; the factor 2.03 keeps the lattices of successive
            // octaves from lining up.
            v += amp * Value(x, z, key + (ulong)o * 7919);
            total += amp; amp *= 0.5f; x *= 2.03f; z *= 2.03f;
        }
        // The average is stretched by 1.8 about 0.5 to spread the octaves' narrowed range back
        // over 0..1.
        return float.Clamp(0.5f + (v / total - 0.5f) * 1.8f, 0f, 1f);
    }

    /// <summary>Counts per gate: cells, off the terrain, too steep, past the level,
    /// blocked by the mask, kept.  Not reset — read once, after the run.</summary>
    public static readonly long[] Counts = new long[6];

    private readonly record struct SiteInfo(float Cover, float Rip, bool Open, float Rocky, float Near, float Tufts,
        bool Rough = false);
}
