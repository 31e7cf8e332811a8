namespace I76.Editor.Geo;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 2D + 3D geo data with a local cache.
///
/// Terrain: AWS's public Terrarium elevation tiles, unauthenticated.
///
/// Roads: Overpass. Each server is first probed with a /status call
/// (<see cref="StatusWait"/>, ten seconds by default). Servers that answer are
/// queried first; those that do not are queried after the rest. Rounds over all
/// servers are spaced increasingly longer apart.
///
/// Results are cached on disk, so editing the conversion never spends the
/// servers' quota again.
/// </summary>
public sealed partial class GeoFetch
{
    /// <summary>Where the Terrarium tiles are served; I26_GEO_ELEVATION_URL names another host.</summary>
    public static string ElevationBase =>
        Environment.GetEnvironmentVariable("I26_GEO_ELEVATION_URL") is { Length: > 0 } env
            ? env.TrimEnd('/') : "https://s3.amazonaws.com/elevation-tiles-prod";

    /// <summary>Terrarium tile address, formatted with zoom, x and y.</summary>
    public static string TileUrl => ElevationBase + "/terrarium/{0}/{1}/{2}.png";

    private readonly HttpClient _http;

    /// <summary>Disk cache of downloads, under $XDG_CACHE_HOME/i26-geo
    /// (or ~/.cache/i26-geo) unless given.</summary>
    public string CacheDir { get; }

    /// <summary>Bytes downloaded, cache hits excluded.</summary>
    public long Downloaded { get; private set; }

    public int TilesDownloaded { get; private set; }

    public Action<string>? Log { get; set; }

    /// <summary>Called once per tile with (fetched, total) while a map's
    /// terrain tiles come down, so the command line can say so.</summary>
    public Action<int, int>? TileProgress { get; set; }

    /// <summary>Cancellation for downloads and waits.</summary>
    public CancellationToken Cancel { get; set; }

    private readonly HashSet<string> _silent = [];

    /// <summary>How many rounds the road search makes over all servers.</summary>
    public int OverpassRounds { get; set; } = 5;

