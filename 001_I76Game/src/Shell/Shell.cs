/*
 * Drives the game's 640×480 menu shell as a Godot canvas layer. _Ready opens the shell database
 * and loads trip state and settings. It then builds the frame view, the optional HD layers and
 * three audio players, and picks the first screen from the last launch's outcome or a test
 * variable. Each frame, _Process runs scripted input and turns pad input into focus moves and
 * clicks. It latches the mouse, wheel, typed text and key queue gathered by _Input into one-frame
 * values, ticks the topmost screen and presents its image. Screens sit in three slots (base,
 * overlay, modal pop-up), and failures in a screen fall back to dropping the pop-up or to the main
 * menu with a notice.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using I76.Formats.Vfs;
using I76.Formats.Shell;
using I76.Sim.Missions;
using I76.Formats.Audio;
using I76.Formats.Input;
using I76.Sim.Trip;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Shell;

/// <summary>The menu driver.</summary>
public partial class Shell : CanvasLayer
{
	/// <summary>
	/// FirstScreen reads this together with LastLaunch to decide where the shell opens after a
	/// mission returns.
	/// </summary>
	public MissionResult LastResult { get; init; } = MissionResult.FirstEntry;
	public required GameInstall Install { get; init; }
	public ShellLaunch? LastLaunch { get; init; }
	/// <summary>
	/// Launch calls this last, after saving the trip and moving the music to the tree root.
	/// </summary>
	public required Action<ShellLaunch> OnLaunch { get; init; }
	public ShellFrame Frame { get; } = new();
	private readonly Random _rand = new();

	/// <summary>
	/// A backing field, so SwitchLook can flip the look after construction while the public
	/// property stays init-only.
	/// </summary>
	private bool _faithful;
	public bool Faithful
	{
		get => _faithful;
		init => _faithful = value;
	}

	public bool HostTurrets { get; set; }
	public bool UnlimTurrets => Settings.UnlimTurrets || HostTurrets;

	/// <summary>
	/// When set, _Ready puts a HostScreen underneath and this screen as the overlay. Options and
	/// Recover then call HostDone instead of opening the options screen or the main menu.
	/// </summary>
	public ShellScreen? Hosted { get; init; }

	/// <summary>
	/// A hosted shell has no options screen of its own, so the options request ends the hosted
	/// session instead.
	/// </summary>
	public void Options()
	{
		if (Hosted is not null) HostDone?.Invoke();
		else Overlay(new OptionsScreen());
	}

	/// <summary>
	/// Only read when Hosted is set; the default 51 keeps a hosted shell one layer above the usual
	/// 50.
	/// </summary>
	public int? HostLayer { get; init; }

	public Action? HostDone { get; init; }

	public ShellDatabase Db { get; private set; } = null!;

	/// <summary>
	/// Built on first use from Install, then shared by the database-backed lists below.
	/// </summary>
	public I76.Formats.Vfs.AssetVfs Vfs => _vfs ??= new AssetVfs(Install);
	private AssetVfs? _vfs;

	public TripState Trip { get; private set; } = null!;

	public ShellSettings Settings { get; private set; } = null!;

	private MeleeData? _melee;
	/// <summary>
	/// Rebuilt whenever the HiddenContent setting no longer matches the cached list's Hidden flag.
	/// Toggling the setting therefore takes effect on the next read without anyone clearing the
	/// cache.
	/// </summary>
	public MeleeData Melee
	{
		get
		{
			var m = _melee;
			if (m is not null && m.Hidden == Settings.HiddenContent) return m;
			// Nitro installs build the list from the Nitro melee car list plus the addon folder;
			// others build it from the VFS alone.
			return _melee = Install.IsNitro
				? new MeleeData(Vfs, NitroLists.MeleeCars(Install), NitroAddon, Settings.HiddenContent)
				: new MeleeData(Vfs, Settings.HiddenContent);
		}
	}
	public const string NitroAddon = "user://nitro/addon";

	/// <summary>
	/// Always built with hidden content off, and kept until CarListsChanged clears it.
	/// </summary>
	public MeleeData ScenarioCars => _scenarioCars ??= new MeleeData(Vfs, NitroLists.ScenarioCars(Install), NitroAddon, false);

	/// <summary>A car settings screen gave the install's list away; the next
	/// one in asks the file again.</summary>
	public void CarListsChanged(MeleeData keep)
	{
		// Each cache is cleared unless it is the instance passed in. The caller keeps its own
		// list, and the other property rebuilds on its next read. Example: keep is the current
		// _melee, so only _scenarioCars goes.
		if (!ReferenceEquals(_melee, keep)) _melee = null;
		if (!ReferenceEquals(_scenarioCars, keep)) _scenarioCars = null;
	}
	private MeleeData? _scenarioCars;

	/// <summary>
	/// These lazy caches are built once per shell; nothing here clears them.
	/// </summary>
	public NitroProgress NitroProgress => _progress ??= NitroProgress.Load(Install);
	private NitroProgress? _progress;

	public List<(string, string)> NitroArenas => _arenas ??= NitroLists.CombatArenas(Install);
	private List<(string, string)>? _arenas;

	public List<(string, string)> BaseArenas => _baseArenas ??= NitroLists.BaseArenas(Install);
	private List<(string, string)>? _baseArenas;

	public PartsDatabase Parts => _parts ??= PartsDatabase.Build(Vfs);
	private PartsDatabase? _parts;

	public TripResult? LastTrip { get; init; }
	public MeleeResult? LastMelee { get; init; }
	public NetResult? LastNet { get; init; }
	public string? LoadError { get; init; }
	/// <summary>The A.NET server the launch options name first (--anet): the multiplayer menu lists its games and
	/// lists a game hosted there.</summary>
	public string? AnetServer { get; init; }

	/// <summary>
	/// Returns 0 to 32767, as Random.Next excludes the upper bound. It is passed as the random
	/// source for salvage and inventory updates.
	/// </summary>
	public int Rand() => _rand.Next(32768);

	public bool Developer { get; init; }
	private CanvasLayer? _devPanel;
	/// <summary>
	/// A second call frees the panel and clears the field. The panel gets Layer + 1 so it draws
	/// above the shell, and its Close calls back here.
	/// </summary>
	private void ToggleDevPanel()
	{
		if (_devPanel is not null)
		{
			_devPanel.QueueFree();
			_devPanel = null;
			return;
		}
		_devPanel = new CanvasLayer { Layer = Layer + 1, Name = "DevPanel" };
		_devPanel.AddChild(new ShellDevPanel { Shell = this, Close = ToggleDevPanel });
		AddChild(_devPanel);
	}

	public double Delta { get; private set; }

	/// <summary>
	/// True for any TripScreen base screen except a GarageScreen whose Melee is set; overlays and
	/// pop-ups are not considered.
	/// </summary>
	public bool InTrip => _screen is TripScreen and not GarageScreen { Melee: not null };

	private PadFocusLayer _focusLayer = null!;
	private Label? _build;
	private Control? _updateLink;

	/// <summary>
	/// These are filled by _Input and Scripted between frames. _Process copies the mouse, wheel,
	/// click and typing ones into the public one-frame values and resets them. It clears _keys
	/// after the current screen's Tick, so each event is seen by exactly one frame.
	/// </summary>
	private readonly Queue<Key> _keys = new();
	private readonly StringBuilder _typed = new();
	private int _wheelPending;
	private bool _clickPending, _rightPending, _scriptHeld;
	public Vector2I Mouse { get; private set; }
	public bool Clicked { get; private set; }
	public int Wheel { get; private set; }
	/// <summary>Positive scrolls down, matching the original DirectInput wheel.</summary>
	public int WheelRows => -Math.Sign(Wheel) * 3;
	/// <summary>
	/// A scripted hold counts as a held button until a scripted release.
	/// </summary>
	public bool MouseHeld => _scriptHeld || Input.IsMouseButtonPressed(MouseButton.Left);
	public bool RightClicked { get; private set; }
	public string Typed { get; private set; } = "";

	/// <summary>Control-setup captures the next pressed input (key or pad button).</summary>
	public Action<string>? Capture { get; set; }
	public IEnumerable<Key> Keys => _keys;

	private AudioStreamPlayer _voice = null!;
	/// <summary>Start the given WAV as a voice, replacing whatever was saying.</summary>
	public void Voice(int record)
	{
		var stream = WaveStream(record);
		if (stream is null) return;
		_voice.Stream = stream; _voice.Play();
	}
	public void StopVoice() => _voice.Stop();

	/// <summary>
	/// Re-applies every side effect of the settings that _Ready applies. The Melee getter picks up
	/// a changed HiddenContent by itself.
	/// </summary>
	public void ReloadSettings()
	{
		Settings = ShellSettings.Load();
		I76.Game.Assets.MaterialLibrary.ApplyCarInteriors(Settings.CarInteriors);
		MouseCamera.Confine = Settings.KeepMouseInWindow;
		ApplyMusicLevel();
		I76.Game.Boot.Main.ApplyAudio(Settings);
	}
	public bool VoicePlaying => _voice.Playing;
	public ImpactLayer? Impact { get; private set; }

	private TextureRect _view = null!;
	private ShellBackdrop? _backdrop;
	private ShellTextLayer? _text;

	/// <summary>
	/// True when the HD backdrop holds a replacement for the record currently on the frame.
	/// </summary>
	public bool Upscaled => _backdrop?.Has(Frame.Record, Frame.Native) ?? false;

	/// <summary>Where the still differs from its sharp source graphic, widened
	/// by two pixels. Cached per record.</summary>
	private readonly Dictionary<int, bool[]> _kept = new();
	/// <summary>
	/// Returns null when there is no backdrop, or when the backdrop has no separate source for this
	/// record (a source of 0 or below, or equal to the record). Otherwise it builds a mask of
	/// pixels where the still differs from its sharp source, grown by two pixels.
	/// </summary>
	private bool[]? Kept(int record, int native)
	{
		var source = _backdrop?.Source(record, native) ?? 0;
		if (source == record || source <= 0) return null;
		if (_kept.TryGetValue(record, out var keep)) return keep;
		var still = Db.Background(record);
		var sharp = Db.Background(source);
		// Only the overlap of both images inside 640×480 is compared; pixels outside it stay
		// false.
		var differ = new bool[640 * 480];
		for (var y = 0; y < Math.Min(480, Math.Min(still.Height, sharp.Height)); y++)
			for (var x = 0; x < Math.Min(640, Math.Min(still.Width, sharp.Width)); x++)
			{
				// A pixel holds a palette index; times three gives the offset of its red byte,
				// with green and blue following.
				var a = still.Pixels[y * still.Width + x] * 3;
				var b = sharp.Pixels[y * sharp.Width + x] * 3;
				differ[y * 640 + x] = still.Palette[a] != sharp.Palette[b]
					|| still.Palette[a + 1] != sharp.Palette[b + 1] || still.Palette[a + 2] != sharp.Palette[b + 2];
			}
		// Dilation: each differing pixel marks the 5×5 block around it, clipped to the screen. A
		// lone difference at (10,10) marks x and y 8 to 12.
		keep = new bool[640 * 480];
		for (var y = 0; y < 480; y++)
			for (var x = 0; x < 640; x++)
				if (differ[y * 640 + x])
					for (var dy = Math.Max(0, y - 2); dy <= Math.Min(479, y + 2); dy++)
						for (var dx = Math.Max(0, x - 2); dx <= Math.Min(639, x + 2); dx++)
							keep[dy * 640 + dx] = true;
		return _kept[record] = keep;
	}

	/// <summary>The game's sounds, cached per record and audio setting.</summary>
	private readonly Dictionary<(int, bool), AudioStream?> _sounds = new();
	private Godot.ImageTexture? _tex;
	/// <summary>
	/// The base screen, an overlay over it and a modal pop-up over both; Current is the first
	/// non-null from the top.
	/// </summary>
	private ShellScreen? _screen, _overlay, _modal;
	private AudioStreamPlayer _sfx = null!, _music = null!;

	private ShellSprites? _sprites;
	public Control? SpritesLayer => _sprites;
	/// <summary>
	/// _recovering stops Recover from re-entering itself. _recoveries counts every recovery and
	/// dropped pop-up over the shell's life; nothing here resets it, and past five the shell stops
	/// trying.
	/// </summary>
	private bool _recovering;
	private int _recoveries;

	/// <summary>
	/// Checks run in order and the first match wins. The I76_SHELL_START test hooks come first,
	/// then the outcome of the last launch, and anything else opens the main menu.
	/// </summary>
	private ShellScreen FirstScreen()
	{
		// "standings:KIND[:team]" shows the standings screen filled with fixed sample rows. KIND
		// "race" or "ctf" picks that kind, and anything else means demolition.
		if (System.Environment.GetEnvironmentVariable("I76_SHELL_START") is { } st && st.StartsWith("standings:", StringComparison.Ordinal))
		{
			var parts = st.Split(':');
			var kind = parts[1] switch { "race" => MeleeKind.Race, "ctf" => MeleeKind.Ctf, _ => MeleeKind.Demolition };
			var rows = new[]
			{
				new StandingRow("Ann", "", 2, 5, 900, 1), new StandingRow("Bob", "", 1, 3, 400, 2),
				new StandingRow("Cy", "", 4, 1, 300, 1), new StandingRow("Di", "", 0, 6, 1200, 2),
				new StandingRow("Ed", "", 3, 2, 100, 3),
			};
			return new StandingsScreen { Rows = rows, TeamPlay = parts.Length > 2 && parts[2] == "team", Kind = kind };
		}
		if (System.Environment.GetEnvironmentVariable("I76_SHELL_START") is { } sm && sm.StartsWith("melee:"))
			return new MeleeScreen { Mode = int.Parse(sm[6..]) };
		// "garage:P:V" must have exactly three parts with numeric project and variant; it opens
		// the chassis form with callbacks that do nothing.
		if (System.Environment.GetEnvironmentVariable("I76_SHELL_START") is { } sg && sg.StartsWith("garage:")
			&& sg.Split(':') is { Length: 3 } gp && int.TryParse(gp[1], out var gProject)
			&& int.TryParse(gp[2], out var gVariant))
			return ChassisForm.Create(this, new MeleeChassis(gProject, gVariant, _ => { }, () => { }));
		if (System.Environment.GetEnvironmentVariable("I76_SHELL_START") == "playoptions") return new PlayOptionsScreen();
		// Acts out a won mission: it finishes a salvage pool for the trip's stem, marks the trip
		// won and applies the salvage to the car. It then saves and opens the trip router.
		if (System.Environment.GetEnvironmentVariable("I76_SHELL_START") == "router")
		{
			var inventory = new SalvagePool(Trip.Stem, (Settings.PlayOptions & 2) != 0)
				.Finish(Vfs.TryRead, Rand);
			Trip.Won();
			var car = Trip.Inventory(this);
			if (car is not null)
			{
				car.MissionWon(null, inventory, Parts, Rand);
				Trip.Save();
			}
			return new TripRouterScreen();
		}
		// Nitro scenario: a win marks the mission done, and the screen opens on the character
		// whose missions include this stem. No match gives FindIndex -1, which Math.Max turns into
		// character 0.
		if (Install.IsNitro && LastLaunch is { Kind: GameKind.Scenario } nl0)
		{
			if (LastResult == MissionResult.Won) NitroProgress.MarkDone(nl0.Mission);
			var chIndex = NitroProgress.Data.Characters.FindIndex(c =>
				c.Missions.Any(m => m.Stem.Equals(nl0.Mission, StringComparison.OrdinalIgnoreCase)));
			return new ScenarioScreen { Character = Math.Max(0, chIndex) };
		}
		// Other scenario launches record a victory with the winner's mass when the melee was won,
		// then return to melee mode 1.
		if (LastLaunch is { Kind: GameKind.Scenario } vl)
		{
			if (LastMelee is { Won: true } w) Victory.Record(vl.Mission, vl.ModelIndex, w.Mass);
			return new MeleeScreen { Mode = 1 };
		}
		// A load error on a launch that no branch above took returns to the melee screen, with the
		// error as its notice.
		if (LoadError is not null && LastLaunch is { Kind: GameKind.AutoMelee or GameKind.Scenario }
			&& !(Install.IsNitro && LastLaunch.Kind == GameKind.Scenario))
			return new MeleeScreen { Mode = LastLaunch.Kind == GameKind.Scenario ? 1 : 0, Notice = LoadError };
		if (LastLaunch is { Kind: GameKind.AutoMelee })
			return new StandingsScreen { Result = LastMelee };
		// Multiplayer with standings rows shows the standings first, and their Then goes back to
		// the melee screen in the net game's mode. Without rows, the melee screen opens directly
		// with any net error as its notice.
		if (LastLaunch is { Kind: GameKind.Multiplayer, Net: { } nl } && LastNet is { Rows.Count: > 0 } rs)
			return new StandingsScreen { Rows = rs.Rows, TeamPlay = rs.TeamPlay, Kind = rs.Kind, Notice = rs.Error,
				Then = () => new MeleeScreen { Mode = nl.Mode } };
		if (LastLaunch is { Kind: GameKind.Multiplayer, Net: { } nlr })
			return new MeleeScreen { Mode = nlr.Mode, Notice = LastNet?.Error };
		// Career outcomes, for non-Nitro trips whose stem does not start with "a01". Won at
		// mission 17 or later shows the credits, then the main menu.
		if (!Install.IsNitro && LastLaunch is { Kind: GameKind.Trip }
			&& !LastLaunch.Mission.StartsWith("a01", StringComparison.OrdinalIgnoreCase))
		{
			switch (LastResult)
			{
				case MissionResult.Won when Trip.Mission >= 17:
					return new CreditsScreen { Then = () => new MainMenuScreen() };
				case MissionResult.Won:
					// Read before Trip.Won() runs. Bit 2 of PlayOptions is the same bit that sets
					// NoSalvage in LaunchTrip; when it is clear, mission 4 ends with DreamOver
					// instead of the usual salvage.
					var dream = Trip.Mission == 4 && (Settings.PlayOptions & 2) == 0;
					Trip.Won();
					if (Trip.Inventory(this) is { } inventory)
					{
						if (dream) inventory.DreamOver();
						else inventory.MissionWon(LastTrip?.State, LastTrip?.Salvage, Parts, Rand);
						Trip.Save();
					}
					return new TripRouterScreen();
				// Quit closes the trip and falls through to the main menu; Reconfigure goes
				// straight back to the router.
				case MissionResult.Quit:
					Trip.Quit();
					break;
				case MissionResult.Reconfigure:
					return new TripRouterScreen();
			}
		}
		return new MainMenuScreen();
	}

	/// <summary>
	/// A hosted shell keeps processing while the tree is paused. The database opens from
	/// DATABASE.MW2 or else database.tvf, and a missing file throws before anything else is built.
	/// </summary>
	public override void _Ready()
	{
		Layer = Hosted is not null ? HostLayer ?? 51 : 50;
		if (Hosted is not null) ProcessMode = ProcessModeEnum.Always;
		Db = ShellDatabase.Open(
			Install.FindFile("DATABASE.MW2")
				?? Install.FindFile("database.tvf")
				?? throw new System.IO.FileNotFoundException("DATABASE.MW2 or database.tvf"),
			true);
		Trip = TripState.Load();
		// Set before Load so the settings are read for the right game.
		ShellSettings.Nitro = Install.IsNitro;
		Settings = ShellSettings.Load();
		I76.Game.Assets.MaterialLibrary.ApplyCarInteriors(Settings.CarInteriors);
		MouseCamera.Confine = Settings.KeepMouseInWindow;
		// The bus levels, and the master bus that a mission's end muted before the reload to the menu.
		I76.Game.Boot.Main.ApplyAudio(Settings);
		// The black fill goes in first, then the frame view. ApplyLook reorders the children to
		// black, backdrop, sprites, view, impact, text. The frame image therefore draws over the
		// HD backdrop and sprites wherever it is transparent.
		AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore });
		_view = new TextureRect { AnchorRight = 1, AnchorBottom = 1, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore };
		AddChild(_view);
		ApplyLook();
		_focusLayer = new PadFocusLayer { Shell = this, Name = "PadFocus" };
		AddChild(_focusLayer);
		_build = new Label
		{
			Text = I76.Game.Boot.BuildInfo.Line, Name = "Build", MouseFilter = Control.MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Right, Modulate = new Color(1, 1, 1, 0.35f),
		};
		_build.AddThemeFontSizeOverride("font_size", 11);
		_build.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight);
		_build.GrowHorizontal = Control.GrowDirection.Begin;
		_build.OffsetLeft = -300; _build.OffsetRight = -6;
		_build.OffsetTop = -20; _build.OffsetBottom = -4;
		AddChild(_build);
		_updateLink = I76.Game.Boot.UpdateNotice.Link();
		AddChild(_updateLink);
		I76.Game.Boot.UpdateNotice.Start(this);
		_sfx = new AudioStreamPlayer { Name = "Click" };
		AddChild(_sfx);
		_voice = new AudioStreamPlayer { Name = "Voice" };
		AddChild(_voice);
		_music = new AudioStreamPlayer { Name = "Music", VolumeDb = -8f }; // below the SFX
		AddChild(_music);
		// A hosted shell skips the music, the first-screen choice and both notices.
		if (Hosted is not null)
		{
			Go(new HostScreen());
			Overlay(Hosted);
			return;
		}
		// Shell track 13 plays CD track 15, or track 10 on Nitro.
		PlayMusic(13);
		ShellScreen first;
		// The I76_SHELL_THROW value "FirstScreen" forces this path. Any failure goes to Recover,
		// which opens the main menu with a notice.
		try
		{
			TestThrow("FirstScreen");
			first = FirstScreen();
		}
		catch (Exception ex)
		{
			Recover(ex, "the way back from the mission");
			return;
		}
		Go(first);
		// Shown once per process through a static flag. The fonts notice is chained to its Closed,
		// because Modal would otherwise Leave this pop-up at once.
		if (I76.Game.Boot.RenderBackend.Compatibility && Settings.Renderer != I76.Game.Boot.RendererChoice.OpenGL && !I76.Game.Boot.RenderBackend.NoticeShown)
		{
			I76.Game.Boot.RenderBackend.NoticeShown = true;
			Modal(new NoticePopup { Sprite = 17, Ok = new Rect2I(119, 61, 42, 16),
				Closed = () => { _screen?.Repaint(); FontsNotice(); },
				Text = "NO VULKAN OR D3D12 DRIVER FOUND. COMPATIBILITY MODE: SOME EFFECTS ARE OFF." });
			return;
		}
		FontsNotice();
	}

	/// <summary>Tells the player once which fonts are missing.</summary>
	private void FontsNotice()
	{
		// The marker file in user storage limits the notice to one showing per user.
		// I76_FONTS_MISSING forces it without writing the marker, and nothing shows when no font
		// is missing.
		var forced = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("I76_FONTS_MISSING"));
		if (Hosted is not null || (!forced && FileAccess.FileExists("user://fonts_notice.done"))) return;
		var missing = HdAssets.MissingFonts();
		if (missing.Count == 0) return;
		if (!forced)
		{
			using var done = FileAccess.Open("user://fonts_notice.done", FileAccess.ModeFlags.Write);
			done?.StoreString("1");
		}
		GD.Print(HdAssets.FontsAdvice(missing));
		Modal(new NoticePopup { Sprite = 17, Ok = new Rect2I(119, 61, 42, 16),
			Closed = () => _screen?.Repaint(),
			Text = HdAssets.FontsNotice(missing) });
	}

	/// <summary>
	/// Frees any HD layers, then rebuilds them unless Faithful is on. Faithful mode uses nearest
	/// filtering and clears the HD font and sprite hooks on the frame, so only the frame image
	/// draws.
	/// </summary>
	private void ApplyLook()
	{
		foreach (var node in new Node?[] { _backdrop, _sprites, Impact, _text })
		{
			if (node is null) continue;
			RemoveChild(node);
			node.QueueFree();
		}
		_backdrop = null;
		_sprites = null;
		Impact = null;
		_text = null;
		_view.TextureFilter = Faithful ? CanvasItem.TextureFilterEnum.Nearest : CanvasItem.TextureFilterEnum.Linear;
		if (Faithful)
		{
			Frame.HdFonts = null;
			Frame.HasHdSprite = null;
			return;
		}
		_backdrop = new ShellBackdrop { Name = "Backdrop" };
		AddChild(_backdrop);
		ShellGlyphs.Load(Install.FindFile("Lee_____.ttf"));
		Frame.HdFonts = f => ShellGlyphs.Face(f.Record) is not null;
		_sprites = new ShellSprites { Frame = Frame, Nitro = Install.IsNitro, Name = "Sprites" };
		AddChild(_sprites);
		// Moved to index 1 and 2, ahead of the view, so both draw under the frame; Impact and the
		// text layer go just above the view.
		MoveChild(_backdrop, 1);
		MoveChild(_sprites, 2);
		Impact = new ImpactLayer { Name = "Impact" };
		AddChild(Impact);
		_text = new ShellTextLayer { Frame = Frame, Name = "Text" };
		AddChild(_text);
		MoveChild(Impact, _view.GetIndex() + 1);
		MoveChild(_text, _view.GetIndex() + 2);
	}

	/// <summary>
	/// Reloads the settings from storage and changes only Look1997 before saving, so other
	/// in-memory setting values are not written. It then mirrors the value into Settings and tells
	/// the screen.
	/// </summary>
	public void SwitchLook()
	{
		_faithful = !_faithful;
		ApplyLook();
		var saved = ShellSettings.Load();
		saved.Look1997 = Faithful;
		saved.Save();
		Settings.Look1997 = Faithful;
		_screen?.LookChanged();
		(_overlay ?? _screen)?.Repaint();
	}

	public void Sound(int record)
	{
		var key = (record, I76.Game.Assets.HiFiAudio.Enabled); // the setting is part of the answer
		// On a cache miss the stream is built once and stored, null included; a null stream plays
		// nothing.
		if (!_sounds.TryGetValue(key, out var stream)) _sounds[key] = stream = WaveStream(record);
		if (stream is null) return;
		_sfx.Stream = stream; _sfx.Play();
	}

	/// <summary>
	/// Non-Nitro installs add 2 to the shell track (13 becomes 15). Nitro maps 8 to 4 and 13 to 10
	/// and keeps other numbers. With no file found, the music stops.
	/// </summary>
	public void PlayMusic(int shellTrack, bool loop = true)
	{
		var track = Install.IsNitro
			? shellTrack switch { 8 => 4, 13 => 10, _ => shellTrack }
			: shellTrack + 2;
		var path = I76.Game.Assets.CdMusic.Path(Install, track);
		if (path is null) { _music.Stop(); return; }
		_music.Stream = new AudioStreamMP3 { Data = System.IO.File.ReadAllBytes(path), Loop = loop };
		ApplyMusicLevel();
		_music.Play();
	}
	/// <summary>AudioStreamMP3 has no volume of its own, so it goes on the player.</summary>
	public void ApplyMusicLevel() => _music.VolumeDb = Settings.MusicDb;
	public void StopMusic() => _music.Stop();

	public const string CarriedMusicName = "CarriedMusic";
	/// <summary>Moves the playing music node to the tree's root so it carries
	/// over into what is launched next.</summary>
	public void CarryMusic()
	{
		if (!_music.Playing) return;
		var root = GetTree().Root;
		root.GetNodeOrNull(CarriedMusicName)?.Free();
		_music.Name = CarriedMusicName; _music.ProcessMode = ProcessModeEnum.Always;
		_music.GetParent().RemoveChild(_music);
		root.AddChild(_music);
	}
	/// <summary>
	/// Called from outside with the tree, because the carried node outlives this shell.
	/// </summary>
	public static void DropCarriedMusic(SceneTree tree) => tree.Root.GetNodeOrNull(CarriedMusicName)?.QueueFree();

	/// <summary>
	/// Updated by real input, by scripted events and by pad steps through _Input. Mouse motion with
	/// no movement and stick values of 0.5 or less do not count.
	/// </summary>
	private ulong _lastInput = 0;
	public ulong SinceInput => Time.GetTicksMsec() - _lastInput;

	public override void _Input(InputEvent e)
	{
		// The mission list and the editor's picker (F9, F8) lie over the menus and take the input.
		if (GetParent()?.GetNodeOrNull("MissionList") is not null || GetParent()?.GetNodeOrNull("EditorPicker") is not null) return;
		if (e is InputEventMouseButton or InputEventKey or InputEventJoypadButton
			|| (e is InputEventMouseMotion m && (m.Relative.X != 0 || m.Relative.Y != 0))
			|| (e is InputEventJoypadMotion j && Math.Abs(j.AxisValue) > 0.5f))
			_lastInput = Time.GetTicksMsec();

		if (e is InputEventMouse em)
		{
			// Mouse events are mapped to shell coordinates. Any button or real movement hands
			// focus back from the gamepad.
			Mouse = ToShell(em.Position);
			if (e is InputEventMouseButton || e is InputEventMouseMotion { Relative: var delta }
				&& (delta.X != 0 || delta.Y != 0)) PadFocusOff();
		}
		var capture = Capture;
		// Control setup takes priority over every hotkey: a fresh key, any mouse button, or a pad
		// button that has a name ends the capture.
		if (capture is not null && (e is InputEventKey { Pressed: true, Echo: false } or InputEventMouseButton { Pressed: true }
			|| e is InputEventJoypadButton { Pressed: true } && Controls.NameOf(e) is not null))
		{
			Capture = null;
			capture(Controls.NameOf(e)!);
			return;
		}
		// Ctrl+F8 toggles car materials, but only where the screen allows look switching and no
		// pop-up is open. It is tested before the plain F8 editor key.
		if (e is InputEventKey { Pressed: true, Echo: false, CtrlPressed: true, AltPressed: false,
				ShiftPressed: false, Keycode: Key.F8 } && (_screen?.SwitchesLook ?? false) && _modal is null)
		{
			GetViewport().SetInputAsHandled();
			GD.Print("car materials " + (I76.Game.Assets.MaterialLibrary.ToggleCarMaterials() ? "on" : "off"));
			return;
		}
		if (e is InputEventKey { Pressed: true, Echo: false } kp && (_screen?.SwitchesLook ?? false) && _modal is null
			&& GameKeys.CommandOf(kp) == GameKey.MaterialsToggle)
		{
			GetViewport().SetInputAsHandled();
			SwitchLook();
			return;
		}
		// With the developer panel up, the shell takes no hotkeys, clicks, keys or typing.
		if (_devPanel is not null) return; // the panel owns its key while it is up
		// Ctrl with ` or F2 opens the panel on the main menu only, and only for developer builds
		// or the developer-tools setting.
		if (e is InputEventKey { Pressed: true, Echo: false, CtrlPressed: true } kd
			&& kd.Keycode is Key.Quoteleft or Key.F2 && Current is MainMenuScreen)
		{
			if (Developer || Settings.DeveloperTools)
			{
				GetViewport().SetInputAsHandled();
				ToggleDevPanel();
				return;
			}
		}
		if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F9 } && Current is MainMenuScreen)
		{ GetViewport().SetInputAsHandled(); MissionList(); return; }
		if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F8 } && Current is MainMenuScreen && OnEditor is not null)
		{ GetViewport().SetInputAsHandled(); OpenEditor(); return; }
		// Notches add up until the next frame: up counts +1, down -1.
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }) _wheelPending++;
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }) _wheelPending--;
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _clickPending = true;
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }) _rightPending = true;
		if (e is InputEventKey { Pressed: true } k)
		{
			// Held-key repeats are dropped, except Backspace, which is queued on each repeat.
			if (!k.Echo) _keys.Enqueue(k.Keycode);
			else if (k.Keycode == Key.Backspace) _keys.Enqueue(Key.Backspace); // an editing control wants the repeat

			// TextEntry.Typed returns '\0' when the key types nothing; anything else is kept for
			// this frame's Typed.
			var c = TextEntry.Typed((int)k.Unicode, (int)k.KeyLabel,
				k.ShiftPressed, k.CtrlPressed || k.AltPressed || k.MetaPressed);
			if (c != '\0') _typed.Append(c);
		}
	}

	/// <summary>
	/// Inverts the aspect-keeping letterbox of the frame view. With a 1280×720 viewport, the scale
	/// is min(2, 1.5) = 1.5 and the offset is (160, 0), so (640, 360) maps to (320, 240). Points in
	/// the bars map outside 0–639 × 0–479.
	/// </summary>
	private Vector2I ToShell(Vector2 p)
	{
		var viewport = GetViewport().GetVisibleRect().Size;
		var scale = Math.Min(viewport.X / 640f, viewport.Y / 480f);
		var offset = (viewport - new Vector2(640, 480) * scale) / 2;
		var shell = (p - offset) / scale;
		return new Vector2I((int)shell.X, (int)shell.Y);
	}

	/// <summary>
	/// The script frame counter and pending wait are static, so a script keeps going across the
	/// shell being rebuilt after a mission; switching games restarts them.
	/// </summary>
	internal static void ResetForGameSwitch() { _frame = 0; _waiting = null; }

	/// <summary>A script is pacing itself against something the engine does:
	/// until the wait's test passes the script waits too.</summary>
	private static Func<bool>? _waiting;
	public static bool ScriptWaiting => _waiting is not null;

	/// <summary>
	/// I76_SHELL_INPUT holds "cmd:arg@frame" entries separated by ';'. Entries without exactly one
	/// '@' or without a ':' are dropped. Only the first ':' splits, so "click:320,240@30" becomes
	/// (30, "click", "320,240").
	/// </summary>
	private readonly List<(int Frame, string Command, string Arg)> _script = (System.Environment.GetEnvironmentVariable("I76_SHELL_INPUT") ?? "")
		.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('@'))
		.Where(p => p.Length == 2 && p[0].Contains(':'))
		.Select(p => (int.Parse(p[1]), p[0][..p[0].IndexOf(':')], p[0][(p[0].IndexOf(':') + 1)..])).ToList();
	private static int _frame;

	/// <summary>
	/// While a wait's test fails, the frame counter does not advance, so every later entry moves
	/// back by the frames spent waiting. Entries sharing a frame run in list order.
	/// </summary>
	private void Scripted()
	{
		if (_waiting is { } wait)
		{
			if (!wait()) return;
			_waiting = null;
		}
		_frame++;
		foreach (var (frame, cmd, arg) in _script.Where(e => e.Frame == _frame))
		{
			_lastInput = Time.GetTicksMsec(); // a scripted event is input too
			GD.Print($"shell: script {cmd}:{arg}@{frame} on {Current?.GetType().Name}");
			// These commands take "x,y" in shell coordinates.
			if (cmd is "move" or "click" or "rclick" && arg.Split(',') is { Length: 2 } at)
				Mouse = new Vector2I(int.Parse(at[0]), int.Parse(at[1]));
			if (cmd == "click") _clickPending = true;
			// "hold:x,y" clicks there and keeps MouseHeld true until "release".
			if (cmd == "hold" && arg.Split(',') is { Length: 2 } hd)
			{ Mouse = new Vector2I(int.Parse(hd[0]), int.Parse(hd[1])); _clickPending = true; _scriptHeld = true; }
			if (cmd == "release") _scriptHeld = false;
			if (cmd == "rclick") _rightPending = true;
			if (cmd == "wheel") _wheelPending += arg == "up" ? 1 : -1;
			if (cmd == "press" && Capture is { } cap) { Capture = null; cap(arg); }
			// F9 and F8 on the main menu are run directly, since only _Input handles them as
			// hotkeys; other keys go to the screen's queue.
			if (cmd == "key" && Enum.TryParse<Key>(arg, true, out var key))
			{
				if (key == Key.F9 && Current is MainMenuScreen) MissionList();
				else if (key == Key.F8 && Current is MainMenuScreen) OpenEditor();
				else _keys.Enqueue(key);
			}
			// "launch:kind,mission,car" with kind scenario, melee or anything else for a trip. A
			// trip stem like "t05…" also sets Trip.Mission to 5.
			if (cmd == "launch" && arg.Split(',') is { Length: 3 } l)
			{
				var kind = l[0] switch { "scenario" => GameKind.Scenario, "melee" => GameKind.AutoMelee, _ => GameKind.Trip };
				if (kind == GameKind.Trip && l[1].Length >= 3 && char.ToLowerInvariant(l[1][0]) == 't'
					&& int.TryParse(l[1][1..3], out var lm)) Trip.Mission = lm;
				Launch(new ShellLaunch(l[1], kind, l[2]) { Driver = "Capture" });
			}
			// "trip:stem,car" starts a new trip at the mission number in the stem's second and
			// third characters, with that stock car.
			if (cmd == "trip" && arg.Split(',') is { Length: 2 } tr
				&& tr[0].Length >= 3 && int.TryParse(tr[0][1..3], out var mo))
			{ Trip.New(); Trip.Mission = mo; LaunchTrip(Trip.StockCar(this, tr[1]), null); }
			if (cmd == "overlay" && arg == "controls") Overlay(new ControlsScreen(null));
			if (cmd == "overlay" && arg == "mouse") Overlay(new MouseOptionsScreen(null));
			if (cmd == "overlay" && arg == "graphics") Overlay(new GraphicsScreen());
			if (cmd == "overlay" && arg == "play") Overlay(new PlayOptionsScreen());
			if (cmd == "overlay" && arg == "audio") Overlay(new AudioScreen());

			if (cmd == "type") _typed.Append(arg);

			// A key event with its modifiers: "code,unicode,shift,ctrl,alt"
			if (cmd == "keyev" && arg.Split(',') is { Length: >= 2 } kv
				&& Enum.TryParse<Key>(kv[0], true, out var kvk))
			{
				var mods = kv[2..];
				var ev2 = new InputEventKey
				{
					Keycode = kvk, PhysicalKeycode = kvk, KeyLabel = kvk,
					Unicode = uint.Parse(kv[1]), Pressed = true,
					ShiftPressed = mods.Contains("shift"),
					CtrlPressed = mods.Contains("ctrl"),
					AltPressed = mods.Contains("alt"),
				};
				Input.ParseInputEvent(ev2); // -> _Input, like any real key
			}
			// "wait:games=N" holds the script until the current screen is a melee screen reporting
			// at least N games.
			if (cmd == "wait" && arg.Split('=') is { Length: 2 } w && w[0] == "games" && int.TryParse(w[1], out var games))
				_waiting = () => Current is MeleeScreen { GamesFound: var g } && g >= games;
		}
	}

	/// <summary>
	/// The script and pad navigation run before the latching below, so the clicks and keys they set
	/// belong to this frame.
	/// </summary>
	public override void _Process(double delta)
	{
		using var hitch = Hitch.Time(Hitch.Phase.Shell);
		if (_script.Count > 0) Scripted();
		Delta = delta;
		PadNavigate(delta);
		Typed = _typed.ToString();
		if (Typed.Length > 0 && _script.Count > 0) GD.Print($"shell: typed \"{Typed}\"");
		_typed.Clear();
		Clicked = _clickPending;
		Wheel = _wheelPending;
		_wheelPending = 0;
		_clickPending = false;
		RightClicked = _rightPending;
		_rightPending = false;
		// Escape opens the options only with no overlay or pop-up and a screen that allows it. A
		// hosted chassis form cancels its melee instead.
		if (_modal is null && _overlay is null && _keys.Contains(Key.Escape) && _screen is { EscapeOpensOptions: true })
		{
			_keys.Clear();
			if (Hosted is null) Overlay(new OptionsScreen());
			else if (_screen is IChassisForm form) form.CancelMelee();
		}
		var current = Current;
		var modal = _modal;
		// When the failure came from the pop-up itself, or from a pop-up opened during this tick,
		// only that pop-up is dropped; anything else goes back to the main menu.
		try { current?.Tick(); }
		catch (Exception ex) when (_modal is not null && (ReferenceEquals(_modal, current) || !ReferenceEquals(_modal, modal)))
		{ DropModal(ex); }
		catch (Exception ex) { Recover(ex, current?.GetType().Name ?? ""); }
		_keys.Clear();
		if (Impact is not null) Impact.Visible = _modal is null && _overlay is null;
		if (_build is not null) _build.Visible = _screen is MainMenuScreen && _modal is null && _overlay is null;
		if (_updateLink is not null) _updateLink.Visible = (_build?.Visible ?? false) && I76.Game.Boot.UpdateNotice.Line is not null;
		var transparent = _screen is { TransparentFrame: true };
		// An upscaled backdrop needs a transparent frame so it shows through. Keep then picks the
		// screen's own mask or the difference mask of the still.
		Frame.Transparent = Upscaled | transparent;
		Frame.Keep = transparent ? _screen!.FrameKeep : Kept(Frame.Record, Frame.Native);
		var image = Frame.Present();
		if (image is not null)
		{
			// The texture is made once from the first image, then updated in place.
			if (_tex is null)
			{
				_tex = ImageTexture.CreateFromImage(image);
				_view.Texture = _tex;
			}
			else _tex.Update(image);
			// While the frame shows black, record 0 hides the backdrop and the text layer is
			// hidden.
			_backdrop?.Show(Frame.ShowingBlack ? 0 : Frame.Record, Frame.ShowingBlack ? 0 : Frame.Native, Frame.Edits, Frame.EditsVersion);
			if (_text is not null) _text.Visible = !Frame.ShowingBlack;
		}
	}

	public bool OverlayOpen => _overlay is not null;

	/// <summary>
	/// Past five recoveries this escalates to Recover. Otherwise the pop-up is cleared before its
	/// Leave runs, and the screen beneath is repainted under a notice.
	/// </summary>
	private void DropModal(Exception ex)
	{
		var popup = _modal;
		GD.PrintErr($"shell: the pop-up {popup?.GetType().Name} failed: {ex}");
		if (++_recoveries > 5) { Recover(ex, popup?.GetType().Name ?? ""); return; }
		_modal = null;
		try { popup?.Leave(); }
		catch (Exception cex) { GD.PrintErr($"shell: closing {popup?.GetType().Name} failed: {cex}"); }
		try
		{
			(_overlay ?? _screen)?.Repaint();
			Modal(new NoticePopup { Sprite = 17, Ok = new(119, 61, 42, 16),
				Closed = () => (_overlay ?? _screen)?.Repaint(),
				Text = "SOMETHING WENT WRONG THERE (DETAILS IN THE LOG)." });
		}
		catch (Exception nex) { Recover(nex, "the screen under a failed pop-up"); }
	}

	/// <summary>
	/// Lets a test make the named step throw through I76_SHELL_THROW.
	/// </summary>
	private static void TestThrow(string where)
	{
		var t = System.Environment.GetEnvironmentVariable("I76_SHELL_THROW");
		if (t == where) throw new InvalidOperationException($"I76_SHELL_THROW={where}");
	}

	/// <summary>The shell's own last line of defence: back to the main menu
	/// with a notice.</summary>
	private void Recover(Exception ex, string where)
	{
		GD.PrintErr($"shell: {where} failed: {ex}");
		if (_recovering || ++_recoveries > 5) return;
		_recovering = true;
		try
		{
			_modal = null; _overlay = null;
			if (Hosted is not null) { HostDone?.Invoke(); return; }
			Go(new MainMenuScreen());
			Modal(new NoticePopup { Sprite = 17, Ok = new(119, 61, 42, 16),
				Closed = () => _screen?.Repaint(),
				Text = "SOMETHING WENT WRONG THERE (DETAILS IN THE LOG). LOAD A BOOKMARK TO GO ON." });
		}
		catch (Exception ex2) { GD.PrintErr($"shell: the main menu failed too: {ex2}"); }
		finally { _recovering = false; }
	}

	public ShellScreen? Underneath => _screen;
	public ShellScreen? Current => _modal ?? _overlay ?? _screen;

	/// <summary>
	/// The overlay and pop-up stay put. A failing Leave is logged and ignored. A failing Enter
	/// drops a pop-up it opened, or otherwise recovers.
	/// </summary>
	public void Go(ShellScreen next)
	{
		Impact?.Clear();
		try { _screen?.Leave(); }
		catch (Exception ex) { GD.PrintErr($"shell: leaving {_screen?.GetType().Name} failed: {ex}"); }
		_screen = next;
		next.Shell = this;
		var modal = _modal;
		try
		{
			TestThrow(next.GetType().Name);
			next.Enter();
		}
		catch (Exception ex) when (_modal is not null && !ReferenceEquals(_modal, modal)) { DropModal(ex); }
		catch (Exception ex) { Recover(ex, next.GetType().Name ?? ""); }
	}

	/// <summary>
	/// Passing null closes the overlay and repaints the base screen. Exceptions here reach the
	/// caller.
	/// </summary>
	public void Overlay(ShellScreen? overlay)
	{
		_overlay?.Leave();
		_overlay = overlay;
		if (overlay is not null) { overlay.Shell = this; overlay.Enter(); }
		else _screen?.Repaint();
	}

	/// <summary>A pop-up above the screen; what is underneath is left as it is.</summary>
	public bool ModalOpen => _modal is not null;

	/// <summary>
	/// Closing with null repaints nothing, so pop-ups repaint through their Closed callback.
	/// </summary>
	public void Modal(ShellScreen? popup)
	{
		_modal?.Leave();
		_modal = popup;
		if (popup is not null)
		{
			popup.Shell = this;
			TestThrow(popup.GetType().Name);
			popup.Enter();
		}
	}

	/// <summary>
	/// Moving to the view's index pushes the view up one, so the layer draws beneath the frame.
	/// </summary>
	public void AddLayer(Control c, bool underFrame) { AddChild(c); if (underFrame) MoveChild(c, _view.GetIndex()); }

	public void AddLayerOverFrame(Control c) { AddChild(c); MoveChild(c, _view.GetIndex() + 1); }

	public Action? OnMissionList { get; init; }
	public void MissionList() => OnMissionList?.Invoke();
	public Action? OnEditor { get; init; }
	public void OpenEditor() => OnEditor?.Invoke();

	/// <summary>
	/// Nitro installs skip the trip save.
	/// </summary>
	public void Launch(ShellLaunch l)
	{
		if (!Install.IsNitro) Trip.Save();
		CarryMusic();
		OnLaunch(l);
	}

	/// <summary>A career mission, run with the trip's own car.</summary>
	public void LaunchTrip(I76.Sim.Trip.TripInventory inv, byte[]? resume = null)
	{
		I76.Formats.Vfs.AssetVfs.Addon["vehscn.vcf"] = inv.ToCar().ToVcf();
		Launch(new ShellLaunch(Trip.Stem, GameKind.Trip, "vehscn.vcf")
		{ State = inv.State(), NoSalvage = (Settings.PlayOptions & 2) != 0,
		  TripStart = new TripStart(Trip.Mission, inv.Save()), Resume = resume });
	}

	public void Quit()
	{
		Trip.Save();
		I76.Game.Boot.EngineThreads.QuitWhenDone(GetTree());
	}

	public void SwitchGame()
	{
		Trip.Save();
		I76.Game.Boot.GameSwitch.ToChooser(GetTree());
	}

	/// <summary>
	/// Returns null when the record has no parsable wave. A hi-fi replacement of the same length is
	/// preferred when one loads.
	/// </summary>
	private AudioStream? WaveStream(int record)
	{
		var pcm = SoundFiles.Parse(Db.Wave(record));
		if (pcm is null) return null;
		if (I76.Game.Assets.HiFiAudio.Load(AudioPack.ShellName(record), Install.IsNitro, false, pcm.Seconds) is { } hifi) return hifi;
		return I76.Game.Assets.AudioBank.ToStream(pcm);
	}

	/// <summary>
	/// _focus keeps the focused rectangle rather than an index, so focus survives a screen
	/// rebuilding its regions. _padFor notices a screen change.
	/// </summary>
	private bool _padFocusOn;
	private NavRect? _focus;
	private ShellScreen? _padFor;
	private readonly PadRepeater _padNav = new();

	/// <summary>The control the gamepad has settled on, while it has the focus.</summary>
	public NavRect? PadFocus => _padFocusOn ? _focus : null;

	private void PadFocusOff() => _padFocusOn = false;

	/// <summary>
	/// Returns the exact match, or else the region whose centre is nearest by squared distance.
	/// Returns -1 with no focus or no regions. With a focus centred at (100,100), centres (110,100)
	/// and (100,130) score 100 and 900, so the first wins.
	/// </summary>
	private static int IndexOf(IReadOnlyList<PadRegion> regions, NavRect? at)
	{
		if (at is not { } focus || regions.Count == 0) return -1;
		var best = -1;
		var bestDistance = float.MaxValue;
		for (var i = 0; i < regions.Count; i++)
		{
			var rect = regions[i].Rect;
			if (rect == focus) return i;
			var distance = (rect.CenterX - focus.CenterX) * (rect.CenterX - focus.CenterX)
				+ (rect.CenterY - focus.CenterY) * (rect.CenterY - focus.CenterY);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = i;
			}
		}
		return best;
	}

	/// <summary>
	/// While text is being edited, any pad step ends the editing. Screens that own the pad, pad
	/// setup screens and an active capture get no navigation and lose their remembered focus.
	/// </summary>
	private void PadNavigate(double dt)
	{
		var screen = Current;
		if (screen is { TextEditing: true } && Capture is null)
		{
			var typing = Controls.PadSource.Read();
			var raw = typing.Count > 0 && Controls.Focused() ? typing[0] : default;
			if (_padNav.Update(ref raw, dt).Any)
			{
				screen.StopEditing();
				_padNav.Settle();
			}
			return;
		}
		if (screen is null || Capture is not null || screen.OwnsPad
			|| screen is ControllerScreen or JoystickScreen or PadDeadZoneScreen)
		{
			_padNav.Settle();
			_padFor = null;
			return;
		}
		var pads = Controls.PadSource.Read();
		var pad = pads.Count > 0 && Controls.Focused() ? pads[0] : default;
		// A new screen starts without focus and with the repeater settled.
		if (!ReferenceEquals(screen, _padFor))
		{
			_padFor = screen;
			_focus = null;
			_padNav.Settle();
		}
		var step = _padNav.Update(ref pad, dt);
		var regions = screen.PadRegions;
		var index = IndexOf(regions, _focus);
		if (step.Any)
		{
			// The first move or Accept only shows the focus, and picks a starting region when none
			// matches.
			if (!_padFocusOn && regions.Count > 0 && (step.Dir != NavDir.None || (step.Buttons & PadButtons.Accept) != 0))
			{
				_padFocusOn = true;
				if (index < 0) index = PadNav.Pick([.. regions.Select(r => r.Rect)], -1, NavDir.Down);
			}
			else if (step.Dir != NavDir.None && regions.Count > 0)
			{
				// The focused region's Edge callback may take the move itself; if it does, the
				// regions are read again and the focus is found anew.
				if (index >= 0 && (regions[index].Edge?.Invoke(step.Dir) ?? false))
				{
					_padFocusOn = true;
					regions = screen.PadRegions;
					index = IndexOf(regions, _focus);
				}
				else
				{
					var next = PadNav.Pick([.. regions.Select(r => r.Rect)], index, step.Dir);
					_padFocusOn = true;
					if (next >= 0 && next != index)
					{
						index = next;
						// The click sound plays only when the focus actually moves.
						Sound(82);
					}
					else if (index < 0 && next >= 0) index = next;
				}
			}
			else if ((step.Buttons & PadButtons.Accept) != 0)
			{
				// With no regions, Accept clicks wherever the mouse is. Otherwise it clicks the
				// centre of the focused region.
				if (regions.Count == 0) _clickPending = true;
				else if (index >= 0)
				{
					_focus = regions[index].Rect;
					Mouse = Centre(regions[index].Rect);
					_clickPending = true;
				}
			}
			// Back sends Escape everywhere but the main menu, while Menu always does.
			if ((step.Buttons & PadButtons.Back) != 0 && screen is not MainMenuScreen) _keys.Enqueue(Key.Escape);
			if ((step.Buttons & PadButtons.Menu) != 0) _keys.Enqueue(Key.Escape);
		}
		if (index >= 0) _focus = regions[index].Rect;
		else if (regions.Count == 0) _focus = null;
		// While the pad has focus, the mouse follows the focused region's centre.
		if (_padFocusOn && _focus is { } focus) Mouse = Centre(focus);
	}

	private static Vector2I Centre(NavRect r) => new((int)r.CenterX, (int)r.CenterY);
}
