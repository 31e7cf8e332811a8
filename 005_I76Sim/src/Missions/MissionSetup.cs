/*
 * Turns a loaded mission and its asset file system into a runnable scene. `Build` first makes a
 * collider for each colliding placed structure, using node tables read from the structure's SDF
 * and cached per definition. It cuts each line of linked placements into one or more colliders
 * with `LineRoots`, then wraps the terrain and those colliders in one ground. Cars are grounded on
 * that ground, co-op seats start beside the player, and an entity is made for each placement that
 * was not refused and tied to its collider. Then it builds either a melee game or the FSM script
 * host, followed by combat, car health, lights, helicopters, emplacements, and a damage model that
 * reports to the script. The order carries weight: colliders must exist before the ground, the
 * ground before cars are grounded, entities before the script host, and combat before the damage
 * model.
 */
using System.Numerics;
using System.Text;
using I76.Formats;
using I76.Formats.Assembly;
using I76.Formats.Audio;
using I76.Formats.Bwd2;
using I76.Formats.Exe;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Rng;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Missions;

/// <summary>
/// The runtime scene of one mission: terrain, static structures, cars, entities and the mission script.
/// </summary>
public sealed class MissionSetup
{
    /// <summary>A linked chain wider than this radius is cut into several colliders.</summary>
    public const float LineRootRadius = 20f;

    /// <summary>
    /// Holds the ground, the random source, the vehicle list and the player car that `Build` fills
    /// in.
    /// </summary>
    public required SimWorld World { get; init; }
    public required StaticWorld Statics { get; init; }
    public required WorldGround Ground { get; init; }
    /// <summary>The player's car first, then every other placed car and the co-op seats' cars.</summary>
    public required List<(Placement Placement, string File, Vehicle? Vehicle)> Cars { get; init; }
    /// <summary>The human-driven cars, the player's first.</summary>
    public IReadOnlyList<Vehicle> Humans { get; init; } = [];
    /// <summary>
    /// One entity per placement that was not refused, plus one for a player placement made up in
    /// `Build` and one per extra co-op seat.
    /// </summary>
    public required List<Entity> Entities { get; init; }
    /// <summary>
    /// Null when neither a melee nor a script with code was set up.
    /// </summary>
    public MissionScript? Script { get; init; }
    public required Combat Combat { get; init; }
    public required DamageModel Damage { get; init; }
    /// <summary>Collider -> the placement it was built from.</summary>
    public required Dictionary<StaticObject, Placement> PlacementOf { get; init; }
    /// <summary>Each line collider's links in chain order.</summary>
    public IReadOnlyDictionary<StaticObject, IReadOnlyList<Placement>> LinksOf { get; init; } = new Dictionary<StaticObject, IReadOnlyList<Placement>>();
    /// <summary>The level's objective text.</summary>
    public ObjectiveText? ObjectiveText { get; init; }
    /// <summary>The melee game, when the mission runs as a melee.</summary>
    public MeleeGame? Melee { get; init; }

    /// <summary>A line's colliders: its links are cut into runs no wider than <see cref="LineRootRadius"/>, and each run
    /// becomes one collider with a part and a node per link; the run's wreck is built the same way when the definition has one.</summary>
    private static List<(StaticObject Line, List<Placement> Links)> LineRoots(List<Placement> links, uint type, StructureDef sd, ModelAssembler asm, ModelAssembler destroyedAsm, Func<string, uint> nodeClass)
    {
        // Stays empty when the head link's first part has no usable mesh, so such a line has no
        // collider at all.
        List<(StaticObject, List<Placement>)> roots = new();
        // Every link is built from the head's definition; the other links' own definitions are
        // never read, and the list must hold at least one link.
        string def = links[0].Definition!;
        // Only the first assembled part of the definition is used for each link.
        ModelPart? part = asm.Assemble(def)?.Parts.FirstOrDefault();
        // A null model, a missing mesh or fewer than three vertices all leave the whole line
        // without colliders.
        if (part?.Mesh is not { Vertices.Length: > 2 }) return roots;
        // A null wreck part means no run of this line gets remains.
        ModelPart? wreck = destroyedAsm.Assemble(def)?.Parts.FirstOrDefault();
        // The structure node whose name matches the part (case-insensitively) supplies type, flags
        // and hit points for the very first link only.
        StructureNode? node = sd.Nodes.FirstOrDefault(n => n.Name.Equals(part.NodeName, StringComparison.OrdinalIgnoreCase));
        // Each link's vertices are placed in the world once here, so `Span` can measure any range
        // of links without recomputing transforms.
        List<Vector3[]> world = links.Select(p =>
        {
            Affine place = LinkPlace(p, part);
            return part.Mesh.Vertices.Select(place.Apply).ToArray();
        }).ToList();
        // Each pass builds one run starting at `root`; the body sets `root` to the run's last
        // link, and the loop's increment moves to the next unused link, so runs never overlap.
        for (int root = 0; root < links.Count; root++)
        {
            // Returns the largest distance from the centre of the axis-aligned box around every
            // vertex of links `from` to `to` inclusive; vertices spanning x 0 to 50 give centre 25
            // and span 25, which exceeds 20.
            float Span(int from, int to)
            {
                List<Vector3> chunk = world.Skip(from).Take(to - from + 1).SelectMany(v => v).ToList();
                Vector3 centre = (chunk.Aggregate(Vector3.Min) + chunk.Aggregate(Vector3.Max)) * 0.5f;
                return chunk.Max(q => Vector3.Distance(q, centre));
            }
            int end = links.Count - 1;
            // If the rest of the chain fits, it is one run; otherwise the search walks back to the
            // longest prefix that fits. When even the single link at `root` is wider, no prefix
            // matches and `end` stays at the last link, so the rest becomes one run.
            if (Span(root, end) > LineRootRadius)
                for (int i = end - 1; i >= root; i--)
                    if (Span(root, i) <= LineRootRadius) { end = i; break; }
            var part_links = links.GetRange(root, end - root + 1);
            AssembledModel model = new() { Definition = def, Kind = "sdf" };
            AssembledModel torn = new() { Definition = def, Kind = "sdf" };
            List<StructureNode> nodes = new();
            // Every link is passed parent -1, so each is ordered as its own root.
            int[] walk = StructureNode.Order([.. part_links.Select(_ => -1)]);
            for (int k = 0; k < part_links.Count; k++)
            {
                // True only for the chain's first link overall; every other link gets type 3,
                // flags 0 and 400 hit points.
                bool first = root + k == 0;
                // The "#k" suffix numbers the link within its run, and `LinkIndex` reads it back
                // to find the link's node.
                string name = $"{part.NodeName}#{k}";
                model.Parts.Add(new(name, part.Mesh, LinkPlace(part_links[k], part)));
                if (wreck is not null) torn.Parts.Add(new(name, wreck.Mesh, LinkPlace(part_links[k], wreck)));
                // Every node keeps the shared part name rather than the suffixed one, so name
                // lookups elsewhere see one name for all links.
                nodes.Add(new() { Name = part.NodeName, Type = first && node != null ? node.Type : 3, Flags = first && node != null ? node.Flags : 0, Hp = first && node != null ? node.Hp : 400, MaxHp = first && node != null ? node.MaxHp : 400, Wreck = wreck is not null });
            }
            // Nodes are recreated to carry their `Walk` value from `walk`; the other fields are
            // copied over unchanged.
            nodes = nodes.Select((n, i) => new StructureNode { Name = n.Name, Type = n.Type, Flags = n.Flags, Hp = n.Hp, MaxHp = n.MaxHp, Walk = walk[i], Wreck = n.Wreck }).ToList();
            // Identity rotation with a zero position, because each part already carries its link's
            // world transform.
            float[] flat = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            // A part resolves to a class only when its link's node has nonzero flags, and only the
            // first link's node can have them.
            Func<string, uint> classOf = n => LinkIndex(n) is >= 0 and var i && nodes[i].Flags != 0 ? nodeClass(part.NodeName) : 0;
            Func<string, uint> typeOf = n => LinkIndex(n) is >= 0 and var i ? nodes[i].Type : 0;
            Func<string, bool> signOf = n => LinkIndex(n) is >= 0 and var i && nodes[i].Sign;
            // The base callback keeps only the first base reported for each node.
            StaticObject? line = StaticWorld.Build(links[0].Object.Name, type, flat, Vector3.Zero, model, classOf, typeOf, LinkIndex,
                (i, b) => { if (nodes[i].Base == null) nodes[i].Base = b; }, null, signOf);
            if (line is not null)
            {
                // The collider's origin is the position of the run's first link, not the world
                // origin it was built at.
                line.Origin = part_links[0].Object.Position;
                line.Nodes.AddRange(nodes);
                // Surfaces are ordered after the nodes are attached.
                line.OrderSurfaces();
                line.Explosion = sd.Explosion;
                line.Sound = sd.Sound;
                if (torn.Parts.Count > 0)
                    line.Remains = StaticWorld.Build(links[0].Object.Name, type, flat, Vector3.Zero, torn, classOf, typeOf, LinkIndex,
                        null, null, signOf);
                // The run's links are returned with the collider, and `Build` records them in
                // `LinksOf`.
                roots.Add((line, part_links));
            }
            // After this assignment the for-loop's `root++` starts the next run just past this
            // one.
            root = end;
        }
        return roots;
    }

