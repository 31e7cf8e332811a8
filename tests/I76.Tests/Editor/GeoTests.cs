/*
 * Tests the geo pipeline from place search to built map files against a local GeoServices process.
 * They also test how GeoFetch fails against canned or unreachable HTTP handlers. Other tests cover
 * how replies are classified, how a request is checked before any download, and how OSM ways
 * become roads. The end-to-end test points three environment settings at the local process and
 * clears them in a finally block, so later tests see them unset.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using I76.Editor.Geo;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Editor;

public class GeoTests
{
    /// <summary>The geo services stand-in (stubs/GeoServices) as a process on a free loopback port.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _p;
        public string Url { get; }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the GeoServices
        /// project is found three folders up regardless of the working directory.
        /// </summary>
        public StandIn([CallerFilePath] string here = "")
        {
            var dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../../stubs/GeoServices"));
            var dll = Path.Combine(dir, "bin/Debug/net10.0/GeoServices.dll");
            // The build runs only when the DLL is absent. It gets up to 180 s and must exit with
            // code 0, or the test fails here.
            if (!File.Exists(dll))
                using (var build = Process.Start(new ProcessStartInfo("dotnet", ["build", dir, "-v", "q"]) { RedirectStandardOutput = true })!)
                    Assert.True(build.WaitForExit(180_000) && build.ExitCode == 0, "building the stand-in");
            // Port 0 lets the process pick a free port, which is why the URL has to be read back
            // from its output.
            _p = Process.Start(new ProcessStartInfo("dotnet", [dll, "--port", "0", "--seconds", "300"]) { RedirectStandardOutput = true })!;
            // Blocks for up to 30 s on the first output line. The URL is taken as the last
            // space-separated word of that line.
            var line = _p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
            Url = line!.Split(' ')[^1];
        }

        /// <summary>
        /// Kill(true) ends the whole process tree, so nothing keeps listening after the test.
        /// </summary>
        public void Dispose() => _p.Kill(true);
    }

    /// <summary>
    /// All three services are pointed at the same local URL in the end-to-end test.
    /// </summary>
    private static readonly string[] Settings = ["I26_GEO_ELEVATION_URL", "I26_GEO_OVERPASS_URL", "I26_GEO_NOMINATIM_URL"];

    // E12: a place is found, and a map is built from its terrain and roads, all from the stand-in on 127.0.0.1.
    [Fact]
    public void MapFromARealPlaceThroughTheStandIn()
    {
        using var svc = new StandIn();
        foreach (var s in Settings) Environment.SetEnvironmentVariable(s, svc.Url);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // SearchUrl builds the query, Nominatim.Parse reads the reply, and the first match is
            // used.
            var place = Nominatim.Parse(http.GetStringAsync(GeoServices.SearchUrl("Dry Creek")).Result)[0];
            Assert.StartsWith("Dry Creek", place.Name);

            var outDir = TestMaps.TempDir();
            // A box 0.006° of latitude by 0.008° of longitude centred on the found place.
            var r = new GeoMapRequest(place.Lat - 0.003, place.Lon - 0.004, place.Lat + 0.003, place.Lon + 0.004,
                "drycrk", "Dry Creek", GeoGame.Both, false, 9, outDir);
            // One round keeps each Overpass attempt to a single pass over the servers.
            var fetch = new GeoFetch(TestMaps.TempDir(), http) { OverpassRounds = 1 };
            var stages = new List<GeoStage>();
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var install = new GameInstall(TestMaps.Tiny.Value);
            // The progress callback records each stage, and Run returns the stem it wrote the map
            // under.
            Assert.Equal("drycrk", GeoMapJob.Run(r, fetch, install, p => stages.Add(p.Stage), cts.Token));

            Assert.Equal(GeoStage.Done, stages[^1]);
            Assert.True(fetch.TilesDownloaded > 0);
            foreach (var f in new[] { "drycrk.lvl", "drycrk.cbt", "drycrk.ter", "drycrk_geo.txt" })
                Assert.True(File.Exists(Path.Combine(outDir, f)), f);
            var map = MapProject.Load(Path.Combine(outDir, "drycrk.lvl"));
            Assert.NotEmpty(map.Mission.Roads);
            Assert.Equal("Dry Creek", map.Mission.ArenaName);
            Assert.Equal("tiny.act", map.Mission.Look!.Palette);      // the grassland look, fitted to this install
            // Samples 50 heights 20 apart along one row, from x + 10 to x + 990 inside the world
            // bounds, 300 in from the Y edge.
            var heights = Enumerable.Range(0, 50).Select(i => map.HeightAt(map.WorldBounds().X + 20 * i + 10, map.WorldBounds().Y + 300)!.Value).ToList();
            // A spread over 1 shows the fetched terrain actually shaped the map rather than
            // leaving it flat.
            Assert.True(heights.Max() - heights.Min() > 1, "the stand-in's hills reach the map");
        }
        finally
        {
            foreach (var s in Settings) Environment.SetEnvironmentVariable(s, null);
        }
    }

    /// <summary>Answers every request with one status and body, counting the interpreter calls.</summary>
    private sealed class Canned(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Only requests to a path ending in /interpreter are counted, so this counts Overpass
        /// queries alone.
        /// </summary>
        public int Asked;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            if (req.RequestUri!.AbsolutePath.EndsWith("/interpreter")) Asked++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// A 429 and a 200 whose remark reports a timeout both end in an IOException. The wording
    /// differs between the two.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "rate_limited", "may be busy")]
    [InlineData(HttpStatusCode.OK, "{\"remark\":\"runtime error: Query timed out in \\\"query\\\"\",\"elements\":[]}", "ran out of time")]
    public void BusyOrTimedOutOverpassFailsAfterAskingEveryServer(HttpStatusCode status, string body, string says)
    {
        var handler = new Canned(status, body);
        var fetch = new GeoFetch(TestMaps.TempDir(), new HttpClient(handler)) { OverpassRounds = 1 };
        var e = Assert.Throws<IOException>(() => fetch.Overpass(GeoFetch.HighwayQuery(30, 48, 30.01, 48.01)));
        Assert.Contains(says, e.Message);
        // With one round, every server is asked exactly once before GeoFetch gives up.
        Assert.Equal(GeoFetch.OverpassServers.Length, handler.Asked);
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            => throw new HttpRequestException("Connection refused");
    }

    [Fact]
    public void UnreachableServersAreNamedAndTheTilesFailLoudly()
    {
        var fetch = new GeoFetch(TestMaps.TempDir(), new HttpClient(new Unreachable())) { OverpassRounds = 1 };
        var e = Assert.Throws<IOException>(() => fetch.Overpass(GeoFetch.HighwayQuery(30, 48, 30.01, 48.01)));
        Assert.Contains("none of the road servers answered", e.Message);
        // Unlike Overpass, Terrain lets the HttpRequestException through, and GeoMapJob.Explain
        // turns it into the user-facing message.
        var t = Assert.Throws<HttpRequestException>(() => fetch.Terrain(30, 48, 30.01, 48.01));
        Assert.StartsWith("Could not reach the download servers", GeoMapJob.Explain(t));
    }

    /// <summary>
    /// Status and body together decide the outcome. A 200 can still be Busy, for an HTML page, or
    /// TimedOut, for a remark. Any other status, a body without elements, or broken JSON is Bad.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"elements\":[]}", OverpassOutcome.Good)]
    [InlineData(503, "", OverpassOutcome.Busy)]
    [InlineData(200, "<html>the server is too busy</html>", OverpassOutcome.Busy)]
    [InlineData(200, "{\"remark\":\"out of memory\"}", OverpassOutcome.TimedOut)]
    [InlineData(200, "{\"version\":0.6}", OverpassOutcome.Bad)]
    [InlineData(404, "{\"elements\":[]}", OverpassOutcome.Bad)]
    [InlineData(200, "{broken", OverpassOutcome.Bad)]
    public void ClassifiesOverpassAnswers(int status, string body, OverpassOutcome want)
        => Assert.Equal(want, OverpassReply.Classify(status, body));

    /// <summary>
    /// Boxes of 0.001° and 1° on a side fall outside the size limits, and "bad name!" breaks the
    /// 1-to-8-letter stem rule.
    /// </summary>
    [Theory]
    [InlineData(30.0, 48.0, 30.001, 48.001, "good", "too small")]
    [InlineData(30.0, 48.0, 30.01, 48.01, "bad name!", "1 to 8 letters")]
    [InlineData(30.0, 48.0, 31.0, 49.0, "good", "too big")]
    public void RefusesABadBoxOrNameBeforeAnyDownload(double latA, double lonA, double latB, double lonB, string stem, string says)
    {
        var handler = new Canned(HttpStatusCode.OK, "");
        var r = new GeoMapRequest(latA, lonA, latB, lonB, stem, "Name", GeoGame.I76, false, 9, TestMaps.TempDir());
        var e = Assert.Throws<ArgumentException>(() =>
            GeoMapJob.Run(r, new GeoFetch(TestMaps.TempDir(), new HttpClient(handler)), null, _ => { }, CancellationToken.None));
        Assert.Contains(says, GeoMapJob.Explain(e));
        // Zero interpreter calls shows the check happens before any Overpass query.
        Assert.Equal(0, handler.Asked);
    }

    [Fact]
    public void ImportKeepsTheWantedRoadsInsideTheMap()
    {
        var grid = GeoGrid.Plan(30, 48, 30.006, 48.007);
        var (s, w, n, e) = grid.Bounds();
        // Each way runs straight along one latitude from 0.01° west of the grid to 0.01° east of
        // it, so it crosses both side edges.
        OsmWay Way(long id, string highway, double lat, params (string, string)[] tags)
            => new(id, tags.Append(("highway", highway)).ToDictionary(t => t.Item1, t => t.Item2),
                [(lat, w - 0.01), (lat, (w + e) / 2), (lat, e + 0.01)]);
        double mid = (s + n) / 2;
        var stats = new RoadImportStats();
        var roads = RoadImport.Convert([
            Way(1, "residential", mid), Way(2, "track", mid + 0.001), Way(3, "primary", mid - 0.001, ("surface", "gravel")),
            Way(4, "motorway_link", mid + 0.002, ("bridge", "yes")), Way(5, "primary", n + 0.05)], grid, false, stats);

        // Kept roads come out ordered by rank: the motorway link, then the gravel primary, then
        // the track.
        Assert.Equal([4L, 3, 2], roads.Select(r => r.WayId));      // by rank; residential is left out
        Assert.Equal((1, 1, 4), (stats.Skipped, stats.Outside, stats.Kept));
        // Kind 0 is the paved link. Gravel surface and a track both give kind 1.
        Assert.Equal([0u, 1, 1], roads.Select(r => r.Kind));       // the paved link, the gravel primary, the track
        Assert.True(roads[0].Bridge && roads[0].Structure);
        // Ways that overrun the grid are clipped, so every kept road starts between EdgeMargin and
        // EdgeMargin + 5 in X.
        Assert.All(roads, r => Assert.InRange(r.Centres.Min(c => c.X), RoadImport.EdgeMargin, RoadImport.EdgeMargin + 5));
    }
}
