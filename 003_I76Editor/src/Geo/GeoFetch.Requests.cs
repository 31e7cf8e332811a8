namespace I76.Editor.Geo;

using System.Diagnostics;

public sealed partial class GeoFetch
{
    /// <summary>The body of a GET; a failed status throws <see cref="HttpRequestException"/>.</summary>
    private byte[] Get(string url)
    {
        using var resp = _http.GetAsync(url, Cancel).GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();
        return resp.Content.ReadAsByteArrayAsync(Cancel).GetAwaiter().GetResult();
    }

    /// <summary>
    /// One Overpass server asked once. A good answer is cached at <paramref name="path"/> and
    /// returned; otherwise null, with <paramref name="last"/> saying why. A server that cannot be
    /// reached at all is not asked again.
    /// </summary>
    private string? Try(string server, string query, string cacheName, string path, ref string last, ref bool timedOut)
    {
        string host = new Uri(server).Host;
        var clock = Stopwatch.StartNew();
        OverpassTrying?.Invoke(host, 0);
        try
        {
            using var form = new FormUrlEncodedContent([new KeyValuePair<string, string>("data", query)]);
            var sent = _http.PostAsync(server, form, Cancel);
            // The wait is reported every five seconds, so a long query does not look stuck.
            while (!sent.Wait(TimeSpan.FromSeconds(5)))
                OverpassTrying?.Invoke(host, (int)clock.Elapsed.TotalSeconds);
            using var resp = sent.Result;
            string body = resp.Content.ReadAsStringAsync(Cancel).GetAwaiter().GetResult();
            switch (OverpassReply.Classify((int)resp.StatusCode, body))
            {
                case OverpassOutcome.Good:
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, body);
                    Log?.Invoke($"overpass: {host} answered, cached as {cacheName}");
                    return body;
                case OverpassOutcome.Busy:
                    last = $"{host} is busy";
                    break;
                case OverpassOutcome.TimedOut:
                    timedOut = true;
                    last = $"{host} ran out of time on the query";
                    break;
                default:
                    last = $"{host} gave an answer that is not road data (HTTP {(int)resp.StatusCode})";
                    break;
            }
        }
        catch (Exception ex) when (!Cancel.IsCancellationRequested && Unwrap(ex) is HttpRequestException or TaskCanceledException)
        {
            if (Unwrap(ex) is HttpRequestException h)
            {
                _silent.Add(server);
                last = $"{host}: {h.Message}";
            }
            else last = $"{host} did not answer in {clock.Elapsed.TotalSeconds:0} s";
        }
        catch (AggregateException ex) when (Unwrap(ex) is OperationCanceledException oc) { throw oc; }
        Log?.Invoke("overpass: " + last);
        return null;
    }

    private static Exception Unwrap(Exception ex) => ex is AggregateException { InnerException: { } inner } ? inner : ex;
}
