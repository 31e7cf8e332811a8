using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using I76.Sim.Save;
using I76.Sim.Terrain;

namespace I76.Sim.Ai;

/// <summary>
/// An A* search over a lattice of nodes <see cref="GridStride"/> units apart, advanced at most <see cref="Budget"/>
/// node expansions per <see cref="Step"/>. <see cref="Begin"/> makes the search. The open set is an AVL tree ordered
/// by the nodes' F cost and then their key. A save carries the search whole.
/// </summary>
public sealed class PathSearch
{
    /// <summary>The most nodes a search allocates.</summary>
    public const int PoolSize = 1000;

    /// <summary>Node expansions per <see cref="Step"/>.</summary>
    public const int Budget = 100;

    /// <summary>The side of the square map in world units.</summary>
    private const float MapSize = 51200f;

    /// <summary>sqrt(2).</summary>
    private const double Sqrt2 = 1.4142135381698608;

    /// <summary>One over sqrt(2).</summary>
    private const double InvSqrt2 = 0.7071067932881648;

    /// <summary>The lattice spacing between nodes.</summary>
    private const int GridStride = 10;

    private static readonly (int, int)[] Around = [(-GridStride, -GridStride), (0, -GridStride), (GridStride, -GridStride), (-GridStride, 0),
        (GridStride, 0), (-GridStride, GridStride), (0, GridStride), (GridStride, GridStride)];

    private readonly List<Node> _all = [];
    private readonly Dictionary<int, Node> _seen = [];
    private Node? _root;
    private Node? _start;
    private Node? _end;
    private readonly int _sx;
    private readonly int _sz;
    private readonly BridgeLinks? _links;

    public Vector2 Goal { get; set; }

    public int Expansions { get; private set; }

    public bool Finished => _end is not null;

    private PathSearch(Vector2 goal, BridgeLinks? links, int sx, int sz)
    {
        Goal = goal;
        _links = links;
        _sx = sx;
        _sz = sz;
    }

    /// <summary>Rounds a world coordinate to the nearest lattice line.</summary>
    public static int Round(float v)
    {
        // Truncates towards zero, then rounds up past the halfway mark: 17 gives 20, 15 gives 10,
        // and -7 gives 0.
        int fl = (int)v;
        int f = fl % GridStride;
        return fl - f + (f > GridStride / 2 ? GridStride : 0);
    }

    /// <summary>Begins the search from a world position towards a goal, the start <see cref="Round"/>ed to a node and
    /// the goal left exact; <paramref name="links"/> is the map's bridges, null for a map with none.</summary>
    public static PathSearch Begin(Vector2 start, Vector2 goal, BridgeLinks? links = null) =>
        new(goal, links, Round(start.X), Round(start.Y));

    /// <summary>The surface class under a position; 5 off the map.</summary>
    public static int Class(IGround g, float x, float z) =>
        x < 0 || z < 0 || x > MapSize || z > MapSize ? 5 : g.SurfaceId(x, z);

    /// <summary>The cost of stepping onto a position: cheap on a road class, dear elsewhere, and prohibitive on
    /// impassable ground when avoiding.</summary>
    public static float StepCost(IGround g, float x, float z, bool avoid, out bool road)
    {
        int s = Class(g, x, z);
        road = s is 2 or 3 or 4;
        // Classes 2 to 4 are roads and 6 and 7 cost the same without counting as road; everything
        // else costs 15, plus 1e6 on impassable ground when avoiding.
        return road || s is 6 or 7 ? 0.5f : 15f + (avoid && g.Impassable(x, z) ? 1e6f : 0);
    }

    /// <summary>Weight for expanding into <paramref name="to"/> from <paramref name="from"/>: <see cref="StepCost"/>'s,
    /// times <see cref="Sqrt2"/> for a diagonal step.</summary>
    private static double Cost(IGround g, Node to, Node from, bool avoid) =>
        StepCost(g, to.X, to.Z, avoid, out to.Road) * (to.X == from.X || to.Z == from.Z ? 1 : Sqrt2);

    /// <summary>A new node from the pool, or <c>null</c> once the pool runs out.</summary>
    private Node? Alloc(int x, int z, Node? parent)
    {
        if (_all.Count >= PoolSize) { return null; }
        Node n = new(x, z) { Parent = parent };
        // A node's G is its parent's G plus the parent's own entry Step, so every node's cost
        // trails by one step and its F adds its own Step on top.
        if (parent is not null) { n.G = n.F = parent.G + parent.Step; }
        _all.Add(n);
        return n;
    }

