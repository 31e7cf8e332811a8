using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Boot;
using I76.Game.World;

namespace I76.Game.World;

/// <summary>
/// The ground as one mesh per 32x32 sample chunk. Each chunk has a faithful mesh built
/// from the terrain tiles' own height samples, and modern level-of-detail meshes that
/// are built on worker threads as the camera moves. The huge grids stream their chunks
/// around the camera instead of building them all up front.
/// </summary>
public partial class TerrainNode : Node3D
{
    /// <summary>Cull mask layer the instances are seen on.</summary>
    public const uint TerrainLayer = 2;

    public const uint SkyFogLayer = 1u << 6;

    public const int Chunk = 32;        // 33x33 vertices
    public const float SampleSize = 5f; // metres between vertices
    public const float Settle = 30f;
    public const float Back = 5f;

    /// <summary>
    /// The casters are on unless the variable is set to drawn.
    /// </summary>
    private static readonly bool ShadowCasters = OS.GetEnvironment("I76_TERRAIN_CASTERS") != "drawn";

    // 0 = every vertex
    private static readonly int EnvFinest = Math.Clamp(int.TryParse(
        OS.GetEnvironment("I76_TERRAIN_LOD"), out int lvl) ? lvl : 0, 0, 4);

    // the shadow casters use a coarser mesh, and only near the camera
    private const int CasterCoarsest = 2;
    private const float CasterReach = 3000f;

    private int _finest;
    /// <summary>
    /// The environment level wins when it is coarser than the one set here; both are clamped to 0
    /// to 4.
    /// </summary>
    public int FinestLevel { get => Math.Max(_finest, EnvFinest); set => _finest = Math.Clamp(value, 0, 4); }

    public static float[] Range => TerrainLodMesh.Range;

    private readonly List<ChunkState> _chunks = [];
    private readonly Dictionary<(int, int), ChunkState> _byOrigin = [];
    private static readonly float[] Prefetch = [150f, 250f, 300f, 500f];
    private static readonly float[] Evict = [300f, 600f, 600f, 800f];
    private bool _modern = true;
    private const int MaxJobs = 6;
    private const int MaxUploadsPerFrame = 3;
    private const int MaxNowJobs = 24;
    private const double UploadBudgetMs = 4;
    private MissionWorld _world;
    private bool _deferred;
    private const int MaxRebuildJobs = 6;
    private const int MaxFaithfulPerFrame = 12;
    private readonly List<ChunkState> _now = [];

    private (int sx0, int sz0, int sx1, int sz1)? _toRefresh;
    private Task<(int, int, int, int)> _refreshing;
    private static readonly bool EditDebug = OS.GetEnvironment("I76_EDITOR_DEBUG") == "1";
    private int _editFrames;
    private static readonly bool Stats = OS.GetEnvironment("I76_TERRAIN_STATS") == "1";
    private int _frames;
    private Task _warm;
    private int _warmTick;
    private (ChunkState, int)[] _warmTodo = [];
    private TerrainLodMesh[] _warmBuilt = [];
    private static readonly bool Audit = OS.GetEnvironment("I76_TERRAIN_AUDIT") == "1";

    private TerrainLodMesh[] _coarse = [];
    private (float Lo, float Hi)[] _range = [];

    public Material FaithfulMaterial { get; set; }
    public Func<int, int, Material> ModernFor { get; set; }
    public Func<int, int, Material> FaithfulFor { get; set; }

    public int ChunkCount => _chunks.Count;
    public ITerrainSurface Surface { get; private set; }

    /// <summary>
    /// Chunks that carry their own copy of the materials for a road layer, and the road
    /// layers set before a chunk's modern material existed.
    /// </summary>
    private readonly HashSet<ChunkState> _ownRoad = [];
    private readonly Dictionary<(int, int), (Texture2D Modern, Texture2D Faithful, float RoadLightY)> _pendingRoad = [];

    /// <summary>
    /// Callers that attach the modern meshes later set this to skip attaching them in
    /// <see cref="Build"/>; the chunks show the faithful look until then.
    /// </summary>
    public bool Deferred
    {
        get => _deferred;
        // Deferring also makes the modern look off until FinishModern or UseModern turns it on.
        set { _deferred = value; if (value) _modern = false; }
    }

    public bool ModernAttached { get; private set; }

    /// <summary>
    /// The shared surface, and each chunk's coarsest mesh and height range, built in
    /// parallel; safe to run off the main thread.
    /// </summary>
    public static Prepared Prepare(MissionWorld world, IReadOnlyList<(int X0, int Z0)> origins)
    {
        var surf = SurfaceFor(world);
        var coarse = new TerrainLodMesh[origins.Count];
        var range = new (float, float)[origins.Count];
        Parallel.For(0, origins.Count, i =>
        {
            coarse[i] = TerrainLodMesh.BuildCached(surf, origins[i].X0, origins[i].Z0, 4);
            range[i] = surf.HeightRange(origins[i].X0, origins[i].Z0, Chunk);
        });
        return new Prepared(surf, coarse, range);
    }

    /// <summary>
    /// The height surface for the world. The huge grids get a blocked surface; the others
    /// are read from the bake cache when it holds one for the same inputs, and written to
    /// it in the background otherwise.
    /// </summary>
    internal static ITerrainSurface SurfaceFor(MissionWorld world)
    {
        var footprints = world.Footprints();
        if (world.Terrain.Huge)
            return new BlockedSurface(world.Terrain, 48, footprints);
        List<System.Numerics.Vector2> seeds = [.. TerrainSurface.Seeds(world)];
        var cache = MissionBuilder.HeightCache;
        // A cache key is made when there is a height cache or an active session store; Key is set
        // on the surface even when only the session store needs it.
        string key = cache == null && !SessionStore.Active ? null
            : TerrainSurface.CacheKey(world.Terrain, seeds, world.Outside, footprints);
        if (cache != null && key != null)
        {
            var blobs = cache.Read("surface", key);
            if (blobs is { } && TerrainSurface.FromBlobs(blobs) is { } hit)
            {
                hit.Key = key;
                return hit;
            }
        }
        var surf = new TerrainSurface(world.Terrain, seeds, world.Outside, footprints) { Key = key };
        if (cache != null && key != null)
            MissionBuilder.Background(() => cache.Write("surface", key, surf.ToBlobs()));
        return surf;
    }

    public void PrepareModern(MissionWorld world) => Use(
        Prepare(world, [.. _chunks.Select(c => (c.X0, c.Z0))]));

    private void Use(Prepared p)
    {
        // Prepared arrays match chunks by index, so they must come from the same origin list in
        // the same order.
        if (p.Coarse.Length != _chunks.Count)
            throw new InvalidOperationException("prepared for other chunks");
        Surface = p.Surface;
        _coarse = p.Coarse;
        _range = p.Range;
    }

    /// <param name="i">Chunk index</param>
    public void AttachModern(int i)
    {
        // without prepared ranges, the surface gives the chunk's height range
        var (lo, hi) = _range.Length > i ? _range[i] : Surface.HeightRange(_chunks[i].X0, _chunks[i].Z0, Chunk);
        AttachModern(_chunks[i], _coarse[i], lo, hi);
    }

