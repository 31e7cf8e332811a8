using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats;
using I76.Sim.Vehicles;

namespace I76.Sim.Collision;

using Math = System.Math;

/// <summary>A static world object or structure and its collision geometry.</summary>
public sealed class StaticObject
{
    /// <summary>The hit points an object starts with.</summary>
    public const int RootHp = 400;
    public Vector3 Centre;
    public int NetId;
    public required string Name { get; init; }
    public required uint Type { get; init; }
    public Vector3 Origin { get; set; }
    /// <summary>Whether the type is one of the structure kinds (11 to 13).</summary>
    public bool IsStructure => Type is >= 11 and <= 13;
    /// <summary>An optional marker position.</summary>
    public Vector3? Marker { get; set; }
    /// <summary>The explosion named for this object's destruction, if any.</summary>
    public string? Explosion { get; set; }
    /// <summary>Whether the object's destruction sets off a blast.</summary>
    public bool RootExplodes => Type is 2 or 11 or 12;
    /// <summary>The boom sound: the object's own Sound when no explosion is
    /// given (-1), else "vexplode.wav".</summary>
    public string BoomSound(int boom) => boom == -1 ? Sound : "vexplode.wav";
    /// <summary>The geometry this object takes on once it collapses.</summary>
    public StaticObject? Remains { get; set; }
    private (Poly[], Poly[], NodeBox[], NodeSphere[], NodeBox[], Vector3, float, float)? _intact;
    private (Poly[], Poly[], NodeBox[], NodeSphere[], NodeBox[], Vector3, float, float)? _uncollapsed;
    private bool _gates;
    public bool Collapsed { get; private set; }
    /// <summary>Bumped by every collapse and geometry refresh.</summary>
    public int Revision { get; private set; }
    public List<StructureNode> Nodes { get; } = [];
    /// <summary>The sound of this object's destruction.</summary>
    public string Sound { get; set; } = "vexplode.wav";
    public int Hp = RootHp;
    public int MaxHp = RootHp;
    /// <summary>A Type 4 object whose every node is sign graphics.</summary>
    public bool SignPlacement => Type == 4
        && Nodes.TrueForAll(n => n.Sign);
    /// <summary>Knocked clean off its foundation; once set it stays.</summary>
    public bool Thrown { get; set; }
    /// <summary>Whether the object has been knocked off (the same as Thrown).</summary>
    public bool Knocked => Thrown;
    /// <summary>
    /// Objects with collision nodes are solid while any geometry remains; a plain object stays
    /// solid until destroyed, or after destruction once it has collapsed into Remains.
    /// </summary>
    public bool Solid => !Thrown && (Nodes.Count > 0 && !SignPlacement
        ? Polys.Count + Boxes.Count + Spheres.Count + Surfaces.Count > 0
        : !Destroyed || Collapsed);
    /// <summary>Swap in the Remains' geometry, keeping the current one so it
    /// can be restored.</summary>
    public void Collapse()
    {
        if (Remains is not { } piece || Collapsed) return;
        // The first collapse keeps the intact snapshot from Refresh when there is one, else the
        // current shape, so a restore always returns the untouched geometry rather than one
        // already trimmed.
        _uncollapsed ??= _intact is { } i ? i
            : (Polys.ToArray(), Surfaces.ToArray(), Boxes.ToArray(), Spheres.ToArray(),
               MeshBounds.ToArray(), Centre, Radius, BoundRadius);
        Polys.Clear(); Polys.AddRange(piece.Polys);
        Surfaces.Clear(); Surfaces.AddRange(piece.Surfaces);
        Boxes.Clear(); Boxes.AddRange(piece.Boxes);
        MeshBounds.Clear(); MeshBounds.AddRange(piece.MeshBounds);
        Spheres.Clear(); Spheres.AddRange(piece.Spheres);
        Centre = piece.Centre; Radius = piece.Radius; BoundRadius = piece.BoundRadius;
        Collapsed = true; Revision++;
    }

