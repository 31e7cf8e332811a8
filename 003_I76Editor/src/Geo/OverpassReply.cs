using System;
using System.Text.Json;

namespace I76.Editor.Geo;

public enum OverpassOutcome { Good, TimedOut, Busy, Bad }

public static class OverpassReply
{
    /// <summary>
    /// The shape of an Overpass answer, kept apart from the HTTP so its quirks— a good
    /// 200 that is really a timeout or a busy note inside json— can be checked without
    /// a network.
    /// </summary>
    public static OverpassOutcome Classify(int httpStatus, string body)
    {
        // Rate limiting and gateway errors count as busy, so the caller can retry rather than give
        // up.
        if (httpStatus == 429 || httpStatus is 502 or 503 or 504) return OverpassOutcome.Busy;
        if (httpStatus is < 200 or >= 300) return OverpassOutcome.Bad;
        var t = body.TrimStart();
        // A non-JSON body is busy only if its text says so, otherwise bad.
        if (t.Length == 0 || t[0] != '{')
            return (t.Contains("too busy", StringComparison.OrdinalIgnoreCase)
                    || t.Contains("rate_limited", StringComparison.OrdinalIgnoreCase))
                ? OverpassOutcome.Busy : OverpassOutcome.Bad;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A 200 can still carry a remark saying the query failed on the server; these count as
            // timed out.
            if (doc.RootElement.TryGetProperty("remark", out var r) && r.ValueKind == JsonValueKind.String)
            {
                var s = r.GetString() ?? "";
                if (s.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                    || s.Contains("out of memory", StringComparison.OrdinalIgnoreCase)
                    || s.Contains("runtime error", StringComparison.OrdinalIgnoreCase))
                    return OverpassOutcome.TimedOut;
            }
            // Valid JSON without "elements" is not a usable answer.
            return doc.RootElement.TryGetProperty("elements", out _)
                ? OverpassOutcome.Good : OverpassOutcome.Bad;
        }
        catch (JsonException) { return OverpassOutcome.Bad; }
    }
}