    private void AttachModern(ChunkState c, TerrainLodMesh coarse, float lo, float hi)
    {
        // the road layer set before the modern material existed comes first
        if (c.Modern == null)
            c.Modern = ModernFor(c.X0, c.Z0);
        // A road layer set before the modern material existed waits in _pendingRoad. When a chunk
        // gets its own copy of the material here, the road layer changes that chunk alone and not
        // the shared material.
        if (_pendingRoad.Remove((c.X0, c.Z0), out var pending))
        {
            // The modern material did not exist when SetRoadLayer made the chunk's own copies, so
            // it is copied here, once, as the pending layer is taken.
            _ownRoad.Add(c);
            if (c.Modern is ShaderMaterial own)
                c.Modern = (Material)own.Duplicate();
            ApplyRoadLayer(c.Modern as ShaderMaterial, pending.Modern, null);
        }
        const float caveSpread = 14f;
        const float chunkWidth = Chunk * SampleSize;
        // The box is in chunk-local space: x runs 0 to 160 m and z runs -160 to 0 m, both widened
        // by 14 m on each side for the cave spread, and y spans the chunk's height range.
        c.Box = new Aabb(new Vector3(-caveSpread, lo, -chunkWidth - caveSpread),
                         new Vector3(chunkWidth + 2 * caveSpread, hi - lo, chunkWidth + 2 * caveSpread))
            .Merge(coarse.Bounds);
        c.Lod[4] = coarse.ToMesh();
        c.Mi.CustomAabb = c.Box;
        if (ShadowCasters)
        {
            // a shadow-only copy with the modern material
            c.Caster = new MeshInstance3D { Position = c.Mi.Position, MaterialOverride = c.Modern, Name = c.Mi.Name + "_caster" };
            c.Caster.Layers = TerrainLayer;
            c.Caster.CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
            c.Caster.CustomAabb = c.Box;
            c.Caster.Visible = false;
            AddChild(c.Caster);
        }
        _byOrigin[(c.X0, c.Z0)] = c;
        c.Origin = c.Mi.Position;
    }

    /// <summary>
    /// Sets a chunk's road layer on both looks; the chunk gets its own copies of the
    /// materials first. Before the modern material exists, the layer waits for it.
    /// </summary>
    public void SetRoadLayer(int x0, int z0, Texture2D modern, Texture2D faithful, float roadLightY)
    {
        var c = _chunks.FirstOrDefault(k => k.X0 == x0 && k.Z0 == z0);
        if (c == null) return;
        // The layer is stored for AttachModern, but the faithful material below still gets it now.
        if (c.Modern == null)
            _pendingRoad[(x0, z0)] = (modern, faithful, roadLightY);
        if (_ownRoad.Add(c))
        {
            if (c.Modern is ShaderMaterial own)
                c.Modern = (Material)own.Duplicate();
            if ((c.Faithful ?? FaithfulMaterial) is ShaderMaterial faith)
                c.Faithful = (Material)faith.Duplicate();
        }
        ApplyRoadLayer(c.Modern as ShaderMaterial, modern, null);
        ApplyRoadLayer(c.Faithful as ShaderMaterial, faithful, roadLightY);
        // Reassigned so that the instance shows the copied material, not the shared one it had
        // before.
        c.Mi.MaterialOverride = _modern ? c.Modern : (c.Faithful ?? FaithfulMaterial);
    }

    private static void ApplyRoadLayer(ShaderMaterial m, Texture2D layer, float? lightY)
    {
        if (m == null) return;
        // has_road is set even when the layer is null, so clearing a road layer switches the
        // shader's road sampling off.
        m.SetShaderParameter("has_road", layer != null);
        if (layer != null)
            m.SetShaderParameter("road_layer", layer);
        if (lightY is { } y)
            m.SetShaderParameter("road_light_y", y);
    }

    public bool Editing { get; set; }

    /// <summary>Chunks whose meshes were not yet rebuilt after an edit.</summary>
    public int StaleChunks { get; private set; }

    /// <summary>Raised with the sample span a terrain refresh has changed.</summary>
    public event Action<(int Sx0, int Sz0, int Sx1, int Sz1)> Refreshed;

    public int RefreshCount { get; private set; }
    public double RefreshMs { get; private set; }

    /// <summary>
    /// Queues a sample span for re-reading; spans queued before the next refresh starts
    /// are merged into one.
    /// </summary>
    public void RefreshRegion(int sx0, int sz0, int sx1, int sz1) =>
        _toRefresh = _toRefresh is { } r
            ? (Math.Min(r.sx0, sx0), Math.Min(r.sz0, sz0), Math.Max(r.sx1, sx1), Math.Max(r.sz1, sz1))
            : (sx0, sz0, sx1, sz1);

    private void PumpRefresh()
    {
        if (_refreshing?.IsCompleted == true)
        {
            var t = _refreshing;
            _refreshing = null;
            if (t.IsFaulted)
                GD.PrintErr("terrain edit: surface refresh: " + t.Exception?.GetBaseException());
            else
                MarkChunks(t.Result);
        }
        if (_refreshing != null || _toRefresh is not { } r || _world == null) return;
        _toRefresh = null;
        _world.ForgetOutside();
        // Only a TerrainSurface can patch itself in place on a worker; any other surface keeps its
        // samples, and its chunks are marked with the span widened by three samples on each side.
        if (Surface is TerrainSurface flat)
            _refreshing = Task.Run(() =>
            {
                var sw = Stopwatch.GetTimestamp();
                var v = flat.Refresh(_world.Terrain, r.sx0, r.sz0, r.sx1, r.sz1);
                // These counters are written from the worker task. Only one refresh runs at a
                // time, so no two tasks write them at once.
                RefreshMs += Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
                RefreshCount++;
                return v;
            });
        else
            MarkChunks((r.sx0 - 3, r.sz0 - 3, r.sx1 + 3, r.sz1 + 3));
    }

    private void MarkChunks((int x0, int z0, int x1, int z1) vis)
    {
        var (sx0, sz0, sx1, sz1) = vis;
        foreach (var c in _chunks)
        {
            // A chunk covers samples X0 to X0 + 32, the shared edge included; the extra sample on
            // each side also reaches the chunks whose normals read a neighbour sample.
            if (c.X0 > sx1 + 1 || c.X0 + Chunk < sx0 - 1
                || c.Z0 > sz1 + 1 || c.Z0 + Chunk < sz0 - 1) continue;  // 1 sample out
            c.Ver++;
            c.FaithfulStale = true;
            for (int l = 0; l < 5; l++)
            {
                // The level on show is kept so the chunk still has a mesh until its rebuild
                // arrives; it becomes stale because Ver no longer matches BuiltVer.
                if (l != c.Level) c.Lod[l] = null;  // built for the old samples
                // Only the task reference is dropped; a job that is still running finishes, but
                // its result is never uploaded.
                c.Pending[l] = null;  // (a job already running's result is refused)
            }
            // an edit can move the chunk's extreme samples, so its CustomAabb follows them
            if (Surface != null)
            {
                // The same box as in AttachModern, minus the merge with the coarse mesh's bounds,
                // because that mesh was built from the old samples.
                const float caveSpread = 14f;
                const float chunkWidth = Chunk * SampleSize;
                var h = Surface.HeightRange(c.X0, c.Z0, Chunk);
                c.Box = new Aabb(new Vector3(-caveSpread, h.Min, -chunkWidth - caveSpread),
                                 new Vector3(chunkWidth + 2 * caveSpread, h.Max - h.Min, chunkWidth + 2 * caveSpread));
                c.Mi.CustomAabb = c.Box;
                if (c.Caster != null) c.Caster.CustomAabb = c.Box;
            }
        }
        Refreshed?.Invoke(vis);
    }

