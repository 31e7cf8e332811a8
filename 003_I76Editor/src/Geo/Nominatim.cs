using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace I76.Editor.Geo;

/// <summary>A place the address search found, with the area it stands for.</summary>
public sealed record Place(string Name, double Lat, double Lon,
    double South, double North, double West, double East);

public static class Nominatim
{
    /// <summary>
    /// Nominatim's search answer: a list of places, each with a detail line, a center
    /// and a bounding box. Entries without a usable position are skipped; an answer
    /// that is not a list is rejected.
    /// </summary>
    public static List<Place> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Nominatim did not answer with a list of places");
        var list = new List<Place>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Entries lacking a parseable lat or lon are dropped, so the list may be shorter than
            // the answer or empty.
            if (item.ValueKind != JsonValueKind.Object || !Num(item, "lat", out var lat) || !Num(item, "lon", out var lon))
                continue;
            // Without a name the place is labelled by its position, e.g. "52.5163, 13.3777".
            var name = item.TryGetProperty("display_name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()! : $"{lat:0.####}, {lon:0.####}";
            // Without a usable box the place becomes a zero-size area at its own point.
            double south = lat, north = lat, west = lon, east = lon;
            if (item.TryGetProperty("boundingbox", out var bb) && bb.ValueKind == JsonValueKind.Array
                && bb.GetArrayLength() == 4)
            {
                var v = new[] { 0.0, 0.0, 0.0, 0.0 };
                for (var i = 0; i < 4; i++) v[i] = bb[i].ValueKind == JsonValueKind.String
                    && double.TryParse(bb[i].GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    ? s : double.NaN;
                // The box is taken only if all four parts parse; order is south, north, west, east
                // as the answer gives it.
                if (Array.TrueForAll(v, double.IsFinite)) (south, north, west, east) = (v[0], v[1], v[2], v[3]);
            }
            list.Add(new Place(name, lat, lon, south, north, west, east));
        }
        return list;
    }

    private static bool Num(JsonElement e, string key, out double v)
    {
        v = 0;
        if (!e.TryGetProperty(key, out var p)) return false;
        // Numbers may come as JSON numbers or as strings; string forms must be finite and
        // invariant-culture.
        if (p.ValueKind != JsonValueKind.String) return p.TryGetDouble(out v);
        return double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            && double.IsFinite(v);
    }
}
