using I76.Formats.Bwd2;
using I76.Formats.Geo;
using I76.Formats.Vfs;

namespace I76.Formats.Assembly;

/// <summary>
/// The part-body → mesh resolver (<see cref="Geo"/>) and model resolver (<see cref="Assemble"/>). Vehicles (VCF)
/// and scenery (SDF) share this lane because they share the same shape: a definition (SGEO, or VGEO for VCF)
/// holding a scene tree of named nodes, and one .GEO body per node resolved by node name. All references are
/// case-insensitive, so lookups go through the archive's own index. One assembler serves every asset, so the
/// body cache lives here.
/// </summary>
public sealed class ModelAssembler(AssetVfs vfs)
{
    private readonly AssetVfs arr = vfs;
    private readonly Dictionary<string, GeoMesh> _geo = new(StringComparer.OrdinalIgnoreCase);

    public AssetVfs Vfs => arr;

    /// <summary>Detail and condition digits the viewer assembles: the scene tree names parts by them.</summary>
    public char Detail { get; init; } = '1';
    public char Condition { get; init; } = '1';

    /// <summary>Optional per-part override for the highest condition digit assembled for a vehicle part code.
    /// Null is the plain condition-digit filter.</summary>
    public Func<string, char>? PartCondition { get; init; }

    /// <summary>Scenery destroyed flag: destroyed variants are chosen over the intact ones.</summary>
    public bool Destroyed { get; init; }

    /// <summary>Optional per-node destroyed test for scenery. Null keeps the body-name and twin rules.</summary>
    public Func<string, bool>? DestroyedNode { get; init; }

    /// <summary>Assemble a vehicle in its wrecked state from its VGEO state table. False keeps the normal
    /// Detail/Condition path.</summary>
    public bool Wrecked { get; init; }

    /// <summary>True selects the deepest crossed geometry of each zone; false uses the zone's fourth column.
    /// Ignored when <see cref="Wrecked"/> is false.</summary>
    public bool WreckShape { get; init; }

    /// <summary>Part codes whose variants the vehicle filter drops.</summary>
    public HashSet<string> SkipParts { get; init; } = new(StringComparer.OrdinalIgnoreCase) { "BLGT" };

    /// <summary>Resolve a scene-tree node's body by name through the archive index. A name is the whole key:
    /// no transform mixes into the body cache.</summary>
    public GeoMesh? Geo(string nodeName)
    {
        // The lock makes the local cache check and insert one step when several assets assemble
        // concurrently.
        lock (_geo)
        {
            if (_geo.TryGetValue(nodeName, out var cached)) return cached;
            // The session key includes install root and map directory so identical node names from
            // different installs or maps never share a mesh.
            var mesh = SessionStore.GetOrAdd($"geo|{arr.Install.Root}|{arr.Install.MapDir}|{nodeName}",
                () => { var b = arr.TryRead(nodeName + ".GEO"); try { return b is null ? null! : GeoMesh.Parse(b); } catch (InvalidDataException) { return null!; } },
                m => m is null ? 0L : m.Vertices.Length * 16L + m.Faces.Length * 64L);
            _geo[nodeName] = mesh;
            return mesh;
        }
    }

    public string? ResolveDefinition(string name)
    {
        // The scenery extension is tried before the vehicle one, so a name existing as both
        // resolves to the .sdf.
        foreach (var ext in new[] { ".sdf", ".vcf" })
            if (arr.Exists(name + ext)) return name + ext;
        return null;
    }

    /// <summary>Assemble a .SDF (SGEO tree), .VCF or .VDF (VGEO tree): parse the definition, then its scene tree
    /// into world-placed parts.</summary>
    public AssembledModel? Assemble(string definition)
    {
        var bytes = arr.TryRead(definition);
        if (bytes is null) return null;
        var def = new Bwd2File(bytes);
        return Bwd2File.Ext(definition) switch
        {
            "sdf" => AssembleTree(definition, "sdf", def, "SGEO"),
            "vcf" => AssembleVehicle(definition, def),
            "vdf" => AssembleTree(definition, "vcf", def, "VGEO", VehicleVariantOk), // its own VGEO tree
            _ => null,
        };
    }

