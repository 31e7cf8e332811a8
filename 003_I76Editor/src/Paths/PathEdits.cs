using System.Numerics;

using I76.Formats.Mission;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Paths;

public abstract record PathOp
{
	public sealed record Insert ( int Index, global::I76.Formats.Mission.Edit.PathEntry Path ) : PathOp;
	public sealed record Remove ( int Index, global::I76.Formats.Mission.Edit.PathEntry Path ) : PathOp;
	public sealed record Replace ( int Index, global::I76.Formats.Mission.Edit.PathEntry Before, global::I76.Formats.Mission.Edit.PathEntry After ) : PathOp;
	public void Do ( PathStore s ) { switch ( this ) { case Insert(var i, var p): s.Insert(i, p); break; case Remove(var i, _): s.RemoveAt(i); break; case Replace(var i, _, var p): s.Replace(i, p); break; } }
	/// <summary>
	/// Undo of Insert removes at the same index, and undo of Replace writes back Before.
	/// </summary>
	public void Undo ( PathStore s ) { switch ( this ) { case Insert(var i, _): s.RemoveAt(i); break; case Remove(var i, var p): s.Insert(i, p); break; case Replace(var i, var p, _): s.Replace(i, p); break; } }
}
public sealed class PathCommand ( string name, PathStore store, IReadOnlyList<PathOp> ops ) : IEditCommand
{ private readonly PathStore store = store;
	private readonly IReadOnlyList<PathOp> ops = ops;
	public string Name { get; } = name;
	public IReadOnlyList<PathOp> Ops => this.ops;
	/// <summary>
	/// Size counts 16 per op.
	/// </summary>
	public int Size => this.ops.Count * 16;
	public PathCommand Apply () { foreach ( PathOp o in this.ops ) o.Do(this.store); return this; }
	/// <summary>
	/// Ops are undone in reverse order, so each index-based insert or remove meets the same
	/// positions it saw when it was done.
	/// </summary>
	public void Undo ( IMapDocument doc ) { for ( int i = this.ops.Count - 1;
		i >= 0;
		i-- ) this.ops[i].Undo(this.store); }
	public void Redo ( IMapDocument doc ) { foreach ( PathOp o in this.ops ) o.Do(this.store); }
}

public static class PathEdits
{
	private static PathCommand? Reshape ( PathStore s, PathGroup g, string name, Func<List<Vector3>, List<Vector3>> change )
	{ List<PathOp> ops = [];
		foreach ( int index in g.Entries )
		{ var p = s[index];
  // Every entry of the group gets the same change, applied to a fresh list copied from that
  // entry's points.
  ops.Add(new PathOp.Replace(index, p, p.With(null, change([.. p.Points])))); } return new PathCommand(name, s, ops); }
	/// <summary>Sets one of a path's points XZ to <paramref name="to" />, keeping its Y.</summary>
	public static PathCommand? MovePoint ( PathStore s, PathGroup g, int k, Vector2 to ) => Reshape(s, g, "Move path point", p => { p[k] = new Vector3(to.X, p[k].Y, to.Y);
			return p; });
	/// <summary>
	/// The index is clamped to 0..Count, so an out-of-range k appends or prepends; the new point's
	/// Y is 0.
	/// </summary>
	public static PathCommand? InsertPoint ( PathStore s, PathGroup g, int k, Vector2 at ) => Reshape(s, g, "Insert path point", p => { p.Insert(Math.Clamp(k, 0, p.Count), new Vector3(at.X, 0, at.Y));
			return p; });
	/// <summary>Removes one of a path's points — a path keeps at least one, otherwise
	/// no command is made and nothing is added to the history.</summary>
	public static PathCommand? DeletePoint ( PathStore s, PathGroup g, int k ) => g.Points.Count > 1 ? Reshape(s, g, "Delete path point", p => { p.RemoveAt(k);
			return p; }) : null;
	/// <summary>Sets the label on each of the path's entries, keeping their points.</summary>
	public static PathCommand Rename ( PathStore s, PathGroup g, string label ) => new("Rename path", s, g.Entries.Select(i => (PathOp)new PathOp.Replace(i, s[i], s[i].With(label, null))).ToList());
	public readonly record struct Hit ( PathGroup Path, int Point, int Segment, float Distance, Vector2 OnLine );
	/// <summary>
	/// Appending at index Count keeps existing entry positions unchanged.
	/// </summary>
	public static PathCommand? Add ( PathStore s, string label, IEnumerable<Vector2> points ) => new("New path", s, [new PathOp.Insert(s.Count, new global::I76.Formats.Mission.Edit.PathEntry(label, points.Select(p => new Vector3(p.X, 0, p.Y))))]);
	/// <summary>Removes the path's every entry, the highest first, so the ones below keep their positions for the undo to put them back. Null while <see cref="PathStore.WhyNotDelete" /> gives a reason.</summary>
	public static PathCommand? Delete ( PathStore s, PathGroup g ) => s.WhyNotDelete(g) is not null ? null : new PathCommand("Delete path", s, [.. g.Entries.OrderByDescending(i => i).Select(i => (PathOp)new PathOp.Remove(i, s[i]))]);
	/// <summary>Finds the closest point or segment of <paramref name="paths" /> within
	/// the radii, around an XZ position; a point hit beats any segment hit.</summary>
	public static Hit? Pick ( IEnumerable<PathGroup> paths, Vector2 at, float pointRadius, float lineRadius )
	{ Hit? best = null;
		foreach ( PathGroup g in paths )
		{ for ( int k = 0;
				k < g.Points.Count;
				k++ ) { float d = Vector2.Distance(XZ(g.Points[k]), at);
				if ( d <= pointRadius && ( best is not { Point: >= 0 } || d < best.Value.Distance ) ) best = new Hit(g, k, -1, d, XZ(g.Points[k])); }
			// Once any point hit exists, segments of this and every later path are skipped, since
			// a point beats any segment.
			if ( best is { Point: >= 0 } ) continue;
			for ( int k = 0;
				k + 1 < g.Points.Count;
				k++ ) { Vector2 a = XZ(g.Points[k]), d = XZ(g.Points[k + 1]) - a;
				float len2 = d.LengthSquared();
				// A segment shorter than about 0.001 is treated as its start point, which avoids
				// dividing by near zero.
				float t = len2 < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(at - a, d) / len2, 0, 1);
				Vector2 onLine = a + d * t; float r = Vector2.Distance(onLine, at);
				// Segment is k + 1, the index a new point takes to land between points k and k +
				// 1; a tie in distance keeps the earlier hit.
				if ( r > lineRadius || best is { Point: >= 0 } || best is not null && r >= best.Value.Distance ) continue; best = new Hit(g, -1, k + 1, r, onLine); } }
		return best; }

	public static Vector2 XZ ( Vector3 v ) => new(v.X, v.Z);
	/// <summary>
	/// Only XZ is measured, so (0,5,0) to (3,0,4) adds 5; fewer than two points gives 0.
	/// </summary>
	public static float Length ( IReadOnlyList<Vector3> pts ) { float n = 0;
		for ( int i = 0;
			i + 1 < pts.Count;
			i++ ) n += Vector2.Distance(XZ(pts[i]), XZ(pts[i + 1]));
		return n; }
}
public readonly record struct PathChange ( int Index, Vector4 Bounds );