    /// <summary>Rebuild the geometry from the intact shape: destroyed nodes drop
    /// out, their Remains pieces come in, and gate slides move what stands.</summary>
    public void Refresh()
    {
        if (Nodes.Count == 0) { if (Destroyed) Collapse(); return; }
        // Node -1 stands for the root, so root-owned pieces live while the object itself is not
        // destroyed.
        bool xs(int n) => n < 0 ? !Destroyed : !Nodes[n].Destroyed;
        // The intact shape is captured once, on the first refresh, and every later rebuild filters
        // from it; nodes dropped earlier can therefore come back if they are no longer destroyed.
        var y = _intact ??= (Polys.ToArray(), Surfaces.ToArray(), Boxes.ToArray(), Spheres.ToArray(),
            MeshBounds.ToArray(), Centre, Radius, BoundRadius);
        Polys.Clear(); Surfaces.Clear(); Boxes.Clear(); Spheres.Clear(); MeshBounds.Clear();
        Polys.AddRange(y.Item1.Where(p => xs(p.Node)).Select(Moved));
        Surfaces.AddRange(y.Item2.Where(p => xs(p.Node)).Select(Moved));
        Boxes.AddRange(y.Item3.Where(b => xs(b.Node)).Select(Moved));
        MeshBounds.AddRange(y.Item5.Where(b => xs(b.Node)).Select(Moved));
        Spheres.AddRange(y.Item4.Where(b => xs(b.Node)).Select(Moved));
        bool collapsed = false;
        if (Remains is { } r)
        {
            foreach (var p in r.Polys) if (Dead(p.Node)) { Polys.Add(Moved(p)); collapsed = true; }
            foreach (var p in r.Surfaces) if (Dead(p.Node)) { Surfaces.Add(Moved(p)); collapsed = true; }
            foreach (var b in r.Boxes) if (Dead(b.Node)) { Boxes.Add(Moved(b)); collapsed = true; }
            // Mesh bounds from the Remains are added without marking the object collapsed; only
            // collision pieces count.
            foreach (var b in r.MeshBounds) if (Dead(b.Node)) MeshBounds.Add(Moved(b));
            foreach (var b in r.Spheres) if (Dead(b.Node)) { Spheres.Add(Moved(b)); collapsed = true; }
        }
        // Remains surfaces are appended after the intact ones, so the list is re-sorted by walk
        // rank to restore the expected order.
        if (collapsed) OrderSurfaces();
        Collapsed = collapsed; Revision++;
        bool Dead(int dy) => dy < 0 ? Destroyed : Nodes[dy].Destroyed;
        // Bounds: the intact ones while nothing is gone, else recomputed from
        // what remains.
        var pts = Polys.Concat(Surfaces).SelectMany(p => p.V)
            .Concat(Boxes.SelectMany(b => new[] { b.Origin + b.Rot.ToWorld(b.Min), b.Origin + b.Rot.ToWorld(b.Max) }))
            .Concat(Spheres.SelectMany(b => new[] { b.Centre - new Vector3(b.Radius), b.Centre + new Vector3(b.Radius) })).ToList();
        // Mesh bounds are left out of this test, so a dead node owning only mesh bounds still
        // keeps the intact centre and radii.
        var pristine = y.Item1.All(p => xs(p.Node)) && y.Item2.All(p => xs(p.Node))
            && y.Item3.All(b => xs(b.Node)) && y.Item4.All(b => xs(b.Node));
        if (pristine)
        {
            (Centre, Radius, BoundRadius) = (y.Item6, y.Item7, y.Item8);
            // Once a gate has moved, the footprint widens to take in every
            // moved point.
            if (_gates)
                foreach (var q in pts)
                    Radius = Math.Max(Radius, new Vector2(q.X - Centre.X, q.Z - Centre.Z).Length());
        }
        else if (pts.Count > 0)
        {
            // Centre is the middle of the axis-aligned box of all remaining points; for points
            // spanning x 0 to 10 it sits at x 5, and Radius then measures horizontal distance
            // only, ignoring Y.
            var lo = pts.Aggregate(Vector3.Min); var hi = pts.Aggregate(Vector3.Max);
            Centre = (lo + hi) * 0.5f;
            Radius = pts.Max(q => new Vector2(q.X - Centre.X, q.Z - Centre.Z).Length());
            BoundRadius = pts.Max(q => Vector3.Distance(q, Centre));
        }
    }

    /// <summary>Where a node's gate has shifted it now — zero when it has none.</summary>
    private Vector3 ShiftOf(int node) =>
        node >= 0 && node < Nodes.Count && Nodes[node].Gate is { } g ? g.Shift : Vector3.Zero;