    /// <summary>Reads a structure's SDF: its SGEO parts with their hit points, gates and parents, the marker of its
    /// active part, and the explosion and sound it uses when destroyed.</summary>
    private static StructureDef StructureInfo(AssetVfs vfs, string? sdf)
    {
        // No name or an unreadable file gives the shared empty definition with the default sound.
        byte[]? data = sdf is null ? null : vfs.TryRead(sdf);
        if (data is null) return StructureDef.None;
        Bwd2File f = new(data);
        string? explosion = null;
        // Stays the default unless the SDFC chunk names a sound other than "null".
        string? sound = "vexplode.wav";
        List<StructureNode> nodes = [];
        Affine? marker = null;
        // Needs at least the 4-byte record count before any record.
        if (f.First("SGEO") is { PayloadSize: >= 4 } geo)
        {
            // Maps each SGEO scene node to its parent's name, with "" for roots; on duplicate
            // names the first one wins.
            List<SceneNode> scene = [.. f.SceneNodes().Where(t => t.Tag == "SGEO").SelectMany(t => t.Nodes)];
            Dictionary<string, string> parents = new(StringComparer.OrdinalIgnoreCase);
            foreach (SceneNode n in scene) parents.TryAdd(n.Name, n.IsRoot ? "" : n.Parent);
            // SGEO records are 120 bytes, after a record count.
            List<(string Name, uint Type, uint Flags, int Hp, GateMotion? Gate)> part = new();
            Dictionary<string, SceneNode> byName = new(StringComparer.OrdinalIgnoreCase);
            foreach (SceneNode n in scene) byName.TryAdd(n.Name, n);
            // Takes the smaller of the stated count and what the payload holds; a 364-byte payload
            // holds (364 - 4) / 120 = 3 records even when the count says 5.
            int rows = (int)System.Math.Min(Bin.U32(f.Data, geo.PayloadOffset), (uint)((geo.PayloadSize - 4) / 120));
            for (int i = 0, at = geo.PayloadOffset + 4; i < rows; i++, at += 120)
            {
                // A record whose 8-byte name has no scene node is skipped, so the node list holds
                // only named parts.
                string name = Bin.CStr(f.Data, at, 8);
                if (!parents.ContainsKey(name)) continue;
                // Only these part types carry their own hit points; every other part has 400.
                uint kind = Bin.U32(f.Data, at + 92);
                // These flags are later tested for the active-part bit and copied to the node.
                uint flags = Bin.U32(f.Data, at + 96);
                bool sized = kind is 2 or 3 or 4 or 7 or 10 or 11 or 12;
                int hp = sized ? Bin.I32(f.Data, at + 100) : 400;
                GateMotion? gate = null;
                // A type 7 part with a scene node becomes a gate: its offset is read from the
                // record, its step is that offset turned by the node's own transform, and its rate
                // is the reciprocal of the value at 116.
                if (kind == 7 && byName.TryGetValue(name, out SceneNode? scr))
                {
                    Vector3 offset = new(Bin.F32(f.Data, at + 104), Bin.F32(f.Data, at + 108), Bin.F32(f.Data, at + 112));
                    gate = new GateMotion { Offset = offset, Delta = Affine.From(scr.Transform).Rotate(offset), Rate = 1f / Bin.F32(f.Data, at + 116) };
                }
                part.Add((name, kind, flags, hp, gate));
            }
            // Turns a parent name into that part's position in the list; the first duplicate wins.
            Dictionary<string, int> index = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < part.Count; i++) index.TryAdd(part[i].Name, i);
            // A part has a wreck when the destroyed build holds a mesh under its name.
            HashSet<string> fixable = new(StringComparer.OrdinalIgnoreCase);
            // Builds the model with every node destroyed. Names longer than 4 characters with 'A'
            // or 'a' as the fourth letter are stored with '_' there, so "abcAdef" counts as
            // "abc_def", matching the alias in `Instance`.
            if (new ModelAssembler(vfs) { DestroyedNode = _ => true }.Assemble(sdf) is { } destroyed)
                foreach (ModelPart mp in destroyed.Parts)
                    if (mp.Mesh.Vertices.Length > 2) fixable.Add(mp.NodeName.Length > 4 && mp.NodeName[3] is 'A' or 'a' ? $"{mp.NodeName[..3]}_{mp.NodeName[4..]}" : mp.NodeName);
            // A root (parent "") or a parent that was not kept gives index -1.
            foreach ((string name, uint kind, uint flags, int hp, GateMotion? gate) in part) nodes.Add(new()
            {
                Name = name, Type = kind, Flags = flags, Hp = hp, MaxHp = hp, Gate = gate, Wreck = fixable.Contains(name),
                Parent = parents.TryGetValue(name, out string? up) && index.TryGetValue(up, out int i) ? i : -1,
            });
            // The first active part's placement, folded through its ancestors, is the structure's marker.
            int activeIdx = part.FindIndex(r => (r.Flags & 0x1000000u) != 0);
            // A marker is set only when the active part also has a scene node.
            if (activeIdx >= 0 && byName.TryGetValue(part[activeIdx].Name, out SceneNode? active))
                marker = FoldedPlace(active, 0, byName);
        }
        // Without an SDFC chunk, a structure with a marker still explodes, using the default
        // effect.
        if (f.First("SDFC") is { PayloadSize: >= 52 } cls)
        {
            // Only a structure with a marker gets an explosion, taken from SDFC or falling back to
            // the default.
            if (marker is not null) explosion = SdfcExplosion(f) ?? "x1_bldx1";
            // Reads up to 13 bytes at offset 57, or fewer when the payload ends sooner; empty or
            // "null" keeps the default sound.
            if (cls.PayloadSize >= 58 && Bin.CStr(f.Data, cls.PayloadOffset + 57, System.Math.Min(13, cls.PayloadSize - 57)) is { Length: > 0 } s
                && !s.Equals("null", StringComparison.OrdinalIgnoreCase)) sound = s;
        }
        else if (marker is not null) explosion = "x1_bldx1";
        return new(explosion, sound, nodes.ToArray(), marker);
    }

    /// <summary>
    /// One instance is cached per definition in `Build` and shared by every placement of it, so its
    /// `Nodes` array is a template that placements do not change.
    /// </summary>
    private sealed record StructureDef(string? Explosion, string? Sound, StructureNode[] Nodes, Affine? Marker)
    {
        /// <summary>
        /// Used when there is no readable file: no nodes, no marker, no explosion, and the default
        /// sound.
        /// </summary>
        public static readonly StructureDef None = new(null, "vexplode.wav", [], null);

        /// <summary>The instance's own copy of the nodes, with their hit order, and its node lookup.</summary>
        public (List<StructureNode> Nodes, Func<string, int> IndexOf) Instance()
        {
            // The hit order is computed from each node's parent index.
            int[] walk = StructureNode.Order([.. Nodes.Select(n => n.Parent)]);
            // Each placement gets its own node objects and its own gate objects, so damage and
            // gate motion on one placement leave the cached template and the other placements
            // untouched.
            List<StructureNode> fresh = Nodes.Select((n, i) => new StructureNode
            {
                Name = n.Name, Parent = n.Parent, Type = n.Type, Flags = n.Flags, Hp = n.Hp,
                MaxHp = n.MaxHp, Walk = walk[i], Wreck = n.Wreck,
                Gate = n.Gate is null ? null : new() { Offset = n.Gate.Offset, Delta = n.Gate.Delta, Rate = n.Gate.Rate },
            }).ToList();
            // On duplicate names the lower index wins.
            Dictionary<string, int> at = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fresh.Count; i++) at.TryAdd(fresh[i].Name, i);
            // A name with 'A' or 'a' as its fourth letter also finds the node named with '_' there.
            int IndexOf(string name) => at.TryGetValue(name, out int i) ? i
                : name.Length > 4 && name[3] is 'A' or 'a' && at.TryGetValue($"{name[..3]}_{name[4..]}", out i) ? i : -1;
            // The lookup function closes over this instance's map, so each placement resolves
            // names into its own node list.
            return (fresh, IndexOf);
        }
    }

    /// <summary>
    /// Reads the SDFC name at offset 44 (up to 13 bytes), cuts it at the first '.', and appends
    /// ".xdf"; "boom.wav" gives "boom.xdf". An empty name or "null" gives null.
    /// </summary>
    private static string? SdfcExplosion(Bwd2File f)
    {
        if (f.First("SDFC") is not { PayloadSize: >= 52 } cls) return null;
        string stem = Bin.CStr(f.Data, cls.PayloadOffset + 44, 13);
        int dot = stem.IndexOf('.');
        if (dot >= 0) stem = stem[..dot];
        return stem.Length == 0 || stem.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : $"{stem}.xdf";
    }

    /// <summary>Each of a structure's named parts by SGEO class; a part the records do not name has class 0.</summary>
    private static Func<string, uint> NodeClasses(AssetVfs vfs, string? sdf)
    {
        // Only names ending in ".sdf" are read; any other definition gives a map that returns 0
        // for every part.
        Dictionary<string, uint> map = new(StringComparer.OrdinalIgnoreCase);
        if (sdf is not null && sdf.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) && vfs.TryRead(sdf) is { } data)
        {
            Bwd2File f = new(data);
            foreach ((string name, _, int rec) in f.SgeoRecords())
            {
                uint geom = Bin.U32(f.Data, rec + 96);
                uint kind = Bin.U32(f.Data, rec + 92);
                // Kind 55 or a set low bit in the value at 96 gives 4096; otherwise the top nibble
                // of its low 16 bits is kept, so 0x3000 stays 0x3000 and 0x3001 gives 4096.
                uint cls = kind == 55 || (geom & 1) != 0 ? 4096u : geom & 0xF000;
                // On duplicate part names the first record wins.
                map.TryAdd(name, cls);
            }
        }
        return n => map.GetValueOrDefault(n);
    }

    /// <summary>Whether a part counts as a sign; a part with no node counts when every node does.</summary>
    private static Func<string, bool> SignPart(List<StructureNode> nodes, Func<string, int> nodeIndex) =>
        name => nodeIndex(name) < 0 ? nodes.TrueForAll(x => x.Sign) : nodes[nodeIndex(name)].Sign;

    /// <summary>Each of a structure's SGEO parts' bounding sphere - its origin and radius; a part the records do not name has none.</summary>
    private static Func<string, (Vector3 Origin, float Radius)?> NodeSpheres(AssetVfs vfs, string? sdf)
    {
        // Steps through records by size until the payload ends, ignoring the stated count; centre
        // at 64 to 72 and radius at 76.
        Dictionary<string, (Vector3, float)> map = new(StringComparer.OrdinalIgnoreCase);
        if (sdf is not null && sdf.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) && vfs.TryRead(sdf) is { } data)
        {
            Bwd2File f = new(data);
            if (f.First("SGEO") is { } geo)
                for (int at = geo.PayloadOffset + 4; at + 120 <= geo.PayloadOffset + geo.PayloadSize; at += 120)
                    map.TryAdd(Bin.CStr(f.Data, at, 8), (new(Bin.F32(f.Data, at + 64), Bin.F32(f.Data, at + 68), Bin.F32(f.Data, at + 72)), Bin.F32(f.Data, at + 76)));
        }
        return n => map.TryGetValue(n, out (Vector3, float) s) ? s : null;
    }

    /// <summary>Each of a structure's SGEO parts' type. The first record, when it is a root whose two offsets agree,
    /// reads as type 0 unless its type is 90 or 91; a part the records do not name has type 0.</summary>
    private static Func<string, uint> NodeTypes(AssetVfs vfs, string? sdf)
    {
        // Only ".sdf" definitions are read; any other gives 0 for every name.
        Dictionary<string, uint> map = new(StringComparer.OrdinalIgnoreCase);
        if (sdf is not null && sdf.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) && vfs.TryRead(sdf) is { } data)
        {
            Bwd2File f = new(data);
            // Names of SGEO scene nodes that are roots, matched case-insensitively.
            HashSet<string> roots = f.SceneNodes().Where(t => t.Tag == "SGEO").SelectMany(t => t.Nodes).Where(n => n.IsRoot).Select(n => n.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Set once, from the first record: its own offset when it is a root whose two offsets
            // agree, otherwise 0.
            int whole = -1;
            foreach ((string name, int at, int rec) in f.SgeoRecords())
            {
                // `whole` is assigned only while it is still negative, so only the first record
                // can set it.
                if (whole < 0) whole = roots.Contains(name) && at == rec ? rec : 0;
                uint kind = Bin.U32(f.Data, rec + 92);
                // The record chosen as `whole` reads as type 0 unless its kind is 90 or 91; all
                // other records keep their kind.
                map.TryAdd(name, rec == whole && kind is not (90 or 91) ? 0u : kind);
            }
        }
        return n => map.GetValueOrDefault(n);
    }

    /// <summary>The last actor named "taurus", when it drives a class-1 car, gets load-based cornering; returns that car.</summary>
    public static Vehicle? MarkTaurus(IEnumerable<(string Name, byte[] Raw, object Actor)> actors)
    {
        // The loop keeps overwriting, so the last actor named "taurus" is the one used.
        object? actor = null;
        foreach ((string name, byte[] _, object what) in actors)
            if (name.Equals("taurus", StringComparison.OrdinalIgnoreCase)) actor = what;
        // Any other actor type, a missing vehicle or a different object class returns null and
        // changes nothing.
        if (actor is not Entity { Vehicle.ObjectClass: 1 } taurus) return null;
        taurus.Vehicle!.Flags |= VehicleFlags.LoadBasedCornering;
        return taurus.Vehicle;
    }

    /// <summary>A CTF level's flag base: the first part of type 91, its sphere placed in the world relative to the
    /// placement, and the bounds of the collider it stands on.</summary>
    private static CtfBase? FlagBase(Placement p, AssembledModel m, Func<string, uint> types, Func<string, uint> classes,
        Func<string, (Vector3 Origin, float Radius)?> spheres, Affine place, StaticObject so)
    {
        // Only the first part whose type is 91 is considered; no such part, or no sphere for it,
        // gives no base.
        ModelPart? part = m.Parts.FirstOrDefault(x => types(x.NodeName) == 91u);
        if (part is null || spheres(part.NodeName) is not ({ } origin, var radius)) return null;
        Vector3 home = new(p.Object.Position.X, p.Object.Position.Y, p.Object.Position.Z);
        const float lift = 0.1f;
        // Maps a point in the part through the part's model transform, lifts it 0.1 up, places it
        // with the placement's transform, and subtracts the placement position, so results are
        // relative to the flag's home.
        Vector3 World(Vector3 local) => place.Apply(part.ToModel.Apply(local) + new Vector3(0, lift, 0)) - home;
        // A class of 20480 narrows the width to three quarters of the radius: radius 4 gives width
        // 3.
        float width = radius * (classes(part.NodeName) == 20480u ? 0.75f : 1);
        // Gives the part's origin, the sphere centre, both sizes, and the collider's centre
        // relative to home plus its bound radius.
        return new(World(Vector3.Zero), World(origin), radius, width, so.Centre - home, so.BoundRadius);
    }

    /// <summary>A flag placement: object type 2 or 3, named "a1flag" followed by its number.</summary>
    private static bool IsFlagPlacement(Placement p) => p.Object.ObjectType is 2 or 3
        && p.Object.Name.TrimStart('#').StartsWith("a1flag", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads a melee's spawn points, regeneration points and checkpoints off the mission's markers, and in a CTF
    /// game its flags.</summary>
    internal static void LoadMeleePoints(MeleeGame game, IEnumerable<Placement> placements, Func<Placement, CtfBase?>? flagBases = null)
    {
        // A CTF game starts with a fresh CTF state, so earlier flags are dropped.
        bool ctf = game.Rules.Kind == MeleeKind.Ctf;
        if (ctf) game.Ctf = new();
        foreach (Placement p in placements)
        {
            // A leading '#' is trimmed before any name test.
            string tag = p.Object.Name.TrimStart('#');
            Double3 at = new(p.Object.Position.X, p.Object.Position.Y, p.Object.Position.Z);
            // Only markers, object type 1, name points.
            if (p.Object.ObjectType != 1) continue;
            if (tag.StartsWith("spawn", StringComparison.OrdinalIgnoreCase))
            {
                // The spot takes the marker's rotation as rows and its position in doubles.
                MeleeGame.Spot spot = new(Rows.FromEngine(p.Object.Rotation), at);
                int team = 0;
                // In CTF, "spawn3" goes to team 2; any suffix that is not a number from 1 to 5
                // goes to team 0.
                if (ctf && int.TryParse(tag[5..], out int s) && s is >= 1 and <= 5) team = s - 1;
                if (ctf)
                {
                    // Each CTF team keeps at most 64 spawns, and a free-for-all keeps at most 64
                    // in total; extra spawns are dropped in placement order.
                    if (game.TeamSpawns[team].Count < 64) game.TeamSpawns[team].Add(spot);
                }
                else if (game.Spawns.Count < 64) game.Spawns.Add(spot);
            }
            else if (tag.Equals("regen", StringComparison.OrdinalIgnoreCase))
                game.Regens.Add(new(Rows.FromEngine(p.Object.Rotation), at));
            else if (tag.StartsWith("check", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(tag[5..], out int c) && c is >= 1 and <= 99)
                game.Checkpoints[c] = at;
        }

        // Flags are added in the order of their numbers; a flag without a built base gets null.
        if (ctf) foreach ((Placement p, int side) in CtfFlagPlacements(placements))
            game.Ctf.AddFlag(side, new(p.Object.Position.X, p.Object.Position.Y, p.Object.Position.Z), flagBases?.Invoke(p));
    }

    /// <summary>A CTF level's flag placements with the number their name carries, ordered by that number.</summary>
    public static List<(Placement Object, int Side)> CtfFlagPlacements(IEnumerable<Placement> placements)
    {
        // Collects each flag placement with the number after "a1flag".
        List<(Placement, int Side)> flags = new();
        foreach ((Placement p, _, int element) in placements.Where(IsFlagPlacement).Select(p =>
        {
            string c = p.Object.Name.TrimStart('#');
            // "a1flag2" gives 2; a suffix that is not a number is dropped by the filter below.
            return (p, ok: int.TryParse(c[6..], out int e), element: e);
        })
            .Where(x => x.ok).OrderBy(x => x.element)) flags.Add((p, element));
        return flags;
    }

    /// <summary>The collider of a single structure of object type 11 to 13, or null.</summary>
    public static StaticObject? StructureCollider(AssetVfs vfs, ModelAssembler asm, string name, string definition, uint type, float[] rotation, Vector3 position)
    {
        // Any other object type, or a definition that does not assemble, gives null.
        if (type is not (>= 11 and <= 13) || asm.Assemble(definition) is not { } model) return null;
        // The SDF is read again on each call, with no cache.
        Func<string, int> nodeIndex = StructureInfo(vfs, definition).Instance().IndexOf;
        // No base callback, spheres or sign test are passed for a single structure.
        return StaticWorld.Build(name, type, rotation, position, model, NodeClasses(vfs, definition), NodeTypes(vfs, definition), nodeIndex, null, null, null);
    }

    /// <summary>
    /// Builds a mission's scene: a collider for every placed structure and every line, the cars, the entities,
    /// the script or melee game, combat and the damage model.
    /// </summary>
    public static MissionSetup Build(AssetVfs vfs, MissionWorld w, ModelAssembler asm,
        string? requested = null, Vector3 origin = default, bool script = true, CrtRand? rand = null,
        IReadOnlyList<string>? melee = null, MeleeRules? meleeRules = null, int seed = 1, CoopSetup? coop = null)
    {
        // A melee discards any co-op setup.
        if (melee is not null) coop = null;
        // Checked only when co-op is still set, after a melee has cleared it.
        if (coop is { Cars.Count: < 1 or > 8 }) throw new ArgumentOutOfRangeException(nameof(coop), "a co-op game has 1 to 8 humans");
        // A non-empty first seat car replaces the requested car.
        if (coop?.Cars[0] is { Length: > 0 } own) requested = own;
        // Network play needs both a melee and rules that ask for it.
        bool network = melee is not null && (meleeRules?.Network ?? false);
        WorldSettings? settings = WorldSettings.Read(w.Mission);
        // Without world settings, all 8 surfaces get the same default values.
        Surface[] surfaces = settings is null ? Enumerable.Repeat(new Surface(1.9f, 0.03f, 0f, 0f, 0), 8).ToArray()
            : TerrainGround.ReadSurfaces(settings);
        TerrainGround terrain = new(w.Terrain, surfaces, w.Outside);
        StaticWorld statics = new();
        // Maps each placement to its collider; `PlacementOf` is built from it by inversion at the
        // end.
        Dictionary<Placement, StaticObject> colliders = new();
        // Per-definition caches, so each SDF's classes and types are read once however many
        // placements share it.
        Dictionary<string, Func<string, uint>> nodeClasses = new(StringComparer.OrdinalIgnoreCase),
            nodeTypes = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, StructureDef> structures = new(StringComparer.OrdinalIgnoreCase);
        // Used for the destroyed model that becomes a structure's remains.
        ModelAssembler destroyedAsm = new(vfs) { Destroyed = true };
        Dictionary<Placement, CtfBase> flagBases = new();
        foreach (Placement p in w.Placements)
        {
            uint type = p.Object.ObjectType;
            // Skips placements with no definition, refused ones, and types that
            // `StaticWorld.Collides` rejects.
            if (p.Definition is null || p.Refused || !StaticWorld.Collides(type)) continue;
            // A melee that is not CTF leaves the flag bases out.
            if (melee is not null && IsFlagPlacement(p)
                && meleeRules?.Kind != MeleeKind.Ctf) continue;
            // The definition is read once and cached; each placement then takes its own copy of
            // the nodes.
            StructureDef sd = structures.TryGetValue(p.Definition, out StructureDef? known) ? known : structures[p.Definition] = StructureInfo(vfs, p.Definition);
            var (nodes, nodeIndex) = sd.Instance();
            AssembledModel? m = asm.Assemble(p.Definition);
            if (m is null) continue;
            Func<string, uint> classes = nodeClasses.TryGetValue(p.Definition, out Func<string, uint>? knownClasses) ? knownClasses : nodeClasses[p.Definition] = NodeClasses(vfs, p.Definition);
            Func<string, uint> types = nodeTypes.TryGetValue(p.Definition, out Func<string, uint>? knownTypes) ? knownTypes : nodeTypes[p.Definition] = NodeTypes(vfs, p.Definition);
            // Placed at the grounded position; the callback keeps the first base reported for each
            // node.
            StaticObject? so = statics.Add(p.Object.Name, type, p.Object.Rotation, w.GroundedPosition(p),
                m, classes, types, nodeIndex,
                (i, b) => { if (nodes[i].Base == null) nodes[i].Base = b; }, NodeSpheres(vfs, p.Definition), SignPart(nodes, nodeIndex));
            if (so is null) continue;
            colliders[p] = so;
            // The nodes must be attached before surfaces are ordered and the gate root is set up.
            so.Nodes.AddRange(nodes);
            so.OrderSurfaces();
            so.InitGateRoot();
            // A gate's axis turns with the placement.
            Affine gate = Affine.FromEngine(p.Object.Rotation, w.GroundedPosition(p));
            foreach (ModelPart mp in m.Parts)
            {
                int idx = nodeIndex(mp.NodeName);
                // The exact-name check stops a part found only through the '_' alias from setting
                // another node's gate axis.
                if (idx >= 0 && nodes[idx].Gate is { } g && nodes[idx].Name.Equals(mp.NodeName, StringComparison.OrdinalIgnoreCase))
                    g.World = gate.Rotate(mp.ToModel.Rotate(g.Offset));
            }
            so.Explosion = sd.Explosion;
            so.Sound = sd.Sound;
            // Only reached for CTF flags in a melee, since non-CTF melees skipped flag placements
            // above.
            if (melee is not null && IsFlagPlacement(p)
                && FlagBase(p, m, types, classes, NodeSpheres(vfs, p.Definition), gate, so) is { } fb)
                flagBases[p] = fb;
            // The marker's local origin is carried to the world through the placement's transform.
            if (sd.Marker is { } at0)
                so.Marker = Affine.FromEngine(p.Object.Rotation, w.GroundedPosition(p)).Apply(at0.Apply(Vector3.Zero));
            // A type 4 structure made only of sign nodes gets no remains.
            if (type == 4 && !nodes.Exists(n => !n.Sign)) continue;
            AssembledModel? wm = destroyedAsm.Assemble(p.Definition);
            if (wm is null) continue;
            // When the destroyed build has the same parts in the same order as the intact one, no
            // remains are built.
            if (wm.Parts.Select(x => x.NodeName).SequenceEqual(m.Parts.Select(x => x.NodeName))) continue;
            so.Remains = StaticWorld.Build(p.Object.Name, type, p.Object.Rotation, w.GroundedPosition(p), wm, classes, types, nodeIndex,
                null, NodeSpheres(vfs, p.Definition), SignPart(nodes, nodeIndex));
        }
        // Each line's links, in link order, become one or more line colliders.
        Dictionary<StaticObject, IReadOnlyList<Placement>> links = new();
        // Links of a line are grouped by line number and then sorted by link number.
        foreach (IGrouping<int, Placement> set in w.LinePlacements.GroupBy(p => p.Line))
        {
            List<Placement> chain = set.OrderBy(p => p.Link).ToList();
            Placement head = chain[0];
            uint type = head.Object.ObjectType;
            // The head link alone decides whether the whole line is built.
            if (head.Definition is null || head.Refused || !StaticWorld.Collides(type)) continue;
            StructureDef sd = structures.TryGetValue(head.Definition, out StructureDef? known2) ? known2 : structures[head.Definition] = StructureInfo(vfs, head.Definition);
            Func<string, uint> classes = nodeClasses.TryGetValue(head.Definition, out Func<string, uint>? knownClasses) ? knownClasses : nodeClasses[head.Definition] = NodeClasses(vfs, head.Definition);
            // Each run goes straight into the static objects, and only the run's first link is
            // mapped to the collider, so only that link's entity owns it.
            foreach ((StaticObject line, List<Placement> part) in LineRoots(chain, type, sd, asm, destroyedAsm, classes))
            {
                statics.Objects.Add(line);
                colliders[part[0]] = line;
                links[line] = part;
            }
        }
        // Made after every collider is in place, so car grounding below sees structures.
        WorldGround ground = new(terrain, statics);
        // Without a given generator, seed 1 is used.
        rand ??= new(1u);
        SimWorld world = new(ground, rand);
        // A request without an extension gets ".vcf" added.
        string? playerFile = string.IsNullOrEmpty(requested) ? null
            : requested.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ? requested : requested + ".vcf";
        // The player's placement: the player object, else one named "spawn", else the requested car's, else the first car.
        Placement? at = melee is null
            ? w.Placements.FirstOrDefault(p => p.Object.IsPlayer && IsVehicleFile(p.Definition))
                ?? w.Placements.FirstOrDefault(p => p.Object.Name.Equals("spawn", StringComparison.OrdinalIgnoreCase))
                ?? w.Placements.FirstOrDefault(p => playerFile is not null && string.Equals(p.Definition, playerFile, StringComparison.OrdinalIgnoreCase))
                ?? w.Placements.FirstOrDefault(p => IsVehicleFile(p.Definition)) : null;
        // With no request, a co-op game uses the chosen placement's car file; otherwise
        // "vppirna1.vcf" is used, and the player's placement is built with it whatever car it
        // names.
        playerFile ??= coop is not null && IsVehicleFile(at?.Definition) ? at!.Definition! : "vppirna1.vcf";
        // The made-up placement has type 16, identity rotation, the given origin and a zeroed
        // 100-byte record; it is not in the mission's placements.
        at ??= new(new(playerFile, 16, new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, origin, new byte[100]), playerFile, false, -1, -1);
        // A network melee places no car here; a local melee places only the player's.
        List<Placement> cars = network ? new()
            : melee is not null ? [at] : w.Placements.Where(p => IsVehicleFile(p.Definition) && p != at).Prepend(at).ToList();
        // A placement whose car does not assemble stands nothing.
        var placed = new List<(Placement, string, Vehicle?)>();
        // Maps each placement to its car so entities can be linked to it.
        var placedAt = new Dictionary<Placement, Vehicle>();
        foreach (Placement p in cars)
        {
            // The player's placement is built from the player file rather than its own definition.
            string def = p == at ? playerFile : p.Definition!;
            if (asm.Assemble(def) is null) continue;
            // The fourth argument is set only for the player's placement when a car was requested.
            Vehicle car = VehicleFactory.Create(vfs, def, melee is not null, p == at && requested is { Length: > 0 }, true);
            car.Rot = Rows.FromEngine(p.Object.Rotation);
            Vector3 pos = p.Object.Position;
            // Object classes 8 and 9 sit on the bare terrain; all other cars query the full ground
            // from 2 units above the placement, so they can land on structures.
            pos.Y = car.ObjectClass is >= 8 and <= 9
                ? terrain.Height(pos.X, pos.Z)
                : ground.Query(pos.X, pos.Y + 2, pos.Z).Height;
            car.Pos = new(pos.X, pos.Y, pos.Z);
            // Wheels are primed only after the final position is set.
            VehicleStep.PrimeWheels(car, ground);
            world.Vehicles.Add(car);
            placedAt[p] = car;
            placed.Add((p, def, car));
            // A player car that does not assemble leaves `World.Player` unset.
            if (p == at) world.Player = car;
        }
        // The other co-op seats' cars start beside the player's.
        List<IReadOnlyList<Vector3>>? paths = null;
        List<(string File, Vehicle Vehicle)> humans = new();
        // Co-op needs a player car; without one no seat cars are made.
        if (coop is not null && world.Player is { } first)
        {
            world.Coop = true;
            // The script's paths are passed to the seat spacing and, later, to the co-op host.
            paths = script && w.Mission.ReadFsmProgram() is { } fsm ? fsm.Paths.Select(x => (IReadOnlyList<Vector3>)x.Points).ToList() : null;
            humans.Add((playerFile, first));
            // An empty seat line takes the player's car.
            for (int con = 1; con < coop.Cars.Count; con++)
            {
                // "x" becomes "x.vcf"; an empty seat line uses the player's file.
                string file = coop.Cars[con] is { Length: > 0 } x
                    ? x.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ? x : x + ".vcf" : playerFile;
                // Unlike a placed car, a seat car that does not assemble throws.
                if (asm.Assemble(file) is null) throw new FileNotFoundException($"co-op seat {con}: no car {file}");
                Vehicle car = VehicleFactory.Create(vfs, file, false, true, true);
                VehicleFactory.AddDriverHandguns(vfs, file, car);
                car.Rot = first.Rot;
                // Seat cars share the player's heading, and each is spaced with the cars already
                // added.
                car.Pos = SpawnSpace.Beside(world, first, car, paths);
                VehicleStep.PrimeWheels(car, ground);
                world.Vehicles.Add(car);
                world.Humans.Add(car);
                // Seat cars are recorded under the player's placement.
                placed.Add((at, file, car));
                humans.Add((file, car));
            }
        }
        List<Entity> entities = new();
        foreach (Placement p in w.Placements)
        {
            PlacedObject obj = p.Object;
            if (p.Refused) continue;
            // Only the first 8 record bytes are kept; a shorter record gives an empty array.
            Entity e = new(obj.Name, obj.Raw.Length >= 8 ? obj.Raw[..8] : Array.Empty<byte>(),
                obj.ObjectType, obj.ObjectFlags)
            {
                Vehicle = placedAt.GetValueOrDefault(p),
                StaticPosition = obj.Position, StaticRot = Rows.FromEngine(obj.Rotation),
            };
            entities.Add(e);
            // Links collider and entity both ways; placements without a collider keep `Static`
            // unset.
            if (colliders.TryGetValue(p, out StaticObject? solid)) { solid.Owner = e; e.Static = solid; }
        }
        // Only a made-up player placement gets an entity here, with type 1 and flags 65552.
        if (!w.Placements.Contains(at) && placedAt.TryGetValue(at, out Vehicle? shell))
            entities.Add(new(at.Object.Name, Array.Empty<byte>(), 1u, 65552u) { Vehicle = shell });
        // Seat entities are named coop1, coop2 and so on, in seat order.
        for (int h = 1; h < humans.Count; h++)
            entities.Add(new($"coop{h}", Array.Empty<byte>(), 1u, 65552u) { Vehicle = humans[h].Vehicle });

        ObjectiveText? objectiveText = null;
        if (settings?.Text is { Length: > 0 } f)
        {
            // A name without '.' gets ".npt"; the text is decoded as Latin-1.
            byte[]? text = vfs.TryRead(f.Contains('.') ? f : f + ".npt");
            if (text is not null) objectiveText = ObjectiveText.Parse(Encoding.Latin1.GetString(text));
        }
        MissionScript? ms = null;
        // Caches each sound's length by path; a null length is also cached, so a missing file is
        // read only once.
        Dictionary<string, float?> lengths = new(StringComparer.OrdinalIgnoreCase);
        // Only a Nitro install has a driver variant; any other uses 0.
        int driverVariant = vfs.Install.IsNitro ? GameInstall.DriverVariant(w.Mission.Name, true) : 0;
        bool companions = driverVariant == 1 && CompanionSounds.Available;
        // Night is decided from the settings' hour; no settings means day.
        bool night = settings is not null && !Lighting.ForHour(settings.Hour).IsDay;
        MeleeGame? game = null;
        if (melee is not null)
        {
            // Sound lengths go through the shared cache; a missing objective text is replaced by
            // an empty one.
            ScriptHost host = new(world, entities, new Objectives(objectiveText ?? new ObjectiveText(new(), new())), Path => lengths.TryGetValue(Path, out float? s)
                ? s : lengths[Path] = SoundFiles.Read(vfs, Path)?.Seconds) { Tactics = TacticsTable.For(vfs.Install) };
            game = new() { World = world, Host = host, Rand = rand, Roster = melee, PlayerCar = playerFile,
                Rules = meleeRules ?? MeleeRules.SinglePlayer,
                Build = (vcf, player) =>
                {
                    Vehicle car = VehicleFactory.Create(vfs, vcf, true, true, true);
                    // A helicopter is set up as one; any other car with a build gets health for
                    // its side and network mode.
                    if (car.ObjectClass == 9) HeliStep.Setup(car, player, network);
                    else if (car.Build is { } cb) car.Health = VehicleDamage.Create(car, cb, player, rand, network);
                    // Only player cars get driver handguns, and at night every car built here has
                    // its lights on.
                    if (player) VehicleFactory.AddDriverHandguns(vfs, vcf, car);
                    if (night) car.Flags |= VehicleFlags.Lights;
                    return car;
                },
            };
            // Flag bases are those built while colliders were made.
            LoadMeleePoints(game, w.Placements, x => flagBases.TryGetValue(x, out CtfBase b) ? b : null);
            // A melee runs the script machinery with no program.
            ms = new(null, host, rand, seed, driverVariant, companions) { Melee = game };
        }
        else if (script && w.Mission.ReadFsmProgram() is { Code.Length: > 0 } program)
        {
            ScriptHost host = new(world, entities, new Objectives(objectiveText ?? new ObjectiveText(new(), new())), Path => lengths.TryGetValue(Path, out float? s)
                ? s : lengths[Path] = SoundFiles.Read(vfs, Path)?.Seconds) { Tactics = TacticsTable.For(vfs.Install) };
            // Each co-op seat respawns in its own car.
            if (humans.Count > 0)
                host.Coop = new(humans.Select((x, add) => new CoopSeat { Index = add, Entity = host.Of(x.Vehicle)!, CarFile = x.File }).ToList(),
                    coop!.RespawnDelay, (vcf, seat) =>
                    {
                        // A respawned car gets the requested-car flag for every seat but the
                        // first, and for the first only when a car was requested.
                        Vehicle c = VehicleFactory.Create(vfs, vcf, false, seat > 0 || requested is { Length: > 0 }, true);
                        if (c.ObjectClass == 9) HeliStep.Setup(c, true, false);
                        else if (c.Build is { } cb) c.Health = VehicleDamage.Create(c, cb, true, rand, false);
                        if (seat > 0) VehicleFactory.AddDriverHandguns(vfs, vcf, c);
                        if (night) c.Flags |= VehicleFlags.Lights;
                        return c;
                    })
                { Paths = paths, ExtraEnemies = System.Math.Clamp(coop.ExtraEnemies, 0, 3), RollingStart = coop.RollingStart,
                    BuildEnemy = x =>
                    {
                        // Enemy cars are built without the melee or requested-car flags.
                        Vehicle c = VehicleFactory.Create(vfs, x, false, false, true);
                        if (c.Build is { } cb) c.Health = VehicleDamage.Create(c, cb, false, rand, false);
                        if (night) c.Flags |= VehicleFlags.Lights;
                        return c;
                    } };
            ms = new(program, host, rand, seed, driverVariant, companions);
            // Marked after the script is built, since its actors list must exist.
            MarkTaurus(ms.Vm.Actors);
        }
        EffectTemplates effects = new(vfs.TryRead);
        // Templates are read lazily through the file system's read function.
        effects.Register(EffectTemplates.Preloaded);
        // Load the explosion effect each placed structure names.
        Dictionary<string, string?> probe = new(StringComparer.OrdinalIgnoreCase);
        foreach (Placement p in w.Placements.Concat(w.LinePlacements))
        {
            string? d = p.Definition;
            if (d is null || !d.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase)) continue;
            if (!probe.TryGetValue(d, out string? x)) probe[d] = x = vfs.TryRead(d) is { } b ? SdfcExplosion(new(b)) : null;
            // Indexing loads the template; the result is discarded.
            if (x is not null) _ = effects[x];
        }
        Combat combat = new(world, n => effects[n]);
        // Taken at this point, so cars added later resolve their team through the host.
        Dictionary<Vehicle, int> teamOf = entities.Where(e => e.Vehicle != null).ToDictionary(e => e.Vehicle!, e => e.Team);
        combat.MeleeActive = melee is not null;
        combat.NetSession = network;
        world.Step.NetSession = network;
        combat.NitroRules = vfs.Install.IsNitro;
        combat.FreeForAll = network && meleeRules?.TeamPlay != true;
        // Falls back to the host's entity team, then 0.
        combat.Team = v => teamOf.TryGetValue(v, out int t) ? t : ms?.Host.Of(v)?.Team ?? 0;
        if (ms is not null) { ms.Combat = combat; ms.Host.Combat = combat;
            // Roads are built on the bare terrain's heights.
            ms.Host.Roads = RoadNetwork.Build(w.Mission, (x, z) => terrain.Height(x, z)); }
        // Emplacements and helicopters get no health here.
        foreach ((_, _, Vehicle? car) in placed)
        {
            // Cars without a build, and classes 8 and 9, get no health here.
            if (car?.Build is not { } b || car.ObjectClass is 8 or 9) continue;
            // Health depends on whether the car is on the player's side.
            car.Health = VehicleDamage.Create(car, b, world.IsPlayerSide(car), rand, false);
        }
        // At night every car shows its lights.
        if (settings is not null && !Lighting.ForHour(settings.Hour).IsDay)
            foreach ((_, _, Vehicle? car) in placed) if (car is not null) car.Flags |= VehicleFlags.Lights;
        foreach ((Placement _, _, Vehicle? car) in placed)
            if (car?.ObjectClass == 9) HeliStep.Setup(car, world.IsPlayerSide(car), false);
        // An emplacement other than the player's gets its bounds, its collider and its wreck.
        ModelAssembler wrecked = new(vfs) { Wrecked = true };
        // Only class-8 cars that are not the player's are handled here.
        foreach ((Placement p, string def, Vehicle? car) in placed)
        {
            if (car?.ObjectClass != 8 || p == at) continue;
            car.Emplacement = new();
            AssembledModel? gm = asm.Assemble(def);
            // Vertices are taken in model space, so the boxes are relative to the car.
            List<Vector3>? verts = gm?.Parts.SelectMany(x => x.Mesh.Vertices.Select(x.ToModel.Apply)).ToList();
            if (verts is { Count: > 0 })
            {
                Vector3 lo = verts.Aggregate(Vector3.Min), hi = verts.Aggregate(Vector3.Max);
                // Each box array holds the low bound twice and then the high bound twice.
                car.BoxX = new[] { lo.X, lo.X, hi.X, hi.X };
                car.BoxY = new[] { lo.Y, lo.Y, hi.Y, hi.Y };
                car.BoxZ = new[] { lo.Z, lo.Z, hi.Z, hi.Z };
            }
            // An emplacement whose placement made no collider keeps its box but gets no collider
            // or wreck.
            if (!colliders.TryGetValue(p, out StaticObject? so)) continue;
            so.Vehicle = car;
            car.Emplacement.Collider = so;
            // The wreck uses the wrecked build, not the destroyed one used for structures.
            if (wrecked.Assemble(def) is not { } wm) continue;
            AssembledModel wreckage = new() { Definition = wm.Definition, Kind = wm.Kind, ObjectCode = wm.ObjectCode };
            // The wreck keeps only the parts that are no gizmo.
            wreckage.Parts.AddRange(wm.Parts.Where(x => !wm.GizmoOf.ContainsKey(x)));
            // The wreck collider is built with type 8 and no class, type, node or sphere lookups.
            so.Remains = StaticWorld.Build(p.Object.Name, 8u, p.Object.Rotation, w.GroundedPosition(p), wreckage, null, null, null, null, null, null);
        }
        DamageModel damage = new(world, combat);
        // The co-op damage factor applies only when human seats were set up.
        if (coop is not null && humans.Count > 0) damage.CoopDamageFactor = coop.DamageFactor;
        if (ms is not null)
        {
            // Deaths and damage are reported to the script.
            ScriptHost host = ms.Host;
            host.Damage = damage;
            // A kill reaches the script only when the car has an entity.
            damage.Killed += v => { Entity? e = host.Of(v); if (e is not null) host.Died(e); };
            if (game is not null) damage.KilledBy += game.Credit;
            // The melee game credits kills and destroys cars through the damage model.
            if (game is not null) game.Explode = damage.Destroy;
            // Damage is reported only when both victim and attacker have entities: rams as ram,
            // shots and splash as shot, and anything else as attacked.
            damage.Recorded += (victim, attacker, kind, mask) =>
            {
                Entity? hit = host.Of(victim);
                Entity? by = hit is null ? null : host.Of(attacker);
                if (hit is null || by is null) return;
                host.RecordDamage(hit, by, kind is DamageKind.Ram ? ScriptHost.Hit.Ram
                    : kind is DamageKind.Shot or DamageKind.Splash ? ScriptHost.Hit.Shot : ScriptHost.Hit.Attacked);
            };
        }
        // `Humans` is the seat list in co-op, otherwise the player car alone, or empty when there
        // is no player car.
        return new MissionSetup { Melee = game, PlacementOf = colliders.ToDictionary(kv => kv.Value, kv => kv.Key), Cars = placed, Humans = humans.Count > 0 ? humans.Select(x => x.Vehicle).ToList() : world.Player is { } pc ? [pc] : [], Entities = entities, Combat = combat, ObjectiveText = objectiveText, World = world, Statics = statics, Ground = ground, Script = ms, Damage = damage, LinksOf = links };
    }

    /// <summary>A link's part placed in the world: the placement's transform composed with the part's own.</summary>
    internal static Affine LinkPlace(Placement p, ModelPart mp) =>
        Affine.FromEngine(p.Object.Rotation, p.Object.Position).Compose(mp.ToModel);

    /// <summary>A link part's number off its name, after the last '#'; -1 where there is none.</summary>
    internal static int LinkIndex(string n)
    {
        // "wall#12" gives 12; a name without '#', or with no number after the last '#', gives -1.
        int i = n.LastIndexOf('#'), number;
        return i >= 0 && int.TryParse(n[(i + 1)..], out number) ? number : -1;
    }

    /// <summary>One node's placement composed with each ancestor's, up to a root, a detached node or a missing parent.
    /// The depth bound keeps a corrupt file's mutual pointers from spinning.</summary>
    private static Affine FoldedPlace(SceneNode n, int depth, Dictionary<string, SceneNode> byName)
    {
        // With the depth bound at 16, at most 17 transforms are composed, and a node that names
        // itself as parent stops the fold. Each parent's fold is composed before the child's own
        // placement.
        Affine place = Affine.From(n.Transform);
        return depth <= 16 && !n.IsRoot && !n.Detached
            && byName.TryGetValue(n.Parent, out SceneNode? up) && !ReferenceEquals(up, n)
                ? FoldedPlace(up, depth + 1, byName).Compose(place) : place;
    }

    /// <summary>Whether a definition is a car file.</summary>
    internal static bool IsVehicleFile(string? d) => d?.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ?? false;
}