    /// <summary>The vehicle assembly: the .VCF names its geometry file and its .VTF, whose material programs and
    /// map references ride along with the model.</summary>
    private AssembledModel? AssembleVehicle(string definition, Bwd2File vcf)
    {
        if (vcf.VcfcFields() is not { } fields) return null;
        var (_, geo, vtf) = fields;
        var vgeo = arr.TryRead(geo);
        if (vgeo is null) return null;
        var vcfc = new Bwd2File(vgeo);
        var tmts = new List<string>();
        var vtfMaps = new List<string>();
        var vtfBytes = arr.TryRead(vtf);
        if (vtfBytes is not null)
        {
            var vtfFile = new Bwd2File(vtfBytes);
            tmts.AddRange(VtfTmtNames(vtfFile));
            // Ordinal ordering makes the map list independent of the order in the file.
            vtfMaps.AddRange(vtfFile.References().Where(r => r.EndsWith(".map")).Order(StringComparer.Ordinal));
        }
        var m = AssembleTree(definition, "vcf", vcfc, "VGEO", VehicleVariantOk, tmts);
        // Maps are added after AssembleTree because that call creates the model.
        m.VtfMaps.AddRange(vtfMaps);
        m.Locations.AddRange(vcfc.Locations());
        AddGizmos(m, vcf, vcfc);
        AddWheels(m, vcf);
        return m;
    }

    /// <summary>The wheels by corner: each of the three 13-byte wheel file names in the VCFC chunk supplies a
    /// right (RWL) and a left (LWL) WGEO node, condition '1' as the mesh and condition 'A' as the far variant.</summary>
    private void AddWheels(AssembledModel m, Bwd2File vcf)
    {
        if (vcf.First("VCFC") is not { } hull) return;
        for (int wi = 0; wi < 3; wi++)
        {
            // Wheel names start 54 bytes into the VCFC payload, 13 bytes apart: slot 2 begins at
            // byte 80.
            var fileName = Bin.CStr(vcf.Data, hull.PayloadOffset + 54 + 13 * wi, 13);
            // An empty name or the literal "null" marks an unused wheel slot.
            if (fileName.Length == 0 || fileName.Equals("null", StringComparison.OrdinalIgnoreCase) || arr.TryRead(fileName) is not { } vwb) continue;
            var wnodes = new Bwd2File(vwb).SceneNodes().Where(t => t.Tag == "WGEO").SelectMany(t => t.Nodes).ToList();
            // Slot wi fills corners 2·wi and 2·wi+1: slot 1 gives corners 2 (right) and 3 (left).
            foreach (var (corner, side) in new[] { (wi * 2, "RWL"), (wi * 2 + 1, "LWL") })
            {
                SceneNode? Pick(char cond) => wnodes.FirstOrDefault(n => n.Name.Length >= 7 && n.Name[2] == Detail
                    && n.Name[3] == cond && n.Name.Substring(4, 3).Equals(side, StringComparison.OrdinalIgnoreCase));
                // A corner without a condition '1' mesh is left unset; the far variant is optional
                // and may be null.
                if (Pick('1') is not { } near || Geo(near.Name) is not { } gm) continue;
                var glod = Pick('A') is { } far ? Geo(far.Name) : null;
                m.WheelGeos[corner] = (gm, glod, Affine.From(near.Transform));
            }
        }
    }

