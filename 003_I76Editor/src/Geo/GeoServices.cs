using System;
using System.Linq;

namespace I76.Editor.Geo;

/// <summary>
/// The parts of the online mapping the editor uses, kept apart from the screen so
/// they can be checked: how a map image is named and where it ends up, and the rules
/// for being a good citizen of OpenStreetMap's free services.
/// </summary>
public static class GeoServices
{
    /// <summary>Standard slippy tiles, 256 px, the whole planet at zoom 0.</summary>
    public const string DefaultTileUrl = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

    /// <summary>Address search; I26_GEO_NOMINATIM_URL names another host (its base address).</summary>
    public static string NominatimUrl =>
        (Environment.GetEnvironmentVariable("I26_GEO_NOMINATIM_URL") is { Length: > 0 } env
            ? env.TrimEnd('/') : "https://nominatim.openstreetmap.org") + "/search";

    /// <summary>Shown, clearly, on a placed track: the free services need saying.</summary>
    public
    const string Attribution = "© OpenStreetMap contributors";

    /// <summary>
    /// Limits for the free OpenStreetMap services: few parallel connections, week-old tiles, and a
    /// bit over one search per second.
    /// </summary>
    public const int MaxConnections = 2;
    public static readonly TimeSpan TileMaxAge = TimeSpan.FromDays(7);
    public static readonly TimeSpan TileRetryAfter = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan NominatimInterval = TimeSpan.FromMilliseconds(1100);

    /// <summary>The editor's own setting, so another tile host needs no rebuild.</summary>
    public static string TileUrlTemplate =>
        Environment.GetEnvironmentVariable("I26_GEO_TILE_URL") is { Length: > 0 } env ? env : DefaultTileUrl;

    public const int MinZoom = 3;
    public const int MaxZoom = 17;

    public static string TileUrl(string template, int z, int x, int y) =>
        template.Replace("{z}", z.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{x}", x.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{y}", y.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Newlines are flattened so the version cannot break the HTTP header line; blank versions
    /// become "dev".
    /// </summary>
    public static string UserAgent(string version) =>
        "I26/" + (string.IsNullOrWhiteSpace(version) ? "dev" : version.Replace('\n', ' ').Trim())
        + " (+https://i26.example)";

    /// <summary>
    /// A tile's place in the cache, a pure function of the address so the two ends of
    /// a tile's life always file it in the same drawer: {host}/{z}/{x}/{y}.png.
    /// </summary>
    public static string TileCachePath(string template, int z, int x, int y)
    {
        // A template that does not make an absolute URI still files under "tiles" instead of
        // throwing.
        var host = Uri.TryCreate(TileUrl(template, z, x, y), UriKind.Absolute, out var u)
            ? u.Host : "tiles";
        // Any host character outside letters, digits, '-' and '.' becomes '_', so a port colon
        // cannot form a path part.
        var safe = new string(host.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
        return string.Join('/', safe,
            z.ToString(System.Globalization.CultureInfo.InvariantCulture),
            x.ToString(System.Globalization.CultureInfo.InvariantCulture),
            y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".png");
    }

    /// <summary>
    /// A tile stamped more than five minutes in the future counts as stale, so a bad clock cannot
    /// keep it forever.
    /// </summary>
    public static bool TileFresh(DateTime modifiedUtc, DateTime nowUtc) =>
        nowUtc - modifiedUtc < TileMaxAge && modifiedUtc <= nowUtc.AddMinutes(5);

    /// <summary>
    /// The query is trimmed before escaping, so surrounding spaces never reach the search.
    /// </summary>
    public static string SearchUrl(string query) =>
        NominatimUrl + "?format=jsonv2&limit=6&q=" + Uri.EscapeDataString(query.Trim());
}
