using System.IO;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using I76.Editor.Objects;
using I76.Editor.Paths;
using I76.Editor.Roads;

namespace I76.Editor;

/// A map written over from the document, under its own name or a new one.
public static class MapSaver
{
  /// A name a map can be saved under.
  public static bool ValidName(string name) => MapProject.IsValidStem(name);

  /// The longest listed name.
  public const int MaxDisplayName = 15;

  /// A listed name the game can show: every character printable, and no
  /// longer than <see cref="MaxDisplayName"/>.
  public static bool ValidDisplayName(string name)
    => name.Length is >= 1 and <= MaxDisplayName && name.All(c => c is >= ' ' and <= '~');

  /// Writes the document over its map under <paramref name="newName"/> (its own
  /// name when null), the terrain from the document and everything else
  /// read back from the file, and returns the map now loaded from it with
  /// the files written.
  /// A map read from outside the save folder can be saved only under a
  /// new name.
  public static (MapProject Project, IReadOnlyList<string> Written) Save(
    IMapDocument doc, string sourcePath, string saveDir, GameInstall? install,
    string? newName, string? displayName, RoadStore? roads = null)
  {
    // The map is reloaded from disk, so anything the document doesn't carry is written back
    // exactly as it was in the file.
    var existing = MapProject.Load(sourcePath, install);
    CopyHeights(doc, existing.Terrain);
    if (doc is TerrainDocument { Layer: { } layer }) layer.ApplyTo(existing.Mission);
    if (roads is { Dirty: true }) roads.WriteTo(existing.Mission);
    if (doc is TerrainDocument { Paths: { Dirty: true } paths }) paths.WriteTo(existing.Mission);
    // The look only when it was changed, so an untouched map keeps its own.
    if (doc is TerrainDocument { Look: { } look } && !look.Equals(existing.Mission.Look))
      existing.Mission.Look = look;
    // Saving under the map's own name is allowed only when its file already sits in the save
    // folder.
    var inPlace = SameFolder(Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, saveDir);
    if (newName is null && !inPlace)
      throw new InvalidOperationException("a map outside the save folder is saved under a new name");
    if (newName is not null)
    {
      if (!ValidName(newName)) throw new ArgumentException(
        $"map name '{newName}': 1-{MapProject.MaxStem} letters, digits and underscores");
      if (displayName is not null && !ValidDisplayName(displayName)) throw new ArgumentException(
        $"listed name '{displayName}': 1-{MaxDisplayName} characters");
      // A .msn map saved under a new name becomes .cbt for Nitro installs and .lvl otherwise.
      // Other extensions pass null.
      var ext = existing.Extension.Equals(".msn", StringComparison.OrdinalIgnoreCase)
        ? (install?.IsNitro == true ? ".cbt" : ".lvl") : null;
      existing = existing.CloneAs(newName, displayName, ext);
    }
    return (existing, existing.SaveTo(saveDir));
  }

  /// Same folder: paths compare without case on Windows.
  public static bool SameFolder(string a, string b)
  {
    string norm(string s) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(s));
    var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    return string.Equals(norm(a), norm(b), cmp);
  }

  /// Copies the heights of every tile the document has into the map's
  /// own terrain, where they differ.
  public static void CopyHeights(IMapDocument doc, TerrainTiles into)
  {
    // Heights are copied tile by tile, so both sides must have the same tile count or the indices
    // would not line up.
    if (doc.Tiles.TileCount != into.TileCount)
      throw new InvalidOperationException("the document and the map's terrain have different tiles");
    // The grid is 80 by 80 tiles, each 128 by 128 samples. Example: tile tx=3, ty=2 fills X
    // 384..511 and Z 256..383.
    for (var ty = 0; ty < 80; ty++)
    {
      for (var tx = 0; tx < 80; tx++)
      {
        // 255 in the tile map marks a cell with no tile, and its samples are left alone.
        if (doc.Tiles.TileAt(ty, tx) == 255) continue;
        var src = doc.Tiles.TileSamples(doc.Tiles.TileAt(ty, tx));
        for (var dz = 0; dz < 128; dz++)
          for (var dx = 0; dx < 128; dx++)
          {
            var X = tx * 128 + dx;
            var Z = ty * 128 + dz;
            var h = src[dz * 128 + dx];
            // Only differing samples are written, so unchanged terrain is not touched.
            if (into.Sample(X, Z) != h) into.SetSample(X, Z, h);
          }
      }
    }
  }
}

/// Starting a new map: flat ground and a spawn point to drive from.
public static class NewMap
{
  /// The widest a new map is made, in tiles.
  public const int MaxTiles = 4;
  public const int DefaultMetres = 10;

  /// Creates a flat map in the save folder (ground and spawn height given
  /// as metres up; <c>nitro</c> saves it as .cbt rather than .lvl) and
  /// returns it with the files written.
  public static (MapProject Project, IReadOnlyList<string> Written) CreateFlat(
    string saveDir, string name, string displayName, int tiles, double metres, bool nitro)
  {
    if (!MapSaver.ValidName(name)) throw new ArgumentException(
      $"map name '{name}': 1-{MapProject.MaxStem} letters, digits and underscores");
    if (!MapSaver.ValidDisplayName(displayName)) throw new ArgumentException(
      $"listed name '{displayName}': 1-{MapSaver.MaxDisplayName} characters");
    // The tile count is forced into 1..MaxTiles whatever the caller passes.
    tiles = Math.Clamp(tiles, 1, MaxTiles);
    // Heights are stored in tenths of a metre. 10 m gives 100, and anything above 409.5 m is
    // capped at 4095.
    var height = (int)Math.Round(Math.Clamp(metres, 0d, Units.MaxMetres) / Units.HeightScale);
    var project = MapProject.CreateBlank(name, displayName, nitro ? ".cbt" : ".lvl", tiles, tiles, height);

    var bounds = project.WorldBounds();
    // The spawn goes at the middle of the world bounds, level with the flat ground.
    var eye = new System.Numerics.Vector3((bounds.X + bounds.Z) / 2,
      (float)(height * Units.HeightScale), (bounds.Y + bounds.W) / 2);
    project.Mission.Objects.Add(MapObject.Spawn(eye, 0f, 0));
    return (project, project.SaveTo(saveDir));
  }

  /// The maps in the add-on folder, for the start dialogue's list: file
  /// name, the name the game shows, and the path.
  public static List<(string Stem, string Title, string Path)> UserMaps(string? addonDir)
  {
    var maps = new List<(string, string, string)>();
    // A null or missing add-on folder gives an empty list rather than an error.
    if (addonDir is null || !Directory.Exists(addonDir)) return maps;
    foreach (var f in Directory.EnumerateFiles(addonDir).Where(GameInstall.IsMissionFile)
      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
    {
      try
      {
        var doc = MapDocument.Load(f);
        // A blank or whitespace listed name falls back to the file name.
        maps.Add((Path.GetFileNameWithoutExtension(f), doc.ArenaName?.Trim() is { Length: > 0 } n ? n
          : Path.GetFileNameWithoutExtension(f), f));
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException
        or IndexOutOfRangeException) { }
    }
    return maps;
  }
}
