using System.Text.Json;

namespace I76.Editor.Geo;

/// <summary>One OpenStreetMap way with its tags and its points in order.</summary>
public sealed record OsmWay(long Id, IReadOnlyDictionary<string, string> Tags, IReadOnlyList<(double Lat, double Lon)> Points)
{
    public string Tag(string key) => Tags.TryGetValue(key, out var v) ? v : "";
}

public static class OsmRoads
{
    /// <summary>
    /// The ways of an Overpass answer given <c>out geom tags</c>: every element of type way that
    /// carries its geometry. Nodes, relations and ways without points are left out.
    /// </summary>
    public static List<OsmWay> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("the road server's answer has no elements");
        var ways = new List<OsmWay>();
        foreach (var e in elements.EnumerateArray())
        {
            if (!e.TryGetProperty("type", out var t) || t.GetString() != "way"
                || !e.TryGetProperty("geometry", out var geom) || geom.ValueKind != JsonValueKind.Array) continue;
            var tags = new Dictionary<string, string>();
            if (e.TryGetProperty("tags", out var tg) && tg.ValueKind == JsonValueKind.Object)
                foreach (var p in tg.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) tags[p.Name] = p.Value.GetString()!;
            var pts = new List<(double, double)>();
            foreach (var g in geom.EnumerateArray())
                if (g.ValueKind == JsonValueKind.Object && g.TryGetProperty("lat", out var lat) && g.TryGetProperty("lon", out var lon))
                    pts.Add((lat.GetDouble(), lon.GetDouble()));
            if (pts.Count >= 2)
                ways.Add(new OsmWay(e.TryGetProperty("id", out var id) ? id.GetInt64() : 0, tags, pts));
        }
        return ways;
    }
}
