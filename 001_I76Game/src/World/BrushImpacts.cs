using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using I76.Formats.Vegetation;
using ParticleFlags = Godot.ParticleProcessMaterial.ParticleFlags;

namespace I76.Game.World;

/// <summary>
/// Foliage disturbances. Cars, rounds, blasts and fires write a shared field
/// (lay, push direction, scorch) that the vegetation shader reads through
/// global shader parameters; alongside it this node spawns the leaf, straw
/// and twig bursts, and the smoke, flames and light of burning plants.
/// </summary>
public partial class BrushImpacts : Node3D
{
	public static bool Enabled { get; set; } = true;
	private static readonly bool Debug = System.Environment.GetEnvironmentVariable("I76_BRUSH_DEBUG") == "1";
	/// <summary>multiplies the colour of leaves and twigs</summary>
	public Color Tint { get; set; } = Colors.White;
	public required VegetationNode Veg { get; init; }

	private static BrushImpacts _current;

	private readonly BrushField _field = new();
	private readonly byte[] _bytes = new byte[BrushField.Size * BrushField.Size * 4];
	private readonly List<PlantSpot> _near = [];
	private readonly List<(GpuParticles3D node, double die)> _bursts = [];
	private readonly Dictionary<ulong, (Vector3 at, double moved)> _cars = new();
	private readonly RandomNumberGenerator _rng = new();
	private readonly List<Fire> _fires = [];
	private const int MaxBursts = 40, BurstsPerFrame = 4, MaxFires = 6, MaxFlaming = 3;

	/// <summary>a burning plant: a smoke column over it for its 7-13 s life, and on some fires a flame emitter and light that burn for 3-6 s of it</summary>
	private sealed class Fire
	{
		public Vector3 At; public float Radius, Height; public double Start, Life, FlameFrom, FlameTo;
		public GpuParticles3D Smoke, Flames;
		public OmniLight3D Light;
		/// <summary>going out: no more emission, the nodes freed a few seconds later</summary>
		public bool Ending;
	}

	private Image _img;
	private ImageTexture _tex;
	private bool _on;
	private double _t;
	private float _dt;
	private Vector3 _o;

	// debug counters, logged while I76_BRUSH_DEBUG=1
	private int _frame, _rounds, _blasts;
	private long _ticks;
	private int _burstsThisFrame;

	// material/mesh sets built once, duplicated as the spawned nodes'
	private ParticleProcessMaterial _leafProc, _strawProc, _twigProc, _smokeProc, _flameProc;
	private QuadMesh _leafMesh, _smokeMesh, _flameMesh;
	private BoxMesh _twigMesh;
	private ShaderMaterial _leafMat;

	public override void _Ready()
	{
		_img = Image.CreateEmpty(BrushField.Size, BrushField.Size, false, Image.Format.Rgba8);
		_tex = ImageTexture.CreateFromImage(_img);
		RenderingServer.GlobalShaderParameterSet("i76_veg_field", _tex);
		RenderingServer.GlobalShaderParameterSet("i76_veg_field_rect", Vector4.Zero);
		_current = this;
		MakeLook();
	}

	public override void _ExitTree()
	{
		if (_current == this)
			_current = null;
		RenderingServer.GlobalShaderParameterSet("i76_veg_field_rect", Vector4.Zero);
	}

	// ----- static entry points, no-ops while no instance is in the tree -----

	public static void Round(Vector3 hit, Vector3 dir, bool heavy) { _current?.OnRound(hit, dir, heavy); }
	public static void Blast(Vector3 at, float size, float fire) { _current?.OnBlast(at, size, fire); }
	/// <summary>flame or hot metal: a chance per second of setting a plant near it alight</summary>
	public static void Heat(Vector3 at, float radius, float perSecond) { _current?.OnHeat(at, radius, perSecond); }

	// ------------------------------------------------------------- bullets

