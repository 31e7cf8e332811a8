using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Sim.Math;

namespace I76.Sim.Collision;

/// <summary>The static world of a zone: its placed objects, each built from a model's polygons.
/// An object is only as tall as the polygons say.</summary>
public sealed class StaticWorld
{
  /// <summary>The node type of the flat ground, which no object keeps.</summary>
  public const uint Lot = 81;
  public List<StaticObject> Objects { get; } = [];

  /// <summary>The objects with at least one gated node, collected on first use.</summary>
  private List<StaticObject>? _gated;
  /// <summary>
  /// The list is filled once, on first read. Objects added after that are never ticked.
  /// </summary>
  public IReadOnlyList<StaticObject> Gated => _gated ??=
    [.. Objects.Where(o => o.Nodes.Any(n => n.Gate != null))];

  public void TickGates(float dt)
  {
    foreach (StaticObject o in Gated) o.TickGates(dt);
  }

  /// <summary>Whether an object of this IDX type is solid. Any other type takes no part in the
  /// wall, the ground or the line of sight.</summary>
  public static bool Collides(uint type) => type is 2 or 3 or 4 or 7 or 8 or 10 or 11 or 12;

  /// <summary>The class stamped onto a node its file gave no class.</summary>
  public static uint DefaultClass(uint type) => type switch { 2 or 7 or 8 or 10 => 0x2000u, 4 => 0x5000u, _ => 0x3000u };

  /// <summary>Adds one placed object. engineRotation is the nine /ROTA numbers of its ROT row;
  /// position is its center. model is the object's resolved model; every part of it contributes
  /// polygons, placed and turned by the object's own affine.
  /// Returns the placed object, or null if nothing solid came of it.</summary>
  public StaticObject? Add(string name, uint type, float[] engineRotation, Vector3 position, AssembledModel model,
                           Func<string, uint>? nodeClass = null, Func<string, uint>? nodeType = null,
                           Func<string, int>? nodeIndex = null, Action<int, Vector3>? nodeBase = null,
                           Func<string, (Vector3 Centre, float Radius)?>? nodeSphere = null,
                           Func<string, bool>? signPart = null)
  {
    StaticObject? o = Build(name, type, engineRotation, position, model, nodeClass, nodeType,
                            nodeIndex, nodeBase, nodeSphere, signPart);
    if (o == null) return null;
    Objects.Add(o);
    return o;
  }

