using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Objects;

/// <summary>
/// The catalogue laid out on a grid, for seeing what is on a terrain and how it stands.
/// </summary>
public static class Gallery
{
    /// <summary>Centre-to-centre spacing of the grid cells, in metres.</summary>
    public const float Cell = 170f;

    /// <summary>Size passed when creating the flat gallery map.</summary>
    public const int Tiles = 4;

    /// <summary>Default file stem for the gallery saves.</summary>
    public const string DefaultStem = "gallery";

    /// <summary>Map object types the gallery places.</summary>
    public static bool Wanted(uint type) => type switch { 2 or 3 or 11 or 12 or 13 => true, _ => false };

    /// <summary>One entry per name, sorted by name.</summary>
    public static List<(string Name, uint Type)> Items(IEnumerable<CatalogueItem> catalogue) =>
        catalogue.Where(i => i.Marker == MarkerKind.None && i.Category is not (ObjectCategory.Waypoints or ObjectCategory.Markers or ObjectCategory.Settings) && !i.IsTunnel)
            .Select(i => (i.Name, Wanted(i.Type) ? i.Type : i.TypesSeen.FirstOrDefault(Wanted)))
            .Where(x => x.Item2 != 0).DistinctBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Item1, StringComparer.Ordinal).ToList();

    /// <summary>
    /// At holds world X, height and world Z, matching Footprint.Of.
    /// </summary>
    public sealed record Placed(string Name, uint Type, Vector3 At);

    /// <summary>Grid filled row by row from the given origin.</summary>
    public static List<Placed> Layout(IReadOnlyList<(string Name, uint Type)> items, float y, Vector2 origin)
    {
        // 15 cells of 170 m make 2550 m a side; the grid is capped at 225 items.
        const int perRow = 15;
        // Too many items throws rather than spilling past the grid.
        if (items.Count > perRow * perRow) throw new ArgumentException($"{items.Count} items do not fit {perRow * perRow} cells");
        return items.Select((it, k) => new Placed(it.Name, it.Type,
            new Vector3(origin.X + (k % perRow + 0.5f) * Cell, y, origin.Y + (k / perRow + 0.5f) * Cell))).ToList();
    }

    /// <summary>Builds the gallery map and saves it. Returns the paths written and what was laid.</summary>
    public static (IReadOnlyList<string> Paths, List<Placed> Laid) Build(I76.Formats.Vfs.GameInstall install,
        I76.Formats.Assembly.ModelAssembler asm, string saveDir, string stem, string cacheDir, bool nitro)
    {
        Directory.CreateDirectory(cacheDir);
        // The catalogue cache file is named for the install, so different installs keep separate
        // caches.
        var items = Items(ObjectCatalogue.LoadOrScan(install, asm, Path.Combine(cacheDir, ObjectCatalogue.CacheName(install) + ".json")));

        // Only the project is used from the returned tuple.
        var project = NewMap.CreateFlat(saveDir, stem, "Gallery", Tiles, 10, nitro).Item1;
        var b = project.WorldBounds();
        // The grid starts at the minimum corner of the world bounds.
        var origin = new Vector2(b.X, b.Y);

        // The player spawn sits near the map's corner.
        project.Mission.Objects.RemoveAll(o => o.IsPlayer);
        // The spawn is added after every player object is removed, so the map has exactly one.
        project.Mission.Objects.Add(MapObject.Spawn(new Vector3(origin.X + 30, 10, origin.Y + 30), team: 0));

        // Objects and spawn share height 10, the same value passed to CreateFlat.
        var laid = Layout(items, 10, origin);
        foreach (var p in laid) project.Mission.Objects.Add(MapObject.Create(p.Name, p.Type, p.At));
        return (project.SaveTo(saveDir), laid);
    }
}
