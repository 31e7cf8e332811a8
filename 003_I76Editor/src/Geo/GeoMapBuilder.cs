/*
 * Builds an I-76 map project from a lat/lon grid, an elevation source and OSM ways. Build samples
 * elevation every 5 m, packs it and copies it into a blank project's terrain at the grid's tile
 * offset. It then lays each planned road in turn, cutting and filling the shared terrain, so later
 * roads read ground already shaped by earlier ones. Afterwards it audits the finished ground under
 * every road, writes the roads into the mission and places spawn and regen objects on the
 * conformed ground. GeoMapReport collects counts and extremes along the way.
 */
using I76.Editor.Roads;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using System.Numerics;

namespace I76.Editor.Geo;

/// <summary>
/// Spawns and Regens are how many spawn and regen objects PlaceSpawns tries to place; fewer appear
/// when candidate points run out. Nitro selects the .cbt mission extension instead of .lvl.
/// </summary>
public sealed record GeoMapOptions(double LatA, double LonA, double LatB, double LonB, string Name, string DisplayName,
    bool AllRoads = false, bool Nitro = false, MapLook? Look = null, RoadGrade.Settings? Grade = null,
    RoadTerrain.Settings? Shoulder = null, int Spawns = 8, int Regens = 4);

/// <summary>What the build did, so a map can be checked after the fact.</summary>
public sealed class GeoMapReport
{
    public GeoGrid Grid = null!;
    public PackedHeights Heights = null!;
    /// <summary>
    /// Counts of roads laid, by kind; RoadPoints sums centre points over all roads, tunnels
    /// included.
    /// </summary>
    public int Roads, RoadPoints, Structures, Bridges, Tunnels, Closed;
    /// <summary>
    /// Largest deck height above the ground beneath, over all bridges, measured before the terrain
    /// is conformed.
    /// </summary>
    public double MaxBridgeFill;
    public RoadImportStats Import = new();
    /// <summary>
    /// Keyed by highway tag, with link tags folded into their base tag; each entry holds a way
    /// count and summed length.
    /// </summary>
    public Dictionary<string, (int Ways, double Metres)> ByHighway = new();
    public double RoadMetres;
    /// <summary>
    /// MaxGrade comes from the planned profiles; FinalMaxGrade is measured by Audit on the finished
    /// ground.
    /// </summary>
    public double MaxCut, MaxFill, MaxGrade, FinalMaxGrade;
    public double MaxCrossFall;
    /// <summary>
    /// Steps counts every consecutive pair of centre points Audit checks; StepsOver20 counts those
    /// steeper than 0.20.
    /// </summary>
    public int StepsOver20, Steps;
    public string WorstGrade = "";
    /// <summary>
    /// One line per step over 0.20, naming the way, its highway tag, its position and the grade.
    /// </summary>
    public List<string> Steep = [];
    public int Spawns, Regens;
}

/// <summary>
/// Turns OpenStreetMap data into a playable I-76 map: raws and mission in
/// memory.
/// </summary>
public static class GeoMapBuilder
{
    /// <summary>
    /// A tile is 128 samples of 5 m, so 640 m across.
    /// </summary>
    public const int SamplesPerTile = 128; // 5 m, the engine grid
    public static double[] SampleElevation(IElevation elev, GeoGrid grid)
    {
        // The array spans the whole grid row-major, with one row of w samples per j; sample (i, j)
        // sits i*5 and j*5 metres into the grid.
        int w = grid.Cols * SamplesPerTile, h = grid.Rows * SamplesPerTile;
        var src = new double[w * h];
        // Rows run in parallel; each writes only its own slice of src, so no locking is needed.
        Parallel.For(0, h, j =>
        {
            for (int i = 0; i < w; i++)
            {
                var (x, z) = grid.ToLatLon(i * 5.0, j * 5.0);
                src[j * w + i] = elev.At(x, z);
            }
        });
        return src;
    }