	private void OnRound(Vector3 hit, Vector3 dir, bool heavy)
	{
		if (!_on) return;
		Veg.PlantsNear(hit, 0.5f, _near, 16);
		// the nearest plant whose height span contains the hit
		PlantSpot? plant = null;
		float best = float.MaxValue;
		foreach (var s in _near)
		{
			Vector3 at = G(s.Root);
			// A hit counts for a plant when it lies from 1.5 m below its root up to 0.4 m above
			// its top. The distance is to the plant's edge, so it goes negative inside a wide
			// plant.
			if (hit.Y > at.Y + s.Height + 0.4f || hit.Y < at.Y - 1.5f) continue;
			float d = new Vector2(hit.X - at.X, hit.Z - at.Z).Length() - s.Radius;
			if (d < best) { best = d; plant = s; }
		}
		if (plant is not {} p) return;
		_rounds++;
		Vector3 c = G(p.Root);
		if (Debug)
		{
			Vector3 lc = Veg.ToLocal(c);
			GD.Print($"brush: round into a plant at {lc.X:0.0},{lc.Y:0.0},{-lc.Z:0.0} (game)");
		}
		System.Numerics.Vector2 flat = new(dir.X, dir.Z);
		// The stamp radius is at least 0.8 m so small plants still show the hit. A zero horizontal
		// direction, as for a shot straight down, stamps with no push direction.
		_field.Stamp(c.X - _o.X, c.Z - _o.Z, Mathf.Max(p.Radius, 0.8f), 0, heavy ? 1f : 0.75f, 0,
			flat.LengthSquared() > 0.0001f ? System.Numerics.Vector2.Normalize(flat) : null, 0);
		// leaves go up and back along the round's path, from just above the hit
		Vector3 up = (-dir.Normalized() * 0.6f + Vector3.Up).Normalized();
		// The burst starts at least 0.2 m above the plant root, so leaves do not spawn below
		// ground from a low hit.
		Vector3 at2 = new(hit.X, Mathf.Max(hit.Y, c.Y + 0.1f) + 0.1f, hit.Z);
		Leaves(at2, up, p.Ground, heavy ? 18 : 12, 0.3f, heavy ? 4 : 2);
	}

	// ------------------------------------------------------------- blast

	private void OnBlast(Vector3 at, float size, float fire)
	{
		if (!_on) return;
		_blasts++;
		// For example, a size of 3 gives 6.6 m, and every size maps into 4 to 16 m.
		float radius = Mathf.Clamp(size * 2.2f, 4f, 16f);
		_field.Stamp(at.X - _o.X, at.Z - _o.Z, radius, 0.75f, 1f, fire > 0.5f ? 0.5f : 0.25f);
		Veg.PlantsNear(at, radius, _near, 48);
		// Sorting by distance makes the five bursts below go to the plants nearest the blast.
		_near.Sort((a, b) =>
		{
			Vector3 ga = G(a.Root), gb = G(b.Root);
			return ga.DistanceSquaredTo(at).CompareTo(gb.DistanceSquaredTo(at));
		});
		int shown = 0;
		foreach (var p in _near)
		{
			if (p.Ground && p.Height < 0.3f) continue; // low ground cover gets no burst
			Vector3 c = G(p.Root);
			Vector3 dir = new Vector3(c.X - at.X, 0, c.Z - at.Z);
			dir = dir.LengthSquared() > 0.0001f ? dir.Normalized() : Vector3.Zero;
			Leaves(c + Vector3.Up * p.Height * 0.6f, (dir * 1.2f + Vector3.Up).Normalized(),
				p.Ground, 12, Mathf.Min(p.Radius * 0.6f, 0.8f), 3, force: true);
			if (++shown == 5) break;
		}
		// a fiery blast gets two chances at setting a plant near it alight
		if (fire > 0.5f)
			for (int k = 0; k < 2; k++)
				if (_rng.Randf() < 0.5f) Ignite(at, radius * 0.5f, 0.6f);
	}

	// --------------------------------------------------------------- heat

	private void OnHeat(Vector3 at, float radius, float perSecond)
	{
		// The chance per frame is perSecond × dt, so the rate does not depend on frame rate while
		// that product stays below 1. With a zero dt nothing ignites.
		if (!_on || _rng.Randf() >= perSecond * _dt) return;
		Ignite(at, radius, 0.35f);
	}

	// ------------------------------------------------------------ process

