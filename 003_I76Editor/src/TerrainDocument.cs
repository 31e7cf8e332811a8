using System.Linq;
using I76.Editor.Objects;
using I76.Editor.Paths;
using I76.Editor.Roads;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;

namespace I76.Editor;

/// <summary>A half-open rectangle on the sample grid. Offsets are absolute sample
/// coordinates; a sample at world x = sx * 64, z = sz * 64.</summary>
public readonly record struct SampleRect(int X0, int Z0, int X1, int Z1)
{
    /// <summary>
    /// Inclusive on both ends despite the type's summary: a rect of one sample (X0 == X1) is 1
    /// wide, so (0,0,127,127) spans 128 samples.
    /// </summary>
    public int Width => X1 - X0 + 1;
    public int Height => Z1 - Z0 + 1;

    /// <summary>
    /// Inclusive overlap test: rects that share only an edge sample count as intersecting.
    /// </summary>
    public bool Intersects(SampleRect o) => X0 <= o.X1 && o.X0 <= X1 && Z0 <= o.Z1 && o.Z0 <= Z1;

    public SampleRect Union(SampleRect o) => new(Math.Min(X0, o.X0), Math.Min(Z0, o.Z0), Math.Max(X1, o.X1), Math.Max(Z1, o.Z1));

    /// <summary>
    /// Grows every side by n samples; a negative n shrinks, and nothing clamps the result to the
    /// map.
    /// </summary>
    public SampleRect Expand(int n) => new(X0 - n, Z0 - n, X1 + n, Z1 + n);

    public bool Contains(int sx, int sz) => sx >= X0 && sx <= X1 && sz >= Z0 && sz <= Z1;
}

/// <summary>Mutable in-memory height grid for the editor. Values are raw u16: bits
/// 0–11 are height (0–4095), bits 12–15 belong to the game and round-trip verbatim.
///
/// Tiles alias: a few inherited missions reference one tile from many cells, so every
/// sample remembers all of its cells and an edit always shows every cell it changed.</summary>
public sealed class TerrainDocument : IMapDocument
{
    public const int MaxHeight = 4095;

    /// <summary>Where each tile appears in the grid (tile → cells). Usually one cell
    /// each; an aliased tile has several, and every edit shows all of them.</summary>
    private readonly List<(int Z, int X)>[] _cells;
    /// <summary>Source edits since the last save. Counted, not latched, so Undo can
    /// tell when the last one was walked back and the file read as saved again.
    /// Only real edits count; re-based base edits do not, so they cannot arm a
    /// rewrite.</summary>
    private int _dirty;
    /// <summary>Bumped on every change that draws. Object edits count too, so a
    /// moved crate repaints the map instead of waiting for the next unrelated edit
    /// — and so window-mode detail scenery that vanished on a move comes back the
    /// moment you let go.</summary>
    /// <remarks>Own counter, not the three folded in: a road edit and an object edit
    /// can both land within one revision tick, and one overwriting the other left the
    /// other out of the key — painted heights, roads and objects, but no paths.</remarks>
    private long _revision;
    /// <summary>
    /// Sum of four independent counters. Any one of them moving changes the key, so a road, object
    /// or path edit invalidates a cached view even when no height changed.
    /// </summary>
    public long Revision => _revision + Roads.Version + (Layer?.Version ?? 0) + (Paths?.Version ?? 0);

    /// <summary>The embedded horizon, shown as the editable sixth layer.
    /// Off for <c>-noedit</c> missions: a console can display a terrain but not
    /// rewrite it, and the resident tracker runs on it.</summary>
    public bool HorizonEditable { get; set; } = true;