    /// <summary>
    /// Re-reads the cavity textures of the chunks over the span whose modern material
    /// has a cavity layer.
    /// </summary>
    public void RefreshCavities(int sx0, int sz0, int sx1, int sz1)
    {
        if (_world is not { } w) return;
        foreach (var c in _chunks)
        {
            if (c.X0 > sx1 + 1 || c.X0 + Chunk < sx0 - 1
                || c.Z0 > sz1 + 1 || c.Z0 + Chunk < sz0 - 1) continue;
            if (c.Modern is ShaderMaterial m && m.GetShaderParameter("has_cavity").AsBool())
            {
                var img = TerrainMaterials.Cavity(w, c.X0, c.Z0);
                m.SetShaderParameter("cavity_tex", ImageTexture.CreateFromImage(img));
                GC.KeepAlive(img);
            }
        }
    }

    /// <summary>The chunk's level-<paramref name="level"/> mesh exists and was built from its current samples.</summary>
    private bool Current(ChunkState c, int level) =>
        c.Lod[level] != null && c.BuiltVer[level] == c.Ver;

    /// <summary>Chunks so far.</summary>
    public int AttachCount => _chunks.Count;

    /// <summary>The origin of chunk <paramref name="i"/>, in samples.</summary>
    public (int, int) ChunkOrigin(int i) => (_chunks[i].X0, _chunks[i].Z0);

    /// <summary>The ground's height at game (x, z), from the surface; 0 before one is made.</summary>
    public float HeightAt(float x, float z) => Surface is { } s ? (float)s.Bilinear(x / SampleSize, z / SampleSize) : 0f;

    /// <summary>
    /// Finishes the attach: the chunk list is complete, so the neighbour links can be
    /// built, and the modern look applies unless the node was deferred.
    /// </summary>
    public void FinishModern()
    {
        foreach (var c in _chunks)
        {
            var n = new List<ChunkState>(4);
            foreach (var (dx, dz) in Neighbours)
                if (_byOrigin.TryGetValue((c.X0 + dx * Chunk, c.Z0 + dz * Chunk), out var o))
                    n.Add(o);
            c.Next = [.. n];
        }
        _coarse = [];
        _range = [];
        ModernAttached = true;
        if (_deferred) { _deferred = false; return; }
        UseModern(_modern);
    }

    private sealed record Boxed((Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx) A);

    /// <summary>One streamed chunk's build: its faithful arrays, coarsest mesh and height range.</summary>
    private sealed record Streamed((Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx) Arrays,
        TerrainLodMesh Coarse, float Lo, float Hi);

    public sealed record Prepared(ITerrainSurface Surface, TerrainLodMesh[] Coarse, (float Lo, float Hi)[] Range);

    public Task<Prepared> Early { get; set; }

    public void Build(MissionWorld world)
    {
        _world = world;
        if (world.Terrain.Huge)
        {
            BuildStreamed(world);
            return;
        }
        var origins = ChunkOrigins(world.Terrain);
        var arrays = new (Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx)[origins.Count];
        // The key holds the terrain's content hash and the outside key, so a change to either
        // gives new arrays instead of stale ones.
        string scope = SessionStore.Active ? $"terrain97|{world.Terrain.ContentHash():x}|{world.Outside?.Key ?? "-"}|" : "";
        Parallel.For(0, origins.Count, i =>
        {
            var (x0, z0) = origins[i];
            if (scope.Length == 0)
            {
                arrays[i] = FaithfulArrays(world, x0, z0);
                return;
            }
            // the arrays are kept in the session store, so a rebuild of the same ground reuses them
            arrays[i] = SessionStore.GetOrAdd(scope + x0 + "," + z0,
                    () => new Boxed(FaithfulArrays(world, x0, z0)),
                    b => b == null ? 0L : b.A.V.Length * 24L + b.A.Uv.Length * 16L + b.A.Idx.Length * 4L)
                .A;
        });
        MissionBuilder.Trace("terrain: 1997 arrays");
        for (int i = 0; i < origins.Count; i++)
            AddChunk(origins[i].X0, origins[i].Z0, arrays[i]);
        MissionBuilder.Trace("terrain: chunks added");
        // A deferred node shows the faithful look now; its modern meshes are attached later
        // through AttachModern and FinishModern.
        if (Deferred) { UseModern(false); return; }
        if (Early != null)
            Use(Early.GetAwaiter().GetResult());
        else
            PrepareModern(world);
        MissionBuilder.Trace("terrain: modern prepared");
        for (int i = 0; i < _chunks.Count; i++) AttachModern(i);
        FinishModern();
    }

    private static readonly (int, int)[] Neighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>The chunks whose 32x32 samples exist in <paramref name="ter"/>.</summary>
    public static List<(int X0, int Z0)> ChunkOrigins(TerrainTiles ter)
    {
        var origins = new List<(int, int)>();
        // An 80x80 grid of 128-sample tiles, each split into 4x4 chunks of 32; tile value 255
        // means no tile.
        for (int ty = 0; ty < 80; ty++)
            for (int tx = 0; tx < 80; tx++)
            {
                if (ter.TileAt(ty, tx) == 255) continue;
                for (int cz = 0; cz < 4; cz++)
                    for (int cx = 0; cx < 4; cx++)
                        origins.Add((tx * 128 + cx * Chunk, ty * 128 + cz * Chunk));
            }
        return origins;
    }

    /// <summary>
    /// The faithful mesh's arrays for one chunk, worker-safe: 33x33 vertices from the
    /// terrain samples at 5 m spacing, normals from the samples' gradients (a wider
    /// stencil where the central difference is steep), the ground coordinates and the
    /// gradient per vertex, and the triangle indices.
    /// </summary>
    internal static (Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx) FaithfulArrays(
        MissionWorld w, int x0, int z0)
    {
        var outside = w.Outside;
        // The origin of the 128-sample tile that holds this chunk, used to clamp samples that lie
        // outside every source.
        int tileX = x0 - x0 % 128, tileZ = z0 - z0 % 128;
        // sample (sx,sz): the terrain grid, then the outside ground, then the chunk's
        // own tile clamped to its extent
        int Raw(int sx, int sz)
        {
            // Only the low 12 bits of a sample are height; the high bits are dropped.
            if (w.Terrain.Sample(sx, sz) is { } s) return s & 0x0FFF;
            if (outside != null) return outside.Raw(sx, sz);
            sx = Math.Clamp(sx, tileX, tileX + 127);
            sz = Math.Clamp(sz, tileZ, tileZ + 127);
            return (w.Terrain.Sample(sx, sz) ?? 0) & 0x0FFF;
        }
        double Cew(int sx, int sz) => TerrainTriangles.Despiked(Raw, sx, sz);
        var v = new Vector3[33 * 33];
        var n = new Vector3[33 * 33];
        var uv = new Vector2[33 * 33];
        var cv = new Vector2[33 * 33];
        for (int gz = 0; gz < 33; gz++)
            for (int gx = 0; gx < 33; gx++)
            {
                int sx = x0 + gx, sz = z0 + gz, i = gz * 33 + gx;
                // A raw unit is 0.1 m: a raw height of 1234 gives a vertex 123.4 m high.
                double hgt = Cew(sx, sz) * 0.1;
                v[i] = new Vector3(gx * SampleSize, (float)hgt, -gz * SampleSize);
                // A central difference over two 5 m steps of 0.1 m units: slope = diff * 0.1 / 10
                // = diff * 0.02 / 2.
                double x = (Cew(sx + 1, sz) - Cew(sx - 1, sz)) * 0.02 / 2;
                double z = (Cew(sx, sz + 1) - Cew(sx, sz - 1)) * 0.02 / 2;
                // When the slope exceeds 1 (steeper than 45°), a 3x3 Sobel stencil is used
                // instead, weights 1-2-1, so 8 in the divisor; this smooths steep normals.
                if (x * x + z * z > 1)
                {
                    x = (Cew(sx + 1, sz - 1) - Cew(sx - 1, sz - 1)
                        + 2 * (Cew(sx + 1, sz) - Cew(sx - 1, sz))
                        + Cew(sx + 1, sz + 1) - Cew(sx - 1, sz + 1)) * 0.02 / 8;
                    z = (Cew(sx - 1, sz + 1) - Cew(sx - 1, sz - 1)
                        + 2 * (Cew(sx, sz + 1) - Cew(sx, sz - 1))
                        + Cew(sx + 1, sz + 1) - Cew(sx + 1, sz - 1)) * 0.02 / 8;
                }
                uv[i] = new Vector2(sx, sz);  // ground coords, for the road overlays
                cv[i] = new Vector2((float)x, (float)z);  // gradient
                // Negative x because a rise toward +x tilts the normal back; z keeps its sign
                // because mesh z is the negative of sample z.
                n[i] = new Vector3((float)-x, 1, (float)z).Normalized();
            }
        // TerrainTriangles.Indices works on the Godot-free heights copy
        var heights = new float[v.Length];
        for (int i = 0; i < heights.Length; i++)
            heights[i] = v[i].Y;
        return (v, n, uv, cv, TerrainTriangles.Indices(heights, 33));
    }

