using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Godot;
using I76.Editor.Geo;
using I76.Game.Net;

namespace I76.Game.Editor;

/// <summary>
/// A slippy map for choosing ground: pan and zoom with mouse or stick, draw an area,
/// drag its handles, and keep every downloaded tile on disk so later runs show it at once.
///
/// Godot calls _Draw and _Process on the main thread, so the tile cache holds Godot
/// images with no lock; the HttpRequest nodes are used from the main thread as well.
/// </summary>
public partial class GeoMapView : Control
{
	/// <summary>Where the map opens by default.</summary>
	public const double TripLat = 31.93;
	public const double TripLon = -103.22;
	public const int TripZoom = 8;

	private enum Drag { None, Pan, Draw, Resize }

	private sealed class Tile
	{
		public ImageTexture Tex;
		public ulong Used;
		public double RetryAt;
		public bool Queued, Stale, Loaded;
	}

	private readonly Dictionary<(int Z, int X, int Y), Tile> _tiles = new();
	private readonly List<(int Z, int X, int Y)> _queue = new();
	/// <summary>Two is plenty for tile servers and leaves the game's own work a core.</summary>
	private readonly HttpRequest[] _http = new HttpRequest[2];
	private readonly (int Z, int X, int Y)?[] _busy = new (int, int, int)?[2];
	private double _backoffUntil;
	private int _failures;
	private float _s = 1, _ts = 256;

	/// <summary>The point at the middle of the view.</summary>
	public double CenterLat = TripLat, CenterLon = TripLon;
	public int Zoom = 9;
	/// <summary>When set, a left drag away from the handles draws a new area instead of
	/// panning.</summary>
	public bool DrawMode;

	public string TileTemplate { get; init; } = GeoServices.TileUrlTemplate;
	public required string UserAgent { get; init; }
	/// <summary>The folder that holds the downloaded tiles.</summary>
	public required string CacheDir { get; init; }

	/// <summary>The chosen area, if any.</summary>
	public (double South, double West, double North, double East)? Box { get; private set; }
	public AreaCheck? Check { get; private set; }

	public event Action BoxChanged;
	public event Action ViewChanged;

	public int Failures => _failures;
	private static double Now => Time.GetTicksMsec() / 1000.0;

	public override void _Ready()
	{
		// 256 px tiles are tuned for a desktop monitor; without this a TV player gets a
		// thin slice of the map. Tiles never shrink below their original size.
		_s = Math.Clamp(GetViewportRect().Size.Y / 1080f, 0.8f, 2.4f);
		_ts = 256f * Math.Max(1f, _s);
		ClipContents = true;
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.Drag;
		// A single HttpRequest serialises its downloads, so several slots fetch side by
		// side and fail independently.
		for (int i = 0; i < _http.Length; i++)
		{
			var r = new HttpRequest { Timeout = 15, DownloadChunkSize = 64 * 1024 };
			int slot = i;
			// The slot is captured by value so each callback clears its own busy entry.
			r.RequestCompleted += (result, code, _, body) => OnTile(slot, (HttpRequest.Result)result, (int)code, body);
			AddChild(r);
			_http[i] = r;
		}
	}

	// ------------------------------------------------------------------
	// Projection
	// ------------------------------------------------------------------

	private Vector2 ToScreen(double lat, double lon)
	{
		var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
		var (x, y) = Slippy.ToTile(lat, lon, Zoom);
		return Size / 2f + new Vector2((float)((x - cx) * _ts), (float)((y - cy) * _ts));
	}

	private (double Lat, double Lon) FromScreen(Vector2 p)
	{
		var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
		var d = p - Size / 2f;
		var (lat, lon) = Slippy.FromTile(cx + d.X / _ts, cy + d.Y / _ts, Zoom);
		return (lat, Slippy.WrapLon(lon));
	}

	public void SetView(double lat, double lon, int zoom)
	{
		// About 85.05 degrees is where Web Mercator's square world ends; beyond it the tile Y is
		// off the map.
		CenterLat = Math.Clamp(lat, -85.0511287798, 85.0511287798);
		CenterLon = Slippy.WrapLon(lon);
		// Past 17 the textures are the same interpolated dots at every size, and the
		// number on screen stops meaning anything; lower than 3 is the whole planet.
		Zoom = Math.Clamp(zoom, 3, 17);
		ViewChanged?.Invoke();
		QueueRedraw();
	}