    public TerrainDocument(TerrainTiles tiles, string baseMission, string? name = null,
        string? sourcePath = null, string? saveDir = null, GameInstall? install = null,
        RoadStore? roads = null)
    {
        Roads = roads ?? new RoadStore(Array.Empty<RoadEdit>());
        Tiles = tiles;
        BaseMission = baseMission;
        Name = name ?? baseMission;
        SourcePath = sourcePath;
        SaveDir = saveDir;
        Install = install;
        // One list per tile index; filled from the 80 × 80 grid below, so a tile used nowhere
        // keeps an empty list.
        _cells = new List<(int Z, int X)>[tiles.TileCount];
        for (int t = 0; t < _cells.Length; t++) _cells[t] = new List<(int, int)>();
        for (int z = 0; z < 80; z++)
            for (int x = 0; x < 80; x++)
            {
                byte t = tiles.TileAt(z, x);
                // 0xFF marks an empty cell with no tile; it has no list entry and Locate treats it
                // as off the map.
                if (t != 0xFF) _cells[t].Add((z, x));
            }
    }

    /// <summary>What the window is called: the arena name from ARENAINFO when looked up,
    /// the .ide name otherwise. Not the base mission, which is often a generic arena
    /// this one was copied from ("Org Aren 2" drew as "Canyon Of Dreams"). Editable: an
    /// imported level names itself from the arena it copies and wants otherwise.</summary>
    public string Name { get; set; }
    /// <summary>The mission block the edits target: NAME/HFIELD/HEIGHTS on save.</summary>
    public string BaseMission { get; private set; }
    /// <summary>The .ide this map writes to; null for -open and -click, which have no file.</summary>
    public string? SourcePath { get; private set; }
    /// <summary>The folder a save writes into. Saving elsewhere is save-as.</summary>
    public string? SaveDir { get; }
    public GameInstall? Install { get; }

    public TerrainTiles Tiles { get; }

    /// <summary>Fired with the sample rect an edit touched.</summary>
    public event Action<SampleRect>? Changed;

    /// <summary>The road source the document works over (TRACKS/ROADS). Owned by
    /// the document, like the height grid: undo and save reach the roads through it.</summary>
    public RoadStore Roads { get; }

    /// <summary>The object layer — props and AI waypoints. Null for a document opened
    /// without a game's catalogue.</summary>
    public ObjectLayer? Layer { get; set; }

    /// <summary>Patrol-route recordings woven into the object file on save. Null for a
    /// document opened without a game.</summary>
    public PathStore? Paths { get; set; }

    /// <summary>True while the document differs from what was last saved. Height,
    /// road and object edits all count: closing or exiting asks about any of them.</summary>
    public bool Modified => _dirty != 0 || Roads.Dirty || Layer is { Version: var v, SavedVersion: var s } && v != s
        || (Paths?.Dirty ?? false) || Look != FileLook;

    /// <summary>The Ext the mission actually carries.</summary>
    public MapLook Look { get; private set; }
    /// <summary>The Ext the file had … the baseline Modified measures against, so editing
    /// the mood away and back does not leave the file dirty.</summary>
    public MapLook FileLook { get; private set; }

    /// <summary>Fired when the mood changes (the 3D view reads the fog from here).</summary>
    public event Action? LookChanged;

    public void InitLook(MapLook file, MapLook current)
    {
        FileLook = file;
        // A null current falls back to the file's own mood, so Modified starts false.
        Look = current ?? file;
    }

    public void SetLook(MapLook look)
    {
        // Setting the same mood is a no-op, so it neither bumps the revision nor fires
        // LookChanged.
        if (look.Equals(Look)) return;
        Look = look;
        _revision++;
        LookChanged?.Invoke();
    }

    // ---------------- sampling ----------------

    /// <summary>Height of one vertex. Nav meters are <c>raw &amp; 0x0FFF</c>.</summary>
    public int GetHeight(int sx, int sz) => (Tiles.Sample(sx, sz) ?? 0) & MaxHeight;

    /// <summary>Locates a vertex's backing sample, or null off the map. A sample sits
    /// at a world corner: world = sample * 64.</summary>
    public bool Locate(int sx, int sz, out int tile, out int offset)
    {
        tile = offset = -1;
        if (sx < 0 || sz < 0) return false;
        // Each tile covers 128 × 128 samples in an 80 × 80 grid of cells. For example, sample
        // (300, 130) falls in cell (z 1, x 2) at offset 2 * 128 + 44 = 300.
        int tx = sx / 128, tz = sz / 128;
        if (tx >= 80 || tz >= 80) return false;
        int t = Tiles.TileAt(tz, tx);
        if (t == 255) return false;
        tile = t;
        offset = (sz % 128) * 128 + sx % 128;
        return true;
    }

