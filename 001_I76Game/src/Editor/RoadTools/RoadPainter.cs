using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Game.World;
using Godot;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;

namespace I76.Game.Editor.RoadTools;

/// <summary>
/// The mission builder's road preview. The road appears where a road really
/// is: a road move rasterises the AFFECTED chunks' paintboxes on a worker
/// and swaps the layer's image in place, so every chunk's splat survives and
/// the chunk keeps its place in the scene.
/// </summary>
public sealed class RoadPainter
{
    private const int Res = 1024;

    private readonly MissionBuilder _builder;
    private Vector4? _wanted;
    private Task<Dictionary<(int, int), (Image, Image)>> _job;
    private Stopwatch _clock;

    public RoadPainter(MissionBuilder builder) { _builder = builder; }

    /// <summary>A repaint is running or waiting to start.</summary>
    public bool Busy => _job != null || _wanted != null;

    public int LastChunks { get; private set; }
    public double LastMs { get; private set; }

    /// <summary>The union of what recent moves touched. Repaint one frame
    /// later, so a drag that releases this frame does not pay per jiggle.</summary>
    public void Request(Vector4 bounds)
    {
        // An inverted box (max X below min X) means nothing was touched and is ignored.
        if (bounds.Z < bounds.X) return;
        // Bounds accumulate across calls until a job can start, so rapid edits collapse into one
        // repaint.
        _wanted = _wanted is { } w ? RoadStore.Merge(w, bounds) : bounds;
    }

    /// <summary>Once a frame: deliver a finished repaint (on the main thread,
    /// the only place chunks may be touched), then start the wanted one.</summary>
    public void Pump()
    {
        // Results are applied here on the main thread; the worker only builds Images and never
        // touches scene nodes.
        if (_job is { IsCompleted: true } done)
        {
            _job = null;
            if (done.IsFaulted) GD.PrintErr($"road repaint: {done.Exception?.GetBaseException()}");
            else Apply(done.Result);
        }
        // At most one job runs at a time; requests made during a job wait and start on a later
        // frame.
        if (_job == null && _wanted is { } w)
        { _wanted = null; Start(w); }
    }

    private void Start(Vector4 w)
    {
        var world = _builder.World;
        var texs = _builder.RoadTextures;
        if (texs == null || _builder.RoadPieceTris is not { } pieceTris) return;
        // Chunk origins are in samples; five units per sample and 160-unit chunks, with a 12-unit
        // margin so road edges just past a chunk border still repaint it.
        const float spacing = 5f, chunk = 160f, margin = 12f;
        var origins = TerrainNode.ChunkOrigins(world.Terrain).Where(o =>
            o.X0 * spacing < w.Z + margin && o.X0 * spacing + chunk > w.X - margin &&
            o.Z0 * spacing < w.W + margin && o.Z0 * spacing + chunk > w.Y - margin).ToList();
        if (origins.Count == 0) return;
        _clock = Stopwatch.StartNew();
        // Immutable inputs for the worker; the pool holds DATA only (no Godot).
        var tri = pieceTris.ToList();
        _job = Task.Run(() =>
        {
            // Two-scale blend corner fills (RoadGaps), recomputed here off the
            // main thread.
            var pieces = Roads.Segments(world.Mission, world.BilinearHeight);
            var built = Roads.Build(world.Mission, world.BilinearHeight);
            var flat = RoadRaster.Flatten(built);
            var fills = RoadRaster.Flatten(RoadGaps.Fill(pieces, flat, tri, world.BilinearHeight));
            // The modern look paints the road quads and the gap fills; the
            // faithful bake, where it differs, paints the road quads alone.
            var modernQuads = flat.Concat(fills).ToList();
            var result = new ConcurrentDictionary<(int, int), (Image, Image)>();
            // Each bake set is indexed once for all chunks.
            var indexModern = new RoadRaster.Index(modernQuads, tri, chunk);
            var indexFaithful = new RoadRaster.Index(flat, tri, chunk);
            Parallel.ForEach(origins, o =>
            {
                var origin = new Vector2(o.X0 * spacing, o.Z0 * spacing);
                Image Bake(IReadOnlyList<RoadRaster.FlatQuad> q, RoadRaster.Index ix)
                {
                    var px = RoadRaster.Bake(q, origin, chunk, Res,
                        i => texs.GetValueOrDefault(i), 0.06f, tri, ix);
                    // A null bake leaves the chunk without a road layer image.
                    if (px == null) return null;
                    var img = Image.CreateFromData(Res, Res, false, Image.Format.Rgba8, px);
                    img.GenerateMipmaps();
                    return img;
                }
                var modern = Bake(modernQuads, indexModern);
                // Only chunks overlapped by a gap fill need a separate faithful bake; elsewhere
                // both looks share one image.
                bool faithful = fills.Any(f => f.Max.X >= origin.X && f.Max.Y >= origin.Y &&
                    f.Min.X < origin.X + chunk && f.Min.Y < origin.Y + chunk);
                result[(o.X0, o.Z0)] = (modern, faithful ? Bake(flat, indexFaithful) : modern);
            });
            return result.ToDictionary(p => p.Key, p => p.Value);
        });
    }

    private void Apply(Dictionary<(int X, int Z), (Image Modern, Image Faithful)> layers)
    {
        var terrain = _builder.Terrain;
        float sun = _builder.Light.Direction.Y * _builder.Light.Intensity;
        foreach (var ((ox, oz), (img, faithful)) in layers)
        {
            var t = img == null ? null : ImageTexture.CreateFromImage(img);
            // When both looks share one Image, one texture is uploaded and used for both.
            var f = faithful == null ? null : ReferenceEquals(faithful, img)
                ? t : ImageTexture.CreateFromImage(faithful);
            terrain.SetRoadLayer(ox, oz, t, f, sun);
            GC.KeepAlive(faithful);
        }
        LastChunks = layers.Count;
        // Time runs from job start to delivery, including any frames spent waiting in Pump.
        LastMs = _clock?.Elapsed.TotalMilliseconds ?? 0;
        GD.Print($"roads: {layers.Count} chunks painted anew in {LastMs:0} ms");
    }
}