  /// <summary>Builds a placed object from a model - every part's polygons, the affine that puts
  /// them where the model draws them, the bound, and the per-node pieces: a sphere node's sphere,
  /// a box node's box, or a mesh node's polygons and top surfaces. Adds nothing to any world but
  /// reports each indexed node's base point to nodeBase.</summary>
  public static StaticObject? Build(string name, uint type, float[] engineRotation, Vector3 position,
                                    AssembledModel model,
                                    Func<string, uint>? nodeClass = null, Func<string, uint>? nodeType = null,
                                    Func<string, int>? nodeIndex = null,
                                    Action<int, Vector3>? nodeBase = null,
                                    Func<string, (Vector3 Centre, float Radius)?>? nodeSphere = null,
                                    Func<string, bool>? signPart = null)
  {
    // A non-solid type yields no object at all, and nodeBase is never called for it.
    if (!Collides(type)) return null;
    Affine place = Affine.FromEngine(engineRotation, position);
    var o = new StaticObject { Name = name, Type = type, Origin = position };
    var world = new List<Vector3>();
    var dirs = new List<List<Poly>>();
    foreach (ModelPart p in model.Parts)
    {
      GeoMesh mesh = p.Mesh;
      if (mesh.Vertices.Length <= 2) continue;
      // A part whose node type is the flat ground adds neither vertices nor bound.
      if (nodeType?.Invoke(p.NodeName) == Lot) continue;     // the flat ground is the ground, not an object's
      Rows Axes() => new(Vector3.Normalize(place.Rotate(p.ToModel.Rotate(Vector3.UnitX))),
                         Vector3.Normalize(place.Rotate(p.ToModel.Rotate(Vector3.UnitY))),
                         Vector3.Normalize(place.Rotate(p.ToModel.Rotate(Vector3.UnitZ))));
      Vector3[] w = mesh.Vertices.Select(v => place.Apply(p.ToModel.Apply(v))).ToArray();
      world.AddRange(w);
      // The first 0xD node of a type-0xC object becomes its Deck frame. Later ones are ignored.
      bool bmLike = type == 0xC && nodeType?.Invoke(p.NodeName) == 0xD;
      if (bmLike && o.Deck == null)
        o.Deck = new NodeFrame(Axes(), place.Apply(p.ToModel.Apply(Vector3.Zero)),
                               mesh.Vertices.Aggregate(Vector3.Min), mesh.Vertices.Aggregate(Vector3.Max));
      int idx = nodeIndex?.Invoke(p.NodeName) ?? -1;
      if (idx >= 0 && nodeBase != null)
      {
        Vector3 mn = mesh.Vertices.Aggregate(Vector3.Min), mx = mesh.Vertices.Aggregate(Vector3.Max);
        // The base point is the middle of the part's X/Z footprint at its lowest Y, taken in part
        // space before placing.
        nodeBase(idx, place.Apply(p.ToModel.Apply(new Vector3((mn.X + mx.X) / 2, mn.Y, (mn.Z + mx.Z) / 2))));
      }
      uint cls = nodeClass?.Invoke(p.NodeName) ?? 0;
      // With no signPart callback, every part of a type-4 object counts as a sign piece.
      bool signPiece = type == 4 && (signPart?.Invoke(p.NodeName) ?? true);
      // A class of zero means the file gave none.
      if (cls == 0) cls = DefaultClass(type);
      // A pickup's cylinder (0x1000): no part of the solid world.
      if (cls == 0x1000) continue;
      // Node types 0x5A and 0x5B are kept only on a type-4 object.
      if (type != 4 && nodeType?.Invoke(p.NodeName) is 0x5A or 0x5B) continue;
      if (cls == 0x4000 || cls == 0x5000)
      {
        var (centre, radius) = nodeSphere?.Invoke(p.NodeName) ??
                               BoundSphere(mesh.Vertices);
        Vector3 c = place.Apply(p.ToModel.Apply(centre));
        // A class-0x5000 sphere keeps only three quarters of its radius. For example, a bound
        // radius of 4 gives 3.
        o.Spheres.Add(new NodeSphere(c, radius * (cls == 0x4000 ? 1f : 0.75f)) { Node = idx });
        if (!signPiece) { world.Add(c - new Vector3(radius)); world.Add(c + new Vector3(radius)); }
      }
      else if (cls == 0x2000 && !signPiece)
      {
        // The part's own matrix: a rubble slab turned to its slope keeps that slope on the road.
        Rows raxes = Axes();
        Vector3 bmin = mesh.Vertices.Aggregate(Vector3.Min);
        Vector3 bmax = mesh.Vertices.Aggregate(Vector3.Max);
        o.Boxes.Add(new NodeBox(raxes, place.Apply(p.ToModel.Apply(Vector3.Zero)), bmin, bmax,
          mesh.Vertices.Max(v => v.Length())) { Node = idx, Reach = Reach(mesh.Vertices) });
      }
      else
      {
        if (cls == 0x3000)
        {
          Rows raxes = Axes();
          Vector3 bmin = mesh.Vertices.Aggregate(Vector3.Min);
          Vector3 bmax = mesh.Vertices.Aggregate(Vector3.Max);
          o.MeshBounds.Add(new NodeBox(raxes, place.Apply(p.ToModel.Apply(Vector3.Zero)), bmin, bmax,
            mesh.Vertices.Max(v => v.Length())) { Node = idx, Reach = Reach(mesh.Vertices) });
        }
        // The top surfaces (N.y > 0.4), collected apart so they can be added whole afterwards.
        bool decks = cls == 0x3000 && o.IsStructure && ((type != 0xC || nodeType == null) || bmLike);
        var pdecks = new List<Poly>();
        dirs.Add(pdecks);
        foreach (GeoFace f in mesh.Faces)
        {
          if (f.Vertices.Length < 3) continue;
          // The uint cast sends negative indices out of range too. Any out-of-range index falls
          // back to the first vertex instead of throwing.
          Vector3[] fv = f.Vertices.Select(fv => (uint)fv.Index < w.Length ? w[fv.Index] : w[0]).ToArray();
          // Fallback normal from the first three vertices, negated so it follows the same sign
          // rule as the stored plane below. A face whose first three points are collinear gives
          // NaN and is dropped.
          Vector3 nn = -Vector3.Normalize(Vector3.Cross(fv[1] - fv[0], fv[2] - fv[0]));
          if (float.IsNaN(nn.X)) continue;       // a degenerate face, with nothing to judge a side by
          Vector3 f2 = new(f.Plane.X, f.Plane.Y, f.Plane.Z);
          Vector3 wn = place.Rotate(p.ToModel.Rotate(f2));
          // A stored plane of near-zero length (squared 0.5 or less after turning) means the face
          // has none, so the vertex-derived normal stands. The stored plane is negated in the same
          // way, so both sources agree on which side is the front.
          if (wn.LengthSquared() > 0.5f) nn = -Vector3.Normalize(wn); // the stored plane, where the face has one
          var poly = new Poly(nn, -Vector3.Dot(nn, fv[0]), fv) { Node = idx };
          if (cls == 0x3000) o.Polys.Add(poly);
          if (decks && nn.Y > 0.4f) pdecks.Add(poly);
        }
      }
    }
    // The tops go in last, the last part's first.
    for (int d = dirs.Count - 1; d >= 0; d--) o.Surfaces.AddRange(dirs[d]);
    // If every part was skipped, there is no bound, so no object is returned.
    if (world.Count == 0) return null;
    Vector3 mn2 = world.Aggregate(Vector3.Min);
    Vector3 mx2 = world.Aggregate(Vector3.Max);
    o.Centre = (mn2 + mx2) / 2;
    o.BoundRadius = world.Max(p => Vector3.Distance(p, o.Centre));
    o.SphereRadius = 0.75f * o.BoundRadius;
    // This is the horizontal reach only. For example, centre (0,0,0) and vertex (3,10,4) give 5,
    // not the 3-D distance.
    o.Radius = world.Max(p => new Vector2(p.X - o.Centre.X, p.Z - o.Centre.Z).Length());
    return o;
  }