    private Poly Moved(Poly p) { var d = ShiftOf(p.Node);
        // Sliding a plane by d moves its offset by the plane normal dotted with d, so the plane
        // still passes through the shifted vertices.
        return d == Vector3.Zero ? p : new Poly(p.N, p.D - Vector3.Dot(p.N, d), [.. p.V.Select(v => v + d)]) { Node = p.Node }; }
    private NodeBox Moved(NodeBox b) { var d = ShiftOf(b.Node); return d == Vector3.Zero ? b : b with { Origin = b.Origin + d }; }
    private NodeSphere Moved(NodeSphere b) { var d = ShiftOf(b.Node); return d == Vector3.Zero ? b : b with { Centre = b.Centre + d }; }

    /// <summary>Set off the gate: the gate root's if it has one, else the
    /// first gate node's. False when there is no gate.</summary>
    public bool TriggerGate()
    {
        // A gate root with no Gate falls through to the first Type 7 node that has one.
        if (GateRoot >= 0 && Nodes[GateRoot].Gate is { } root) { root.Trigger(); return true; }
        foreach (var n in Nodes)
            if (n.Type == 7 && n.Gate is { } g) { g.Trigger(); return true; }
        return false;
    }

    /// <summary>Advance every gate; when any moved, the geometry follows.</summary>
    public bool TickGates(float dt)
    {
        bool moved = false;
        foreach (var n in Nodes)
            if (n.Gate is { } g) moved |= g.Tick(dt);
        // Refresh runs only on frames where some gate actually moved, keeping idle gates from
        // rebuilding geometry each tick.
        if (moved) { _gates = true; Refresh(); }
        return moved;
    }

    public void GatesMoved() { _gates = true; Refresh(); }

    /// <summary>For a gate object, pick the gate node with the lowest walk rank
    /// as the root and take its hit points.</summary>
    public void InitGateRoot()
    {
        if (Type != 7) return;
        int root = -1;
        for (int i = 0; i < Nodes.Count; i++)
            if (Nodes[i].Type == 7 && (root < 0 || Nodes[i].Walk < Nodes[root].Walk)) root = i;
        if (root < 0) return;
        Hp = MaxHp = Nodes[root].MaxHp;
        Nodes[root].Stripped = true;
        GateRoot = root;
    }

    /// <summary>Health in percent: the object's own for a plain object, else
    /// the weakest counted root node's.</summary>
    public float HealthPercent()
    {
        // MaxHp is floored at 1 so a zero maximum gives no division by zero.
        if (Nodes.Count == 0) return Destroyed ? 0f : 100f * Hp / Math.Max(1, MaxHp);
        if (Type is not (2 or 3 or 11 or 12)) return 100f;
        float worst = float.MaxValue;
        foreach (var n in Nodes)
        {
            // Only top-level nodes of the listed types count toward health.
            if (n.Parent != -1 || n.Type is not (2 or 3 or 4 or 11 or 12 or 92)) continue;
            if ((n.Flags & 0xF000u) == 0x1000u) continue;
            // A destroyed node counts as 0 only when it is a wreck; other destroyed nodes are
            // skipped. With no counted node, float.MaxValue is returned.
            if (!n.Destroyed || n.Wreck)
                worst = Math.Min(worst, n.Destroyed ? 0f : 100f * n.Hp / Math.Max(1, n.MaxHp));
        }
        return worst;
    }

    public List<Poly> Polys { get; } = [];
    public List<Poly> Surfaces { get; } = [];
    public List<NodeBox> Boxes { get; } = [];
    /// <summary>Bounding boxes of the object's meshes.</summary>
    public List<NodeBox> MeshBounds { get; } = [];
    public List<NodeSphere> Spheres { get; } = [];
    /// <summary>Horizontal radius, sphere radius and bounding-sphere radius
    /// about <see cref="Centre"/>.</summary>
    public float Radius, SphereRadius, BoundRadius;
    public object? Owner { get; set; }
    /// <summary>The vehicle tied to this object, if any.</summary>
    public Vehicle? Vehicle { get; set; }
    /// <summary>Whether the root has been destroyed.</summary>
    public bool Destroyed { get; set; }
    public NodeFrame? Deck { get; set; }
    /// <summary>The node index of the gate's root, -1 when there is none.</summary>
    public int GateRoot { get; private set; } = -1;
    /// <summary>Where the gate root stands now (the rest centre plus its slide).</summary>
    public Vector3 GateRootAt => Origin + ShiftOf(GateRoot);