    public static (MapProject Project, GeoMapReport Report) Build(GeoMapOptions opt, GeoGrid grid, IElevation elev, IReadOnlyList<OsmWay> ways)
    {
        var rep = new GeoMapReport { Grid = grid };
        // Raw keeps the row-major layout of the samples, which the copy loop below indexes as j *
        // sw + i.
        var heights = PackedHeights.Pack(SampleElevation(elev, grid));
        rep.Heights = heights;

        var project = MapProject.CreateBlank(opt.Name, opt.DisplayName, opt.Nitro ? ".cbt" : ".lvl", grid.Cols, grid.Rows, row: grid.Row0, col: grid.Col0);
        int sw = grid.Cols * SamplesPerTile;
        // Grid-local sample (i, j) lands at the project's absolute sample index, offset by the
        // grid's first column and row times 128.
        for (int j = 0; j < grid.Rows * SamplesPerTile; j++)
            for (int i = 0; i < sw; i++)
                project.Terrain.SetSample(grid.Col0 * SamplesPerTile + i, grid.Row0 * SamplesPerTile + j, heights.Raw[j * sw + i]);

        var doc = new TerrainDocument(project.Terrain, opt.Name, null, null, null, null, null);
        // Order matters below: terrain is conformed while roads are laid, Audit measures that
        // final ground, and spawns read their height from it.
        var planned = RoadImport.Convert(ways, grid, opt.AllRoads, rep.Import);
        var store = LayRoads(doc, grid, planned, opt, rep);
        // Audit pairs store[ri] with planned[ri], which holds because LayRoads appends exactly one
        // edit per planned road, in order.
        Audit(doc, store, planned, grid, rep);
        store.WriteTo(project.Mission);
        if (opt.Look is { } look) project.Mission.Look = look;
        PlaceSpawns(project, doc, grid, planned, opt, rep);
        return (project, rep);
    }

    /// <summary>
    /// Lays planned roads in list order, fitting a height profile to each and cutting or filling
    /// the shared terrain to match. It builds a road edit for every road, tunnels included, and
    /// returns the store with edits in planned order.
    /// </summary>
    static RoadStore LayRoads(TerrainDocument doc, GeoGrid grid, List<PlannedRoad> planned, GeoMapOptions opt, GeoMapReport rep)
    {
        var store = new RoadStore([]);
        // Cells already carrying road geometry, so bridges and crossovers keep
        // their own deck height when a ground-following road runs over them.
        HashSet<(int Ci, int Cj)> roadCells = new();
        var laid = new List<(RoadEdit Edit, PlannedRoad Planned)>();

        foreach (var p in planned)
        {
            var centres = p.Centres;
            RoadEdit edit;
            if (!p.Tunnel)
            {
                var lay = centres.Select(v => new Vector2((float)WorldX(grid, v.X), (float)WorldZ(grid, v.Y))).ToList();
                // Points that land in a cell near an earlier road are pinned to the ground already
                // shaped there, so this road's profile meets the earlier one.
                var fixedH = new Dictionary<int, float>();
                for (var i = 0; i < centres.Count; i++)
                    if (roadCells.Contains((Round(lay[i].X), Round(lay[i].Y))))
                        fixedH[i] = RoadTerrain.Ground(doc, lay[i].X, lay[i].Y);

                float[] profile;
                var set = opt.Shoulder;
                if (p.Bridge)
                {
                    // A span's abutments are the road's own ends: they bound
                    // how much of the deck there is to flex.
                    fixedH.TryAdd(0, RoadTerrain.Ground(doc, lay[0].X, lay[0].Y));
                    fixedH.TryAdd(centres.Count - 1, RoadTerrain.Ground(doc, lay[^1].X, lay[^1].Y));
                    // When no grade settings are given, the deck falls back to fixed settings.
                    profile = Deck(doc, lay, fixedH, opt.Grade ?? new RoadGrade.Settings(0.10f, 30));
                    // fill is the largest deck height above the unconformed ground along the span.
                    var fill = 0f;
                    for (var i = 0; i < lay.Count; i++)
                        fill = Math.Max(fill, profile[i] - RoadTerrain.Ground(doc, lay[i].X, lay[i].Y));
                    rep.MaxBridgeFill = Math.Max(rep.MaxBridgeFill, fill);
                    // A shoulder that grows with the deck's height above the
                    // ground, so the embankment reaches back to firm ground.
                    var shoulder = opt.Shoulder ?? new RoadTerrain.Settings(8, 14);
                    // The shoulder is 2.5 times the fill, kept between the configured shoulder and
                    // 50: a 10 m fill gives 25, a 30 m fill is capped at 50, and a 1 m fill keeps
                    // the configured width.
                    var sh = Math.Clamp(fill * 2.5f, shoulder.Shoulder, 50);
                    set = shoulder with { Shoulder = sh };
                }
                else
                    profile = RoadGrade.Profile(lay,
                        v => RoadTerrain.Ground(doc, v.X, v.Y), opt.Grade, fixedH);
                // This grade is taken from the planned profile, before the terrain is conformed to
                // it.
                rep.MaxGrade = Math.Max(rep.MaxGrade, RoadGrade.MaxAbs(RoadGrade.Grades(lay, profile)));
                var moved = RoadTerrain.Conform(doc, new HeightRecorder(doc), lay, profile, set);
                rep.MaxCut = Math.Max(rep.MaxCut, moved.MaxCut);
                rep.MaxFill = Math.Max(rep.MaxFill, moved.MaxFill);
                // Marks a disc around each point: offsets with dr² + dc² ≤ 5, the 5×5 block minus
                // its four corners, which is 21 cells reaching two cells (10 m) out.
                foreach (var v in lay)
                    for (var dr = -2; dr <= 2; dr++)
                        for (var dc = -2; dc <= 2; dc++)
                            if (dr * dr + dc * dc <= 5)
                                roadCells.Add((Round(v.X) + dc, Round(v.Y) + dr));
            }
            // Built for every road, tunnels too; tunnels skip all terrain work and mark no cells.
            var laid1 = centres.Select(v => new Vector2((float)WorldX(grid, v.X), (float)WorldZ(grid, v.Y))).ToList();
            var kind = p.Kind;
            bool closed = p.Closed;
            edit = RoadBuilder.Build(laid1, kind, closed: closed);
            laid.Add((edit, p));
            store.Insert(store.Count, edit);
            rep.Roads++;
            rep.RoadPoints += centres.Count;
            rep.RoadMetres += RoadCurves.Length(centres);
            if (p.Structure) rep.Structures++;
            if (p.Bridge) rep.Bridges++;
            if (p.Tunnel) rep.Tunnels++;
            if (p.Closed) rep.Closed++;
            // Link ways are grouped under their base tag, so primary_link counts as "primary
            // links".
            var name = p.Highway.EndsWith("_link") ? p.Highway[..^5] + " links" : p.Highway;
            rep.ByHighway[name] = rep.ByHighway.TryGetValue(name, out var t)
                ? (t.Ways + 1, t.Metres + RoadCurves.Length(centres))
                : (1, RoadCurves.Length(centres));
        }

        // Surfaces are updated once every road is laid, last laid first: a
        // bridge span's surface takes its deck's height, which is only known
        // after laying.
        for (var r = laid.Count - 1; r >= 0; r--)
            RoadSurface.Update(doc, new HeightRecorder(doc), null, laid[r].Edit, store.Roads);

        return store;
    }