  /// <summary>The farthest vertex from the bounding box's center.</summary>
  private static float Reach(Vector3[] v)
  {
    Vector3 c = (v.Aggregate(Vector3.Min) + v.Aggregate(Vector3.Max)) * 0.5f;
    return v.Max(p => Vector3.Distance(p, c));
  }

  private static (Vector3 Centre, float Radius) BoundSphere(Vector3[] v)
  {
    Vector3 c = (v.Aggregate(Vector3.Min) + v.Aggregate(Vector3.Max)) * 0.5f;
    return (c, v.Max(p => Vector3.Distance(p, c)));
  }

  /// <summary>First sphere the ray from p along v enters, within maxT: the distance t, the
  /// normal where it meets the surface, and which sphere.</summary>
  public static (float, Vector3, NodeSphere)? RaySpheres(IReadOnlyList<NodeSphere> spheres,
                                                         Vector3 p, Vector3 v, float maxT)
  {
    (float, Vector3, NodeSphere)? best = null;
    float v2 = v.LengthSquared();
    // A zero-length direction cannot enter anything.
    if (v2 < 1e-12f) return null;
    foreach (NodeSphere s in spheres)
    {
      Vector3 m = p - s.Centre;
      float b = Vector3.Dot(m, v);
      float c = m.LengthSquared() - s.Radius * s.Radius;
      // This is the quadratic for a direction that is not normalised: t = (-b ± sqrt(b² - |v|²c))
      // / |v|². A negative discriminant means the line misses the sphere.
      float disc = b * b - v2 * c;
      if (disc < 0) continue;
      float t0 = (-b - MathF.Sqrt(disc)) / v2;
      // A sphere lying behind the ray is a miss; a launch point inside the sphere stops at zero.
      if (t0 < 0) t0 = c <= 0 ? 0 : float.MaxValue;
      if (t0 > maxT) continue;
      if (best == null || t0 < best.Value.Item1)
      {
        Vector3 on = p + v * t0 - s.Centre;
        best = (t0, on.LengthSquared() > 1e-12f ? Vector3.Normalize(on) : Vector3.UnitY, s);
      }
    }
    return best;
  }