	public override void _Process(double delta)
	{
		_dt = (float)delta;
		_t += delta;
		_burstsThisFrame = 0;
		// idle while disabled, hidden or without a camera: clear the field and the fires once on the change
		bool working = Enabled && Veg.Visible && Veg.IsVisibleInTree() && GetViewport()?.GetCamera3D() != null;
		if (!working)
		{
			if (_on)
			{
				_field.Clear();
				RenderingServer.GlobalShaderParameterSet("i76_veg_field_rect", Vector4.Zero);
				foreach (var fr in _fires) End(fr, now: true);
				_fires.Clear(); _cars.Clear();
			}
			_on = false;
			Expire();
			return;
		}
		_on = true;
		long ms = Debug ? Stopwatch.GetTimestamp() : 0;
		_o = Veg.GlobalPosition;
		Vector3 cam = GetViewport().GetCamera3D().GlobalPosition;
		// The field is kept centred on the camera in coordinates relative to the vegetation node.
		// Every stamp subtracts _o for the same reason, so it must be set before Cars and Fires
		// run.
		_field.Follow(cam.X - _o.X, cam.Z - _o.Z);
		Cars();
		Fires();
		_field.Decay(_dt);
		if (_field.Dirty)
		{
			// The image is re-uploaded only when the field has changed. The rect is still set
			// every frame because Follow or _o may have moved it.
			_field.Encode(_bytes);
			_img.SetData(BrushField.Size, BrushField.Size, false, Image.Format.Rgba8, _bytes);
			_tex.Update(_img);
		}
		RenderingServer.GlobalShaderParameterSet("i76_veg_field_rect",
			new Vector4(_field.MinX + _o.X, _field.MinZ + _o.Z, 1f / 192f, 1));
		Expire();
		if (Debug) _ticks += Stopwatch.GetTimestamp() - ms;
		if (Debug && ++_frame % 30 == 0)
		{
			int scorched = _bytes.Where((b, k) => k % 4 == 2 && b > 0).Count();
			int lay = _bytes.Where((b, k) => k % 4 == 0 && b > 0).Count();
			GD.Print($"brush: scorch bytes {scorched}, lay bytes {lay}, "
				+ $"car {(CabClip.Count > 0 ? CabClip.Positions[0] : default)} way {(CabClip.Count > 0 ? _field.Direction(CabClip.Positions[0].X - _o.X, CabClip.Positions[0].Z - _o.Z) : default)}; "
				+ $"{_ticks * 1e6 / Stopwatch.Frequency / _frame:0} us a frame, "
				+ $"{_field.Active} cells disturbed, {_bursts.Count} bursts, {_fires.Count} fires "
				+ $"({_fires.Count(f => f.Flames != null && f.Flames.Emitting)} burning), "
				+ $"{_rounds} rounds into plants, {_blasts} blasts");
		}
	}

	private void Expire()
	{
		for (int k = _bursts.Count - 1; k >= 0; k--)
			if (_t >= _bursts[k].die) { _bursts[k].node.QueueFree(); _bursts.RemoveAt(k); }
	}

	// ------------------------------------------------------------- cars

	private void Cars()
	{
		for (int k = 0; k < CabClip.Count; k++)
		{
			Vector3 at = CabClip.Positions[k];
			ulong id = CabClip.Ids[k];
			if (!_cars.TryGetValue(id, out var prev))
			{
				// A car's first sighting only records where it is, so nothing is stamped between
				// the origin and its spawn point. Moved starts at 0, so its first burst can come
				// as soon as it drives.
				_cars[id] = (at, 0); // no jump from the position it arrived at, and no trail release first frame
				continue;
			}
			Vector3 step = at - prev.at;
			step.Y = 0;
			float d = step.Length();
			// The position is stored before any skip below, so the next frame measures its step
			// from here even when this frame is skipped.
			_cars[id] = (at, prev.moved);
			// standing still, or a jump too far to be driven
			if (_dt <= 0 || d < 1.2f * _dt || d > 60f * _dt) continue;
			// only a car near the ground disturbs the brush
			float? g = Veg.GroundY(at);
			if (g == null || at.Y - g.Value > 2.2f) continue;
			System.Numerics.Vector2 dir = new(step.X, step.Z);
			dir /= d;
			// at speed, at most every 0.2 s: a burst from the first standing plant near the car that is not laid yet
			if (d / _dt > 4 && _t - prev.moved > 0.2)
			{
				Veg.PlantsNear(at, 1.2f, _near, 8);
				foreach (var p in _near)
				{
					Vector3 pc = G(p.Root);
					if (p.Height < 0.5f || _field.Lay(pc.X - _o.X, pc.Z - _o.Z) > 0.5f) continue;
					Vector3 right = new(dir.X, 0, dir.Y);
					Leaves(pc + Vector3.Up * p.Height * 0.5f, (right * 0.8f + Vector3.Up).Normalized(),
						p.Ground, 10, Mathf.Min(p.Radius * 0.5f, 0.6f), 2);
					_cars[id] = (at, _t);
					break;
				}
			}
			// lay the field along the move in the direction of travel, a stamp every 0.75 m so no gap opens between frames
			int parts = Math.Max(1, (int)MathF.Ceiling(d / 0.75f));
			for (int v = 1; v <= parts; v++)
			{
				Vector3 at1 = prev.at + step * (v / (float)parts);
				_field.Stamp(at1.X - _o.X, at1.Z - _o.Z, 1.9f, 1f, 0.4f, 0, dir, 0.8f);
			}
		}
		// Ids that drop out of CabClip are never removed one by one. Clearing the whole map above
		// 32 entries bounds its size, and every tracked car then starts over as newly seen.
		if (_cars.Count > 32) _cars.Clear();
	}

