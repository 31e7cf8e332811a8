using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Imaging;
using I76.Formats.Input;
using I76.Game.Assets;
using I76.Game.Camera;
using I76.Game.Net;
using I76.Game.Sim;
using I76.Game.Shell;
using I76.Game.World;
using I76.Game.Ui;
using I76.Sim.Views;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Boot;

/// The playable scene.
public partial class Main : Node3D, IDevHost {
	/// A copy of the sky's shader on a quad with a huge AABB, so its horizon fade comes out equal
	/// in every direction. Behind everything (render_priority -128).
	void AddSkyFog(ShaderMaterial sky) {
		ShaderMaterial fog = new() {
			Shader = GD.Load<Shader>("res://Shaders/sky_fog.gdshader"),
			RenderPriority = -128,
		};
		// Every uniform is copied from the sky material, which makes the fog's colors and horizon
		// match the sky. The fog band is then set to run from 200 to 560.
		foreach (Variant u in sky.Shader.GetShaderUniformList()) {
			string name = u.AsGodotDictionary()["name"].AsString();
			fog.SetShaderParameter(name, sky.GetShaderParameter(name));
		}
		fog.SetShaderParameter("fog_begin", 200f);
		fog.SetShaderParameter("fog_end", 560f);
		// A new call replaces the earlier fog node rather than stacking a second one.
		_skyFog?.QueueFree();
		_skyFog = new MeshInstance3D {
			Name = "SkyFog",
			Mesh = new QuadMesh { Size = Vector2.One },
			MaterialOverride = fog,
			Visible = false,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f)),
			Layers = (1u << 0) | (1u << 6),
		};
		AddChild(_skyFog);
		// The new node starts hidden; ApplyDrawDistance decides whether it shows.
		ApplyDrawDistance();
	}

	/// Moves the world to a new origin in the game's coordinates: the geometry rides root.Position,
	/// and the 1997 sky's ground horizon is an absolute Y.
	void Rebase(System.Numerics.Vector3 gameOrigin) {
		_origin = gameOrigin;
		// The world root moves opposite to the origin, so game point gameOrigin lands at Godot's
		// zero.
		_worldRoot.Position = -I76.Game.Sim.Coords.ToGodot(gameOrigin);
		_sky1997?.SetShaderParameter("origin_y", gameOrigin.Y);
	}

	void SetupEnvironment() {
		// Two looks. Modern: the procedural sky lights the scene, with SSAO and filmic tone mapping.
		// 1997: every object lit by one flat color, with the card's brightness curve as color correction.
		Godot.Vector3 sun = Coords.ToGodot(GameLight).Normalized();
		_sun = new DirectionalLight3D { Name = "Sun", ShadowEnabled = true, LightEnergy = 1.2f, DirectionalShadowMaxDistance = 800f };
		AddChild(_sun);
		// The up hint flips to Forward when the light runs almost parallel to Right, where Up
		// would make LookAt degenerate.
		_sun.LookAt(-sun, sun.Cross(Vector3.Right).LengthSquared() > 1e-6 ? Vector3.Up : Vector3.Forward);
		Sky modernSky = new() {
			SkyMaterial = new ProceduralSkyMaterial {
				SkyTopColor = new Color(0.32f, 0.47f, 0.72f),
				SkyHorizonColor = new Color(0.78f, 0.72f, 0.62f),
				GroundHorizonColor = new Color(0.6f, 0.55f, 0.48f),
				GroundBottomColor = new Color(0.3f, 0.27f, 0.22f),
			},
		};
		_modernEnv = new Godot.Environment {
			BackgroundMode = Godot.Environment.BGMode.Sky,
			Sky = modernSky,
			AmbientLightSource = Godot.Environment.AmbientSource.Sky,
			AmbientLightEnergy = 0.6f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
			SsaoEnabled = true,
			FogEnabled = false,
		};
		_env1997 = new Godot.Environment {
			BackgroundMode = Godot.Environment.BGMode.Color,
			BackgroundColor = new Color(0.55f, 0.6f, 0.7f),
			AmbientLightSource = Godot.Environment.AmbientSource.Color,
			AmbientLightColor = Godot.Colors.White,
			AmbientLightEnergy = 0.35f,
			TonemapMode = Godot.Environment.ToneMapper.Linear,
			AdjustmentEnabled = true,
			AdjustmentColorCorrection = CardCurve(3),
		};
		_env = new WorldEnvironment { Environment = _modernEnv };
		AddChild(_env);
	}

	/// Instant build: builds, adds, applies. Tests drive this.
	void AddDropShadows() {
		// The steps are drained in one go, which gives a non-staged build in a single call.
		foreach (var _ in AddDropShadowsSteps(false)) { }
	}

	/// One budget's worth per step while staged.
	IEnumerable<object> AddDropShadowsSteps(bool staged) {
		var world = _builder?.World;
		// Without a built world there is nothing to shade, and the enumeration ends empty.
		if (world == null) {
			yield break;
		}
		NightLights nights = null;
		// At night, moonlight and the car lamps are added, and drop shadows follow the moon's
		// per-point light.
		if (!_builder.Light.IsDay) {
			// Moonlight at the light preset's intensity.
			nights = new NightLights {
				Name = "NightLights",
				Cars = () => _sim?.Cars ?? [],
				Ground = (x, z) => _builder.Terrain?.HeightAt(x, z) ?? 0f,
				MoonIntensity = _builder.Light.Intensity,
			};
			AddChild(nights);
			AddChild(new RetroLamps { Name = "RetroLamps", Lamps = CarNode.LitHeadlamps });
		}
		_drops = new DropShadows {
			Staged = staged,
			Name = "DropShadows",
			Ground = (x, z) => _builder?.Terrain?.HeightAt(x, z) ?? 0f,
			Origin = () => _origin,
			Casters = Casters,
			Light = () => _sun?.GlobalBasis.Z ?? new Vector3(0.5f, 1, 0.5f).Normalized(),
			Surface = (x, z, y) => _builder?.HeightAt(x, z) ?? y,
			LightAt = nights == null ? null : nights.ShadowLight,
		};
		AddChild(_drops);
		if (staged) {
			foreach (object step in _drops.ReadySteps()) {
				yield return step;
			}
		}
		UpdateDrops();
	}

	/// Applies the look, the shadow detail and the light preset to the drop shadows.
	void UpdateDrops() {
		if (_drops == null) {
			return;
		}
		// Setting I76_DROP_SHADOWS=0 hides the soft shadows in the modern look only; the 1997 look
		// always shows them.
		bool off = System.Environment.GetEnvironmentVariable("I76_DROP_SHADOWS") == "0";
		_drops.Soft = !_mode1997;
		// I76_DROP_REACH overrides the soft field's reach; unset, it follows the shadow detail.
		_drops.SoftReach = float.TryParse(System.Environment.GetEnvironmentVariable("I76_DROP_REACH"), out float soft)
			 ? soft : (_shadowDetail > 1 ? 500f : 250f);
		_drops.Visible = _mode1997 || (_shadowDetail > 0 && !off);
		_dropsOffMap = !off;
		_sceneryAt = -1;
		_carCastersSeen = -1;
		if (_builder?.Light is { } light) {
			// Strength follows the square root of the clamped light intensity. For example,
			// intensity 0.25 gives 0.9*0.5 = 0.45, and full intensity gives 0.9.
			_drops.Strength = 0.9f * Mathf.Sqrt(Mathf.Clamp(light.Intensity, 0f, 1f));
		}
	}

	/// The scenery items that cast: a group's body and its modern body (ScenerySpawner.Blueprint).
	const int Item1 = 1, Item2 = 2;

	/// The scenery in the look on show; one spawner wears both looks.
	ScenerySpawner _scenery => _mode1997 ? null : _builder?.Scenery;
	ScenerySpawner _scenery1997 => _mode1997 ? _builder?.Scenery : null;

	IEnumerable<(Mesh mesh, Transform3D xform, bool highCorners)> Casters() {
		double now = Time.GetTicksMsec() / 1000.0;
		// The scenery caster list is rebuilt at most once a second. UpdateDrops sets _sceneryAt to
		// -1, which forces a rebuild on the next call.
		if (now - _sceneryAt > 1.0 && _builder?.Scenery is { } sc) {
			_sceneryAt = now;
			_sceneryCasters = new();
			// The scenery's shape per slot: only ground-level poses cast.
			void fromSlot(ScenerySpawner.Slot slot) {
				// Only the Item1 and Item2 blueprints cast. Any pose whose vertices rise above
				// zero, or sink below the spawner's maximum lift, is left out, and so is a forest
				// part the 1997 scenery says to skip.
				if (slot == null || slot.Blueprint.ItemIndex is not (Item1 or Item2)) {
					return;
				}
				float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
				foreach (Vector3 v in slot.Blueprint.Vertices) {
					minY = Mathf.Min(minY, v.Y);
					maxY = Mathf.Max(maxY, v.Y);
				}
				if (maxY > 0f || minY < -ScenerySpawner.MaxLift
					|| _scenery1997?.ProbeForestParts(slot.MeshY, slot.ModelIndex) == false) {
					return;
				}
				_sceneryCasters.Add((slot.Mesh, slot.Instance.Transform, false));
			}
			_scenery?.ProbePlacements(fromSlot);
			_scenery1997?.ProbePlacements(fromSlot);
		}
		foreach (var c in _sceneryCasters) {
			yield return c;
		}
		if (_sim == null) {
			yield break;
		}
		// Car parts are checked again only when CarNode.PartsVersion changes. A -1 in
		// _carCastersSeen (set by UpdateDrops) always reads as fresh.
		bool fresh = _carCastersSeen != CarNode.PartsVersion;
		_carCastersSeen = CarNode.PartsVersion;
		foreach (CarNode car in _sim.Cars) {
			foreach (MeshInstance3D part in car.DropCasters) {
				// While the drop shadows are on, parts of a new parts version stop casting their own.
				if (fresh && _dropsOffMap == true
					&& part.CastShadow == GeometryInstance3D.ShadowCastingSetting.On) {
					part.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				}
				// Only visible ArrayMesh parts cast; parts of any other mesh type are skipped.
				if (part.IsVisibleInTree() && part.Mesh is ArrayMesh am) {
					yield return (am, part.GlobalTransform, false);
				}
			}
		}
	}

	byte[] LumaBytes() {
		if (_builder?.ActPalette is not { } p || _builder.Settings?.Luminance is not { Length: > 0 } lum
			|| _builder.Vfs.TryRead(lum) is not { } lumBytes) {
			return null;
		}
		return LumaTable.Build(p, lumBytes);
	}

	/// Every other of the 64 entries holds one of the luminance table's first 32 values, normalized.
	/// With no luminance table (or without the mission's ACT) gamma 0.4 stands in.
	float[] LumaRamp() {
		byte[] table = LumaBytes();
		float[] ramp = new float[64];
		for (int i = 0; i < 32; i++) {
			// Only even entries are filled and odd ones stay zero. The fallback curve is gamma
			// 0.4: at i=31 it gives 255/255 = 1, and at i=0 it gives 0.
			ramp[2 * i] = (table != null ? table[i] : (byte)(255f * Mathf.Pow(i / 31f, 0.4f))) / 255f;
		}
		return ramp;
	}

	/// Level 3 is the baseline, each step 7% brighter or darker.
	static float ModernBrightness(int level) => 1f + (level - 3) * 0.07f;

	/// The card's brightness curve for a level as a 256x1 ramp texture. Built per level and held
	/// for the session.
	ImageTexture CardCurve(int level) {
		// The level is normalized before the cache lookup, so out-of-range levels share one
		// texture.
		level = MonitorBrightness.Level(level);
		if (_cardCurves.TryGetValue(level, out ImageTexture tex)) {
			return tex;
		}
		byte[] curve = MonitorBrightness.CardCurve(level);
		Image img = Image.CreateEmpty(256, 1, false, Image.Format.Rgb8);
		for (int i = 0; i < 256; i++) {
			img.SetPixel(i, 0, Color.Color8(curve[i], curve[i], curve[i]));
		}
		return _cardCurves[level] = ImageTexture.CreateFromImage(img);
	}

	void SetMode1997(bool on) {
		foreach (var _ in SetMode1997Steps(on)) { }
	}

	/// The look change in steps, one budget each. Asking for the modern look while it is not
	/// built yet starts the build and stands by instead.
	IEnumerable<object> SetMode1997Steps(bool on) {
		// Flipping the look cancels a pending asking that the flip itself answers.
		_wantModern = false;
		if (!on) {
			// The modern look is not built yet (a job is running, or it was deferred and isn't
			// ready). The flip waits and a stand-by shows; _wantModern makes ToggleLook treat a
			// second press as a request for 1997.
			if (_modernJob != null || _builder is { DeferModern: true, ModernReady: false }) {
				StartModernBuild();
				_wantModern = true;
				GD.Print("modern look asked for while it builds: standing by");
				ShowStandBy();
				yield break;
			}
		}
		_standBy?.QueueFree();
		_standBy = null;
		_mode1997 = on;
		ObjectLight.Set("i76_mode_1997", on);
		_builder?.Terrain?.UseModern(!on);
		MissionBuilder.Trace("look: terrain");
		// Each yield hands back one budget step. The order runs terrain, then roads and
		// environment, then materials, then cars; SetMode1997 drains it all at once.
		yield return null;
		_builder?.OutsideNode?.UseModern(!on);
		_builder?.Roads?.SetMode1997(on);
		_builder?.RoadsOffGround?.SetMode1997(on);
		if (_builder?.Scenery is { } scRoadParts) {
			scRoadParts.RoadPieces.Visible = false;
		}
		if (_builder?.Roads is { } roadParts) {
			roadParts.Visible = false;
		}
		_env.Environment = on ? _env1997 : _modernEnv;
		_sun.ShadowEnabled = !on;
		UpdateDrops();
		ApplyDrawDistance();
		// Legacy shadow filtering keeps its hard edges: quality 0 picks the unsoftened branch.
		if (_shadowFilterSet != on) {
			RenderingServer.DirectionalSoftShadowFilterSetQuality(
				on ? RenderingServer.ShadowQuality.Hard : RenderingServer.ShadowQuality.SoftLow);
		}
		_shadowFilterSet = on;
		if (_atlasSet != on) {
			// The 1997 look's hard shadows use the 8192 atlas and the shorter 600 reach; the
			// modern look uses 4096 and 1500.
			RenderingServer.DirectionalShadowAtlasSetSize(on ? 8192 : 4096, true);
		}
		_atlasSet = on;
		_sun.ShadowBlur = on ? 0f : 1f;
		_sun.DirectionalShadowMaxDistance = on ? 600 : 1500;
		MissionBuilder.Trace("look: shadows, draw distance");
		yield return null;
		if (_builder is { Materials: { } mats }) {
			foreach (object step in mats.SetMode1997Steps(on)) {
				yield return step;
			}
		}
		yield return null;
		if (_builder?.Scenery is { } scStuff) {
			scStuff.Modern = !on;
		}
		MissionBuilder.Trace("look: materials, scenery");
		yield return null;
		if (_pit != null) {
			_pit.Faithful = on;
		}
		if (_sim is not null) {
			foreach (CarNode car in _sim.Cars) {
				car.Modern = !on;
				// Wrecked cars keep a damage mesh that was built for the old look, so it is
				// rebuilt.
				if (car.Wrecked) {
					_damageView?.Rebuild(car);
				}
			}
		}
		GetViewport().Msaa3D = on ? Viewport.Msaa.Disabled : Viewport.Msaa.Msaa4X;
		MissionBuilder.Trace("look: msaa");
		yield return null;
		ApplyModernQuality();
		MissionBuilder.Trace("look: modern quality");
		yield return null;
		ApplySoftware(null);
		if (on) {
			UpdateVegetation();
		}
	}

	void UpdateMouseCapture() {
		// The editor owns the cursor.
		if (_editor != null) {
			return;
		}
		// Capture applies only in a running mission with no menu, loading screen, picture,
		// reconfig, dev panel or installer-only mode, and only once an install is known.
		bool inMission = _sim != null && !_inMenu && _menu == null && !_loading && _picture == null && !_installerOnly && _reconfig == null && _dev == null && _opt.Install != null;
		// On the free chase view the mouse can orbit.
		bool chaseCam = !CameraHeld && _chase is { Current: true, Fixed: null };
		// Cockpit freelook where the dash allows it.
		bool cockpitView = !CameraHeld && _car?.CockpitCamera is { Current: true }
			 && _pit is { Binoculars: false } && DashToggle.FreeLookAllowed(_pit.Dash3D);
		// Setting I76_MOUSE treats the window as focused, so capture still works without focus.
		bool activated = DisplayServer.WindowIsFocused() || System.Environment.GetEnvironmentVariable("I76_MOUSE") != null;
		bool direct = inMission && (_netHud is not { Pointer: true });
		CursorMode wanted = CursorPolicy.For(direct, chaseCam, MouseCamera.Level, activated, MouseCamera.Confine, cockpitView, MouseCamera.CockpitLook);
		MouseCamera.CockpitActive = wanted == CursorMode.Captured && cockpitView && !_gamePaused;
		// A mission with no drivable car has no chase camera: the mouse orbits and zooms nothing.
		if (_chase is null) { MouseCamera.Active = false; MouseCamera.WheelView = null; ApplyCursor(wanted); return; }
		// The mouse drives the camera only while grabbed and unpaused. In the cockpit it always
		// does; on the chase view it does unless the chase is orbiting on its own.
		MouseCamera.Active = wanted == CursorMode.Captured && !_gamePaused && (cockpitView || _chase.Orbit?.Invoke() != true);
		// The wheel zooms the live exterior view unless the mouse orbits.
		MouseCamera.WheelView = inMission && !CameraHeld && !_gamePaused && _chase.Orbit?.Invoke() != true ? WheelViewNow() : null;
		TrackViewForZoom(inMission, _sim != null && (_inMenu || _menu != null || _picture != null || _reconfig != null || _dev != null || _gamePaused));
		ApplyCursor(wanted);
	}

	/// The exterior view the wheel zooms right now, null while none is live.
	I76.Sim.Views.ViewZoom.Kind? WheelViewNow() {
		if (_car is { CockpitCamera.Current: true }) {
			return null;
		}
		if (_tv is { Current: true }) {
			return _tv.Mode == TargetViewCamera.View.Projectile
				 ? I76.Sim.Views.ViewZoom.Kind.Projectile : I76.Sim.Views.ViewZoom.Kind.External;
		}
		if (_preset is { Current: true }) {
			return _preset.Mode switch {
				PresetCamera.View.Orbit => I76.Sim.Views.ViewZoom.Kind.Sphere,
				PresetCamera.View.Overhead => I76.Sim.Views.ViewZoom.Kind.Overhead,
				_ => I76.Sim.Views.ViewZoom.Kind.Ground,
			};
		}
		return _chase is { Current: true } ? I76.Sim.Views.ViewZoom.Kind.ChaseTrail : null;
	}

	/// Tells the mouse camera which view the wheel acts on; a change of view may reset every zoom.
	void TrackViewForZoom(bool inMission, bool overlaid) {
		I76.Sim.Views.ViewZoom.Kind? now = inMission && !CameraHeld ? WheelViewNow() : null;
		(I76.Sim.Views.ViewZoom.Kind? next, bool reset) =
			MouseCamera.TrackView(_zoomView, now, overlaid, MouseCamera.KeepZoom);
		_zoomView = next;
		if (reset) {
			MouseCamera.ResetAllZooms();
		}
	}

	static void ApplyCursor(CursorMode mode) {
		Godot.Input.MouseModeEnum want = mode switch {
			CursorMode.Captured => Godot.Input.MouseModeEnum.Captured,
			CursorMode.ConfinedHidden => Godot.Input.MouseModeEnum.ConfinedHidden,
			CursorMode.Hidden => Godot.Input.MouseModeEnum.Hidden,
			CursorMode.Confined => Godot.Input.MouseModeEnum.Confined,
			_ => Godot.Input.MouseModeEnum.Visible,
		};
		// The mode is set only when it changes, so the log line shows transitions only.
		if (Godot.Input.MouseMode == want) {
			return;
		}
		if (System.Environment.GetEnvironmentVariable("I76_CURSOR_LOG") != null) {
			GD.Print($"[cursor] {Godot.Input.MouseMode} -> {want}");
		}
		Godot.Input.MouseMode = want;
	}

	/// Hands the cursor back for a modal that shows one; the next capture pass under a running
	/// mission restores capture.
	public static void ReleaseCursor() => ApplyCursor(CursorMode.Hidden);

	public override void _ExitTree() {
		_buildJob?.GiveUp();
		// The global holders are cleared only while they still point at this scene, so a newer
		// scene's hold is left in place.
		if (Controls.Held == _held) {
			Controls.Held = null;
		}
		if (ForceFeedback.Held?.Target == this) {
			ForceFeedback.Held = null;
		}
		MouseCamera.Active = false;
		MouseCamera.CockpitActive = false;
		MouseCamera.WheelView = null;
		ReleaseCursor();
	}

	static void ToggleFullscreen() => DisplayServer.WindowSetMode(
		DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen
			? DisplayServer.WindowMode.Windowed : DisplayServer.WindowMode.Fullscreen);

	// True while a scripted camera leads the game view.
	bool CameraHeld => _scriptCam?.Current ?? false;

	// Whether the running mission script polls for a skip right now: single player by its
	// last poll, a co-op net game by its shared view.
	bool SkipPolled => _sim?.Script is { } s && s.Melee == null && (!NetCoop
		 ? s.Host.SkipPolled >= s.Host.FsmTick - 1
		 : s.Host.View.Active && !s.Host.View.Personal);

	// A co-op net game.
	bool NetCoop => _net != null && _netAccept?.Coop != null;

	/// Whether this player's slot may skip cutscenes in a co-op net game; always true otherwise.
	bool SkipsCutscenes => !NetCoop || _netHud == null || _netHud.CanSkip(_netAccept.Slot);

	/// A running mission scripting the player's own car: the car's inputs, cameras included,
	/// stand down for as long as the script holds the wheel.
	bool ScriptDrivesPlayer => _sim?.Script is { } s && _sim.World.Player is { } player
		 && s.Host.Entities.Any(x => x.Vehicle == player && x.ScriptDriven);

	public override void _Input(InputEvent e) {
		Controls.Observe(e);
		// Alt+Enter toggles fullscreen.
		if (e is InputEventKey alt && alt.Pressed && alt.AltPressed && alt.Keycode is Key.Enter or Key.KpEnter) {
			if (!alt.Echo) {
				ToggleFullscreen();
			}
			GetViewport().SetInputAsHandled();
			return;
		}
		// The briefing owns all input while it is up.
		if (BriefingUp) {
			return;
		}
		if (e is InputEventMouseMotion mm) {
			MouseCamera.Motion(mm.Relative);
			return;
		}
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel
			 && MouseCamera.WheelActive) {
			MouseCamera.Wheel((wheel.ButtonIndex == MouseButton.WheelUp ? 1 : -1) * (wheel.Factor > 0 ? wheel.Factor : 1));
			GetViewport().SetInputAsHandled();
			return;
		}
		if (I76.Game.Editor.EditorSession.Playtest && _sim is not null && !_loading
			 && e is InputEventKey pk && pk.Pressed && !pk.Echo && !pk.CtrlPressed
			 && (pk.Keycode == Key.Escape || pk.Keycode == Key.F5)) {
			// Out of the track and back to the editor.
			GetViewport().SetInputAsHandled();
			LeavePlaytest();
			return;
		}
		// Everything below applies only to live, unpaused mission play.
		if (_sim is null || _inMenu || _menu is not null || _loading || _picture is not null || _gamePaused) {
			return;
		}
		// Net play allows the skip in co-op only, and only for a slot that may skip.
		if (e is InputEventJoypadButton jp && jp.Pressed && jp.ButtonIndex == JoyButton.B
			 && GodotPads.IsStandard(jp.Device) && SkipPolled
			 && (_net == null || NetCoop) && SkipsCutscenes) {
			// The pad's skip button, gated on the script polling for a skip.
			_sim.SkipLatch = true;
			GetViewport().SetInputAsHandled();
			return;
		}
		if (!(e is InputEventKey { Pressed: true } || e is InputEventMouseButton { Pressed: true })) {
			return;
		}
		// The whole F1 to F12 range plus backtick passes with Ctrl held; this keeps DebugKey's
		// keys from reaching the game controls.
		if (e is InputEventKey kk2 && kk2.CtrlPressed && kk2.Keycode is >= Key.F1 and <= Key.F12 or Key.Quoteleft) {
			return; // Ctrl+F-keys and Ctrl+` are left to other handlers
		}
		if (e is InputEventKey k && GameKeys.CommandOf(k) == GameKey.PopVehicleCamera) {
			if (!k.Echo) {
				ToggleLook();
			}
			GetViewport().SetInputAsHandled();
			return;
		}
		// A mission scripting the player's own car drives it itself: the car's controls stand down.
		if (ScriptDrivesPlayer) {
			GetViewport().SetInputAsHandled();
			return;
		}
		if (CutsceneKeys.Swallowed(SkipPolled, CameraHeld, e is InputEventKey hk ? GameKeys.CommandOf(hk) : default(GameKey))) {
			GetViewport().SetInputAsHandled();
		}
	}

	/// A typed cheat: logged, then applied to the car outside net games.
	void TypedCheat(I76.Sim.Session.Cheat cheat) {
		if (cheat == I76.Sim.Session.Cheat.None) {
			return;
		}
		GD.Print($"cheat: {cheat}");
		if (cheat == I76.Sim.Session.Cheat.Wiggle) {
			Ui.Wiggle.Toggle();
		} else if (I76.Sim.Session.CheatTyper.Command(cheat) is var command && command != 0 && _net is null) {
			_sim?.Cheat(command);
		}
	}

	/// Dev keys: Ctrl+` or Ctrl+F2 dev panel, Ctrl+F3 overlay, Ctrl+F4 light-only, Ctrl+F5 free
	/// camera, Ctrl+F7 modern physics, Ctrl+F8 car materials, Ctrl+F9 ends a trip mission,
	/// Ctrl+F10 leaves a net game. Returns true if the key was consumed.
	bool DebugKey(InputEventKey k) {
		// Only a plain Ctrl press counts: no Alt, no Shift, no repeat.
		if (!k.CtrlPressed || k.AltPressed || k.ShiftPressed || !k.Pressed || k.Echo) {
			return false;
		}
		switch (k.Keycode) {
			case Key.Quoteleft:
			case Key.F2:
				if (DevOn && _net == null && !_ended) {
					OpenDevPanel();
					return true;
				}
				break;
			case Key.F3:
				if (_overlay != null) {
					_overlay.Visible = !_overlay.Visible;
					return true;
				}
				break;
			case Key.F8: {
				GD.Print("car materials " + (MaterialLibrary.ToggleCarMaterials() ? "on" : "off"));
				return true;
			}
			case Key.F4:
				_lightOnly = !_lightOnly;
				_builder?.TerrainMaterial?.SetShaderParameter("show_light_only", _lightOnly);
				return true;
			case Key.F5: {
				if (_chase == null) {
					break;
				}
				_car?.SetCockpit(false);
				_cockpitFlag = false;
				if (_chase.Current) {
					// Leaving the chase view for the free camera starts from the chase pose, so
					// the view doesn't jump.
					_cam.GlobalTransform = _chase.GlobalTransform;
					_cam.MakeCurrent();
				} else {
					_chase.MakeCurrent();
				}
				return true;
			}
			case Key.F7: {
				if (_sim == null || _modernSetup == null) {
					break;
				}
				bool on = _modern?.Enabled != true;
				EnableModern(on);
				// Kept across launches.
				ShellSettings ms = ShellSettings.Load();
				ms.ModernPhysics = on;
				ms.Save();
				return true;
			}
			case Key.F9: {
				if (_net != null || _ended || _launch is not { Kind: GameKind.Trip } || _script is not { Melee: null } s) {
					break;
				}
				// Available only in a single-player trip mission whose script is not a melee.
				s.Host.EndMission(true, 0, -2);
				return true;
			}
			case Key.F10:
				if (_net != null && !_ended) {
					BackFromNetwork(NetRows(), null);
					return true;
				}
				break;
		}
		return false;
	}

	void ToggleLook() {
		// While the modern look is still pending, a second press asks for 1997 again.
		bool on = _wantModern || !_mode1997;
		SetMode1997(on);
		ShellSettings app = ShellSettings.Load();
		app.Look1997 = _lookSaved = on;
		app.Save();
	}

	bool PlayerDead => _car is { Sim.Flags: var f } && (f & VehicleFlags.Dead) != 0;
}
