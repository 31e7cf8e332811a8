/*
 * Builds a mission's Godot scene from its asset files. Build loads the world, chooses the ground,
 * sky, horizon and lighting, flattens the roads and bakes a road layer image for each terrain
 * chunk, then puts the terrain, road and scenery nodes under one root. Road layers are rasterised
 * in parallel and may be compressed, either with the engine's S3TC or with a managed DXT5 encoder.
 * They are reused from a session store or an on-disk bake cache, keyed by a hash of every input.
 * The terrain node gets local functions that make each chunk's material on demand, copying a
 * shared shader material and adding that chunk's road layer and cavity image. With DeferModern
 * set, the modern terrain work becomes a sequence of steps that the caller drains through
 * ModernSteps; huge levels instead bake each chunk's layers lazily when the terrain node prepares
 * that chunk.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Editor;
using I76.Game.Sim;
using Godot;
using GC = System.GC;

namespace I76.Game.World;

/// <summary>
/// Assembles a mission's scene from its files: terrain chunks with baked road layers,
/// sky, horizon and lighting, road meshes and the placed objects.
/// </summary>
public sealed class MissionBuilder(AssetVfs vfs)
{
    public AssetVfs Vfs => vfs;
    /// <summary>
    /// Assigned at the start of Build. This and the other null-initialised members below hold their
    /// defaults until Build assigns them.
    /// </summary>
    public MissionWorld World { get; private set; } = default!;
    public TerrainNode Terrain { get; private set; } = null!;
    public OutsideTerrain OutsideNode { get; private set; } = null!;
    public ScenerySpawner Scenery { get; private set; } = null!;
    public MeshBuilder Meshes { get; private set; } = null!;
    /// <summary>
    /// Created on first use and reset to null by Build, so a newly loaded mission gets a fresh
    /// cache bound to this builder.
    /// </summary>
    public CarPartsCache CarParts => _carParts ??= new(this);
    CarPartsCache? _carParts;
    public MaterialLibrary Materials { get; private set; } = null!;
    public TextureFactory Textures { get; private set; } = null!;
    public TextureResolver Resolver { get; private set; } = null!;
    public ModelAssembler Assembler { get; private set; } = null!;
    public ShaderMaterial TerrainMaterial { get; private set; } = null!;
    public RoadNode Roads { get; private set; } = null!;
    public List<RoadPiece> RoadPieces { get; private set; } = null!;

    /// <summary>Edge length in pixels of a chunk's road layer texture.</summary>
    public const int RoadLayerResolution = 1024;

    /// <summary>Part of every bake cache key: a new version makes the caches miss.</summary>
    public static readonly string EngineVersion =
        typeof(MissionBuilder).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>
    /// Gates the timing prints of Trace and of the modern build's step trace.
    /// </summary>
    public static readonly bool TraceOn;
    /// <summary>
    /// Gates hashing of each road layer's raster bytes and texture data, reported through
    /// TraceLayers.
    /// </summary>
    public static readonly bool HashOn;
    /// <summary>
    /// Supplies the elapsed milliseconds printed by Trace.
    /// </summary>
    static readonly Stopwatch TraceClock;

    /// <summary>Road layers are compressed with the engine's S3TC compressor.</summary>
    public static bool CompressRoadLayers { get; set; }

    /// <summary>Road layers are compressed with the managed DXT5 encoder instead.</summary>
    public static bool SoftCompressRoadLayers =>
        !CompressRoadLayers && RenderingServer.HasOsFeature("s3tc")
        && System.Environment.GetEnvironmentVariable("I76_SOFT_COMPRESS") != "0";

    /// <summary>The bake cache of the current source.</summary>
    public static BakeCache? Cache { get; } = EditorSession.CacheDir is { } dir && EditorSession.Source is { } src
        ? new(dir) : null;

    /// <summary>The bake cache, but only while the open terrain document is unmodified —
    /// a modified document no longer matches the committed file.</summary>
    public static BakeCache? HeightCache =>
        EditorSession.Doc is { Modified: true } ? null : Cache;

    /// <summary>
    /// Build sets this only when the modern work is deferred. It holds a factory rather than an
    /// enumerator, so the step sequence starts only when ModernSteps is enumerated.
    /// </summary>
    Func<IEnumerable<object>>? _modernSteps;

    /// <summary>The deferred modern terrain build as consumable steps; empty when nothing is deferred.
    /// Tasks among the steps are to be awaited, other steps are frame yields.</summary>
    public IEnumerable<object> ModernSteps()
    {
        // Nothing is deferred, so the enumeration is empty.
        if (_modernSteps is null) yield break;
        foreach (object step in _modernSteps()) yield return step;
        // Cleared only after every step has run. An enumeration abandoned partway leaves the
        // factory in place, and the next call starts the sequence again from its beginning.
        _modernSteps = null;
    }

    /// <summary>Runs 'work' on its own thread and reports a task for it. Exceptions surface on the task.</summary>
    public static Task Background(Action work)
    {
        // The returned task completes when the thread finishes, carrying either success or the
        // exception thrown by the work.
        var tcs = new TaskCompletionSource();
        new Thread(() =>
        {
            // Every outcome is set on the task, so an exception from the work never escapes the
            // thread itself.
            try { work(); tcs.SetResult(); }
            catch (Exception e) { tcs.SetException(e); }
        })
        {
            // A background thread does not keep the process alive on exit, and it runs at
            // below-normal priority under a fixed name.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "modern-terrain",
        }.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Yields the deferred modern terrain build as steps: a yielded Task means wait for it, and
    /// null means give up one frame. The order is: prepare the modern surface and stage ground
    /// materials in the background, complete the materials, run the shared-material steps, make
    /// cavity images in parallel when cavities are on, attach chunks in time slices, finish and
    /// prewarm, then set ModernReady. The cavities flag arrives as a function because SharedModern
    /// sets it only while its own steps run.
    /// </summary>
    IEnumerable<object> ModernStepsFor(MissionWorld world, Texture2D? ground,
        Func<IEnumerable<object>> makeShared, Func<bool> cavities,
        Dictionary<(int X, int Z), Image> cavityImages)
    {
        // The local Trace prints the milliseconds since its previous call and the total since this
        // clock started.
        var clock = Stopwatch.StartNew();
        long last = 0;
        void Trace(string what)
        {
            if (TraceOn)
                GD.Print($"modern build: {what} +{clock.ElapsedMilliseconds - last} ms (at {clock.ElapsedMilliseconds})");
            // last advances even when tracing is off, so each printed delta covers only the phase
            // just finished.
            last = clock.ElapsedMilliseconds;
        }
        // Copied into a local so the background work keeps this terrain node even if a later Build
        // assigns the property again.
        TerrainNode terrain = Terrain;
        Task terrainTask = Background(() => terrain.PrepareModern(world));
        Task? materialsTask = null;
        // Ground materials are staged only when there is a ground texture and the shared materials
        // aren't ready yet.
        if (ground is not null && !TerrainMaterials.Ready)
        {
            bool hit = false;
            // Staging from the cache goes first. hit receives its boolean result, and the loop
            // yields the task until it has finished.
            Task stage = Background(() => hit = TerrainMaterials.StageFromCache());
            while (!stage.IsCompleted)
                yield return stage;
            // On a miss the imported images are read here on the enumerating thread, and only the
            // staging itself runs in the background.
            if (!hit)
            {
                Image[]? imported = TerrainMaterials.ReadImported();
                materialsTask = Background(() => TerrainMaterials.Stage(imported));
            }
        }
        // One frame yield before waiting on whatever is still running.
        yield return null!;
        // Yields the materials task while it runs, otherwise the terrain task, until both have
        // finished.
        while ((materialsTask is not null && !materialsTask.IsCompleted) || !terrainTask.IsCompleted)
            yield return materialsTask is null || materialsTask.IsCompleted ? terrainTask : materialsTask;
        // A failure in the materials is only printed and the build goes on. A failure in the
        // terrain prepare is rethrown as its base exception and ends the enumeration.
        if (materialsTask is { IsFaulted: true }) GD.PrintErr("ground materials: " + materialsTask.Exception?.GetBaseException().Message);
        if (terrainTask.IsFaulted) throw terrainTask.Exception!.GetBaseException();
        Trace("surface + materials staged");
        // Complete runs on the enumerating thread once staging is over, whether staging came from
        // the cache or from imported images.
        TerrainMaterials.Complete();
        yield return null!;
        // The shared-material steps pass through unchanged; running them sets the cavities flag
        // that is read next.
        foreach (object step in makeShared()) yield return step;
        Trace("materials, shared material");
        if (cavities())
        {
            var origins = new List<(int X, int Z)>();
            // Collects the origin of every chunk that will be attached, before the parallel work
            // starts.
            for (int i = 0; i < terrain.AttachCount; i++) origins.Add(terrain.ChunkOrigin(i));
            // Cavity images are computed in parallel on a background thread. The lock guards the
            // dictionary that ModernFor later reads per chunk.
            Task cavityTask = Background(() => Parallel.ForEach(origins, o =>
            {
                Image img = TerrainMaterials.Cavity(world, o.X, o.Z);
                lock (cavityImages) cavityImages[o] = img;
            }));
            while (!cavityTask.IsCompleted)
                yield return cavityTask;
            Trace("cavity images");
        }
        // chunks attach in small slices, yielding a frame whenever a slice took longer than 1.5 ms
        var clockRast = Stopwatch.StartNew();
        // Chunks attach in index order. The stopwatch restarts only after a yield, so a frame is
        // given up once the chunks attached since the last yield exceed 1.5 ms. For example,
        // chunks of 0.6 ms each yield after every third chunk: 0.6, 1.2, then 1.8.
        for (int done = 0; done < terrain.AttachCount; done++)
        {
            terrain.AttachModern(done);
            if (clockRast.Elapsed.TotalMilliseconds > 1.5)
            {
                clockRast.Restart();
                yield return null!;
            }
        }
        // Runs only after every chunk is attached; the prewarm steps then stream through like the
        // others.
        terrain.FinishModern();
        Trace("chunks attached");
        foreach (object step in terrain.PrewarmSteps()) yield return step;
        Trace("levels near the camera");
        // Reached only when every step has completed. An exception thrown earlier leaves
        // ModernReady false.
        ModernReady = true;
    }

    /// <summary>
    /// Compresses an RGBA image that has mipmaps into DXT5 in managed code. The encoder gets the
    /// raw bytes, the size, a function giving each level's byte offset, and the level count. That
    /// count is the mipmap count plus one, because Godot's mipmap count leaves out the base level.
    /// </summary>
    public static Image SoftDxt5(Image img)
    {
        int w = img.GetWidth(), h = img.GetHeight();
        // one encode for the whole mip chain
        var bytes = Dxt5Encoder.EncodeChain(img.GetData(), w, h, l => (int)img.GetMipmapOffset(l), img.GetMipmapCount() + 1);
        // The mipmap flag is true because the encoded bytes contain the whole chain.
        return Image.CreateFromData(w, h, true, Image.Format.Dxt5, bytes);
    }

    /// <summary>Number of road layer textures created for terrain chunks.</summary>
    public int RoadChunks { get; private set; }

    /// <summary>The road texture names; piece textures follow at offset <c>RoadNames.Length</c>.</summary>
    public string[]? RoadNames { get; private set; }
    /// <summary>Decoded RGBA per road texture index (null = absent).</summary>
    public Dictionary<int, RoadRaster.Tex>? RoadTextures { get; private set; }
    /// <summary>The flattened piece-top triangles.</summary>
    public List<RoadRaster.FlatTri>? RoadPieceTris { get; private set; }
    /// <summary>The placement and part behind each piece triangle (null for road pieces).</summary>
    public List<(Placement Piece, string Part)?>? RoadPieceOwners { get; private set; }

    /// <summary>Removes the texture from a placement's triangles whose part 'gone' accepts and
    /// returns the affected rectangle, or null when nothing changed.</summary>
    public System.Numerics.Vector4? Unpaint(Placement p, Func<string, bool> gone)
    {
        // Without piece-top data there is nothing to unpaint.
        if (RoadPieceTris is not { } tris || RoadPieceOwners is not { } owners)
            return null;
        // The rectangle starts inverted, with the minimum at MaxValue and the maximum at MinValue,
        // so the first match sets it. X and Y hold the minimum corner, Z and W the maximum.
        var rect = new System.Numerics.Vector4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
        // Matches the placement by reference and skips triangles that are already cleared (Texture
        // -1) as well as road-piece triangles, whose owner is null.
        for (int i = 0; i < tris.Count && i < owners.Count; i++)
            if (owners[i] is { } owner && ReferenceEquals(owner.Piece, p) && tris[i].Texture >= 0 && gone(owner.Part))
            {
                var t = tris[i];
                // Texture -1 marks the triangle as unpainted. The list entry is replaced with a
                // modified copy of the record.
                tris[i] = t with { Texture = -1 };
                rect = new System.Numerics.Vector4(Math.Min(rect.X, t.Min.X), Math.Min(rect.Y, t.Min.Y),
                    Math.Max(rect.Z, t.Max.X), Math.Max(rect.W, t.Max.Y));
            }
        // When nothing matched, X remains above Z and the result is null.
        return rect.X <= rect.Z ? rect : null;
    }

    /// <summary>Number of flat fill quads spanning the gaps between road pieces.</summary>
    public int RoadFills { get; private set; }

    /// <summary>Milliseconds from the road texture stage until the terrain was built.</summary>
    public long RoadBakeMs { get; private set; }

    /// <summary>The ground texture chosen for the mission.</summary>
    public string? GroundTexture { get; private set; }
    /// <summary>The sky texture (null when absent).</summary>
    public Texture2D? SkyTexture { get; private set; }
    /// <summary>
    /// The sky map name: the settings' sky, or else Build's fallback to another .map reference.
    /// </summary>
    public string? SkyName { get; private set; }
    /// <summary>Average sky colour.</summary>
    public Color SkyAverage { get; private set; } = new(0.7f, 0.7f, 0.75f);
    /// <summary>Colour bands measured from the sky texture.</summary>
    public SkyPalette Palette { get; private set; } = null!;
    /// <summary>The mission's colour palette.</summary>
    public I76.Formats.Imaging.Palette? ActPalette { get; private set; }
    /// <summary>
    /// The colours are in sRGB; the luminances are measured in linear space by MeasureSky.
    /// </summary>
    public sealed record SkyPalette(Color Sky, Color Cloud, Color Shade, float SkyLum, float CloudLum);

    /// <summary>
    /// Collects the upward-facing faces of flat road-piece models and of ground decals as world-XZ
    /// triangles for the road raster. Each triangle carries an index into a deduplicated texture
    /// list. Faces are fanned from their first vertex, so a quad gives two triangles. The owner
    /// list stays index-aligned with the triangles: it holds the placement and part name for decals
    /// and null for road pieces, which is what Unpaint relies on.
    /// </summary>
    static (List<RoadRaster.FlatTri> Tris, List<RoadRaster.Tex> Textures,
        List<(Placement Piece, string Part)?> Owners)
        RoadPieceTops(MissionWorld world, ModelAssembler asm, TextureResolver resolver, TextureFactory textures)
    {
        var tris = new List<RoadRaster.FlatTri>();
        var owners = new List<(Placement, string)?>();
        var texList = new List<RoadRaster.Tex>();
        var texIndex = new Dictionary<string, int>();
        // Interns a texture under its key. make runs only the first time a key is seen, so faces
        // that share a texture or a flat colour share one index.
        int Tex(string key, Func<RoadRaster.Tex> make)
        {
            if (!texIndex.TryGetValue(key, out int idx)) { texIndex[key] = idx = texList.Count; texList.Add(make()); }
            return idx;
        }
        // ground height of each decal model, measured once per definition
        var groundY = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        // Both point and line placements are scanned, and refused placements are skipped.
        foreach (var pl in world.Placements.Concat(world.LinePlacements))
        {
            if (pl.Refused) continue;
            bool lots = GroundDecals.LotsOnly(pl);
            // entry covers decals, including lots-only decals. Any other placement must be a road
            // piece to continue.
            bool entry = GroundDecals.Applies(pl) | lots;
            if (!entry && !ScenerySpawner.IsRoadPiece(pl.Object.ObjectType)) continue;
            if (pl.Definition is not { } def) continue;
            var model = asm.Assemble(def); if (model is null) continue;
            if (lots && model.Lots.Count == 0) continue;
            // Road pieces are reduced to their drawn form and must pass IsFlat; decals skip that
            // test.
            if (!entry && !RoadPieceObjects.IsFlat(model = RoadPieceObjects.Drawn(model))) continue;
            float groundMinY = 0f;
            // The lowest Y is measured once per definition and reused for every placement of that
            // definition.
            if (entry && !groundY.TryGetValue(def, out groundMinY)) groundY[def] = groundMinY = GroundDecals.LowestY(model);
            // The placement transform uses the object's rotation and its grounded position.
            var place = Affine.FromEngine(pl.Object.Rotation, world.GroundedPosition(pl));
            foreach (var part in model.Parts.Where(model.Drawn))
            {
                var faces = part.Mesh.Faces;
                for (int i = 0; i < faces.Length; i++)
                {
                    var f = faces[i];
                    // skip degenerate faces and faces with out-of-range vertex indices
                    if (f.Vertices.Length < 3 || f.Vertices.Any(v => (uint)v.Index >= part.Mesh.Vertices.Length)) continue;
                    // Decal faces must also pass the lot test or the ground test against the
                    // definition's lowest Y.
                    if (entry && !(lots ? GroundDecals.IsLotFace(model, part, f, groundMinY) : GroundDecals.IsGroundFace(part, f, groundMinY))) continue;
                    // The face's plane normal is turned by the part's rotation and then the
                    // placement's.
                    var wp3 = place.Rotate(part.ToModel.Rotate(new System.Numerics.Vector3(f.Plane.X, f.Plane.Y, f.Plane.Z)));
                    // Normals near zero length are dropped before they are divided by their
                    // length.
                    if (wp3.LengthSquared() < 0.5f) continue;
                    // only faces pointing mostly upward
                    if (-wp3.Y / wp3.Length() < 0.6f) continue;
                    int tex;
                    // A face uses its named texture only when it has a name and a non-zero
                    // Unk_0x20. Otherwise its flat RGB becomes a 1×1 texture keyed by hex; for
                    // example R 255, G 128, B 0 gives the key #ff8000.
                    if (f.Texture.Length > 0 && f.Unk_0x20 != 0)
                    {
                        string? member = resolver.ResolveFace(f.Texture, model.ObjectCode,
                            model.TmtNames, '1', model.VtfMaps);
                        if (member is not null)
                            tex = Tex(member, () => textures.GetRgba(member)!);
                        else // no texture resolved: the face's flat colour
                            tex = Tex($"#{f.R:x2}{f.G:x2}{f.B:x2}", () => new RoadRaster.Tex(1, 1, [f.R, f.G, f.B, 255]));
                    }
                    else
                        tex = Tex($"#{f.R:x2}{f.G:x2}{f.B:x2}", () => new RoadRaster.Tex(1, 1, [f.R, f.G, f.B, 255]));
                    // Vertices go from the part to the model and then to the world. X and Z are
                    // kept as the 2D raster position.
                    var wv = f.Vertices.Select(v => place.Apply(part.ToModel.Apply(part.Mesh.Vertices[v.Index])))
                        .Select(v => new System.Numerics.Vector2(v.X, v.Z)).ToArray();
                    // UVs are taken unchanged from the face's vertices.
                    var uvs = f.Vertices.Select(v => new System.Numerics.Vector2(v.U, v.V)).ToArray();
                    // Fan triangulation: a face with n vertices gives n - 2 triangles (0, t, t+1);
                    // a pentagon gives three.
                    for (int t = 1; t + 1 < wv.Length; t++)
                    {
                        // Each triangle stores its 2D bounding box, and Unpaint merges these boxes
                        // into the area it reports.
                        var lo = System.Numerics.Vector2.Min(System.Numerics.Vector2.Min(wv[0], wv[t]), wv[t + 1]);
                        var hi = System.Numerics.Vector2.Max(System.Numerics.Vector2.Max(wv[0], wv[t]), wv[t + 1]);
                        tris.Add(new RoadRaster.FlatTri(wv[0], wv[t], wv[t + 1], uvs[0], uvs[t], uvs[t + 1], tex, lo, hi));
                        // One owner entry per triangle keeps the owners list index-aligned with
                        // tris.
                        owners.Add(entry ? (pl, part.NodeName) : null);
                    }
                }
            }
        }
        return (tris, texList, owners);
    }

    /// <summary>Rebuilds the piece-top triangles and their textures from the current placements.</summary>
    public void RefreshPieceTops()
    {
        // Does nothing until Build has set the world, the asset helpers and the road data.
        if (World is null || Assembler is null || Resolver is null || Textures is null
            || RoadNames is null || RoadTextures is null) return;
        var (pieceTris, texs, owners) = RoadPieceTops(World, Assembler, Resolver, Textures);
        // Road texture indices below nNames belong to the road names. Piece textures are re-based
        // to follow them.
        int nNames = RoadNames.Length;
        // Keeps only the road-name textures and drops the previous piece textures, since their
        // number can change.
        var textures = RoadTextures.Where(kv => kv.Key < nNames).ToDictionary(kv => kv.Key, kv => kv.Value);
        for (int i = 0; i < texs.Count; i++) textures[nNames + i] = texs[i];
        // For example, with 12 road names a piece triangle on local texture 3 now points at index
        // 15.
        for (int i = 0; i < pieceTris.Count; i++) pieceTris[i] = pieceTris[i] with { Texture = pieceTris[i].Texture + nNames };
        // New objects replace the dictionary and lists rather than changing the ones handed out
        // earlier.
        RoadTextures = textures;
        RoadPieceTris = pieceTris;
        RoadPieceOwners = owners;
    }

    /// <summary>Bakes one chunk's road layer with mipmaps; null when the chunk has no road.</summary>
    static Image? BakeChunkLayer(List<RoadRaster.FlatQuad> flat, List<RoadRaster.FlatTri> tris,
        RoadRaster.Index index, Dictionary<int, RoadRaster.Tex>? roadTex, int x0, int z0)
    {
        // Chunk origins are in terrain cells; times 5 gives game units. Each layer spans 160 game
        // units, so at 1024 pixels a texel covers 0.15625 units. A missing texture index maps to
        // default.
        var bytes = RoadRaster.Bake(flat, new(x0 * 5, z0 * 5), size: 160f, RoadLayerResolution,
            i => roadTex?.GetValueOrDefault(i) ?? default, feather: 0.06f, tris: tris, index: index);
        if (bytes is null) return null; // roadless chunk
        var img = Image.CreateFromData(RoadLayerResolution, RoadLayerResolution, false, Image.Format.Rgba8, bytes);
        // Mipmaps are generated before compression so that every level is compressed.
        img.GenerateMipmaps();
        // Engine S3TC comes first. The managed encoder is used only when engine compression is off
        // and the soft flag allows it.
        if (CompressRoadLayers) img.Compress(Image.CompressMode.S3Tc);
        else if (SoftCompressRoadLayers) img = SoftDxt5(img);
        return img;
    }

    /// <summary>Per-chunk road layers keyed by chunk origin. With compression on, the layers come
    /// from the session store or the bake cache when possible; fresh bakes are written back.</summary>
    static Dictionary<(int X, int Z), Image> BakeRoadLayers(
        List<RoadRaster.FlatQuad> flat, List<RoadRaster.FlatTri> tris,
        Dictionary<int, RoadRaster.Tex>? roadTex, List<(int X, int Z)> origins)
    {
        // Read once so that every parallel bake makes the same choice.
        bool soft = SoftCompressRoadLayers;

        // The disk cache is used only with engine compression on. HeightCache is null while the
        // terrain document is modified.
        var cache = CompressRoadLayers ? HeightCache : null;
        // The session store is likewise used only with engine compression on and only while the
        // store is active.
        bool sessional = CompressRoadLayers && SessionStore.Active;
        string? key = null;
        if (cache is not null || sessional)
        {
            // the key names every input: pieces, fills, texture data and chunk origins
            using var h = new BakeCache.Key("road-layers")
                .Add(1).Add(EngineVersion).Add(RoadLayerResolution).Add(CompressRoadLayers)
                .Add(flat).Add(tris);
            // Textures are hashed in index order, so the dictionary's enumeration order cannot
            // change the key. A null texture adds -1 in place of its size and pixels.
            foreach (var (i, t) in roadTex?.OrderBy(kv => kv.Key) ?? Enumerable.Empty<KeyValuePair<int, RoadRaster.Tex>>())
            {
                h.Add(i);
                if (t is null) h.Add(-1);
                else h.Add(t.Width).Add(t.Height).Add(t.Rgba);
            }
            // Origins are added in list order, so the same chunks in a different order give a
            // different key.
            foreach (var (x0, z0) in origins) h.Add(x0).Add(z0);
            // The finished key is used both under the session store's roads| prefix and in the
            // cache's roads section.
            key = h.Finish();
            if (sessional && SessionStore.TryGet<Dictionary<(int, int), Image>>("roads|" + key) is { } hot)
            {
                if (HashOn) TraceLayers("session", origins, hot, null);
                return new Dictionary<(int X, int Z), Image>(hot); // copy: the stored map stays untouched
            }
            // A disk hit returns blobs in which Tag packs the chunk origin and Meta holds the
            // image format.
            var hit = cache?.Read("roads", key);
            if (hit is not null)
            {
                int n = hit.Count;
                var got = new Image[n];
                // Images are rebuilt in parallel with the mipmap flag set, because the cached
                // bytes include the chain.
                Parallel.For(0, n, i => got[i] = Image.CreateFromData(
                    RoadLayerResolution, RoadLayerResolution, true, (Image.Format)hit[i].Meta, hit[i].Data));
                var direct = new Dictionary<(int X, int Z), Image>();
                for (int i = 0; i < n; i++)
                    direct[((int)(hit[i].Tag >> 32), (int)hit[i].Tag)] = got[i];
                if (HashOn) TraceLayers("cache", origins, direct, null);
                // Promotes the disk hit into the session store. The size estimate is width ×
                // height × 3 / 2; a 1024 × 1024 layer counts as 1,572,864.
                if (sessional)
                    SessionStore.Put("roads|" + key, new Dictionary<(int, int), Image>(direct),
                        direct.Values.Sum(i => (long)i.GetWidth() * i.GetHeight() * 3 / 2));
                return direct;
            }
        }

        // Concurrent maps, because the parallel bake writes to them from several threads.
        var outLayers = new ConcurrentDictionary<(int X, int Z), Image>();
        // keep collects each layer's final bytes for the cache write; it is filled only when a
        // cache exists.
        var keep = new ConcurrentDictionary<(int X, int Z), byte[]>();
        var raw = HashOn ? new ConcurrentDictionary<(int X, int Z), ulong>() : null;
        // A spatial index over pieces and triangles in 160-unit cells, shared by every chunk bake.
        var index = new RoadRaster.Index(flat, tris, 160f);
        // tRaster: rasterisation; tMips: mip generation; tComp: compression
        long tRaster = 0, tMips = 0, tComp = 0;
        double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;
        Parallel.ForEach(origins, o =>
        {
            long t0 = Stopwatch.GetTimestamp();
            byte[]? bytes = RoadRaster.Bake(flat, new(o.X * 5, o.Z * 5), size: 160f,
                RoadLayerResolution, i => roadTex?.GetValueOrDefault(i) ?? default,
                feather: 0.06f, tris: tris, index: index);
            long t1 = Stopwatch.GetTimestamp();
            // A roadless chunk gets no layer; only its raster time is counted.
            if (bytes is null) { Interlocked.Add(ref tRaster, t1 - t0); return; }
            // Hashes the raw RGBA before mipmaps and compression, for the raster hash in
            // TraceLayers.
            if (raw is not null) raw[o] = H64(bytes);
            var img = Image.CreateFromData(RoadLayerResolution, RoadLayerResolution,
                false, Image.Format.Rgba8, bytes);
            img.GenerateMipmaps();
            long t2 = Stopwatch.GetTimestamp();
            if (CompressRoadLayers) img.Compress(Image.CompressMode.S3Tc);
            else if (soft) img = SoftDxt5(img);
            long t3 = Stopwatch.GetTimestamp();
            if (cache is not null) keep[o] = img.GetData(); // includes the mip chain
            outLayers[o] = img;
            // The timings are summed with Interlocked because the bakes finish concurrently.
            Interlocked.Add(ref tRaster, t1 - t0);
            Interlocked.Add(ref tMips, t2 - t1);
            Interlocked.Add(ref tComp, t3 - t2);
        });
        // Copied into a plain dictionary for the caller and the stores.
        var made = new Dictionary<(int X, int Z), Image>(outLayers);
        if (TraceOn)
        {
            Trace($"road layers baked (cpu-ms: raster {Ms(tRaster):F0}, mips {Ms(tMips):F0}, compress {Ms(tComp):F0}; {origins.Count} chunks)");
            if (HashOn) TraceLayers("baked", origins, made, raw);
        }
        if (cache is not null && key is not null)
        {
            // Blobs follow origin order and skip roadless chunks. Each blob records the packed
            // origin, the final format and the bytes.
            var blobs = origins.Where(keep.ContainsKey).Select(o =>
                new BakeCache.Blob(((long)o.X) << 32 | (uint)o.Z,
                    (int)made[o].GetFormat(), keep[o])).ToList();
            // The cache write runs on a background thread without being awaited, so the build goes
            // on before the write finishes.
            Background(() => cache.Write("roads", key!, blobs));
        }
        // The store receives its own copy, so later changes to the returned dictionary don't reach
        // the stored map.
        if (sessional && key is not null)
            SessionStore.Put("roads|" + key, new Dictionary<(int, int), Image>(made),
                made.Values.Sum(i => (long)i.GetWidth() * i.GetHeight() * 3 / 2));
        return made;
    }

    /// <summary>
    /// Prints a fingerprint of the layers so bakes can be compared. Each hash folds in each
    /// origin's value in origin order as hash × constant XOR value, using 0 for a missing layer or
    /// raw hash.
    /// </summary>
    static void TraceLayers(string how, List<(int X, int Z)> origins,
        Dictionary<(int X, int Z), Image> layers,
        ConcurrentDictionary<(int X, int Z), ulong>? raw)
    {
        ulong hash = 0;
        ulong render = 0;
        foreach (var o in origins)
        {
            hash = hash * 1099511628211UL ^ (raw is null ? 0 : raw.GetValueOrDefault(o));
            render = render * 1099511628211UL ^ (layers.TryGetValue(o, out var i) ? H64(i.GetData()) : 0UL);
        }
        GD.Print($"road layers ({how}): {layers.Count}, raster hash {(raw is null ? "-" : hash.ToString("x16"))}, texture data hash {render:x16}");
    }

    /// <summary>
    /// Takes a 64 × 64 sample of the sky, sorts the pixels by linear luminance with
    /// 0.299/0.587/0.114 weights, and averages three bands: the darkest third as sky, the brightest
    /// 16 percent as cloud, and 50 to 70 percent as shade.
    /// </summary>
    static SkyPalette MeasureSky(Image img)
    {
        img = (Image)img.Duplicate(); // never resize the cached source texture in place
        // A compressed image is decompressed before it is resized.
        if (img.IsCompressed()) img.Decompress();
        img.Resize(64, 64, Image.Interpolation.Bilinear);
        var px = new List<(float Lum, Color C)>();
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                var c = img.GetPixel(x, y).SrgbToLinear();
                px.Add((0.299f * c.R + 0.587f * c.G + 0.114f * c.B, c));
            }
        px.Sort((a, b) => a.Lum.CompareTo(b.Lum));
        (float lum, Color colour) band(double from, double to)
        {
            // With 4096 pixels, band(0.84, 1.0) averages indices 3440 to 4095. b is at least a +
            // 1, so no band is empty and n is never zero.
            int a = (int)(px.Count * from), b = Math.Max(a + 1, (int)(px.Count * to));
            float l = 0, r = 0, g = 0, bl = 0;
            for (int i = a; i < b; i++) { l += px[i].Lum; r += px[i].C.R; g += px[i].C.G; bl += px[i].C.B; }
            int n = b - a;
            // Averages are taken in linear space and converted back to sRGB for the colour.
            return (l / n, new Color(r / n, g / n, bl / n, 1f).LinearToSrgb());
        }
        // The cloud luminance has a floor of sky + 0.05: a sky at 0.40 and clouds at 0.42 give a
        // cloud luminance of 0.45.
        var sky = band(0.0, 0.33);
        var cloud = band(0.84, 1.0);
        var shade = band(0.5, 0.7);
        // the floor keeps the cloud band brighter than the sky band
        return new(sky.colour, cloud.colour, shade.colour,
            sky.lum, MathF.Max(cloud.lum, sky.lum + 0.05f));
    }

    /// <summary>The mission's world settings.</summary>
    public WorldSettings? Settings { get; private set; }
    /// <summary>Lighting at the settings' hour (midday without settings).</summary>
    public LightPreset Light { get; private set; } = Lighting.ForHour(12);
    /// <summary>The 16 horizon panels as one texture array.</summary>
    public Texture2DArray? Horizon { get; private set; }
    /// <summary>The horizon panel images, kept for deferred builds.</summary>
    public Image[]? HorizonImages { get; private set; }
    /// <summary>The sun/moon sprite texture (null when it doesn't resolve).</summary>
    public Texture2D? Sprite { get; private set; }
    /// <summary>
    /// Messages collected during Build, such as a missing palette, missing horizon textures, the
    /// ground materials note and ground paint.
    /// </summary>
    public List<string> Notes { get; } = [];

    /// <summary>Defers the modern terrain work to <see cref="ModernSteps"/>.</summary>
    public bool DeferModern { get; set; }
    /// <summary>False while deferred modern terrain work is still pending.</summary>
    public bool ModernReady { get; private set; } = true;
    /// <summary>Starts the horizon terrain computation during the build.</summary>
    public bool EarlyHorizon { get; set; }
    /// <summary>The horizon terrain computation started by the build.</summary>
    public Task<HorizonTerrain>? HorizonBuild { get; private set; }

    /// <summary>Skips vehicle spawning.</summary>
    public bool SkipVehicles { get; set; }

    /// <summary>Called once the mission world has been loaded.</summary>
    public Action<MissionWorld>? WorldLoaded { get; set; }

    /// <summary>Holds material flushes for builds that run off the main thread.</summary>
    public bool OffMainThread { get; set; }
    /// <summary>Cancels the build at its next stage.</summary>
    public System.Threading.CancellationToken Cancel { get; set; }
    /// <summary>The built scene root.</summary>
    public Node3D? Root { get; private set; }
    /// <summary>Road sections over missing terrain on huge levels.</summary>
    public RoadNode? RoadsOffGround { get; private set; }

    /// <summary>Marks a build stage and honours cancellation.</summary>
    void Stage(string stage) { Trace(stage); Cancel.ThrowIfCancellationRequested(); }
    /// <summary>The last stage marked.</summary>
    public static string? LastStage { get; private set; }
    /// <summary>
    /// Static, so the last stage is shared by every builder in the process.
    /// </summary>
    /// <summary>The ground's height at game (x, z): the terrain node's, else the world's own.</summary>
    public float HeightAt(float x, float z) => Terrain?.HeightAt(x, z) ?? (float)World.BilinearHeight(x, z);

    /// <summary>
    /// LastStage and SwitchTimer are updated on every call; the print appears only with TraceOn.
    /// </summary>
    public static void Trace(string stage)
    {
        LastStage = stage;
        if (TraceOn) GD.Print($"build trace: {stage} @{TraceClock.ElapsedMilliseconds} ms");
        SwitchTimer.Mark(stage);
    }

    /// <summary>
    /// Builds the whole scene for one mission file and returns its root. Stage marks progress and
    /// throws when Cancel is signalled, so a cancelled build stops at the next stage boundary. The
    /// terrain node calls back into the local functions defined here (ModernFor, FaithfulFor,
    /// PrepareChunk), which capture this call's road layers, cavity images and materials.
    /// </summary>
    public Node3D Build(string msnPath)
    {
        Stage("build start");
        var asm = Assembler = new ModelAssembler(vfs);
        // The world loads first, and WorldLoaded runs right after, before any texture or material
        // is made.
        var world = World = new MissionWorld(vfs, asm, msnPath);
        WorldLoaded?.Invoke(world);
        bool huge = world.Terrain.Huge;
        // Huge levels are never deferred; their chunks are prepared lazily instead.
        bool deferred = DeferModern && !huge;
        string? terrain = world.Mission.TerrainName();
        // When the named terrain didn't load, the name of the file used instead is printed.
        if (terrain is not null && !Path.GetFileName(world.TerrainPath).Equals(terrain, StringComparison.OrdinalIgnoreCase))
            GD.Print($"terrain {terrain} not found: {Path.GetFileName(world.TerrainPath)} instead");
        if (world.Terrain.MissingTiles > 0)
            GD.Print($"terrain {Path.GetFileName(world.TerrainPath)}: {world.Terrain.MissingTiles} of {world.Terrain.TileCount} tiles missing, flat");

        Palette? palette = null;
        // Without the palette, ActPalette stays null and the texture factory receives a null
        // palette.
        if (world.PaletteName is { } pal && vfs.TryRead(pal) is { } raw) ActPalette = palette = new Palette(raw);
        else Notes.Add($"palette {world.PaletteName} not found");
        var resolver = Resolver = new TextureResolver(vfs);
        var textures = Textures = new TextureFactory(resolver, palette);
        var materials = Materials = new MaterialLibrary(textures) { HoldFlush = OffMainThread };
        var meshes = Meshes = new MeshBuilder(resolver, materials);
        // A new mission invalidates the previous car parts cache; CarParts makes a new one on
        // demand.
        _carParts = null; // the previous level's parts are gone

        var root = Root = new Node3D { Name = world.Mission.Name };

        // ground texture: the largest numbered variant of the mission's first ground map
        Texture2D? ground = null;
        var settingsEarly = WorldSettings.Read(world.Mission);
        // Ground candidates are .map references that are not zmap or nk_ maps and not the sky; the
        // first match wins.
        string? tp = world.WdefRefs.FirstOrDefault(r => r.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
            && !r.StartsWith("zmap", StringComparison.OrdinalIgnoreCase)
            && !r.StartsWith("nk_", StringComparison.OrdinalIgnoreCase)
            && !r.Equals(settingsEarly?.Sky, StringComparison.OrdinalIgnoreCase));
        // Tries the digits 1 to 9 at index 4 of the name. For abcd3xyz.map, the stems abcd1xyz.map
        // to abcd9xyz.map are looked up and the resolved variant with the most pixels is kept. The
        // length check keeps both substrings in range.
        if (tp is not null && tp.Length >= 8)
        {
            var best = Enumerable.Range(1, 9)
                .Select(i => tp.Substring(0, 4) + i + tp.Substring(5))
                .Select(s => resolver.FindByStem(s))
                .OfType<string>()
                .Select(m => (Name: m, Entry: textures.Get(m)))
                .Where(x => x.Entry is not null)
                .OrderByDescending(x => x.Entry!.Width * x.Entry.Height)
                .FirstOrDefault();
            // When no variant resolves, the default tuple has a null Entry and the ground stays
            // null.
            if (best.Entry is not null)
            {
                ground = best.Entry.Texture;
                GroundTexture = best.Name;
            }
        }
        Settings = WorldSettings.Read(world.Mission);
        // The hour comes from the I76_HOUR environment variable when it parses, otherwise from the
        // settings; without settings the light stays at midday.
        if (Settings is not null) Light = Lighting.ForHour(int.TryParse(System.Environment.GetEnvironmentVariable("I76_HOUR"), out var hr) ? hr : Settings.Hour);
        // Without a sky in the settings, the first .map reference other than the ground map and
        // zmap is used.
        SkyName = Settings?.Sky ?? world.WdefRefs.FirstOrDefault(r => r.EndsWith(".map") && r != tp && !r.StartsWith("zmap"));

        Image[]? panels = null;
        // The horizon list is read only when the settings name one.
        byte[]? horizonList = Settings?.Horizon is { Length: > 0 } ? vfs.TryRead(Settings.Horizon) : null;
        if (HorizonList.Parse(horizonList) is { } names)
        {
            var imgs = new Godot.Collections.Array<Image>();
            foreach (var n in names)
            {
                var m = resolver.FindByStem(n);
                // A single unresolved panel empties the list, so the count check below fails and a
                // note is added.
                if (m is null || textures.GetRgba(m) is not { } t) { imgs.Clear(); break; }
                var img = Image.CreateFromData(t.Width, t.Height, false, Image.Format.Rgba8, t.Rgba);
                // Later panels are resized to the first panel's size, because the layers of one
                // texture array share a size.
                if (imgs.Count > 0 && (img.GetWidth() != imgs[0].GetWidth() || img.GetHeight() != imgs[0].GetHeight()))
                    img.Resize(imgs[0].GetWidth(), imgs[0].GetHeight(), Image.Interpolation.Bilinear);
                img.GenerateMipmaps();
                imgs.Add(img);
            }
            // Exactly 16 panels are needed to build the array.
            if (imgs.Count == 16)
            {
                Horizon = new Texture2DArray();
                Horizon.CreateFromImages(imgs);
                // Keeps the image collection reachable until after CreateFromImages has run.
                GC.KeepAlive(imgs);
                // Deferred builds keep the images. Early horizon builds on normal levels get
                // duplicates for the background computation.
                if (deferred) HorizonImages = [.. imgs];
                else if (EarlyHorizon && !huge)
                {
                    // own copies: the horizon computation must not share the array's images
                    var own = new List<Image>();
                    foreach (Image i in imgs.Select(im => (Image)im.Duplicate())) own.Add(i);
                    panels = [.. own];
                }
            }
            else Notes.Add($"horizon {Settings?.Horizon}: textures missing");
        }
        // The sun or moon sprite named by the light preset, if it resolves.
        if (resolver.FindByStem(Light.Sprite) is { } sun && textures.Get(sun) is { } sunEntry)
            Sprite = sunEntry.Texture;

        // the sky texture drives the horizon colours and the average sky colour
        if (SkyName is { } skyName && resolver.FindByStem(skyName) is { } skyFile && textures.Get(skyFile) is { } skyEntry)
        {
            SkyTexture = skyEntry.Texture;
            var skyImg = skyEntry.Texture.GetImage();
            // MeasureSky works on its own duplicate; the image here is then shrunk to one pixel to
            // give the average.
            Palette = MeasureSky(skyImg);
            if (skyImg.IsCompressed()) skyImg.Decompress();
            skyImg.Resize(1, 1, Image.Interpolation.Lanczos);
            SkyAverage = skyImg.GetPixel(0, 0);
        }

        // The horizon terrain is computed on the thread pool only when EarlyHorizon is set and the
        // build is neither deferred nor huge.
        if (EarlyHorizon && !deferred && !huge)
        {
            // A brown fallback colour, used when there is no ground texture; otherwise the ground
            // shrunk to one pixel gives the colour.
            var groundColour = new Color(0.5f, 0.32f, 0.2f);
            var groundImg = ground?.GetImage();
            if (groundImg is not null)
            {
                if (groundImg.IsCompressed()) groundImg.Decompress();
                groundImg.Resize(1, 1, Image.Interpolation.Lanczos);
                groundColour = groundImg.GetPixel(0, 0);
            }
            var h = new HorizonTerrain { Name = "HorizonTerrain" };
            // The light preset is copied into a local for the task.
            var light = Light;
            HorizonBuild = Task.Run(() =>
            {
                // Without a full set of panels, the default profile is used.
                var profile = panels is not null ? HorizonTerrain.Measure(panels) : null;
                profile ??= HorizonTerrain.Default();
                h.ComputeCached(world, profile, light.Direction, groundColour);
                return h;
            });
        }

        Stage("ground, sky, horizon");
        // The faithful terrain material receives the light direction, ambient, fade constants and
        // the ground texture.
        TerrainMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/terrain_faithful.gdshader") };
        var ld = Light.Direction;
        TerrainMaterial.SetShaderParameter("light_game", new Vector3(ld.X, ld.Y, ld.Z));
        TerrainMaterial.SetShaderParameter("ambient",    Light.Ambient);
        TerrainMaterial.SetShaderParameter("fade_a",     Lighting.FadeA);
        TerrainMaterial.SetShaderParameter("fade_b",     Lighting.FadeB);
        if (ground is { })
            TerrainMaterial.SetShaderParameter("ground_tex", ground);

        // Road pieces are built along the bilinear terrain height; they drive the raster, the gap
        // fills and the road meshes.
        var pieces = RoadPieces = I76.Formats.Assembly.Roads.Build(world.Mission, world.BilinearHeight);
        var roadNames = I76.Formats.Assembly.Roads.TextureList(vfs.TryRead, world.Mission.Name);
        var flat = RoadRaster.Flatten(pieces);
        var roadTex = new Dictionary<int, RoadRaster.Tex>();
        ShaderMaterial? sharedModern = null;
        bool cavities = false;
        bool painted = false;
        Stage("roads flattened");
        // The origins of every terrain chunk; they key the road layers and cavity images.
        var origins = TerrainNode.ChunkOrigins(world.Terrain);

        // the terrain prepare and the material staging run while the roads are baked
        Task<TerrainNode.Prepared>? early = null;
        Task<bool>? stageFromCache = null;
        Task? stageMaterials = null;
        bool stagingMaterials = false;
        if (!deferred)
        {
            // Without deferral, the terrain prepare (all origins, or none on huge levels) and
            // cache staging start on the thread pool so they overlap the road bake.
            early = Task.Run(() => TerrainNode.Prepare(world, huge ? new() : origins));
            if (ground is not null && !TerrainMaterials.Ready)
            {
                stagingMaterials = true;
                stageFromCache = Task.Run(() => TerrainMaterials.StageFromCache());
            }
        }
        var bakeClock = Stopwatch.StartNew();

        // Resolves and remembers road texture i. An unresolved name is stored as null under its
        // index, so it is looked up only once.
        RoadRaster.Tex? RoadTexture(int i)
        {
            if (!roadTex.TryGetValue(i, out var tex))
                roadTex[i] = tex = (resolver.FindByStem(roadNames[i]) is { } file ? textures.GetRgba(file) : null)!;
            return tex;
        }

        Stage("road textures");
        for (int i = 0; i < roadNames.Length; i++) RoadTexture(i);
        Stage("road pieces");
        var (pieceTris, pieceTextures, owners) = RoadPieceTops(world, asm, resolver, textures);
        // Piece textures follow the road-name textures, as in RefreshPieceTops.
        for (int i = 0; i < pieceTextures.Count; i++) roadTex[roadNames.Length + i] = pieceTextures[i];
        for (int i = 0; i < pieceTris.Count; i++) pieceTris[i] = pieceTris[i] with { Texture = pieceTris[i].Texture + roadNames.Length };
        RoadNames = roadNames;
        RoadTextures = roadTex;
        RoadPieceTris = pieceTris;
        RoadPieceOwners = owners;
        // Blocks on the cache staging result. On a miss, the imported images are read here and
        // staged on the pool.
        if (stagingMaterials && !stageFromCache!.Result)
        {
            Image[]? imported = TerrainMaterials.ReadImported();
            stageMaterials = Task.Run(() => TerrainMaterials.Stage(imported));
        }
        // Fills cover the gaps between road segments, flattened into quads like the pieces.
        var fills = RoadRaster.Flatten(RoadGaps.Fill(I76.Formats.Assembly.Roads.Segments(world.Mission, world.BilinearHeight),
            flat, pieceTris, world.BilinearHeight));
        RoadFills = fills.Count;
        const float chunkSize = 160f;

        // True when a fill's bounds overlap the chunk's 160-unit square. Chunk (32, 0) spans game
        // X from 160 to 320.
        bool HasFill(int x0, int z0) => fills.Any(q => q.Max.X >= x0 * 5f && q.Max.Y >= z0 * 5f
            && q.Min.X < x0 * 5f + chunkSize && q.Min.Y < z0 * 5f + chunkSize);

        // chunks touched by fills also get a layer without them
        var origins97 = huge ? new List<(int, int)>() : origins.Where(o => HasFill(o.Item1, o.Item2)).ToList();
        Stage("road bake");
        // The main layers include the fills. On huge levels both maps stay empty and the bakes
        // happen per chunk.
        Dictionary<(int X, int Z), Image> layers = huge ? new() : BakeRoadLayers([.. flat, .. fills], pieceTris, roadTex, origins);
        // layers97 is baked without fills, only for chunks that fills touch; FaithfulLayer uses it
        // for those chunks.
        var layers97 = huge || origins97.Count == 0 ? new Dictionary<(int X, int Z), Image>() : BakeRoadLayers(flat, pieceTris, roadTex, origins97);
        // huge levels bake their layers lazily per chunk
        List<RoadRaster.FlatQuad> flatFilled = huge ? [.. flat, .. fills] : new List<RoadRaster.FlatQuad>();
        // Indices for the lazy per-chunk bakes. The plain index exists only when there are fills.
        var indexFilled = huge ? new RoadRaster.Index(flatFilled, pieceTris, chunkSize) : null;
        var indexPlain = huge && fills.Count > 0 ? new RoadRaster.Index(flat, pieceTris, chunkSize) : null;
        // For each chunk: the layer with fills, the layer without fills, and whether the fill-free
        // layer was attempted.
        var lazyRoad = new ConcurrentDictionary<(int X, int Z), (Image? Baked, Image? Half, bool HadHalf)>();
        Stage("road bake done");

        // Builds the shared modern material as steps (null means a frame, a Task means wait). It
        // picks the lot shader when the ground shows paint, applies noise and the staged
        // materials, and stages asphalt if needed. Last, it sets cavities, which decides whether
        // chunks get cavity images.
        IEnumerable<object> SharedModern()
        {
            GroundNoise.NoiseTexture();
            yield return null!;
            var groundImg = ground?.GetImage();
            var paint = groundImg is null ? null : GroundPaint.Find(groundImg);
            painted = paint is not null;
            sharedModern = new ShaderMaterial { Shader = GD.Load<Shader>(
                painted ? "res://Shaders/terrain_lot.gdshader" : "res://Shaders/terrain_modern.gdshader") };
            GroundNoise.ApplyNoise(sharedModern);
            if (ground is not null)
            {
                sharedModern.SetShaderParameter("ground_tex", ground);
                yield return null!;
                // The noise measurement on the ground image falls between two frame yields.
                var noise = GroundNoise.Measure(groundImg!, 40f);
                yield return null!;
                GroundNoise.Apply(sharedModern, noise);
                bool materialsApplied = TerrainMaterials.Apply(sharedModern);
                if (TerrainMaterials.Note is { } tmNote) Notes.Add(tmNote);
                if (materialsApplied) sharedModern.SetShaderParameter("cavity_texels", 35.0f);
                if (paint is not null)
                {
                    if (!TerrainMaterials.AsphaltReady)
                    {
                        Image[]? imported = TerrainMaterials.ReadImportedAsphalt();
                        Task stageAsphalt = Task.Run(() => TerrainMaterials.StageAsphalt(imported));
                        while (!stageAsphalt.IsCompleted) yield return stageAsphalt;
                    }
                    GroundPaint.Apply(sharedModern, paint, TerrainMaterials.CompleteAsphalt());
                    Notes.Add($"ground {GroundTexture}: painted ({paint.Coverage:P1} paint), drawn as asphalt");
                }
            }
            // Cavities need a ground texture, no paint and available terrain materials.
            cavities = ground is not null && !painted && TerrainMaterials.Get() is not null;
        }

        // Without deferral the same steps run at once: each yielded task is waited on, and null
        // steps pass.
        if (!deferred)
        {
            if (stagingMaterials)
            {
                // Cache staging already finished above; on a miss the imported staging is awaited
                // before Complete.
                if (!stageFromCache!.Result) stageMaterials!.Wait();
                TerrainMaterials.Complete();
            }
            foreach (object step in SharedModern())
                if (step is Task task) task.Wait();
            Stage("ground materials");
        }

        var layerTex = new Dictionary<(int X, int Z), ImageTexture>();
        var layer97Tex = new Dictionary<(int X, int Z), ImageTexture>();
        var cavityImages = new Dictionary<(int X, int Z), Image>();
        StringName[]? modernParams = null;
        StringName[]? faithfulParams = null;
        // Immediate builds on normal levels compute every chunk's cavity image up front, in
        // parallel.
        if (!deferred && cavities && !huge)
            Parallel.ForEach(origins, o =>
            {
                Image img = TerrainMaterials.Cavity(world, o.Item1, o.Item2);
                lock (cavityImages) cavityImages[o] = img;
            });

        // Turns a chunk's baked layer into a texture, caches it, and counts it in RoadChunks. Huge
        // levels read the lazily baked entry instead of the precomputed map.
        ImageTexture? RoadLayer(int x0, int z0)
        {
            if (layerTex.TryGetValue((x0, z0), out var cached)) return cached;
            Image? img;
            if (huge)
            {
                if (!lazyRoad.TryGetValue((x0, z0), out var lazy) || (img = lazy.Baked) is null) return null;
            }
            else if (!layers.TryGetValue((x0, z0), out img)) return null;
            RoadChunks++;
            return layerTex[(x0, z0)] = ImageTexture.CreateFromImage(img);
        }

        // On huge levels this consumes the chunk's entry: the cached texture and the lazy entry
        // are removed. A chunk with a fill-free bake returns that bake or null; otherwise it
        // returns the filled layer. After this, RoadLayer gives null for that chunk.
        ImageTexture? FaithfulLayer(int x0, int z0)
        {
            if (huge)
            {
                var layer = RoadLayer(x0, z0);
                layerTex.Remove((x0, z0));
                if (!lazyRoad.TryRemove((x0, z0), out var lazy)) return layer;
                if (lazy.HadHalf) return lazy.Half is { } half ? ImageTexture.CreateFromImage(half) : null;
                return layer;
            }
            // On normal levels, chunks without fills share the main layer. Fill chunks get the
            // layers97 texture, cached, or null when there is none.
            if (!origins97.Contains((x0, z0))) return RoadLayer(x0, z0);
            if (!layer97Tex.TryGetValue((x0, z0), out var tex))
                layer97Tex[(x0, z0)] = tex = (layers97.TryGetValue((x0, z0), out var img) ? ImageTexture.CreateFromImage(img) : null)!;
            return tex;
        }

        // Chunks with no road and no cavities share the one modern material; others get a copy
        // with their road layer and cavity texture.
        Material ModernFor(int x0, int z0)
        {
            var layer = RoadLayer(x0, z0);
            if (layer is null && !cavities) return sharedModern!;
            var m = Copy(sharedModern!, ref modernParams);
            if (layer is not null) { m.SetShaderParameter("road_layer", layer); m.SetShaderParameter("has_road", true); }
            if (cavities)
            {
                Image? cavity;
                lock (cavityImages)
                {
                    // Huge levels remove the image from the map as it is used; other levels leave
                    // it there.
                    if (huge) cavityImages.Remove((x0, z0), out cavity);
                    else cavity = cavityImages.GetValueOrDefault((x0, z0));
                }
                // Falls back to computing the cavity image now when none was prepared.
                m.SetShaderParameter("cavity_tex", ImageTexture.CreateFromImage(cavity ?? TerrainMaterials.Cavity(world, x0, z0)));
                m.SetShaderParameter("chunk_origin", new Vector2(x0, z0));
                m.SetShaderParameter("has_cavity", true);
            }
            return m;
        }

        // Chunks without a faithful layer share TerrainMaterial; others get a copy with the road
        // layer and the road light.
        Material FaithfulFor(int x0, int z0)
        {
            var layer = FaithfulLayer(x0, z0);
            if (layer is null) return TerrainMaterial;
            var m = Copy(TerrainMaterial, ref faithfulParams);
            m.SetShaderParameter("road_layer", layer);
            m.SetShaderParameter("has_road", true);
            m.SetShaderParameter("road_light_y", Light.Direction.Y * Light.Intensity);
            return m;
        }

        // Lazy per-chunk work for huge levels: the cavity image, the layer with fills, and a
        // fill-free layer when fills touch the chunk. An entry is recorded only when a layer
        // exists or a fill-free bake was attempted.
        void PrepareChunk(int x0, int z0)
        {
            if (cavities)
            {
                Image cavity = TerrainMaterials.Cavity(world, x0, z0);
                lock (cavityImages) cavityImages[(x0, z0)] = cavity;
            }
            var baked = BakeChunkLayer(flatFilled, pieceTris, indexFilled!, roadTex, x0, z0);
            bool hasHalf = indexPlain is not null && HasFill(x0, z0);
            var half = hasHalf ? BakeChunkLayer(flat, pieceTris, indexPlain!, roadTex, x0, z0) : null;
            if (baked is not null || hasHalf) lazyRoad[(x0, z0)] = (baked, half, hasHalf);
            if (baked is not null && System.Environment.GetEnvironmentVariable("I76_STREAM_DEBUG") == "1")
                Console.Error.WriteLine($"stream: road layer at chunk {x0},{z0} (game {x0 * 5},{z0 * 5})");
        }

        // Game units convert to terrain cells by × 0.2, floored: x = 12.5 gives cell 2 and x =
        // -0.1 gives cell -1.
        bool OffGround(double x, double z) =>
            !world.Terrain.Sample((int)Math.Floor(x * 0.2), (int)Math.Floor(z * 0.2)).HasValue;

        Terrain = new TerrainNode { Name = "Terrain", FaithfulMaterial = TerrainMaterial,
            ModernFor = ModernFor, FaithfulFor = FaithfulFor, Deferred = deferred, Early = early };
        // Only huge levels hand the terrain node the lazy per-chunk preparation.
        if (huge)
            Terrain.PrepareChunk = PrepareChunk;
        if (deferred)
        {
            // ModernReady stays false until the deferred steps have all run.
            ModernReady = false;
            // cavities is read through a function, so the value SharedModern sets during the steps
            // is seen after them.
            _modernSteps = () => ModernStepsFor(world, ground, SharedModern, () => cavities, cavityImages);
        }
        Stage("terrain build");
        Terrain.Build(world);
        if (SwitchTimer.On)
            GD.Print($"switch: terrain content {world.Terrain.ContentHash():x16}");
        Stage("terrain built");
        root.AddChild(Terrain);
        // The outside terrain is built unless the I76_OUTSIDE_CHUNKS environment variable is 0.
        if (world.Outside is not null && System.Environment.GetEnvironmentVariable("I76_OUTSIDE_CHUNKS") != "0")
        {
            OutsideNode = new OutsideTerrain { Name = "OutsideTerrain" };
            OutsideNode.Setup(world, TerrainMaterial);
            root.AddChild(OutsideNode);
        }

        RoadBakeMs = bakeClock.ElapsedMilliseconds;
        // The road meshes start hidden and take their light from the preset.
        Roads = new RoadNode { Name = "Roads", Visible = false, LightY = Light.Direction.Y * Light.Intensity, Ambient = Light.Ambient };
        Stage("roads build");
        Roads.Build(pieces, roadNames, resolver, textures);
        root.AddChild(Roads);
        if (huge)
        {
            // road sections whose midpoint lies over missing terrain
            RoadsOffGround = new RoadNode { Name = "RoadsOffGround", LightY = Roads.LightY, Ambient = Roads.Ambient };
            // Keeps segment j of a piece when the average of its four corner points lies over
            // missing terrain.
            RoadsOffGround.Build(pieces, roadNames, resolver, textures, (piece, j) =>
            {
                var (a, b) = (piece.Points[j], piece.Points[j + 1]);
                var mid = (a.Left + a.Right + b.Left + b.Right) * 0.25f;
                return OffGround(mid.X, mid.Z);
            });
            // The node is added only when it has quads; otherwise it is freed and the property set
            // to null.
            if (RoadsOffGround.Quads > 0) root.AddChild(RoadsOffGround);
            else { RoadsOffGround.Free(); RoadsOffGround = null; }
        }

        Scenery = new ScenerySpawner { Name = "Placements", Night = !Light.IsDay };
        Stage("scenery spawn");
        // Vehicles are skipped when SkipVehicles is set.
        Scenery.Spawn(world, asm, meshes, SkipVehicles);
        root.AddChild(Scenery);

        Stage("done");
        return root;
    }

    /// <summary>
    /// Makes an independent material with the same shader, render priority and next pass, copying
    /// every uniform that isn't nil. The uniform name list is read once per shader and cached
    /// through the ref argument; each caller keeps its own.
    /// </summary>
    static ShaderMaterial Copy(ShaderMaterial shared, ref StringName[]? names)
    {
        StringName[] param = names ??= [.. RenderingServer.GetShaderParameterList(
            shared.Shader.GetRid()).Select(u => (StringName)(string)u["name"])];
        var m = new ShaderMaterial { Shader = shared.Shader,
            RenderPriority = shared.RenderPriority, NextPass = shared.NextPass };
        foreach (var n in param)
        {
            var v = shared.GetShaderParameter(n);
            // Nil uniforms are left unset on the copy.
            if (v.VariantType != Variant.Type.Nil)
                m.SetShaderParameter(n, v);
        }
        return m;
    }

    /// <summary>
    /// The first 8 bytes of the SHA-256 digest, read as a little-endian ulong.
    /// </summary>
    static ulong H64(byte[] d) => BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(d));
}