    /// <summary>
    /// A span's height: interpolated along the road between its pinned
    /// heights, with the grade limited between the pins.
    /// </summary>
    public static float[] Deck(IMapDocument doc, IReadOnlyList<Vector2> world, IReadOnlyDictionary<int, float> pins,
        RoadGrade.Settings grade)
    {
        // Each step counts as at least 0.5, so the interpolation below never divides by zero
        // between distinct pins.
        int n = world.Count;
        var dist = new float[n];
        for (var i = 1; i < n; i++) dist[i] = dist[i - 1] + Math.Max(0.5f, Vector2.Distance(world[i - 1], world[i]));
        // pins must hold at least one index; LayRoads always pins both ends of a span.
        var keys = pins.Keys.OrderBy(k => k).ToArray();
        var init = new float[n];
        for (var i = 0; i < n; i++)
        {
            var lo = -1; var hi = -1;
            // lo is the last pin at or before i and hi the first at or after; the keys are sorted,
            // so the scan stops at hi.
            foreach (var k in keys) { if (k <= i) lo = k; if (k >= i) { hi = k; break; } }
            // With a pin on only one side, the height is held flat at that pin. Example: pins of
            // 10 at point 0 and 14 at point 4, with points 5 apart, give point 2 t = 10/20 = 0.5
            // and a height of 12.
            var a = lo >= 0 ? pins[lo] : pins[hi]; var b = hi >= 0 ? pins[hi] : pins[lo];
            var t = lo < 0 || hi < 0 || lo == hi ? 0 : (dist[i] - dist[lo]) / (dist[hi] - dist[lo]);
            init[i] = pins.TryGetValue(i, out var pinned) ? pinned : a + (b - a) * t;
        }
        var steps = new float[n - 1];
        for (var i = 0; i < n - 1; i++) steps[i] = dist[i + 1] - dist[i];
        // Limit works on init in place and is told through the predicate which indices are pinned.
        RoadGrade.Limit(init, steps, grade.MaxGrade, k => pins.ContainsKey(k));
        return init;
    }