    /// <summary>Backs a just-allocated node out of the pool.</summary>
    private void Free(Node n) => _all.RemoveAt(_all.LastIndexOf(n));

    /// <summary>One expansion: the node's eight neighbours, and a bridge's far end when the node is on one; false when
    /// the pool ran out.</summary>
    private bool Expand(Node cur)
    {
        Node?[] ch = new Node?[Around.Length + 1];
        int cn = 0;
        foreach ((int dx, int dz) in Around)
        {
            if ((ch[cn++] = Alloc(cur.X + dx, cur.Z + dz, cur)) is null)
            {
                // The slot whose allocation failed is dropped, so Children holds only nodes that
                // exist.
                cur.Children = ch[..(cn - 1)];
                return false;
            }
        }
        // A bridge end adds its far end as a ninth child.
        if (_links is not null && _links.TryFar(cur.X, cur.Z, out (int, int) f))
        {
            cur.Link = true;
            // With the pool out at the ninth child, the eight neighbours already made stay as the
            // children.
            if ((ch[8] = Alloc(f.Item1, f.Item2, cur)) is null) { cur.Children = ch[..8]; return false; }
            cur.Children = ch;
            return true;
        }
        cur.Link = false;
        cur.Children = ch[..8];
        return true;
    }

    /// <summary>The heuristic: octile distance to the goal.</summary>
    private double Octile(Node n)
    {
        float dx = MathF.Abs(Goal.X - n.X), dz = MathF.Abs(Goal.Y - n.Z);
        float mx = MathF.Max(dx, dz), mn = MathF.Min(dx, dz);
        // 1.414 approximates sqrt(2) for diagonal distance; dx=30, dz=10 gives 20 + 14.14 = 34.14.
        return (double)mx - mn + mn * 1.414;
    }

    /// <summary>Whether a node is within 11 units of the goal.</summary>
    private bool Near(Node n) { float dx = n.X - Goal.X, dz = n.Z - Goal.Y; return dz * dz + dx * dx < 121f; }

    /// <summary>Runs up to <see cref="Budget"/> expansions; true once the search has ended, at the goal, with the
    /// open set empty or with the pool run out.</summary>
    public bool Step(IGround g, bool avoid)
    {
        if (_end is not null) { return true; }
        if (_start is null)
        {
            _start = Alloc(_sx, _sz, null)!;
            int s = Class(g, _sx, _sz);
            // The start's road flag uses classes 2 to 4 directly, the same set StepCost treats as
            // road.
            _start.Road = s >= 2 && s <= 4;
            Expand(_start);
            foreach (Node? f in _start.Children!)
            {
                if (f is not null)
                {
                    f.G = _start.Step + _start.G;
                    f.Step = Cost(g, f, _start, avoid);
                    float h = (float)Octile(f);
                    f.H = h;
                    // Start children get F from G, H and their own Step, the same form the main
                    // loop uses.
                    f.F = (float)f.G + h + (float)f.Step;
                    Insert(f);
                    f.Seen = true;
                    _seen[f.Key] = f;
                }
            }
        }
        int n = 0;
        bool full = false;
        // The first pop happens before the loop, so a search that ends by budget leaves one node
        // already out of the open tree.
        Node cur = PopMin();
        while (_root is not null && !Near(cur) && n < Budget)
        {
            if (!Expand(cur)) { full = true; break; }
            Node?[] ch = cur.Children!;
            for (int j = 0; j < ch.Length; j++)
            {
                Node k = ch[j]!;
                k.G = cur.Step + cur.G;
                k.Step = Cost(g, k, cur, avoid);
                k.F = k.H + k.G + k.Step;
                // A position already seen keeps its first node: the fresh duplicate is freed and
                // the child slot points at the old node instead.
                if (_seen.TryGetValue(k.Key, out Node? old))
                {
                    if (old.Step + old.G > k.Step + k.G)
                    {
                        // Parent is set before relaxing, so Relax takes its not-better path and
                        // recomputes G and F from the new parent down the subtree.
                        old.Parent = cur;
                        Relax(old, cur, 0);
                        Reorder();
                    }
                    ch[j] = old;
                    // The freed node need not be last in the pool, since later siblings were
                    // allocated after it; LastIndexOf finds it either way.
                    Free(k);
                }
                else
                {
                    k.H = Octile(k);
                    k.F = k.Step + k.G + k.H;
                    Insert(k);
                    k.Seen = true;
                    _seen[k.Key] = k;
                }
            }
            n++;
            cur = PopMin();
        }
        Expansions += n;
        // Only an unfinished search returns false; reaching the goal, emptying the tree or running
        // out of pool all fix the current node as the end.
        if (!Near(cur) && !full && _root is not null) { return false; }
        _end = cur;
        return true;
    }

