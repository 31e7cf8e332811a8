using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Assembly;

namespace I76.Game.World;

/// <summary>
/// The outside ground, for neighbourhoods the level's own terrain doesn't reach: a square
/// of chunks around the camera streamed from <see cref="OutsideGround"/>, at a level of
/// detail chosen by distance.
/// </summary>
public partial class OutsideTerrain : Node3D
{
	public const int Chunk = 32;
	const float ChunkSize = Chunk * 5f;
	public const float ModernReach = 1200f;
	public const float Reach1997 = 600f;
	public const int Levels = 4;
	/// <summary>Where the near material starts fading towards <see cref="ModernReach"/>.</summary>
	public const float MorphStart = 800f;
	/// <summary>Dip of the skirt below its rim vertex, hiding the step between levels of detail.</summary>
	public const float Skirt = 30f;

	const int MaxJobs = 4;
	const int MaxUploads = 4;
	// Pieces already built are kept this far past the reach before they're dropped.
	const float Keep = 100f;
	const int MaskCells = 32;

	/// <summary>The outer edge of each finer level of detail; past the last one is the coarsest.</summary>
	public static readonly float[] LevelRange = { 60f, 200f, 600f };

	static readonly bool Debug = System.Environment.GetEnvironmentVariable("I76_OUTSIDE_DEBUG") == "1";

	bool _modern = true;

	ShaderMaterial _ring, _near;
	Texture2D _groundTex;
	HorizonTerrain _ringNode;
	ShaderMaterial _ring1997;
	ShaderMaterial _faithful, _faithfulOpen;
	ShaderMaterial _near1997;

	MissionWorld _world;
	OutsideGround _ground;
	bool _editorView;
	bool _maskRing;
	bool _maskDirty = true;
	Image _maskImg;
	ImageTexture _maskTex;

	readonly ChunkJobs _jobs = new(MaxJobs);

	public bool EditorView
	{
		get => _editorView;
		set { if (_editorView != value) { _editorView = value; Clear(); } }
	}

	readonly Dictionary<(int X, int Z), Piece> _pieces = new();
	readonly List<(int X, int Z)> _drop = new();

	public ShaderMaterial Modern
	{
		get => _ring;
		set
		{
			_ring = value;
			_maskDirty = true;
			if (value == null) { _near = null; return; }
			_near ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/horizon_near.gdshader") };
			foreach (var p in _near.Shader.GetShaderUniformList())
			{
				var name = p.AsGodotDictionary()["name"].AsString();
				_near.SetShaderParameter(name, value.GetShaderParameter(name));
			}
			if (_groundTex != null) { _near.SetShaderParameter("ground_tex", _groundTex); _near.SetShaderParameter("has_ground_tex", true); }
			_near.SetShaderParameter("morph_start", MorphStart);
			_near.SetShaderParameter("morph_end", ModernReach);
			// Only pieces at a detail level switch material; faithful pieces keep theirs.
			if (_modern) foreach (var p in _pieces.Values) if (p.Level >= 0 && p.Mi != null) p.Mi.MaterialOverride = _near;
		}
	}

	public HorizonTerrain Ring
	{
		get => _ringNode;
		set
		{
			if (_ringNode == value) return;
			_ringNode = value;
			// Pieces already built used the old ring's visibility and heights, so they are marked
			// for rebuilding.
			foreach (var p in _pieces.Values) if (p.Level >= 0) p.Stale = true;
		}
	}

	public ShaderMaterial Ring1997
	{
		get => _ring1997;
		set { _ring1997 = value; _maskDirty = true; }
	}

	/// <summary>How many pieces had a mesh at the last mask update.</summary>
	public int Drawn { get; private set; }

	public void Setup(MissionWorld world, ShaderMaterial faithful)
	{
		_world = world;
		_ground = world.Outside;
		if (faithful == null) return;
		_groundTex = faithful.GetShaderParameter("ground_tex").As<Texture2D>();
		_faithful = (ShaderMaterial)faithful.Duplicate();
		_faithful.SetShaderParameter("clip_depth", ClipDepth(false));
		_faithfulOpen = (ShaderMaterial)faithful.Duplicate();
		_faithfulOpen.SetShaderParameter("clip_depth", ClipDepth(true));
		_near1997 = Lit1997("res://Shaders/outside_1997.gdshader", faithful, world.Outside?.Centre ?? default);
		_near1997.SetShaderParameter("morph_start", MorphStart);
		_near1997.SetShaderParameter("morph_end", ModernReach);
	}