    /// <summary>Whether a sample lies on one of the map's tiles.</summary>
    public bool Has(int sx, int sz) => Locate(sx, sz, out _, out _);

    /// <summary>Whether a world position (x, z) lies on the map.</summary>
    public bool Contains(double x, double z) => Has(MapProject.SampleOf(x), MapProject.SampleOf(z));

    public ushort GetSample(int tile, int offset) => Tiles.TileSamples(tile)[offset];

    /// <summary>Sets the 12-bit height, keeping the game's upper four bits.</summary>
    public void SetHeight(int sx, int sz, int raw)
    {
        if (!Locate(sx, sz, out int tile, out int offset)) return;
        // Only the low 12 bits change. Old 0x3005 with raw 5000 is clamped to 4095 and gives
        // 0x3FFF.
        ushort old = GetSample(tile, offset), v = (ushort)((old & 0xF000) | Math.Clamp(raw, 0, MaxHeight));
        // An unchanged value counts as no edit: it is not marked dirty, not redrawn and leaves the
        // revision as it is.
        if (v == old) return;
        Tiles.SetSample(sx, sz, v);
        _dirty++;
        _revision++;
        Notify(tile, new SampleRect(sx, sz, sx, sz));
    }

    public void SetSample(int tile, int offset, ushort value)
    {
        if (GetSample(tile, offset) == value) return;
        // The offset is split into a row-major position inside the tile: offset = oz * 128 + ox.
        int ox = offset % 128, oz = offset / 128;
        // Writes through the tile's first cell. Because cells alias one tile, that single write
        // changes every copy, and the loop below reports each one.
        var (cz, cx) = _cells[tile][0];
        Tiles.SetSample(cx * 128 + ox, cz * 128 + oz, value);
        _dirty++;
        _revision++;
        foreach (var (z, x) in _cells[tile])
        {
            int sx = x * 128 + ox, sz = z * 128 + oz;
            Changed?.Invoke(new SampleRect(sx, sz, sx, sz));
        }
    }

    private void Notify(int tile, SampleRect r)
    {
        Changed?.Invoke(r);
        // Most tiles have one cell, so the extra rects are only sent for aliased tiles.
        if (_cells[tile].Count < 2) return;
        int px = r.X0 / 128, pz = r.Z0 / 128; // the primary cell
        foreach (var (z, x) in _cells[tile])
        {
            if (x == px && z == pz) continue;
            // Shifts the rect by whole tiles from the edited cell to each alias. This assumes r
            // lies inside one cell, which a single sample always does.
            int dx = (x - px) * 128, dz = (z - pz) * 128;
            Changed?.Invoke(new SampleRect(r.X0 + dx, r.Z0 + dz, r.X1 + dx, r.Z1 + dz));
        }
    }

    /// <summary>Raw copy of every sample, for whole-map undo (flatten).</summary>
    public ushort[] Snapshot()
    {
        // One flat array, tile-major: tile t occupies [t * 16384, (t + 1) * 16384).
        var data = new ushort[Tiles.TileCount * 128 * 128];
        for (int t = 0; t < Tiles.TileCount; t++)
            Tiles.TileSamples(t).CopyTo(data.AsSpan(t * 128 * 128));
        return data;
    }

    public bool Restore(ushort[] samples)
    {
        const int n = 128 * 128;
        // A snapshot from a map with a different tile count is refused rather than partly applied.
        if (samples.Length != Tiles.TileCount * n) return false;
        // Through the grid's cells, not the tile's primary one: self-contained missions
        // alias tiles, and restoring a primary cell alone would leave every copy of the
        // tile at the previous height while undo records the whole map as restored.
        for (int t = 0; t < Tiles.TileCount; t++)
        {
            // A tile placed in no cell has nowhere to write through, so it is skipped.
            if (_cells[t].Count == 0) continue;
            for (int i = 0; i < n; i++) PutSample(t, i, samples[t * n + i]);
        }
        // Counts as one edit even when nothing differed, and Changed is not raised here; callers
        // redraw.
        _dirty++;
        _revision++;
        return true;
    }