    /// <summary>Re-parents a node when the new parent makes it cheaper, and carries the costs down its subtree.</summary>
    private void Relax(Node n, Node parent, int depth)
    {
        Node? old = n.Parent;
        // Depth is bounded by the pool size so a cycle in the parent links cannot recurse without
        // end.
        if (old is null || depth > PoolSize) { return; }
        bool better = false;
        if (old != parent)
        {
            double g = parent.G + parent.Step;
            double step = n.Step;
            // Moving a node between a straight and a diagonal parent rescales its step: straight
            // to diagonal multiplies by sqrt(2), diagonal to straight by one over sqrt(2).
            if (n.X == old.X || n.Z == old.Z)
            {
                if (n.X != parent.X && n.Z != parent.Z) { step *= Sqrt2; }
            }
            else if (n.X == parent.X || n.Z == parent.Z)
            {
                step *= InvSqrt2;
            }
            double f = n.H + step + g;
            if (f < n.F)
            {
                n.G = g;
                n.F = f;
                n.Step = step;
                n.Parent = parent;
                better = true;
            }
        }
        // A node whose parent stayed elsewhere keeps its costs and its subtree is left alone.
        if (n.Parent != parent) { return; }
        if (!better)
        {
            n.G = parent.G + parent.Step;
            n.F = n.Step + n.H + n.G;
        }
        if (n.Children is not null)
        {
            foreach (Node? c in n.Children)
            {
                if (c is not null) { Relax(c, n, depth + 1); }
            }
        }
    }

    /// <summary>
    /// F cost first, then the key, gives distinct nodes a strict order even at equal F.
    /// </summary>
    private static bool Less(Node a, Node b) => a.F < b.F || a.F == b.F && a.Key < b.Key;

    /// <summary>Rebuilds the open tree from the open nodes after their F costs changed.</summary>
    private void Reorder()
    {
        _root = null;
        foreach (Node o in _all)
        {
            if (o.Open) { Insert(o); }
        }
    }

    private void Insert(Node n)
    {
        n.L = n.R = null;
        n.Bal = 0;
        n.Open = true;
        Ins(ref _root, n);
    }

    /// <summary>AVL insert; true when the subtree grew taller.</summary>
    private static bool Ins(ref Node? t, Node n)
    {
        if (t is null)
        {
            t = n;
            return true;
        }
        // Equal nodes go right, so the leftmost node is always the cheapest.
        if (!Less(n, t))
        {
            if (!Ins(ref t.R, n)) { return false; }
            if (t.Bal < 0) { t.Bal = 0; return false; }
            if (t.Bal == 0) { t.Bal = 1; return true; }
            t = RightHeavy(t);
            return false;
        }
        if (!Ins(ref t.L, n)) { return false; }
        if (t.Bal > 0) { t.Bal = 0; return false; }
        if (t.Bal == 0) { t.Bal = -1; return true; }
        t = LeftHeavy(t);
        return false;
    }

    private static Node RightHeavy(Node t)
    {
        Node r = t.R!;
        if (r.Bal > 0)
        {
            t.R = r.L;
            r.L = t;
            t.Bal = 0;
            r.Bal = 0;
            return r;
        }
        return Double(t, r, r.L!, true);
    }

    private static Node LeftHeavy(Node t)
    {
        Node l = t.L!;
        if (l.Bal < 0)
        {
            t.L = l.R;
            l.R = t;
            t.Bal = 0;
            l.Bal = 0;
            return l;
        }
        return Double(t, l, l.R!, false);
    }

    /// <summary>A double rotation bringing <paramref name="m"/> to the top.</summary>
    private static Node Double(Node t, Node c, Node m, bool right)
    {
        if (right)
        {
            c.L = m.R;
            m.R = c;
            t.R = m.L;
            m.L = t;
            t.Bal = m.Bal > 0 ? -1 : 0;
            c.Bal = m.Bal < 0 ? 1 : 0;
        }
        else
        {
            c.R = m.L;
            m.L = c;
            t.L = m.R;
            m.R = t;
            t.Bal = m.Bal < 0 ? 1 : 0;
            c.Bal = m.Bal > 0 ? -1 : 0;
        }
        m.Bal = 0;
        return m;
    }