	/// <summary>A material on the given shader, taking every uniform the faithful material has set.</summary>
	public static ShaderMaterial Lit1997(string shader, ShaderMaterial faithful, System.Numerics.Vector2 centre)
	{
		var s = new ShaderMaterial { Shader = GD.Load<Shader>(shader) };
		foreach (var p in s.Shader.GetShaderUniformList())
		{
			var name = p.AsGodotDictionary()["name"].AsString();
			var v = faithful.GetShaderParameter(name);
			if (v.VariantType != Variant.Type.Nil) s.SetShaderParameter(name, v);
		}
		s.SetShaderParameter("centre", new Vector2(centre.X, centre.Y));
		return s;
	}

	public static float Reach(bool modern, bool editorView) => modern || editorView ? ModernReach : Reach1997;

	public static float ClipDepth(bool editorView) => editorView ? 0f : Reach1997;

	/// <summary>The distance a piece's level is chosen by: straight across, or in the editor view including the eye's height above the ground.</summary>
	public static float LevelDistance(bool editorView, float across, float above)
	{
		if (!editorView) return across;
		above = MathF.Max(above, 0f);
		return MathF.Sqrt(across * across + above * above);
	}

	/// <summary>The level a piece at this distance should be drawn at, or -1 for the faithful mesh. A level already shown is kept for 10 m past its edge, so pieces don't flicker between two.</summary>
	public static int Level(bool modern, bool editorView, float distance, int shown)
	{
		if (modern)
		{
			var level = Levels - 1;
			for (var i = 0; i < LevelRange.Length; i++)
				if (distance < LevelRange[i]) { level = i; break; }
			// Keeps a coarser level already shown until the distance is 10 m inside the finer
			// level's edge, so pieces don't flicker between two levels.
			if (shown >= 0 && level < shown && distance > LevelRange[level] - 10f) level = shown;
			return level;
		}
		if (!editorView) return -1;
		var outer = LevelRange[^1];
		// In the 1997 editor view only the coarsest level is used, past the last range edge;
		// nearer pieces use the faithful mesh, with the same 10 m hold as above.
		return !(distance < outer) || (shown == Levels - 1 && distance > outer - 10f) ? Levels - 1 : -1;
	}

	public void UseModern(bool modern)
	{
		if (_modern == modern) return;
		_modern = modern;
		Clear();
	}