    /// <summary>The weapon fit: the vehicle's hardpoint records joined to its weapon mounts, each mount's gizmo
    /// geometry drawn at the hardpoint's matrix.</summary>
    private void AddGizmos(AssembledModel m, Bwd2File vcf, Bwd2File vdf)
    {
        var hardpoints = Hardpoint.Read(vdf);
        foreach (var mount in vcf.WeaponMounts().Where(w => !w.Empty))
        {
            if (hardpoints.FirstOrDefault(h => h.Id == mount.Slot) is not { } hp) continue;
            if (arr.TryRead(mount.Gizmo) is not { } gb) continue;
            var gz = GizmoDef.Read(mount.Gizmo, gb);
            if (gz is null) continue;
            // The style letter this mount draws under.
            char style = GizmoDef.StyleLetter(gz.StyleOn(hp));
            var local = Affine.From(hp.Transform);
            // World matrix = parent chain inside the gizmo, at most eight levels deep.
            var byName = new Dictionary<string, SceneNode>(StringComparer.OrdinalIgnoreCase);
            Affine World(SceneNode n, int depth)
            {
                // Eight levels bounds the walk through gizmo parents; a missing or self parent
                // ends it at the node's own transform.
                if (depth >= 8 || n.IsRoot || !byName.TryGetValue(n.Parent, out var up) || ReferenceEquals(up, n))
                    return Affine.From(n.Transform);
                return World(up, depth + 1).Compose(Affine.From(n.Transform));
            }
            // Built before any World call because the local function reads byName as it is filled
            // here.
            foreach (var gn in gz.Geometry) byName.TryAdd(gn.Name, gn);
            foreach (var gn in gz.Geometry)
            {
                // Position 3 is the style letter compared upper-cased, position 4 the detail digit
                // and position 5 must be '1'; shorter names are skipped.
                if (gn.Name.Length < 6 || char.ToUpperInvariant(gn.Name[3]) != style || gn.Name[4] != Detail || gn.Name[5] != '1') continue;
                if (Geo(gn.Name) is not { } gmesh) continue;
                var gpose = local.Compose(World(gn, 0));
                var part = new ModelPart(gn.Name, gmesh, gpose);
                m.Parts.Add(part);
                // The index is taken before this mount is appended to Gizmos, so it equals the
                // slot the mount gets below.
                m.GizmoOf[part] = m.Gizmos.Count;
                // A turret is only recorded when its parent is another node of the same gizmo.
                if (style == 'T' && gn.Name.Length >= 8 && gn.Name.Substring(6, 2).Equals("GN", StringComparison.OrdinalIgnoreCase) && byName.ContainsKey(gn.Parent))
                    m.Turrets.Add(new TurretPart(m.Gizmos.Count, gn.Name, gpose.T));
            }
            // A mount is added even when none of its geometry matched, keeping GizmoOf indices
            // aligned with Gizmos.
            m.Gizmos.Add((mount.Slot, gz, hp));
        }
    }

    /// <summary>Material programs a .VTF declares: the `.tmt` references in its VTFC (13-byte names).</summary>
    public static List<string> VtfTmtNames(Bwd2File vtf)
    {
        var outList = new List<string>();
        if (vtf.First("VTFC") is not { } vtfc) return outList;
        // The loop skips a 13-byte field and 16 further bytes, then reads 13-byte names while a
        // whole name still fits before the chunk end.
        for (int p = vtfc.PayloadOffset + 13 + 16; p + 13 <= vtfc.Offset + vtfc.Size; p += 13)
        {
            var n = Bin.CStr(vtf.Data, p, 13);
            if (n.EndsWith(".tmt", StringComparison.OrdinalIgnoreCase)) outList.Add(n);
        }
        return outList;
    }

    /// <summary>Vehicle variant filter: digit 3 selects detail, digit 4 selects condition, and the part codes in
    /// <see cref="SkipParts"/> are dropped.</summary>
    private bool VehicleVariantOk(string name)
    {
        // Names too short to carry detail and condition digits always pass.
        if (name.Length < 4) return true;
        if (char.IsDigit(name[2]) && name[2] != Detail) return false;
        if (char.IsDigit(name[3]) && name[3] != Condition) return false;
        if (name.Length >= 8 && SkipParts.Contains(name.Substring(4, 4))) return false;
        return true;
    }