    /// <summary>Takes the cheapest open node out of the tree; with the tree empty, the end or the start.</summary>
    private Node PopMin()
    {
        // With the tree empty this returns the end, or before any end the start, so the caller
        // always gets a node.
        if (_root is null) { return (_end ?? _start)!; }
        Node? min = null;
        PopMin(ref _root, ref min);
        min!.L = min.R = null;
        min.Open = false;
        return min;
    }

    /// <summary>AVL delete of the leftmost node; true when the subtree grew shorter.</summary>
    private static bool PopMin(ref Node? t, ref Node? min)
    {
        if (t!.L is null)
        {
            min = t;
            t = t.R;
            return true;
        }
        if (!PopMin(ref t.L, ref min)) { return false; }
        // A left-heavy node becomes balanced and still shorter; a balanced one becomes right-heavy
        // at unchanged height.
        if (t.Bal < 0) { t.Bal = 0; return true; }
        if (t.Bal == 0) { t.Bal = 1; return false; }
        Node r = t.R!;
        if (r.Bal >= 0)
        {
            t.R = r.L;
            r.L = t;
            // A single rotation shortens the subtree only when the right child was right-heavy; a
            // balanced child leaves the height unchanged.
            bool shorter = r.Bal > 0;
            if (shorter)
            {
                t.Bal = 0;
                r.Bal = 0;
            }
            else
            {
                t.Bal = 1;
                r.Bal = -1;
            }
            t = r;
            return shorter;
        }
        t = Double(t, r, r.L!, true);
        return true;
    }

    /// <summary>The found route from its end back to the start: position, road flag and bridge flag per node.</summary>
    public List<(int, int, bool, bool)> Chain()
    {
        List<(int, int, bool, bool)> chain = [];
        // The count bound stops the walk even if the parent links ever loop.
        for (Node? n = _end; n is not null && chain.Count <= PoolSize; n = n.Parent)
        {
            chain.Add((n.X, n.Z, n.Road, n.Link));
        }
        return chain;
    }

    internal static void AuditFields(SaveAudit a)
    {
        a.For<PathSearch>().Saved(["Goal", "Expansions", "_all", "_root", "_start", "_end", "_sx", "_sz"])
            .Derived("the key tree, rebuilt from the nodes' Seen flags", ["_seen"])
            .Structural("the static world's bridge tree, the same for the rebuilt mission", ["_links"]);
        a.For<BridgeLinks>().Derived("the bridge tree, built from the static world's decks", ["_tree"]);
        a.For(typeof(BridgeLinks).GetNestedType("Entry", BindingFlags.NonPublic))
            .Derived("the bridge tree, built from the static world's decks", ["FarX", "FarZ", "Bridge"]);
        a.For<Node>().Saved(["X", "Z", "G", "Step", "H", "F", "Parent", "Children", "Road", "Link", "Seen", "L", "R", "Bal", "Open"]);
    }

    internal void Save(SaveWriter w)
    {
        // Positions are written in a first pass so every node has an index before any parent,
        // child or tree link refers to it; -1 stands for null throughout.
        w.V2(Goal);
        w.Int(Expansions);
        w.Int(_sx);
        w.Int(_sz);
        Dictionary<Node, int> index = new(ReferenceEqualityComparer.Instance);
        w.VarU((ulong)_all.Count);
        foreach (Node n in _all)
        {
            index[n] = index.Count;
            w.Int(n.X);
            w.Int(n.Z);
        }
        foreach (Node n in _all)
        {
            w.F64(n.G);
            w.F64(n.Step);
            w.F64(n.H);
            w.F64(n.F);
            w.Int(IndexOf(n.Parent));
            // A child count of -1 marks a node never expanded, kept apart from an expanded node
            // with no children.
            w.Int(n.Children?.Length ?? -1);
            if (n.Children is not null)
            {
                foreach (Node? c in n.Children) { w.Int(IndexOf(c)); }
            }
            w.Bool(n.Road);
            w.Bool(n.Link);
            w.Bool(n.Seen);
            w.Bool(n.Open);
            w.Int(IndexOf(n.L));
            w.Int(IndexOf(n.R));
            w.Int(n.Bal);
        }
        w.Int(IndexOf(_root));
        w.Int(IndexOf(_start));
        w.Int(IndexOf(_end));

        int IndexOf(Node? n) => n is null ? -1 : index[n];
    }