    /// <summary>Whether node n is sign graphics.</summary>
    public bool SignNode(int node) => node >= 0 && node < Nodes.Count && Nodes[node].Sign;

    public uint TypeAt(int node) => node >= 0 && node < Nodes.Count ? Nodes[node].Type : Type;

    /// <summary>Sort the surfaces by their nodes' walk rank, highest first,
    /// keeping the order among equals.</summary>
    public void OrderSurfaces()
    {
        // With no nodes every surface has rank 0, so sorting would change nothing.
        if (Nodes.Count == 0 || Surfaces.Count < 2) return;
        var ordered = Surfaces.Select((p, i) => (p, i))
            .OrderByDescending(x => WalkRank(x.p.Node)).ThenBy(x => x.i).Select(x => x.p).ToList();
        Surfaces.Clear();
        Surfaces.AddRange(ordered);
    }

    /// <summary>A node's walk rank, 0 for a node outside the graph.</summary>
    public int WalkRank(int node) => node >= 0 && node < Nodes.Count ? Nodes[node].Walk : 0;

    /// <summary>Whether a destroyed Type 3 node (or root) lets everything
    /// pass through.</summary>
    public bool Unfelt(int node) => TypeAt(node) is 3
        && (node < 0 || node >= Nodes.Count ? Destroyed : Nodes[node].Destroyed);

    /// <summary>Knock the object flat: hp 0 and Thrown. False once already
    /// thrown.</summary>
    public bool Knock()
    {
        // Knocking happens once; later calls leave Hp and Thrown as they are.
        if (Thrown) return false;
        Hp = 0; Thrown = true;
        return true;
    }

    /// <summary>The destroyed state as bits: the root, then every node, then
    /// Thrown.</summary>
    public byte[] DestroyedMask()
    {
        // One bit for the root, one per node and one for Thrown: Nodes.Count + 2 bits, rounded up
        // to whole bytes. With 6 nodes that is 8 bits, one byte; with 7 nodes, 9 bits, two bytes.
        var m = new byte[(Nodes.Count + 9) / 8];
        if (Destroyed) m[0] |= 1;
        for (int i = 0; i < Nodes.Count; i++)
            if (Nodes[i].Destroyed) m[(i + 1) >> 3] |= (byte)(1 << ((i + 1) & 7));
        if (Thrown) m[(Nodes.Count + 1) >> 3] |= (byte)(1 << ((Nodes.Count + 1) & 7));
        return m;
    }

    public bool ApplyDestroyedMask(ReadOnlySpan<byte> m)
    {
        var b = m.ToArray();
        // Bits past the end of a shorter mask read as clear, so an older or truncated mask never
        // marks anything destroyed.
        bool Bit(int i) => i >> 3 < b.Length && (b[i >> 3] & (1 << (i & 7))) != 0;
        bool c = false;
        // Bits only ever add damage; a clear bit never revives a destroyed root, node or thrown
        // object.
        if (Bit(0) && !Destroyed) { Destroyed = true; Hp = 0; c = true; }
        for (int i = 0; i < Nodes.Count; i++)
            if (Bit(i + 1) && !Nodes[i].Destroyed) { Nodes[i].Destroyed = true; Nodes[i].Hp = 0; c = true; }
        if (Bit(Nodes.Count + 1) && !Thrown) { Thrown = true; Hp = 0; c = true; }
        // Geometry is rebuilt only when something changed, so applying the same mask twice leaves
        // Revision alone the second time.
        if (c) Refresh();
        return c;
    }

    internal static void AuditFields(I76.Sim.Save.SaveAudit a)
    {
        a.For<StaticObject>().Saved("Destroyed", "Thrown", "Hp", "MaxHp", "Nodes", "NetId", "Collapsed", "Revision", "_gates")
          .Saved("Centre", "Radius", "BoundRadius")
          .Derived("its geometry after node deaths and gate slides, recomputed on restore (Refresh, Collapse)",
            "_intact", "_uncollapsed", "Polys", "Surfaces", "Boxes", "Spheres", "MeshBounds")
          .Structural("the placement's, from the install",
            "Name", "Type", "Origin", "Owner", "Vehicle", "Marker", "SphereRadius", "Explosion", "Sound",
            "Remains", "Deck", "GateRoot");
        a.For<StructureNode>().Saved("Hp", "MaxHp", "Destroyed", "Gate")
          .Structural("the structure's .sdf", "Name", "Parent", "Type", "Flags", "Base", "Walk", "Stripped", "Wreck");
        a.For<GateMotion>().Saved("X", "Target", "Moving")
          .Structural("the gate's record and placement", "Offset", "Delta", "World", "Rate");
        a.For<StaticWorld>().Saved("Objects")
          .Derived("the placements with a gate, found when first asked for", "_gated");
    }