    /// <summary>One tree's parts into a definition-owned <see cref="AssembledModel"/>: the shared node pass,
    /// run over the SGEO (scenery) or VGEO (vehicle) chunk.</summary>
    private AssembledModel AssembleTree(string definition, string kind, Bwd2File def, string chunk, Func<string, bool>? variantOk = null, List<string>? tmts = null)
    {
        var nodes = def.SceneNodes().Where(t => t.Tag == chunk).SelectMany(t => t.Nodes).ToList();
        // Duplicates are keyed by name and parent together, upper-cased, so a node repeated under
        // two different parents survives twice while an exact repeat is dropped.
        var seen = new HashSet<(string, string)>();
        var unique = new List<SceneNode>();
        foreach (var n in nodes)
            if (seen.Add((n.Name.ToUpperInvariant(), n.Parent.ToUpperInvariant()))) unique.Add(n);
        var first = new Dictionary<string, SceneNode>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first node of a name, so parent lookups always resolve to the earliest
        // declaration.
        foreach (var n in unique) first.TryAdd(n.Name, n);
        // The object code is the first two characters of the first name with a digit in position
        // 2; a tree with no such name leaves it null.
        var def1 = unique.Select(n => n.Name).FirstOrDefault(n => n.Length >= 4 && char.IsDigit(n[2]))?.Substring(0, 2).ToUpperInvariant();
        var m = new AssembledModel { Definition = definition, Kind = kind, ObjectCode = def1 };
        if (chunk == "SGEO") // LOTs and marker nodes declared in the .SDF
        {
            m.Lots.UnionWith(def.NodesOfType(81u));
            m.Markers.UnionWith(def.NodesFlagged(1));
        }
        var allNames = new HashSet<string>(unique.Select(n => n.Name), StringComparer.OrdinalIgnoreCase);
        // Only the SDF path arrives here without a filter; vehicle paths always pass
        // VehicleVariantOk.
        variantOk ??= n => SceneryVariantOk(n, Detail, allNames, Destroyed, DestroyedNode);
        if (kind == "vcf")
        {
            if (PartCondition is { } cond)
            {
                // The override owns the whole condition vocabulary: each part code keeps its highest detail-matching
                // condition digit up to the one assigned to it.
                var best = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase);
                foreach (var nm in allNames)
                    if (nm.Length >= 8 && nm[2] == Detail && char.IsDigit(nm[3]))
                    { var key = nm.Substring(4, 4); if (nm[3] <= cond(key) && (!best.TryGetValue(key, out var b) || nm[3] > b)) best[key] = nm[3]; }
                // Names shorter than eight characters or without a detail digit pass untouched; a
                // condition letter (not a digit) passes whenever the detail matches, so only
                // digit-coded condition variants compete.
                variantOk = n => n.Length < 8 || !char.IsDigit(n[2])
                    || (n[2] == Detail && (!char.IsDigit(n[3]) || best.GetValueOrDefault(n.Substring(4, 4)) == n[3])
                        && !SkipParts.Contains(n.Substring(4, 4)));
            }
            // Wrecked is applied after the condition override so it layers over whichever filter
            // is current.
            if (kind == "vcf" && Wrecked && def.VgeoStates() is { } st)
            {
                var gone = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // every state node of a zone: never assembled
                var wreck = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // the zone's wreck geometry: always assembled
                foreach (var slot in st.ZoneSlots(Detail))
                {
                    for (int col = 0; col < 4; col++)
                        if (st.At(Detail, col, slot) is { } cell) gone.Add(cell.Item1.Name);
                    if (WreckShape)
                    {
                        if (st.At(Detail, 0, slot) is { } head && VehicleStates.IsZoneType(head.Item2))
                            for (int c = 2; c >= 0; c--) // deepest state present in the zone
                                if (st.At(Detail, c, slot) is { } deep) { wreck.Add(deep.Item1.Name); break; }
                    }
                    else if (st.At(Detail, 3, slot) is { } last) wreck.Add(last.Item1.Name);
                }
                // Captured before reassignment so the new filter wraps the previous one instead of
                // calling itself.
                var alive = variantOk;
                // Wreck geometry wins over the removal set because a zone's chosen wreck cell is
                // also one of its state cells added to gone; checking gone first would drop it.
                variantOk = n => wreck.Contains(n) || (!gone.Contains(n) && alive(n));
            }
        }
        if (tmts is not null) m.TmtNames.AddRange(tmts);
        foreach (var n in unique)
        {
            if (!variantOk(n.Name)) continue;
            // The anchor is the topmost ancestor in this chunk, so detail-switch siblings under one parent
            // share one anchor.
            var anchor = TopOf(n);
            // Only nodes that are their own anchor are recorded as top nodes, and this happens
            // before the mesh check, so a top node with no body is still listed.
            if (anchor.Equals(n.Name, StringComparison.OrdinalIgnoreCase)) m.TopNodes.Add(n.Name);
            if (Geo(n.Name) is not { } gm) { m.MissingGeo.Add(n.Name); continue; }
            m.Parts.Add(new ModelPart(n.Name, gm, WorldOf(n)));
            // TryAdd keeps the first anchor for a name when the same name was kept under several
            // parents.
            m.TopOf.TryAdd(n.Name, anchor);
        }
        if (kind == "vcf") MountSeating.Seat(m);
        return m;

