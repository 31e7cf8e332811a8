using System.Collections.Concurrent;
using System.Numerics;
using I76.Formats.Mission;

namespace I76.Formats.Assembly;

/// <summary>
/// The street as many small <see cref="TerrainSurface"/>s (each <see cref="Block"/> cells plus the
/// pins near it) made on demand and kept under an LRU cap — a city is one multi-thousand-inch grid,
/// and the tree and its arrays scale with the area, not the detail. A missed block is remade on
/// demand. Must be <see cref="Ready"/> before the sim calls it; the <c>For</c> inside the query is
/// then a hit.
/// </summary>
public sealed class BlockedSurface : ITerrainSurface
{
    /// <summary>
    /// Each block covers Block×Block scene cells and is built Halo cells wider on every side, so
    /// block 1 spans cells 208..560 in each axis.
    /// </summary>
    public const int Block = 256, Halo = 48;
    private readonly TerrainTiles _tiles;
    private readonly int _maxBlocks;
    private readonly IReadOnlyList<GroundBox>? _pins;
    private readonly ConcurrentDictionary<(int,int),Lazy<TerrainSurface>> _blocks = new();
    private readonly object _trim = new();
    private readonly ConcurrentDictionary<(int,int),long> _used = new();
    private readonly ConcurrentDictionary<(int,int),Task> _making = new();
    private long _tick;
    /// <summary>
    /// Per-thread cache of the last block served; Who guards against another BlockedSurface on the
    /// same thread reusing it.
    /// </summary>
    [ThreadStatic] private static (BlockedSurface Who, int Bx, int Bz, TerrainSurface S) _last;

    public BlockedSurface(TerrainTiles tiles, int maxBlocks = 48, IReadOnlyList<GroundBox>? pins = null)
    { _tiles = tiles; _maxBlocks = maxBlocks; _pins = pins; }

    public int BlockCount => _blocks.Count;

    private TerrainSurface For(double fx, double fz)
    {
        // Math.Floor keeps negative coordinates in the right block: fx = -1 gives block -1, where
        // a plain cast would give 0.
        int bx = (int)Math.Floor(fx / Block), bz = (int)Math.Floor(fz / Block);
        if (_last is { Who: var w, Bx: var lx, Bz: var lz, S: var ls } && w == this && lx == bx && lz == bz) return ls;
        var key = (bx, bz);
        // The Lazy makes concurrent misses on one key build a single TerrainSurface, since
        // GetOrAdd can run its factory more than once.
        var s = _blocks.GetOrAdd(key, k => new Lazy<TerrainSurface>(() => new TerrainSurface(
            _tiles, (k.Item1 * Block - Halo, k.Item2 * Block - Halo, Block + 2 * Halo, Block + 2 * Halo), _pins))).Value;
        // A global increasing tick serves as the LRU stamp; Trim evicts the lowest stamps first.
        _used[key] = Interlocked.Increment(ref _tick);
        if (_blocks.Count > _maxBlocks) Trim();
        _last = (this, bx, bz, s);
        return s;
    }

    /// <summary>Build the block that holds scene cell <c>(sx,sz)</c> on a pool thread and return when
    /// it is in; the sim calls the surface on the tick thread, so the load draw goes here first
    /// (single-flight) and the tick's <c>For</c> is then a hit. A block already in just continues.</summary>
    public Task Ready(int sx, int sz)
    {
        // Uses the same floor division as For, so the key matches the block For will fill.
        var key = ((int)Math.Floor(sx / (double)Block), (int)Math.Floor(sz / (double)Block));
        // Only a fully built block counts as in; a Lazy still being built falls through to the
        // shared task.
        if (_blocks.TryGetValue(key, out var l) && l.IsValueCreated) return Task.CompletedTask;
        // GetOrAdd on _making makes concurrent calls for one block share one task; the task
        // removes itself once For returns.
        return _making.GetOrAdd(key, k0 => Task.Run(() => { For(sx, sz); _making.TryRemove(key, out _); }));
    }

    private void Trim()
    {
        lock (_trim)
        {
            // Rechecked under the lock, because another thread may already have trimmed after this
            // caller saw the count over the cap.
            if (_blocks.Count <= _maxBlocks) return;
            // Trims down to three quarters of the cap rather than to the cap, so each Trim frees
            // room for several misses: with 48 and 49 blocks it drops the 13 oldest.
            foreach (var k in _used.OrderBy(u => u.Value).Take(_blocks.Count - _maxBlocks * 3 / 4).Select(u => u.Key).ToList())
            { _blocks.TryRemove(k, out _); _used.TryRemove(k, out _); }
        }
    }

    public Vector3 Point(double fx, double fz, out double shadeY) => For(fx, fz).Point(fx, fz, out shadeY);
    public double Bilinear(double fx, double fz) => For(fx, fz).Bilinear(fx, fz);
    public Vector3 BroadNormal(double fx, double fz) => For(fx, fz).BroadNormal(fx, fz);
    public bool Open(int sx, int sz) => For(sx, sz).Open(sx, sz);
    public (float Min, float Max) HeightRange(int sx, int sz, int size) => For(sx, sz).HeightRange(sx, sz, size);
}
