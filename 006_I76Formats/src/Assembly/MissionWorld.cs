using I76.Formats.Mission;
using I76.Formats.Vfs;
using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// The ingredients of one mission's world: its terrain and all its placed
/// parts. Resolving the placed objects needs a <see cref="ModelAssembler"/>,
/// passed in.
/// </summary>
public sealed class MissionWorld
{
    public MissionFile Mission { get; }
    public TerrainTiles Terrain { get; }
    public string TerrainPath { get; }
    /// <summary>
    /// The mission's palette: the one it names, where there is none or that
    /// one exists; otherwise a palette named after the luminance map in its
    /// world settings, as <c>&lt;name&gt;_16.act</c> or <c>&lt;name&gt;.act</c>.
    /// </summary>
    public static string? ResolvePalette(AssetVfs vfs, MissionFile mission)
    {
        var named = mission.Palette();
        // A missing name is returned as is; a named palette that exists wins over the luminance
        // fallback.
        if (named is null || vfs.Exists(named))
            return named;
        string? chained = WorldSettings.Read(mission)?.Luminance;
        // Without a luminance map there is nothing to chain to, so the named palette stands even
        // though it is absent.
        if (string.IsNullOrEmpty(chained))
            return named;
        string stem = Path.GetFileNameWithoutExtension(chained);
        // The _16 variant is tried before the plain one, so it wins when both exist.
        foreach (string candidate in new[] { stem + "_16.act", stem + ".act" })
            if (vfs.Exists(candidate))
                return candidate;
        return named;
    }

    public MissionWorld(AssetVfs vfs, ModelAssembler asm, string msnPath)
    {
        Mission = new MissionFile(msnPath);
        // Terrain must be found before anything else, since heights and placements below read from
        // it.
        string? ter = FindTerrain(vfs.Install, Mission);
        if (ter is null)
            throw new FileNotFoundException(
                $"{Path.GetFileName(msnPath)} needs its terrain " +
                (Mission.TerrainName() ?? Mission.Name + ".ter") +
                " in the game's miss16 or addon folder.");
        TerrainPath = ter;
        Terrain = TerrainTiles.Load(Mission, TerrainPath);
        // The file system is kept for later palette refreshes, footprint decoding and the outside
        // ground.
        _vfs = vfs;
        PaletteName = ResolvePalette(vfs, Mission);
        WdefRefs = Mission.WdefRefs();

        // Keyword entries and nameless objects get no definition; others may still resolve to
        // null.
        Placements = Mission.PlacedObjects().Select(o => new Placement(
            o,
            o.IsKeyword || o.Name.Length == 0 ? null : asm.ResolveDefinition(o.Name),
            false, -1, -1))
            .ToList();

        // Line placements: each line object is laid out piece by piece along
        // its run, measured from the first part of its model.
        int id = 0;
        foreach (var line in LineObjects.Read(Mission))
        {
            string? def = asm.ResolveDefinition(line.Name);
            (Vector3 module, float extent) measured;
            // Only a first part with at least one vertex can be measured; otherwise the line is
            // laid with a zero module and extent.
            if (def is not null && asm.Assemble(def) is { } m
                && m.Parts.FirstOrDefault() is { Mesh: { Vertices.Length: > 0 } b } piece)
            {
                // Extent is how far the piece reaches below its origin, e.g. a lowest vertex at Y
                // = -1.5 gives 1.5.
                measured = (piece.ToModel.T,
                    -b.Vertices.Min(v => v.Y));
            }
            else
            {
                measured = default;
            }
            // Ports count from 0 within each line, while the line id counts across all lines in
            // read order.
            int port = 0;
            // PlacedHeight is handed in so each piece gets its ground height here, which
            // GroundedPosition then leaves alone.
            foreach (var (lc, pos) in I76.Formats.Mission.LineObjects.Placements(
                line, PlacedHeight, measured.module, measured.extent))
                LinePlacements.Add(new Placement(
                    new PlacedObject(line.Name, 0, lc, pos, line.Header),
                    def, OnLine: true, Line: id, Link: port++));
            id++;
        }
    }

    private readonly AssetVfs _vfs;
    public List<Placement> Placements { get; }
    /// <summary>Models the mission draws as "world definition" references.</summary>
    public List<string> WdefRefs { get; private set; }
    /// <summary>
    /// The mission's palette and world definition references, resolved
    /// again after the mission has changed.
    /// </summary>
    public void RefreshLook()
    {
        PaletteName = ResolvePalette(_vfs, Mission);
        WdefRefs = Mission.WdefRefs();
    }

    public string? PaletteName { get; private set; }
    public List<Placement> LinePlacements { get; } = new();