    private void AddChunk(int x0, int z0,
        (Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx) a)
    {
        using var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = a.V;
        arr[(int)Mesh.ArrayType.Normal] = a.N;
        // TEXCOORD0 is the ground coordinate, TEXCOORD1 the height gradient
        arr[(int)Mesh.ArrayType.TexUV] = a.Uv;
        arr[(int)Mesh.ArrayType.TexUV2] = a.Cell;
        arr[(int)Mesh.ArrayType.Index] = a.Idx;
        Vector3 origin = new(x0 * SampleSize, 0, -z0 * SampleSize);
        var am = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(am, Mesh.PrimitiveType.Triangles, arr);
        var mat = Deferred ? null : ModernFor(x0, z0);
        var mi = new MeshInstance3D
        { Mesh = am, Position = origin, MaterialOverride = mat, Name = $"chunk_{x0}_{z0}" };
        mi.Layers = TerrainLayer;
        AddChild(mi);
        _chunks.Add(new ChunkState(mi, mat, FaithfulFor?.Invoke(x0, z0), am, x0, z0));
    }


    public void UseModern(bool modern)
    {
        _modern = modern;
        foreach (var c in _chunks) ApplyLook(c, modern);
        if (modern) UpdateLevels(true);  // anything not prebuilt builds now, per chunk
    }

    /// <summary>Applies the chunk's current look: material, shadow casting and mesh.</summary>
    private void ApplyLook(ChunkState c, bool modern)
    {
        c.Mi.MaterialOverride = modern ? c.Modern
            : (c.Faithful ?? FaithfulMaterial);
        if (c.Caster != null)
        {
            // Modern mode hands shadows to the caster (shadow only) and switches them off on the
            // visible mesh; the faithful mode lets its own mesh cast.
            c.Caster.Visible = c.Casting = modern;   // modern mode only
            c.Mi.CastShadow = modern ? GeometryInstance3D.ShadowCastingSetting.Off
                : GeometryInstance3D.ShadowCastingSetting.On;
        }
        if (!modern)
        {
            c.Mi.Mesh = c.FaithfulMesh;
            c.Level = -1;  // the modern mesh is chosen again when its look comes back
        }
        else if (c.Level < 0)
        {
            // Level 4 is always built, so coming back to the modern look never shows an empty
            // mesh.
            c.Level = 4;
            c.Mi.Mesh = c.Lod[c.Level];
        }
    }

    private void PumpEdits()
    {
        if (_world == null) return;
        // The refresh must finish before the chunk rebuilds, because TerrainLodMesh.Build reads
        // the surface that Refresh patches.
        PumpRefresh();  // surface patch first: the chunk builds below read it
        // A refresh that is still queued or running counts as one stale chunk, so StaleChunks does
        // not read zero before the new heights are in the meshes.
        int stale = _refreshing != null || _toRefresh != null ? 1 : 0;
        if (_modern && Surface is { } surf)
        {
            int busy = _chunks.Count(c => c.Rebuild != null);
            int uploaded = 0;
            foreach (var c in _chunks)
            {
                var rb = c.Rebuild;
                if (rb?.IsCompleted != true) continue;
                c.Rebuild = null;
                if (rb.IsFaulted)
                    GD.PrintErr($"terrain edit: chunk {c.X0},{c.Z0}: {rb.Exception?.GetBaseException()}");
                // A result is used only if no edit came after the job started (RebuildVer == Ver);
                // an older result is dropped and the chunk shows up as stale again below.
                if (rb.IsCompletedSuccessfully && c.RebuildVer == c.Ver && uploaded < 3)
                {
                    if (EditDebug)
                        GD.Print($"terrain edit: chunk {c.X0},{c.Z0} L{c.RebuildLevel} uploaded, max y "
                            + $"{rb.Result.Vertices.Max(v => v.Y):0.0}, on show: {c.Mi.Mesh == c.Lod[c.RebuildLevel]}");
                    c.Lod[c.RebuildLevel] = rb.Result.ToMesh();
                    c.BuiltVer[c.RebuildLevel] = c.Ver;
                    if (c.Level == c.RebuildLevel) c.Mi.Mesh = c.Lod[c.Level];
                    uploaded++;
                }
                // A finished job, used or not, frees its slot for this frame's new rebuilds.
                busy--;
            }
            // the shown level of the nearest chunks first
            var todo = new List<ChunkState>();
            foreach (var c in _chunks)
                if (c.Level >= 0 && !Current(c, c.Level)) { stale++; if (c.Rebuild == null) todo.Add(c); }
            todo.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            foreach (var c in todo)
            {
                if (busy >= MaxRebuildJobs) break;
                var (x0, z0, lvl) = (c.X0, c.Z0, c.Level);
                c.RebuildVer = c.Ver;
                c.RebuildLevel = lvl;
                c.Rebuild = Task.Run(() => TerrainLodMesh.Build(surf, x0, z0, lvl));
                busy++;
            }
        }
        else if (!_modern)
        {
            var todo = _chunks.Where(c => c.FaithfulStale).OrderBy(c => c.Distance)
                .Take(MaxFaithfulPerFrame).ToArray();
            var world = _world;
            var arrays = new (Vector3[] V, Vector3[] N, Vector2[] Uv, Vector2[] Cell, int[] Idx)[todo.Length];
            Parallel.For(0, todo.Length, i => arrays[i] = FaithfulArrays(world, todo[i].X0, todo[i].Z0));
            for (int i = 0; i < todo.Length; i++)  // added to the mesh directly, as at the build
            {
                var a = arrays[i];
                using var arr = new Godot.Collections.Array();
                arr.Resize((int)Mesh.ArrayType.Max);
                arr[(int)Mesh.ArrayType.Vertex] = a.V;
                arr[(int)Mesh.ArrayType.Normal] = a.N;
                arr[(int)Mesh.ArrayType.TexUV] = a.Uv;
                arr[(int)Mesh.ArrayType.TexUV2] = a.Cell;
                arr[(int)Mesh.ArrayType.Index] = a.Idx;
                todo[i].FaithfulMesh.ClearSurfaces();
                MeshArrays.AddSurfaceArrays(todo[i].FaithfulMesh, Mesh.PrimitiveType.Triangles, arr);
                todo[i].FaithfulStale = false;
            }
            stale += _chunks.Count(c => c.FaithfulStale);
        }
        StaleChunks = stale;
        if (EditDebug && (++_editFrames % 20) == 0)
            GD.Print($"terrain edit: {stale} stale, {_chunks.Count(c => c.Rebuild != null)} jobs, "
                + $"vers {string.Join(",", _chunks.Where(c => c.Ver > 0).Take(6).Select(c => $"{c.Ver}/{c.BuiltVer[Math.Max(c.Level, 0)]}/L{c.Level}"))}");
    }