    /// <summary>Writes one sample in every grid cell its tile appears in. Does not
    /// notify, and does not count as a dirty edit: callers decide that.</summary>
    private void PutSample(int tile, int offset, ushort value)
    {
        if (GetSample(tile, offset) == value) return;
        int ox = offset % 128, oz = offset / 128;
        // As in SetSample, writing via the first cell reaches every aliased copy.
        var (cz, cx) = _cells[tile][0];
        Tiles.SetSample(cx * 128 + ox, cz * 128 + oz, value);
    }

    public void SetModified(bool modified) // save/undo bookkeeping
    {
        // Marking modified keeps any existing count, so it never lowers _dirty below what Undo
        // later walks back.
        _dirty = modified ? Math.Max(1, _dirty) : 0;
        if (!modified)
        {
            Roads.MarkSaved();
            if (Layer is { } l) l.SavedVersion = l.Version;
            Paths?.MarkSaved();
        }
    }

    /// <summary>Marks the document saved: heights, road dirtiness and object version together.</summary>
    public void MarkSaved()
    {
        _dirty = 0;
        Roads.MarkSaved();
        if (Layer is { } l) l.SavedVersion = l.Version;
        Paths?.MarkSaved();
    }

    public void Flatten(int raw)
    {
        raw = Math.Clamp(raw, 0, MaxHeight);
        // Writes the height bits only, so the game's upper four bits stay on every sample.
        for (int t = 0; t < Tiles.TileCount; t++)
            if (_cells[t].Count > 0)
                for (int i = 0; i < 128 * 128; i++) PutSample(t, i, (ushort)((GetSample(t, i) & 0xF000) | raw));
        _dirty++;
        _revision++;
        Changed?.Invoke(Bounds());
    }

    /// <summary>The inclusive sample rect the tiles cover.</summary>
    public SampleRect Bounds()
    {
        var (minZ, maxZ, minX, maxX) = Tiles.Bounds();
        // Tile bounds are in cells. Cells x 2..3 give samples 256..511.
        return new SampleRect(minX * 128, minZ * 128, (maxX + 1) * 128 - 1, (maxZ + 1) * 128 - 1);
    }

    /// <summary>Whether this document's file is outside the save folder. Anything there is
    /// save-as: a copy of JungleBase, Crashed01 or the OIGAS preview must never land on
    /// the game maps themselves.</summary>
    public bool NeedsSaveAs => SourcePath == null || SaveDir == null
        || !MapSaver.SameFolder(System.IO.Path.GetDirectoryName(
                System.IO.Path.GetFullPath(SourcePath)), SaveDir);

    /// <summary>Saves over the mission's own .ide/.map/.oig⇄OIGAS.ite, rebuilding the
    /// lot from that base (in MapSaver). A document not under the save folder is
    /// save-as only: pass the new name, or this throws.</summary>
    public IReadOnlyList<string> Save(string? newName = null, string? displayName = null)
    {
        if (SourcePath == null || SaveDir == null)
            throw new InvalidOperationException("this map has no file to save over");
        if (NeedsSaveAs && newName == null)
            throw new InvalidOperationException("a map that is not in the save folder is saved under a new name");
        var (project, written) =
            MapSaver.Save(this, SourcePath, SaveDir, Install, newName, displayName, Roads);
        BaseMission = project.Name;
        // The new source is the written file whose name matches the project's mission file; First
        // throws if the saver wrote none.
        SourcePath = written.First(f => System.IO.Path.GetFileName(f)
            .Equals(project.MissionFileName, StringComparison.OrdinalIgnoreCase));
        Name = project.Mission.ArenaName is { Length: > 0 } a ? a.Trim() : project.Name;
        // Must come before MarkSaved so that Modified reads false afterwards.
        FileLook = Look; // the file now says what the editor says: Modified measures against this
        MarkSaved();
        return written;
    }
}
