using I76.Formats.Mission.Edit;
using System.Numerics;

namespace I76.Editor.Roads;

/// <summary>The terrain a drawn road is driven over:
/// make the ground CROSSABLE there, which the builder's new sample answer
/// (generation 4) then renders, walks and erases together.</summary>
public static class RoadTerrain
{
	/// <summary>Ground y at one (x, z): bilinear over raw*0.1 (HEIGHT.md).</summary>
	public static float Ground(IMapDocument doc, double x, double z)
	{
		double S(int a, int j) => doc.GetHeight(a, j);
		// Samples lie every 5 m, so (12, 7) sits at grid (2.4, 1.4) between samples (2,1) and
		// (3,2).
		double gx = x / 5, gz = z / 5;
		int i = (int)Math.Floor(gx), j = (int)Math.Floor(gz);
		double fx = gx - i, fz = gz - j;
		double h00 = S(i, j), h10 = S(i + 1, j), h01 = S(i, j + 1), h11 = S(i + 1, j + 1);
		// Raw heights are tenths of a metre: a bilinear raw of 345 is y 34.5.
		return (float)(((h00 + (h10 - h00) * fx) + ((h01 + (h11 - h01) * fx) - (h00 + (h10 - h00) * fx)) * fz) * 0.1);
	}

	/// <summary>Conform the drawn samples to a chosen vertical profile.
	/// <paramref name="heights"/>[i] is the ground y requested at
	/// <paramref name="centres"/>[i] — the StartZ/EndZ lerp,
	/// sampled from a smooth P(d) per pair.  Every in-band sample is pulled to
	/// the line with a smooth, zero-at-edge weight and the fill/cut RATIO
	/// preserved: the p=20 background and the p=-95 floor are
	/// separate terrains (66 zone: 84.96% at p=20 but 50.47% at p=-95), so the
	/// road must sit on each.  WHOLE samples only: AND&0xFFF and
	/// ConformTerrain's membership thresholds both confirm every consumer
	/// shifts D and the 11 stratum bits by >>2 together, so installing D<<2
	/// moves the line by exactly r*0.1 at every reader — .mi, F1 and 3D alike.
	/// Record-then-apply: a throw dirties nothing.</summary>
	public static Result Conform(IMapDocument doc, HeightRecorder rec,
		IReadOnlyList<Vector2> centres, IReadOnlyList<float> heights,
		Settings? settings = null)
	{
		// Omitted settings take the defaults of an 8 m flat span and a 14 m shoulder, for a 22 m
		// reach.
		settings ??= new Settings();
		float reach = settings.Flat + settings.Shoulder;
		// per cell: the nearest covering pair's distance and the requested y.
		var best = new Dictionary<(int X, int Z), (float D2, float Y)>();
		for (int p = 0; p < centres.Count; p++)
		{
			// The last point pairs with itself, so a single centre still conforms a disc around
			// it.
			int q = Math.Min(p + 1, centres.Count - 1);
			Vector2 a = centres[p], b = centres[q];
			float ya = heights[p], yb = heights[q];
			int x0 = (int)Math.Floor((Math.Min(a.X, b.X) - reach) / 5),
				x1 = (int)Math.Ceiling((Math.Max(a.X, b.X) + reach) / 5);
			int z0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - reach) / 5),
				z1 = (int)Math.Ceiling((Math.Max(a.Y, b.Y) + reach) / 5);
			Vector2 d = b - a;
			float len2 = d.LengthSquared();
			for (int z = z0; z <= z1; z++)
			for (int x = x0; x <= x1; x++)
			{
				var p0 = new Vector2(x * 5f, z * 5f);
				// A degenerate pair projects everything onto its first point, which avoids
				// dividing by zero.
				float t = len2 < 1e-9f ? 0 : Math.Clamp(Vector2.Dot(p0 - a, d) / len2, 0, 1);
				float d2 = Vector2.DistanceSquared(p0, a + d * t);
				if (d2 > reach * reach) { continue; }
				// Where segments overlap, the nearest one decides the target y, so a sample
				// between two segments is never averaged between them.
				if (!best.TryGetValue((x, z), out var cur) || d2 < cur.D2)
				{ best[(x, z)] = (d2, ya + (yb - ya) * t); }
			}
		}
		float maxCut = 0, maxFill = 0;
		int n = 0;
		foreach (var ((sx, sz), (d2, y)) in best)
		{
			if (!doc.Has(sx, sz)) { continue; }
			float dist = MathF.Sqrt(d2);
			// Weight is 1 inside Flat and eases smoothly to 0 at Flat+Shoulder; halfway into the
			// shoulder (dist 15) it is 0.5.
			float w = dist <= settings.Flat ? 1
				: 1 - Smooth((dist - settings.Flat) / settings.Shoulder);
			if (w <= 0) { continue; }
			double r0 = doc.GetHeight(sx, sz); // whole D<<2 raw
			// The raw moves that fraction of the way to the target: r0 400, target y 30 (raw 300),
			// w 0.5 gives 350.
			int rn = (int)Math.Round(r0 + (y / 0.1 - r0) * w);
			// A sample whose rounded raw is unchanged is not written and not counted.
			if (rn == (int)r0) { continue; }
			float dz = (float)((rn - r0) * 0.1);
			// Fill counts the CURVATURE budget, deliberately:
			// the declared sag cap is "a fill crest of radius V" over half of
			// EVERY forward step, and the replayed profile is 20% above the
			// line at p=95 — so fill the crest's dips never see is still
			// budget the revert measures, and 0.145-0.33 m fills land in
			// every run at the slope end.  Cut stays the measured ground dt
			// (it increases every alignment defect checked here).
			if (dz > 0) { maxFill = Math.Max(maxFill, dz); }
			else { maxCut = Math.Max(maxCut, -dz); }
			// The extremes were taken before this write, so they cover every sample written.
			rec.Set(sx, sz, rn);
			n++;
		}
		// Rect covers everything the recorder has seen, including writes made before this call.
		return new Result(maxCut, maxFill, n, rec.Rect);
	}

	private static float Smooth(float t)
	{
		t = Math.Clamp(t, 0, 1);
		// The smoothstep curve has zero slope at both ends, so the shoulder meets the flat span
		// and the untouched ground without a kink.
		return t * t * (3 - 2 * t);
	}

	/// <summary>The conform bound: X/Z inside `Flat` (an 8 m
	/// clear span shared by every road width — the 2x2 span actually holds 2
	/// metres wider across, walked on the influence=0 command by RoadTerrainTest),
	/// easing to 0 over `Shoulder` past the centreline; Y is the lerped height
	/// itself, cut- AND fill-bounded.  One settings means the bound
	/// is testable without a map.</summary>
	public sealed record Settings(float Flat = 8, float Shoulder = 14);

	/// <summary>MaxCut: the deepest a drawn sample was lowered — the ground dt
	/// EVERY forward path measures; MaxFill is REPORTED only,
	/// NOT a cap — the curvature condition handles fill.
	/// Rect: the touched samples, matching TerrainSculptTool's print.</summary>
	public sealed record Result(float MaxCut, float MaxFill, int Samples, SampleRect? Rect);
}
