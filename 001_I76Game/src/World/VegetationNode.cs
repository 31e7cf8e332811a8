using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using I76.Formats.Assembly;
using I76.Formats.Vegetation;
using I76.Game.Sim;
using Godot;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.World;

/// <summary>
/// Grows the mission's plants on the ground. One node per mission, made while it is built.
/// Placement runs on worker threads a chunk at a time around the camera, and is deterministic
/// (Formats.Vegetation), so which plants are where does not depend on how fast anything ran.
/// Each chunk is drawn as MultiMeshes in three distance tiers, over a ground shade pool.
/// </summary>
public partial class VegetationNode : Node3D
{
    /// <summary>The per-layer grid square size, m.</summary>
    /// <remarks>
    /// One square, one multimesh per species and tier, so this is the unit a chunk attaches
    /// and detaches in.
    /// </remarks>
    public static float ChunkSize(VegLayer layer)
    {
        // Shrub chunks are 160 m squares and ground chunks 80 m, so one shrub chunk covers four
        // ground chunks.
        return layer == VegLayer.Shrub ? 160 : 80;
    }

    private VegLevels.Level _level;
    private int _levelIndex;
    private bool _night;

    private VegetationPlacer _placer;

    // One ShaderMaterial per kind per tier: the MultiMeshInstance3D's material_override
    // replaces the one on the mesh, so per-draw parameters have to live here, not on the
    // shared mesh material. The kinds are the shrubs (index 0), grass tufts (1) and the
    // other ground plants (2). The shade pool (see _shadeMaterial) is material [3][0].
    private readonly ShaderMaterial[][] _mats =
        Enumerable.Range(0, 4)
            .Select(_ => Enumerable.Range(0, 3).Select(_ =>
                new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/vegetation.gdshader") }).ToArray())
            .ToArray();

    private readonly ShaderMaterial _shadeMaterial;

    public VegetationNode()
    {
        // The fourth row of materials serves the shade pool; only its first tier is used.
        _shadeMaterial = _mats[3][0];
    }

    private ShaderMaterial _material => _mats[0][0];
    private ShaderMaterial _groundMaterial => _mats[1][0];

    // Parameters that are the same in every kind and every tier (the wind direction, the tint).
    private void Both(string p, Variant v)
    {
        foreach (var kind in _mats)
        {
            foreach (var m in kind)
            {
                m.SetShaderParameter(p, v);
            }
        }
    }

    private int Kind(VegLayer layer, int species)
    {
        // Shrubs are kind 0. Ground species are split into grass (1) and other plants (2) by their
        // Grass flag.
        return layer == VegLayer.Shrub ? 0 : _grass[species] ? 1 : 2;
    }

    // Per species per variant: the three tier meshes, the top height, the ground shade and radius.
    private (ArrayMesh[] Mesh, float Top, float Shade, float Radius)[][] _meshes;
    private float[] _stiffness;
    private bool[] _grass;                             // per species
    private readonly Dictionary<(int, int, VegLayer), Chunk> _chunks = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<Chunk> _done = new();
    private int _jobs;
    /// <summary>
    /// Half the cores, kept between 2 and 8. For example, 12 cores give 6 jobs.
    /// </summary>
    private static readonly int MaxJobs = Math.Clamp(System.Environment.ProcessorCount / 2, 2, 8);
    private static readonly bool StatsOn = System.Environment.GetEnvironmentVariable("I76_VEG_STATS") == "1";
    private static readonly bool PlantsOn = System.Environment.GetEnvironmentVariable("I76_VEG_PLANTS") != "0";
    private static readonly bool SwardOn = System.Environment.GetEnvironmentVariable("I76_SWARD") != "0";

    private const int MaxAttachPerFrame = 8;
    private const float GroundShadeMin = 0.28f;
    private const float Resplit = 2.5f;
    private const int Hidden = 4;

    private SurfaceTerrain _terrain;
    private VegMask _mask;
    private VegRegion _region;
    private ulong _seed;
    private float _lowLevel;
    private PlantIndex _gallery;

    // Plants attached, tier nodes visible, and the build summary.
    public int Instances { get; private set; }
    public int DrawnNodes { get; private set; }
    public string Stats { get; private set; }

    // The detail level for a setting; I76_VEG overrides it for comparison captures.
    public static int LevelFor(int setting)
    {
        return System.Environment.GetEnvironmentVariable("I76_VEG")?.ToLowerInvariant() switch
        {
            "0" or "off" => 0,
            "1" or "low" => 1,
            "2" or "high" => 2,
            _ => Math.Clamp(setting, 0, 2),
        };
    }

    /// <summary>Builds plants for the mission, or returns null when there is no surface/biome.</summary>
    /// <remarks>
    /// All the species' meshes are built in parallel before any is made visible, so nothing
    /// is drawn until it is whole.
    /// </remarks>
    public static VegetationNode Create(MissionBuilder b, int level)
    {
        var world = b.World;
        ITerrainSurface surface = b.Terrain?.Surface;
        if (world == null || surface == null)
        {
            return null;
        }

        var region = Biomes.For(world.Mission.Name, b.Settings?.Ground);
        var biome = region?.Biome;
        if (region == null)
        {
            return null;
        }

        var t0 = System.Diagnostics.Stopwatch.StartNew();
        var node = new VegetationNode { Name = "Vegetation" };
        var terrain = new SurfaceTerrain(surface, world.Terrain);
        ulong seed = VegHash.Of(world.Mission.Name);
        _ = AtlasJob; // the atlas builds alongside

        // Only the biomes that keep to low ground need the terrain's low level; it is
        // probed alongside the rest of the build.
        var lowProbe = region.LowGround ? Task.Run(() => SurfaceTerrain.LowLevel(surface, world.Terrain, 0.03)) : Task.FromResult(0f);

        MissionBuilder.Trace("veg: start");
        var mask = b.Assembler is { } asm ? VegMask.ForMission(world, asm) : new VegMask();
        MissionBuilder.Trace("veg: mask");
        var galleryIds = Gallery(mask, biome);
        MissionBuilder.Trace("veg: gallery");
        var placer = new VegetationPlacer(biome, new VegetationParams(), terrain, mask, seed);
        var species = placer.Species;
        var variants = new PlantMesh[species.Count][][];
        for (int i = 0; i < species.Count; i++)
        {
            variants[i] = new PlantMesh[species[i].Variants][];
        }

        var jobs = species.SelectMany((s, i) => Enumerable.Range(0, s.Variants).Select(v => (i, v))).ToArray();
        // Each variant's mesh is seeded from its species id mixed with the variant index, so the
        // same variant builds the same mesh on every run and thread.
        Parallel.ForEach(jobs, j => variants[j.i][j.v] = species[j.i].BuildTiers(VegHash.Mix(VegHash.Of(species[j.i].Id), (ulong)j.v)));
        long meshMs = t0.ElapsedMilliseconds;
        MissionBuilder.Trace("veg: meshes");

        // Top height, shade and radius are taken from tier 0, the most detailed mesh.
        node._meshes = variants.Select(vs => vs.Select(p => (
            p.Select(ToMesh).ToArray(), p[0].Bounds().Max.Y, p[0].GroundShade, p[0].GroundRadius)).ToArray()).ToArray();
        node._stiffness = species.Select(s => s.Stiffness).ToArray();
        node._grass = species.Select(s => s.Grass).ToArray();
        node.Both("atlas", AtlasTexture());
        // This blocks until the probe ends. The sward and tumbleweeds below need the level.
        float low = lowProbe.Result;
        MissionBuilder.Trace("veg: low level");
        node._lowLevel = low;
        node._terrain = terrain;
        node._mask = mask;
        node._region = region;
        node._seed = seed;
        // The sward map is built in the background from a placer of its own; on a huge
        // terrain it samples the tiles rather than the surface.
        IVegTerrain swardGround = world.Terrain.Huge ? new TilesTerrain(world.Terrain) : terrain;
        // The sward has a placer of its own at the default density, so it does not follow the
        // detail level and does not share state with chunk placement.
        node._swardJob = Task.Run(() => SwardMap.Build(new VegetationPlacer(biome, new VegetationParams { LowLevel = low, LowGround = region.LowGround }, swardGround, mask, seed), world.Terrain));
        node.SetGround(b);

        // Debug views: I76_VEG_DEBUG picks one (see vegetation.gdshader).
        if (int.TryParse(System.Environment.GetEnvironmentVariable("I76_VEG_DEBUG"), out int view))
        {
            node.Both("debug_view", view);
        }

        node.Both("wind_dir", new Godot.Vector2(Wind.Direction.X, -Wind.Direction.Y));

        // Tumbleweeds appear when the biome has any, or when I76_TUMBLEWEEDS is set to a value
        // other than "0". Plants must be on either way.
        if (PlantsOn && (region.Biome.Tumbleweeds > 0f
            || System.Environment.GetEnvironmentVariable("I76_TUMBLEWEEDS") is { Length: > 0 } tumbleweeds && tumbleweeds != "0"))
        {
            // The tumbleweed is given a getter rather than the placer, because SetLevel replaces
            // _placer and sets it to null when off.
            node._tumble = TumbleweedNode.Create(region, terrain, mask, () => node._placer, low, seed, (ShaderMaterial)node._groundMaterial.Duplicate(false), static (PlantMesh p) => ToMesh(p));
            node.AddChild(node._tumble);
        }
        node.AddChild(new BrushImpacts { Name = "BrushImpacts", Veg = node, Tint = node._tint });
        node.SetLevel(level);
        if (galleryIds != null)
        {
            node.AddGallery(galleryIds.Value.X, galleryIds.Value.Z, galleryIds.Value.Species);
        }

        int vertices = variants.Sum(vs => vs.Sum(p => p[0].VertexCount));
        string lowNote = region.LowGround ? $"; low ground at {low:0.0} m" : "";
        node.Stats = $"vegetation: biome {biome.Name}{(region.Density != 1f ? $" x{region.Density:0.##}" : "")}, {species.Count} species, {variants.Sum(v => v.Length)} variants ({vertices} vertices), meshes {meshMs} ms, " +
            $"made in {t0.ElapsedMilliseconds} ms; masks: {mask.Roads} road quads, {mask.Footprints} footprints, {mask.Lines} line segments"
            + lowNote
            + (node._tumble != null ? "; " + node._tumble.Stats : "");
        GD.Print(node.Stats);
        return node;
    }

    /// <summary>Has the next sward update write its shared shader state again.</summary>
    public void Reassert()
    {
        _reassert = true;
    }

    private bool _reassert;

    // --- Sward: the grass grain drawn on the ground itself ---
    //
    // The map and its tint are global shader parameters; the ground shader reads them.
    private void UpdateSward(double delta, bool now = false)
    {
        if (_sward == null && _swardJob is { } job && job.IsCompleted)
        {
            _swardJob = null;
            // A map with zero width counts as no sward: the strength stays 0 and no texture is
            // set.
            if (job.IsCompletedSuccessfully && job.Result.Width > 0)
            {
                var m = _sward = job.Result;
                var img = Image.CreateFromData(m.Width, m.Height, false, Image.Format.R8, m.Data);
                RenderingServer.GlobalShaderParameterSet("i76_sward", ImageTexture.CreateFromImage(img));
                // The map's origin and inverse size, so the shader can find its texel.
                RenderingServer.GlobalShaderParameterSet("i76_sward_rect",
                    new Godot.Vector4(m.X0, m.Z0, 1f / (m.Width * m.TexelSize), 1f / (m.Height * m.TexelSize)));
                GD.Print($"vegetation: sward {m.Width} x {m.Height} texels, mean {m.Mean:0.00}");
            }
            else if (job.IsFaulted)
            {
                GD.PrintErr("vegetation sward: " + job.Exception?.GetBaseException().Message);
            }
        }

        // The strength ramps towards on or off; it is written only when it changes.
        float want = _sward != null && Visible && _placer != null && SwardOn ? 1f : 0f;
        // The strength moves 2 per second, so a full fade on or off takes half a second.
        float next = now ? want : Mathf.MoveToward(_swardStrength, want, (float)delta * 2f);
        // Nothing is written when the value is unchanged, unless it is forced or Reassert asked
        // for a rewrite.
        if (next == _swardStrength && !now && !_reassert)
        {
            return;
        }

        _reassert = false;
        _swardStrength = next;
        RenderingServer.GlobalShaderParameterSet("i76_sward_tint",
            new Godot.Vector4(_swardColour.R, _swardColour.G, _swardColour.B, next));
    }

    private Color _swardColour;
    private float _swardStrength;
    private Task<SwardMap> _swardJob;
    private SwardMap _sward;

    // The shared shader parameters are process-wide; turn the sward off so the next
    // mission does not read this one's.
    public override void _ExitTree()
    {
        // The global tint is zeroed. Its alpha is the strength, so the ground shader draws no
        // sward.
        RenderingServer.GlobalShaderParameterSet("i76_sward_tint", Godot.Vector4.Zero);
    }

    // The detail control. With the level off nothing is placed or shown, but the node
    // and its materials stay loaded, so the change is immediate.
    public void SetLevel(int level)
    {
        Clear();
        // With the level off the node is hidden, and the sward check below also sees Visible as
        // false.
        Visible = level > 0;
        _levelIndex = level;
        _tumble?.SetLevel(level);
        if (level == 0)
        {
            _placer = null;
            // With now set, the strength jumps straight to 0 instead of ramping.
            UpdateSward(0, now: true);    // off is off, not ramped
            return;
        }

        ApplyReach();

        _placer = new VegetationPlacer(_region.Biome, new VegetationParams
        {
            Density = _level.Density * _region.Density,
            LowLevel = _lowLevel,
            LowGround = _region.LowGround,
        }, _terrain, _mask, _seed);
    }

    /// <summary>Sets the shader's reach and tier parameters and the night flag.</summary>
    private void ApplyReach()
    {
        _night = Daylight.Current <= 0;
        // The reach depends on both the level and night, so the two are always set together.
        _level = VegLevels.For(_levelIndex, VegLevels.LampReach, _night);

        // A changed reach changes every chunk's tiers: have each re-tier.
        foreach (var c in _chunks.Values)
            c.Tier = -1;
        _lookPending = true;    // the next Update re-requests at the new reach

        for (int kind = 0; kind < 3; kind++)
        {
            float mid = kind == 0 ? _level.ShrubMid : _level.GroundMid;
            float far = kind == 0 ? _level.ShrubFar : _level.GroundFar;
            var (midFrom, midTo) = TierBands.Band(mid);
            var (farFrom, farTo) = TierBands.Band(far);

            for (int t = 0; t < 3; t++)
            {
                var mat = _mats[kind][t];
                mat.SetShaderParameter("fade_start", kind == 1 ? _level.GrassFade : kind == 0 ? _level.ShrubFade : _level.ForbFade);
                mat.SetShaderParameter("fade_end", kind == 1 ? _level.GrassEnd : kind == 0 ? _level.ShrubEnd : _level.ForbEnd);
                mat.SetShaderParameter("grow_in", kind == 1);
                // Tier 0 has no fade-in and fades out over the middle band. Tier 1 fades in over
                // the middle band and out over the far band. Tier 2 fades in over the far band and
                // never out. A zero vector means no fade on that side.
                mat.SetShaderParameter("tier_in", t == 2 ? new Godot.Vector2(farFrom, farTo) : t == 1 ? new Godot.Vector2(midFrom, midTo) : Godot.Vector2.Zero);
                mat.SetShaderParameter("tier_out", t == 1 ? new Godot.Vector2(farFrom, farTo) : t == 0 ? new Godot.Vector2(midFrom, midTo) : Godot.Vector2.Zero);
            }
        }
        _shadeMaterial.SetShaderParameter("fade_start", _level.ShadeFade);
        _shadeMaterial.SetShaderParameter("fade_end", _level.ShadeEnd);
    }

    private void SetGround(MissionBuilder b)
    {
        var look = GroundLook(b);
        Both("tint", look.Tint);
        _tint = look.Tint;
        Both("dust", look.Dust);
        Both("saturation", look.Saturation);
        _swardColour = look.Grain;
    }

    // The foliage atlas: built once, alongside the first mission's build.
    public static Task<byte[]> AtlasJob => _atlasJob ??= Task.Run(() => FoliageAtlas.Build(30369ul));
    private static ImageTexture _atlas;
    public static ImageTexture AtlasTexture()
    {
        return _atlas ??= ImageTexture.CreateFromImage(
            Image.CreateFromData(2048, 1024, true, Image.Format.Rgba8, AtlasJob.Result));
    }

    private static Task<byte[]> _atlasJob;

    /// <summary>What the ground is, as the plants read it: their tint, the dust colour, the saturation, and the sward grain.</summary>
    /// <remarks>
    /// The ground is the mean colour of the terrain material's ground texture.
    /// </remarks>
    public static (Color Tint, Color Dust, float Saturation, Color Grain) GroundLook(MissionBuilder b)
    {
        var mean = new Color(0.55f, 0.4f, 0.3f, 1);
        if ((b.TerrainMaterial?.GetShaderParameter("ground_tex").As<Texture2D>()) is { } t && t.GetImage() is { } image)
        {
            if (image.IsCompressed())
            {
                image.Decompress();
            }
            // A Lanczos resize to one pixel gives a single mean-like colour for the whole texture.
            // A compressed image is decompressed first because it cannot be resized.
            image.Resize(1, 1, Image.Interpolation.Lanczos);
            mean = image.GetPixel(0, 0);
        }

        // The hue of the ground at full value, and how chromatic it is.
        float most = Mathf.Max(mean.R, Mathf.Max(mean.G, mean.B));
        // The tint is the ground colour scaled so its largest channel is 1. The default (0.55,
        // 0.4, 0.3) gives (1, 0.73, 0.55). A black ground gives white.
        var tint = most > 0 ? new Color(mean.R / most, mean.G / most, mean.B / most, 1) : Colors.White;
        // The ground's Rec. 709 luminance, in linear space, sets how bright the plants are.
        var lin = mean.SrgbToLinear();
        // Brightness is the square root of luminance over 0.085, clamped to 0.78..1. A luminance
        // of 0.085 or more gives 1. A luminance of 0.04 gives 0.69, which clamps to 0.78.
        float fromLit = Mathf.Clamp(Mathf.Sqrt((0.2126f * lin.R + 0.7152f * lin.G + 0.0722f * lin.B) / 0.085f), 0.78f, 1f);
        // Chroma is the spread between the strongest and weakest channel relative to the
        // strongest, 0 for grey. The default ground gives (0.55 - 0.3) / 0.55 = 0.45.
        float chroma = most > 0 ? (most - Mathf.Min(mean.R, Mathf.Min(mean.G, mean.B))) / most : 0;
        // Chroma under 0.03 gives a grey grain, and chroma over 0.12 gives the full foliage
        // colour.
        float vivid = Mathf.SmoothStep(0.03f, 0.12f, chroma);
        var dust = mean;
        var foliage = new Color(0.44f, 0.41f, 0.30f, 1f).SrgbToLinear() * (Colors.White.Lerp(tint, 0.22f) * fromLit);
        var fl = foliage.R * 0.2126f + foliage.G * 0.7152f + foliage.B * 0.0722f;
        var grain = new Color(fl, fl, fl, 1f).Lerp(foliage, vivid);
        GD.Print($"vegetation: ground {mean.ToHtml(false)}, chroma {chroma:0.00}, tint {fromLit:0.00}");
        return (Colors.White.Lerp(tint, 0.22f) * fromLit, dust, vivid, grain);
    }

    private Color _tint;

    /// <summary>Invalidates the chunks whose ground square overlaps a changed game-x/z range.</summary>
    /// <remarks>
    /// A chunk is dropped and re-placed whole rather than patched: the placement is
    /// deterministic, so the plants it did not touch come back where they were.
    /// Returns the number of chunks dropped.
    /// </remarks>
    public int Invalidate(float gx0, float gz0, float gx1, float gz1)
    {
        List<(int, int, VegLayer)> dead = null;
        foreach (var ((_, _, _), c) in _chunks)
        {
            float size = ChunkSize(c.Layer);
            // The test keeps squares whose edges touch the range, since it is inclusive. Ranges
            // are in game x/z, the same frame as Cx·size and Cz·size.
            if ((c.Cx + 1) * size < gx0 || c.Cx * size > gx1 ||
                (c.Cz + 1) * size < gz0 || c.Cz * size > gz1)
            {
                continue;
            }
            (dead ??= new List<(int, int, VegLayer)>()).Add((c.Cx, c.Cz, c.Layer));
        }
        if (dead == null)
        {
            return 0;
        }
        foreach (var key in dead)
        {
            // The chunk is detached before it is removed, so its nodes are freed while it can
            // still be found. The keys were gathered first because the dictionary cannot change
            // while it is being iterated.
            Detach(_chunks[key]);
            _chunks.Remove(key);
        }
        _lookPending = true;            // re-request visible chunks at the next frame
        return dead.Count;
    }

    private void Clear()
    {
        foreach (var c in _chunks.Values)
        {
            Detach(c);
        }
        _chunks.Clear();
        Instances = 0;
        _lookPending = true;
    }

    private void Detach(Chunk c)
    {
        // Both sets of groups: the per-variant ones and the merged far ones.
        foreach (var group in c.Groups.Concat(c.FarGroups))
        {
            for (int t = 0; t < 3; t++)
            {
                // Nodes are freed at the end of the frame. The slots are nulled now so Show never
                // reuses a freed node.
                group.Nodes[t]?.QueueFree();
                group.Nodes[t] = null;
            }
        }
        c.FarGroups.Clear();

        // Only an attached chunk was counted in Instances.
        if (c.Attached)
        {
            // Instances is read before Groups is cleared below. Only an attached chunk was ever
            // added to the count.
            Instances -= c.Groups.Sum(g => g.Count);
        }
        c.ShadeNode?.QueueFree();
        c.ShadeNode = null;

        c.Groups.Clear();
        c.Attached = false;
    }

    private sealed class Group
    {
        public int Species, Variant, Count;
        public float[] Buffer = Array.Empty<float>();
        public readonly MultiMeshInstance3D[] Nodes = new MultiMeshInstance3D[3];
    }

    private sealed class Chunk
    {
        public int Cx, Cz;
        public VegLayer Layer;
        public Task<List<Group>> Job;
        public List<Group> Groups = new();
        public List<Group> FarGroups = new();
        public bool Attached;
        public int Tier = -1;
        public Vector2 SplitAt;
        public bool Casting;
        public bool GrassOn;
        public bool Merged;                    // drawn from the merged far groups
        public float[] Shade = Array.Empty<float>();
        public MultiMeshInstance3D ShadeNode;
        public float Distance;                 // last Retier: distance to the nearest edge
        public float Far;                      // last Retier: distance to the farthest corner
        public bool Drawn = true;              // inside the reach
        public PlantIndex Index;
    }

    private static readonly ArrayMesh ShadeQuad = MakeShadeQuad();

    // A debug gallery from I76_VEG_GALLERY "x,z[,species...]": every variant of the listed
    // species ("all" for the catalogue, none for the biome's) in a row, with the cover
    // masked out around it.
    private static (float X, float Z, SpeciesDef[] Species)? Gallery(VegMask mask, Biome biome)
    {
        string arranged = System.Environment.GetEnvironmentVariable("I76_VEG_GALLERY");
        if (arranged is not { Length: > 0 })
        {
            return null;
        }

        var p = arranged.Split(',');
        float gx = float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
        float gz = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
        var species = p.Length > 2 ? p[2..] : Array.Empty<string>();
        SpeciesDef[] sp = species is [ "all" ]
            ? SpeciesCatalog.All.Values.ToArray()
            : species.Length != 0
                ? species.Where(SpeciesCatalog.All.ContainsKey).Select(id => SpeciesCatalog.All[id]).ToArray()
                : biome.All.Select(e => SpeciesCatalog.All[e.Id]).ToArray();
        float step = sp.Length * GalleryStep;
        // The cover is masked out over the gallery's row, so placed plants do not hide it.
        mask.AddFootprint(new Vector2(gx + step * 0.5f - 2, gz + 10), Vector2.UnitX, step * 0.5f + 10, 22, 0);
        return (gx, gz, sp);
    }

    // Step (m) and debug LOD tier for the gallery.
    private static float GalleryStep => float.TryParse(System.Environment.GetEnvironmentVariable("I76_VEG_GALLERY_STEP"),
        System.Globalization.CultureInfo.InvariantCulture, out float s) && s > 0 ? s : 4.5f;

    private static int GalleryTier => int.TryParse(System.Environment.GetEnvironmentVariable("I76_VEG_GALLERY_TIER"), out int k)
        ? Math.Clamp(k, 0, 2)
        : 0;

    // The gallery's plants are single instances at a fixed tier, so their own copy of the
    // material has the tier fades turned off.
    private static ShaderMaterial GalleryMaterial(ShaderMaterial m)
    {
        var g = (ShaderMaterial)m.Duplicate(false);
        g.SetShaderParameter("tier_in", Godot.Vector2.Zero);
        g.SetShaderParameter("tier_out", Godot.Vector2.Zero);
        return g;
    }

    private void AddGallery(float gx, float gz, SpeciesDef[] species)
    {
        float step = GalleryStep;
        var spots = new List<PlantSpot>();
        for (int i = 0; i < species.Length; i++)
        {
            var s = species[i];
            for (int v = 0; v < s.Variants; v++)
            {
                // Variants run along z with a gap 1.1 times the step, and species run along x.
                float x = gx + i * step, z = gz + v * step * 1.1f, y = _terrain.Height(x, z) - s.Sink;
                var mesh = s.Build(VegHash.Mix(VegHash.Of(s.Id), (ulong)v), GalleryTier);
                var mm = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true,
                    Mesh = ToMesh(mesh), InstanceCount = 1,
                };
                mm.SetInstanceTransform(0, new Godot.Transform3D(Godot.Basis.Identity, Godot.Vector3.Zero));
                mm.SetInstanceCustomData(0, new Color(s.Stiffness, 0.3f * v, mesh.Bounds().Max.Y, 0));
                spots.Add(new PlantSpot(new Vector3(x, y, z), Math.Max(mesh.GroundRadius, 0.2f), mesh.Bounds().Max.Y, s.Stiffness, s.Layer == VegLayer.Ground));
                var node = new MultiMeshInstance3D
                {
                    Multimesh = mm,
                    MaterialOverride = GalleryMaterial(s.Layer == VegLayer.Shrub ? _material : _groundMaterial),
                    Position = Coords.ToGodot(x, y, z),
                    Layers = 2,
                };
                node.Name = $"Gallery_{s.Id}_{v}";
                AddChild(node);
                if (s.Layer == VegLayer.Shrub || mesh.GroundRadius >= GroundShadeMin)
                {
                    var buf = new float[16];
                    ShadeInstance(buf, 0, x, z, 0, 0, 1, mesh.GroundShade, mesh.GroundRadius);
                    var sm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true, Mesh = ShadeQuad, InstanceCount = 1, Buffer = buf };
                    var sn = new MultiMeshInstance3D { Multimesh = sm, MaterialOverride = _shadeMaterial, Layers = 2 };
                    sn.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    sn.Name = $"GalleryShade_{s.Id}_{v}";
                    AddChild(sn);
                }
            }
        }
        // The gallery index covers at least eight steps, plus 4 m on each side.
        _gallery = new PlantIndex(gx - 4, gz - 4, Math.Max(species.Length * step, 8f * step) + 8, spots);
    }

    public static ArrayMesh ToMesh(PlantMesh p)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = p.Positions.Select(v => new Godot.Vector3(v.X, v.Y, v.Z)).ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = p.Normals.Select(v => new Godot.Vector3(v.X, v.Y, v.Z)).ToArray();
        arrays[(int)Mesh.ArrayType.Color] = p.Colors.Select(c => new Color(c.X, c.Y, c.Z, c.W)).ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = p.Uvs.Select(v => new Godot.Vector2(v.X, v.Y)).ToArray();
        arrays[(int)Mesh.ArrayType.TexUV2] = p.Extra.Select(v => new Godot.Vector2(v.X, v.Y)).ToArray();
        arrays[(int)Mesh.ArrayType.Index] = p.Indices.ToArray();
        Mesh.ArrayFormat format = 0;
        if (Boot.RenderBackend.Compatibility)
        {
            // Under the compatibility backend the colours also go in CUSTOM1, as floats.
            arrays[(int)Mesh.ArrayType.Custom1] = p.Colors.SelectMany(c => new[] { c.X, c.Y, c.Z, c.W }).ToArray();
            // The custom format is placed in the CUSTOM1 bits of the format flags. Each colour is
            // written as four floats per vertex.
            format |= (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift);
        }
        if (p.HasSide)
        {
            arrays[(int)Mesh.ArrayType.Custom0] = p.Side.SelectMany(v => new[] { v.X, v.Y, v.Z, v.W }).ToArray();
            format |= (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);
        }
        var mesh = new ArrayMesh();
        // A mesh with no vertices stays an ArrayMesh with no surface.
        if (p.VertexCount > 0)
        {
            MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays, format);
        }
        return mesh;
    }

    // The shade pool's mesh: a flat quad, built once and shared.
    private static ArrayMesh MakeShadeQuad()
    {
        var a = new Godot.Collections.Array(); a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex] = new[]
        {
            new Godot.Vector3(-1, 0, -1), new Godot.Vector3(1, 0, -1), new Godot.Vector3(1, 0, 1), new Godot.Vector3(-1, 0, 1),
        };
        a[(int)Mesh.ArrayType.Normal] = new[] { Godot.Vector3.Up, Godot.Vector3.Up, Godot.Vector3.Up, Godot.Vector3.Up };
        a[(int)Mesh.ArrayType.TexUV] = new[]
        {
            new Godot.Vector2(0, 0), new Godot.Vector2(1, 0), new Godot.Vector2(1, 1), new Godot.Vector2(0, 1),
        };
        a[(int)Mesh.ArrayType.Index] = new[] { 0, 1, 2, 0, 2, 3 };
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, a, 0);
        return mesh;
    }

    /// <summary>Fills one instance of the ground shade pool: a quad under the plant, lying on the terrain.</summary>
    private void ShadeInstance(float[] buf, int i, float x, float z, float ox, float oz, float scale, float shade, float radius)
    {
        // The plant's ground radius, at its scale.
        float r = MathF.Max(0.15f, radius * scale * 1.3f);

        // The slope under it, so the quad tilts with the ground.
        float h = _terrain.Height(x, z);
        // These are central differences over ±r, the slope per metre. For example, heights of 10.4
        // and 10.0 at x ± 0.5 give nx = 0.4.
        float nx = (_terrain.Height(x + r, z) - _terrain.Height(x - r, z)) / (2 * r);
        float nz = (_terrain.Height(x, z + r) - _terrain.Height(x, z - r)) / (2 * r);

        // The 3x4 transform (relative to the chunk's corner), then the custom data.
        int o = i * 16;
        buf[o] = r; buf[o + 1] = 0; buf[o + 2] = 0;
        buf[o + 3] = x - ox;
        // The y row carries the slope, so the flat quad's corners at ±1 follow the ground. For a
        // corner at local x = 1, y rises by nx × r, which is the terrain's change over r. The z
        // term is negated because game z is flipped.
        buf[o + 4] = nx * r; buf[o + 5] = 1; buf[o + 6] = -nz * r;
        // The quad is lifted 3 cm so it lies just above the terrain surface it follows.
        buf[o + 7] = h + 0.03f;
        buf[o + 8] = 0; buf[o + 9] = 0; buf[o + 10] = r;
        buf[o + 11] = -(z - oz);
        buf[o + 12] = shade;
        buf[o + 13] = 0;
        buf[o + 14] = 0;
        buf[o + 15] = 0;
    }

    private float Reach(VegLayer layer)
    {
        return layer == VegLayer.Shrub ? _level.ShrubEnd : _level.GroundEnd;
    }

    // Grass is drawn only out to its own fade end, shorter than the other ground plants'.
    private bool GrassReach(Chunk c, float d) => c.Layer == VegLayer.Ground && d <= _level.GrassEnd;

    // The camera in the game's frame (z flipped): chunks are placed there.
    private Vector3? CameraGame()
    {
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null || !IsInsideTree())
        {
            return null;
        }
        var local = ToLocal(cam.GlobalPosition);
        // The game frame is Godot's local frame with z negated.
        return new Vector3(local.X, local.Y, -local.Z);
    }

    /// <summary>The plants within a radius of a world point, for the tumbleweed's brushing.</summary>
    /// <remarks>The roots come back in world space.</remarks>
    public void PlantsNear(Godot.Vector3 global, float radius, List<PlantSpot> into, int max = 64)
    {
        into.Clear();
        if (!IsInsideTree())
        {
            return;
        }
        var local = ToLocal(global);
        float x = local.X, z = -local.Z;
        foreach (var layer in new[] { VegLayer.Shrub, VegLayer.Ground })
        {
            float size = ChunkSize(layer);
            float r = radius + 3;
            // The 3 m margin reaches chunks whose plants lie just outside the circle's grid cells.
            for (int cz = (int)MathF.Floor((z - r) / size); cz <= (int)MathF.Floor((z + r) / size); cz++)
            {
                for (int cx = (int)MathF.Floor((x - r) / size); cx <= (int)MathF.Floor((x + r) / size); cx++)
                {
                    // Once max spots are collected, no more chunks are searched.
                    if (_chunks.TryGetValue((cx, cz, layer), out var c) && c.Attached && c.Index is { } index && into.Count < max)
                    {
                        index.Near(x, z, radius, into, max);
                    }
                }
            }
        }
        _gallery?.Near(x, z, radius, into, max);
        for (int i = 0; i < into.Count; i++)
        {
            var s = into[i];
            // Roots are in the game frame, so z is flipped back before the local point is turned
            // into a world point.
            var root = ToGlobal(new Godot.Vector3(s.Root.X, s.Root.Y, -s.Root.Z));
            into[i] = s with { Root = new Vector3(root.X, root.Y, root.Z) };
        }
    }

    /// <summary>The ground under a world point, for the tumbleweed's bounce.</summary>
    public float? GroundY(Godot.Vector3 global)
    {
        if (_terrain == null || !IsInsideTree())
        {
            return null;
        }
        var local = ToLocal(global);
        // The height is looked up at game z, but the point is rebuilt in local coordinates, where
        // z is not flipped.
        return _terrain.Has(local.X, -local.Z)
            ? ToGlobal(new Godot.Vector3(local.X, _terrain.Height(local.X, -local.Z), local.Z)).Y
            : null;
    }

    /// <summary>Builds everything the camera can see, blocking.</summary>
    public void Prewarm()
    {
        foreach (var step in PrewarmSteps(sliced: false))
        {
            if (step is Task task)
            {
                task.Wait();
            }
        }
    }

    /// <summary>
    /// Builds everything the camera can see, a step at a time. A step is null, or a task
    /// to wait for (the sward map, and the chunks' parallel placement when sliced).
    /// </summary>
    public IEnumerable<object> PrewarmSteps(bool sliced = true)
    {
        if (!Visible || _placer == null || CameraGame() is not { } eye)
        {
            yield break;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The sward map first, waited for up to a second and a half.
        if (sliced && _swardJob is { } job)
        {
            // The sliced path yields a task that ends with the sward job or after 1.5 s, whichever
            // is first. The blocking path waits up to the same 1.5 s.
            yield return Task.WhenAny(job, Task.Delay(1500));
        }
        else
        {
            _swardJob?.Wait(1500);
        }
        UpdateSward(0, now: true);
        yield return null;

        // The chunks the camera can see, placed in parallel and then attached.
        var want = Wanted(eye, 0).Where(k => !_chunks.ContainsKey(k)).ToList();
        var made = new Chunk[want.Count];
        void Build() => Parallel.For(0, want.Count, i =>
        {
            var (cx, cz, layer) = want[i];
            var c = new Chunk { Cx = cx, Cz = cz, Layer = layer };
            // The job is a completed task, so Attach accepts the chunk straight away.
            c.Job = Task.FromResult(Place(c));
            made[i] = c;
        });
        if (sliced)
        {
            yield return Task.Run(Build);
        }
        else
        {
            Build();
        }
        var attach = System.Diagnostics.Stopwatch.StartNew();
        foreach (var c in made)
        {
            if (!_chunks.TryAdd((c.Cx, c.Cz, c.Layer), c))
            {
                continue;
            }
            Attach(c, eye);
            // When sliced, attaching yields after each 15 ms of work to keep frames short.
            if (sliced && attach.Elapsed.TotalMilliseconds > 15)
            {
                yield return null;
                attach.Restart();
            }
        }
        yield return null;
        // This pass attaches anything the queue still holds and sets the tiers at the camera's
        // position.
        Update(eye, attachAll: true);
        GD.Print($"vegetation: {made.Length} chunks placed and attached in {sw.ElapsedMilliseconds} ms, {Instances} plants");
        if (System.Environment.GetEnvironmentVariable("I76_VEG_STATS") == "1")
        {
            GD.Print("vegetation cells: " + string.Join(", ", System.Linq.Enumerable.Zip(
                new[] { "tried", "no terrain", "steep", "cover", "masked", "placed" }, VegetationPlacer.Counts, static (n, c) => $"{n} {c}")));
        }
    }

    /// <summary>The keys of the chunks covering the reach around the camera.</summary>
    private IEnumerable<(int, int, VegLayer)> Wanted(Vector3 eye, float extra)
    {
        foreach (var layer in new[] { VegLayer.Shrub, VegLayer.Ground })
        {
            float r = Reach(layer) + extra;
            float size = ChunkSize(layer);
            int x0 = (int)MathF.Floor((eye.X - r) / size), x1 = (int)MathF.Floor((eye.X + r) / size);
            int z0 = (int)MathF.Floor((eye.Z - r) / size), z1 = (int)MathF.Floor((eye.Z + r) / size);
            for (int cz = z0; cz <= z1; cz++)
            {
                for (int cx = x0; cx <= x1; cx++)
                {
                    // Only squares whose nearest point lies within the radius are kept, so the
                    // corners of the bounding grid are skipped.
                    if (ChunkDistance(cx, cz, layer, eye) <= r)
                    {
                        yield return (cx, cz, layer);
                    }
                }
            }
        }
    }

    // Distance from the camera to the chunk's square, horizontally.
    private static float ChunkDistance(int cx, int cz, VegLayer layer, Vector3 eye)
    {
        float size = ChunkSize(layer);
        // The distance is 0 when the camera is over the square. Each axis measures to the nearer
        // edge.
        float dx = MathF.Max(0, MathF.Max(cx * size - eye.X, eye.X - (cx + 1) * size));
        float dz = MathF.Max(0, MathF.Max(cz * size - eye.Z, eye.Z - (cz + 1) * size));
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    // Distance from a chunk's nearest edge past which its middle tier is drawn from the
    // merged per-species groups, as the far tier is.
    private const float MergeMiddleFrom = 60;

    private TumbleweedNode _tumble;

    private List<Group> Place(Chunk c)
    {
        float size = ChunkSize(c.Layer);
        var instances = _placer.Place(c.Layer, c.Cx * size, c.Cz * size, size);

        // Group by kind, so each plant kind is one multimesh (they are different meshes).
        var byKind = new Dictionary<(int, int), List<PlantInstance>>();
        foreach (var p in instances)
        {
            if (!byKind.TryGetValue((p.Species, p.Variant), out var list))
            {
                byKind[(p.Species, p.Variant)] = list = new List<PlantInstance>();
            }
            list.Add(p);
        }

        float ox = c.Cx * size, oz = c.Cz * size;

        // The ground shade pool for this chunk's plants (see ShadeInstance).
        var sh = new float[instances.Count * 16];
        int shd = 0;
        foreach (var p in instances)
        {
            var (_, top, shade, radius) = _meshes[p.Species][p.Variant];
            // Every shrub gets a shade quad. A ground plant gets one only when its scaled radius
            // is at least 0.28 m.
            if (c.Layer == VegLayer.Shrub || radius * p.Scale >= GroundShadeMin)
            {
                ShadeInstance(sh, shd++, p.Position.X, p.Position.Z, ox, oz, p.Scale, shade, radius);
            }
        }
        // The shade buffer was sized for every plant. It is cut only when some plants (small
        // ground plants under GroundShadeMin) got no quad.
        c.Shade = shd * 16 == sh.Length ? sh : sh[..(shd * 16)];

        // Every placed plant, for brushing (the tumbleweed).
        var spots = new List<PlantSpot>(instances.Count);
        foreach (var p in instances)
        {
            var (_, _top, shade, radius) = _meshes[p.Species][p.Variant];
            spots.Add(new PlantSpot(p.Position, Math.Max(radius * p.Scale, 0.2f), _top * p.Scale, _stiffness[p.Species], c.Layer == VegLayer.Ground));
        }
        c.Index = new PlantIndex(ox, oz, size, spots);
        var groups = new List<Group>();
        foreach (var ((species, variant), list) in byKind)
        {
            var buf = new float[list.Count * 16];
            float sy = _meshes[species][variant].Top;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                float cs = MathF.Cos(p.Yaw) * p.Scale, sn = MathF.Sin(p.Yaw) * p.Scale;
                int o = i * 16;                // 3x4 transform, then the custom data
                // The rows form a row-major 3x4 transform: a yaw about the vertical axis scaled by
                // p.Scale, with a translation relative to the chunk's corner. The z row and offset
                // are negated to move from the game frame to Godot's.
                buf[o] = cs; buf[o + 1] = 0; buf[o + 2] = sn;
                buf[o + 3] = p.Position.X - ox;
                buf[o + 4] = 0; buf[o + 5] = p.Scale; buf[o + 6] = 0;
                buf[o + 7] = p.Position.Y;
                buf[o + 8] = -sn; buf[o + 9] = 0; buf[o + 10] = cs;
                buf[o + 11] = -(p.Position.Z - oz);
                // The custom data goes to the shader as stiffness, phase, scaled height and side.
                buf[o + 12] = _stiffness[species];
                buf[o + 13] = p.Phase;
                // The plant's height at its scale, and a side in -1..1 from its phase.
                buf[o + 14] = sy * p.Scale;
                // This is a side in -1..1 derived from the phase. For example, phase 0.5 gives
                // 3.655 % 1 = 0.655, and 0.655 × 2 - 1 = 0.31.
                buf[o + 15] = p.Phase * 7.31f % 1f * 2 - 1;
            }
            groups.Add(new Group { Species = species, Variant = variant, Count = list.Count, Buffer = buf });
        }

        // The far groups: one per species, its variants' buffers joined, so a distant chunk
        // draws one node per species and tier.
        c.FarGroups = new List<Group>();
        foreach (var g in groups.GroupBy(g => g.Species))
        {
            var all = g.ToList();
            if (all.Count == 1)
            {
                // A single-variant species shares the per-variant buffer rather than copying it.
                c.FarGroups.Add(new Group { Species = all[0].Species, Variant = all[0].Variant, Count = all[0].Count, Buffer = all[0].Buffer });
                continue;
            }
            // A species with several variants is joined into one buffer. The far group draws all
            // of them with variant 0's meshes, one node per species and tier.
            var buf = new float[all.Sum(g => g.Buffer.Length)];
            int n = 0;
            foreach (var r in all)
            {
                Array.Copy(r.Buffer, 0, buf, n, r.Buffer.Length);
                n += r.Buffer.Length;
            }
            // Variant 0 picks the mesh this merged group is drawn with.
            c.FarGroups.Add(new Group { Species = g.Key, Variant = 0, Count = all.Sum(g => g.Count), Buffer = buf });
        }
        return groups;
    }

    /// <summary>Shows the placed chunk: its shade pool, and its plants at the tier its distance calls for.</summary>
    private void Attach(Chunk c, Vector3 eye)
    {
        if (c.Job == null || !c.Job.IsCompletedSuccessfully)
        {
            return;
        }

        // Attach is reached only with a successfully completed job, so Result does not block or
        // throw here.
        c.Groups = c.Job.Result;
        c.Attached = true;
        // The chunk starts with no tier, so the Retier at the end always builds its nodes.
        c.Tier = -1;                                     // force a re-tier
        c.Casting = false;
        Instances += c.Groups.Sum(g => g.Count);

        if (c.Shade.Length != 0)
        {
            // The ground shade pool: one multimesh per chunk.
            int idn = c.Shade.Length / 16;
            float size = ChunkSize(c.Layer);
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = ShadeQuad,
                InstanceCount = idn,
                Buffer = c.Shade,
            };

            // Its instances lie within the chunk's square; their heights are read from the buffer.
            float shadeLow = float.MaxValue, shadeHigh = float.MinValue;
            for (int i = 0; i < idn; i++)
            {
                shadeLow = MathF.Min(shadeLow, c.Shade[i * 16 + 7]);
                shadeHigh = MathF.Max(shadeHigh, c.Shade[i * 16 + 7]);
            }
            // The shade quads' x/z lie in the chunk's square, padded by 4 m. Their heights come
            // from slot 7 of each instance, padded by 2 m below and above.
            mm.CustomAabb = new Aabb(new Godot.Vector3(-4, shadeLow - 2, -size - 4), new Godot.Vector3(size + 8, shadeHigh - shadeLow + 4, size + 8));

            c.ShadeNode = new MultiMeshInstance3D
            {
                Multimesh = mm,
                MaterialOverride = _shadeMaterial,
                Position = Coords.ToGodot(c.Cx * size, 0, c.Cz * size),
                Layers = 2,
            };
            c.ShadeNode.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            c.ShadeNode.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
            AddChild(c.ShadeNode);
        }

        Retier(c, eye);
    }

    /// <summary>Shows the chunk at the tiers its distance band calls for: one whole tier when
    /// the chunk lies in one band, each plant at its own tiers when it straddles bands, and
    /// nothing when it is out of reach.</summary>
    private void Retier(Chunk c, Vector3 eye)
    {
        if (!c.Drawn)
        {
            // Nothing in this chunk is in reach: every node hidden.
            if (c.Tier != Hidden)
            {
                c.Tier = Hidden;
                c.Merged = false;
                foreach (var g in c.Groups.Concat(c.FarGroups))
                {
                    for (int t = 0; t < 3; t++)
                    {
                        Show(c, g, t, null, 0);
                    }
                }
            }
            return;
        }

        float mid = c.Layer == VegLayer.Shrub ? _level.ShrubMid : _level.GroundMid;
        float far = c.Layer == VegLayer.Shrub ? _level.ShrubFar : _level.GroundFar;
        c.Distance = ChunkDistance(c.Cx, c.Cz, c.Layer, eye);
        c.Far = ChunkFarthest(c.Cx, c.Cz, c.Layer, eye);

        // Whole-chunk tier from the bands its nearest edge and farthest corner fall in;
        // 3 when they fall in more than one.
        int want = TierBands.TiersBetween(c.Distance, c.Far, mid, far);
        // TiersBetween gives a bit mask of the tiers the chunk's distance range touches. A single
        // bit (1, 2, 4) maps to tier 0, 1 or 2. Any mix of bits maps to 3, which means the chunk
        // is split plant by plant.
        int tierIndex = want switch { 1 => 0, 2 => 1, 4 => 2, _ => 3 };
        var camera = new Vector2(eye.X, eye.Z);
        // The far tier always draws from the per-species merged groups. The middle tier does so
        // only once the chunk's nearest edge is MergeMiddleFrom (60 m) or more away. For example,
        // a middle-tier chunk 45 m off still draws one node per variant.
        bool merged = tierIndex == 2 || (tierIndex == 1 && c.Distance >= MergeMiddleFrom);
        // An unchanged whole-chunk tier needs no work. A split chunk (tier 3) is rebuilt only
        // after the camera has moved Resplit (2.5 m) since the last split, so per-plant tiers are
        // not recomputed every frame.
        if (tierIndex == c.Tier && merged == c.Merged && (tierIndex != 3 || Vector2.Distance(camera, c.SplitAt) < Resplit))
        {
            return;
        }
        c.Tier = tierIndex;
        c.Merged = merged;
        c.SplitAt = camera;
        c.GrassOn = GrassReach(c, c.Distance);

        // Merged, the far groups draw the chunk at its tier; otherwise the per-variant
        // groups do, whole or split plant by plant.
        {
            float size = ChunkSize(c.Layer);
            float ox = c.Cx * size, oz = c.Cz * size;
            foreach (var g in c.FarGroups)
            {
                // A merged chunk draws its far group at its tier, except for grass species on a
                // ground chunk beyond the grass reach, which stay hidden. When the chunk is not
                // merged, every far-group tier is hidden.
                bool cut = merged && !(c.Layer == VegLayer.Ground && _grass[g.Species] && !c.GrassOn);
                for (int t = 0; t < 3; t++)
                {
                    Show(c, g, t, cut && t == tierIndex ? g.Buffer : null, g.Count);
                }
            }
            foreach (var g in c.Groups)
            {
                // These per-variant groups give way to the far groups when merged, and grass is
                // hidden past its reach, so none of their tiers is shown.
                if ((merged || (c.Layer == VegLayer.Ground && _grass[g.Species] && !c.GrassOn)))
                {
                    for (int t = 0; t < 3; t++)
                    {
                        Show(c, g, t, null, 0);
                    }
                    continue;
                }
                if (tierIndex < 3)
                {
                    for (int t = 0; t < 3; t++)
                    {
                        Show(c, g, t, t == tierIndex ? g.Buffer : null, g.Count);
                    }
                    continue;
                }

                // Each plant at the tiers its own distance calls for.
                var buf = new float[3][];
                var cnt = new int[3];
                for (int t = 0; t < 3; t++)
                {
                    buf[t] = new float[g.Buffer.Length];
                }
                for (int i = 0; i < g.Count; i++)
                {
                    // This recovers the plant's game x/z from its instance row. Slot 3 holds x
                    // minus the chunk corner, so the corner is added back. Slot 11 holds the
                    // negated z offset, so it is negated again before oz is added. For example, in
                    // chunk Cz = 2 of an 80 m layer, a slot 11 value of -30 gives z = 30 + 160 =
                    // 190.
                    float dx = g.Buffer[i * 16 + 3] + ox - eye.X, dz = -g.Buffer[i * 16 + 11] + oz - eye.Z;
                    // Tiers returns a bit mask, so a plant inside a fade band can be copied into
                    // two tier buffers at once and cross-fade between them.
                    int want2 = TierBands.Tiers(MathF.Sqrt(dx * dx + dz * dz), mid, far, Resplit);
                    for (int t = 0; t < 3; t++)
                    {
                        if ((want2 & (1 << t)) != 0)
                        {
                            Array.Copy(g.Buffer, i * 16, buf[t], cnt[t] * 16, 16);
                            cnt[t]++;
                        }
                    }
                }
                for (int t = 0; t < 3; t++)
                {
                    Show(c, g, t, cnt[t] > 0 ? buf[t] : null, cnt[t]);
                }
            }
        }
    }

    // Hides or shows one tier node of a group, building the node the first time the group is
    // shown at that tier (buffer null = hide only).
    private void Show(Chunk c, Group g, int tier, float[] buffer, int count)
    {
        var node = g.Nodes[tier];
        if (buffer == null || count == 0)
        {
            if (node != null)
            {
                node.Visible = false;
            }
            return;
        }
        float size = ChunkSize(c.Layer);
        if (node == null)
        {
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = _meshes[g.Species][g.Variant].Mesh[tier],
            };
            g.Nodes[tier] = node = new MultiMeshInstance3D
            {
                Multimesh = mm,
                MaterialOverride = _mats[Kind(c.Layer, g.Species)][tier],
                Position = Coords.ToGodot(c.Cx * size, 0, c.Cz * size),
                Layers = 2,
            };
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            node.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
            AddChild(node);
        }

        var data = node.Multimesh;
        // The count is set before the buffer, whose length must be count × 16.
        if (data.InstanceCount != count)
        {
            data.InstanceCount = count;
        }
        // A split tier's buffer is allocated at the group's full length but only partly filled, so
        // it is cut to count × 16 floats, which is the length the multimesh expects. A buffer that
        // is exactly full is passed as it is, with no copy.
        data.Buffer = count * 16 == buffer.Length ? buffer : buffer[..(count * 16)];

        // The instances lie within the chunk's square in x/z; y is whatever the terrain gave.
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            low = MathF.Min(low, buffer[i * 16 + 7]);
            high = MathF.Max(high, buffer[i * 16 + 7] + buffer[i * 16 + 14]);
        }
        // The instances sit at x in 0..size and at Godot z in -size..0, because game z is flipped.
        // The box therefore spans x -4..size+4 and z -size-4..4. For size 80 that is x -4..84 and
        // z -84..4. Heights run from the lowest root minus 1 to the highest root-plus-height plus
        // 2.
        data.CustomAabb = new Aabb(new Godot.Vector3(-4, low - 1, -size - 4), new Godot.Vector3(size + 8, high - low + 3, size + 8));
        node.Visible = PlantsOn;
        // Only shrub chunks within ShadowRange cast, and only from tiers 0 and 1.
        node.CastShadow = c.Casting && tier < 2
            ? GeometryInstance3D.ShadowCastingSetting.On
            : GeometryInstance3D.ShadowCastingSetting.Off;
    }

    private static float ChunkFarthest(int cx, int cz, VegLayer layer, Vector3 eye)
    {
        float size = ChunkSize(layer);
        // The farthest corner is the larger of the two edge offsets on each axis.
        float dx = MathF.Max(MathF.Abs(cx * size - eye.X), MathF.Abs((cx + 1) * size - eye.X));
        float dz = MathF.Max(MathF.Abs(cz * size - eye.Z), MathF.Abs((cz + 1) * size - eye.Z));
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private int _statFrame;

    public override void _Process(double delta)
    {
        UpdateSward(delta);
        // Crossing from day to night, or back, re-applies the reach while the level is on.
        if (_levelIndex > 0 && (Daylight.Current <= 0) != _night)
        {
            ApplyReach();                              // a night started or ended
        }
        if (!Visible || _placer == null || CameraGame() is not { } eye)
        {
            return;
        }
        Update(eye, attachAll: false);
    }

    // Chunks are requested again only once the camera has moved LookEvery metres since the
    // last request, or when something asked for it (_lookPending).
    private Vector2 _lookedAt;
    private bool _lookPending;
    private const float LookEvery = 4;                 // move distance worth a request

    /// <summary>Requests, attaches, re-tiers and drops chunks around the camera.</summary>
    /// <param name="attachAll">Attach every finished chunk, uncapped (used by the prewarm).</param>
    private void Update(Vector3 eye, bool attachAll)
    {
        var pos = new Vector2(eye.X, eye.Z);
        // A request pass runs when something asked for one, on every prewarm pass, or after the
        // camera has moved more than LookEvery (4 m). For example, a 3 m move alone asks for
        // nothing new.
        bool relook = _lookPending || attachAll || Vector2.DistanceSquared(pos, _lookedAt) > LookEvery * LookEvery;

        if (relook)
        {
            _lookedAt = pos;
            _lookPending = false;
        }

        // New chunks are requested out to reach + 40 m, nearest first. Chunks are only dropped
        // past reach + 80 m, so a chunk near the edge is not requested and dropped over and over
        // as the camera wobbles.
        foreach (var k in !relook ? Enumerable.Empty<(int, int, VegLayer)>() : Wanted(eye, 40).Where(k => !_chunks.ContainsKey(k)).OrderBy(k => ChunkDistance(k.Item1, k.Item2, k.Item3, eye)))
        {
            // _jobs counts in-flight placements across threads. At MaxJobs the loop stops, and the
            // chunks already put in _chunks keep their running jobs.
            if (_jobs >= MaxJobs)
            {
                // Stopped at the in-flight cap: the rest is requested again next frame.
                _lookPending = true;
                break;
            }
            var c = new Chunk { Cx = k.Item1, Cz = k.Item2, Layer = k.Item3 };
            _chunks[k] = c;
            // The counter is raised before the task starts and lowered in its finally block, so a
            // faulted placement still frees its slot.
            Interlocked.Increment(ref _jobs);
            c.Job = Task.Run(() =>
            {
                try
                {
                    return Place(c);
                }
                finally
                {
                    // The chunk lands on the done queue whether or not the job succeeded.
                    Interlocked.Decrement(ref _jobs);
                    // The chunk is queued after the counter is lowered. The main thread only reads
                    // it once its job is complete.
                    _done.Enqueue(c);
                }
            });
        }

        // Attach finished jobs, rate-limited.
        int attached = 0;
        while ((attachAll || attached < MaxAttachPerFrame) && _done.TryDequeue(out var c))
        {
            // A queued chunk is attached only if it is still the one stored under its key. A chunk
            // dropped or invalidated while it was placing, and perhaps replaced by a new request,
            // is ignored, as is one already attached.
            if (_chunks.TryGetValue((c.Cx, c.Cz, c.Layer), out var live) && live == c && !c.Attached)
            {
                if (c.Job is { IsFaulted: true })
                {
                    GD.PrintErr($"vegetation chunk {c.Cx},{c.Cz}: {c.Job.Exception?.GetBaseException().Message}");
                }
                else
                {
                    Attach(c, eye);
                    attached++;
                }
            }
        }

        // Re-tier what is there, drop what is well out of range, and now and then count
        // the visible tier nodes.
        List<(int, int, VegLayer)> drop = null;
        int nodes = 0;
        // Visible nodes are counted only every 30th frame, and DrawnNodes keeps the last count in
        // between.
        bool count = ++_statFrame % 30 == 0;
        foreach (var ((bx, bz, bl), c) in _chunks)
        {
            float d = ChunkDistance(bx, bz, bl, eye);
            // A chunk is dropped only once its job has ended, so a running placement is never
            // detached mid-way. A dropped chunk that is still on the done queue fails the identity
            // check when it comes off.
            if (d > Reach(bl) + 80 && c.Job is { IsCompleted: true })
            {
                (drop ??= new List<(int, int, VegLayer)>()).Add((bx, bz, bl));
            }
            else if (c.Attached)
            {
                if (c.ShadeNode is { } shade && shade.Visible != (PlantsOn && d < _level.ShadeEnd))
                {
                    shade.Visible = !shade.Visible;
                }
                // Real shadows on only the nearest shrub chunks.
                bool cast = c.Layer == VegLayer.Shrub && d < _level.ShadowRange;
                if (cast != c.Casting)
                {
                    c.Casting = cast;
                    // Setting Tier to -1 makes the Retier below rebuild every node, so CastShadow
                    // is reapplied in Show.
                    c.Tier = -1;                         // refresh every set's CastShadow
                }
                if (c.Layer == VegLayer.Ground && GrassReach(c, d) != c.GrassOn)
                {
                    c.Tier = -1;
                }
                // Drawn is the reach test proper. Chunks between the reach and the drop distance
                // stay placed but hidden, so turning back shows them without placing them again.
                bool drawn = d <= Reach(c.Layer);
                if (drawn != c.Drawn)
                {
                    c.Drawn = drawn;
                    c.Tier = -1;                   // re-tier next: everything hides or shows
                }
                Retier(c, eye);
                if (count)
                {
                    foreach (var g in c.Groups)
                    {
                        foreach (var n in g.Nodes)
                        {
                            if (n != null && n.Visible)
                            {
                                nodes++;
                            }
                        }
                    }
                    foreach (var g in c.FarGroups)
                    {
                        foreach (var n in g.Nodes)
                        {
                            if (n != null && n.Visible)
                            {
                                nodes++;
                            }
                        }
                    }
                }
            }
        }
        if (drop != null)
        {
            foreach (var k in drop)
            {
                Detach(_chunks[k]);
                _chunks.Remove(k);
            }
        }
        if (count)
        {
            DrawnNodes = nodes;
        }
        if (StatsOn && _statFrame % 60 == 0)
        {
            var byTier = new[] { 0, 0, 0 };
            foreach (var c in _chunks.Values)
            {
                foreach (var g in c.Groups.Concat(c.FarGroups))
                {
                    for (int t = 0; t < 3; t++)
                    {
                        if (g.Nodes[t] is { Visible: true } n)
                        {
                            byTier[t] += n.Multimesh.InstanceCount;
                        }
                    }
                }
            }

            // I76_VEG_PROBE "x0,z0,x1,z1": plants per layer inside a game rectangle,
            // from the placement buffers.
            if (System.Environment.GetEnvironmentVariable("I76_VEG_PROBE") is { } probe)
            {
                var rect = probe.Split(',').Select(float.Parse).ToArray();
                if (rect.Length == 4)
                {
                    foreach (var layer in new[] { VegLayer.Shrub, VegLayer.Ground })
                    {
                        int n = 0;
                        foreach (var c in _chunks.Values)
                        {
                            if (c.Layer == layer)
                            {
                                foreach (var g in c.Groups)
                                {
                                    for (int i = 0; i < g.Count; i++)
                                    {
                                        float gx = g.Buffer[i * 16 + 3] + c.Cx * ChunkSize(layer), gz = -g.Buffer[i * 16 + 11] + c.Cz * ChunkSize(layer);
                                        if (gx >= rect[0] && gx < rect[2] && gz >= rect[1] && gz < rect[3])
                                        {
                                            n++;
                                        }
                                    }
                                }
                            }
                        }
                        GD.Print($"vegetation probe: {layer} {n}");
                    }
                }
            }
            GD.Print($"vegetation stats: eye {eye.X:0} {eye.Y:0} {eye.Z:0}: {Instances} plants attached in {_chunks.Count} chunks, {nodes} nodes; by tier {byTier[0]} / {byTier[1]} / {byTier[2]}; {_chunks.Values.Count(c => !c.Drawn)} chunks not drawn"
                + (_tumble != null ? "; " + _tumble.Stats : ""));
        }
    }
}
