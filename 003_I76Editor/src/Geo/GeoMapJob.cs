using System.Buffers;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;

namespace I76.Editor.Geo;

/// <summary>One "New map from real world" request, the parsed dialog.</summary>
public sealed record GeoMapRequest(double LatA, double LonA, double LatB, double LonB, string Stem,
    string DisplayName, GeoGame Game, bool AllRoads, int Hour, string OutDir);

/// <summary>Which part of the job a progress report belongs to, for the dialog's bar.</summary>
public enum GeoStage { Locate, Checking, Terrain, Roads, Building, Writing, Done }

/// <summary>What a progress callback gets at each step.</summary>
/// <param name="Fraction">0..1 across the whole job.</param>
public readonly record struct GeoProgress(GeoStage Stage, string Text, double Fraction);

/// <summary>The job behind File > New map from real world: checks the box, builds, and writes the files.</summary>
public static class GeoMapJob {
    /// <summary>
    /// Builds and saves the map, reports along the way, and returns the shipped map name. It runs on a
    /// worker thread, so it never touches a window and reports through <paramref name="progress"/>;
    /// <paramref name="ct"/> is checked at each step and handed to the downloads.
    /// </summary>
    /// <exception cref="Exception">Whatever stopped it: a bad box or name (ArgumentException), the two
    /// download servers' failure (HttpRequestException or Overpass's answer), or a missing game install.
    /// <see cref="Explain"/> turns these into wording for the dialog.</exception>
    public static string Run(GeoMapRequest r, GeoFetch fetch, GameInstall? install,
        Action<GeoProgress> progress, CancellationToken ct) {
        // Cancellation is checked before each report, so a cancelled job stops at the next stage
        // boundary rather than in the middle of one.
        void Step(GeoStage st, string t, double f) {
            ct.ThrowIfCancellationRequested();
            progress(new GeoProgress(st, t, f));
        }

        // The fetcher takes the token itself, so a cancel also ends a tile or Overpass download
        // that is already under way.
        fetch.Cancel = ct;
        Step(GeoStage.Checking, "Checking the area", 0);
        // The box and both names are checked before any download, so a bad input fails at once and
        // costs no network time.
        var check = AreaCheck.Of(r.LatA, r.LonA, r.LatB, r.LonB);
        if (!check.Fits) throw new ArgumentException(check.Message);
        if (!MapSaver.ValidName(r.Stem))
            throw new ArgumentException("The map name is 1 to 8 letters, digits and underscores.");
        if (!MapSaver.ValidDisplayName(r.DisplayName))
            throw new ArgumentException("The listed name is 1 to 15 characters.");
        var grid = GeoGrid.Plan(r.LatA, r.LonA, r.LatB, r.LonB);
        // A 60 m pad round the box, so the roads at the edge and the cropped border keep their own
        // ways and terrain: a road and its trench that merely touch the box are not cut in half.
        var (wLat, wLon, eLat, eLon) = grid.Bounds(60);

        // Tile reports fill the bar from 0.05 to 0.55: at tile 3 of 12, the fraction is 0.05 + 0.5
        // * 3 / 12 = 0.175.
        fetch.TileProgress = (d, n) =>
            progress(new GeoProgress(GeoStage.Terrain, $"Terrain tile {d} of {n}", 0.05 + 0.5 * d / n));
        Step(GeoStage.Terrain, "Downloading terrain", 0.05);
        var mosaic = fetch.Terrain(wLat, wLon, eLat, eLon, 14);

        // The round number starts at zero, so the text shows it plus one as the attempt number.
        fetch.OverpassWait = (round, secs) => progress(new GeoProgress(GeoStage.Roads,
            $"The road server is busy: trying again in {secs} s (attempt {round + 1})", 0.6));
        fetch.OverpassTrying = (host, secs) => progress(new GeoProgress(GeoStage.Roads,
            $"Downloading roads from {host}: {secs} s (a big area can take a minute or two)", 0.6));
        Step(GeoStage.Roads, "Downloading roads", 0.60);
        // The query covers the padded bounds, not the typed box, so it matches the terrain that
        // was downloaded.
        var ways = OsmRoads.Parse(fetch.Overpass(GeoFetch.HighwayQuery(wLat, wLon, eLat, eLon)));

        // The Grasslands look at the picked hour; with an install, its files are checked against the
        // install's archive, and what it lacks is swapped and noted.
        Step(GeoStage.Building, "Cutting the terrain and laying the roads", 0.75);
        var notes = new List<string>();
        // The hour is clamped to 0..23 here, so an out-of-range dialog value still gives a valid
        // look.
        var look = GeoMapOutput.GrasslandLook(Math.Clamp(r.Hour, 0, 23));
        if (install != null)
            look = GeoMapOutput.Checked(look, MapLookCatalog.Scan(new AssetVfs(install)), notes);
        var opt = new GeoMapOptions(r.LatA, r.LonA, r.LatB, r.LonB, r.Stem, r.DisplayName, r.AllRoads,
            r.Game == GeoGame.Nitro, look);
        var (proj, report) = GeoMapBuilder.Build(opt, grid, mosaic, ways);

        Step(GeoStage.Writing, "Writing the map", 0.95);
        // The folder is created before saving, so a new output path does not fail the write.
        Directory.CreateDirectory(r.OutDir);
        GeoMapOutput.Save(proj, opt, r.OutDir,
            r.Game is GeoGame.I76 or GeoGame.Both, r.Game is GeoGame.Nitro or GeoGame.Both,
            out string? lvl, out string? cbt);
        var log = Path.Combine(r.OutDir, r.Stem + "_geo.txt");
        File.WriteAllText(log, GeoMapOutput.Readme(opt, report, lvl, cbt, r.AllRoads,
            notes.Where(x => !x.StartsWith("the look was not")).ToList()));
        // The Done report is sent directly rather than through Step, so a cancel that comes after
        // the files are written does not throw.
        progress(new GeoProgress(GeoStage.Done, $"{report.Roads} roads, {report.RoadMetres / 1000.0:0.0} km", 1));
        return r.Stem;
    }

    /// <summary>A friendly sentence for a failure, for the dialog's text.</summary>
    public static string Explain(Exception e) => e switch {
        OperationCanceledException => "Cancelled.",
        ArgumentException a => a.Message,
        HttpRequestException h => "Could not reach the download servers: "
            + (h.InnerException?.Message ?? h.Message) + " Check the internet connection and try again.",
        IOException { InnerException: HttpRequestException } io => "Could not reach the download servers (are you offline?). " + io.Message,
        IOException io => io.Message,
        UnauthorizedAccessException u => "Could not write the map: " + u.Message,
        _ => "The map could not be built: " + e.Message,
    };
}