	public override void _Process(double delta)
	{
		if (_ground == null || _world == null) return;
		var cam = GetViewport()?.GetCamera3D();
		if (cam == null) return;

		// Level-local: pieces are positioned relative to this node.
		var eye = ToLocal(cam.GlobalPosition);
		var eyeX = eye.X; var eyeZ = -eye.Z;

		var modern = _modern;
		var editor = !modern && _editorView;
		if (modern && Modern == null) { Clear(); return; }
		var reach = Mathf.Min(Reach(modern, EditorView), cam.Far + ChunkSize);
		var floor = 0f;
		if (_editorView)
		{
			var fx = (int)Math.Floor(eyeX / 5f);
			var fz = (int)Math.Floor(eyeZ / 5f);
			// Uses the level's own terrain sample where it has one, and the outside ground
			// elsewhere; the low 12 bits hold the height in tenths of a metre.
			var raw = _world.Terrain.Sample(fx, fz) is { } s ? s & 0xFFF : _ground.Raw(fx, fz);
			floor = (float)(raw * 0.1);
		}

		// Any piece not given a distance again below stays at MaxValue, which marks it for
		// dropping and stops its finished job from being shown.
		foreach (var v in _pieces.Values) v.Distance = float.MaxValue;
		// One more ring than the reach needs, so every chunk within reach plus Keep is visited
		// even when the eye sits at a chunk edge.
		var r = (int)Math.Ceiling((reach + Keep) / ChunkSize) + 1;
		var ex = (int)Math.Floor(eyeX / ChunkSize); var ez = (int)Math.Floor(eyeZ / ChunkSize);
		for (var cz = ez - r; cz <= ez + r; cz++)
		for (var cx = ex - r; cx <= ex + r; cx++)
		{
			var dx = Math.Max(Math.Max(cx * ChunkSize - eyeX, eyeX - (cx + 1) * ChunkSize), 0f);
			var dz = Math.Max(Math.Max(cz * ChunkSize - eyeZ, eyeZ - (cz + 1) * ChunkSize), 0f);
			var d = MathF.Sqrt(dx * dx + dz * dz);
			if (d > reach + Keep || !Outside(cx, cz)) continue;
			var key = (cx, cz);
			if (!_pieces.TryGetValue(key, out var piece))
			{
				if (d > reach) continue;  // only ones new in view get built
				_pieces[key] = piece = new Piece();
			}
			piece.Distance = d;
			// A piece not yet built has no top, so the ground height under the eye stands in until
			// its first mesh gives one.
			var top = float.IsNaN(piece.Top) ? floor : piece.Top;
			piece.Want = Level(modern, _editorView, LevelDistance(_editorView, d, eye.Y - top), piece.Level);
		}

		// Take finished jobs. The mesh is already built; all that's left is the upload.
		var uploads = 0;
		foreach (var (key, piece) in _pieces)
		{
			if (piece.Job is not { IsCompleted: true } job) continue;
			// At most MaxUploads meshes go to the GPU per frame; the rest stay completed and are
			// taken on later frames.
			if (uploads >= MaxUploads) break;
			// The job slot is freed even when the result is thrown away, otherwise the count of
			// running jobs would never fall.
			piece.Job = null; _jobs.Finished();
			if (job.IsFaulted) GD.PrintErr($"outside ground chunk {key}: {job.Exception?.GetBaseException()}");
			// Still wanted at the level it was built for? Otherwise discard and rebuild.
			else if (piece.JobLevel == piece.Want && piece.Distance != float.MaxValue) { Show(key, piece, job.Result, piece.JobLevel); uploads++; }
		}

		// Start jobs for the nearest chunks still unbuilt, up to the concurrency cap.
		var more = false;
		foreach (var piece in _pieces.Values)
			if (piece.Distance < float.MaxValue && (piece.Level != piece.Want || piece.Stale) && piece.Job == null) { more = true; break; }
		if (more && _jobs.Free > 0)
		{
			foreach (var ((cx, cz), piece) in _pieces.Where(kv => kv.Value.Distance < float.MaxValue && (kv.Value.Level != kv.Value.Want || kv.Value.Stale) && kv.Value.Job == null).OrderBy(kv => kv.Value.Distance).Take(_jobs.Free).ToList())
			{
				var level = piece.Want; var x0 = cx * Chunk; var z0 = cz * Chunk;
				// The job runs off the main thread, on what's captured here.
				var world = _world; var g = _ground; var ring = Ring;
				piece.JobLevel = level; piece.Stale = false;
				piece.Job = Task.Run(() => level >= 0
					? ModernArrays(g, x0, z0, level, ring == null ? null : ring.Visibility, ring == null ? null : ring.RingHeight)
					: Faithful(world, x0, z0));
				_jobs.Started();
			}
		}

		_drop.Clear();
		// A piece with a job still running is kept until the job finishes, so its slot is released
		// through Finished.
		foreach (var kv in _pieces) if (kv.Value.Distance == float.MaxValue && kv.Value.Job == null) _drop.Add(kv.Key);
		foreach (var k in _drop) { var q = _pieces[k]; if (q.Mi != null) { q.Mi.QueueFree(); _maskDirty = true; } _pieces.Remove(k); }
		UpdateMask(editor || modern);

		if (Debug && Engine.GetProcessFrames() % 30 == 0)
			GD.Print($"outside: {(modern ? "modern" : editor ? "1997 (editor)" : "1997")}, eye {eyeX:0},{eye.Y:0},{eyeZ:0}, reach {reach:0}, {_pieces.Count} chunks wanted, {Drawn} drawn, {_jobs.Busy} jobs, faithful {(_faithful == null ? "none" : "set")}, levels {string.Join(",", _pieces.Values.GroupBy(q => (q.Level, q.Want, q.Job == null, q.Mi == null)).Select(g => $"{g.Key}x{g.Count()}"))}");
	}