	// -------------------------------------------------------------- fires

	private void Ignite(Vector3 at, float radius, float flameChance)
	{
		if (_fires.Count >= MaxFires) return;
		Veg.PlantsNear(at, radius, _near, 24);
		PlantSpot? plant = null;
		float best = float.MaxValue;
		foreach (var s in _near)
		{
			if (!s.Burns || s.Height < 0.25f) continue; // only burnable plants with some height
			Vector3 c = G(s.Root);
			if (_field.Scorch(c.X - _o.X, c.Z - _o.Z) > 0.6f) continue; // already burnt
			if (_fires.Any(f => f.At.DistanceSquaredTo(c) < 1f)) continue;
			float d = c.DistanceSquaredTo(at);
			if (d < best) { best = d; plant = s; }
		}
		if (plant is not {} p) return;
		var fire = new Fire
		{
			At = G(p.Root), Radius = Mathf.Min(p.Radius, 1.5f), Height = Mathf.Min(p.Height, 2.5f),
			Start = _t, Life = _rng.RandfRange(7f, 13f),
		};
		// only a few fires flame at once
		bool flameable = _fires.Count(f => f.Flames != null) < MaxFlaming && _rng.Randf() < flameChance;
		if (flameable)
		{
			fire.FlameFrom = _rng.RandfRange(0.3f, 1.2f);
			fire.FlameTo = fire.FlameFrom + _rng.RandfRange(3f, 6f);
		}
		fire.Smoke = Emitter(_smokeProc, _smokeMesh, 26, 3.2, fire.At + Vector3.Up * fire.Height * 0.5f, fire.Radius * 0.6f);
		if (flameable)
		{
			fire.Flames = Emitter(_flameProc, _flameMesh, 48, 0.7, fire.At + Vector3.Up * fire.Height * 0.35f, fire.Radius * 0.7f);
			// Flames start off and are switched on by Fires once the age reaches FlameFrom.
			fire.Flames.Emitting = false;
			fire.Light = new OmniLight3D { LightColor = new Color(1f, 0.55f, 0.22f), LightEnergy = 0, OmniRange = 7, ShadowEnabled = false };
			AddChild(fire.Light);
			fire.Light.GlobalPosition = fire.At + Vector3.Up * (fire.Height * 0.6f + 0.3f);
		}
		_fires.Add(fire);
	}

