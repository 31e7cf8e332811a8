using System.Collections.Concurrent;

namespace I76.Formats.Vfs;

/// <summary>
/// Structured-value cache for the duration of ONE server session - the addon ZIP and its shared
/// maps/models tree: every NEW request otherwise re-walks and re-decodes all 3.4K maps and
/// 2.7K models from scratch, for an answer provably identical to the previous minute's. This is NOT
/// byte-level ZFS article caching (never cache a ZFS instance's bytes); it caches
/// PARSED, game-shaped structures (MAP1999, OverlayMap, *_3DTG) keyed by the same file path one tool
/// invocation would use. Per-request changeables (per-addon files, viewer args, fresh timestamps) are
/// never offered to this store - its key space is exactly the shared tree's stems plus the fixed core.
///
/// Inert outside an active session: the batch CLI runs stay byte-identical to before (the property the
/// gates pin), because Get always misses and Put always returns without storing.
/// Cap and evict: past <see cref="Budget"/> the whole cache clears (the original stack budget), which
/// bounds RSS at 512 MB plus one request's working set - the install's process was at 3.4 GB with no
/// ceiling.
/// </summary>
public static class SessionStore
{
    /// <summary>Outstanding-bytes ceiling before the cache flushes wholesale (the original 512 MB).</summary>
    public const long Budget = 512L * 1024 * 1024;

    /// <summary>
    /// Keys ignore case, so two paths that differ only in case share one entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, object?> Items = new(StringComparer.OrdinalIgnoreCase);
    static long _bytes;
    /// <summary>
    /// Volatile so that TryGet, Put and GetOrAdd on other threads see Begin and End without a lock.
    /// </summary>
    static volatile bool _on;

    /// <summary>True between <see cref="Begin"/> and <see cref="End"/> (the MCP server's tool-call scope).</summary>
    public static bool Active => _on;

    /// <summary>Outstanding cached bytes (heuristic, for diagnostics.loaders).</summary>
    public static long Bytes => Interlocked.Read(ref _bytes);

    /// <summary>Cached entries (heuristic, for diagnostics.loaders).</summary>
    public static int Count => Items.Count;

    /// <summary>
    /// Start a session: clears and activates. The caller (the MCP server) holds its request lock across
    /// the whole session, so nothing else can observe or populate the store meanwhile. Nesting is not
    /// supported and never needed: diagnostic.export re-enters viewer code directly, never via tool calls.
    /// </summary>
    public static void Begin() { Clear(); _on = true; }

    /// <summary>End the session: clears and deactivates so the next reader/run starts cold.</summary>
    public static void End() { _on = false; Clear(); }

    /// <summary>Drop every cached value (the Budget valve calls this; sessions call it when they end).</summary>
    public static void Clear()
    {
        // Clearing items and resetting the byte count are two separate steps; a concurrent Put can
        // land between them and its bytes are not counted.
        Items.Clear();
        Interlocked.Exchange(ref _bytes, 0);
    }

    /// <summary>A cached value, or null - including when no session is active: callers MUST treat null
    /// as "read it yourself" and fall back to their original path.</summary>
    public static T? TryGet<T>(string key) where T : class => _on && Items.TryGetValue(key, out var v) ? v as T : null;

    /// <summary>
    /// Cache <paramref name="value"/> (<paramref name="size"/>: an estimate of its bytes for budgeting,
    /// and possibly 0 for declared structures - see <see cref="GetOrAdd"/>).
    /// </summary>
    public static void Put(string key, object value, long size)
    {
        // Outside a session nothing is stored and no bytes are counted.
        if (!_on) return;
        // Each entry is charged 64 bytes of overhead on top of its estimate; past the budget
        // everything is dropped and this value is then stored alone. The overflowing amount stays
        // in the total, so the next Put can clear again.
        if (Interlocked.Add(ref _bytes, size + 64) > Budget) Clear();
        Items[key] = value;
    }

    /// <summary>
    /// The common shape: TryGet, else build, size and park. When the store is inert the builder's
    /// result is returned with NO size call and NO cache traffic - not even a byte declaration.
    /// </summary>
    public static T GetOrAdd<T>(string key, Func<T> make, Func<T, long> size) where T : class
    {
        if (!_on) return make();
        // The cast throws if the same key was stored earlier under a different type; TryGet
        // returns null in that case.
        if (Items.TryGetValue(key, out var v)) return (T)v!;
        var built = make();
        // The size is estimated only once make has succeeded; if make throws, nothing is counted
        // or stored.
        if (Interlocked.Add(ref _bytes, size(built) + 64) > Budget) Clear();
        // Two callers racing on the same key both build, and the last write wins; the first one's
        // bytes stay counted.
        Items[key] = built;
        return built;
    }
}