    /// <summary>
    /// While the faithful look shows, builds the modern levels the chunks will want, a
    /// batch at a time in the background, and drops the far ones.
    /// </summary>
    private void Warm()
    {
        // Warming is skipped during edits because warm results carry no version and would be built
        // from the old samples.
        if (Editing) return;  // the editor owns the chunk meshes until editing clears
        if (_warm != null)
        {
            if (!_warm.IsCompleted) return;
            if (!_warm.IsFaulted)
                for (int i = 0; i < _warmTodo.Length; i++)
                {
                    var (c, l) = _warmTodo[i];
                    // A level that is already there (prewarmed, or built by an update) is kept;
                    // the warm result is dropped.
                    if (c.Lod[l] == null) c.Lod[l] = _warmBuilt[i].ToMesh();
                }
            _warm = null;
            // Set so the ++ check in the next frame reaches 20 and starts the next batch at once.
            _warmTick = 19;  // the next batch starts next frame
            return;
        }
        if (++_warmTick < 20 || GetViewport()?.GetCamera3D() is not { } cam || Surface == null) return;
        _warmTick = 0;
        ComputeWants(cam);
        foreach (var c in _chunks)
            for (int l = 0; l < 4; l++)
                if (c.Distance > Range[l] + Evict[l]) c.Lod[l] = null;
        var todo = _chunks.Where(c => c.Lod[c.Want] == null).OrderBy(c => c.Distance)
            .Take(MaxFaithfulPerFrame).Select(c => (c, c.Want)).ToArray();
        if (todo.Length == 0) return;
        var built = new TerrainLodMesh[todo.Length];
        var surf = Surface;
        _warmTodo = todo;
        _warmBuilt = built;
        _warm = MissionBuilder.Background(() =>
            Parallel.For(0, todo.Length, i => built[i] = TerrainLodMesh.Build(surf, todo[i].c.X0, todo[i].c.Z0, todo[i].Item2)));
    }

    /// <summary>Builds every chunk's wanted level in steps, for MissionBuilder's prewarm.</summary>
    public IEnumerable<object> PrewarmSteps()
    {
        if (Surface == null || GetViewport()?.GetCamera3D() is not { } cam) yield break;
        ComputeWants(cam);
        var todo = _chunks.Where(c => c.Lod[c.Want] == null).Select(c => (c, c.Want)).ToArray();
        var built = new TerrainLodMesh[todo.Length];
        var surf = Surface;
        var work = MissionBuilder.Background(() =>
            Parallel.For(0, todo.Length, i => built[i] = TerrainLodMesh.Build(surf, todo[i].c.X0, todo[i].c.Z0, todo[i].Item2)));
        while (!work.IsCompleted) yield return work;
        if (work.IsFaulted) throw work.Exception.GetBaseException();
        for (int i = 0; i < todo.Length; i++)
        {
            var lods = todo[i].c.Lod;
            int l = todo[i].Item2;
            if (lods[l] == null) lods[l] = built[i].ToMesh();
            // Yields every three uploads so the prewarm spreads the main-thread work over frames.
            if (i % 3 == 2) yield return null;
        }
    }

    /// <summary>Shows each chunk's level for its camera distance (<see cref="ComputeWants"/>); far is coarse.</summary>
    private void UpdateLevels(bool force)
    {
        if (Surface == null || GetViewport()?.GetCamera3D() is not { } cam) return;
        ComputeWants(cam);

        // uploads first, within a budget unless forced
        int uploaded = 0;
        long t0 = Stopwatch.GetTimestamp();
        foreach (var c in _chunks)
            for (int l = 0; l < 4; l++)
            {
                if (c.Pending[l] is not { IsCompleted: true } rb) continue;
                // Beyond three uploads a frame, only a chunk's wanted level is uploaded, and only
                // while the frame is still within UploadBudgetMs; other finished jobs wait for a
                // later frame.
                if (!force && uploaded >= 3 && (c.Want != l ||
                    Stopwatch.GetElapsedTime(t0).TotalMilliseconds >= UploadBudgetMs)) continue;
                c.Lod[l] = rb.Result.ToMesh();
                c.BuiltVer[l] = c.Ver;
                c.Pending[l] = null;
                uploaded++;
            }
        // now: the wanted level with nothing built
        _now.Clear();
        foreach (var c in _chunks)
            if (c.Lod[c.Want] == null) _now.Add(c);
        if (_now.Count > 0)
        {
            // forced: build and wait (a pending job's result, else the cached build);
            // otherwise start jobs, nearest first
            var surf = Surface;
            if (force)
            {
                var now = _now;
                var built = new TerrainLodMesh[now.Count];
                // When forced, a job that is already running is waited on rather than started a
                // second time.
                Parallel.For(0, now.Count, i => built[i] = now[i].Pending[now[i].Want] is { } pending
                    ? pending.Result
                    : TerrainLodMesh.BuildCached(surf, now[i].X0, now[i].Z0, now[i].Want));
                for (int i = 0; i < now.Count; i++)
                {
                    now[i].Lod[now[i].Want] = built[i].ToMesh();
                    now[i].BuiltVer[now[i].Want] = now[i].Ver;
                    now[i].Pending[now[i].Want] = null;
                }
            }
            else
            {
                if (_now.Count > 1) _now.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                // Counts only jobs that are still running, so finished but not yet uploaded
                // results do not hold back new jobs.
                int busy = _chunks.Sum(ch => ch.Pending.Count(t => t is { IsCompleted: false }));
                foreach (var c in _now)
                {
                    if (busy >= MaxNowJobs) break;
                    if (c.Pending[c.Want] != null) continue;
                    var (x0, z0, lvl) = (c.X0, c.Z0, c.Want);
                    c.Pending[lvl] = Task.Run(() => TerrainLodMesh.Build(surf, x0, z0, lvl));
                    busy++;
                }
            }
        }
        int busyFinal = 0;
        foreach (var c in _chunks)
            foreach (var t in c.Pending)
                if (t != null) busyFinal++;
        long tris = 0;
        foreach (var c in _chunks)
        {
            int l = c.Want;
            while (c.Lod[l] == null && l < 4) l++;
            if (c.Level != l || force)
            {
                c.Level = l;
                c.Mi.Mesh = c.Lod[c.Level];
            }
            if (c.Caster != null)
            {
                // The caster takes one level coarser than the shown mesh, but never coarser than
                // CasterCoarsest unless the shown level is coarser already; for example shown 0
                // gives caster 1, shown 2 gives 2, shown 3 gives 3. If that level is not built it
                // uses the shown mesh.
                var mesh = c.Lod[Math.Min(c.Level + 1, Math.Max(c.Level, CasterCoarsest))] ?? c.Lod[c.Level];
                if (c.CasterMesh != mesh) c.Caster.Mesh = c.CasterMesh = mesh;
                bool reach = c.Distance < CasterReach;
                if (c.Casting != reach) c.Caster.Visible = c.Casting = reach;
            }
            int g = TerrainLodMesh.Quads(c.Level) + 1;
            tris += (long)g * g;
            for (int l2 = 0; l2 < 4; l2++)
            {
                if (l2 == c.Level) continue;
                if (c.Distance > Range[l2] + Evict[l2])
                    c.Lod[l2] = null;  // far: memory back
                else if (c.Lod[l2] == null && c.Pending[l2] == null && busyFinal < MaxJobs
                    && c.Distance < Range[l2] + Prefetch[l2]
                    && (l2 == 0 || c.Distance > Range[l2 - 1] - Prefetch[l2 - 1]))
                {
                    var surf = Surface;
                    var (x0, z0, lvl) = (c.X0, c.Z0, l2);
                    c.Pending[l2] = Task.Run(() => TerrainLodMesh.Build(surf, x0, z0, lvl));
                    busyFinal++;
                }
            }
        }
        ModernVertices = tris;
    }

