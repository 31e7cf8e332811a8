using System.Text.Json;

namespace I76.Formats.Audio;

/// <summary>Self-description a HiFi pack carries as <c>pack.json</c>.</summary>
public sealed record AudioPackInfo(string Name, string Version, string Engine, int Count)
{
    public override string ToString() => $"{Name} {Version}";

    /// <summary>Reads the manifest; a missing field reads as empty (count as -1, name as "HiFi Audio").
    /// Malformed JSON, or a root that is not an object, gives null.</summary>
    public static AudioPackInfo? Parse(byte[] json)
    {
        if (json == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            // The root kind is checked before any property read, since TryGetProperty on a
            // non-object throws InvalidOperationException.
            if (r.ValueKind != JsonValueKind.Object) return null;         // a list or a bare word decides nothing
            // A count that is not a number or does not fit in an int reads as -1, so it stays
            // distinct from a real zero.
            int n = r.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number
                    && c.TryGetInt32(out var i) ? i : -1;                  // 0 is a real answer: an empty pack
            var name = S("name");
            // Only the name gets a default; version and engine stay empty when absent.
            return new(name.Length > 0 ? name : "HiFi Audio", S("version"), S("engine"), n);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }
}
