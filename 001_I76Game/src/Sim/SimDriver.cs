using Godot;
using I76.Game.Assets;
using I76.Sim;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Sound;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

/// <summary>Drives the simulation at its fixed tick rate and draws the cars between ticks.</summary>
public partial class SimDriver : Node
{
	public SimSession Session { get; set; }
	public IRemoteSim Remote { get; set; }
	public bool HookRemoteScript { get; set; }
	public Func<bool> InputHeld { get; set; }

	public float Tick => (float)Session.TickSeconds;
	public SimWorld World => Session.World;
	// InputLogPath is read by the tick path, not just logged once.
	public static readonly string InputLogPath =
		System.Environment.GetEnvironmentVariable("I76_INPUT_LOG") is { Length: > 0 } lp ? lp : null;
	// Assisted steering softens the keyboard; on by default.
	public static bool AssistedSteering = true;
	// The input log stops growing past 256 MiB.
	private const long InputLogCap = 256L << 20;
	private StreamWriter _inputLog;
	private readonly KeyStick _keysTick = new();
	private readonly KeyStick _keysLive = new();
	private int _liveTick;
	private bool _arSwapped, _arNeutral;
	public bool AutoReverse;
	private AutoReverse _autoReverse;

	private static readonly bool FpsLog = System.Environment.GetEnvironmentVariable("I76_FPS_LOG") == "1";
	private static readonly int StateHashUntil = int.TryParse(System.Environment.GetEnvironmentVariable("I76_STATE_HASH"), out var sh) ? sh : 0;

	private double _acc;
	private bool _started;
	private readonly CommandQueue _commands = new();
	private readonly DriveTest _test = DriveTest.FromEnvironment();

	public List<CarNode> Cars { get; } = new();
	public CarNode Player { get; set; }
	public bool HoldThrottle { get; set; }
	public bool HoldFire { get; set; }
	public float Alpha { get; private set; }

	public event Action<IReadOnlyList<CombatEvent>, int> TickRan;

	public void PlaceCars()
	{
		Vector3 o = Origin();
		foreach (var c in Cars) c.Place(Alpha, o);
	}

	public Func<Vector3> Origin { get; set; } = () => default;
	public Func<bool> InCockpit { get; set; }
	/// <summary>Where the camera is looking: the own car in flight, the scripted shot during a cutscene, null when there is nothing in the world to look at.</summary>
	public Func<Godot.Vector3?> CameraSubject { get; set; }
	public Func<int, bool> ArmWanted { get; set; }
	/// <summary>Fly mode owns the keyboard: a jump press meant for the camera must not land in the car a frame later.</summary>
	public Func<bool> FlyCameraActive { get; set; }

	public AudioBank Audio { get; set; }
	private CarVoices _voicesBacking;
	private CarVoices _voices => _voicesBacking ??= new CarVoices(this);

	public int Ticks => Remote?.Tick ?? Session.Ticks;

	public MissionScript Script => Session.Script;
	public Combat Combat => Session.Combat;
	private readonly bool _debugPlayer = System.Environment.GetEnvironmentVariable("I76_DEBUG_PLAYER") == "1";
	private int _ticks;

	/// <summary>Setting it true queues a skip command for the next tick.</summary>
	public bool SkipLatch { set { if (value) _commands.Push(CarCommands.SkipLatch); } }

	private CarButtons _latch;

	// Debug holds from the environment. Hold-steer: semicolon-separated "left" or "right", optionally "@lo-hi" for a tick range (inclusive); without one, every tick.
	private readonly bool _debugCam = System.Environment.GetEnvironmentVariable("I76_DEBUG_CAM") == "1";
	private readonly bool _holdBrake = System.Environment.GetEnvironmentVariable("I76_HOLD_BRAKE") == "1";
	private readonly (int Dir, int Lo, int Hi)[] _holdSteer = ParseHoldSteer(System.Environment.GetEnvironmentVariable("I76_HOLD_STEER"));
	private readonly bool _autoTarget = System.Environment.GetEnvironmentVariable("I76_AUTO_TARGET") == "1";
	private readonly int _holdHardpoint = int.TryParse(System.Environment.GetEnvironmentVariable("I76_HOLD_HARDPOINT"), out var hp) ? hp : 0;

	private static readonly string[] HardpointKeys = Enumerable.Range(1, 5).Select(n => $"hardpoint{n}_fire").ToArray();