    internal static PathSearch Load(SaveReader r, BridgeLinks? links)
    {
        Vector2 goal = r.V2();
        int expansions = r.Int();
        int sx = r.Int();
        int sz = r.Int();
        PathSearch s = new(goal, links, sx, sz) { Expansions = expansions };
        // The reader's general cap comes first, then the search's own pool limit; a node never has
        // more than nine children.
        int count = r.Count(16777216);
        if (count > PoolSize) { throw new SnapshotFormatException($"a path search with {count} nodes"); }
        Node[] nodes = new Node[count];
        for (int i = 0; i < count; i++)
        {
            s._all.Add(nodes[i] = new Node(r.Int(), r.Int()));
        }
        foreach (Node n in nodes)
        {
            n.G = r.F64();
            n.Step = r.F64();
            n.H = r.F64();
            n.F = r.F64();
            n.Parent = NodeAt(r.Int());
            int cn = r.Int();
            if (cn > 9) { throw new SnapshotFormatException($"a path node with {cn} children"); }
            if (cn >= 0)
            {
                n.Children = new Node?[cn];
                for (int j = 0; j < cn; j++) { n.Children[j] = NodeAt(r.Int()); }
            }
            n.Road = r.Bool();
            n.Link = r.Bool();
            n.Seen = r.Bool();
            n.Open = r.Bool();
            n.L = NodeAt(r.Int());
            n.R = NodeAt(r.Int());
            n.Bal = r.Int();
            // The key dictionary is rebuilt from the Seen flags, and a key met twice rejects the
            // whole save.
            if (n.Seen && !s._seen.TryAdd(n.Key, n)) { throw new SnapshotFormatException("a path search with a node twice"); }
        }
        s._root = NodeAt(r.Int());
        s._start = NodeAt(r.Int());
        s._end = NodeAt(r.Int());
        return s;

        Node? NodeAt(int i)
        {
            if (i == -1) { return null; }
            if (i < 0 || i >= count) { throw new SnapshotFormatException($"path node {i} of {count}"); }
            return nodes[i];
        }
    }

    private sealed class Node
    {
        public readonly int X;
        public readonly int Z;
        public double G;
        public double Step;
        public double H;
        public double F;
        public Node? Parent;
        public Node?[]? Children;
        public bool Road;
        public bool Link;
        public bool Seen;
        public Node? L;
        public Node? R;
        public int Bal;
        public bool Open;

        public Node(int x, int z)
        {
            X = x;
            Z = z;
        }

        /// <summary>
        /// Packs a lattice position into one int for the seen dictionary and as the open tree's
        /// tie-break; for example X=20, Z=30 gives 3000020.
        /// </summary>
        public int Key => Z * 100000 + X;
    }
}

/// <summary>
/// A run of a road's points, with the matching left-edge points and the centre of their bounding box.
/// </summary>
public sealed class RoadPiece
{
    /// <summary>The index of the road the piece belongs to.</summary>
    public int Road { get; init; }

    public required Vector3[] Points { get; init; }

    public required Vector3[] Left { get; init; }

    public Vector2 Centre { get; init; }

    public RoadPiece? Next { get; set; }

    public RoadPiece? Prev { get; set; }

    /// <summary>Whether this is the last piece of its road.</summary>
    public bool End { get; set; }

    public int Count => Points.Length;
    public Vector3 this[int i] => Points[i];
}

/// <summary>
/// A position's place on the road network.
/// </summary>
public sealed class RoadPos
{
    public int Idx;

    public int Band;

    public int Cls;

    public float A960;

    public float Off;

    public float Heading;

    public RoadPiece? Seg;

    public int Dir = 1;
}

/// <summary>
/// The road network for a map, built from a mission file's road segments.
/// </summary>
public sealed class RoadNetwork
{
    public IReadOnlyList<RoadPiece> Pieces { get; }
    public RoadNetwork(IReadOnlyList<RoadPiece> pieces) => Pieces = pieces;