    /// <summary>How long a server gets to say whether it feels like answering.</summary>
    public TimeSpan StatusWait { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Called before each pause between rounds, with (round, seconds),
    /// so the command line can say why it has gone quiet.</summary>
    public Action<int, int>? OverpassWait { get; set; }

    /// <summary>Each server across every round, so the command line can say which is being asked.</summary>
    public Action<string, int>? OverpassTrying { get; set; }

    /// <summary>Public Overpass endpoints, in the order they are asked; I26_GEO_OVERPASS_URL names
    /// the one server to ask instead (its base address, without /api/interpreter).</summary>
    public static string[] OverpassServers =>
        Environment.GetEnvironmentVariable("I26_GEO_OVERPASS_URL") is { Length: > 0 } env
            ? [env.TrimEnd('/') + "/api/interpreter"] : PublicOverpassServers;

    private static readonly string[] PublicOverpassServers =
    [
        "https://overpass.openstreetmap.fr/api/interpreter",
        "https://overpass-api.de/api/interpreter",
        "https://z.overpass-api.de/api/interpreter",
        "https://lz4.overpass-api.de/api/interpreter",
        "https://overpass.kumi.systems/api/interpreter",
        "https://overpass.private.coffee/api/interpreter"
    ];

    public GeoFetch(string? cacheDir = null, HttpClient? http = null)
    {
        CacheDir = cacheDir ?? Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } x
                ? x
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"),
            "i26-geo");
        // A 150-second timeout, longer than the query's own [timeout:90], so the server's limit is
        // reached first.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        // A supplied client's user agent is kept; one is added only if it has none.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("i26-geomap/1.0 (+https://geomap.example)");
    }

    /// <summary>
    /// Terrain covering the box, at zoom 14 by default, decoded tile by tile.
    /// </summary>
    public TerrariumMosaic Terrain(double latSouth, double lonWest, double latNorth, double lonEast,
        int zoom = 14)
    {
        // Zoom 14 with a third argument of 3; the tile range spans x0..x0+nx-1 and y0..y0+ny-1,
        // and every tile in it is fetched before the mosaic is built.
        var (x0, y0, nx, ny) = TerrariumMosaic.TilesFor(latSouth, lonWest, latNorth, lonEast, zoom, 3);
        Log?.Invoke($"terrain tiles: {nx} x {ny} at zoom {zoom}");
        // Decoded tiles are held in memory for the lifetime of the mosaic; its lookup closes over
        // this dictionary and throws for any tile outside the fetched range.
        var tiles = new Dictionary<(int tx, int ty), float[]>();
        int fetched = 0;
        for (int ty = y0; ty < y0 + ny; ty++)
        {
            for (int tx = x0; tx < x0 + nx; tx++)
            {
                // Checked once per tile, so a cancel takes effect between downloads rather than
                // only at the end.
                Cancel.ThrowIfCancellationRequested();
                tiles[(tx, ty)] = TerrariumMosaic.DecodePng(Tile(zoom, tx, ty));
                // Reports a running count, so the last call is (nx*ny, nx*ny).
                TileProgress?.Invoke(++fetched, nx * ny);
            }
        }
        return new TerrariumMosaic(zoom, x0, y0, nx, ny, (x, y) => tiles[(x, y)]);
    }

    /// <summary>Raw tile bytes, disk-cached under terrarium/z/x/y.png.</summary>
    public byte[] Tile(int zoom, int x, int y)
    {
        // Cache path mirrors the URL's z/x/y, so a file present here is reused without any
        // freshness check.
        var path = Path.Combine(CacheDir, "terrarium", zoom.ToString(), x.ToString(), $"{y}.png");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var bytes = Get(string.Format(TileUrl, zoom, x, y));
        // The directory is created only after a successful download, so a failed Get leaves no
        // empty folders or partial file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // Counted only on a real download; a cache hit returns earlier and adds nothing.
        Downloaded += bytes.Length;
        TilesDownloaded++;
        return bytes;
    }

    /// <summary>Overpass query for every highway way in the box, with geometry and tags.</summary>
    public static string HighwayQuery(double latSouth, double lonWest, double latNorth, double lonEast) =>
        FormattableString.Invariant(
            $"[out:json][timeout:90];way[\"highway\"]({latSouth:0.######},{lonWest:0.######},{latNorth:0.######},{lonEast:0.######});out geom tags;");

    private void Pause(TimeSpan t)
    {
        // WaitOne returns true only when cancellation fires, so a full pause returns normally and
        // a cancelled one throws.
        if (Cancel.WaitHandle.WaitOne(t)) Cancel.ThrowIfCancellationRequested();
    }

    /// <summary>Road ways via Overpass, disk-cached and tried across every server
    /// for several rounds, each spaced longer than the last. A server whose status
    /// page does not answer is asked after the others in its round.
    /// </summary>
    public string Overpass(string query)
    {
        // Cache key is the first 16 hex digits of the query's SHA-1, so the same query text, byte
        // for byte, always hits the same file.
        string cacheName = Convert.ToHexString(
            SHA1.HashData(Encoding.UTF8.GetBytes(query))).ToLowerInvariant()[..16] + ".json";
        string path = Path.Combine(CacheDir, "overpass", cacheName);
        // A cached answer returns before any server is probed, so a repeat costs no quota.
        if (File.Exists(path)) return File.ReadAllText(path);

        // Holds the most recent failure, which ends up in the final error message.
        string last = "no answer";
        bool timedOut = false;
        for (int attempt = 0; attempt < OverpassRounds; attempt++)
        {
            var deferred = new List<string>();
            foreach (string server in OverpassServers)
            {
                // Servers in _silent are skipped in every round and in the deferred pass.
                if (_silent.Contains(server)) continue;
                // A server whose status page answers is asked now; one that does
                // not is deferred, not dropped, and asked after the rest.
                if (!Answers(server)) { deferred.Add(server); continue; }
                string? hit = Try(server, query, cacheName, path, ref last, ref timedOut);
                if (hit is not null) return hit;
            }

            foreach (string server in deferred)
            {
                if (_silent.Contains(server)) continue;
                string? hit = Try(server, query, cacheName, path, ref last, ref timedOut);
                if (hit is not null) return hit;
            }

            // No pause after the last round. Pauses grow linearly: with 5 rounds they are 5, 10,
            // 15 and 20 seconds.
            if (attempt + 1 < OverpassRounds)
            {
                OverpassWait?.Invoke(attempt + 1, 5 * (attempt + 1));
                Pause(TimeSpan.FromSeconds(5 * (attempt + 1)));
            }
        }

        // Only when every server is silent is the last error replaced by this summary.
        if (_silent.Count == OverpassServers.Length) last = "none of the road servers answered";

        throw new IOException(timedOut
            ? $"The road server ran out of time on this area (try a smaller one): {last}"
            : $"The road server (Overpass) did not answer, it may be busy: {last}");
    }

    /// <summary>
    /// Whether a server's status page answers within <see cref="StatusWait"/>.
    /// Any response counts; a failure or timeout, other than the caller's own
    /// cancellation, gets the server asked last.
    /// </summary>
    private bool Answers(string server)
    {
        // Turns ".../api/interpreter" into ".../api/status"; any other address is probed as given.
        string status = server.EndsWith("/interpreter", StringComparison.Ordinal)
            ? server[..^"interpreter".Length] + "status"
            : server;
        // Linked to Cancel so the caller's cancellation also stops the probe, while CancelAfter
        // limits only this probe.
        using var asked = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
        asked.CancelAfter(StatusWait);
        try
        {
            // Reading headers only is enough: any response, error status included, counts as
            // answering.
            using var req = _http.GetAsync(status, HttpCompletionOption.ResponseHeadersRead, asked.Token)
                .GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
                                   && !Cancel.IsCancellationRequested)
        {
            Log?.Invoke($"overpass: {new Uri(server).Host}'s status page does not answer, tried last");
            return false;
        }
    }
}