    /// <summary>
    /// Measures the finished terrain under every road: the cross-fall between each point's left and
    /// right edges, and the grade between consecutive centres, with distance floored at 0.5 as in
    /// Deck.
    /// </summary>
    static void Audit(TerrainDocument doc, RoadStore store, List<PlannedRoad> planned, GeoGrid grid, GeoMapReport rep)
    {
        for (var ri = 0; ri < store.Count; ri++)
        {
            var pts = store[ri].Points;
            var prev = 0f;
            for (var i = 0; i < pts.Count; i++)
            {
                var c = pts[i].Centre;
                var h = RoadTerrain.Ground(doc, c.X, c.Y);
                rep.MaxCrossFall = Math.Max(rep.MaxCrossFall, Math.Abs(RoadTerrain.Ground(doc, pts[i].Left.X, pts[i].Left.Y) - RoadTerrain.Ground(doc, pts[i].Right.X, pts[i].Right.Y)));
                if (i > 0)
                {
                    var grade = Math.Abs(h - prev) / Math.Max(0.5f, Vector2.Distance(pts[i - 1].Centre, c));
                    rep.Steps++;
                    if (grade > 0.20)
                    {
                        rep.StepsOver20++;
                        rep.Steep.Add($"{(planned[ri].Structure ? "structure " : "")}way {planned[ri].WayId} ({planned[ri].Highway}) ({c.X:0}, {c.Y:0}) grade {grade:0.00}");
                    }
                    if (grade > rep.FinalMaxGrade)
                    {
                        rep.FinalMaxGrade = grade;
                        rep.WorstGrade = $"way {planned[ri].WayId} ({planned[ri].Highway}) at world ({c.X:0}, {c.Y:0})";
                    }
                }
                prev = h;
            }
        }
    }

    static double WorldX(GeoGrid g, double x) => g.WorldX(x);
    static double WorldZ(GeoGrid g, double z) => g.WorldZ(z);
    /// <summary>
    /// Converts a world coordinate to a 5 m cell index, rounding to nearest: 12.4 gives cell 2,
    /// 12.6 gives 3.
    /// </summary>
    static int Round(double world) => (int)Math.Round(world / 5);
    static int Round(float world) => (int)Math.Round(world / 5d);

    /// <summary>
    /// Picks positions on open roads spread over the map's interior; the first opt.Spawns become
    /// spawns and the rest regens.
    /// </summary>
    static void PlaceSpawns(MapProject project, TerrainDocument doc, GeoGrid grid, List<PlannedRoad> planned, GeoMapOptions opt, GeoMapReport rep)
    {
        // Open arterial straights, in the playable interior, facing along them.
        var cand = new List<(Vector2 P, Vector2 Dir)>();
        foreach (var p in planned)
        {
            // Only roads of rank 4 or lower that are neither structures nor closed qualify.
            if (p.Structure || p.Rank > 4 || p.Closed) continue;
            var loop = p.Centres;
            // Takes every 20th point from index 8, stopping 8 short of the end so that i - 1 and i
            // + 1 exist; roads of 16 points or fewer give none.
            for (var i = 8; i < loop.Count - 8; i += 20)
            {
                var v = loop[i];
                // Points within 600 of any grid edge are skipped.
                if (v.X < 600 || v.Y < 600 || v.X > grid.Width - 600 || v.Y > grid.Height - 600) continue;
                // The direction is the central difference of the two neighbours; a zero-length one
                // is dropped.
                var d = loop[i + 1] - loop[i - 1];
                if (d.LengthSquared() > 1e-6f) cand.Add((v, Vector2.Normalize(d)));
            }
        }
        // Greedy max-min, seeded toward the middle of the tile.
        var chosen = new List<(Vector2 P, Vector2 Dir)>();
        var centre = new Vector2((float)grid.Width / 2f, (float)grid.Height / 2f);
        var want = opt.Spawns + opt.Regens;
        // Each round takes the candidate whose nearest chosen point is farthest away; the first
        // round takes the candidate nearest the centre, since its scores are negated squared
        // distances.
        while (chosen.Count < want && cand.Count > 0)
        {
            var best = 0; float bestD = -1;
            for (var i = 0; i < cand.Count; i++)
            {
                var d = chosen.Count == 0 ? -Vector2.DistanceSquared(cand[i].P, centre) : chosen.Min(c => Vector2.DistanceSquared(c.P, cand[i].P));
                // The first pass accepts the first candidate outright, because every score in
                // that pass is negative.
                if ((chosen.Count == 0 ? i == 0 || d > bestD : d > bestD)) { best = i; bestD = d; }
            }
            chosen.Add(cand[best]);
            cand.RemoveAt(best);
        }
        int s = 0;
        foreach (var (spot, dir) in chosen)
        {
            // spot is in grid coordinates and is converted to world here; its height comes from
            // the conformed terrain.
            var x = grid.WorldX(spot.X); var z = grid.WorldZ(spot.Y);
            var pos = new Vector3((float)x, RoadTerrain.Ground(doc, x, z), (float)z);
            // The heading is measured from the +Z axis toward +X: a direction of (0, 1) gives 0,
            // and (1, 0) gives π/2.
            var rot = MathF.Atan2(dir.X, dir.Y);
            if (s < opt.Spawns) { project.Mission.Objects.Add(MapObject.Spawn(pos, rot)); rep.Spawns++; }
            else { project.Mission.Objects.Add(MapObject.Regen(pos, rot)); rep.Regens++; }
            s++;
        }
    }
}
