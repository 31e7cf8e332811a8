using I76.Formats.Mission.Edit;
using System.Numerics;

namespace I76.Editor.Roads;

/// <summary>The road's SURFACE — the per-sample nibble a sample reads as —
/// and the cells that surface cells.  Shared so the road tool
/// and the sculpt stamp roads by the same rule, and so a road edit can fix
/// the band its old and new way of being drawn leave stale.</summary>
public static class RoadSurface
{
	/// <summary>The road's half-width: the terrain's 20 m before the road
	/// chose one — the road tool's rule, shared so its band and the draw agree.</summary>
	public const float Band = 10f;

	/// <summary>How far a road's surface reaches past its last point.</summary>
	public const float EndMargin = 2.5f;

	/// <summary>Half-width for a road that names none.  The file's road
	/// lines carry a count and 24 bytes we do not yet know, so
	/// their width is absent and a derived row stamps them as the road tool's roads do;
	/// but a drawn road is round (<see cref="Distance"/>), and its reach is
	/// its own width plus this half-metre, so the band covers it.</summary>
	public static float BandFor(float width) => Band + (width - Band) / 2;

	/// <summary>The surface nibble a road kind`s anchor sample carries.</summary>
	public static int Nibble(uint kind) => 4 + 2 * (int)(kind % 3);

	/// <summary>A sample's surface nibble, or 0 when there is no such sample.</summary>
	private static int Nib(IMapDocument doc, int sx, int sz)
	{
		// The surface nibble is the sample's top four bits, so a raw of 0x5xxx reads as 5; a
		// sample outside every tile reads as 0, the same as no surface.
		return doc.Locate(sx, sz, out int t, out int o) ? doc.GetSample(t, o) >> 12 : 0;
	}

	/// <summary>True for a piece`s own nibble (never stamped over).</summary>
	private static bool IsPiece(int nib) => nib is 12 or 14;

