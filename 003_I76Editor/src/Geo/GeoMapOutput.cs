using System.Text;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Geo;

/// <summary>Saving a built map to the game's folder, and the small text that goes with it.</summary>
public static class GeoMapOutput {
    /// <summary>The name as typed -> the default file name of at most eight characters. ASCII letters,
    /// digits and underscores are kept, anything else drops and the name is truncated; an all-symbol
    /// name comes out empty.</summary>
    public static string StemOf(string name) {
        // Only ASCII letters, digits and underscores survive. For example, "Dry Creek #2" becomes
        // "DryCreek2", then "drycreek".
        string s = new([.. name.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_')]);
        // Lower case for the default, before the eight letters are cut.
        s = s.ToLowerInvariant();
        // A name longer than eight characters is cut to its first eight; a shorter one is kept
        // whole.
        return s.Length <= 8 ? s : s[..8];
    }

    /// <summary>The Grasslands look a new map gets: the level's own palette, sky, ground and horizon,
    /// at <paramref name="hour"/>. 09:00 is the default.</summary>
    public static MapLook GrasslandLook(int hour = 9)
        => new("p17_16.act", "nk_6cld7.map", "tp011gr6.map", "p17_16.hzd", hour);

    /// <summary>The look against what this install actually contains (<see cref="MapLookCatalog"/>):
    /// a named file it lacks is swapped for the first one the install has and noted, and the result is
    /// then fitted by the catalog. Only this install can know this.</summary>
    public static MapLook Checked(MapLook look, MapLookCatalog catalog, List<string> notes) {
        string Pick(IReadOnlyList<LookChoice> from, string name, string what) {
            // A name the catalog finds is kept as it is, and no note is added.
            if (MapLookCatalog.Find(from, name) is { } c) return c.Name;
            notes.Add(what + " '" + name + "' is not in this install's archive");
            // If the catalog list is empty, the original name is kept, so the look never ends up
            // with an empty file name.
            return from.Count > 0 ? from[0].Name : name;
        }
        var match = look with {
            Sky = Pick(catalog.Skies, look.Sky, "sky"),
            Ground = Pick(catalog.Grounds, look.Ground, "ground"),
            Horizon = Pick(catalog.Horizons, look.Horizon, "horizon"),
            Palette = Pick(catalog.Palettes, look.Palette, "palette"),
        };
        // The swapped look is fitted by the catalog last, so whatever Suited changes applies to
        // the replacement files.
        return catalog.Suited(match);
    }

    /// <summary>
    /// Writes the project to the game's folder. <paramref name="i76"/> saves the .lvl, <paramref name="nitro"/>
    /// the .cbt (both games read the same .ter). Returns every file written, and the two mission files by
    /// extension (see <see cref="MapProject.CloneAs"/>).
    /// </summary>
    public static IReadOnlyList<string> Save(MapProject project, GeoMapOptions opt, string dir, bool i76, bool nitro,
            out string? lvl, out string? cbt) {
        var files = new List<string>();
        lvl = cbt = null;
        if (i76) {
            // A project that already has the wanted extension is saved as it is; otherwise a copy
            // under the same name is made with that extension.
            var p = project.Extension == ".lvl" ? project : project.CloneAs(project.Name, null, ".lvl");
            files.AddRange(p.SaveTo(dir));
            lvl = p.MissionFileName;
        }
        if (nitro) {
            // When both games are wanted, the second save writes the shared .ter again.
            var p = project.Extension == ".cbt" ? project : project.CloneAs(project.Name, null, ".cbt");
            files.AddRange(p.SaveTo(dir));
            cbt = p.MissionFileName;
        }
        // Distinct removes files that both saves report, such as the shared .ter, so each appears
        // once in the list.
        return files.Distinct().ToList();
    }

    /// <summary>The readme that goes with the files: the area, the heights, the roads per kind, and the
    /// one sentence of where the elevation and the roads came from (the ODbL asks for the credit).</summary>
    public static string Readme(GeoMapOptions opt, GeoMapReport r, string? lvl, string? cbt, bool allRoads,
            IEnumerable<string> notes) {
        // Invariant culture keeps decimal points as dots in the readme whatever the machine's
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Lines end with a bare '\n' on every platform, not Environment.NewLine.
        void Nl(string s = "") => sb.Append(s).Append('\n');
        string F(FormattableString f) => f.ToString(inv);
        // The file name the reader installs: the report is saved with the map, so the name says which
        // map it is about (the dialog's name goes to the addon list, which the file name can differ from).
        Nl($"{opt.DisplayName}  ({opt.Name})");
        Nl(new string('=', 40));
        Nl();
        Nl("A playable Interstate '76 / Nitro Pack map made from real terrain and roads by I26 "
           + "(the map editor's New map from real world).");
        Nl();
        // The box as typed and the ground it actually is, which differ: the map is a whole number of
        // tiles (640 m each) centred on the box. The reader is told so.
        var g = r.Grid;
        Nl("Area (WGS84)");
        Nl(F($"  corner A  {opt.LatA:0.000000}, {opt.LonA:0.000000}"));
        Nl(F($"  corner B  {opt.LatB:0.000000}, {opt.LonB:0.000000}"));
        // Box size and map size are printed side by side because the map is rounded to whole 640 m
        // tiles. A 2.0 km wide box, for example, becomes a map 4 tiles or 2.56 km wide.
        Nl(F($"  {g.BoxWidth / 1000.0:0.0} km east-west by {g.BoxHeight / 1000.0:0.0} km north-south; the map is ")
           + F($"{g.Cols} x {g.Rows} tiles = {g.Tiles} tiles of 640 m ({g.Width / 1000.0:0.00} x {g.Height / 1000.0:0.00} km), centred on the box."));
        if (g.CropNote is { } crop) Nl("  Note: " + crop + ".");
        Nl("  North is +Z (up the screen in the map editor), east is +X, one world unit is one metre.");
        Nl();
        Nl("Terrain");
        Nl(F($"  Elevation in the area: {r.Heights.MinMetres:0} to {r.Heights.MaxMetres:0} m above sea level."));
        // Heights are stored in tenths of a metre above an offset. A raw value of 1234 is printed
        // as 123.4 m, compared with the format's ceiling of 409.5 m.
        Nl(F($"  Stored as tenths of a metre above {r.Heights.OffsetMetres:0.0} m (the lowest ground less ")
           + F($"10 m); the highest sample is {r.Heights.Raw.Max() / 10.0:0.0} m of the ")
           + "format's 409.5 m.");
        Nl(r.Heights.Compressed
            ? F($"  The relief did not fit, so every height is multiplied by {r.Heights.Scale:0.000} (vertically compressed).")
            : "  No vertical compression.");
        Nl("  Resampled bicubically from AWS terrain tiles (zoom 14, about 6.7 m a pixel) onto the "
           + "game's 5 m grid in a local equirectangular projection.");
        Nl();
        Nl("Roads");
        Nl(F($"  {r.Roads} roads, {r.RoadPoints} points, {r.RoadMetres / 1000.0:0.0} km, from ")
           + F($"OpenStreetMap highway ways ({(allRoads
              ? "motorway to residential, living streets and service roads"
              : "motorway, trunk, primary, secondary and tertiary and their links, unclassified and track")})."));
        Nl("  Motorway to tertiary (and links, and paved others) are ASPHALT; unclassified, track and ways tagged unpaved are DIRT.");
        Nl("  The ground is cut and filled along every road (10 % grade limit, 8 m flat, 14 m shoulder) "
           + "as the editor's road tool does; a bridge keeps a straight grade between its ends with the ground "
           + "filled up to the deck (the engine puts a road on the ground, and no bridge pieces are laid), a tunnel is left on the surface.");
        // Road kinds are listed with the longest total length first.
        foreach (var kv in r.ByHighway.OrderByDescending(k => k.Value.Metres))
            Nl(F($"    {kv.Key,-16} {kv.Value.Ways,5} roads {kv.Value.Metres / 1000.0,7:0.0} km"));
        Nl(F($"  {r.Bridges} bridge roads (the deepest fill {r.MaxBridgeFill:0} m) and {r.Tunnels} tunnel roads. ")
           + "Junctions are plain overlaps of roads (no intersection pieces).");
        if (!allRoads) Nl("  Residential streets and other minor roads are not in this map (run with --roads all).");
        Nl();
        Nl("Play");
        Nl(F($"  {r.Spawns} spawn points and {r.Regens} regen pads along the main roads; a melee map."));
        Nl();
        Nl("Files");
        // The .ter is always listed; each mission file appears only if it was written.
        foreach (var m in new[] { lvl, cbt, opt.Name + ".ter" })
            if (m != null) Nl("  " + m);
        // If no mission file was written, this falls through to the Nitro Pack wording.
        Nl(lvl != null && cbt != null ? $"  ({lvl} is for Interstate '76, {cbt} for the Nitro Pack; both use the same .ter)"
           : lvl != null ? "  (for Interstate '76)" : "  (for the Nitro Pack)");
        Nl();
        Nl("Install");
        Nl($"  Copy these files into the game's addon\\ folder. The map appears in the melee arena list as \"{opt.DisplayName}\".");
        Nl();
        // Install notes go just before the attributions, and the credit block is always written.
        foreach (var n in notes) Nl("Note: " + n);
        Nl("Sources and attributions");
        Nl("  Elevation: Mapzen/AWS Terrain Tiles (https://registry.opendata.aws/terrain-tiles/), which "
           + "for the United States come from USGS 3DEP.");
        Nl("  Roads: (c) OpenStreetMap contributors, Open Database Licence (ODbL), "
           + "https://www.openstreetmap.org/copyright, through the Overpass API. "
           + "This map contains data derived from OpenStreetMap; if you share it, keep this credit.");
        Nl("  Made with I26 (https://i26.example).");
        return sb.ToString();
    }
}
