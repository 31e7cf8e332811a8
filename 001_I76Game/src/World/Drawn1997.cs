using Godot;
using System;
using System.Collections.Generic;
using I76.Formats.Assembly;

namespace I76.Game.World;

/// The surface as it is drawn: the road triangles where a road is, the terrain
/// triangles otherwise.
public sealed class Drawn1997
{
   /// <summary>
   /// Cells are 16 map units wide: a shift by 4 divides by 16, flooring negatives too.
   /// </summary>
   const int CellShift = 4;
   readonly MissionWorld _world;
   readonly Dictionary<(int, int), List<(System.Numerics.Vector3, System.Numerics.Vector3, System.Numerics.Vector3, System.Numerics.Vector3)>> _quads = new();

   public Drawn1997(MissionWorld world, IReadOnlyList<RoadPiece> pieces)
   {
      _world = world;
      if (pieces == null) return;
      // buckets of 16 map units: each quad goes in every cell its bounds touch
      foreach (var p in pieces)
         for (int i = 0; i + 1 < p.Points.Length; i++)
         {
            // The quad runs right, left at this point, then left, right at the next.
            var q = (p.Points[i].Right, p.Points[i].Left, p.Points[i + 1].Left, p.Points[i + 1].Right);
            // Floor before the shift so that, e.g., -0.5 lands in cell -1 and not 0.
            int mnx = (int)MathF.Floor(MathF.Min(MathF.Min(q.Item1.X, q.Item2.X), MathF.Min(q.Item3.X, q.Item4.X))) >> CellShift,
               mxx = (int)MathF.Floor(MathF.Max(MathF.Max(q.Item1.X, q.Item2.X), MathF.Max(q.Item3.X, q.Item4.X))) >> CellShift,
               mnz = (int)MathF.Floor(MathF.Min(MathF.Min(q.Item1.Z, q.Item2.Z), MathF.Min(q.Item3.Z, q.Item4.Z))) >> CellShift,
               mxz = (int)MathF.Floor(MathF.Max(MathF.Max(q.Item1.Z, q.Item2.Z), MathF.Max(q.Item3.Z, q.Item4.Z))) >> CellShift;
            for (int cz = mnz; cz <= mxz; cz++)
               for (int cx = mnx; cx <= mxx; cx++)
               {
                  if (!_quads.TryGetValue((cx, cz), out var l)) _quads[(cx, cz)] = l = [];
                  l.Add(q);
               }
         }
   }

   /// The terrain sample's low 12 bits, or the outside map's value where the terrain
   /// has none.
   int Sample(int sx, int sz) => _world.Terrain.Sample(sx, sz) is { } v ? v & 0xFFF : _world.Outside?.Raw(sx, sz) ?? 0;
   /// <summary>
   /// Samples are scaled by 0.1 to give heights.
   /// </summary>
   float Vertex(int sx, int sz) => (float)(TerrainTriangles.Despiked(Sample, sx, sz) * 0.1);
   /// <summary>
   /// Terrain vertices lie 5 map units apart, so x = 12.5 falls halfway between vertices 2 and 3.
   /// </summary>
   public float Terrain(double x, double z) => TerrainTriangles.DrawnHeight(Vertex, x / 5.0, z / 5.0);

   /// The topmost road triangle at the point, if a road is there.
   public float? Road(double x, double z)
   {
      // A quad is stored in every cell its bounds touch, so the point's own cell holds every
      // candidate.
      if (!_quads.TryGetValue(((int)System.Math.Floor(x) >> CellShift, (int)System.Math.Floor(z) >> CellShift), out var quads)) return null;
      float? best = null;
      foreach (var q in quads)
      {
         // Split along the diagonal from the first right point to the second left one.
         var (p0, p1, p2) = (q.Item1, q.Item3, q.Item2);
         float? h = InTriangle(p0, p1, p2, x, z) ?? InTriangle(p0, p1, q.Item4, x, z);
         // Where road pieces overlap, the highest wins.
         if (h is { } y && (best is not { } b || y > b)) best = y;
      }
      return best;
   }

   /// What the screen draws -- the road where one is, the terrain otherwise.
   public float Height(double x, double z) => Road(x, z) is { } h ? h : Terrain(x, z);

   static float? InTriangle(System.Numerics.Vector3 p0, System.Numerics.Vector3 p1, System.Numerics.Vector3 p2, double x, double z)
   {
      double den = (double)(p1.Z - p2.Z) * (p0.X - p2.X) + (double)(p2.X - p1.X) * (p0.Z - p2.Z);
      // A degenerate triangle, with its points in a line seen from above, is skipped.
      if (System.Math.Abs(den) < 1e-9) return null;
      double a = ((p1.Z - p2.Z) * (x - p2.X) + (p2.X - p1.X) * (z - p2.Z)) / den;
      double b = ((p2.Z - p0.Z) * (x - p2.X) + (p0.X - p2.X) * (z - p2.Z)) / den, c = 1 - a - b;
      // The small tolerance keeps points on a shared edge from falling between the two triangles.
      if (a < -1e-6 || b < -1e-6 || c < -1e-6) return null;
      return (float)(a * p0.Y + b * p1.Y + c * p2.Y);
   }
}