    /// <summary>
    /// Where a mission's terrain lives: the terrain the mission names, in
    /// the install or beside the mission file; failing that, a terrain under
    /// the mission's own name.
    /// </summary>
    public static string? FindTerrain(GameInstall install, MissionFile msn)
    {
        // A named terrain is looked up in the install first, then beside the mission file.
        if (msn.TerrainName() is { } named && (install.FindTerrain(named) ?? Near(named)) is { } hit)
            return hit;
        // A terrain under the mission's own name, beside the mission file
        // before the install.
        return Near(msn.Name + ".ter") ?? install.FindTerrain(msn.Name + ".ter");

        // The comparison ignores case, so "A.TER" beside the mission matches "a.ter".
        string? Near(string name) => Directory.EnumerateFiles(Path.GetDirectoryName(msn.Path)!)
            .FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Where a placed object's datum sits on the ground. Ordinary objects
    /// are tapped from the height map under them; line placements already
    /// carry their heights, from <seealso cref="LineObjects.Placements"/>.
    /// </summary>
    public Vector3 GroundedPosition(Placement p)
    {
        if (p.OnLine)
            return p.Object.Position;
        var pos = p.Object.Position;
        // Height is taken at the stored X and Z; the stored Y is discarded.
        pos.Y = (float)PlacedHeight(p.Object.Position.X, p.Object.Position.Z);
        return pos;
    }

    /// <summary>
    /// Ground height under a world position, for dropping an object onto the
    /// ground. Where any of the four surrounding samples is missing from the
    /// terrain, the outside ground supplies the heights the terrain lacks.
    /// </summary>
    double PlacedHeight(double x, double z)
    {
        // World units map to samples at 0.2 per unit, so x = 12.5 falls between samples 2 and 3 at
        // fx = 0.5.
        double sx = x * SampleScale, sz = z * SampleScale;
        int x0 = (int)Math.Floor(sx), z0 = (int)Math.Floor(sz);
        double S(int a, int k)
            => Terrain.Sample(a, k) is { } m ? m & 0xFFF : Outside!.Raw(a, k);

        bool held = Terrain.Sample(x0, z0).HasValue && Terrain.Sample(x0 + 1, z0).HasValue
            && Terrain.Sample(x0, z0 + 1).HasValue && Terrain.Sample(x0 + 1, z0 + 1).HasValue;
        // When every corner is stored, or there is no outside ground, the plain bilinear path is
        // used, where missing corners read as 0.
        if (!held && Outside is not null)
        {
            double fx = sx - x0, fz = sz - z0;
            double southH = S(x0, z0) + (S(x0 + 1, z0) - S(x0, z0)) * fx;
            double northH = S(x0, z0 + 1) + (S(x0 + 1, z0 + 1) - S(x0, z0 + 1)) * fx;
            return (southH + (northH - southH) * fz) * HeightScale;
        }
        return BilinearHeight(x, z);
    }

    /// <summary>
    /// Nearest terrain sample to a world position.
    /// </summary>
    public static int ToSample(double world)
        => (int)Math.Floor(world * SampleScale + SampleBias);

    public int RawHeightAtSample(int sx, int sz)
        => (Terrain.Sample(sx, sz) ?? 0) & 0xFFF;

    public double GroundHeight(double x, double z)
        => RawHeightAtSample(ToSample(x), ToSample(z)) * HeightScale;

    /// <summary>
    /// Mean world-space ground height across all present sample cells,
    /// weighted by cell area (uniform grid, so a plain average).
    /// </summary>
    public double AverageGroundHeight()
    {
        var (minTx, maxTx, minTz, maxTz) = Terrain.Bounds();
        double sum = 0; long n = 0;
        for (int tx = minTx; tx <= maxTx; tx++)
            for (int tz = minTz; tz <= maxTz; tz++)
            {
                byte id = Terrain.TileAt(tx, tz);
                // Tile id 0xFF and ids past the tile count mark empty cells and are skipped.
                if (id == 0xFF || id >= Terrain.TileCount) continue;
                var s = Terrain.TileSamples(id);
                for (int i = 0; i < s.Length; i++)
                    sum += s[i] & 0xFFF;
                // Each present tile counts as 128 by 128 samples, whatever the length of its
                // sample array.
                n += 128 * 128;
            }
        // With no present tiles the average is 0 rather than a division by zero.
        return n > 0 ? sum / n * HeightScale : 0;
    }

    /// <summary>Lowest ground corner over present samples, world space.
    /// <see cref="AverageGroundHeight"/>'s neighbour.</summary>
    public double LowestGroundHeight()
    {
        var (minTx, maxTx, minTz, maxTz) = Terrain.Bounds();
        int lo = int.MaxValue;
        for (int tx = minTx; tx <= maxTx; tx++)
            for (int tz = minTz; tz <= maxTz; tz++)
            {
                byte id = Terrain.TileAt(tx, tz);
                if (id == 0xFF || id >= Terrain.TileCount) continue;
                var s = Terrain.TileSamples(id);
                for (int i = 0; i < s.Length; i++)
                    lo = Math.Min(lo, s[i] & 0xFFF);
            }
        // With no present tiles the lowest height reads as 0.
        return lo == int.MaxValue ? 0 : lo * HeightScale;
    }

    /// <summary>
    /// Ground height with bilinear interpolation between the four nearest
    /// sample points. <see cref="GroundHeight"/> snaps to the nearest
    /// sample instead. Off the map this returns 0.
    /// </summary>
    public double BilinearHeight(double x, double z)
    {
        double S(int i, int j) => (Terrain.Sample(i, j) ?? 0) & 0xFFF;
        // A sample outside the stored grid reads as height 0.
        double sx = x * SampleScale, sz = z * SampleScale;
        // Positions more than half a sample off either end of the 10240-sample range return 0
        // without sampling.
        if (sx + 0.5 < 0 || sz + 0.5 < 0 ||
            sx + 0.5 > 10240 ||
            sz + 0.5 > 10240)
            return 0;
        int sxi = (int)Math.Floor(sx), szi = (int)Math.Floor(sz);
        double fx = sx - sxi, fz = sz - szi;
        double southH = S(sxi, szi) + (S(sxi + 1, szi) - S(sxi, szi)) * fx;
        double northH = S(sxi, szi + 1) + (S(sxi + 1, szi + 1) - S(sxi, szi + 1)) * fx;
        return (southH + (northH - southH) * fz) * HeightScale;
    }

    // Samples per world unit, the rounding bias of ToSample, and world
    // height per sample unit.
    public const double SampleScale = 0.2;
    public const double SampleBias = 0.5;
    public const double HeightScale = 0.1;

    public Vector3 Centre()
    {
        var (minX, maxX, minZ, maxZ) = Terrain.Bounds();
        // X and Z are swapped here: the Z tile bounds give the world X centre and the X bounds
        // give Z. Each tile spans 128 samples, or 640 world units at 0.2 samples per unit.
        float cx = (minZ + maxZ + 1) * 0.5f * 128 / 0.2f;
        float cz = (minX + maxX + 1) * 0.5f * 128 / 0.2f;
        return new Vector3(cx, (float)GroundHeight(cx, cz), cz);
    }

    /// <summary>
    /// Terrain shading at a sample from its height gradient, taken one
    /// sample out either way: lit by the light vector, faded with the view
    /// distance, and never below the ambient level.
    /// </summary>
    public static double FaithfulLight(Func<int, int, double> sample, int x, int z,
        double viewZ, Vector3 light, double ambient,
        double fadeA, double fadeB, double hdiv = 5.0)
    {
        double h = HeightScale / hdiv;
        // Central differences over two samples, hence the halving.
        double dhdx = (sample(x + 1, z) - sample(x - 1, z)) * h / 2;
        double dhdz = (sample(x, z + 1) - sample(x, z - 1)) * h / 2;
        double nDot = light.Y - dhdx * light.X - dhdz * light.Z;
        // Facing away from the light gives ambient only, with no fog applied.
        if (nDot < 0) return ambient;
        // Fog never darkens below 0.75 of the lit value, and the total is capped at 1.
        double fog = Math.Clamp(viewZ * fadeA + fadeB, 0.75, 1.0);
        return Math.Min(nDot * fog + ambient, 1.0);
    }

    private sealed record FootprintSet(long Mark, List<GroundBox> Boxes);

    /// <summary>Cached: this decodes every asset referenced, so it must not
    /// run on every frame.</summary>
    private FootprintSet? _footprints;

    /// <summary>Changes whenever an object is added, moved or removed.</summary>
    private long PlacementMark()
    {
        var h = new HashCode();
        foreach (var p in Placements.Concat(LinePlacements))
        {
            h.Add(p.Definition);
            h.Add(p.Object.ObjectType);
            h.Add(p.Object.Position);
            foreach (float r in p.Object.Rotation) h.Add(r);
        }
        // The placement count sits in the high word, so adding or removing an object changes the
        // mark even if the hashes collide. Line placements affect only the hash.
        return ((long)Placements.Count << 32) ^ (uint)h.ToHashCode();
    }

    public IReadOnlyList<GroundBox> Footprints()
    {
        long mark = PlacementMark();
        if (_footprints is { Mark: var m } && m == mark)
            return _footprints.Boxes;
        // A fresh assembler is used for each rebuild, and the result is cached under the current
        // mark.
        var boxes = GroundFootprints.Of(this, new ModelAssembler(_vfs));
        _footprints = new FootprintSet(mark, boxes);
        return boxes;
    }

    /// <summary>Where the outside-the-map ground lives for this game.</summary>
    Lazy<OutsideGround>? _outside;

    /// <summary>
    /// Drops the cached outside ground, so the next read loads it afresh.
    /// </summary>
    public void ForgetOutside()
        => System.Threading.Volatile.Write(ref _outside, null);

    /// <summary>
    /// The ground outside the terrain's stored samples, loaded once on first
    /// use; null where there is none.
    /// </summary>
    public OutsideGround? Outside
    {
        get
        {
            var lazy = System.Threading.Volatile.Read(ref _outside);
            if (lazy is null)
            {
                var fresh = new Lazy<OutsideGround>(() => OutsideGround.For(_vfs, this));
                // If two threads race, both take whichever Lazy was stored first, so the ground
                // loads only once.
                lazy = System.Threading.Interlocked.CompareExchange(ref _outside, fresh, null) ?? fresh;
            }
            // The getter may return null where the game has no outside ground.
            return lazy.Value;
        }
    }
}