	/// <summary>A stick deflection is treated as a drag across the picture: the ground
	/// moves the same way the hand moved it, so there is nothing to remember.</summary>
	public void PanBy(Vector2 pixels)
	{
		var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
		var (lat, lon) = Slippy.FromTile(cx - pixels.X / _ts, cy - pixels.Y / _ts, Zoom);
		SetView(lat, lon, Zoom);
	}

	/// <summary>Zooms about a point so the place under the hand is the place that stays.</summary>
	public void ZoomBy(int delta, Vector2? at = null)
	{
		int z = Math.Clamp(Zoom + delta, 3, 17);
		if (z == Zoom) return;
		var p = at ?? Size / 2f;
		// The point under the hand is found at the old zoom, then moved back under the hand at the
		// new one.
		var (lat, lon) = FromScreen(p);
		Zoom = z;
		var q = ToScreen(lat, lon);
		// PanBy goes through SetView, so this also clamps and wraps the new centre.
		PanBy(p - q);
		ViewChanged?.Invoke();
		QueueRedraw();
	}

	/// <summary>Fits bounds both ways: a wide, short course must not be clipped top and
	/// bottom because its width chose the zoom.</summary>
	public void FitBounds(double south, double west, double north, double east)
	{
		double FitH(int zz) =>
			Math.Abs(Slippy.ToTile(south, east, zz).Y - Slippy.ToTile(north, west, zz).Y) * _ts;
		// Width is floored at a tiny span and the target at 100 px so a zero-width box or an
		// unlaid-out control still gives a zoom.
		int z = Slippy.ZoomToFit(Math.Max(Math.Abs(east - west), 1e-6), Math.Max(100, Size.X * 0.6f), _ts);
		// The estimate comes from the width, so step down where the height does not fit.
		while (z > 3 && FitH(z) > Size.Y * 0.6f) z--;
		SetView((south + north) / 2, (west + east) / 2, z);
	}

	// ------------------------------------------------------------------
	// The area
	// ------------------------------------------------------------------

	public void SetBox(double south, double west, double north, double east)
	{
		// Arguments may come in any order from drawing or a resize that crossed itself; the box
		// always keeps South <= North and West <= East.
		if (south > north) (south, north) = (north, south);
		if (west > east) (east, west) = (west, east);
		// Latitudes are held to the projection's limit.
		Box = (Math.Clamp(south, -85.0511287798, 85.0511287798), west, Math.Clamp(north, -85.0511287798, 85.0511287798), east);
		Check = AreaCheck.Of(Box.Value.South, Box.Value.West, Box.Value.North, Box.Value.East);
		BoxChanged?.Invoke();
		QueueRedraw();
	}

	public void ClearBox() { Box = null; Check = null; BoxChanged?.Invoke(); QueueRedraw(); }

	/// <summary>A square of the given side in kilometres, centred on the view.</summary>
	public void BoxAtCenter(double km)
	{
		var p = new GeoProjection(CenterLat, CenterLon);
		double half = km * 1000 / 2;
		// Half the side each way from the centre: 10 km gives corners 5 km north-east and 5 km
		// south-west.
		var (n, e) = p.ToLatLon(half, half);
		var (s, w) = p.ToLatLon(-half, -half);
		SetBox(s, w, n, e);
		FitBounds(s, w, n, e);
	}

	public void ScaleBox(double factor)
	{
		if (Box is not { } b) return;
		// Scales about the box centre in degrees, so factor 2 doubles both spans; a factor below
		// zero flips the box, which SetBox re-orders.
		double cLat = (b.South + b.North) / 2, cLon = (b.West + b.East) / 2;
		SetBox(cLat - (cLat - b.South) * factor, cLon - (cLon - b.West) * factor, cLat + (b.North - cLat) * factor, cLon + (b.East - cLon) * factor);
	}