	/// <summary>The samples a road covers — every sample a point stamps
	/// (within Band, with the published width picking it up), a
	/// point stamping its whole 5 m cell so a road's surface is one it can
	/// walk over.  The SEGMENT's samples too: the walked road is one
	/// continuous centreline, a stamped road a chain of points, and
	/// RoadFlatten repaired what walking read at a point — so the same had to
	/// be made true of a stamped road, or a centre line crossing a sample
	/// beside a point put that sample's height on the surface only, a cliff
	/// between walking and driving it.  RoadBuilder's corner
	/// check is this same exact measure: a 5 m cell walked each way
	/// fans with the guard in the scanline.  A closed loop joins its last
	/// point back to its first.</summary>
	public static HashSet<(int X, int Z)> Cells(RoadEdit road)
	{
		var cells = new HashSet<(int X, int Z)>();
		var pts = road.Points;
		if (pts.Count == 0) { return cells; }
		bool closed = RoadBuilder.IsClosed(road);
		const float period = 5;
		float w = BandFor(RoadBuilder.WidthOf(road));
		// One point still runs one pass, pairing the point with itself; N points give N-1
		// segments.
		for (int i = 0; i < Math.Max(1, pts.Count - 1); i++)
		{
			Vector2 a = pts[i].Centre, b = pts[Math.Min(i + 1, pts.Count - 1)].Centre;
			Vector2 d = b - a;
			float len = d.Length();
			// A zero-length segment gets a zero direction, so every sample projects to t = 0 and
			// the test becomes plain distance from the point.
			Vector2 u = len < 1e-6f ? Vector2.Zero : d / len;
			// Only an open road's ends are trimmed; a closed road has no first or last segment to
			// cut short.
			bool first = i == 0 && !closed, last = i >= pts.Count - 2 && !closed;
			// The scan box is widened by the half-width plus the end margin and rounded outward to
			// whole 5 m cells, so no sample the distance test could accept falls outside it.
			int x0 = (int)Math.Floor((Math.Min(a.X, b.X) - w - EndMargin) / period),
				x1 = (int)Math.Ceiling((Math.Max(a.X, b.X) + w + EndMargin) / period);
			int z0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - w - EndMargin) / period),
				z1 = (int)Math.Ceiling((Math.Max(a.Y, b.Y) + w + EndMargin) / period);
			for (int z = z0; z <= z1; z++)
			for (int x = x0; x <= x1; x++)
			{
				var p = new Vector2(x * period, z * period);
				float t = len < 1e-6f ? 0 : Vector2.Dot(p - a, u);
				if (first && t < -2.5f) { continue; }
				if (last && t > len + EndMargin) { continue; }
				float tc = len < 1e-6f ? 0 : Math.Clamp(t / len, 0, 1);
				// Distance is measured to the nearest point of the segment, so each sample is
				// covered by a capsule around it; with w = 10 a sample 10.5 m off the line is
				// skipped.
				if (Vector2.Distance(p, a + d * tc) > w) { continue; }
				cells.Add((x, z));
			}
		}
		return cells;
	}

	/// <summary>Restoring a road returns its samples to what the document
	/// reads them as NOW: every cell its `before` stamped is
	/// written with the surface its `after` on top — or, for a remove, the
	/// nibble the samples around it mostly read, else none —
	/// unless this same edit covers the cell (then the loop rewrites it
	/// anyway) or something else stamps it.  Under that priority too: where
	/// another kept road already owns a cell its surface (the future bridge),
	/// this road — added now or restored later — leaves it to
	/// it rather than over it.</summary>
	public static void Update(IMapDocument doc, HeightRecorder rec,
		RoadEdit? before, RoadEdit? after, IEnumerable<RoadEdit> others)
	{
		var after_cells = after is null ? new() : Cells(after);
		if (after is not null)
		{
			int nib = Nibble(after.Kind);
			// Piece nibbles (12, 14) are never overwritten, and a sample already holding this
			// road's nibble is not rewritten, so no diff is recorded for it.
			foreach (var (x, z) in after_cells)
			{
				if (!doc.Has(x, z)) { continue; }
				int c = Nib(doc, x, z);
				if (!IsPiece(c) && c != nib) { rec.SetNibble(x, z, nib); }
			}
		}
		if (before is null) { return; }
		var restore = Cells(before);
		// Cells the new road still covers were stamped above, so only the ones it has vacated are
		// restored.
		restore.ExceptWith(after_cells);
		if (restore.Count == 0) { return; }
		var stamping = new Dictionary<(int X, int Z), int>();
		// After's nibble goes in first and other roads are written over it, so where both cover a
		// cell the other road's nibble wins.
		foreach (var (x, z) in after_cells) { stamping[(x, z)] = Nibble(after!.Kind); }
		foreach (var other in others)
		{
			// Roads with no segment near the vacated cells are skipped, so their cell sets are never
			// computed.
			if (other.Points.Count == 0 || !Near(other, restore)) { continue; }
			foreach (var (x, z) in Cells(other)) { stamping[(x, z)] = Nibble(other.Kind); }
		}
		var writes = new List<((int, int), int)>();
		foreach (var (cell, nib) in stamping)
		{
			if (!restore.Contains(cell)) { continue; }
			if (doc.Has(cell.X, cell.Z) && !IsPiece(Nib(doc, cell.X, cell.Z)))
				writes.Add((cell, nib));
		}
		// What remains is vacated cells no road covers; they take a value from their surroundings.
		restore.ExceptWith(stamping.Keys);
		foreach (var (x, z) in restore)
		{
			if (!doc.Has(x, z)) { continue; }
			int c = Nib(doc, x, z);
			// Masking with 14 ignores the low bit, so only samples reading 4 through 9 are
			// recomputed; every other nibble is left as it is.
			if (IsPiece(c) || (c & 14) is not (4 or 6 or 8)) { continue; }
			// A cell the road only grazed keeps what its samples read as
			// — but only where that read IS a drivable surface:
			// the old payload fell back to a road freely,
			// which writes a road nibble into the 80-distinct-byte field
			// GROUNDED itself from — background sea, a depressed-daylight
			// floor (4094 of them, `*100 < 50`, read as road, so the DRAW
			// smoothed them up to road while the fix left them be, the
			// disagreement) or the chosen land stock's mid
			// band, and every touch spread amber over 39-100 m.  A cell
			// with no road-ish neighbour — or one reading empty or a
			// third-surface lip — gets none: the room a remove clears is
			// the room the ground had, the winner the C arithmetic would
			// have left.
			var reads = new Dictionary<int, int>();
			// The 7x7 neighbourhood counts only samples no road stamps and that are not being
			// restored themselves, so the vote reads settled ground.
			for (int dz = -3; dz <= 3; dz++)
			for (int dx = -3; dx <= 3; dx++)
			{
				var cx = (x + dx, z + dz);
				if (!doc.Has(cx.Item1, cx.Item2) || stamping.ContainsKey(cx)
					|| restore.Contains(cx)) { continue; }
				int near = Nib(doc, cx.Item1, cx.Item2);
				reads[near] = reads.GetValueOrDefault(near) + 1;
			}
			// The most common neighbour nibble wins and a tie goes to the smaller value; with no
			// eligible neighbour the sample is cleared to 0.
			writes.Add(((x, z), reads.Count == 0 ? 0
				: reads.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key));
		}
		// All writes are queued until every nibble has been read, so one restored sample never
		// sways the vote of the next.
		foreach (var ((x, z), nib) in writes) { rec.SetNibble(x, z, nib); }
	}

	private static bool Near(RoadEdit r, HashSet<(int X, int Z)> cells)
	{
		const float period = 5;
		// The box around the vacated cells is widened by this road's own reach plus two cells, so
		// a road whose points lie just outside it but whose band reaches in is still counted.
		float m = BandFor(RoadBuilder.WidthOf(r)) + EndMargin + 2 * period;
		float x0 = cells.Min(c => c.Item1) * period - m, x1 = cells.Max(c => c.Item1) * period + m;
		float z0 = cells.Min(c => c.Item2) * period - m, z1 = cells.Max(c => c.Item2) * period + m;
		return r.Points.Select((p, i) => (a: p.Centre, b: r.Points[Math.Min(i + 1, r.Points.Count - 1)].Centre))
			.Any(s => Math.Max(s.a.X, s.b.X) >= x0 && Math.Min(s.a.X, s.b.X) <= x1
				&& Math.Max(s.a.Y, s.b.Y) >= z0 && Math.Min(s.a.Y, s.b.Y) <= z1);
	}
}