	void Clear()
	{
		// A running task can't be stopped, so it is handed to Orphan rather than dropped; this
		// keeps the job count right.
		foreach (var p in _pieces.Values) { p.Mi?.QueueFree(); if (p.Job != null) _jobs.Orphan(p.Job); }
		if (_pieces.Count > 0) _maskDirty = true;
		_pieces.Clear(); UpdateMask(false);
	}

	/// <summary>Whether a chunk lies outside the level's own map: off its 80x80 tiles, or on a tile marked 255.</summary>
	bool Outside(int cx, int cz)
	{
		const int chunksPerTile = 4;
		var tx = (int)Math.Floor(cx / (double)chunksPerTile);
		var tz = (int)Math.Floor(cz / (double)chunksPerTile);
		return tz < 0 || tx < 0 || tz >= 80 || tx >= 80 || _world.Terrain.TileAt(tz, tx) == 255;
	}

	void Show((int X, int Z) key, Piece p, Arrays a, int level)
	{
		using var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = a.V;
		arrays[(int)Mesh.ArrayType.Normal] = a.N;
		if (a.C != null) arrays[(int)Mesh.ArrayType.Color] = a.C;
		arrays[(int)Mesh.ArrayType.TexUV] = a.Uv;
		arrays[(int)Mesh.ArrayType.TexUV2] = a.Uv2;
		arrays[(int)Mesh.ArrayType.Index] = a.I;
		var mesh = new ArrayMesh();
		MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
		if (level >= 0)
		{
			// The bounds also take in the ring heights the shader may move vertices to.
			var box = mesh.GetAabb();
			float lo = box.Position.Y, hi = box.End.Y;
			foreach (var h in a.Uv2)
				if (h.Y > 0.5f) { lo = MathF.Min(lo, h.X); hi = MathF.Max(hi, h.X); }
			mesh.CustomAabb = new Aabb(new Vector3(box.Position.X, lo, box.Position.Z), new Vector3(box.Size.X, hi - lo, box.Size.Z));
		}
		p.Mi ??= new MeshInstance3D { Name = $"outside_{key.X}_{key.Z}", Layers = 2, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		if (!p.Mi.IsInsideTree()) AddChild(p.Mi);
		p.Mi.Mesh = mesh;
		if (level < 0)
		{
			p.Mi.MaterialOverride = _editorView ? _faithfulOpen : _faithful;
			// Faithful meshes are built relative to their own chunk corner; the detail levels are
			// built relative to the ground centre, so the two are placed differently.
			p.Mi.Position = new Vector3(key.X * ChunkSize, 0f, -key.Z * ChunkSize);
		}
		else
		{
			p.Mi.MaterialOverride = _modern ? _near : _near1997;
			var c = _ground.Centre;
			p.Mi.Position = new Vector3(c.X, 0f, -c.Y);
		}
		p.Top = mesh.GetAabb().End.Y;
		p.Level = level;
		_maskDirty = true;
	}

	void UpdateMask(bool ring)
	{
		if (_ground == null || (!_maskDirty && ring == _maskRing)) return;
		_maskDirty = false; _maskRing = ring;
		// int.MinValue is the level of a piece that has never been shown, so it counts only meshes
		// with a level.
		Drawn = _pieces.Count(kv => kv.Value.Mi != null && kv.Value.Level != int.MinValue);
		var mats = new[] { Modern, _ring1997 };
		if (mats.All(m => m == null)) return;
		var mask = ring ? _pieces.Where(kv => kv.Value.Level != int.MinValue && kv.Value.Mi != null).Select(kv => kv.Key).ToList() : new List<(int X, int Z)>();
		if (mask.Count == 0)
		{
			// A cell count of zero tells the ring material there is nothing near to mask.
			foreach (var m in mats) m?.SetShaderParameter("near_cells", 0f);
			return;
		}
		var minCx = mask.Min(k => k.X); var minCz = mask.Min(k => k.Z);
		_maskImg ??= Image.CreateEmpty(MaskCells, MaskCells, false, Image.Format.R8);
		_maskImg.Fill(Colors.Black);
		// The mask covers 32x32 chunks from the lowest key; chunks further out are left out of the
		// mask.
		foreach (var (cx, cz) in mask) if (cx - minCx < MaskCells && cz - minCz < MaskCells) _maskImg.SetPixel(cx - minCx, cz - minCz, Colors.White);
		if (_maskTex == null) _maskTex = ImageTexture.CreateFromImage(_maskImg);
		else _maskTex.Update(_maskImg);
		var c = _ground.Centre;
		foreach (var m in mats) if (m != null)
		{
			m.SetShaderParameter("near_mask", _maskTex);
			m.SetShaderParameter("near_origin", new Vector2(minCx * ChunkSize - c.X, minCz * ChunkSize - c.Y));
			m.SetShaderParameter("near_cells", 32f);
		}
	}

	static Arrays Faithful(MissionWorld world, int x0, int z0)
	{
		var (v, n, uv, uv2, i) = TerrainNode.FaithfulArrays(world, x0, z0);
		return new Arrays(v, n, null, uv, uv2, i);
	}

	/// <summary>The ground's height in metres at a fraction (tx, tz) into the sample cell at (sx, sz).</summary>
	public static float SimHeight(OutsideGround g, int sx, int sz, float tx, float tz)
	{
		float h00 = g.Raw(sx, sz), h10 = g.Raw(sx + 1, sz);
		float h01 = g.Raw(sx, sz + 1), h11 = g.Raw(sx + 1, sz + 1);
		var near = h00 + (h10 - h00) * tx;
		var far = h01 + (h11 - h01) * tx;
		return (near + (far - near) * tz) * 0.1f;
	}

	/// <summary>One chunk at a level of detail: a grid with a vertex every 2^level quarter-samples, plus a skirt hanging <see cref="Skirt"/> below its rim.</summary>
	public static Arrays ModernArrays(OutsideGround g, int x0, int z0, int level, Func<float, float, float> visibility, Func<float, float, float> ringHeight = null)
	{
		var quarters = 1 << level;
		// Vertices per row: 32 samples of four quarters each, divided by the step, plus one. Level
		// 0 gives 129, level 3 gives 17.
		var side = Chunk * 4 / quarters + 1;
		var centre = g.Centre;

		var samples = new OutsideGround.Point[(Chunk + 1) * (Chunk + 1)];
		for (var z = 0; z <= Chunk; z++)
		for (var x = 0; x <= Chunk; x++)
			samples[z * (Chunk + 1) + x] = g.SampleAt(x0 + x, z0 + z);

		// Height at a grid vertex, which may lie one step outside the chunk for the normals.
		float H(int gx, int gz)
		{
			// DivRem truncates toward zero, so a vertex one step left of or above the chunk gives
			// a negative remainder; shifting it up by 4 and the sample down by one keeps the
			// fraction in 0..1. At level 0, gx = -1 gives sx = 0, qx = -1, which becomes sx = -1,
			// qx = 3.
			var sx = Math.DivRem(gx * quarters, 4, out var qx);
			var sz = Math.DivRem(gz * quarters, 4, out var qz);
			if (qx < 0) { qx += 4; sx--; }
			if (qz < 0) { qz += 4; sz--; }
			return SimHeight(g, x0 + sx, z0 + sz, qx * 0.25f, qz * 0.25f);
		}

		var step = quarters / 4f;
		var rim = 4 * (side - 1);
		var total = side * side + rim;
		var verts = new Vector3[total];
		var normals = new Vector3[total];
		var colors = new Color[total];
		var uv = new Vector2[total];
		var uv2 = new Vector2[total];
		var span = 5f * step;

		for (var row = 0; row < side; row++)
		for (var column = 0; column < side; column++)
		{
			var t = row * side + column;
			var wx = (x0 + column * step) * 5f;
			var wz = (z0 + row * step) * 5f;
			verts[t] = new Vector3(wx - centre.X, H(column, row), -(wz - centre.Y));
			var slopeX = (H(column + 1, row) - H(column - 1, row)) / (2f * span);
			var slopeZ = (H(column, row + 1) - H(column, row - 1)) / (2f * span);
			normals[t] = new Vector3(-slopeX, 1f, slopeZ).Normalized();

			var fx = column * step; var fz = row * step;
			// The last row and column land exactly on sample 32; clamping the cell to 31 with a
			// fraction of 1 keeps the lookup inside the 33x33 samples.
			var cellX = Math.Min((int)fx, Chunk - 1);
			var cellZ = Math.Min((int)fz, Chunk - 1);
			var tx = fx - cellX; var tz = fz - cellZ;
			float Lerp(float a00, float a10, float a01, float a11) => (a00 * (1f - tx) + a10 * tx) * (1f - tz) + (a01 * (1f - tx) + a11 * tx) * tz;
			var p00 = samples[cellZ * (Chunk + 1) + cellX];
			var p10 = samples[cellZ * (Chunk + 1) + cellX + 1];
			var p01 = samples[(cellZ + 1) * (Chunk + 1) + cellX];
			var p11 = samples[(cellZ + 1) * (Chunk + 1) + cellX + 1];

			var vis = visibility?.Invoke(wx - centre.X, wz - centre.Y) ?? 1f;
			colors[t] = new Color(vis, Lerp(p00.Rocky, p10.Rocky, p01.Rocky, p11.Rocky), Lerp(p00.Style, p10.Style, p01.Style, p11.Style), 1f);
			uv[t] = new Vector2(Lerp(p00.Hrel, p10.Hrel, p01.Hrel, p11.Hrel), MathF.Max(Lerp(p00.D, p10.D, p01.D, p11.D), 0f));
			var ringY = ringHeight?.Invoke(wx - centre.X, wz - centre.Y) ?? float.NaN;
			// Y = 1 marks a vertex with a ring height in X; Show only widens the bounds for such
			// vertices, so a vertex without one must keep Y at 0.
			uv2[t] = float.IsNaN(ringY) ? Vector2.Zero : new Vector2(ringY, 1f);
		}

		// The rim, walked once around, and the skirt vertices hanging below it.
		var edge = new List<int>(rim);
		// The four sides each stop one short of their corner, so every corner appears exactly once
		// and the walk has 4 * (side - 1) entries, matching the rim count.
		for (var i = 0; i < side - 1; i++) edge.Add(i);
		for (var j = 0; j < side - 1; j++) edge.Add(j * side + side - 1);
		for (var i = side - 1; i > 0; i--) edge.Add((side - 1) * side + i);
		for (var j = side - 1; j > 0; j--) edge.Add(j * side);
		for (var k = 0; k < rim; k++)
		{
			var src = edge[k]; var dst = side * side + k;
			verts[dst] = verts[src] - new Vector3(0f, Skirt, 0f);
			normals[dst] = normals[src];
			colors[dst] = colors[src];
			uv[dst] = uv[src];
			// The stored ring height drops with the skirt, so a vertex the shader moves onto the
			// ring still hangs the same distance below its rim.
			uv2[dst] = uv2[src] - new Vector2(Skirt, 0f);
		}

		var idx = new List<int>((side - 1) * (side - 1) * 6 + rim * 6);
		// Z is negated in the mesh, so the winding order that faces up depends on the axis layout;
		// this test settles it once from the first cell instead of assuming it.
		var flip = (verts[1] - verts[0]).Cross(verts[side] - verts[0]).Y < 0f;
		void Tri(int i0, int i1, int i2)
		{
			idx.Add(i0);
			if (flip) { idx.Add(i2); idx.Add(i1); }
			else { idx.Add(i1); idx.Add(i2); }
		}
		for (var row = 0; row < side - 1; row++)
		for (var column = 0; column < side - 1; column++)
		{
			var a = row * side + column; var b = a + 1; var c = a + side; var d = c + 1;
			Tri(a, c, b);
			Tri(b, c, d);
		}
		// The skirt is wound both ways, so it shows from either side.
		for (var k = 0; k < rim; k++)
		{
			var top0 = edge[k]; var top1 = edge[(k + 1) % rim];
			var low0 = side * side + k; var low1 = side * side + (k + 1) % rim;
			idx.AddRange(new[] { top0, top1, low0, top1, low1, low0, top0, low0, top1, top1, low0, low1 });
		}
		return new Arrays(verts, normals, colors, uv, uv2, idx.ToArray());
	}

	sealed class Piece
	{
		public MeshInstance3D Mi;
		public Task<Arrays> Job;
		public int JobLevel;
		public float Distance;
		public int Want;
		public bool Stale;
		public int Level = int.MinValue;
		public float Top = float.NaN;
	}

	public sealed record Arrays(Vector3[] V, Vector3[] N, Color[] C, Vector2[] Uv, Vector2[] Uv2, int[] I);
}
