/*
 * Runs the startup sequence each time the main scene enters the tree, including after the scene is
 * reloaded. It installs watchers and applies display settings, then picks one path: a
 * bake-and-quit run, the installer or chooser, the intro movies and menu, or loading a mission.
 * Loading puts a loading card up, builds the world root, camera and overlay, runs LoadMission and
 * the finish steps, and then fades the card out. Static flags and fields such as NextMission,
 * _launch and _lastNet carry state between reloads, and each is cleared where it is used.
 */
using Godot;
using I76.Formats.Audio;
using I76.Formats.Installers;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Camera;
using I76.Game.Editor;
using I76.Game.Shell;
using I76.Game.Ui;
using I76.Game.World;
using I76.Sim.Views;
using System;
using System.IO;
using System.Linq;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
	/// <summary>
	/// Being async void, every await hands control back to Godot mid-startup, so later steps can
	/// run after the node has left the tree.
	/// </summary>
	public override async void _Ready()
	{
		SwitchTimer.Mark("scene ready", false);
		HeapTrim.Configure();
		GcStress.Install();
		MainThread.Mark();
		if (!EditorSession.Active)
		{
			Stash.Drop();
		}
		LogFile.InstallForced();
		VramWatch.Install(GetTree());
		// Only the first pass with _buildPrinted false prints build and renderer info and applies
		// the startup choices.
		if (!_buildPrinted)
		{
			_buildPrinted = true;
			GD.Print(BuildInfo.Line);
			GD.Print(RenderBackend.Describe());
			if (RenderBackend.Compatibility)
			{
				GD.Print("renderer: Compatibility (OpenGL): SSAO and some finer effects are off (docs/compatibility-renderer.md)");
			}
			var startup = ShellSettings.Load();
			StartupSettings.PickAtStart(startup.LogFile, startup.Renderer, MicNames.OpensInput(startup.CbMic));
			HiFiAudio.Probe();
		}

		var args = OS.GetCmdlineUserArgs();
		// The bake flag needs a path after it; if it is the last argument, startup carries on
		// normally. The exit code is 0 when the pack is written and 1 otherwise.
		var bake = Array.IndexOf(args, "--bake-ground-pack");
		if (bake >= 0 && bake + 1 < args.Length)
		{
			SetProcess(false);
			GetTree().Quit(TerrainMaterials.WritePrebaked(args[bake + 1]) ? 0 : 1);
			return;
		}

		_opt = LaunchOptions.Parse(OS.GetCmdlineUserArgs());
		var given = _opt.Install;
		// Only an explicit install that fails the check quits with code 1; an empty or missing one
		// falls through to the not-found screen further down.
		if (!string.IsNullOrEmpty(given) && !InstallSearch.IsInstall(given))
		{
			GD.PrintErr("I26: " + given + " is not an Interstate '76 install (no such folder, or no I76.ZFS / nitro.zfs in it)");
			SetProcess(false);
			GetTree().Quit(1);
			return;
		}

		var settings = ShellSettings.Load();
		FrameLimiter.Apply(settings);
		WindowApplier.Apply(settings, true);
		RenderScale.Apply(settings);
		ViewFov.Apply(settings.FieldOfView);
		if (ShaderSmoke.Requested)
		{
			SetProcess(false);
			AddChild(new ShaderSmoke());
			return;
		}
		SwitchProbe.Install(GetTree());

		var installer = _opt.FromInstaller;
		// CommandLineHandled is static and set before the screen is added, so the scene reload
		// after installing does not start the installer again.
		if (installer != null && !InstallerScreen.CommandLineHandled)
		{
			InstallerScreen.CommandLineHandled = true;
			_installerOnly = true;
			AddChild(new InstallerScreen
			{
				AutoInstaller = installer,
				AutoTarget = _opt.InstallerTarget,
				OnInstalled = _ => GetTree().ReloadCurrentScene(),
			});
			return;
		}
		if (_opt.Choose)
		{
			_chooser = true;
			_installerOnly = true;
			ShowChooser();
			return;
		}

		try
		{
			// I/O or access errors while reading the install fall back to non-Nitro; other
			// exceptions propagate.
			ShellSettings.Nitro = _opt.Install != null && new GameInstall(_opt.Install).IsNitro;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			ShellSettings.Nitro = false;
		}

		var root = _opt.Install;
		if (!string.IsNullOrEmpty(root))
		{
			var app = ExtractionPlaces.AppFolder(OS.GetExecutablePath());
			// Candidate folders are the app folder, its parent (null when there is no app folder),
			// and the local root.
			ExeRepair.Repair(root, [app, app == null ? null : Path.GetDirectoryName(app), LaunchOptions.LocalRoot()], s => GD.Print(s));
		}
		CompanionSounds.Locator = LaunchOptions.FindI76Install;
		PaintOfCar = CarPaints.Of;
		_lookSaved = ShellSettings.Load().Look1997;
		// The saved look setting can only switch 1997 mode on, never off.
		_opt.Mode1997 |= _lookSaved;
		if (_opt.Install != null)
		{
			EditorSession.Install = new GameInstall(_opt.Install);
		}
		// EnvTaken makes I76_EDITOR start an editor session at most once, even across reloads.
		if (!EditorSession.EnvTaken)
		{
			var editorFile = System.Environment.GetEnvironmentVariable("I76_EDITOR");
			if (!string.IsNullOrEmpty(editorFile))
			{
				EditorSession.EnvTaken = true;
				EditorSession.Begin(editorFile);
				_opt.MissionGiven = true;
			}
		}
		// _cmdLine keeps whether the first pass had a mission given; later passes do not overwrite
		// it.
		if (!_cmdLineKnown)
		{
			_cmdLine = _opt.MissionGiven;
			_cmdLineKnown = true;
		}

		ExitWatchdog.Install(GetTree());
		HitchWatch.Install(GetTree());
		MusicProbe.Install(GetTree());
		Controls.InstallDir = _opt.Install;
		GameKeys.InstallDir = _opt.Install;
		if (_opt.Install != null)
		{
			ShellSettings.Load();
			BootSplash.Show(this, _opt.Install, _opt.Mode1997);
		}

		if (NextMission != null && _launch is { Kind: GameKind.Multiplayer, Net: { } net })
		{
			NextMission = null;
			ApplyNetLaunch(_launch, net);
		}

		LoadingScreen card = null;
		if (_opt.Network && _opt.Install != null)
		{
			_loading = true;
			card = new LoadingScreen
			{
				Install = new GameInstall(_opt.Install),
				Faithful = _opt.Mode1997,
				Name = "Loading",
			};
			AddChild(card);
			await card.FadeIn();
			BootSplash.Dismiss(false);
			// The co-op briefing plays only for a client that is connecting straight into a
			// mission, not into a lobby, and only when movies are not skipped.
			if (_launch is { Kind: GameKind.Multiplayer, Net: { Coop: true, Connect: not null, InLobby: false } } && !_opt.SkipMovies)
			{
				await CoopBriefing(_launch.Mission);
			}
			// When the network start fails, startup stops here and the loading card is left to
			// ConnectNetwork.
			if (!await ConnectNetwork(card))
			{
				return;
			}
		}

		if (EditorSession.Active)
		{
			_opt.Mission = EditorSession.Mission;
			_opt.MissionGiven = true;
			NextMission = null;
			if (EditorSession.Playtest)
			{
				_opt.Drive ??= "";
				_opt.Melee = true;
			}
			else
			{
				_opt.Drive = null;
				_editorMode = true;
			}
			_opt.NoMusic = true;
			_opt.SkipMovies = true;
		}

		var next = NextMission;
		if (next != null)
		{
			_opt.Mission = next;
			_opt.MissionGiven = true;
			// The car falls back from the launch car to DebugCar to an empty string, and only when
			// Drive is unset; a DevCar then overrides it and turns melee off.
			_opt.Drive ??= _launch?.Car ?? DebugCar ?? "";
			NextMission = null;
			if (DevCar is { } devCar)
			{
				_opt.Drive = devCar;
				_opt.Melee = false;
			}
			if (_opt.Install != null)
			{
				var found = new GameInstall(_opt.Install).FindMission(next);
				// A mission resolved to a file without a .msn extension is run as melee.
				if (found != null && !found.EndsWith(".msn", StringComparison.OrdinalIgnoreCase))
				{
					_opt.Melee = true;
				}
			}
		}
		else if ((!_opt.MissionGiven || _backToMenu) && _opt.Install != null)
		{
			// The menu path is taken when no mission was given or a mission asked to return to the
			// menu.
			var install = new GameInstall(_opt.Install);
			// The skip-intro setting counts only before the menu has first been shown.
			var movies = IntroMovies.Startup(_opt.Movie, _menuShown, _opt.SkipMovies, !_menuShown && ShellSettings.Load().SkipIntro);
			_menuShown = true;
			_backToMenu = false;
			_inMenu = true;
			// The last network state and load error are taken and cleared here, so the menu shows
			// them once.
			var lastNet = _lastNet;
			_lastNet = null;
			var loadError = _lastLoadError;
			_lastLoadError = null;
			I76.Game.Shell.Shell.DropCarriedMusic(GetTree());
			// The stand-by card comes down before the movies and the menu, which sit under its layer.
			BootSplash.Dismiss(false);
			PlayMovies(install, movies, () => ShowMenu(install, lastNet, loadError), 0, false, null);
			_lastResult = MissionResult.FirstEntry;
			return;
		}

		// The briefing-during-load path is only used when no network loading card is already up.
		var briefing = card == null ? BriefingDuringLoad() : null;
		if (_opt.Install != null && _opt.Mission != null)
		{
			_loading = true;
			if (card == null)
			{
				card = new LoadingScreen
				{
					Install = new GameInstall(_opt.Install),
					Mission = _opt.Mission,
					Faithful = _opt.Mode1997,
					Name = "Loading",
					FadeSeconds = EditorSession.Active ? 0.1 : 0.32,
				};
				AddChild(card);
				await card.FadeIn();
			}
			MissionBuilder.Trace("loading card up");
			BootSplash.Dismiss(true);
			// Waiting for one FramePostDraw gets the card drawn before the blocking load; if the
			// node left the tree meanwhile, startup stops.
			await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
			if (!IsInsideTree())
			{
				return;
			}
		}

		// The heap is trimmed only when rebuilding a scene, and not while Stash holds data.
		if (_sceneBuilt && !Stash.Holds)
		{
			HeapTrim.Run();
		}
		_sceneBuilt = true;
		_worldRoot = new Node3D { Name = "WorldRoot" };
		AddChild(_worldRoot);
		SetupEnvironment();
		_cam = _editorMode
			? new EditorCamera { Name = "Camera", Far = 20000f, Near = 0.25f, Fov = 60f }
			: new FlyCamera { Name = "Camera", Far = 20000f, Near = 0.25f, Fov = 60f };
		AddChild(_cam);
		_overlay = new DebugOverlay { Text = OverlayText, Visible = false };
		AddChild(_overlay);
		if (GpuTimer.Enabled)
		{
			AddChild(new GpuTimer { Name = "GpuTimer" });
		}
		if (FrameProfiler.Enabled)
		{
			AddChild(new FrameProfiler { Name = "FrameProfiler" });
		}

		if (_opt.Install == null)
		{
			// With no install, the message lists every checked folder, or "(none)", and the
			// installer screen reloads the scene after a successful install.
			var folders = string.Join("\n", _opt.Checked.Select(d => "    " + d));
			_status = "I26 could not find Interstate '76.\n\n"
				+ "Copy your game folder into the I26 folder as  i76  (and  nitro  for the Nitro Pack),\n"
				+ "or unpack the I26 folder into your game's folder, or put the GOG setup_*.exe next to i26,\n"
				+ "or start it with:  --install <your Interstate '76 folder>\n\n"
				+ "The folder must contain I76.ZFS (or nitro.zfs).\n\n"
				+ "Folders checked:\n"
				+ (folders.Length > 0 ? folders : "    (none)");
			GD.PrintErr(_status);
			AddChild(new InstallerScreen
			{
				Message = _status,
				OnInstalled = _ => GetTree().ReloadCurrentScene(),
			});
			return;
		}

		if (briefing != null && card != null)
		{
			// When LoadUnderBriefing reports success, the resume notice and music start; either
			// way this pass ends here.
			if (await LoadUnderBriefing(briefing, card))
			{
				ShowResumeNotice();
				StartMissionMusic(0);
			}
			return;
		}

		// The scope times the load phase; LoadFailed gets it and decides whether startup stops,
		// otherwise the finish steps still run.
		var scope = Hitch.Time(Hitch.Phase.Load);
		try
		{
			LoadMission();
		}
		catch (Exception e)
		{
			if (LoadFailed(e, card, scope))
			{
				return;
			}
		}
		await RunSteps(FinishSteps(false), false);
		scope.Dispose();

		if (card != null)
		{
			await WarmEffects();
			// The tree stays paused while the card fades out, so the world does not advance behind
			// it.
			GetTree().Paused = true;
			MissionBuilder.Trace("loading card: fade out");
			await card.FadeOut();
			GetTree().Paused = false;
			card.QueueFree();
			MissionBuilder.Trace("loading card gone");
		}
		_loading = false;

		var note = _playtestNote;
		if (note != null && _opt.Install != null)
		{
			AddChild(new CheckpointNotice
			{
				InstallDir = _opt.Install,
				Faithful = _mode1997,
				Text = note,
				Hold = 4,
				Name = "PlaytestNote",
			});
			// The playtest note is shown once and then cleared.
			_playtestNote = null;
		}
		ShowResumeNotice();
		// A resumed game restarts its music and skips the briefing movie.
		if (_resumed)
		{
			ResumeMusic();
			return;
		}
		if (_editorMode)
		{
			return;
		}
		var world = _builder?.Settings;
		// The briefing movie plays only for a non-network game with movies enabled whose movie
		// file is found; otherwise the mission music starts.
		if (world != null && !string.IsNullOrEmpty(world.Briefing) && !_opt.SkipMovies && _net == null
			&& MoviePlayer.Find(new GameInstall(_opt.Install), world.Briefing) != null)
		{
			MissionMovie(new GameInstall(_opt.Install), world.Briefing);
			return;
		}
		StartMissionMusic(0);
	}
}