    /// <summary>Splits every road segment into pieces, with heights from <paramref name="height"/>, and links the
    /// pieces in order.</summary>
    public static RoadNetwork Build(I76.Formats.Mission.MissionFile msn, Func<double, double, float> height)
    {
        List<RoadPiece> ls = [];
        int road = 0;
        foreach (I76.Formats.Mission.RoadSegment sg in msn.RoadSegments())
        {
            Vector3[] ls1 = [.. sg.Points.Select(PointOf)];
            Vector3[] ls2 = [.. sg.Points.Select(LeftOf)];
            List<(int, int)> span = [.. I76.Formats.Assembly.Roads.Split(ls1.Length)];
            for (int i = 0; i < span.Count; i++)
            {
                Vector3[] l = ls1.AsSpan(span[i].Item1, span[i].Item2).ToArray(), r = ls2.AsSpan(span[i].Item1, span[i].Item2).ToArray();
                Vector3[] all = [.. l, .. r];
                float x0 = all.Min(q => q.X), x1 = all.Max(q => q.X), z0 = all.Min(q => q.Z), z1 = all.Max(q => q.Z);
                ls.Add(new RoadPiece { Road = road, Points = l, Left = r,
                    Centre = new Vector2((x0 + x1) / 2, (z0 + z1) / 2), End = i == span.Count - 1 });
            }
            road++;
        }
        // Pieces link across road boundaries too; the End flag is what keeps NextPoint from
        // crossing into another road.
        for (int i = 0; i < ls.Count; i++) { if (i > 0) { ls[i].Prev = ls[i - 1]; } if (i + 1 < ls.Count) { ls[i].Next = ls[i + 1]; } }
        return new RoadNetwork(ls);

        // Each raw road point holds X and Z 8 bytes apart; the left edge starts at offset 0 and
        // the centre point at 12, with the height taken from the terrain.
        Vector3 Read(I76.Formats.Mission.RoadPoint p, int at) { float x = I76.Formats.Bin.F32(p.Raw, at), z = I76.Formats.Bin.F32(p.Raw, at + 8); return new Vector3(x, height(x, z), z); }
        Vector3 PointOf(I76.Formats.Mission.RoadPoint p) => Read(p, 12);
        Vector3 LeftOf(I76.Formats.Mission.RoadPoint p) => Read(p, 0);
    }

    /// <summary>Best point in the network by squared distance, over the eight pieces whose centres are nearest.</summary>
    public (RoadPiece Seg, int Idx) Nearest(Vector3 p)
    {
        List<(double, RoadPiece)> best = new(8);
        double bestD = 1e30;
        foreach (RoadPiece s in Pieces)
        {
            double dx = p.X - s.Centre.X, dz = p.Z - s.Centre.Y, d = dx * dx + dz * dz;
            // The eight kept candidates are sorted farthest first, so best[0] is the one to
            // replace and bestD is the cut-off; an equal distance also replaces it.
            if (best.Count < 8 || !(d > bestD))
            {
                if (best.Count < 8) { best.Add((d, s)); } else { best[0] = (d, s); }
                best.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                bestD = best[0].Item1;
            }
        }
        RoadPiece? bs = null;
        int bi = 0;
        float bd = 1e30f;
        foreach ((double _, RoadPiece s) in best)
        {
            for (int i = 0; i < s.Points.Length; i++)
            {
                float dx = s.Points[i].X - p.X, dz = s.Points[i].Z - p.Z, d = dx * dx + dz * dz;
                // With <= a later point at equal distance wins the tie.
                if (d <= bd) { bd = d; bs = s; bi = i; }
            }
        }
        return (bs!, bi);
    }

    /// <summary>Sets the piece and point index nearest a position.</summary>
    public void Resolve(Vector3 p, RoadPos r) => (r.Seg, r.Idx) = Nearest(p);

    /// <summary>Moves the cursor to the next distinct point in direction <paramref name="dir"/>, crossing into the
    /// neighbouring piece of the same road; false at a road's end or after 64 coincident points.</summary>
    public static bool NextPoint(ref RoadPiece seg, int dir, ref int idx)
    {
        Vector3 v = seg[idx];
        for (int g = 0; g < 64; g++)
        {
            idx += dir;
            if (idx >= seg.Count)
            {
                // At a road's end the index steps back so the cursor stays on the last valid
                // point.
                if (seg.End || seg.Next is null) { idx -= dir; return false; }
                seg = seg.Next; idx = 0;
            }
            else if (idx < 0)
            {
                if (seg.Prev is null || seg.Prev.End) { idx -= dir; return false; }
                seg = seg.Prev; idx = seg.Count - 1;
            }
            // Points closer than about 0.03 units count as the same and are skipped.
            if ((seg[idx] - v).LengthSquared() >= 0.001f) { return true; }
        }
        return false;
    }
}

/// <summary>
/// A position on a mission's path with its flag.
/// </summary>
public readonly record struct PathNode(float X, float Z, float Flag)
{
    /// <summary>The node's position as X and Z.</summary>
    public Vector2 P => new(X, Z);
}