    /// <summary>Whether nothing about the object has changed since it was placed.</summary>
    internal bool Pristine => Hp == MaxHp && !Destroyed && !Thrown && !Collapsed && Revision == 0 && !_gates
        && _intact is null
        && Nodes.All(n => n.Hp == n.MaxHp && !n.Destroyed
            && (n.Gate is not { } g || g.X == 0f && g.Target == 1f && !g.Moving));

    internal void ResetToPristine()
    {
        // The saved snapshot is preferred from _intact because _uncollapsed may itself have been
        // taken from it; either holds the shape from before any change.
        Hp = MaxHp; Destroyed = false; Thrown = false;
        foreach (var n in Nodes)
        {
            n.Hp = n.MaxHp; n.Destroyed = false;
            if (n.Gate is { } g) { g.X = 0f; g.Target = 1f; g.Moving = false; }
        }
        if ((_intact ?? _uncollapsed) is { } y)
        {
            Polys.Clear(); Polys.AddRange(y.Item1);
            Surfaces.Clear(); Surfaces.AddRange(y.Item2);
            Boxes.Clear(); Boxes.AddRange(y.Item3);
            Spheres.Clear(); Spheres.AddRange(y.Item4);
            MeshBounds.Clear(); MeshBounds.AddRange(y.Item5);
            (Centre, Radius, BoundRadius) = (y.Item6, y.Item7, y.Item8);
        }
        // Clearing the snapshots makes the next Refresh or Collapse capture the geometry just
        // restored.
        _intact = null; _uncollapsed = null;
        _gates = false; Collapsed = false; Revision = 0;
    }

    internal void Save(I76.Sim.Save.SaveWriter w)
    {
        // Load reads these back in this order.
        w.Int(Hp); w.Int(MaxHp);
        w.Bool(Destroyed); w.Bool(Thrown);
        w.Bool(Collapsed);
        w.Int(Revision);
        w.Bool(_gates);
        w.Bool(_intact is not null);
        w.V3(Centre); w.F32(Radius); w.F32(BoundRadius);
        w.VarU((ulong)Nodes.Count);
        foreach (var n in Nodes)
        {
            w.Int(n.Hp); w.Int(n.MaxHp); w.Bool(n.Destroyed);
            if (n.Gate is { } g) { w.F32(g.X); w.F32(g.Target); w.Bool(g.Moving); }
        }
    }

    internal void Load(I76.Sim.Save.SaveReader r)
    {
        // Back to the intact shape first: below, only an object saved refreshed or collapsed rebuilds its geometry.
        if (!Pristine) ResetToPristine();
        Hp = r.Int(); MaxHp = r.Int();
        Destroyed = r.Bool(); Thrown = r.Bool();
        bool collapsed = r.Bool();
        int revision = r.Int();
        _gates = r.Bool();
        bool refreshed = r.Bool();
        var centre = r.V3(); float radius = r.F32(); float boundRadius = r.F32();
        // The node count is checked before any node is read, so a save taken against a structure
        // with a different node layout fails instead of misassigning hit points.
        if (r.Count(1 << 24) != Nodes.Count)
            throw r.Mismatch($"structure {Name} has {Nodes.Count} nodes");
        foreach (var n in Nodes)
        {
            n.Hp = r.Int(); n.MaxHp = r.Int(); n.Destroyed = r.Bool();
            if (n.Gate is { } g) { g.X = r.F32(); g.Target = r.F32(); g.Moving = r.Bool(); }
        }
        // Geometry is rebuilt after every node and gate value is restored, since Refresh reads
        // node Destroyed flags and gate shifts; the saved Collapsed, Revision and bounds then
        // overwrite what the rebuild produced, so restored values match the save exactly.
        if (refreshed) Refresh();
        else if (collapsed) Collapse();
        Collapsed = collapsed; Revision = revision;
        (Centre, Radius, BoundRadius) = (centre, radius, boundRadius);
    }
}