	/// <summary>Parsed hold-steer: list of (dir, lo, hi) matching ticks inclusive.</summary>
	private static (int Dir, int Lo, int Hi)[] ParseHoldSteer(string v)
	{
		if (string.IsNullOrEmpty(v)) return System.Array.Empty<(int, int, int)>();
		var out_ = new List<(int, int, int)>();
		foreach (var part in v.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
		{
			var p = part.Split('@');
			// "left" maps to 1 and "right" to -1. Any other word drops that entry. A range that
			// fails to parse still keeps the direction for every tick, so "left@10-20;right" holds
			// left on ticks 10 to 20 and right on every tick.
			int dir = p[0] == "left" ? 1 : p[0] == "right" ? -1 : 0;
			if (dir == 0) continue;
			if (p.Length > 1)
			{
				var parts = p[1].Split('-');
				if (parts.Length == 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b))
				{ out_.Add((dir, a, b)); continue; }
			}
			out_.Add((dir, int.MinValue, int.MaxValue));
		}
		int i = 0; var arr = new (int, int, int)[out_.Count];
		foreach (var t in out_) arr[i++] = t;
		return arr;
	}

	private int HeldSteer()
	{
		foreach (var (dir, lo, hi) in _holdSteer)
			if (Ticks >= lo && Ticks <= hi) return dir;
		return 0;
	}

	private readonly Dictionary<Vehicle, CarNode> _byVehicle = new();
	private readonly HashSet<(Vehicle, Vehicle)> _pairs = new();

	/// <summary>One impact sample per collision: object hits by type and speed, car-on-car hits once per pair by how hard they were.</summary>
	private void PlayImpacts()
	{
		if (Audio == null) return;
		// The map is rebuilt only when the car count changes, so swapping one car for another at
		// the same count keeps the old entry.
		if (_byVehicle.Count != Cars.Count)
		{
			_byVehicle.Clear();
			foreach (var c in Cars) _byVehicle[c.Sim] = c;
		}
		void Play(Vehicle v, string name)
		{
			// Vehicles without a CarNode make no sound.
			if (!_byVehicle.TryGetValue(v, out var car)) return;
			if (car == Player) car.OneShot(Audio.Get(name));
			else car.Voice(Audio.Get(name), 10f);
		}
		foreach (var (v, name, def, _, spd) in World.Step.ObjectHits)
		{
			float sp = spd * spd;
			// Types 4 and 3 have their own samples whatever the speed. Other hits are graded by
			// speed squared against 500, so a speed of 23 (529) plays the louder sample and 22
			// (484) the softer one.
			Play(v, (def == 4 ? "vnvco3.wav" : def == 3 ? "vnvcs5.wav" : sp > 500f ? "vnvcs3.wav" : "vnvcs1.wav"));
		}

		_pairs.Clear();
		// Each pair of cars sounds once a tick, on the player's car when it is one of them.
		foreach (var (v, other, n, _, _) in World.Step.Impacts)
		{
			if (other is not Vehicle o) { Play(v, "vtcoll.wav"); continue; }
			// Both orderings are added together, so a pair is either fully recorded or not at all;
			// the second of the two Impacts entries for the same pair is dropped here, whichever
			// way round it comes.
			if (!(_pairs.Add((v, o)) && _pairs.Add((o, v)))) continue;
			// The thresholds are on the squared length of n: above 2025 (length 45) plays the
			// hardest sample, above 500 (about 22.4) the middle one. For example, a length of 30
			// gives 900 and plays the middle sample. The sound goes to the player's car whenever
			// it is the other party.
			var v2 = n.LengthSquared(); Play(o == Player?.Sim ? o : v, v2 > 45f * 45f ? "vvch2.wav" : v2 > 500f ? "vvcre2.wav" : "vvcbb3.wav");
		}
	}

#region mission

    /// <summary>Hooks force feedback to damage, the drive test if one runs, and the mission script's log, CB radio and objective sounds.</summary>
	private bool _hooked;
	private void HookScript()
	{
		_hooked = true;
		// Damage feeds force feedback only in a local session.
		if (Remote == null && Combat?.Damage is DamageModel dm) dm.Damaging += ForceFeedback.Damaging;
		// A drive test steers the player's car and logs every frame.
		if (_test != null)
		{
			// The test does not steer during a cutscene but still logs every frame.
			Session.FrameStarting += () => { var p = Player?.Sim; if (p != null && !Session.Cutscene) _test.Controls(p, Session.Ticks); };
			Session.FrameDone += () => { var p = Player?.Sim; if (p != null) _test.Log(p, World.Ground, Session.Ticks, (float)Session.TickSeconds); };
		}
		if (Script == null) return;
		var host = Script.Host;
		host.Logged += m => Godot.GD.Print($"[script {host.Now:0.00}] {m}");
		_cb = new AudioStreamPlayer { Name = "CbRadio", Bus = "Voice" };
		AddChild(_cb);
		host.Cb.Started += l =>
		{
			var s = Audio?.Get(l.Name);
			if (s != null) { _cb.Stream = s; _cb.Play(); }
		};
		host.Cb.Cut += _ => _cb.Stop();
		host.Objectives.Sound += n => Player?.OneShot(Audio?.Get(n));
	}

	private AudioStreamPlayer _cb;