        Affine WorldOf(SceneNode n, int depth = 0)
        {
            var local = Affine.From(n.Transform);
            // Detached nodes and vehicle-frame nodes stay where authored.
            if (depth > 16 || n.IsRoot || n.Detached || CarFrameNode(kind, n.Name)) return local;
            // A self-parented node is treated as a root so it does not recurse into itself.
            return first.TryGetValue(n.Parent, out var p) && !ReferenceEquals(p, n) ? WorldOf(p, depth + 1).Compose(local) : local;
        }
        // The world-root name a node draws under: the topmost ancestor in this chunk.
        string TopOf(SceneNode n)
        {
            // After 17 steps the walk gives up and returns the current node, bounding the cost on
            // cyclic trees.
            for (int d = 0; d <= 16; d++)
            {
                if (n.IsRoot || !first.TryGetValue(n.Parent, out var up) || ReferenceEquals(up, n)) return n.Name;
                n = up;
            }
            return n.Name;
        }
    }

    /// <summary>Variant filter for scenery. With a per-node destroyed test, an `A` variant draws when its `_`
    /// twin is destroyed and every other node draws while not destroyed. Otherwise an intact assembly drops `A`
    /// variants that have a `_` twin, and a destroyed one drops `_` nodes that have an `A` twin (or any twins
    /// exist).</summary>
    private static bool SceneryVariantOk(string name, char detail, ISet<string> names, bool destroyed = false, Func<string, bool>? dead = null)
    {
        if (name.Length < 4) return true;
        if (char.IsDigit(name[2]) && name[2] != detail) return false;
        if (dead is not null)
        {
            // Underscore nodes are the intact form and draw only while not dead.
            if (name[3] == '_') return !dead(name);
            // An A variant with an underscore twin follows the twin's state, so the pair swaps as
            // one.
            if (name[3] is 'A' or 'a' && names.Contains(name[..3] + "_" + name[4..])) return dead(name[..3] + "_" + name[4..]);
            return !dead(name);
        }
        if (!destroyed && name[3] is 'A' or 'a' && names.Contains(name[..3] + "_" + name[4..])) return false;
        // Once any twin pair exists, a destroyed assembly drops every underscore node, even ones
        // with no A twin of their own.
        if (destroyed && name[3] == '_' && (names.Contains(name[..3] + "A" + name[4..]) || HasTwins(names))) return false;
        return true;
    }

    private static bool HasTwins(ISet<string> names) => names.Any(n => n.Length > 4 && n[3] is 'A' or 'a' && names.Contains(n[..3] + "_" + n[4..]));

    /// <summary>Vehicle-frame nodes in .VCF scene trees: a '5' at position 2 followed by a digit. Their
    /// transforms are not composed with their parents.</summary>
    public static bool CarFrameNode(string kind, string name) =>
        kind == "vcf" && name.Length >= 4 && name[2] == '5' && char.IsDigit(name[3]);
}