	private GpuParticles3D Emitter(ParticleProcessMaterial proc, Mesh mesh, int amount, double life, Vector3 at, float radius)
	{
		// The material is duplicated so that setting the emission radius per fire does not change
		// the shared smoke or flame template.
		var m = (ParticleProcessMaterial)proc.Duplicate();
		// The radius is at least 0.3 m, so tiny plants still give a visible column.
		m.EmissionSphereRadius = Mathf.Max(radius, 0.3f);
		var g = new GpuParticles3D
		{
			ProcessMaterial = m, DrawPass1 = mesh, Amount = amount, Lifetime = life, LocalCoords = false,
			VisibilityAabb = new Aabb(new Vector3(-6, -2, -6), new Vector3(12, 14, 12)), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(g);
		g.GlobalPosition = at;
		g.Emitting = true;
		return g;
	}

	private void Fires()
	{
		for (int k = _fires.Count - 1; k >= 0; k--)
		{
			var fr = _fires[k];
			// the fire's ground spot follows its smoke emitter
			fr.At = fr.Smoke.GlobalPosition - Vector3.Up * fr.Height * 0.5f;
			double age = _t - fr.Start;
			// The nodes are freed 3.5 s after the fire's life ends, so smoke already emitted can
			// rise and fade before the emitter goes. The fire leaves the list at the same time.
			if (age >= fr.Life + 3.5) { End(fr, now: true); _fires.RemoveAt(k); continue; }
			// Ending is set on the first pass past Life, so emission is stopped only once rather
			// than every frame.
			if (age >= fr.Life && !fr.Ending) End(fr, now: false);
			bool burning = fr.Flames != null && age >= fr.FlameFrom && age < fr.FlameTo;
			if (fr.Flames != null && fr.Flames.Emitting != burning) fr.Flames.Emitting = burning;
			if (fr.Light != null)
			{
				// Light energy ramps up over the first 0.5 s of flaming (age minus FlameFrom,
				// times 2) and down over the last 1 s before FlameTo, so the light never pops on
				// or off. For example, 0.25 s into the flames with 4 s left gives 0.5.
				float e = burning ? Mathf.Clamp((float)(age - fr.FlameFrom) * 2, 0, 1) * Mathf.Clamp((float)(fr.FlameTo - age), 0, 1) : 0;
				// Two sines at different rates make the flicker, and k offsets each fire's phase.
				// The factor stays between 0.5 and 1, so the peak energy is 1.8.
				fr.Light.LightEnergy = e * 1.8f * (0.75f + 0.25f * MathF.Sin((float)_t * 23.0f + k) * MathF.Sin((float)_t * 7.0f));
			}
			// scorch under the fire, growing with its age and stronger while it flames; flames spread to plants nearby
			float heat = burning ? Mathf.Clamp((float)(age - fr.FlameFrom) / 2.5f, 0.3f, 1) : Mathf.Clamp((float)age / 6f, 0f, 0.35f);
			_field.Stamp(fr.At.X - _o.X, fr.At.Z - _o.Z, fr.Radius + 0.6f, burning ? 0.35f : 0, 0, heat);
			// With a flame chance of 0, a fire can light new plants only as smoke-only fires, and
			// each one still counts against MaxFires. Plants within 1 m of an existing fire, or
			// already scorched past 0.6, are skipped inside Ignite.
			if (burning) Ignite(fr.At, 2.5f, 0);
		}
	}

	/// <summary>start going out: stop the smoke, flames and light, or with `now` free them at once</summary>
	private void End(Fire f, bool now)
	{
		f.Ending = true;
		if (now)
		{
			f.Smoke.QueueFree();
			f.Flames?.QueueFree();
			f.Light?.QueueFree();
		}
		else
		{
			f.Smoke.Emitting = false;
			if (f.Flames != null) f.Flames.Emitting = false;
			if (f.Light != null) f.Light.LightEnergy = 0;
		}
	}

	// --------------------------------------------------------------- leaves

	/// <summary>a one-shot burst at `at`, aimed `up`; `force` skips the per-frame cap but not the total one</summary>
	private void Leaves(Vector3 at, Vector3 up, bool grass, int count, float spread, int twigs, bool force = false)
	{
		if (!force && _burstsThisFrame >= BurstsPerFrame) return; // per-frame cap
		if (_bursts.Count >= MaxBursts) return;
		_burstsThisFrame++;
		Burst(grass ? _strawProc : _leafProc, _leafMesh, count, 1.5, at + up * spread * 0.3f, up);
		if (twigs > 0 && !grass) Burst(_twigProc, _twigMesh, twigs, 1.2, at, up);
	}

	private void Burst(ParticleProcessMaterial proc, Mesh mesh, int amount, double life, Vector3 at, Vector3 up)
	{
		var g = new GpuParticles3D
		{
			ProcessMaterial = proc, DrawPass1 = mesh, Amount = amount, Lifetime = life, OneShot = true,
			Explosiveness = 0.9f, LocalCoords = false,
			VisibilityAabb = new Aabb(new Vector3(-6, -6, -6), new Vector3(12, 12, 12)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(g);
		// Facing maps the particles' +Y direction onto up, so the template's Up direction and its
		// spread are aimed along up.
		g.GlobalTransform = new Transform3D(Facing(up), at);
		g.Emitting = true;
		// The node is freed 0.2 s after the last particle's lifetime ends.
		_bursts.Add((g, _t + life + 0.2));
	}

	private static Vector3 G(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

	// ------------------------------------------------------------- looks

	private static Basis Facing(Vector3 up)
	{
		Vector3 n = up.LengthSquared() > 1e-6f ? up.Normalized() : Vector3.Up;
		Vector3 f = Mathf.Abs(n.Dot(Vector3.Forward)) < 0.9f
			? n.Cross(Vector3.Forward).Normalized() : n.Cross(Vector3.Right).Normalized();
		return new Basis(f, n, f.Cross(n));
	}

	private static GradientTexture1D Ramp(params (float, Color)[] stops) =>
		new() { Gradient = new Gradient { Offsets = [.. stops.Select(s => s.Item1)], Colors = [.. stops.Select(s => s.Item2)] } };

	private void MakeLook()
	{
		// leaves: a lit, two-sided ellipse, dithered out by the particle's alpha
		const string LEAF = """
shader_type spatial;
render_mode cull_disabled;
uniform vec3 tint = vec3(1.0);
void fragment() {
    vec2 d = UV * 2.0 - 1.0;
    if (d.x * d.x + d.y * d.y * 0.55 > 1.0) discard;
    float n = fract(sin(dot(FRAGCOORD.xy, vec2(12.9898, 78.233))) * 43758.5453);
    if (COLOR.a < n) discard;
    if (!FRONT_FACING) NORMAL = -NORMAL;
    ALBEDO = COLOR.rgb * tint;
    ROUGHNESS = 0.8;
    BACKLIGHT = vec3(0.2);
}
""";
		_leafMat = new ShaderMaterial { Shader = new Shader { Code = LEAF } };
		_leafMat.SetShaderParameter("tint", new Vector3(Tint.R, Tint.G, Tint.B));
		_leafMesh = new QuadMesh { Size = new Vector2(0.14f, 0.09f), Material = _leafMat };
		_twigMesh = new BoxMesh { Size = new Vector3(0.016f, 0.2f, 0.016f), Material = _leafMat };
		var fade = Ramp((0, Colors.White), (0.6f, Colors.White), (1, new Color(1, 1, 1, 0)));

		_leafProc = Amv(1.5f, 4.5f, 4, [
			(0, new Color(0.30f, 0.34f, 0.16f)), (0.35f, new Color(0.42f, 0.46f, 0.30f)),
			(0.70f, new Color(0.56f, 0.50f, 0.30f)), (1, new Color(0.40f, 0.30f, 0.18f))], align: false, fade);
		_strawProc = Amv(1.2f, 3.5f, 4.5f, [
			(0, new Color(0.72f, 0.64f, 0.42f)), (0.5f, new Color(0.58f, 0.52f, 0.34f)),
			(1, new Color(0.46f, 0.47f, 0.32f))], align: false, fade);
		_twigProc = Amv(2f, 5f, 9, [
			(0, new Color(0.30f, 0.22f, 0.15f)), (1, new Color(0.45f, 0.38f, 0.30f))], align: true, fade);

		// smoke: unshaded soft billboard quads that rise, drift and grow
		var softTex = new GradientTexture2D
		{
			Gradient = new Gradient { Offsets = [0, 0.55f, 1], Colors = [new Color(1, 1, 1), new Color(1, 1, 1, 0.45f), new Color(1, 1, 1, 0)] },
			Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 0.5f), Width = 64, Height = 64,
		};
		const string SMOKE = """
shader_type spatial;
render_mode unshaded, blend_mix, cull_disabled, depth_draw_never, shadows_disabled;
uniform sampler2D soft : filter_linear;
void vertex() {
    mat4 m = mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
    float s = length(MODEL_MATRIX[0].xyz);
    MODELVIEW_MATRIX = VIEW_MATRIX * m * mat4(vec4(s, 0, 0, 0), vec4(0, s, 0, 0), vec4(0, 0, s, 0), vec4(0, 0, 0, 1));
}
void fragment() {
    float a = texture(soft, UV).a * COLOR.a;
    ALBEDO = COLOR.rgb;
    ALPHA = a;
}
""";
		var soft = new ShaderMaterial { Shader = new Shader { Code = SMOKE } };
		soft.SetShaderParameter("soft", softTex);
		_smokeMesh = new QuadMesh { Size = Vector2.One, Material = soft };
		_smokeProc = new ParticleProcessMaterial
		{
			Direction = Vector3.Up, Spread = 12, InitialVelocityMin = 0.8f, InitialVelocityMax = 1.6f,
			Gravity = new Vector3(0.25f, 0.35f, 0), DampingMin = 0.2f, DampingMax = 0.5f,
			EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 1,
			ScaleMin = 0.9f, ScaleMax = 1.5f, ScaleCurve = new CurveTexture { Curve = Curve([(0, 0.5f), (1, 2.6f)]) },
			ColorRamp = Ramp((0, new Color(0.26f, 0.25f, 0.24f, 0)), (0.12f, new Color(0.27f, 0.26f, 0.25f, 0.45f)),
				(0.6f, new Color(0.36f, 0.35f, 0.34f, 0.25f)), (1, new Color(0.42f, 0.42f, 0.42f, 0))),
		};

		// flames: additive billboard quads stretched upward
		const string FLAME = """
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled, fog_disabled;
uniform sampler2D soft : filter_linear;
void vertex() {
    mat4 m = mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
    float s = length(MODEL_MATRIX[0].xyz);
    MODELVIEW_MATRIX = VIEW_MATRIX * m * mat4(vec4(s, 0, 0, 0), vec4(0, s * 1.6, 0, 0), vec4(0, 0, s, 0), vec4(0, 0, 0, 1));
}
void fragment() {
    float a = texture(soft, UV).a;
    ALBEDO = COLOR.rgb * a * a * COLOR.a * 2.2;
}
""";
		var flame = new ShaderMaterial { Shader = new Shader { Code = FLAME } };
		flame.SetShaderParameter("soft", softTex);
		_flameMesh = new QuadMesh { Size = Vector2.One * 0.45f, Material = flame };
		_flameProc = new ParticleProcessMaterial
		{
			Direction = Vector3.Up, Spread = 10, InitialVelocityMin = 1.2f, InitialVelocityMax = 2.6f,
			Gravity = new Vector3(0, 1.5f, 0), EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 1,
			ScaleMin = 0.8f, ScaleMax = 1.4f, ScaleCurve = new CurveTexture { Curve = Curve([(0, 1), (1, 0.2f)]) },
			ColorRamp = Ramp((0, new Color(1, 0.85f, 0.45f)), (0.4f, new Color(1, 0.5f, 0.15f, 0.9f)),
				(1, new Color(0.6f, 0.15f, 0.05f, 0))),
		};
	}

	private static Curve Curve(params (float, float)[] pts)
	{
		// MaxValue is raised to 4 so that curve points above 1, such as the 2.6 of the smoke
		// scale, are not clamped.
		var c = new Curve { MaxValue = 4 };
		foreach (var (t, v) in pts) c.AddPoint(new Vector2(t, v));
		return c;
	}

	private static ParticleProcessMaterial Amv(float vmin, float vmax, float gravity, (float, Color)[] palette, bool align, GradientTexture1D fade)
	{
		var m = new ParticleProcessMaterial
		{
			Direction = Vector3.Up, Spread = 60,
			InitialVelocityMin = vmin, InitialVelocityMax = vmax, Gravity = new Vector3(0, -gravity, 0),
			DampingMin = 1.5f, DampingMax = 3.5f,
			EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.35f,
			AngleMin = -180, AngleMax = 180, AngularVelocityMin = -540, AngularVelocityMax = 540,
			ColorInitialRamp = Ramp(palette), ColorRamp = fade,
			ScaleMin = 0.7f, ScaleMax = 1.4f,
		};
		// Twigs are aligned along their velocity, while leaves and straw spin freely about Y.
		m.SetParticleFlag(align ? ParticleFlags.AlignYToVelocity : ParticleFlags.RotateY, true);
		return m;
	}
}