  /// <summary>Adds an axis-aligned box with outward faces (the editor's GENERATE command).</summary>
  public StaticObject AddBox(string name, uint type, Vector3 min, Vector3 max)
  {
    var o = new StaticObject
    {
      Name = name, Type = type, Origin = (min + max) / 2, Centre = (min + max) / 2,
      Radius = new Vector2(max.X - min.X, max.Z - min.Z).Length() / 2,
      BoundRadius = (max - min).Length() / 2
    };
    // Bit 0 picks X, bit 1 picks Y and bit 2 picks Z from max, the rest from min. For example, i =
    // 6 gives (min.X, max.Y, max.Z).
    Vector3 P(int i) => new((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
    void F(Vector3 n, int[] idx)
    {
      var v = idx.Select(P).ToArray();
      var poly = new Poly(n, -Vector3.Dot(n, v[0]), v);
      o.Polys.Add(poly);
      // IsStructure is read as each face is added, so it must already be right for this object at
      // that point.
      if (o.IsStructure && n.Y > 0.4f) o.Surfaces.Add(poly);
    }
    F(-Vector3.UnitX, [0, 2, 6, 4]); F(Vector3.UnitX, [1, 3, 7, 5]);
    F(-Vector3.UnitY, [0, 1, 5, 4]); F(Vector3.UnitY, [2, 3, 7, 6]);
    F(-Vector3.UnitZ, [0, 1, 3, 2]); F(Vector3.UnitZ, [4, 5, 7, 6]);
    Objects.Add(o);
    return o;
  }
  // ---- geometry queries ---------------------------------------

  /// <summary>Footprint containment in X/Z (a mixed sign => outside).</summary>
  public static bool InsideXZ(Poly p, float x, float z)
  {
    int n = p.V.Length;
    bool? inPos = null;
    // Here j trails i, so each step tests the edge from vertex j to vertex i, starting with the
    // closing edge from the last vertex to the first.
    for (int i = 0, j = n - 1; i < n; j = i++)
    {
      float cross = (p.V[i].X - p.V[j].X) * (z - p.V[j].Z) - (p.V[i].Z - p.V[j].Z) * (x - p.V[j].X);
      // A point on an edge's line is not counted against it, so points on the boundary count as
      // inside. Since every edge must give the same sign, the test holds only for convex polygons.
      if (MathF.Abs(cross) < 1e-6f) continue;   // on an edge
      bool posHere = cross > 0;
      if (inPos == null) inPos = posHere;
      else if (inPos != posHere) return false;
    }
    return true;
  }

  /// <summary>Point containment in the polygon's own plane: drop the axis the polygon faces
  /// most and do a 2-D cross sign test. Tilted and vertical polygons both work.</summary>
  public static bool Inside(Poly p, Vector3 q)
  {
    Vector3 a = Vector3.Abs(p.N);
    // Dropping the dominant axis of the normal keeps the projected polygon from collapsing to a
    // line.
    Func<Vector3, Vector2> proj = a.Y >= a.X && a.Y >= a.Z ? v => new(v.X, v.Z)
                                : a.Z >= a.X ? v => new(v.X, v.Y) : v => new(v.Y, v.Z);
    Vector2 qq = proj(q);
    int n = p.V.Length;
    bool? inPos = null;
    for (int i = 0, j = n - 1; i < n; j = i++)
    {
      Vector2 a2 = proj(p.V[j]), b = proj(p.V[i]);
      float cross = (b.X - a2.X) * (qq.Y - a2.Y) - (b.Y - a2.Y) * (qq.X - a2.X);
      if (MathF.Abs(cross) < 1e-7f) continue;
      bool posHere = cross > 0;
      if (inPos == null) inPos = posHere;
      else if (inPos != posHere) return false;
    }
    return true;
  }

  /// <summary>
  /// Ray versus an object's boxes: slab intersection in the part's local frame. Returns the
  /// entry distance, the hit normal in world space, and the box hit.
  /// </summary>
  public static (float, Vector3, NodeBox)? RayBoxes(IReadOnlyList<NodeBox> boxes, Vector3 p, Vector3 v, float maxT)
  {
    (float, Vector3, NodeBox)? best = null;
    foreach (NodeBox b in boxes)
    {
      Vector3 lp = b.Rot.ToLocal(p - b.Origin), lv = b.Rot.ToLocal(v);
      float t0 = float.MinValue, t1 = float.MaxValue;
      Vector3 n = default;
      bool miss = false;
      for (int axis = 0; axis < 3 && !miss; axis++)
      {
        float o = lp[axis], d = lv[axis], lo = b.Min[axis], hi = b.Max[axis];
        // A ray parallel to this slab can only hit if it already lies between the slab's two
        // faces.
        if (MathF.Abs(d) < 1e-8f) { if (o < lo || o > hi) miss = true; continue; }
        float ta = (lo - o) / d, tb = (hi - o) / d;
        if (ta > tb) (ta, tb) = (tb, ta);
        // The hit normal is the face on the latest entering axis, pointing against the ray along
        // that axis.
        if (ta > t0) { t0 = ta; n = Vector3.Zero; n[axis] = d > 0 ? -1 : 1; }
        t1 = MathF.Min(t1, tb);
      }
      // A negative t0 means p is inside the box. That counts as no hit, as does an entry beyond
      // maxT or slabs that do not overlap.
      if (miss || t0 > t1 || t0 < 0 || t0 > maxT) continue;
      if (best == null || t0 < best.Value.Item1) best = (t0, b.Rot.ToWorld(n), b);
    }
    return best;
  }

  /// <summary>A ray against a sphere: entry distance and the hit normal.
  /// Only an entering ray counts - one starting inside gets no hit.</summary>
  public static (float, Vector3)? RaySphere(Vector3 c, float r, Vector3 p, Vector3 v, float maxT)
  {
    Vector3 m = p - c;
    float b = Vector3.Dot(v, v), e = Vector3.Dot(m, v), q = Vector3.Dot(m, m) - r * r;
    // There is no hit for a non-positive radius, a zero direction, a start inside or on the sphere
    // (q <= 0), or a ray pointing away from the centre (e >= 0).
    if (r <= 0 || b < 1e-12f || q <= 0 || e >= 0) return null;
    float disc = e * e - b * q;
    if (disc < 0) return null;
    float t = (-e - MathF.Sqrt(disc)) / b;
    if (t > maxT) return null;
    return (t, Vector3.Normalize(m + v * t));
  }

  /// <summary>
  /// The first polygon an entering ray from p along v crosses within dt: only planes the ray
  /// meets from their front side count, the point must lie inside the polygon, and a lower
  /// rank of the polygon's node wins over a nearer hit. Returns the distance (float.MaxValue
  /// when nothing is hit) and the polygon, or null.
  /// </summary>
  public static (float, Poly?) RayMesh(IReadOnlyList<Poly> polys,
                                       Vector3 p, Vector3 v, float dt,
                                       Func<int, int>? rank = null)
  {
    float best = float.MaxValue;
    Poly? bp = null;
    int bestRank = int.MaxValue;
    foreach (Poly poly in polys)
    {
      int r = rank?.Invoke(poly.Node) ?? 0;
      // A polygon of worse rank is never considered once a better-ranked hit exists. A better rank
      // replaces the best hit even when it is farther away.
      if (r > bestRank) continue;
      float vn = Vector3.Dot(poly.N, v);
      // Only rays heading into the front face count. Rays that are parallel, or that leave through
      // the back, are skipped.
      if (vn > -1e-4f) continue;
      float dist = Vector3.Dot(poly.N, p) + poly.D;
      if (dist <= 0) continue;     // already on the plane's back side: not an entering sweep
      float t = -dist / vn;
      if (t < 0 || t > dt) continue;
      // Within the same rank, only a strictly nearer hit replaces the best. On equal t, the
      // earlier polygon in the list wins.
      if (r == bestRank && t >= best) continue;
      if (!Inside(poly, p + v * t)) continue;
      best = t;
      bp = poly;
      bestRank = r;
    }
    return (best, bp);
  }
}