	public void CenterOnBox()
	{
		if (Box is not { } b) return;
		SetView((b.South + b.North) / 2, (b.West + b.East) / 2, Zoom);
	}

	// ------------------------------------------------------------------
	// Input (mouse here; the stick is read in _Process)
	// ------------------------------------------------------------------

	private Drag _drag;
	/// <summary>
	/// Corner handles set two flags, edge midpoints one; only flagged edges follow the mouse.
	/// </summary>
	private bool _dragW, _dragE, _dragS, _dragN;
	private (double Lat, double Lon) _anchor;
	private Vector2 _mouse;

	/// <summary>Which handle is under the point, as a set of edge flags.</summary>
	private (bool W, bool E, bool N, bool S)? HandleAt(Vector2 p)
	{
		if (Box is not { } b) return null;
		var tl = ToScreen(b.North, b.West);
		var br = ToScreen(b.South, b.East);
		// The hit margin is twice the drawn handle half-size, making handles easier to grab than
		// they look.
		float g = 12 * _s;
		float mx = (tl.X + br.X) / 2, my = (tl.Y + br.Y) / 2;
		(float X, float Y, bool W, bool E, bool S, bool N)[] spots =
		{
			(tl.X, tl.Y, true, false, false, true), (br.X, tl.Y, false, true, false, true),
			(tl.X, br.Y, true, false, true, false), (br.X, br.Y, false, true, true, false),
			(mx, tl.Y, false, false, false, true), (mx, br.Y, false, false, true, false),
			(tl.X, my, true, false, false, false), (br.X, my, false, true, false, false),
		};
		foreach (var s in spots)
			if (Math.Abs(p.X - s.X) <= g && Math.Abs(p.Y - s.Y) <= g)
				return (s.W, s.E, s.N, s.S);
		return null;
	}

	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseButton mb && mb.Pressed)
		{
			GrabFocus();
			if (mb.ButtonIndex == MouseButton.WheelUp) ZoomBy(1, mb.Position);
			else if (mb.ButtonIndex == MouseButton.WheelDown) ZoomBy(-1, mb.Position);
			else if (mb.ButtonIndex == MouseButton.Left)
			{
				var h = HandleAt(mb.Position);
				// A handle wins over drawing and panning, so an existing box can be resized in
				// draw mode.
				if (h is { } hh) { _drag = Drag.Resize; _dragW = hh.W; _dragE = hh.E; _dragN = hh.N; _dragS = hh.S; }
				else if (DrawMode) { _drag = Drag.Draw; _anchor = FromScreen(mb.Position); }
				else _drag = Drag.Pan;
				_mouse = mb.Position;
				AcceptEvent();
			}
		}
		else if (e is InputEventMouseButton up && up.ButtonIndex == MouseButton.Left)
		{
			// Re-setting the box on release recomputes its check from the final corners.
			if (_drag == Drag.Resize && Box is { } b) SetBox(b.South, b.West, b.North, b.East);
			_drag = Drag.None;
		}
		else if (e is InputEventMouseMotion mm)
		{
			var p = mm.Position;
			if (_drag == Drag.Pan) { PanBy(p - _mouse); _mouse = p; AcceptEvent(); }
			else if (_drag == Drag.Draw)
			{
				var (lat, lon) = FromScreen(p);
				SetBox(_anchor.Lat, _anchor.Lon, lat, lon);
				AcceptEvent();
			}
			else if (_drag == Drag.Resize && Box is { } b)
			{
				var (lat, lon) = FromScreen(p);
				SetBox(_dragS ? lat : b.South, _dragW ? lon : b.West, _dragN ? lat : b.North, _dragE ? lon : b.East);
				AcceptEvent();
			}
		}
	}

	// ------------------------------------------------------------------
	// Tiles
	// ------------------------------------------------------------------

	private IEnumerable<(int Col, int X, int Y)> Visible()
	{
		var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
		double hx = Size.X / 2f / _ts, hy = Size.Y / 2f / _ts;
		int n = 1 << Zoom;
		// Rows are clamped to the map because latitude does not wrap; columns are not, so the map
		// repeats sideways.
		for (int y = Math.Max(0, (int)Math.Floor(cy - hy)); y <= Math.Min(n - 1, (int)Math.Floor(cy + hy)); y++)
			for (int x = (int)Math.Floor(cx - hx); x <= (int)Math.Floor(cx + hx); x++)
				yield return (x, (x % n + n) % n, y);
	}

	private Tile Want((int Z, int X, int Y) key)
	{
		if (!_tiles.TryGetValue(key, out var t)) _tiles[key] = t = new Tile();
		t.Used = Godot.Engine.GetProcessFrames();
		return t;
	}

	private string PathOf((int Z, int X, int Y) k) =>
		Path.Combine(CacheDir, GeoServices.TileCachePath(TileTemplate, k.Z, k.X, k.Y));

	private void LoadFromDisk((int Z, int X, int Y) k, Tile t)
	{
		// Marked loaded before any early return so a missing or broken file is not read again
		// every frame.
		t.Loaded = true;
		string path = PathOf(k);
		try
		{
			if (!File.Exists(path)) { Enqueue(k, t); return; }
			var img = new Image();
			// A file that is not valid PNG is treated like a missing one and downloaded again.
			if (img.LoadPngFromBuffer(File.ReadAllBytes(path)) != Error.Ok) { Enqueue(k, t); return; }
			t.Tex = ImageTexture.CreateFromImage(img);
			// An old copy is shown at once and asked for again in the background.
			if (!GeoServices.TileFresh(File.GetLastWriteTimeUtc(path), DateTime.UtcNow))
			{
				t.Stale = true;
				Enqueue(k, t);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Enqueue(k, t); }
	}

	private void Enqueue((int Z, int X, int Y) k, Tile t)
	{
		// A tile is never queued twice, nor before its retry time has passed.
		if (t.Queued || Now < t.RetryAt) return;
		t.Queued = true;
		_queue.Add(k);
	}

	public override void _Process(double delta)
	{
		if (!IsVisibleInTree()) return;
		var vis = Visible().ToList();
		var visSet = vis.Select(v => (Zoom, v.X, v.Y)).ToHashSet();
		// Disk first and within a budget, so the work is proportional to what is on
		// screen, not to everything ever seen.
		int disk = 0;
		foreach (var v in vis)
		{
			var k = (Zoom, v.X, v.Y);
			var t = Want(k);
			// At most eight disk reads per frame; the rest wait for a later frame, and continue
			// keeps a just-loaded tile out of the retry check below.
			if (!t.Loaded && disk < 8) { disk++; LoadFromDisk(k, t); continue; }
			// A tile that once failed on the network is retried when it is wanted again.
			if (t.Loaded && t.Tex == null && !t.Queued && Now >= t.RetryAt) Enqueue(k, t);
		}
		// A queued tile that has left the screen is dropped from the queue so a spin
		// cannot leave the server two screens behind the eye.
		_queue.RemoveAll(k =>
		{
			bool w = !visSet.Contains(k);
			if (w && _tiles.TryGetValue(k, out var t)) t.Queued = false;
			return w;
		});
		for (int slot = 0; slot < _http.Length; slot++)
		{
			// An in-flight tile the player has turned away from is dropped, too.
			if (_busy[slot] is { } b && !visSet.Contains(b))
			{
				_http[slot].CancelRequest();
				if (_tiles.TryGetValue(b, out var t)) t.Queued = false;
				_busy[slot] = null;
			}
		}
		if (Now >= _backoffUntil)
		{
			// Nearest the centre first, so what the player is looking at arrives first.
			var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
			for (int slot = 0; slot < _http.Length && _queue.Count > 0; slot++)
			{
				if (_busy[slot] != null) continue;
				// Distance is taken from each tile's middle, hence the half added to its corner.
				var next = _queue.OrderBy(q => Math.Abs(q.X + .5 - cx) + Math.Abs(q.Y + .5 - cy)).First();
				_queue.Remove(next);
				string url = GeoServices.TileUrl(TileTemplate, next.Z, next.X, next.Y);
				if (_http[slot].Request(url, new[] { "User-Agent: " + UserAgent, "Accept: image/png" }) == Error.Ok)
					_busy[slot] = next;
				else Fail(next, false);
			}
		}
		// Eviction runs only past 600 entries so the sort is not paid every frame.
		if (_tiles.Count > 600)
		{
			ulong now = Godot.Engine.GetProcessFrames();
			// Only tiles unused for over 120 frames and not queued are evicted, oldest first,
			// trimming toward 400; if too few qualify the cache stays above 600.
			foreach (var k in _tiles.Where(p => now - p.Value.Used > 120 && !p.Value.Queued)
				.OrderBy(p => p.Value.Used).Take(_tiles.Count - 400).Select(p => p.Key).ToList()) _tiles.Remove(k);
		}
		// The left stick pans like the mouse does.
		if (HasFocus() || Input.GetConnectedJoypads().Count > 0)
		{
			var stick = new Vector2(Input.GetJoyAxis(0, JoyAxis.LeftX), Input.GetJoyAxis(0, JoyAxis.LeftY));
			if (stick.Length() > 0.3f && IsVisibleInTree() && Input.GetConnectedJoypads().Count > 0)
				PanBy(-stick * (float)delta * 500f * _s);
		}
		QueueRedraw();
	}

	private void OnTile(int slot, HttpRequest.Result result, int code, byte[] body)
	{
		// A cancelled slot has already been cleared, so a late completion for it is ignored here.
		if (_busy[slot] is not { } k) return;
		_busy[slot] = null;
		// The tile may have been evicted while its download ran; the body is then dropped.
		if (!_tiles.TryGetValue(k, out var t)) return;
		t.Queued = false;
		if (result == HttpRequest.Result.Success && code == 200)
		{
			var img = new Image();
			if (img.LoadPngFromBuffer(body) == Error.Ok)
			{
				t.Tex = ImageTexture.CreateFromImage(img);
				t.Stale = false;
				// Any success resets the counter, so the warning needs four failures with no
				// success between them.
				_failures = 0;
				// A write failure costs the next run its own copy and nothing else.
				try
				{
					string path = PathOf(k);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					File.WriteAllBytes(path, body);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				return;
			}
		}
		// These codes mean the server is refusing or overloaded; other failures only delay that
		// one tile.
		bool backoff = code is 403 or 429 or 503 or 509;
		Fail(k, backoff);
	}

	private void Fail((int Z, int X, int Y) k, bool backoff)
	{
		_failures++;
		// RetryAt keeps the tile out of the queue until TileRetryAfter has passed, even if it
		// stays on screen.
		if (_tiles.TryGetValue(k, out var t)) { t.Queued = false; t.RetryAt = Now + GeoServices.TileRetryAfter.TotalSeconds; }
		// A refusal from the server pauses all requests for a minute.
		if (backoff) _backoffUntil = Now + 60;
	}

	// ------------------------------------------------------------------
	// Drawing
	// ------------------------------------------------------------------

	public override void _Draw()
	{
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.08f, 0.07f, 0.06f), true);
		var (cx, cy) = Slippy.ToTile(CenterLat, CenterLon, Zoom);
		var f = HudStyle.Bold;
		foreach (var v in Visible())
		{
			var at = Size / 2f + new Vector2((float)((v.Col - cx) * _ts), (float)((v.Y - cy) * _ts));
			// One pixel of overlap and a floored origin hide the hairline seams fractional
			// positions would leave between tiles.
			var r = new Rect2(at.Floor(), new Vector2(_ts + 1, _ts + 1));
			// The exact picture first, then the nearest one we have at a coarser zoom,
			// stretched and clipped to the quadrant it covers: every view has pictures
			// straight away and the crisp ones replace them tile by tile.
			if (_tiles.TryGetValue((Zoom, v.X, v.Y), out var exact) && exact.Tex is not null)
				DrawTextureRect(exact.Tex, r, false);
			else
			{
				bool got = false;
				for (int up = 1; up <= 4 && Zoom - up >= 0 && !got; up++)
					if (_tiles.TryGetValue((Zoom - up, v.X >> up, v.Y >> up), out var coarse) && coarse.Tex is not null)
					{
						// Source rectangles are in texture pixels, which stay 256 per tile
						// whatever _ts is on screen.
						float side = 256f / (1 << up);
						// The tile's position inside its ancestor is its low bits: at up = 2 the
						// ancestor spans 4x4 children, each 64 source pixels, so child X = 13
						// takes columns 64 to 128 (13 & 3 = 1).
						var src = new Rect2((v.X & ((1 << up) - 1)) * side, (v.Y & ((1 << up) - 1)) * side, side, side);
						DrawTextureRectRegion(coarse.Tex, r, src);
						got = true;
					}
				// Neither: a quiet square, which is honest about the map being absent.
				if (!got) DrawRect(r, new Color(0.13f, 0.11f, 0.09f), true);
			}
		}
		DrawBox();
		// The tile licence asks for attribution on the map itself.
		string credit = "© OpenStreetMap contributors";
		var c0 = f.GetStringSize(credit, HorizontalAlignment.Left, -1, (int)(13 * _s));
		var cp = new Vector2(Size.X - c0.X - 12 * _s, Size.Y - 8 * _s);
		DrawRect(new Rect2(cp.X - 6 * _s, cp.Y - c0.Y, c0.X + 12 * _s, c0.Y + 6 * _s), new Color(1, 1, 1, 0.78f), true);
		DrawString(f, cp, credit, fontSize: (int)(13 * _s), modulate: new Color(0.1f, 0.1f, 0.1f));
		if (_failures >= 4)
		{
			string warn = Now < _backoffUntil
				? "The tile server asked us to slow down; waiting a minute"
				: "Map tiles are not arriving (offline?)";
			DrawString(f, new Vector2(12 * _s, Size.Y - 10 * _s), warn, fontSize: (int)(13 * _s), modulate: HudStyle.Danger);
		}
	}

	private void DrawBox()
	{
		if (Box is not { } b) return;
		var tl = ToScreen(b.North, b.West);
		var br = ToScreen(b.South, b.East);
		var r = new Rect2(tl, br - tl).Abs();
		// Amber when the area is allowed, red otherwise, including when no check exists.
		var c = Check?.Fits == true ? HudStyle.Amber : HudStyle.Danger;
		DrawRect(r, new Color(c, 0.16f), true);
		DrawRect(r, c, false, Math.Max(2, 2 * _s));
		float hsize = 6 * _s;
		float mx = r.Position.X + r.Size.X / 2, my = r.Position.Y + r.Size.Y / 2;
		foreach (var h in new[] { r.Position, new Vector2(r.End.X, r.Position.Y), new Vector2(r.Position.X, r.End.Y), r.End,
						  new Vector2(mx, r.Position.Y), new Vector2(mx, r.End.Y), new Vector2(r.Position.X, my), new Vector2(r.End.X, my) })
		{
			DrawRect(new Rect2(h - new Vector2(hsize, hsize), new Vector2(hsize * 2, hsize * 2)), HudStyle.Ink, true);
			DrawRect(new Rect2(h - new Vector2(hsize, hsize), new Vector2(hsize * 2, hsize * 2)), c, false, Math.Max(2, 2 * _s));
		}
		if (Check is { WidthKm: > 0 } a)
		{
			// Invariant culture keeps the decimal point the same in every locale.
			string txt = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{a.WidthKm:0.0} x {a.HeightKm:0.0} km");
			int fs = (int)(15 * _s);
			var f = HudStyle.Bold;
			var sz = f.GetStringSize(txt, HorizontalAlignment.Left, -1, fs);
			// The label sits above the box but is held inside the view; Max(4, …) keeps the clamp
			// valid when the text is wider than the view.
			var at = new Vector2(Math.Clamp(mx - sz.X / 2, 4, Math.Max(4, Size.X - sz.X - 4)), Math.Max(sz.Y + 4, r.Position.Y - 12 * _s));
			DrawRect(new Rect2(at.X - 5 * _s, at.Y - sz.Y, sz.X + 10 * _s, sz.Y + 6 * _s), new Color(HudStyle.Ink, 0.85f), true);
			DrawString(f, at, txt, fontSize: fs, modulate: c);
		}
	}
}