    public long ModernVertices { get; private set; }

    /// <summary>The huge grids' chunks stream as they come near the camera.</summary>
    public bool Streaming => _stream;

    public Action<int, int> PrepareChunk { get; set; }

    /// <summary>
    /// The huge grids, streamed: chunks near the player start first, the rest as the
    /// camera approaches them. Each chunk is its own job (<see cref="StreamUpdate"/>).
    /// </summary>
    private bool _stream;
    private float _radius = StreamRadius;
    private float _keep = 8000f;
    private readonly Dictionary<(int, int), Task<Streamed>> _jobs = [];
    /// <summary>
    /// Twice the processor count, at least 8 and at most 32.
    /// </summary>
    private static readonly int MaxStreamJobs =
        Math.Clamp(System.Environment.ProcessorCount * 2, 8, Chunk);
    public const float StreamRadius = 7000f;
    private const double StreamBudgetMs = 3;
    /// <summary>
    /// The first look (and a jump far from the last look point) builds the near chunks at
    /// once; afterwards they stream within the frame budget.
    /// </summary>
    private bool _streamFirst = true;
    private int _streamTick;
    private bool _more;
    private Vector2 _streamAt = new(float.MaxValue, 0);
    private const float FirstLookRadius = 1000f;
    private static readonly bool Dbg = OS.GetEnvironment("I76_STREAM_DEBUG") == "1";
    private static long _tPrep, _tFaith, _tCoarse;
    private static long _nJobs;

    private void BuildStreamed(MissionWorld world)
    {
        _stream = true;
        Surface = Early?.GetAwaiter().GetResult().Surface
            ?? SurfaceFor(world);
        // the player's surroundings first, then the rest as the camera approaches
        if (world.Placements.FirstOrDefault(p => p.Object.IsPlayer) is { } pp)
            foreach (var (_, dx, dz) in StreamPlan.Within(Present(world),
                pp.Object.Position.X, pp.Object.Position.Z, FirstLookRadius - 0.01f))
                _jobs[(dx, dz)] = StartJob(dx, dz);
        MissionBuilder.Trace("terrain: streamed");
    }

    /// <summary>
    /// One chunk's build, on the pool: the surface made ready there first, then the
    /// faithful arrays, the coarsest mesh and the height range.
    /// </summary>
    private Task<Streamed> StartJob(int x0, int z0)
    {
        MissionWorld world = _world;
        var surf = Surface;
        var prepare = PrepareChunk;
        return Task.Run(async () =>
        {
            // Waits for the surface to have this chunk's heights before the arrays read them.
            await surf.Ready(x0, z0);
            long t0 = Stopwatch.GetTimestamp();
            prepare?.Invoke(x0, z0);
            long t1 = Stopwatch.GetTimestamp();
            var arrays = FaithfulArrays(world, x0, z0);
            long t2 = Stopwatch.GetTimestamp();
            var coarse = TerrainLodMesh.Build(surf, x0, z0, 4);
            var (lo, hi) = surf.HeightRange(x0, z0, Chunk);
            // per-phase cost, for the stream debug output
            long t3 = Stopwatch.GetTimestamp();
            if (Dbg)
            {
                Interlocked.Add(ref _tPrep, t1 - t0);
                Interlocked.Add(ref _tFaith, t2 - t1);
                Interlocked.Add(ref _tCoarse, t3 - t2);
                if (Interlocked.Increment(ref _nJobs) % 100 == 0)
                    Console.Error.WriteLine($"stream: {_nJobs} chunks made, mean ms: " +
                        $"prepare {Ms(_tPrep) / _nJobs:0.0}, " +
                        $"1997 arrays {Ms(_tFaith) / _nJobs:0.0}, " +
                        $"coarse {Ms(_tCoarse) / _nJobs:0.0}");
            }
            return new Streamed(arrays, coarse, lo, hi);
        });
    }

    private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    /// <summary>Distance from a point (map metres) to the chunk's box.</summary>
    private static float BoxDistance(float px, float pz, int x0, int z0) =>
        StreamPlan.BoxDistance(px, pz, x0, z0);

    private static Func<int, int, bool> Present(MissionWorld world) =>
        (x0, z0) => world.Terrain.TileAt(z0 / 128, x0 / 128) != 255;

    /// <summary>
    /// The camera's position in map coordinates, or null without a camera; also sets the
    /// draw and keep radii from the camera's far plane.
    /// </summary>
    private Vector2? StreamFocus()
    {
        if (GetViewport()?.GetCamera3D() is not { } cam) return null;
        // The stream radius follows the camera's far plane plus a 240 m margin, capped at
        // StreamRadius; the keep radius is larger, so chunks do not stream in and out at the edge.
        _radius = MathF.Min(cam.Far + 240f, StreamRadius);
        _keep = _radius + MathF.Max(400f, _radius * 0.15f);
        var p = GlobalTransform.AffineInverse() * cam.GlobalPosition;
        // Map z is the negative of the scene's z.
        return new Vector2(p.X, -p.Z);
    }

    private double _streamMs, _streamMax;
    private int _streamFrames;

    private void StreamUpdateTimed()
    {
        if (!Dbg) { StreamUpdate(); return; }
        long t0 = Stopwatch.GetTimestamp();
        StreamUpdate();
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        _streamMs += ms;
        _streamMax = Math.Max(_streamMax, ms);
        if (++_streamFrames % 300 == 0)
        {
            Console.Error.WriteLine($"stream: main thread {_streamMs / 300:0.00} ms a frame, worst {_streamMax:0.0} ms, {_chunks.Count} chunks, {_jobs.Count} jobs");
            _streamMs = _streamMax = 0;
        }
    }

