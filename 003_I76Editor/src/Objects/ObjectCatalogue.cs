/*
 * Builds the list of objects the editor can place. It starts with every name the stock mission
 * files place and adds fixed sets of extras, hand-placed road pieces and markers. Scan reads each
 * mission file and groups placements by lower-case name. It then assembles each model to measure
 * its bounding box and tunnel band, and uses Classify to pick a category or drop the name.
 * LoadOrScan puts a JSON cache in front of Scan. The cache is keyed on the archive and mission
 * files, so a changed install forces a rescan. Both paths pass the list through Numbered, so
 * CatalogueIndex matches the item's position in the returned list.
 */
namespace I76.Editor.Objects
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Numerics;
    using System.Text;
    using System.Text.Json;
    using I76.Formats.Assembly;
    using I76.Formats.Mission;
    using I76.Formats.Mission.Edit;
    using I76.Formats.Vfs;

    // The catalogue a level designer places from: every object the shipped
    // missions place, plus hand-listed extras, road pieces and markers.
    public static class ObjectCatalogue
    {
        /// <summary>
        /// Stored in every cache file and compared on load. Raising it makes LoadOrScan reject all
        /// existing caches and rescan.
        /// </summary>
        public const int CacheVersion = 6;

        // The points a level is built around: spawn, regen and checkpoint,
        // and the four flags.
        public static IEnumerable<CatalogueItem> MarkerItems()
        {
            // Markers never pass through Classify, so type 1 here does not make them Scripted.
            yield return new CatalogueItem
            {
                Name = "spawn", Category = ObjectCategory.Markers, Marker = MarkerKind.Spawn,
                Type = 1, InMelee = true,
            };
            yield return new CatalogueItem
            {
                Name = "regen", Category = ObjectCategory.Markers, Marker = MarkerKind.Regen,
                Type = 1, InMelee = true,
            };
            yield return new CatalogueItem
            {
                Name = "check1", Category = ObjectCategory.Markers, Marker = MarkerKind.Checkpoint,
                Type = 1, InMelee = true,
            };
            // Yields a1flag1 to a1flag4, each with its own .sdf definition and type 2. Scan merges
            // any of these that the missions already place into the existing item.
            for (int t = 1; t <= 4; t++)
            {
                yield return new CatalogueItem
                {
                    Name = "a1flag" + t, Definition = "a1flag" + t + ".sdf",
                    Category = ObjectCategory.Markers, Marker = MarkerKind.Flag,
                    Type = 2, InMelee = true,
                };
            }
        }

        /// <summary>
        /// Returns null for a name that must not appear in the catalogue. The checks run in a fixed
        /// order and the first match wins, so a name that fits several rules gets the earliest one.
        /// Example: "scros_1" with type 4 has length 7 and '_' second from the end, so it returns
        /// Roadside at the 's' rule before the type 4 check. Example: "bfdepot1" with type 2 and an
        /// 8 by 5 footprint reaches the last 'b' rule; 8 × 5 = 40 ≥ 30, so it is a building.
        /// </summary>
        public static ObjectCategory? Classify(string name, uint type, bool vehicle, float width, float depth)
        {
            // Lower-cased once so that every prefix test below can use ordinal comparison. Callers
            // must pass a non-empty name, because n[0] is read below.
            string n = name.ToLowerInvariant();
            // Road pieces are their own tool.
            if (HandPieces.ContainsKey(n))
            {
                // This check runs before the type test on the next line. The hand pieces carry
                // types 80 and 82, which fall in the range that test rejects.
                return ObjectCategory.RoadPieces;
            }
            // The mask keeps the high nibble, so types 0x50 through 0x5F (80 to 95) are left out.
            // So is any name the intersection piece catalogue knows.
            if ((type & 0xF0) == 0x50 || I76.Editor.Intersections.PieceCatalogue.Lookup(name) != null)
            {
                return null;
            }
            // A vehicle is scripted, not placed.
            if (vehicle || type == 1 || type is >= 7 and <= 9)
            {
                return ObjectCategory.Scripted;
            }
            // For "bhyceme" names only a last character up to '3' counts as a fence. "bhyceme2" is
            // a fence, while "bhyceme5" falls through to the later rules.
            if (n.StartsWith("afence", StringComparison.Ordinal)
                || n.StartsWith("bcaikwl", StringComparison.Ordinal)
                || (n.StartsWith("bhyceme", StringComparison.Ordinal) && n[^1] <= '3'))
            {
                return ObjectCategory.Fences;
            }
            // The "be" prefix catches names like "bebridga" and "betunnl1". Because this test
            // comes earlier, those are never judged by footprint as buildings.
            if (n.StartsWith("aaramp", StringComparison.Ordinal) || n.StartsWith("be", StringComparison.Ordinal) || type == 12)
            {
                return ObjectCategory.Structures;
            }
            // Any remaining name starting with 'n' is vegetation, whatever its type.
            if (n[0] == 'n')
            {
                return ObjectCategory.Vegetation;
            }
            // The length guard keeps n[^2] in range and rejects very short 's' names.
            if (n[0] == 's' && n.Length >= 4 && n[^2] == '_')
            {
                return ObjectCategory.Roadside;
            }
            if (type == 4)
            {
                return ObjectCategory.Roadside;
            }
            if (n.StartsWith("atpole", StringComparison.Ordinal) || n.StartsWith("bczlite", StringComparison.Ordinal)
                || n.StartsWith("aphone", StringComparison.Ordinal) || n.StartsWith("aobilbd", StringComparison.Ordinal)
                || n.StartsWith("adumps", StringComparison.Ordinal) || n.StartsWith("augate", StringComparison.Ordinal))
            {
                return ObjectCategory.Roadside;
            }
            // A 'b' model with a large footprint is a building.
            if (n[0] == 'b' && width * depth >= 30f)
            {
                // Width and depth are the bounding-box spans in X and Z. A 'b' model under 30
                // square units falls through to Props.
                return ObjectCategory.Buildings;
            }
            return ObjectCategory.Props;
        }

        /// <summary>
        /// Builds the list in four passes: the hand-listed Unplaced props, the nitro-map
        /// structures, the hand pieces, and then every name the missions place. Markers come last.
        /// Each extra is skipped when the missions already place that name or the archive has no
        /// matching .sdf. Any model that assembles to no parts is also skipped.
        /// </summary>
        public static List<CatalogueItem> Scan(GameInstall install, ModelAssembler asm, Action<string> log = null)
        {
            // Per name it keeps: how often each object type was used, the total placement count,
            // the set of maps, and two flags. Melee is set when a placement comes from a file
            // where crash is false; Crash is set when a placement comes from a file where crash is
            // true.
            var groups = new Dictionary<string, (Dictionary<uint, int> Types, int Placed, HashSet<string> Maps,
                bool Melee, bool Crash)>(StringComparer.OrdinalIgnoreCase);
            // Distinct stops files from being counted twice when the mission and add-on
            // directories are the same path.
            foreach (string dir in new[] { install.MissionDir, install.AddonDir }.Where(d => d != null).Distinct())
            {
                // Sorting the file names makes the scan order, and so the per-name map sets and
                // counts, the same on every run.
                foreach (string file in Directory.EnumerateFiles(dir).Where(GameInstall.IsMissionFile).Order())
                {
                    MapDocument doc;
                    try
                    {
                        // A file that fails to load with one of the listed exceptions is skipped,
                        // so one bad mission does not stop the scan.
                        doc = MapDocument.Load(file);
                    }
                    catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
                    {
                        continue;
                    }
                    string kind = Path.GetExtension(file).ToLowerInvariant();
                    string map = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    // Only .msn files can be crash files. Under the base-game profile, a map
                    // listed among the base arenas counts as not crash, so its placements set
                    // Melee instead.
                    bool crash = kind == ".msn" && (install.Profile != GameProfile.BaseGame
                        || !Array.Exists(MissionTitles.BaseArenas, a => a.Item2 == map));
                    foreach (MapObject o in doc.Objects)
                    {
                        string name = o.Name.TrimStart('#').ToLowerInvariant();
                        // The leading '#' is stripped before grouping, so "#abarrel1" and
                        // "abarrel1" count as one name. Players, objects whose role is not Object,
                        // and names that become empty are skipped.
                        if (name.Length == 0 || o.IsPlayer || o.Role != MapRole.Object)
                        {
                            continue;
                        }
                        if (!groups.TryGetValue(name, out var g))
                        {
                            groups[name] = g = (new Dictionary<uint, int>(), 0, [], false, false);
                        }
                        // Types and Maps are reference types, so these updates change the stored
                        // dictionary and set directly.
                        g.Types[o.ObjectType] = g.Types.GetValueOrDefault(o.ObjectType) + 1;
                        g.Maps.Add(map);
                        // The group is a value tuple, and TryGetValue handed back a copy. The
                        // counter and flags must therefore be written back as a new tuple, or the
                        // increments would be lost.
                        groups[name] = (g.Types, g.Placed + 1, g.Maps, g.Melee || !crash, g.Crash || crash);
                    }
                }
            }

            var items = new List<CatalogueItem>();
            var tunnels = new List<CatalogueItem>();
            // Only logs archive models that no mission places. Nothing from this loop goes into
            // the catalogue.
            foreach (string name in UnplacedNames(asm.Vfs, groups.Keys))
            {
                log?.Invoke("unplaced: " + name);
            }
            // Each extra is measured the same way: every vertex of every part is moved into model
            // space, and the min and max corners are kept.
            foreach (var (name, type) in Unplaced)
            {
                // A name the missions already place is left to the grouped pass at the end. That
                // pass has real counts and map data for it.
                if (groups.ContainsKey(name) || !asm.Vfs.Exists(name + ".sdf"))
                {
                    continue;
                }
                AssembledModel m = asm.Assemble(name + ".sdf");
                if (m?.Parts is not { Count: > 0 })
                {
                    continue;
                }
                // The corners start at the opposite extremes, so the first vertex sets both.
                Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
                foreach (ModelPart p in m.Parts)
                {
                    foreach (Vector3 v0 in p.Mesh.Vertices)
                    {
                        Affine a = p.ToModel; Vector3 v = a.Apply(v0);
                        mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v);
                    }
                }
                // Classify sees the footprint as the X and Z spans of the model-space box.
                ObjectCategory? cat = Classify(name, type, false, mx.X - mn.X, mx.Z - mn.Z);
                if (cat == null)
                {
                    continue;
                }
                (float tx, float tz0, float tz1, float tw)? tun = TunnelOf(m);
                // Extras go into a separate list that is appended after the placed names. These
                // have Placed and Maps left at zero, and NotInStockMaps marks them.
                tunnels.Add(new CatalogueItem
                {
                    TunnelX = tun?.tx ?? 0,
                    TunnelZ0 = tun?.tz0 ?? 0,
                    TunnelZ1 = tun?.tz1 ?? 0,
                    TunnelWidth = tun?.tw ?? 0,
                    Name = name, Category = cat.Value, Type = type, TypesSeen = [type],
                    Definition = name + ".sdf", NotInStockMaps = true,
                    MinX = mn.X, MinY = mn.Y, MinZ = mn.Z, MaxX = mx.X, MaxY = mx.Y, MaxZ = mx.Z,
                });
            }
            // Structures only the built-in nitro maps place.
            foreach (var (name, (type, inMelee)) in NitroPackStructures)
            {
                // Nitro structures use the type and melee flag from their table entry. InCampaign
                // is simply the opposite of that flag.
                if (groups.ContainsKey(name) || !asm.Vfs.Exists(name + ".sdf"))
                {
                    continue;
                }
                AssembledModel m = asm.Assemble(name + ".sdf");
                if (m?.Parts is not { Count: > 0 })
                {
                    continue;
                }
                Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
                foreach (ModelPart p in m.Parts)
                {
                    foreach (Vector3 v0 in p.Mesh.Vertices)
                    {
                        Affine a = p.ToModel; Vector3 v = a.Apply(v0);
                        mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v);
                    }
                }
                ObjectCategory? cat = Classify(name, type, false, mx.X - mn.X, mx.Z - mn.Z);
                if (cat == null)
                {
                    continue;
                }
                (float tx, float tz0, float tz1, float tw)? tun = TunnelOf(m);
                tunnels.Add(new CatalogueItem
                {
                    TunnelX = tun?.tx ?? 0,
                    TunnelZ0 = tun?.tz0 ?? 0,
                    TunnelZ1 = tun?.tz1 ?? 0,
                    TunnelWidth = tun?.tw ?? 0,
                    Name = name, Category = cat.Value, Type = type, TypesSeen = [type],
                    Definition = name + ".sdf", NitroMapsOnly = true, InMelee = inMelee, InCampaign = !inMelee,
                    MinX = mn.X, MinY = mn.Y, MinZ = mn.Z, MaxX = mx.X, MaxY = mx.Y, MaxZ = mx.Z,
                });
            }
            // The hand-placed road pieces, flagged by whether the nitro maps use them.
            foreach (var (name, type) in HandPieces)
            {
                if (groups.ContainsKey(name) || !asm.Vfs.Exists(name + ".sdf"))
                {
                    continue;
                }
                AssembledModel m = asm.Assemble(name + ".sdf");
                if (m?.Parts is not { Count: > 0 })
                {
                    continue;
                }
                Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
                foreach (ModelPart p in m.Parts)
                {
                    foreach (Vector3 v0 in p.Mesh.Vertices)
                    {
                        Affine a = p.ToModel; Vector3 v = a.Apply(v0);
                        mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v);
                    }
                }
                // Pieces the nitro maps use are flagged NitroMapsOnly and InMelee; the rest are
                // flagged NotInStockMaps. Pieces skip Classify and are always RoadPieces.
                bool nitro = NitroPlacedPieces.Contains(name);
                tunnels.Add(new CatalogueItem
                {
                    Name = name, Category = ObjectCategory.RoadPieces, Type = type, TypesSeen = [type],
                    Definition = name + ".sdf", NotInStockMaps = !nitro, NitroMapsOnly = nitro, InMelee = nitro,
                    MinX = mn.X, MinY = mn.Y, MinZ = mn.Z, MaxX = mx.X, MaxY = mx.Y, MaxZ = mx.Z,
                });
            }
            // Names go in ordinal order here, but the final sort on return decides the order the
            // caller sees.
            foreach (var (name, g) in groups.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // Only types 1 to 95 count, and the most-used one wins. Example: counts {2: 5, 3:
                // 1, 200: 2} give type 2, and TypesSeen becomes [2, 3].
                var types = g.Types.Where(t => t.Key is >= 1 and <= 95).OrderByDescending(t => t.Value).ToList();
                if (types.Count == 0)
                {
                    continue;
                }
                uint type = types[0].Key;
                // A name with no definition the assembler can resolve is dropped.
                string def = asm.ResolveDefinition(name);
                if (def == null)
                {
                    continue;
                }
                (float tx, float tz0, float tz1, float tw)? tun = null;
                Vector3 bMin = new(), bMax = new();
                // A .vcf definition is treated as a vehicle, and Classify then files it as
                // Scripted.
                bool veh = def.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase);
                AssembledModel m = asm.Assemble(def);
                if (m?.Parts is not { Count: > 0 })
                {
                    continue;   // nothing renders: not placeable, whatever the maps do
                }
                // The corners are reset to the extremes here so that the first vertex sets them.
                bMin = new(float.MaxValue); bMax = new(float.MinValue);
                foreach (ModelPart p in m.Parts)
                {
                    foreach (Vector3 v0 in p.Mesh.Vertices)
                    {
                        Affine a = p.ToModel;
                        Vector3 v = a.Apply(v0);
                        bMin = Vector3.Min(bMin, v); bMax = Vector3.Max(bMax, v);
                    }
                }

                // The box measured from the placed name's own definition gives the footprint for
                // the building test.
                ObjectCategory? cat = Classify(name, type, veh, bMax.X - bMin.X, bMax.Z - bMin.Z);
                if (cat == null)
                {
                    continue;
                }
                // The tunnel band comes from the same definition that the bounding box was
                // measured from.
                tun = TunnelOf(asm.Assemble(def));
                items.Add(new CatalogueItem
                {
                    TunnelX = tun?.tx ?? 0,
                    TunnelZ0 = tun?.tz0 ?? 0,
                    TunnelZ1 = tun?.tz1 ?? 0,
                    TunnelWidth = tun?.tw ?? 0,
                    Name = name, Category = cat.Value, Type = type, TypesSeen = types.Select(t => t.Key).Order().ToArray(),
                    Definition = def, Placed = g.Placed, Maps = g.Maps.Count, InMelee = g.Melee, InCampaign = g.Crash,
                    MinX = bMin.X, MinY = bMin.Y, MinZ = bMin.Z, MaxX = bMax.X, MaxY = bMax.Y, MaxZ = bMax.Z,
                });
            }

            // The extras go after all mission-placed names. This matters because the flag lookup
            // below searches the whole list.
            items.AddRange(tunnels);
            foreach (CatalogueItem mk in MarkerItems())
            {
                // A flag the missions already place becomes the marker itself.
                if (mk.Marker == MarkerKind.Flag)
                {
                    // Names are lower-case throughout, so an exact match finds a placed a1flagN.
                    // That item keeps its counts and bounds but becomes the flag marker, so no
                    // second flag entry is added.
                    CatalogueItem same = items.FirstOrDefault(i => i.Name == mk.Name);
                    if (same != null)
                    {
                        same.Category = ObjectCategory.Markers;
                        same.Marker = MarkerKind.Flag;
                        continue;
                    }
                }
                // Spawn, regen and checkpoint are always added, as is any flag no mission places.
                items.Add(mk);
            }
            log?.Invoke($"object catalogue: {items.Count} items from {groups.Count} names");
            // The items are sorted by category enum value, and by ordinal name within each
            // category. This is the order Numbered later turns into CatalogueIndex.
            return items.OrderBy(i => i.Category).ThenBy(i => i.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Whitespace is trimmed first, then any leading '#', the same form Scan uses for placed
        /// names. The lookup ignores case.
        /// </summary>
        public static bool IsHandPiece(string name) => HandPieces.ContainsKey(name.Trim().TrimStart('#'));

        // The tunnel band of an assembled model, from its "_TUN" parts:
        // (centre x, z0, z1, width), or null when there is none.
        public static (float tx, float tz0, float tz1, float tw)? TunnelOf(AssembledModel m)
        {
            // Only parts whose node name contains "_TUN" in any case add to the band.
            Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
            foreach (ModelPart p in m.Parts.Where(p => p.NodeName.Contains("_TUN", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (Vector3 v0 in p.Mesh.Vertices)
                {
                    Vector3 v = p.ToModel.Apply(v0);
                    mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v);
                }
            }
            // With no "_TUN" vertices the corners stay inverted, and these tests fail, so null is
            // returned. A band with no extent in X or Z also gives null.
            if (!(mx.Z > mn.Z) || !(mx.X > mn.X))
            {
                return null;
            }
            // Example: tunnel vertices spanning x from -3 to 3 and z from 0 to 20 give (0, 0, 20,
            // 6).
            return ((mn.X + mx.X) / 2f, mn.Z, mx.Z, mx.X - mn.X);
        }

        // Models in the archive that no mission places.
        public static IEnumerable<string> UnplacedNames(AssetVfs vfs, IEnumerable<string> placed)
        {
            // A case-insensitive set, so placed names match archive names in any case.
            var have = new HashSet<string>(placed, StringComparer.OrdinalIgnoreCase);
            // The last four characters (".sdf") are cut off and the rest is lower-cased. Names
            // starting with 'i' or "a1flag" are dropped, as are hand pieces. Distinct then removes
            // archive entries that differ only in case.
            return vfs.Names
                .Where(n => n.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
                .Select(n => n[..^4].ToLowerInvariant())
                .Where(n => !have.Contains(n) && n[0] != 'i' && !n.StartsWith("a1flag", StringComparison.Ordinal) && !HandPieces.ContainsKey(n))
                .Distinct()
                .Order(StringComparer.Ordinal);
        }

        // Props no mission places, with the type each is given.
        public static readonly IReadOnlyDictionary<string, uint> Unplaced = new Dictionary<string, uint>(StringComparer.Ordinal)
        {
            ["a3pline1"] = 3, ["abarrel1"] = 3, ["actrash1"] = 3, ["aitire1"] = 3,
            ["nadillo1"] = 3, ["aaramp6"] = 11, ["afence1"] = 2, ["afence2"] = 2, ["afence3"] = 2,
            ["bcaik1"] = 2, ["bcaik3"] = 2, ["bcaik5"] = 2, ["bcaik7"] = 2, ["bcaik_s2"] = 2, ["bcaik_s5"] = 2,
            ["bcaik_s6"] = 2, ["bcaik_s7"] = 2, ["bcaikwl6"] = 2, ["bczlite2"] = 3, ["betunnl2"] = 2,
            ["betunnl3"] = 2, ["bfdepot1"] = 2, ["bhyceme1"] = 2, ["bhyceme2"] = 2, ["bhyceme3"] = 2,
            ["bhyceme4"] = 2, ["bhyceme5"] = 2, ["bhyceme6"] = 2, ["npinetr2"] = 3, ["ntree1"] = 3,
            ["ntree2"] = 3, ["ntree3"] = 3, ["ntree4"] = 3, ["scros_1"] = 4, ["sedon_1"] = 4,
            ["sh38e_2"] = 4, ["sh38w_2"] = 4, ["sh82e_2"] = 4, ["sh82w_2"] = 4, ["sj13l_1"] = 4,
            ["sj13r_1"] = 4, ["sj21l_1"] = 4, ["sj21r_1"] = 4, ["sj38l_1"] = 4, ["sj38r_1"] = 4,
            ["sl55x_2"] = 4, ["smcar_1"] = 4, ["swbrn_1"] = 4, ["swfed_1"] = 4, ["swrop_1"] = 4, ["swwht_1"] = 4,
        };

        // Models left out of the catalogue, with the reason.
        public static readonly IReadOnlyDictionary<string, string> Excluded = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["aaramp8"] = "Asset Bible: a ramp that never appears; its definition assembles to no geometry",
            ["agstlgt1"] = "Asset Bible: a street light that is part of a combined object, not for single use; assembles to no geometry",
            ["swarn_1"] = "its definition assembles to no geometry (the bible: a warning sign, probably replaced by the 'danger dog on duty' one)",
            ["axlot1"] = "Asset Bible: a parking lot that is part of the surface texture (TM151AS_.MAP), not usable as an object",
            ["axlot2"] = "Asset Bible: as axlot1",
            ["ngscrng1"] = "Asset Bible: scrounge, not an object; the World Defs name it",
            ["ngscrng2"] = "Asset Bible: as ngscrng1",
        };

        // Structures the mission dir never places but the built-in nitro maps do.
        public static readonly IReadOnlyDictionary<string, (uint Type, bool InMelee)> NitroPackStructures =
            new Dictionary<string, (uint, bool)>(StringComparer.Ordinal)
            {
                // Each entry gives the type to place the structure with and whether it counts as
                // melee. The only false entry, betunnl1, is marked InCampaign instead.
                ["bebridga"] = (12, true),
                ["bebridgb"] = (12, true), ["bewdbrg1"] = (12, true), ["bewdbrg2"] = (12, true),
                ["aaramp2"] = (11, true), ["aaramp7"] = (11, true),
                ["aarampa"] = (11, true), ["aarampb"] = (11, true),
                ["betunnl1"] = (2, false),
            };
        /// <summary>
        /// Unlike the other tables, this lookup ignores case. Classify, IsHandPiece and
        /// UnplacedNames all depend on it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, uint> HandPieces = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase) {
            ["rmrwmid1"] = 80, ["rerwend1"] = 80, ["rerwend2"] = 80, ["rerwend3"] = 80, ["rerwend4"] = 80,
            ["ima21_1"] = 80, ["ima21_2"] = 80, ["ima22_1"] = 80, ["ima22_2"] = 80, ["ima23_1"] = 80,
            ["ima23_2"] = 80, ["iga21_2"] = 80, ["iga22_2"] = 80, ["iga23_2"] = 80, ["ila21_2"] = 80,
            ["ila22_2"] = 80, ["ila23_2"] = 80, ["iyd27_1"] = 82,
        };
        // The hand pieces the built-in nitro maps place.
        public static readonly IReadOnlySet<string> NitroPlacedPieces = new HashSet<string>(new[]
        {
            "ima21_1", "ima21_2", "ima22_1", "ima22_2", "ima23_1", "rerwend1", "rerwend2",
        }, StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Returns the cached list when the cache key, version and a non-empty item list all match.
        /// Otherwise it scans and rewrites the cache.
        /// </summary>
        public static List<CatalogueItem> LoadOrScan(GameInstall install, ModelAssembler asm, string cachePath,
            Action<string> log = null)
        {
            // The key is computed before reading, so a changed archive or mission set makes the
            // stored key differ and forces a rescan.
            string key = CacheKey(install);
            try
            {
                if (File.Exists(cachePath))
                {
                    // A missing file or a read or JSON error leaves the method on the scan path
                    // instead of failing.
                    var cached = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(cachePath));
                    if (cached != null && cached.Key == key && cached.Version == CacheVersion && cached.Items.Count > 0)
                    {
                        log?.Invoke($"object catalogue: {cached.Items.Count} items from the cache");
                        return Numbered(cached.Items);
                    }
                }
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
            }

            // A failure writing the cache is ignored, and the fresh scan is still returned.
            List<CatalogueItem> items = Scan(install, asm, log);
            try
            {
                // The cache's folder is created first, so a new cache path can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, JsonSerializer.Serialize(new CacheFile { Key = key, Version = CacheVersion, Items = items }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            return Numbered(items);
        }

        /// <summary>
        /// Sets each item's CatalogueIndex to its position in the list, whether the list came from
        /// the cache or from a fresh scan.
        /// </summary>
        private static List<CatalogueItem> Numbered(List<CatalogueItem> items)
        {
            for (int i = 0; i < items.Count; i++) items[i].CatalogueIndex = i;
            return items;
        }

        // The cache's file name: the first 12 hex digits of the cache key's SHA-1.
        public static string CacheName(GameInstall install) =>
            Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(CacheKey(install))))[..12].ToLowerInvariant();

        // The cache key: ZFS size and mtime, plus the mission files' count
        // and the newest mtime among them.
        public static string CacheKey(GameInstall install)
        {
            // zfs stays 0 when the archive's details cannot be read, because the IOException is
            // swallowed.
            long zfs = 0, newest = 0;
            int count = 0;
            try
            {
                var fi = new FileInfo(install.ZfsPath);
                // The archive's length is XORed with its write time in ticks. A change to either
                // one changes the key.
                zfs = fi.Length ^ fi.LastWriteTimeUtc.Ticks;
            }
            catch (IOException) { }
            // The mission and add-on directories, the same ones the scan reads, feed the count and
            // the newest time.
            foreach (string dir in new[] { install.MissionDir, install.AddonDir }.Where(d => d != null).Distinct())
            {
                // Counting the files means an added or removed mission changes the key, even when
                // no write time is newer.
                foreach (string f in Directory.EnumerateFiles(dir).Where(GameInstall.IsMissionFile))
                {
                    count++;
                    newest = Math.Max(newest, File.GetLastWriteTimeUtc(f).Ticks);
                }
            }
            // Example: profile BaseGame, zfs 0x1a2b and 40 mission files give "BaseGame-1a2b-40-"
            // followed by the newest write time in hex.
            return $"{install.Profile}-{zfs:x}-{count}-{newest:x}";
        }

        /// <summary>
        /// The JSON shape of the cache: the key, the version and the items in their returned order.
        /// </summary>
        public sealed class CacheFile
        {
            /// <summary>
            /// Defaults to empty, so a cache file with no Key field never matches a computed key,
            /// because the profile always leads that key.
            /// </summary>
            public string Key { get; set; } = "";
            public int Version { get; set; }
            public List<CatalogueItem> Items { get; set; } = new();
        }
    }
}
