/*
 * Builds Godot nodes for a mission's placed objects and keeps them in step while the game and the
 * Editor change them. Spawn groups placements by scenery key and assembles each definition once.
 * It builds a body mesh as a plain node for one placement, or as a MultiMesh centred on the
 * group's average origin for several. Cards, spinners, gates, flags, lamps, modern-look and
 * unkeyed copies are built as separate nodes and linked to their placement through _twin, _spinOf
 * and _gates. _where records each placement's main node, instance index and node-relative
 * transform, and Destroy, Reground and the Edit methods work from it. Put and Move hide a
 * MultiMesh instance by zeroing its basis. _Process turns cards to the camera, swaps keyed and
 * unkeyed bodies, offsets gates and turns spinners each frame.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Geo;
using I76.Game.Assets;
using I76.Game.Sim;

namespace I76.Game.World;

/// <summary>Spawns the placed scenery of a mission: each model group becomes one mesh (or one
/// MultiMesh for several placements), with billboard cards, spinners, gates and flags built as
/// separate nodes. A classic and a modern look can be worn side by side.</summary>
public partial class ScenerySpawner : Node3D
{
    /// <summary>
    /// Group that every card node joins in AddCards; card nodes are also built with shadow casting
    /// off.
    /// </summary>
    public const string NoDropShadow = "i76_no_drop_shadow";
    /// <summary>
    /// The bwd2 node type SignParts looks up; the matching node names are handed to the mesh
    /// builder as sign parts.
    /// </summary>
    public const uint SignType = 4;
    /// <summary>
    /// Bit flags kept in Card.Looks; a card whose classic and modern mesh are the same object
    /// carries both bits, 1 | 2 = 3, so one node shows in either look.
    /// </summary>
    const byte ClassicLook = 1, ModernLook = 2;

    /// <summary>
    /// Read once; "0" turns self-lit building off for every group, "noshadow" passes false as
    /// StructureLamps.Build's last argument, and any other value, unset included, leaves self-lit
    /// on.
    /// </summary>
    static readonly string? SelfLitHook = System.Environment.GetEnvironmentVariable("I76_SELF_LIT");
    /// <summary>
    /// On unless the variable is exactly "0"; an unset variable counts as on.
    /// </summary>
    static readonly bool RetroSigns = System.Environment.GetEnvironmentVariable("I76_RETRO_SIGNS") != "0";
    /// <summary>
    /// Instance shader parameter names, made once, that TurnCards fills with a card's rest axes.
    /// </summary>
    static readonly StringName CardX = "card_x";
    static readonly StringName CardY = "card_y";
    static readonly StringName CardZ = "card_z";

    public static bool IsRoadPiece(uint type) => RoadPieceObjects.IsRoadPiece(type);

    MissionWorld? _world;
    ModelAssembler? _asm;
    MeshBuilder? _meshes;

    /// <summary>
    /// Counts placements that got drawn nodes, plus road pieces whose model built no body.
    /// </summary>
    public int Loaded { get; private set; }
    public int Keywords { get; private set; }   // keyword placements and nameless ones
    public int Failed { get; private set; }     // a named object without a model
    public List<string> FailedNames { get; } = new();
    /// <summary>
    /// Each drawn placement's main node, its instance index (0 for a plain node) and its transform
    /// as the node stores it: relative to the node's Position for a MultiMesh, the full transform
    /// otherwise.
    /// </summary>
    readonly Dictionary<Placement, (Node3D node, int index, Transform3D xf)> _where = new();
    readonly Dictionary<Placement, List<(Node3D node, int index)>> _twin = new(); // the look meshes instance too
    /// <summary>
    /// Nodes that show only in the classic look and only in the modern look; the Modern setter and
    /// Put read these sets.
    /// </summary>
    readonly HashSet<Node3D> _classic = new(), _modernNodes = new();
    /// <summary>
    /// Road-piece bodies with cutouts and their unkeyed copies; _Process shows one set or the
    /// other.
    /// </summary>
    readonly HashSet<Node3D> _keyed = new(), _unkeyed = new();
    readonly HashSet<Node3D> _off = new(); // plain nodes Put has turned off
    /// <summary>
    /// Whether the unkeyed copies are the ones shown; changed only in _Process.
    /// </summary>
    bool _unkeyedShown;
    /// <summary>
    /// Starts in the modern look, so classic-only nodes are built hidden.
    /// </summary>
    bool _modern = true;
    /// <summary>Where each static smoker sits, in game coordinates.</summary>
    public List<System.Numerics.Vector3> Smokers { get; } = new();
    /// <summary>
    /// Static, so shared by every spawner and overwritten by each SmokeBase call: they hold the
    /// extents of the last smoker measured.
    /// </summary>
    static (float, float) Extent;
    static (float, float) FlameExt;

    public (float, float) SmokeExtent => Extent;
    public (float, float) FlameExtent => FlameExt;

    /// <summary>
    /// The node shown in a destroyed placement's stead; a second Destroy frees the first before
    /// adding another.
    /// </summary>
    readonly Dictionary<Placement, Node3D> _destroyedLook = new();

    /// <summary>How far below its origin a body may reach and still stand on the ground: as far as
    /// a model's floor may lie above its lowest corner.</summary>
    public const float MaxLift = GroundLevel.MaxAboveLowest;

    /// <summary>What a drawn body is (item 1 a group's body or its unkeyed copy, 2 its modern body)
    /// and the corners of the box it stands on, in its own frame.</summary>
    public sealed record Blueprint(int ItemIndex, Vector3[] Vertices);
    /// <summary>Where an instance stands in the world.</summary>
    public readonly record struct Pose(Transform3D Transform);
    /// <summary>One shown instance of a body: its blueprint, the top of its mesh over its origin, the
    /// body's number, its mesh and its pose.</summary>
    public sealed record Slot(Blueprint Blueprint, float MeshY, int ModelIndex, Mesh Mesh, Pose Instance);

    /// <summary>The drawn bodies: the node, its item and the height of the tree whose cards it
    /// stands under (0 for no tree).</summary>
    readonly List<(Node3D Node, int Item, float Crown)> _bodies = new();

    /// <summary>Hands every shown instance of a body to <paramref name="probe"/>.</summary>
    public void ProbePlacements(Action<Slot> probe)
    {
        // The index i goes into each Slot as its ModelIndex, which ProbeForestParts uses to look
        // the body's crown back up in _bodies.
        for (int i = 0; i < _bodies.Count; i++)
        {
            var (node, item, _) = _bodies[i];
            // A body hidden by the current look, by Put or by the software-look swap hands out no
            // slots.
            if (!node.IsVisibleInTree()) continue;
            var multi = (node as MultiMeshInstance3D)?.Multimesh;
            // _bodies holds only MultiMeshInstance3D and MeshInstance3D nodes, so the cast stands
            // when Multimesh is null.
            var mesh = multi?.Mesh ?? ((MeshInstance3D)node).Mesh;
            var box = mesh.GetAabb();
            var (lo, hi) = (box.Position, box.End);
            // The four bottom corners of the mesh's box at its lowest Y; a box from (-1,0,-2) to
            // (1,3,2) gives (-1,0,-2), (1,0,-2), (1,0,2), (-1,0,2), with MeshY 3.
            var plan = new Blueprint(item, [lo, new(hi.X, lo.Y, lo.Z), new(hi.X, lo.Y, hi.Z), new(lo.X, lo.Y, hi.Z)]);
            // A plain node's pose is its global transform; a MultiMesh instance's pose is the
            // node's global transform times the instance transform, which is stored relative to
            // the node.
            if (multi == null) probe(new Slot(plan, hi.Y, i, mesh, new Pose(node.GlobalTransform)));
            else
                for (int k = 0; k < multi.InstanceCount; k++)
                    // Put hides an instance by zeroing its basis.
                    if (multi.GetInstanceTransform(k) is var at && at.Basis.Determinant() != 0)
                        probe(new Slot(plan, hi.Y, i, mesh, new Pose(node.GlobalTransform * at)));
        }
    }

    /// <summary>False for a tree's trunk: a body whose top stays under the tree's cards, which cast
    /// no drop shadow, so the trunk alone would cast a bare pole.</summary>
    public bool ProbeForestParts(float meshY, int modelIndex) => meshY > _bodies[modelIndex].Crown;
    /// <summary>
    /// Every card node with its looks and rest basis; TurnCards turns them all and RemoveLook drops
    /// those of a freed look.
    /// </summary>
    readonly List<Card> _cards = new();
    /// <summary>
    /// Memo of CardNamesOf, keyed case-insensitively; a null value records that a definition has no
    /// cards, so its file is not read again.
    /// </summary>
    readonly Dictionary<string, HashSet<string>?> _cardDefs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The scenery wears its classic texture or its modern one; the same geometry either way.</summary>
    public bool Modern
    {
        get => _modern;
        set
        {
            _modern = value;
            // A node Put has turned off stays hidden in both looks.
            foreach (var n in _classic) n.Visible = !value && !_off.Contains(n);
            foreach (var n in _modernNodes) n.Visible = value && !_off.Contains(n);
            // A card shows when its Looks bits include the bit of the chosen look.
            foreach (var c in _cards)
                c.Node.Visible = (c.Looks & (value ? ModernLook : ClassicLook)) != 0;
            // The ground clutter follows the classic look only.
            Clutter.Visible = !value;
        }
    }

    /// <summary>
    /// Measures a model's smoke and flame, returning the smoke's base point in the model's frame
    /// and writing the two static extents as a side effect; null when WreckSmoke finds none.
    /// </summary>
    static System.Numerics.Vector3? SmokeBase(AssembledModel model)
    {
        // Item1 is the base point, Items 2 and 3 the smoke extent, Items 4 and 5 the flame extent.
        if (WreckSmoke.Measure(model) is not { } m) return null;
        Extent = (m.Item2, m.Item3);
        FlameExt = (m.Item4, m.Item5);
        return m.Item1;
    }

    /// <summary>Where it is in this node's frame -- a MultiMesh instance is stored relative to its node.</summary>
    Transform3D Full(Placement p)
    {
        // For a MultiMesh the stored origin is relative to the node, so the node Position is added
        // back: anchor (10,0,5) and stored origin (2,0,-1) give (12,0,4).
        var (node, _, xf) = _where[p];
        return node is MultiMeshInstance3D mmi
            ? new Transform3D(xf.Basis, xf.Origin + mmi.Position)
            : xf;
    }

    /// <summary>
    /// Takes the full transform, as Full returns it; for a MultiMesh it subtracts the node Position
    /// before storing the instance.
    /// </summary>
    void Put(Node3D node, int index, Transform3D xf, bool on = true)
    {
        if (node is MultiMeshInstance3D mmi)
        {
            // MultiMesh has no per-instance show/hide -- a zeroed basis hides the instance.
            mmi.Multimesh.SetInstanceTransform(index,
                new Transform3D(on ? xf.Basis : Basis.Identity.Scaled(Vector3.Zero), xf.Origin - mmi.Position));
        }
        else
        {
            // A plain node takes the full transform as its own Transform.
            node.Transform = xf;
            // A modern-look node shows only in the modern look, a classic one only in the classic
            // look, and any other node whenever it is on; a keyed or unkeyed body also follows
            // the software look.
            if (on) _off.Remove(node); else _off.Add(node);
            // A classic node that is on still stays hidden while _modern is true, and a keyed body
            // that is on stays hidden while its unkeyed copy shows.
            node.Visible = on && (_modernNodes.Contains(node) ? _modern
                                 : !_classic.Contains(node) || !_modern)
                              && (_keyed.Contains(node) ? !_unkeyedShown
                                 : !_unkeyed.Contains(node) || _unkeyedShown);
        }
    }

    /// <summary>Moves a node or instance, keeping a hidden instance hidden.</summary>
    static void Move(Node3D node, int index, Transform3D xf)
    {
        // Unlike Put, Move changes no visibility and leaves _off untouched; for a MultiMesh it
        // reads the current basis so a hidden instance stays hidden.
        if (node is MultiMeshInstance3D mmi)
        {
            var now = mmi.Multimesh.GetInstanceTransform(index);
            var shown = now.Basis.Determinant() != 0;
            mmi.Multimesh.SetInstanceTransform(index,
                new Transform3D(shown ? xf.Basis : Basis.Identity.Scaled(Vector3.Zero),
                    xf.Origin - mmi.Position));
        }
        else node.Transform = xf;
    }

    /// <summary>Hides a destructible's standing meshes and shows the <paramref name="destroyed"/> mesh
    /// (and its cards, if the model has any) in its place.</summary>
    public void Destroy(Placement p, Mesh? destroyed = null, AssembledModel? model = null,
        Func<ModelPart, GeoFace, bool>? skipFace = null, Func<string, bool>? deadNode = null)
    {
        // Spinners are hidden before the _where check; deadNode picks which of them go, and a null
        // deadNode hides them all.
        if (_spinOf.TryGetValue(p, out var sp))
            for (int i = sp.Start; i < sp.Start + sp.Count; i++)
                if (deadNode?.Invoke(_spins[i].Name) ?? true) _spins[i].Node.Visible = false;
        // A placement with no drawn nodes has nothing more to hide or replace.
        if (!_where.TryGetValue(p, out var at)) return;
        var full = Full(p);
        // The main node and every twin are turned off at the placement's current full transform.
        Put(at.node, at.index, full, false);
        if (_twin.TryGetValue(p, out var twins))
            foreach (var (node, index) in twins) Put(node, index, full, false);
        if (_destroyedLook.Remove(p, out var old)) RemoveLook(old);
        // Cards are rebuilt with no modern drops, so the classic and modern mesh are the same
        // object and each card shows in both looks.
        var cards = model is not null && p.Definition is { } cardDef && CardNamesOf(cardDef) is { } names
            ? CardMeshes(model, names, skipFace, null, false) : null;
        // With neither a wreck mesh nor a card, the placement is only hidden.
        if (destroyed is null && cards is not { Count: > 0 }) return;
        // With no wreck mesh an empty node serves as the holder for the cards.
        Node3D look = destroyed is not null
            ? new MeshInstance3D { Mesh = destroyed }
            : new Node3D();
        // Seated at the grounded position and parented to this spawner, so it takes the full
        // transform.
        look.Transform = Coords.ToGodot(p.Object.Rotation, _world?.GroundedPosition(p) ?? p.Object.Position);
        look.Name = p.Object.Name + "_destroyed";
        AddChild(look);
        if (cards is not null) AddCards(look, cards);
        _destroyedLook[p] = look;
    }

    /// <summary>Re-seats the placements inside the given ground rectangle on the current ground height.
    /// Returns how many moved.</summary>
    public int Reground(float gx0, float gz0, float gx1, float gz1)
    {
        // Without a world from Spawn there is no ground height to read.
        if (_world is null) return 0;
        int n = 0;
        // The keys are copied first because _where is rewritten inside the loop.
        foreach (var p in _where.Keys.ToList())
        {
            var loc = p.Object.Position;
            // Bounds are inclusive and tested on the object's game X and Z.
            if (loc.X < gx0 || loc.X > gx1 || loc.Z < gz0 || loc.Z > gz1) continue;
            var (node, index, xf) = _where[p];
            var full = Coords.ToGodot(p.Object.Rotation, _world.GroundedPosition(p));
            // The new transform is brought into the node's stored frame, so it can be compared
            // with the stored one and written back as it is.
            var offset = node is MultiMeshInstance3D mmi ? mmi.Position : Vector3.Zero;
            var local = new Transform3D(full.Basis, full.Origin - offset);
            // A placement whose ground height did not change is skipped and not counted.
            if (local.Origin.IsEqualApprox(xf.Origin)) continue;
            _where[p] = (node, index, local);
            // _where already holds the new spot, so a later EditShow puts the node there.
            if (_editHidden.Contains(p)) continue;      // the Editor owns a hidden one's spot and frame
            Move(node, index, full);
            // The placement's previous full transform; spinner and gate rests are taken into the
            // placement's frame through its inverse and back out through the new one, so a spinner
            // 3 above an origin that rises from 2 to 4 moves from 5 to 7.
            var was = new Transform3D(xf.Basis, xf.Origin + offset);
            if (_spinOf.TryGetValue(p, out var sp))
                for (int i = sp.Start; i < sp.Start + sp.Count; i++)
                {
                    var s = _spins[i];
                    // The spinner's basis is reset to the placement's basis, as AddSpinners first
                    // set it.
                    var r2 = new Transform3D(full.Basis, full * (was.AffineInverse() * s.Rest.Origin));
                    _spins[i] = s with { Rest = r2 };
                    s.Node.Transform = r2;
                }
            for (int i = 0; i < _gates.Count; i++)
            {
                var g = _gates[i];
                if (g.Placement != p) continue;
                var r2 = new Transform3D(full.Basis, full * (was.AffineInverse() * g.Rest.Origin));
                _gates[i] = g with { Rest = r2 };
                g.Node.Transform = r2;
            }
            if (_twin.TryGetValue(p, out var twins))
                foreach (var (twinNode, twinIndex) in twins) Move(twinNode, twinIndex, full);
            // A wreck node is a child of this spawner, so it takes the full transform.
            if (_destroyedLook.TryGetValue(p, out var wreck)) wreck.Transform = full;
            _cardsTurned = false;   // a placement's frame changed its cards' basis
            n++;
        }
        return n;
    }

    /// <summary>Removes a look with the cards paired to it.</summary>
    void RemoveLook(Node3D look)
    {
        // The look's cards leave _cards before the node is freed, so TurnCards never reaches a
        // freed card.
        _cards.RemoveAll(c => c.Node.GetParent() == look);
        look.QueueFree();
    }

    // A placed object's own model for the Editor, memoized per definition; ground faces are
    // stripped except on vehicles.
    readonly Dictionary<string, (Godot.ArrayMesh Mesh, AssembledModel Model)>
        _editMesh = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Placements the Editor has hidden; Reground and ShowFlag leave their nodes as they are.
    /// </summary>
    readonly HashSet<Placement> _editHidden = new();

    /// <summary>
    /// Memoized per definition, failures included: a definition that assembles no model or builds
    /// no mesh is cached with a null mesh and returns null on every call.
    /// </summary>
    public (Godot.ArrayMesh Mesh, AssembledModel Model)? EditMeshOf(string def)
    {
        if (_asm == null || _meshes == null) return null;
        if (!_editMesh.TryGetValue(def, out var m))
        {
            var model = _asm.Assemble(def);
            Godot.ArrayMesh mesh = null;
            if (model != null && model.Parts.Count > 0)
            {
                var lowest = GroundDecals.LowestY(model);
                // A .vcf definition is built with no face skipped; any other is first built
                // without its ground faces, and if that leaves no mesh, built again whole.
                var sgeo = !def.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase);
                mesh = _meshes.Build(model, true, null, default,
                           sgeo ? (ModelPart part, GeoFace f) => GroundDecals.IsGroundFace(part, f, lowest) : null)
                       ?? (sgeo ? _meshes.Build(model, true, null, default, null) : null);
            }
            _editMesh[def] = m = (mesh, model);
        }
        // The cached tuple is handed out only when it holds a mesh.
        return m.Mesh is { } mm ? (mm, m.Model) : ((Godot.ArrayMesh, AssembledModel)?)null;
    }

    Transform3D EditTransform(Placement p) =>
        Coords.ToGodot(p.Object.Rotation, _world!.GroundedPosition(p));

    /// <summary>Shows a placement's own model, building it if the world never drew one.
    /// False where there is none to show.</summary>
    public bool EditShow(Placement p)
    {
        if (_world == null) return false;
        // A placement already drawn is only shown again, through the same path EditHide uses.
        if (_where.ContainsKey(p)) { EditVisible(p, true); return true; }
        // No definition or no buildable mesh means nothing to show.
        if (p.Definition is not { } def || EditMeshOf(def) is not (var mesh, var model)) return false;
        var xf = EditTransform(p);
        var names = CardNamesOf(def);
        // Without card parts the whole edit mesh becomes one plain node; a painted road piece goes
        // under RoadPieces, which is attached on first use.
        if (names == null)
        {
            var mi = new MeshInstance3D { Mesh = mesh, Transform = xf, Name = def };
            if (RoadPieces.GetParent() == null && RoadPieceObjects.Painted(p.Object.ObjectType, model)) AddChild(RoadPieces);
            (RoadPieceObjects.Painted(p.Object.ObjectType, model) ? RoadPieces : (Node)this).AddChild(mi);
            _where[p] = (mi, 0, xf);
            return true;
        }
        // With cards, the body is built without the card parts and without ground faces, and the
        // cards are built part by part.
        var lowest = GroundDecals.LowestY(model);
        var skip = (ModelPart part, GeoFace f) => GroundDecals.IsGroundFace(part, f, lowest);
        // When the trees take a definition, its cards get no modern mesh; the tree nodes added
        // below stand in for them in the modern look.
        var pitchGround = Trees.Has(def, model, names);
        var body2 = _meshes!.Build(model, true, part => !names.Contains(part.NodeName), default, skip);
        var cards = AddCards(xf, CardMeshes(model, names, skip, null, pitchGround));
        if (body2 != null)
        {
            var mi = new MeshInstance3D { Mesh = body2, Transform = xf, Name = def };
            AddChild(mi);
            _where[p] = (mi, 0, xf);
            // The card holder rides along with the body as a twin.
            _twin[p] = new() { (cards, 0) };
        }
        else
            _where[p] = (cards, 0, xf);
        // Tree nodes join the modern set and move and hide with the placement.
        if (pitchGround)
            foreach (var (_, node, index) in Trees.Add(def, model, names, new[] { p }, new[] { xf }))
                Twin(p, node, index, true);
        return true;
    }

    public void EditHide(Placement p) => EditVisible(p, false);

    void EditVisible(Placement p, bool on)
    {
        // Only drawn placements can be shown or hidden.
        if (!_where.TryGetValue(p, out var e)) return;
        if (on) _editHidden.Remove(p); else _editHidden.Add(p);
        var full = Full(p);
        // Put also records _off, so a hidden node stays hidden when the look changes.
        Put(e.node, e.index, full, on);
        if (_twin.TryGetValue(p, out var twins))
            foreach (var (node, index) in twins) Put(node, index, full, on);
        if (_spinOf.TryGetValue(p, out var sp))
            for (int i = sp.Start; i < sp.Start + sp.Count; i++) _spins[i].Node.Visible = on;
        // Gates are matched by placement, since they are not kept in _twin.
        foreach (var g in _gates) if (g.Placement == p) g.Node.Visible = on;
    }

    /// <summary>Re-seats a placement's built nodes on its new frame -- no rebuild: each node is
    /// carried by the change of frame.</summary>
    public void EditMove(Placement old, Placement now)
    {
        // Nothing moves unless the old placement was drawn; its entry is moved to the new key.
        if (_world == null || !_where.Remove(old, out var e)) return;
        var a = EditTransform(old);
        var b = EditTransform(now);
        // A MultiMesh entry is stored relative to its node, so the node Position is taken off the
        // new origin.
        var offset = e.node is MultiMeshInstance3D ? e.node.Position : Vector3.Zero;
        var nxf = new Transform3D(b.Basis, b.Origin - offset);
        _where[now] = (e.node, e.index, nxf);
        // An Editor-hidden placement stays hidden under its new key.
        if (_editHidden.Remove(old)) _editHidden.Add(now);
        // Move keeps a hidden MultiMesh instance hidden.
        Move(e.node, e.index, b);
        if (_twin.Remove(old, out var twins))
        {
            _twin[now] = twins;
            foreach (var (node, index) in twins) Move(node, index, b);
        }
        if (_spinOf.Remove(old, out var sp))
        {
            _spinOf[now] = sp;
            for (int i = sp.Start; i < sp.Start + sp.Count; i++)
            {
                var s = _spins[i];
                // The spinner's rest origin, expressed in the old placement frame, is then placed
                // by the new frame, so its offset from the object stays the same.
                var local2 = a.AffineInverse() * s.Rest.Origin;
                var r2 = new Transform3D(b.Basis, b * local2);
                _spins[i] = s with { Rest = r2 };
                s.Node.Transform = r2;
            }
        }
        for (int i = 0; i < _gates.Count; i++)
        {
            var g = _gates[i];
            if (g.Placement != old) continue;
            var local2 = a.AffineInverse() * g.Rest.Origin;
            var r2 = new Transform3D(b.Basis, b * local2);
            // Gates are found by Placement, so each is retagged with the new one as well as moved.
            _gates[i] = g with { Placement = now, Rest = r2 };
            g.Node.Transform = r2;
        }
        if (_destroyedLook.Remove(old, out var wreck))
        {
            _destroyedLook[now] = wreck;
            wreck.Transform = b;
        }
        // Both flags cleared make the next TurnCards turn every card and send the shader fresh
        // rest axes.
        _cardsTurned = _cardsLit = false;   // a placement's frame changed its cards' basis
    }

    /// <summary>True while the placement has drawn nodes.</summary>
    public bool IsDrawn(Placement p) => _where.ContainsKey(p);

    // Extra nodes that move and hide with a placement; a look pairing joins the classic or modern set.
    void Twin(Placement p, Node3D node, int index, bool? modern = null)
    {
        // The list is made on first use; nodes come in order with their instance index.
        if (!_twin.TryGetValue(p, out var list)) _twin[p] = list = new();
        list.Add((node, index));
        if (modern is not null)
        {
            (modern.Value ? _modernNodes : _classic).Add(node);
            // A node joining a look shows only while that look is the current one.
            node.Visible = modern.Value == _modern;
        }
    }

    /// <summary>Night outside: self-lit structures get their lamps.</summary>
    public bool Night { get; init; }

    /// <summary>The sign nodes of a definition's bwd2, or none.</summary>
    public static Func<string, bool> SignParts(byte[]? sdf) =>
        (sdf != null && Bwd2Def(sdf)?.NodesOfType(SignType) is { Count: > 0 } s ? s.Contains : (string _) => false);

    public void Spawn(MissionWorld world, ModelAssembler asm, MeshBuilder builder, bool skipVehicles = false)
    {
        // Kept for later calls: EditMeshOf, EditShow, CardNamesOf and Reground read them.
        _world = world;
        _asm = asm;
        _meshes = builder;
        AddChild(Trees);
        AddChild(Clutter);
        // Clutter shows in the classic look only, matching the Modern setter.
        Clutter.Visible = !_modern;
        Clutter.Load(world, asm, builder);

        // Full world transform of a placement, seated on the ground.
        Transform3D Place(Placement p) => Coords.ToGodot(p.Object.Rotation, world.GroundedPosition(p));

        // Refused placements are dropped; line placements are spawned alongside the placed ones.
        IEnumerable<Placement> placements = world.Placements.Concat(world.LinePlacements).Where(p => !p.Refused);
        if (skipVehicles)
            placements = placements.Where(p => p.Definition?.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) != true);

        // Placements sharing a scenery key, compared case-insensitively, are built once and
        // instanced together; an empty key marks a placement with no model.
        foreach (var group in placements.GroupBy(p => SceneryGroup.Key(p), StringComparer.OrdinalIgnoreCase))
        {
            // Keyword objects get a marker and count as keywords, nameless ones count as keywords
            // too, and a named object without a model counts as failed.
            if (group.Key.Length == 0)
            {
                foreach (var p in group)
                {
                    if (p.Object.IsKeyword) { AddMarker(p); Keywords++; }
                    else if (p.Object.Name.Length == 0) Keywords++;
                    else { Failed++; FailedNames.Add(p.Object.Name); }
                }
                continue;
            }

            // The key may carry a suffix tag: "tower.sdf|ground" yields def "tower.sdf" with
            // ground set.
            bool ground = group.Key.EndsWith("|ground", StringComparison.Ordinal);
            bool piece = group.Key.EndsWith("|piece", StringComparison.Ordinal);
            bool lots = group.Key.EndsWith("|lots", StringComparison.Ordinal);
            string def = ground ? group.Key[..^"|ground".Length]
                       : piece ? group.Key[..^"|piece".Length]
                       : lots ? group.Key[..^"|lots".Length]
                       : group.Key;
            var model = asm.Assemble(def);
            // A road piece keeps only its drawn parts, and a flat one goes under RoadPieces.
            if (piece && model != null) model = RoadPieceObjects.Drawn(model);
            bool flat = piece && model != null && RoadPieceObjects.IsFlat(model);
            float lowest = model == null ? 0f : GroundDecals.LowestY(model);
            // A ground group drops the faces lying on the ground, a lots group drops lot faces,
            // and any other group drops nothing.
            Func<ModelPart, GeoFace, bool>? skip = ground
                ? (ModelPart part, GeoFace f) => GroundDecals.IsGroundFace(part, f, lowest)
                : lots && model != null
                    ? (ModelPart part, GeoFace f) => GroundDecals.IsLotFace(model, part, f, lowest)
                    : null;
            // Road pieces get no spinners, gates or flags; the rest are read from the definition's
            // bwd2.
            var spinners = model == null || piece ? null : SpinnersOf(asm.Vfs, def, model);
            var gates = model == null || piece ? null : GatesOf(asm.Vfs, def);
            var flagParts = model == null || piece ? null : FlagPartsOf(asm.Vfs, def);
            var cardNames = model == null ? null : CardNamesOf(def);
            // Parts owned by a spinner, gate, card or flag are left out of the body so they are
            // not drawn twice; with none of these the body keeps every part.
            Func<ModelPart, bool>? include = spinners == null && gates == null && cardNames == null && flagParts == null
                ? null
                : part => !(spinners?.Any(s => s.Owns(part.NodeName)) ?? false)
                          && !(gates?.Owns(part.NodeName) ?? false)
                          && !(cardNames?.Contains(part.NodeName) ?? false)
                          && !(flagParts?.Invoke(part.NodeName) ?? false);
            bool selfLit = SelfLitHook != "0" && !piece;
            bool retro = RetroSigns && !piece;
            // Sign parts come only from an .sdf definition; any other gets a test that matches no
            // node.
            var signPart = SignParts(def.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) ? asm.Vfs.TryRead(def) : null);
            var body = model != null
                ? builder.Build(model, true, include, default, skip, false, false, null, selfLit, retro, false, signPart)
                : null;

            // A model whose parts all belong to gates draws only gate nodes; these groups get no
            // _where entry.
            if (body == null && gates != null && cardNames == null)
            {
                var only = group.ToList();
                AddGates(gates, model!, builder, skip, only, only.Select(Place).ToList(), this);
                Loaded += only.Count;
                continue;
            }
            // A model made only of flag parts draws flags as its main nodes; if no flag mesh
            // builds, the group falls through and is counted as failed.
            if (body == null && cardNames == null && flagParts != null)
            {
                var only = group.ToList();
                if (AddFlags(flagParts, model!, builder, (skip, selfLit, retro, signPart), only,
                        only.Select(Place).ToList(), this, true))
                {
                    Loaded += only.Count;
                    continue;
                }
            }
            // A road piece that assembled a model but built no body still counts as loaded.
            if (body == null && cardNames == null)
            {
                if (piece && model != null) Loaded += group.Count();
                else
                {
                    Failed += group.Count();
                    FailedNames.Add(def);
                }
                continue;
            }

            var list = group.ToList();
            Godot.ArrayMesh? modernBody = null;
            Func<GeoFace, bool>? modernDrops = null;
            // A model with a measured smoker gets a modern body without its smoke sprite faces,
            // while the classic body keeps them.
            if (model != null && SmokeBase(model) is { } smokeAt)
            {
                modernDrops = WreckSmoke.IsSpriteFace;
                modernBody = builder.Build(model, true, include, default,
                    (ModelPart part, GeoFace f) => WreckSmoke.IsSpriteFace(f) || (skip?.Invoke(part, f) ?? false),
                    false, false, null, selfLit, retro, false, signPart);
                foreach (var p in list)
                {
                    // The smoke base is placed through the placement's transform and stored back
                    // in game coordinates.
                    Smokers.Add(Coords.ToGame(Place(p) * Coords.ToGodot(smokeAt)));
                    GD.Print($"static smoker: {def} at {Smokers[^1]} flame {FlameExt.Item1:0.0} x {FlameExt.Item2:0.0} m");
                }
            }
            // The trees take this definition's cards for the modern look when Trees.Has says so.
            bool pitchGround = cardNames != null && Trees.Has(def, model!, cardNames);
            // Modern card meshes drop the same sprite faces as the modern body.
            var cards = cardNames == null ? null : CardMeshes(model!, cardNames, skip, modernDrops, pitchGround);
            Node parent = flat ? RoadPieces : this;
            if (flat && RoadPieces.GetParent() == null) AddChild(RoadPieces);
            var xf = list.Select(Place).ToList();
            // The MultiMesh sits at the average origin: origins (0,0,0) and (10,2,4) give anchor
            // (5,1,2) and instance origins (-5,-1,-2) and (5,1,2).
            var anchor = xf.Aggregate(Vector3.Zero, (sum, t) => sum + t.Origin) / xf.Count;

            // One placement gets a plain mesh node; several share a MultiMesh around their centre.
            Node3D Instance(Godot.ArrayMesh m)
            {
                // A single placement needs no MultiMesh and keeps its full transform.
                if (xf.Count == 1)
                {
                    var one = new MeshInstance3D { Mesh = m, Transform = xf[0], Name = def };
                    parent.AddChild(one);
                    return one;
                }
                var multi = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = m,
                    InstanceCount = xf.Count,
                };
                for (int k = 0; k < xf.Count; k++)
                    multi.SetInstanceTransform(k, new Transform3D(xf[k].Basis, xf[k].Origin - anchor));
                var many = new MultiMeshInstance3D { Multimesh = multi, Position = anchor, Name = def };
                parent.AddChild(many);
                return many;
            }

            // Built as item 1, with the height of the definition's tree crown, if any, for
            // ProbeForestParts.
            var shown = body == null ? null : Instance(body);
            if (shown != null) _bodies.Add((shown, 1, Trees.HeightOf(def)));
            // A non-flat road piece with cutout faces also gets an unkeyed copy, hidden until
            // _Process switches to it.
            if (piece && !flat && shown != null && HasCutouts(model!))
            {
                var unkeyedBody = builder.Build(model!, true, include, default, skip, false, false, null, false, false, true);
                if (unkeyedBody != null)
                {
                    var unkeyedNode = Instance(unkeyedBody);
                    // The unkeyed copy carries crown 0.
                    _bodies.Add((unkeyedNode, 1, 0f));
                    _keyed.Add(shown);
                    _unkeyed.Add(unkeyedNode);
                    unkeyedNode.Visible = false;
                    // Instance i of the copy belongs to placement i because both follow the order
                    // of xf.
                    for (int i = 0; i < xf.Count; i++) Twin(list[i], unkeyedNode, i);
                }
            }
            for (int i = 0; i < xf.Count; i++)
            {
                // One card holder per placement, carrying the placement's full transform.
                var cardNode = cards == null ? null : AddCards(xf[i], cards);
                if (shown != null)
                {
                    // The instance index is i; a single plain node stores its full transform, a
                    // MultiMesh instance its offset from the anchor.
                    _where[list[i]] = (shown, i, xf.Count == 1 ? xf[0] : new Transform3D(xf[i].Basis, xf[i].Origin - anchor));
                    if (cardNode != null) Twin(list[i], cardNode, 0);
                }
                else _where[list[i]] = (cardNode!, 0, xf[i]);
            }
            // With a modern body the plain body becomes classic-only and the modern copy is shown
            // in the modern look.
            if (modernBody != null && shown != null)
            {
                var modernNode = Instance(modernBody);
                _bodies.Add((modernNode, 2, Trees.HeightOf(def)));
                _classic.Add(shown);
                _modernNodes.Add(modernNode);
                shown.Visible = !_modern;
                modernNode.Visible = _modern;
                for (int i = 0; i < xf.Count; i++) Twin(list[i], modernNode, i);
            }
            // Trees.Add yields the index into list, the tree node and its instance; each tree node
            // joins the modern look.
            if (pitchGround)
                foreach (var (at, node, index) in Trees.Add(def, model!, cardNames!, list, xf))
                    Twin(list[at], node, index, true);
            // Lamps are built only on a night mission, for a self-lit structure with a drawn body.
            if (Night && selfLit && model != null && model.Kind == "sdf" && shown != null)
            {
                var lamps = StructureLamps.Build(model, builder,
                    part => (include?.Invoke(part) ?? true) && !signPart(part.NodeName), SelfLitHook != "noshadow");
                if (lamps != null)
                    for (int i = 0; i < xf.Count; i++)
                    {
                        // The last placement takes the built node and the others take duplicates,
                        // so no spare copy is left over.
                        var lamp = i == xf.Count - 1 ? lamps : (Node3D)lamps.Duplicate();
                        lamp.Transform = xf[i];
                        AddChild(lamp);
                        Twin(list[i], lamp, 0, true);
                    }
            }
            // Spinners, gates and flags hang under the same parent as the body.
            if (spinners != null) AddSpinners(spinners, model!, builder, skip, list, xf, parent);
            if (gates != null) AddGates(gates, model!, builder, skip, list, xf, parent);
            if (flagParts != null)
                AddFlags(flagParts, model!, builder, (skip, selfLit, retro, signPart), list, xf, parent, false);
            // Each placement in the group counts as loaded once.
            Loaded += xf.Count;
        }
        // Turns on _Process so cards, gates and spinners start updating.
        SetProcess(true);
    }

    /// <summary>The billboard nodes a definition's bwd2 declares, memoized; null where there are none.</summary>
    HashSet<string>? CardNamesOf(string def)
    {
        // Memo hit, null included.
        if (_cardDefs.TryGetValue(def, out var known)) return known;
        HashSet<string>? names = null;
        // No assembler yet or an unreadable file leaves the definition without cards.
        var sdf = _asm?.Vfs.TryRead(def);
        if (sdf != null && Bwd2Def(sdf)?.BillboardNodes() is { Count: > 0 } found) names = found;
        return _cardDefs[def] = names;
    }

    /// <summary>
    /// Only an InvalidDataException from the parser is turned into null; any other exception
    /// reaches the caller.
    /// </summary>
    static Formats.Bwd2.Bwd2File? Bwd2Def(byte[] d)
    {
        try { return new Formats.Bwd2.Bwd2File(d); }
        catch (System.IO.InvalidDataException) { return null; }
    }

    public bool IsCardPart(Placement p, string node) =>
        p.Definition is { } def && CardNamesOf(def) is { } names && names.Contains(node);

    /// <summary>One mesh per billboard part, built at the part's own origin; the modern mesh drops the
    /// faces <paramref name="modernDrops"/> names, and none is built when <paramref name="modernNone"/>.</summary>
    List<CardMesh> CardMeshes(AssembledModel model, HashSet<string> names, Func<ModelPart, GeoFace, bool>? skip,
        Func<GeoFace, bool>? modernDrops, bool modernNone)
    {
        var cards = new List<CardMesh>();
        foreach (var part in model.Parts)
        {
            if (!names.Contains(part.NodeName)) continue;
            // Each card part becomes a one-part model with the source texture tables and an
            // identity transform, so its mesh is built around the part's own origin; the part's
            // rest transform goes into the CardMesh.
            var one = new AssembledModel { Definition = model.Definition, Kind = model.Kind, ObjectCode = model.ObjectCode };
            one.TmtNames.AddRange(model.TmtNames);
            one.VtfMaps.AddRange(model.VtfMaps);
            one.Parts.Add(new ModelPart(part.NodeName, part.Mesh, Affine.Identity));
            bool skipped(GeoFace f) => skip?.Invoke(part, f) ?? false;
            var classic = _meshes!.Build(one, true, null, default, (ModelPart _, GeoFace f) => skipped(f));
            // The modern mesh is none, the very same object as the classic one, or a separate
            // build without the dropped faces; sharing the object lets AddCards use one node for
            // both looks.
            var modern = modernNone ? null
                : modernDrops == null ? classic
                : _meshes!.Build(one, true, null, default, (ModelPart _, GeoFace f) => skipped(f) || modernDrops(f));
            // A part whose faces were all skipped gets no card.
            if (classic != null || modern != null)
                cards.Add(new CardMesh(part.NodeName, part.ToModel, classic, modern));
        }
        return cards;
    }

    Node3D AddCards(Transform3D xf, List<CardMesh> cards)
    {
        // The holder is a child of this spawner and carries the placement's transform; TurnCards
        // relies on that parent.
        var holder = new Node3D { Transform = xf, Name = "Cards" };
        AddChild(holder);
        AddCards(holder, cards);
        return holder;
    }

    void AddCards(Node3D anchor, List<CardMesh> cards)
    {
        foreach (var c in cards)
        {
            // Only the part's rotation is kept as the card's rest basis; its translation becomes
            // the node Position.
            var rest = Coords.ToGodot(new Affine(c.Rest.R, System.Numerics.Vector3.Zero)).Basis;
            void One(Godot.ArrayMesh mesh, byte looks)
            {
                var node = new MeshInstance3D
                {
                    Mesh = mesh,
                    Position = Coords.ToGodot(c.Rest.T),
                    Name = c.Node,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                node.AddToGroup(NoDropShadow);
                node.Visible = (looks & (_modern ? ModernLook : ClassicLook)) != 0;
                anchor.AddChild(node);
                _cards.Add(new Card(node, looks, rest));
            }
            // A card shared by both looks gets one node; otherwise each look's mesh gets its own
            // node.
            if (c.Classic != null && c.Classic == c.Modern) One(c.Classic, ClassicLook | ModernLook);
            else
            {
                if (c.Classic != null) One(c.Classic, ClassicLook);
                if (c.Modern != null) One(c.Modern, ModernLook);
            }
        }
        // New cards need turning and their shader axes set, even if the camera has not moved.
        _cardsTurned = _cardsLit = false;
        SetProcess(true);
    }

    /// <summary>Turns every card to face the camera; the first pass after a change also hands the
    /// shader each card's rest axes.</summary>
    void TurnCards()
    {
        // With no cards or no camera there is nothing to turn.
        if (_cards.Count == 0 || GetViewport()?.GetCamera3D() is not { } camera) return;
        // The camera's forward direction, taken into this spawner's frame and then into game
        // coordinates, where Billboard.EngineRows works.
        var forward = Coords.ToGame(GlobalBasis.Inverse() * -camera.GlobalBasis.Z);
        // Cards are left alone while the camera heading is unchanged and nothing has been added or
        // moved since the last pass.
        if (_cardsTurned && forward == _cardForward) return;
        _cardForward = forward;
        _cardsTurned = true;
        var facing = Coords.ToGodot(Billboard.EngineRows(forward));
        foreach (var card in _cards)
        {
            if (card.Node.GetParent() is not Node3D holder) continue;
            // The holder's basis is undone so that every card ends up with the same facing basis
            // whatever rotation its placement has.
            card.Node.Basis = holder.Basis.Inverse() * facing;
            if (!_cardsLit)
            {
                // The card's rest axes in this spawner's frame, handed once to the shader.
                var lit = holder.Basis * card.Rest;
                card.Node.SetInstanceShaderParameter(CardX, lit.Column0);
                card.Node.SetInstanceShaderParameter(CardY, lit.Column1);
                card.Node.SetInstanceShaderParameter(CardZ, lit.Column2);
            }
        }
        _cardsLit = true;
    }

    public override void _Process(double delta)
    {
        TurnCards();
        // The unkeyed copies show only under the software look while the classic look is worn.
        bool unkeyedOn = SoftwareLook.Active && !_modern;
        // Visibility is rewritten only when that state changes; nodes turned off by Put stay
        // hidden.
        if (unkeyedOn != _unkeyedShown && _keyed.Count > 0)
        {
            _unkeyedShown = unkeyedOn;
            foreach (var n in _keyed) n.Visible = !unkeyedOn && !_off.Contains(n);
            foreach (var n in _unkeyed) n.Visible = unkeyedOn && !_off.Contains(n);
        }
        // Each gate is set afresh every frame to its rest plus the shift; with no GateShift, gates
        // keep their last transform.
        if (GateShift is { } shift)
            foreach (var g in _gates)
                g.Node.Transform = new Transform3D(g.Rest.Basis,
                    g.Rest.Origin + Coords.ToGodot(shift(g.Placement, g.Name)));
        // The frame step is clamped to 0.001–0.2 s, so a long stall advances the spin clock by at
        // most 0.2 s.
        _spinClock += Math.Clamp(delta, 0.001, 0.2);
        foreach (var s in _spins)
        {
            if (!s.Node.Visible) continue;
            // A spinner at pi rad/s reads 3 pi mod 2 pi = pi after 3 s of clock.
            float angle = (float)(_spinClock * s.Rate % Math.Tau);
            // The turn is applied in the spinner's own frame, after its rest basis, about its
            // pivot origin.
            s.Node.Transform = new Transform3D(s.Rest.Basis * new Basis(s.Axis, angle), s.Rest.Origin);
        }
    }

    /// <summary>True when any textured face of the model draws as a cutout.</summary>
    public static bool HasCutouts(AssembledModel m) =>
        m.Parts.Any(pt => pt.Mesh.Faces.Any(f => f.Texture.Length > 0
            && MaterialLibrary.ModeOf(f.Unk_0x20, f.Unk_0x21) == MaterialLibrary.FaceMode.Cutout));

    public override void _ExitTree()
    {
        // Markers is freed here only if it was never attached, since no keyword was spawned;
        // attached, it goes with the tree.
        if (Markers.GetParent() == null && IsInstanceValid(Markers)) Markers.Free();
    }

    void AddMarker(Placement p)
    {
        if (Markers.GetParent() == null) AddChild(Markers);
        // A marker named "spawn", in any case, is lime; every other keyword is orange.
        var color = p.Object.Name.Equals("spawn", StringComparison.OrdinalIgnoreCase) ? Colors.Lime : Colors.Orange;
        var mesh = new CylinderMesh
        {
            TopRadius = 0.3f,
            BottomRadius = 0.3f,
            Height = 6f,
            Material = new StandardMaterial3D
            {
                AlbedoColor = color,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
        };
        Markers.AddChild(new MeshInstance3D
        {
            Mesh = mesh,
            Name = p.Object.Name,
            Transform = Coords.ToGodot(p.Object.Rotation, p.Object.Position).Translated(new Vector3(0f, 3f, 0f)),
        });
    }

    public Node3D RoadPieces { get; } = new Node3D { Name = "RoadPieces" };
    public Node3D Markers { get; } = new Node3D { Name = "Markers" };
    public PlacedTrees Trees { get; } = new PlacedTrees { Name = "Trees" };

    /// <summary>The ground clutter's own display; shown with the classic look only.</summary>
    public GroundClutterView Clutter { get; } = new GroundClutterView { Name = "Clutter", Visible = false };
    /// <summary>
    /// Each placement's flag node, so ShowFlag can reach it.
    /// </summary>
    readonly Dictionary<Placement, MeshInstance3D> _flags = new();

    /// <summary>Shows or hides a placement's flag, unless the Editor has hidden the placement.</summary>
    public void ShowFlag(Placement p, bool shown)
    {
        // A placement with no flag, or one the Editor has hidden, is left alone.
        if (_flags.TryGetValue(p, out var f) && !_editHidden.Contains(p)) f.Visible = shown;
    }

    /// <summary>Builds the flag parts of a definition as one mesh per placement. With
    /// <paramref name="alone"/> the flag is the placement's drawn node; otherwise it joins it.</summary>
    bool AddFlags(Func<string, bool> parts, AssembledModel model, MeshBuilder builder,
        (Func<ModelPart, GeoFace, bool>? skip, bool selfLit, bool retro, Func<string, bool> sign) look,
        List<Placement> list, List<Transform3D> xf, Node parent, bool alone)
    {
        // One mesh of the flag parts, built with the body's look options, is shared by every
        // placement's node.
        var mesh = builder.Build(model, true, part => parts(part.NodeName), default, look.skip,
            false, false, null, look.selfLit, look.retro, false, look.sign);
        // False lets Spawn fall back when flags are the only parts and none built.
        if (mesh is null) return false;
        for (int i = 0; i < xf.Count; i++)
        {
            var node = new MeshInstance3D { Mesh = mesh, Transform = xf[i], Name = list[i].Object.Name + "_flag" };
            parent.AddChild(node);
            // Alone, the flag is the drawn node; otherwise it moves and hides with the placement
            // as a twin.
            if (alone) _where[list[i]] = (node, 0, xf[i]);
            else Twin(list[i], node, 0);
            _flags[list[i]] = node;
        }
        return true;
    }

    public const uint FlagType = 90;

    bool _cardsTurned, _cardsLit;
    System.Numerics.Vector3 _cardForward;   // the camera heading the cards were last turned to

    /// <summary>The flag parts of a definition: every node under a flag-type root of its bwd2.
    /// Null where the definition has none.</summary>
    static Func<string, bool>? FlagPartsOf(Formats.Vfs.AssetVfs vfs, string def)
    {
        // Only a readable .sdf definition can declare flags.
        if (!def.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) || vfs.TryRead(def) is not { } sdf) return null;
        var file = new Formats.Bwd2.Bwd2File(sdf);
        var names = file.NodesOfType(FlagType);
        if (names.Count == 0) return null;
        // Child-to-parent map of the SGEO scene nodes; on a repeated name the first entry wins.
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, sns) in file.SceneNodes())
            if (kind == "SGEO")
                foreach (var sn in sns) parentOf.TryAdd(sn.Name, sn.Parent);
        return node =>
        {
            // Walks up at most 64 ancestors; a node under a flag-type root matches, and one whose
            // parent is missing or itself ends the walk with false.
            for (int guard = 0; guard < 64; guard++)
            {
                if (names.Contains(node)) return true;
                if (!parentOf.TryGetValue(node, out var up) || up.Equals(node, StringComparison.OrdinalIgnoreCase)) return false;
                node = up;
            }
            return false;
        };
    }

    /// <summary>Offsets each gate by this much, in game coordinates, every frame.</summary>
    public System.Func<Placement, string, System.Numerics.Vector3>? GateShift { get; set; }

    readonly List<GateInstance> _gates = [];

    /// <summary>A destroyed gate wears its wreck mesh, or vanishes where there is none.</summary>
    public void GateDied(Placement p, string name, Godot.Mesh? wreck = null)
    {
        foreach (var g in _gates)
            if (g.Placement == p && g.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                if (wreck is null) g.Node.Visible = false;
                else g.Node.Mesh = wreck;
            }
    }

    /// <summary>True when a mesh node belongs to one of a placement's gates.</summary>
    public bool IsGatePart(Placement p, string node) =>
        _gateDefs.TryGetValue(p.Definition ?? "", out var g) && g.Owns(node);

    /// <summary>Which of a placement's gates a mesh node belongs to; null for a node no gate owns.</summary>
    public string? GateOf(Placement p, string node) =>
        _gateDefs.TryGetValue(p.Definition ?? "", out var g) ? g.Owner(node) : null;

    readonly Dictionary<string, Gates?> _gateDefs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The gated parts a definition declares: every node under a type-7 root of its bwd2.
    /// Null where it has none.</summary>
    Gates? GatesOf(Formats.Vfs.AssetVfs vfs, string def)
    {
        // Memo hit; only definitions with gates reach the cache.
        if (_gateDefs.TryGetValue(def, out var known)) return known;
        byte[]? sdf = null;
        if (def.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            try { sdf = vfs.TryRead(def); } catch { }
        if (sdf is null) return null;
        var file = new Formats.Bwd2.Bwd2File(sdf);
        var shi = file.NodesOfType(7);
        if (shi.Count == 0) return null;
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, sns) in file.SceneNodes())
            if (kind == "SGEO")
                foreach (var sn in sns) parentOf.TryAdd(sn.Name, sn.Parent);
        // Owns walks up to 64 ancestors the same way FlagPartsOf does, matching any node under a
        // type-7 root.
        return _gateDefs[def] = new Gates(shi.ToArray(), node =>
        {
            for (int guard = 0; guard < 64; guard++)
            {
                if (shi.Contains(node)) return true;
                if (!parentOf.TryGetValue(node, out var up) || up.Equals(node, StringComparison.OrdinalIgnoreCase))
                    return false;
                node = up;
            }
            return false;
        }) { Owner = GateOwner(shi, parentOf) };
    }

    /// <summary>A definition's gate owners, read off its bwd2's parents.</summary>
    public static Func<string, string?> GateOwners(byte[] sdf)
    {
        // The same owner lookup GatesOf builds, made straight from the raw file bytes for callers
        // outside this spawner.
        var file = new Formats.Bwd2.Bwd2File(sdf);
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, sns) in file.SceneNodes())
            if (kind == "SGEO")
                foreach (var sn in sns) parentOf.TryAdd(sn.Name, sn.Parent);
        return GateOwner(file.NodesOfType(7), parentOf);
    }

    /// <remarks>A root whose fourth letter is 'A' names the gate with '_' in that place when the
    /// model has such a root too.</remarks>
    static Func<string, string?> GateOwner(HashSet<string> names, Dictionary<string, string> parent) => node =>
    {
        // Climbs at most 64 ancestors to the first gate root; "ab1A2" is reported as "ab1_2" when
        // that name is a root too, otherwise as itself.
        for (int guard = 0; guard < 64; guard++)
        {
            if (names.Contains(node))
                return node.Length > 4 && (node[3] is 'A' or 'a') && names.Contains(node[..3] + "_" + node[4..])
                    ? node[..3] + "_" + node[4..]
                    : node;
            // A node with no parent, or its own parent, belongs to no gate.
            if (!parent.TryGetValue(node, out var up) || up.Equals(node, StringComparison.OrdinalIgnoreCase))
                return null;
            node = up;
        }
        return null;
    };

    void AddGates(Gates gates, AssembledModel model, MeshBuilder builder,
        Func<ModelPart, GeoFace, bool>? skip,
        List<Placement> list, List<Transform3D> xf, Node parent)
    {
        // One mesh per gate root, shared by a node per placement.
        foreach (var name in gates.Names)
        {
            var mesh = builder.Build(model, true,
                part => gates.Owns(part.NodeName) &&
                        (part.NodeName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                         !gates.Names.Any(n => n.Equals(part.NodeName, StringComparison.OrdinalIgnoreCase))),
                default, skip);
            // A gate whose parts build no mesh gets no nodes.
            if (mesh is null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var node = new MeshInstance3D { Mesh = mesh, Transform = xf[i], Name = list[i].Object.Name + "_gate" };
                parent.AddChild(node);
                // The rest transform is the placement's full transform; _Process and Reground work
                // from it.
                _gates.Add(new GateInstance(node, xf[i], list[i], name));
            }
        }
    }

    // The spinners: nodes that turn about their own pivot while the object stands.
    readonly List<SpinInstance> _spins = [];
    /// <summary>
    /// Each placement's contiguous run of entries in _spins, since AddSpinners appends one
    /// placement's spinners together.
    /// </summary>
    readonly Dictionary<Placement, (int Start, int Count)> _spinOf = new();
    /// <summary>
    /// Seconds of clamped frame time since spawning; every spinner's angle is read from it.
    /// </summary>
    double _spinClock;

    /// <summary>One spinner: its pivot frame, its revolutions per second, which parts it owns, its name.</summary>
    sealed record Spinner(Affine Pivot, System.Numerics.Vector3 Revs, Func<string, bool> Owns, string Name);

    /// <summary>The spinner nodes a definition's bwd2 declares, with the parts under each.</summary>
    static List<Spinner>? SpinnersOf(Formats.Vfs.AssetVfs vfs, string def, AssembledModel model)
    {
        // Only a readable .sdf definition can declare spinners.
        if (!def.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) || vfs.TryRead(def) is not { } sdf) return null;
        var file = new Formats.Bwd2.Bwd2File(sdf);
        var found = file.Spinners();
        if (found.Count == 0) return null;
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, sns) in file.SceneNodes())
            if (kind == "SGEO")
                foreach (var sn in sns) parentOf.TryAdd(sn.Name, sn.Parent);
        var list = new List<Spinner>();
        foreach (var (name, revs) in found)
        {
            // A spinner with no revolutions would not turn and is skipped.
            if (revs == System.Numerics.Vector3.Zero) continue;
            var part = model.Parts.FirstOrDefault(
                p => p.NodeName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A spinner named after no part of the assembled model is skipped.
            if (part is null) continue;
            // The pivot is the part's own model transform; Owns matches the spinner's node and
            // everything under it, to 64 levels.
            list.Add(new Spinner(part.ToModel, revs, node =>
            {
                for (int guard = 0; guard < 64; guard++)
                {
                    if (node.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
                    if (!parentOf.TryGetValue(node, out var up) || up.Equals(node, StringComparison.OrdinalIgnoreCase))
                        return false;
                    node = up;
                }
                return false;
            }, name));
        }
        return list.Count > 0 ? list : null;
    }

    void AddSpinners(List<Spinner> spinners, AssembledModel model, MeshBuilder builder,
        Func<ModelPart, GeoFace, bool>? skip, List<Placement> list, List<Transform3D> xf, Node parent)
    {
        // Built once per definition, then instanced per placement.
        var meshes = new List<(Godot.Mesh Mesh, Vector3 Pivot, Vector3 Axis, float Rate, string Name)>();
        foreach (var s in spinners)
        {
            // The node is set at the pivot below, so the mesh is built with the pivot translation
            // passed to the builder.
            var m = builder.Build(model, true, part => s.Owns(part.NodeName), s.Pivot.T, skip);
            if (m is null) continue;
            var r = s.Pivot.Rotate(s.Revs);          // revolutions per second along the part's axes
            // The axis is normalized and the rate is the revolution vector's length times 2 pi: a
            // length of 0.5 gives pi rad/s.
            meshes.Add((m, Coords.ToGodot(s.Pivot.T), Coords.ToGodot(r).Normalized(), r.Length() * MathF.PI * 2f, s.Name));
        }
        // With no spinner mesh, no placement gets spinner nodes or a _spinOf entry.
        if (meshes.Count == 0) return;
        for (int i = 0; i < list.Count; i++)
        {
            int start = _spins.Count;
            foreach (var (m, pivot, axis, rate, name) in meshes)
            {
                // The pivot placed by the placement's transform, with the placement's basis as the
                // spinner's rest.
                var local = new Transform3D(xf[i].Basis, xf[i] * pivot);
                var node = new MeshInstance3D { Mesh = m, Transform = local, Name = list[i].Object.Name + "_spin" };
                parent.AddChild(node);
                _spins.Add(new SpinInstance(node, local, axis, rate, name));
            }
            // Records this placement's run in _spins, so Destroy, EditVisible, EditMove and
            // Reground can find its spinners.
            _spinOf[list[i]] = (start, _spins.Count - start);
        }
    }

    /// <summary>
    /// A card part's name, its rest transform in the model, and its classic and modern meshes;
    /// either mesh may be null.
    /// </summary>
    sealed record CardMesh(string Node, Affine Rest, Godot.ArrayMesh? Classic, Godot.ArrayMesh? Modern);
    sealed record Card(MeshInstance3D Node, byte Looks, Basis Rest);
    readonly record struct GateInstance(MeshInstance3D Node, Transform3D Rest, Placement Placement, string Name);
    /// <summary>
    /// Gate roots with a test for whether a node falls under any of them; Owner defaults to naming
    /// no gate.
    /// </summary>
    sealed record Gates(string[] Names, Func<string, bool> Owns)
    {
        public Func<string, string?> Owner { get; init; } = _ => null;
    }
    /// <summary>
    /// A spinner node with its rest transform, unit axis and rate in radians per second.
    /// </summary>
    readonly record struct SpinInstance(MeshInstance3D Node, Transform3D Rest, Vector3 Axis, float Rate,
        string Name);
}