    private void StreamUpdate()
    {
        if (_world is not { } w || StreamFocus() is not { } at) return;
        // the first look, or a teleport far from the last look point, is a jump
        bool jump = _streamFirst || (at - _streamAt).Length() > 2000f;
        long t0 = Stopwatch.GetTimestamp();
        // finished chunks first
        foreach (var job in _jobs.Keys.ToList())
        {
            var t = _jobs[job];
            if (!t.IsCompleted) continue;
            // In an ordinary frame, finished chunks are added only within StreamBudgetMs; a jump
            // adds every finished chunk at once.
            if (!jump && Stopwatch.GetElapsedTime(t0).TotalMilliseconds > StreamBudgetMs) break;  // the rest next frame
            _jobs.Remove(job);
            if (t.IsFaulted)
                GD.PrintErr($"terrain chunk {job.Item1},{job.Item2}: {t.Exception?.GetBaseException().Message}");
            else if (BoxDistance(at.X, at.Y, job.Item1, job.Item2) <= _keep && !_byOrigin.ContainsKey(job))
                AddStreamed(job.Item1, job.Item2, t.Result);
        }
        // plan again only every few frames, unless the look point moved well
        bool bigMove = (at - _streamAt).LengthSquared() > 60f * 60f;
        // Plans again every 6 frames while jobs were held back at MaxStreamJobs, otherwise every
        // 120 frames.
        if (!jump && !bigMove && ++_streamTick < (_more ? 6 : 120)) return;
        _streamTick = 0;
        _streamAt = at;
        if (Dbg) Console.Error.WriteLine($"stream: look at {at} chunks={_chunks.Count} jobs={_jobs.Count}");
        var todo = StreamPlan.Within(Present(w), at.X, at.Y, _radius)
            .Where(n => !_byOrigin.ContainsKey((n.X0, n.Z0)) && !_jobs.ContainsKey((n.X0, n.Z0))).ToList();
        // nearest spot per 256-sample tile, then tile by tile
        var nearest = new Dictionary<(int, int), float>();
        foreach (var (dist, x0, z0) in todo)
        {
            // Chunks are grouped by 256-sample tile: the tile with the nearest chunk goes first,
            // equal tiles in order of their key, and within a tile the nearer chunks first.
            var k = (x0 / 256, z0 / 256);
            nearest[k] = nearest.TryGetValue(k, out float d) ? MathF.Min(d, dist) : dist;
        }
        todo.Sort((a, b) =>
        {
            var ka = (a.X0 / 256, a.Z0 / 256);
            var kb = (b.X0 / 256, b.Z0 / 256);
            return ka == kb ? a.Dist.CompareTo(b.Dist) : nearest[ka].CompareTo(nearest[kb]) switch
            {
                0 => ka.CompareTo(kb),
                int c => c,
            };
        });
        if (jump)
        {
            // the chunks near the look point are built and added at once
            List<KeyValuePair<(int, int), Task<Streamed>>> window = [.. _jobs
                .Where(j => BoxDistance(at.X, at.Y, j.Key.Item1, j.Key.Item2) < Math.Min(FirstLookRadius, _radius))];
            // This blocks the main thread on purpose, so there is ground under the camera before
            // the first frame after a jump.
            try { Task.WaitAll([.. window.Select(j => j.Value)]); }
            catch (AggregateException) { }  // each job's error is reported below
            foreach (var j in window)
            {
                _jobs.Remove(j.Key);
                if (!j.Value.IsCompletedSuccessfully)
                    GD.PrintErr($"terrain chunk {j.Key.Item1},{j.Key.Item2}: {j.Value.Exception?.GetBaseException().Message}");
                else if (!_byOrigin.ContainsKey(j.Key)) AddStreamed(j.Key.Item1, j.Key.Item2, j.Value.Result);
            }
            var nowtodo = todo.Where(n =>
                n.Dist < Math.Min(FirstLookRadius, _radius) && !_byOrigin.ContainsKey((n.X0, n.Z0)))
                .ToList();
            var jobs = nowtodo.Select(n => StartJob(n.X0, n.Z0)).ToArray();
            try { Task.WaitAll(jobs); }
            catch (AggregateException) { }  // each job's error is reported below
            for (int i = 0; i < nowtodo.Count; i++)
                if (jobs[i].IsCompletedSuccessfully)
                    AddStreamed(nowtodo[i].X0, nowtodo[i].Z0, jobs[i].Result);
                else
                    GD.PrintErr($"terrain chunk {nowtodo[i].X0},{nowtodo[i].Z0}: {jobs[i].Exception?.GetBaseException().Message}");
            // These chunks were added above or failed; either way they are not queued again.
            todo.RemoveAll(n => n.Dist < Math.Min(FirstLookRadius, _radius));
            _streamFirst = false;
            GD.Print($"terrain: streaming: {_chunks.Count} chunks at once " +
                $"({at.X / 1000:0.0}, {at.Y / 1000:0.0} km), within {_radius / 1000:0.0} km later");
        }
        _more = false;
        foreach (var (_, x0, z0) in todo)
        {
            // MaxStreamJobs caps the jobs in flight; _more makes the next plan come in 6 frames.
            if (_jobs.Count >= MaxStreamJobs) { _more = true; break; }  // the next update continues
            _jobs[(x0, z0)] = StartJob(x0, z0);
        }
        var far = _chunks.Where(c => BoxDistance(at.X, at.Y, c.X0, c.Z0) > _keep).ToList();
        if (far.Count == 0) return;
        foreach (var c in far)
        {
            _byOrigin.Remove((c.X0, c.Z0));
            c.Mi.QueueFree();
            c.Caster?.QueueFree();
        }
        var removed = far.ToHashSet();
        // Chunks are removed from the list only after their instances are queued for freeing, then
        // their neighbours are relinked so no Next keeps a freed chunk.
        _chunks.RemoveAll(removed.Contains);
        foreach (var c in far)
            foreach (var (dx, dz) in Neighbours)
                if (_byOrigin.TryGetValue((c.X0 + dx * Chunk, c.Z0 + dz * Chunk), out var n)) Relink(n);
    }

    private void Relink(ChunkState c)
    {
        var n = new List<ChunkState>(4);
        foreach (var (dx, dz) in Neighbours)
            if (_byOrigin.TryGetValue((c.X0 + dx * Chunk, c.Z0 + dz * Chunk), out var o)) n.Add(o);
        c.Next = [.. n];
    }

    private void AddStreamed(int x0, int z0, Streamed s)
    {
        var (V, N, Uv, Cell, Idx) = s.Arrays;
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = V;
        arr[(int)Mesh.ArrayType.Normal] = N;
        arr[(int)Mesh.ArrayType.TexUV] = Uv;
        arr[(int)Mesh.ArrayType.TexUV2] = Cell;
        arr[(int)Mesh.ArrayType.Index] = Idx;
        var am = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(am, Mesh.PrimitiveType.Triangles, arr);
        var tex = ModernFor(x0, z0);
        var mat = tex;
        var mi = new MeshInstance3D
        {
            Mesh = am, Position = new Vector3(x0 * SampleSize, 0, -z0 * SampleSize),
            MaterialOverride = mat, Name = $"chunk_{x0}_{z0}"
        };
        mi.Layers = TerrainLayer;
        AddChild(mi);

        var c = new ChunkState(mi, mat, FaithfulFor?.Invoke(x0, z0), am, x0, z0);
        _chunks.Add(c);
        // AttachModern also records the chunk in _byOrigin, which Relink needs before it can find
        // neighbours.
        AttachModern(c, s.Coarse, s.Lo, s.Hi);
        Relink(c);
        // Present neighbours gain this chunk as a link.
        foreach (var o in c.Next) Relink(o);
        ApplyLook(c, _modern);
    }