	// Voices follow the camera's subject, or the player's car when there is none.
	public override void _EnterTree()
	{
		Voice3D.Followed = () => CameraSubject?.Invoke() ?? (Player is { } p && GodotObject.IsInstanceValid(p) && p.IsInsideTree() ? (Godot.Vector3?)p.GlobalPosition : null);
		Voice3D.PlayerCar = () => Player is { } p && GodotObject.IsInstanceValid(p) ? p : null;
		Voice3D.InCockpit = () => InCockpit?.Invoke() ?? false;
		SimClock.Rate = Session.Rate;
		SimClock.Ticks = () => Ticks;
	}

	public override void _ExitTree()
	{
		_inputLog?.Dispose(); _inputLog = null;
		Voice3D.Followed = null;
		Voice3D.PlayerCar = null;
		Voice3D.InCockpit = null;
		// The clock's tick source is released so it does not point at a freed driver.
		if (SimClock.Ticks != null) SimClock.Ticks = null;
	}

	#endregion

	#region frame

    // Force feedback only where there is a display; telemetry output when it is configured.
	public override void _Ready()
	{
		if (DisplayServer.GetName() != "headless")
			AddChild(new ForceFeedback { Name = "ForceFeedback", Player = () => Player?.Sim });
		if (TelemetryOut.Configured() is { } to) AddChild(to);
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// While controls are suspended only joypad buttons get through.
		if (Controls.Suspended && e is not InputEventJoypadButton) return;
		// Only fresh presses get past this check; key repeats and releases are ignored.
		if (e is not (InputEventKey { Pressed: true, Echo: false }
			or InputEventMouseButton { Pressed: true }
			or InputEventJoypadButton { Pressed: true })) return;
		if (Player?.Sim == null) return;
		// Presses are latched until the next tick samples them.
		if (FlyCameraActive?.Invoke() != true) LatchPress(e);
		// Fly mode keeps the keyboard, so neither the latch nor any command sees the press.
		if (FlyCameraActive?.Invoke() == true) return;
		if (MouseCamera.WheelCycleWeapon && e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp })
		{ Cheat(CarCommands.CycleWeaponPrev); return; }
		if ((e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown } && MouseCamera.WheelCycleWeapon) || Controls.Pressed(e, "weapon_cycle")) { Cheat(CarCommands.CycleWeapon); return; }
		if (Controls.Pressed(e, "weapon_link")) { Cheat(CarCommands.WeaponLinkToggle); return; }
		if (Controls.Pressed(e, "toggle_lights")) { Cheat(CarCommands.Lights); return; }
		// Poetry is only available locally.
		if (Controls.Pressed(e, "POETRY") && Remote == null) { Cheat(CarCommands.Poetry); return; }
		if (Controls.Pressed(e, "reverse_direction")) { Cheat(CarCommands.Reverse); return; }
		if (Controls.Pressed(e, "shift_up")) { Cheat(CarCommands.ShiftUp); return; }
		if (Controls.Pressed(e, "shift_down")) { Cheat(CarCommands.ShiftDown); return; }
		if (Controls.Pressed(e, "start_engine")) { Cheat(CarCommands.Start); return; }
		if (Controls.Pressed(e, "special1")) { Cheat(CarCommands.Special1); return; }
		if (Controls.Pressed(e, "special2")) { Cheat(CarCommands.Special2); return; }
		if (Controls.Pressed(e, "special3")) { Cheat(CarCommands.Special3); return; }
		// The radar and targeting commands below need combat to be present.
		if (Combat == null) return;
		if (Controls.Pressed(e, "RADAR_RANGE_TOGGLE")) { Cheat(CarCommands.RadarRange); return; }
		if (Controls.Pressed(e, "radar_range_reset")) { Cheat(CarCommands.RadarRangeReset); return; }
		if (Controls.Pressed(e, "RADAR_CAMERA_TOGGLE")) { Cheat(CarCommands.RadarCameraToggle); return; }
		if (Controls.Pressed(e, "prev_target")) { Cheat(CarCommands.PrevTarget); return; }
		if (Controls.Pressed(e, "TARGET_NEAREST_ENEMY")) { Cheat(CarCommands.Target); return; }
		if (Controls.Pressed(e, "NEXT_TARGET")) { Cheat(CarCommands.NextTarget); return; }
		if (Controls.Pressed(e, "frontal_target")) { Cheat(CarCommands.FrontalTarget); return; }
		if (Controls.Pressed(e, "RESET_TARGET")) { Cheat(CarCommands.ResetTarget); return; }
	}

	/// <summary>Queues a command for the next tick.</summary>
	public void Cheat(CarCommands c) => _commands.Push(c);
	public void SelfDestruct() => _commands.Push(CarCommands.SelfDestruct);
	/// <summary>Stands the player's own car back up where it stopped.</summary>
	public void ResetUpright() => _commands.Push(CarCommands.ResetUpright);
	/// <summary>Brings the player's own car back to life.</summary>
	public void RaiseDead() => _commands.Push(CarCommands.RaiseDead);

	/// <summary>A button that went down since the last tick is remembered until one is dealt.</summary>
	private void LatchPress(InputEvent e)
	{
		if (Controls.Pressed(e, "throttle_up")) _latch |= CarButtons.Up;
		if (Controls.Pressed(e, "throttle_down")) _latch |= CarButtons.Down;
		if (Controls.Pressed(e, "steer_left")) _latch |= CarButtons.Left;
		if (Controls.Pressed(e, "steer_right")) _latch |= CarButtons.Right;
		if (Controls.Pressed(e, "e_brake")) _latch |= CarButtons.ETB;
		if (Controls.Pressed(e, "weapon_fire")) _latch |= CarButtons.Fire;
		if (Controls.Pressed(e, "HONK_HORN")) _latch |= CarButtons.Horn;
		for (int hp = 0; hp < 5; hp++)
			if (Controls.Pressed(e, HardpointKeys[hp])) _latch |= (CarButtons)((int)CarButtons.Hardpoint1 << hp);
	}

	#endregion

	/// <summary>What the keys ask for this frame, between ticks, with auto-reverse's last verdict and the steering assist applied; null in a drive test, a cutscene or a remote session.</summary>
	public CarInput? LiveDriving(float dt)
	{
		if (_test is { Drives: true } || Session.Cutscene || Remote != null) return null;
		CarInput typed = DrivingKeys();
		// This mirrors auto-reverse's last tick verdict onto the live keys, so the drawn frames
		// agree with what the next tick will send.
		if (_arNeutral && !typed.Has(CarButtons.Special1)) typed.Buttons &= ~(CarButtons.Up | CarButtons.Down);
		else if (_arSwapped && typed.Has(CarButtons.Special1)) typed.Throttle = (short)Math.Clamp(-typed.Throttle, -32767, 32767);
		else if (_arSwapped)
		{
			bool w = typed.Has(CarButtons.Up), s = typed.Has(CarButtons.Down);
			if (w != s) typed.Buttons = typed.Buttons & ~(CarButtons.Up | CarButtons.Down) | (w ? CarButtons.Down : CarButtons.Up);
		}
		// If more than one tick has passed since the last live frame, the live assist's ramp is
		// stale and starts over.
		if (_liveTick < Ticks - 1) _keysLive.Reset();
		_liveTick = Ticks;
		return !AssistedSteering ? typed
			: _keysLive.Apply(typed, dt, Session.Rate.TickSeconds, Player?.Sim is { } v ? KeyStick.MotionOf(v, World.Ground) : default);
	}

	/// <summary>One line per sim tick to the input log: the raw keys, the assist's ramp, counter term and limit, what was sent, what the car answered, its state and grip, and its turn and skid sounds.</summary>
	private void LogInput(CarInput sent)
	{
		if (Player?.Sim is not { } v) return;
		try
		{
			if (_inputLog == null)
			{
				string dir = Path.GetDirectoryName(InputLogPath);
				if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
				_inputLog = new StreamWriter(InputLogPath, append: true) { AutoFlush = false };
				// The file is opened in append mode, so a log already over the cap is closed at
				// once and nothing more is written this session.
				if (_inputLog.BaseStream.Length > InputLogCap) { _inputLog.Dispose(); _inputLog = null; return; }
				_inputLog.WriteLine(FormattableString.Invariant($"# i26-input 1\tmission {Session.Build?.Mission}\tcar {v.Definition}\trate {Session.Rate.Label}\tassisted {(AssistedSteering ? 1 : 0)}\tstarted {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
				_inputLog.WriteLine("tick\ttime\tkeys\tcmd\tmode\tramp\tcounter\tlimit\tsent_steer\tsent_thr\tsteer\tthrottle\tspeed\tslip\tyaw\tx\ty\tz\tfx\tfz\tvx\tvz\tgear\tsurface\tgrip\tload\tair\tslide\tblend\tsound");
			}
			// The cap is checked on the live stream length before each line, so the file stops
			// just past 256 MiB.
			if (_inputLog.BaseStream.Length > InputLogCap) return;
			var b = _rawInput.Buttons;
			string keys = $"{((b & CarButtons.Left) != 0 ? "L" : "")}{((b & CarButtons.Right) != 0 ? "R" : "")}{((b & CarButtons.Up) != 0 ? "U" : "")}{((b & CarButtons.Down) != 0 ? "D" : "")}{((b & CarButtons.ETB) != 0 ? "E" : "")}";
			if (keys.Length == 0) keys = "-";
			var m = KeyStick.MotionOf(v, World.Ground);
			I76.Sim.Sound.TyreSounds.Wanted(v, true, false, _sounds);
			string tyre = string.Join(",", _sounds.Where(n =>
				n.StartsWith("tturn", System.StringComparison.OrdinalIgnoreCase) ||
				n.StartsWith("tskid", System.StringComparison.OrdinalIgnoreCase)));
			bool assisted = AssistedSteering;
			var af = v.Flags;
			// 57.29578 converts slip from radians to degrees. Columns for the assist and the sent
			// axes hold NaN when they do not apply.
			_inputLog.WriteLine(FormattableString.Invariant($"{Session.Ticks}\t{Session.Ticks * Session.TickSeconds:0.000}\t{keys}\t{(uint)_rawInput.Commands:x}\t{(AssistedSteering ? "Assisted" : "Original")}\t{(assisted ? _keysTick.LastRamp : float.NaN):0.0000}\t{(assisted ? _keysTick.LastCountersteer : float.NaN):0.0000}\t{(assisted ? _keysTick.LastLimit : float.NaN):0.0000}\t{(sent.Has(CarButtons.Special1) ? sent.Steer / 32767f : float.NaN):0.0000}\t{(sent.Has(CarButtons.Special1) ? sent.Throttle / 32767f : float.NaN):0.0000}\t{v.Steer:0.0000}\t{v.Throttle:0.0000}\t{v.Speed:0.000}\t{m.Slip * 57.29578f:0.00}\t{v.AngVel.Y:0.0000}\t{v.Pos.X:0.00}\t{v.Pos.Y:0.00}\t{v.Pos.Z:0.00}\t{v.Rot.Forward.X:0.0000}\t{v.Rot.Forward.Z:0.0000}\t{v.Vel.X:0.000}\t{v.Vel.Z:0.000}\t{v.Gear:0}\t{v.Surface}\t{KeyStick.SurfaceGrip(v, World.Ground):0.00}\t{v.NormalLoad:0.00}\t{((af & VehicleFlags.InAir) != 0 ? 1 : 0)}\t{((af & VehicleFlags.Sliding) != 0 ? 1 : 0)}\t{((af & VehicleFlags.LowGear) != 0 ? 1 : 0)}\t{(tyre.Length == 0 ? "-" : tyre)}"));
			// Lines are buffered and flushed every 100 ticks; the writer is also disposed in
			// _ExitTree.
			if (Session.Ticks % 100 == 0) _inputLog.Flush();
		}
		catch (System.Exception ex) { Godot.GD.PushWarning("input log: " + ex.Message); _inputLog = null; }
	}

	/// <summary>What the keyboard reads now, before assisted steering sits on it.</summary>
	private CarInput DrivingKeys()
	{
		CarButtons b = 0;
		if (HoldThrottle || Controls.Down("throttle_up")) b |= CarButtons.Up;
		if (Controls.Down("throttle_down") || _holdBrake) b |= CarButtons.Down;
		if (Controls.Down("steer_left") || HeldSteer() > 0) b |= CarButtons.Left;
		if (Controls.Down("steer_right") || HeldSteer() < 0) b |= CarButtons.Right;
		if (Controls.Down("e_brake")) b |= CarButtons.ETB;
		Controls.PollAxes();
		var raw = new CarInput { Buttons = b };
		// The stick counts only while none of the bits in 0xF are set, so any held driving key
		// overrides the axes for the whole input.
		if (Controls.AxesActive && ((int)b & 0xF) == 0)
		{
			raw.Buttons |= CarButtons.Special1;
			raw.Throttle = Controls.AxisThrottle;
			raw.Steer = Controls.AxisSteer;
		}
		return raw;
	}

	/// <summary>One tick's input: keys, latched presses, cockpit arms, joystick axes when no driving key is down, queued commands, auto-reverse and the steering assist.</summary>
	private CarInput Sample()
	{
		using Hitch.Scope _hs = Hitch.Time(Hitch.Phase.Input);
		CarButtons b = 0;
		if (HoldThrottle || Controls.Down("throttle_up")) b |= CarButtons.Up;
		if (Controls.Down("throttle_down") || _holdBrake) b |= CarButtons.Down;
		if (Controls.Down("steer_left") || HeldSteer() > 0) b |= CarButtons.Left;
		if (Controls.Down("steer_right") || HeldSteer() < 0) b |= CarButtons.Right;
		if (Controls.Down("e_brake")) b |= CarButtons.ETB;
		if (HoldFire || Controls.Down("weapon_fire")) b |= CarButtons.Fire;
		for (int hp = 0; hp < 5; hp++)
			if (Controls.Down(HardpointKeys[hp]) || _holdHardpoint == hp + 1) b |= (CarButtons)((int)CarButtons.Hardpoint1 << hp);
		if (Controls.Down("HONK_HORN")) b |= CarButtons.Horn;
		if (InCockpit?.Invoke() == true)
		{
			b |= CarButtons.MachineGun;
			if (ArmWanted?.Invoke(1) == true) b |= CarButtons.MachineGunFire;
			if (ArmWanted?.Invoke(2) == true) b |= CarButtons.TurretFire;
		}
		Controls.PollAxes();
		// Presses since the last tick count even if the key is already up again.
		b |= _latch; _latch = 0;
		// This is tested after the latch merges in, so a quick tap since the last tick also
		// suppresses the stick.
		bool axes = Controls.AxesActive && ((int)b & 0xF) == 0;
		CarCommands cmd = _commands.Take();
		if (_autoTarget && Combat != null && Player?.Sim is { } pv && Combat.RadarTarget.GetValueOrDefault(pv) == null)
			cmd |= CarCommands.Target;
		CarInput ty;
		var raw = (ty = new CarInput { Buttons = b, Commands = cmd });
		if (axes)
		{
			raw.Buttons |= CarButtons.Special1;
			raw.Throttle = Controls.AxisThrottle;
			raw.Steer = Controls.AxisSteer;
		}
		if (AutoReverse && Player?.Sim is { } ar && ar.ObjectClass == 1 && (ar.Flags & VehicleFlags.BeingTowed) == 0)
		{
			var fwd = _autoReverse ??= new AutoReverse(Session.Rate);
			raw = fwd.Apply(raw, ar.Gear < 0f, Vector3.Dot(ar.Vel, ar.Rot.Forward), ar.Throttle);
			// Neutral means auto-reverse cleared both bits masked by 3 on key input. Swapped means
			// it changed them, or changed the throttle on axis input. LiveDriving replays these
			// flags between ticks.
			_arNeutral = !raw.Has(CarButtons.Special1) && ((int)ty.Buttons & 3) != 0 && ((int)raw.Buttons & 3) == 0;
			_arSwapped = !_arNeutral && (raw.Has(CarButtons.Special1) ? ty.Throttle != raw.Throttle : ((int)ty.Buttons & 3) != ((int)raw.Buttons & 3));
		}
		else _arSwapped = _arNeutral = false;
		// The input is kept before the assist, so the log shows the keys as pressed.
		_rawInput = raw;
		if (AssistedSteering) raw = _keysTick.Apply(raw, (float)Session.TickSeconds, null, Player?.Sim is { } v ? KeyStick.MotionOf(v, World.Ground) : default);
		else _keysTick.Reset();
		return raw;
	}

	private CarInput _rawInput;
	private readonly List<string> _sounds = new();

	#region mission

    /// <summary>Runs a first frame now when the clock has not started yet.</summary>
	public void FirstTick()
	{
		// Because the first _Process lifts the accumulator to a full tick, this call runs exactly
		// one tick even with delta 0.
		if (!_started && Remote == null) _Process(0);
	}

	/// <summary>Restarts the clock: the cars are posed where they stand and a CB line in progress resumes where it is.</summary>
	public void Resume()
	{
		_started = true;
		_acc = 0;
		if (!_hooked) HookScript();
		// Both poses are set to the current state, so the first interpolated frame cannot draw a
		// stale pose from before the pause.
		foreach (var c in Cars) c.SetPoses(c.Sim.Rot, c.Sim.Pos, c.Sim.Rot, c.Sim.Pos);
		if (Script?.Host.Cb is { Current: { } line } && _cb is { } cb && Audio?.Get(line.Name) is { } s)
		{
			cb.Stream = s;
			// This is the CB line's playback offset in seconds, clamped at 0 in case the clock
			// reads earlier than the line's start.
			cb.Play((float)Math.Max(0, (Script.Host.Cb.NowMs - line.StartedMs) / 1000.0));
		}
	}

	/// <summary>While set, the clock waits and the cars are drawn at their last tick.</summary>
	public bool Hold { get; set; }

	/// <summary>Frame statistics for the fps log.</summary>
	private double _logT, _logMax, _logSum, _logSq;
	private int _logFrames, _logTicks0 = -1;
	public bool DevFrozen { get; set; }

	/// <summary>True while the clock runs: neither held nor frozen.</summary>
	public bool IsRunning => !Hold && !DevFrozen;
	public double DevTimeScale { get; set; } = 1.0;

	/// <summary>Every two seconds, frames and ticks per second and the frame time's mean, deviation and maximum.</summary>
	private void LogFrames(double delta)
	{
		if (_logTicks0 < 0) _logTicks0 = Ticks;
		_logT += delta;
		_logFrames++;
		_logSum += delta;
		_logSq += delta * delta;
		_logMax = Math.Max(_logMax, delta);
		if (_logT < 2) return;
		double mean = _logSum / _logFrames;
		// Rounding can make the variance slightly negative; the clamp keeps Sqrt from returning
		// NaN.
		double sd = Math.Sqrt(Math.Max(0, _logSq / _logFrames - mean * mean));
		Godot.GD.Print($"fps-log: {_logFrames / _logT:0.0} fps, {(Ticks - _logTicks0) / _logT:0.0} ticks/s (tick {Tick * 1000f:0.0} ms, {1f / Tick:0.0} Hz), frame ms mean {mean * 1000:0.0} sd {sd * 1000:0.0} max {_logMax * 1000:0.0}, alpha {Alpha:0.00}");
		_logT = _logSum = _logSq = _logMax = 0;
		_logFrames = 0;
		_logTicks0 = Ticks;
	}

	/// <summary>Runs one tick by hand, for a frozen clock.</summary>
	public void DevStep()
	{
		if (Remote != null || !_started) return;
		RunTick();
		// After a hand step the cars are drawn at the new tick itself, not between ticks.
		_acc = 0;
		Alpha = 1f;
		foreach (var c in Cars) c.Place(1f, Origin());
	}

	/// <summary>Every world change the process did not animate frame by frame — a teleport, a refuel — is taken as-is: both ends of the hop are the posed values, so the next interpolated frame draws there regardless of time since the last tick.</summary>
	public void Jumped()
	{
		foreach (var c in Cars) c.SetPoses(c.Sim.Rot, c.Sim.Pos, c.Sim.Rot, c.Sim.Pos);
		foreach (var c in Cars) c.Place(1f, Origin());
	}

	// Looped tyre sounds on the player's car, kept to the set the sim asks for.
	private readonly Dictionary<string, Voice3D> _tyre = new();
	private readonly List<string> _tyreWanted = new();
	private void TyreSounds()
	{
		var p = Player?.Sim;
		if (p != null)
			I76.Sim.Sound.TyreSounds.Wanted(p, true, p.Health?.Brake is { } brake && p.P.BrakeStrength < brake.Nominal * 0.5f, _tyreWanted);
		else _tyreWanted.Clear();
		// Logs each change of the wanted set.
		if (_debugPlayer && !_tyreWanted.SequenceEqual(_tyre.Keys.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
			Godot.GD.Print($"tyre sounds: tick {Ticks} speed {p?.Speed:0.0} flags 0x{(uint)(p != null ? (int)p.Flags : 0):x} surface {p?.Surface} -> {string.Join(" ", _tyreWanted)}");
		// This iterates over a copy because entries are removed inside the loop.
		foreach (var (name, snd) in _tyre.ToList())
			if (!GodotObject.IsInstanceValid(snd) || snd.GetParent() != Player || !_tyreWanted.Contains(name, StringComparer.OrdinalIgnoreCase))
			{
				if (GodotObject.IsInstanceValid(snd)) snd.QueueFree();
				_tyre.Remove(name);
			}
		foreach (var name in _tyreWanted)
			if (!_tyre.ContainsKey(name) && Audio?.Get(name, loop: true) is { } s)
			{
				var v = new Voice3D { Stream = s, Autoplay = true, BaseDb = I76.Sim.Sound.TyreSounds.VolumeDb(name) };
				Player.AddChild(v); _tyre[name] = v;
			}
	}

	/// <summary>Each frame: in a remote session, sends one input per tick due and advances the remote sim; locally, runs the sim's ticks due at its fixed rate; then places the cars between ticks.</summary>
	public override void _Process(double delta)
	{
		if (FpsLog) LogFrames(delta);
		if (Remote != null)
		{
			if (HookRemoteScript && !_hooked) { HookScript(); }
			if (Remote.Frozen) _acc = 0;
			else _acc += Math.Min(delta, 0.25) * Remote.ClockScale;
			int sent = 0;
			int t0 = Combat?.Events.Count ?? 0;
			while (_acc >= Tick)
			{
				// While InputHeld is true a default input is still sent, so the remote tick count
				// keeps step.
				Remote.SendInput(InputHeld?.Invoke() == true ? default : Sample());
				_acc -= Tick;
				sent++;
			}
			// The remote side decides Alpha from the leftover fraction; for example, 0.01 s left
			// on a 0.02 s tick passes 0.5.
			Alpha = Remote.Advance(delta, (float)(_acc / Tick));
			for (int i = 0; i < sent; i++)
				ForceFeedback.Tick(i == 0 ? Combat?.Events : null, t0, Tick);
			if (sent > 0) TickRan?.Invoke(Combat?.Events, t0);
			var origin = Origin();
			foreach (var c in Cars) c.Place(Alpha, origin);
			TyreSounds(); _voices.Frame();
			return;
		}
		if (!_hooked) HookScript();
		if (Hold)
		{
			Alpha = 1;
			foreach (var c in Cars) c.Place(1, Origin());
			return;
		}
		if (DevFrozen)
		{
			Alpha = 1;
			foreach (var c in Cars) c.Place(1, Origin());
			return;
		}
		_acc += Math.Min(delta, 0.25) * DevTimeScale;
		if (!_started)
		{
			// The first tick waits for the first frame: no car has been falling since the script ran.
			_started = true;
			// This raises the accumulator to at least one tick, so the first frame always runs a
			// tick.
			_acc = Math.Max(_acc, Tick);
		}
		while (_acc >= Tick)
		{
			RunTick();
			_acc -= Tick;
		}
		// This is the fraction of a tick since the last one, from 0 up to just under 1. The cars
		// are drawn that far between their two snapshots.
		Alpha = (float)(_acc / Tick);
		var o = Origin();
		foreach (var c in Cars) c.Place((float)(_acc / Tick), o);
	}

	/// <summary>One sim tick: sample the input, step the session, then feedback, debug output, misfire and landing sounds, snapshots, impacts and tyre sounds.</summary>
	private void RunTick()
	{
		int from = Combat?.Events.Count ?? 0;
		var input = Sample();
		{
		using Hitch.Scope _hs = Hitch.Time(Hitch.Phase.Sim);
		// The session takes one input per player; only the local player is given here.
		Session.Tick(new[] { input });
		}
		if (InputLogPath != null) LogInput(input);
		// A state hash per 100 ticks, to bisect a divergence. Unset in play.
		if (StateHashUntil > 0 && Session.Ticks <= StateHashUntil && (Session.Ticks % 100 == 0 || Session.Ticks == StateHashUntil))
			GD.Print($"state hash: tick {Session.Ticks} {Session.StateHash():x16}");
		ForceFeedback.Tick(Combat?.Events, from, Tick);
		TickRan?.Invoke(Combat?.Events, from);
		if (_debugPlayer)
			foreach (var (v, name, def, n, spd) in World.Step.ObjectHits) Godot.GD.Print($"  hit {name} type {def} n {n.X:0.00},{n.Y:0.00},{n.Z:0.00} at speed {spd:0.0}");
		foreach (var (v, tries) in Session.Misfires)
			if (v == Player?.Sim) Player.OneShotSingle("wmiss.wav", Audio?.Get("wmiss.wav"));
		// Every tenth tick, only under the debug flag.
		if (_debugCam && Ticks % 10 == 0 && Script?.Host.View is { Active: true } view)
			Godot.GD.Print($"camera: tick {Ticks} pos {view.Eye.X:0.00} {view.Eye.Y:0.00} {view.Eye.Z:0.00} op {view.Op}");
		if (Player?.Sim is { } p && World.Step.Landings.Contains(p))
			Player.OneShot(Audio?.Get("vland.wav"));
		if (_debugPlayer)
			if (Combat is { } c && Player?.Sim is { } pv2)
				foreach (var r in c.Rounds.Where(r2 => r2.Shooter == pv2 && r2.Age < 0.04f).Take(2))
					Godot.GD.Print($"  round kind {r.Kind} age {r.Age:0.00} fwd {r.Rot.Forward.X:0.00},{r.Rot.Forward.Y:0.00},{r.Rot.Forward.Z:0.00} vel {r.Rot.ToWorld(r.LocalVel).X:0.0},{r.Rot.ToWorld(r.LocalVel).Y:0.0},{r.Rot.ToWorld(r.LocalVel).Z:0.0} car fwd {pv2.Rot.Forward.X:0.00},{pv2.Rot.Forward.Y:0.00},{pv2.Rot.Forward.Z:0.00} up {pv2.Rot.Up.X:0.00},{pv2.Rot.Up.Y:0.00},{pv2.Rot.Up.Z:0.00}");
		// The slope is the ground height 2 units ahead minus 2 units behind, divided by the 4
		// units between them.
		if (_debugPlayer && Player?.Sim is { } pp)
			Godot.GD.Print($"tick {_ticks++} pos {pp.Pos.X:0.00},{pp.Pos.Y:0.00},{pp.Pos.Z:0.00} fwd {pp.Rot.Forward.X:0.000},{pp.Rot.Forward.Y:0.000},{pp.Rot.Forward.Z:0.000} slope {(World.Ground.BareHeight(pp.Pos.X + pp.Rot.Forward.X * 2f, pp.Pos.Z + pp.Rot.Forward.Z * 2f) - World.Ground.BareHeight(pp.Pos.X - pp.Rot.Forward.X * 2f, pp.Pos.Z - pp.Rot.Forward.Z * 2f)) / 4f:0.000} up {pp.Rot.Up.X:0.000},{pp.Rot.Up.Z:0.000} v {pp.Speed:0.00} steer {pp.Steer:0.000} thr {pp.Throttle:0.000} w {pp.AngVel.X:0.000},{pp.AngVel.Y:0.000},{pp.AngVel.Z:0.000} flags 0x{(uint)pp.Flags:x} far {World.IsFar(pp)} cut {Session.Cutscene}");
		// Snapshots are taken after the step, so the next frames interpolate from the previous
		// pose to this one.
		foreach (var car in Cars) car.Snapshot();
		PlayImpacts();
		TyreSounds(); _voices.Frame();
	}

	#endregion
}