    public override void _Process(double delta)
    {
        if (_stream) StreamUpdateTimed();
        if (!_modern)
        {
            if (Editing) PumpEdits();
            if (ModernAttached) Warm();
            if (Audit) AuditGround();
            return;
        }
        var psw = Stopwatch.GetTimestamp();
        UpdateLevels(false);
        if (Editing) PumpEdits();
        FrameProfiler.TerrainUpdateMs = Stopwatch.GetElapsedTime(psw).TotalMilliseconds;
        if (Audit) AuditGround();
        if (Stats)
        {
            if (_frames == 0)
                RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
            if (++_frames % 30 == 0)
            {
                int[] counts = new int[5];
                // Level here must be 0 to 4. In the modern look ApplyLook and UpdateLevels always
                // set it, so -1 does not occur.
                foreach (var c in _chunks) counts[c.Level]++;
                var gpu = RenderingServer.ViewportGetMeasuredRenderTimeGpu(GetViewport().GetViewportRid());
                GD.Print($"terrain: levels {string.Join("/", counts)}, " +
                    $"{ModernVertices / 1000}k vertices, update {Stopwatch.GetElapsedTime(psw).TotalMilliseconds:0.00} ms" +
                    $"; gpu {gpu:0.00} ms; " +
                    $"frame: {Engine.GetFramesPerSecond()} fps, " +
                    $"{Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame) / 1000:0}k primitives, " +
                    $"{Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)} draws, " +
                    $"process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0} ms");
            }
        }
    }

    /// <summary>Whether the last audit found a gap in the ground near the camera.</summary>
    private bool _auditBad;

    private void AuditGround()
    {
        if (_world == null || GetViewport()?.GetCamera3D() is not { } cam) return;
        var p = GlobalTransform.AffineInverse() * cam.GlobalPosition;
        float px = p.X, pz = -p.Z;
        const float step = 160;  // a chunk's width in metres
        float worst = float.MaxValue;
        string problem = "";
        int gx = (int)MathF.Floor(px / step), gz = (int)MathF.Floor(pz / step);
        const int n = 320;
        // Enough 160 m chunks to cover 350 m, plus one extra; the grid is 320 chunks on a side,
        // from 80 tiles of 4.
        int ring = (int)MathF.Ceiling(350f / step) + 1;
        for (int tz = Math.Max(0, gz - ring); tz <= Math.Min(n - 1, gz + ring); tz++)
            for (int tx = Math.Max(0, gx - ring); tx <= Math.Min(n - 1, gx + ring); tx++)
            {
                int x0 = tx * Chunk, z0 = tz * Chunk;
                if (_world.Terrain.TileAt(z0 / 128, x0 / 128) == 255) continue;  // void tile
                float d = StreamPlan.BoxDistance(px, pz, x0, z0);
                if (d > 350) continue;
                string problem2 = "";
                if (!_byOrigin.TryGetValue((x0, z0), out var c)) problem2 =
                    _jobs.TryGetValue((x0, z0), out var t) ? (t.IsCompleted ? "job done, not added" : "job running") : "no chunk, no job";
                else if (!c.Mi.IsInsideTree()) problem2 = "not in tree";
                else if (!c.Mi.Visible) problem2 = "hidden";
                else if (c.Mi.Mesh == null) problem2 = "no mesh";
                if (problem2 != "" && d < worst) { worst = d; problem = $"{problem2} at {x0},{z0}"; }
            }
        bool bad = worst < float.MaxValue;
        // A line is also printed on the first audit clean after a gap, so the log shows when the
        // ground was whole again.
        if (bad || _auditBad)
            GD.Print($"audit: frame {Engine.GetFramesDrawn()} " +
                $"{(bad ? $"GAP {worst:0} m from the camera ({problem})" : "ground whole again")}; " +
                $"camera {px:0},{pz:0}; {_chunks.Count} chunks, {_jobs.Count} jobs");
        _auditBad = bad;
    }

    /// <summary>
    /// Each chunk's distance from the camera and the level it wants; neighbours are kept
    /// within one level of each other.
    /// </summary>
    private void ComputeWants(Camera3D cam)
    {
        var camPos = cam.GlobalPosition;
        var tf = GlobalTransform;
        int finest = FinestLevel;
        foreach (var c in _chunks)
        {
            var corner = tf * (c.Box.Position + c.Origin);
            // Distance to the nearest point of the chunk's box, not its centre: clamping the
            // camera into the box gives zero when the camera is above or inside the chunk, so the
            // chunk under the camera always wants the finest level.
            float dist = (camPos.Clamp(corner, corner + c.Box.Size) - camPos).Length();
            c.Distance = dist;
            int l = 0;
            while (l < Range.Length && dist >= Range[l]) l++;
            // hysteresis: a finer level steps up only 5 m inside the boundary
            if (c.Level >= 0 && l < c.Level && dist > Range[c.Level - 1] - 5) l = c.Level;
            c.Want = Math.Max(l, finest);
        }
        // Four passes carry the one-level limit at most four chunks out from a fine chunk, which
        // is enough because there are only five levels (0 to 4).
        for (int pass = 0; pass < 4; pass++)
            foreach (var c in _chunks)
                foreach (var o in c.Next)
                    if (c.Want > o.Want + 1) c.Want = o.Want + 1;
    }

    /// <summary>One chunk's instance, meshes and build state.</summary>
    private sealed class ChunkState
    {
        public readonly MeshInstance3D Mi;
        public Material Modern;
        public Material Faithful;
        public readonly ArrayMesh FaithfulMesh;
        public readonly int X0;
        public readonly int Z0;
        public readonly ArrayMesh[] Lod = new ArrayMesh[5];
        public readonly Task<TerrainLodMesh>[] Pending = new Task<TerrainLodMesh>[5];
        public Aabb Box;            // terrain space
        public Vector3 Origin;      // tree-local
        public ChunkState[] Next = [];  // cardinal neighbours, present chunks only, for LOD seams
        public MeshInstance3D Caster;
        public ArrayMesh CasterMesh;
        public bool Casting = true;
        /// <summary>
        /// -1 means the faithful mesh is shown; UpdateLevels sets a level only in the modern look.
        /// </summary>
        public int Level = -1;  // -1: the faithful mesh is shown
        public int Want;
        public float Distance;
        // Terrain edits rebuild a chunk's built levels against a freshly read
        // surface (TerrainSurface.Refresh): Ver counts those edits; a build records
        // the version its samples came from; anything stale is rebuilt, and a worker
        // building past a newer edit is discarded on arrival
        public int Ver;
        public readonly int[] BuiltVer = new int[5];
        public bool FaithfulStale;  // the faithful arrays need rebuilding after an edit
        public Task<TerrainLodMesh> Rebuild;
        public int RebuildVer;
        public int RebuildLevel;

        public ChunkState(MeshInstance3D mi, Material modern, Material faithful,
            ArrayMesh faithfulMesh, int x0, int z0)
        {
            Mi = mi;
            Modern = modern;
            Faithful = faithful;
            FaithfulMesh = faithfulMesh;
            X0 = x0;
            Z0 = z0;
        }
    }
}
