using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Imaging;
using I76.Formats.Input;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Camera;
using I76.Game.Editor;
using I76.Game.Ui;
using I76.Game.Sim;
using I76.Game.World;
using NumVector3 = System.Numerics.Vector3;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Net;
using I76.Server;
using I76.Sim.Session;
using Control = Godot.Control;
using Environment = System.Environment;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    /// <summary>The world coordinates subtracted from the node: the simulation keeps true coordinates, the scene is re-centered.</summary>
    NumVector3 _origin;

    public override void _Process(double delta)
    {
        FrameLimiter.Pace();
        UpdateMouseCapture();
        CockpitReach.ViewHeight = I76.Sim.Views.ViewFov.Main;
        // I76_PLAYTEST_LOG: the player car's place and speed every 20 frames.
        var aboard = _sim?.World.Player;
        if (aboard != null && OS.GetEnvironment("I76_PLAYTEST_LOG") is { Length: > 0 }
            && ++_ptFrames % 20 == 0)
            GD.Print($"playtest car: frame {_ptFrames} at {aboard.Pos.X:0.0}, {aboard.Pos.Z:0.0} speed {aboard.Vel.Length():0.0}");
        if (_installerOnly || _opt.Install == null)
        {
            if (_chooser && GameChooser.Loading) return;
            // The screenshot frame is two before the quit frame and never below 8. A QuitAfter of
            // 0 shoots at frame 8, and a QuitAfter of 100 shoots at frame 98. The installer-only
            // run writes to a "_installer" name so it does not overwrite the main shot.
            // Without a screenshot the frames are counted here, for --quit-after.
            if (_opt.Screenshot == null && _opt.QuitAfter > 0) _frames++;
            if (_opt.Screenshot != null && ++_frames == Math.Max(_opt.QuitAfter, 10) - 2)
                GetViewport().GetTexture().GetImage().SavePng(_installerOnly && !_chooser ? _opt.Screenshot.Replace(".png", "_installer.png") : _opt.Screenshot);
            // With no chooser, the installer-only run does not quit here. While the installer
            // screen is busy, quitting waits even when the frame count has passed.
            if (!_installerOnly || _chooser) if (!InstallerScreen.Busy && _opt.QuitAfter > 0 && _frames >= _opt.QuitAfter) GetTree().Quit();
            return;
        }
        if (_loading) return;
        if (!_switchFrameLogged)
        {
            _switchFrameLogged = true;
            SwitchTimer.Mark(EditorSession.Playtest ? "playtest: first interactive frame" : "editor: first interactive frame", true);
        }
        // Playtest only: after a set number of frames a synthetic F5 press, with nothing pressed by hand.
        if (EditorSession.Playtest && _sim != null && _debugReturn > 0 && ++_playFrames == _debugReturn)
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.F5, PhysicalKeycode = Key.F5, Pressed = true });
        // Skipping cutscenes: a skip is latched at most once per script tick.
        if (_opt.SkipCutscenes && _net == null && _sim != null && !_ended && SkipPolled && _sim.Script.Host.FsmTick != _skippedTick)
        {
            // Remembering the tick keeps the latch from being set again on later frames of the
            // same script tick.
            _skippedTick = _sim.Script.Host.FsmTick;
            _sim.SkipLatch = true;
        }
        PumpModernBuild();
        PumpRingBuild();
        if (!_horizonEyeSet) SetHorizonEye();
        _animClock += delta;
        _builder?.Materials?.Animate(_animClock);
        if (_inMenu)
        {
            if (Shell.Shell.ScriptWaiting) return;
            if (_opt.Screenshot != null)
                // I76_SHOT_SERIES: the last N frames of a menu, for a demo that tours the menu itself.
                if (Environment.GetEnvironmentVariable("I76_SHOT_SERIES") is { } taken && _frames + 1 > Math.Max(_opt.QuitAfter, 10) - 2 - int.Parse(taken))
                    SaveSeriesFrame(_opt.Screenshot.Replace(".png", $"_{_frames + 1}.png"));
            if (_opt.Screenshot == null && _opt.QuitAfter > 0) _frames++;
            if (_opt.Screenshot != null && ++_frames == Math.Max(_opt.QuitAfter, 10) - 2)
                GetViewport().GetTexture().GetImage().SavePng(_opt.Screenshot);
            if (_opt.QuitAfter > 0 && _frames >= _opt.QuitAfter) GetTree().Quit();
            return;
        }
        ActiveCamera.Far = DrawDistance.CameraFar(DrawDistanceNow);
        if (_pit != null) _pit.MirrorFar = ActiveCamera.Far;
        UpdateSoftwareBand();
        // Binoculars from the cockpit: eight times the sight, capped.
        if (_pit?.Binoculars == true && ActiveCamera == _car?.CockpitCamera)
            ActiveCamera.Far = Math.Min(ActiveCamera.Far * 8f, 100000f);
        bool flying = ActiveCamera == _cam;
        if (_car != null && !flying && _car.Position.Length() > RebaseDistance)
        {
            // The offset must be taken before Rebase, because Rebase moves _origin and the
            // difference would then be zero.
            var offset = Coords.ToGodot(_car.GamePosition - _origin);
            Rebase(_car.GamePosition);
            // The free and chase cameras shift by the same offset as the world, so the view does
            // not jump on a rebase.
            _cam.Position -= offset;
            if (_chase != null) _chase.Position -= offset;
            // The car nodes are placed again from their true coordinates against the new origin.
            _sim?.PlaceCars();
        }
        if ((_car == null || flying) && _editor == null && _cam.Position.Length() > RebaseDistance)
        {
            // With no car to follow, the free camera becomes the new origin and sits at zero.
            Rebase(CameraGame());
            _cam.Position = Vector3.Zero;
        }
        UpdateScriptCamera();
        // I76_FREECAM: "x,y,z,yaw,pitch" places a free camera there and aims it; a sixth value sets its field of view.
        if (_sim != null && _scriptCam is not { Current: true } && Environment.GetEnvironmentVariable("I76_FREECAM") is { } free
            && free.Split(',').Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray() is { Length: 5 or 6 } pose)
        {
            if (pose.Length == 6) _cam.Fov = pose[5];
            _car?.SetCockpit(false);
            if (!_cam.Current) _cam.MakeCurrent();
            Rebase(new NumVector3(pose[0], pose[1], pose[2]));
            _cam.Position = Vector3.Zero;
            _cam.SetYawPitch(pose[3], pose[4]);
        }
        LeaveDeadCockpit();
        if (_car != null) _car.HoodView = _preset is { Current: true, Mode: PresetCamera.View.Orbit };
        TrackLatestRound();
        CheckpointFrame();
        // I76_CHECKPOINT_RETRY: a checkpoint retry taken at the named frame.
        if (!_resumed && int.TryParse(Environment.GetEnvironmentVariable("I76_CHECKPOINT_RETRY"), out int cpFrame)
            && _frames == cpFrame && CanRetry && _menu == null)
        {
            RetryCheckpoint();
            return;
        }
        // I76_REPLAY_AT: the menu's replay taken at the named frame.
        if (int.TryParse(Environment.GetEnvironmentVariable("I76_REPLAY_AT"), out int replayFrame) && _frames == replayFrame && !_ended && _menu == null)
        {
            GD.Print("replay: " + SwitchTimer.Memory());
            MenuClosed(MenuOutcome.Replay);
            return;
        }
        // Only one spawn stop is applied per frame, so a queue whose times have all passed drains
        // over several frames. The queue is assumed to be in time order, because only its head is
        // checked.
        if (_spawnStops.Count > 0 && _sim?.Session is { World.Player: { } aboard2 } standing && standing.World.Time >= _spawnStops.Peek().Time)
        {
            var (at, place) = _spawnStops.Dequeue();
            PlacePlayer(aboard2, standing.World.Ground, place);
            GD.Print($"spawn stop at {at} s: {place[0]}, {place[1]}");
        }
        // This applies at SpawnAiTick and again on every frame up to SpawnAiUntil. After that it
        // applies once only if it never ran.
        if (_sim?.Session is { } spawn && spawn.Ticks >= SpawnAiTick && (!_spawnAiDone || spawn.Ticks <= SpawnAiUntil))
        {
            _spawnAiDone = true;
            ApplySpawnAi();
        }
        if (_frames >= 4) ApplyCapCam();
        _frames++;
        if (_net != null && (_launch == null || _launch.Kind == GameKind.Multiplayer) && !_ended)
        {
            NetWatch();
            NetReconfigureAnswers();
        }
        // The calls above can take this node out of the tree. Nothing after this point runs on a
        // detached node.
        if (!IsInsideTree())
            return;
        if (_net?.Server != null) NetHurt(); // Host only.
        if (_script?.Melee is { Over: true })
            EndMission(true);
        else if (_script?.Result is { } won && !_ended && !_endMenuShown && _menu == null)
        {
            // The mission is decided: in a network game the picture goes first, nothing new is put over the 3D world.
            if (_net != null && _picture != null)
            {
                _picture.QueueFree();
                _picture = null;
            }
            // A win that is marked by the cheat marker does not end the mission directly. It goes
            // through the end menu like a loss.
            if (won && !CheatMarker.Set)
                EndMission(true);
            else
            {
                _endMenuShown = true;
                var ended = _script.Host.End;
                // The failure text is used only when the script's end index lies inside the
                // failure list. A negative index, such as the -2 used for a forced win, gives no
                // text.
                string? failure = !won && ended is { } e && _objectives is { } txt
                    && e.Item3 >= 0 && e.Item3 < txt.Failures.Count
                    ? txt.Failures[e.Item3] : null;
                OpenMenu((failure, won));
            }
        }
        // I76_SCRIPT_MOVIE: "name@frame" plays that movie through the mission script at that frame.
        if (_script != null && Environment.GetEnvironmentVariable("I76_SCRIPT_MOVIE") is { } spec)
        {
            var parts = spec.Split('@');
            if (parts.Length == 2 && int.TryParse(parts[1], out int at) && _frames == at)
                _script.Host.PlayMovie(parts[0]);
        }
        // I76_END_MISSION: "win@frame" or another outcome at a frame ends the mission there by force.
        if ((_launch != null || _script != null) && Environment.GetEnvironmentVariable("I76_END_MISSION") is { } end)
        {
            var p = end.Split('@');
            if (p.Length == 2 && int.TryParse(p[1], out int at) && _frames == at)
            {
                string how = p[0];
                // In co-op the forced end runs on the host's script, so every peer sees the same
                // outcome.
                if (NetCoop)
                    _net!.Server?.Invoke(h => h.Setup.Script.Host.EndMission(how == "win", 0, how == "win" ? -2 : 0));
                else if (_script != null && _script.Melee == null)
                    _script.Host.EndMission(how == "win", 0, how == "win" ? -2 : 0);
                else
                    EndMission(how == "win");
            }
        }
        // Network test frames return here, before the screenshot and quit steps.
        if (_net != null && NetTest != null) { NetTestFrame(); return; }
        // I76_SHOT_EVERY: a screenshot whenever the simulation reaches a multiple of that many steps.
        if (_opt.Screenshot != null && int.TryParse(Environment.GetEnvironmentVariable("I76_SHOT_EVERY"), out int every)
            && every > 0 && _sim is { } seen && seen.Ticks != _lastShotTick && seen.Ticks % every == 0)
        {
            // Remembering the tick stops the same step from being shot again on frames where the
            // simulation does not advance.
            _lastShotTick = seen.Ticks;
            GetViewport().GetTexture().GetImage().SavePng(
                _opt.Screenshot.Replace(".png", $"_t{seen.Ticks:00000}.png"));
        }
        // I76_SHOT_SERIES: the last N screenshots instead of one, each named by its frame.
        if (_opt.Screenshot != null && Environment.GetEnvironmentVariable("I76_SHOT_SERIES") is { } take
            && _frames > Math.Max(_opt.QuitAfter, 10) - 2 - int.Parse(take))
            SaveSeriesFrame(_opt.Screenshot.Replace(".png", $"_{_frames}.png"));
        if (_opt.Screenshot != null && _frames == Math.Max(_opt.QuitAfter, 10) - 2)
        {
            GetViewport().GetTexture().GetImage().SavePng(_opt.Screenshot);
            GD.Print($"screenshot: {_opt.Screenshot}");
        }
        if (_opt.QuitAfter > 0 && _frames >= _opt.QuitAfter)
            GetTree().Quit();
    }

    /// <summary>The briefing to play while the mission loads, read off the mission file before its world exists; null when
    /// there is none or the overlap is not wanted.</summary>
    string? BriefingDuringLoad()
    {
        // No install or no mission: no briefing.
        if (_opt.Install == null || _opt.Mission == null) return null;
        var vfs = new GameInstall(_opt.Install);
        string? briefing = null;
        try
        {
            string? path = vfs.FindMission(_opt.Mission);
            if (path != null)
                briefing = I76.Formats.Mission.WorldSettings.Read(new I76.Formats.Mission.MissionFile(path))?.Briefing;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            // A damaged mission file: the load itself reports it; here there is just no briefing.
            return null;
        }
        return BriefingOverlap.Plan(ShellSettings.Load().BriefingWhileLoading, briefing, briefing is { Length: > 0 } && MoviePlayer.Find(vfs, briefing) != null,
            _opt.SkipMovies, _net != null || _opt.Network, EditorSession.Active, _retry != null) ? briefing : null;
    }

    /// <summary>Plays the mission's briefing while the mission builds on its own thread. The loading card fades out for the
    /// movie, comes back if the movie ends before the world is ready, and fades out once both are done.</summary>
    async Task<bool> LoadUnderBriefing(string briefing, LoadingScreen loading)
    {
        var start = StartLoad();
        var builder = start.Builder;
        builder.OffMainThread = true;
        // A failed build or attach goes where a failed load goes; true when that ended the load.
        bool failed(Exception e) => LoadFailed(e, loading);
        var job = _buildJob = new BuildJob(builder);
        builder.Cancel = job.Cancel.Token;
        var settings = ShellSettings.Load();
        if (_opt.Drive != null) ApplyCarHooks(builder);
        int vegLevel = _opt.Mode1997 ? 0 : VegetationNode.LevelFor(settings.Vegetation);
        // The program's own methods compiled ahead while the movie plays.
        _ = Task.Run(() =>
        {
            var t0 = Stopwatch.GetTimestamp();
            int n = JitWarm.Prepare([typeof(Main).Assembly, typeof(SimSession).Assembly, typeof(I76.Formats.Assembly.MissionWorld).Assembly]);
            if (n > 0) GD.Print($"briefing load: {n} methods compiled ahead in {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0} ms");
        });
        MissionBuilder.Trace("build: on its own thread, under the briefing");
        // The build runs with a 64 MiB stack at below-normal priority, so the movie and the main
        // thread keep up.
        var thread = new Thread(() =>
        {
            // The world, then what is prepared ahead of the scene; a failure is kept for the main
            // thread, and Done frees the result when the job was given up meanwhile.
            try
            {
                job.World = builder.Build(start.Msn);
                job.Ahead = MakeAhead(builder, vegLevel);
            }
            catch (Exception e) { job.Error = e; }
            finally { job.Done(); }
        }, 64 * 1024 * 1024)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "mission-build",
        };
        bool paced = Environment.GetEnvironmentVariable("I76_BUILD_PACE") != "0";
        if (paced) FrameLimiter.ForBuild(settings);
        // The tree stays paused for the whole build. The loop below pauses it again if anything
        // unpauses it.
        GetTree().Paused = true;
        EngineThreads.Start(thread);
        try
        {
            // The loading card is held for CardHold before it fades to the movie. Every await can
            // outlive the node, so the tree check follows each one.
            await ToSignal(GetTree().CreateTimer(CardHold), SceneTreeTimer.SignalName.Timeout);
            if (!IsInsideTree()) return false;
            await loading.FadeOut();
            if (!IsInsideTree()) return false;
            MissionBuilder.Trace("loading card: black for the briefing");
            bool over = false;
            bool ready = false;
            // The predicate turns false once the world is ready. A movie that cannot start counts
            // as over, and the load goes on under the card.
            try { PlayMovies(start.Install, [briefing], () => over = true, 0, true, () => !ready); }
            catch (Exception x) { GD.PrintErr($"movie {briefing}: not played: {x}"); over = true; }
            Task<bool>? rest = null;
            bool card = false;
            bool loaded = false;
            do
            {
                if (AuditOn) Audit();
                if (!GetTree().Paused)
                {
                    GD.PrintErr("briefing: the game was let go under the movie; held again");
                    GetTree().Paused = true;
                }
                // Rest starts once only, after the build thread has finished. Join then returns at
                // once and publishes the thread's writes.
                if (rest == null && !thread.IsAlive)
                {
                    thread.Join();
                    MissionBuilder.Trace($"build: done under the briefing ({start.Clock.ElapsedMilliseconds} ms)");
                    if (job.Error is { } builderError)
                    {
                        // A failed build frees its half-made root and drops the world. If failed()
                        // does not stop the load, Rest continues with no world to attach.
                        if (builder.Root is { } stale && GodotObject.IsInstanceValid(stale)) stale.Free();
                        job.World = null;
                        if (failed(builderError)) return false;
                    }
                    _builder = builder;
                    _ahead = job.Ahead;
                    builder.Materials?.FlushPropMaps();
                    rest = Rest(start, job.World, failed);
                }
                if (rest is { IsCompleted: true })
                {
                    BuildDone();
                    // This rethrows the original exception with its own stack, not the
                    // AggregateException.
                    if (rest.IsFaulted) ExceptionDispatchInfo.Capture(rest.Exception!.GetBaseException()).Throw();
                    if (!rest.Result) return false;
                    ready = true;
                    // The load counts as finished only when both the world is ready and the movie
                    // is over. If the world is ready first, the loop keeps waiting for the movie.
                    if (over) { loaded = true; break; }
                    // The world is ready before the movie has ended.
                    if (_loading) MissionBuilder.Trace("mission ready under the briefing");
                    _loading = false;
                }
                // If the movie ends before the world is ready, the card comes back, and this
                // happens only once.
                if (over && !card)
                {
                    card = true;
                    MissionBuilder.Trace("loading card up, after the briefing");
                    loading.FadeIn();
                }
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            } while (IsInsideTree());
            // The loop ended because the node left the tree before the load finished.
            if (!loaded) return false;
            if (card) { MissionBuilder.Trace("loading card: fade out"); await loading.FadeOut(); if (!IsInsideTree()) return false; }
            loading.QueueFree();
            MissionBuilder.Trace("loading card gone: the mission goes on");
            _loading = false;
            GetTree().Paused = false;
            if (AuditOn) AuditAfter();
            return true;
        }
        finally
        {
            BuildDone();
            _buildJob = null;
            // If the job is given up, its nodes are left alone. Otherwise any built world or
            // plants that were never adopted or put in the tree are freed here, so they do not
            // leak.
            if (!job.GiveUp())
            {
                // Once _builder is this builder, the world belongs to the scene and is not freed.
                if (_builder != builder && job.World is { } rooted && GodotObject.IsInstanceValid(rooted) && !rooted.IsInsideTree()) rooted.Free();
                if (job.Ahead is { Veg: { } veg } && GodotObject.IsInstanceValid(veg) && !veg.IsInsideTree()) veg.Free();
            }
            _ahead = null;
        }
    }

    /// <summary>What the build thread prepares ahead of the scene: effect textures and shaders, the distant terrain, the
    /// simulation set up with the cars' meshes, wrecks, sounds and effect looks, and the plants.</summary>
    Ahead MakeAhead(MissionBuilder builder, int vegLevel)
    {
        var ahead = new Ahead();
        OilSlicks.Prebake();
        FireDrops.Prebake();
        ModernFx.PrepareVfx();
        DropShadows.PrepareShaders();
        MissionBuilder.Trace("ahead: the effects' textures and shaders");
        // No horizon build when the area has no distant terrain.
        var horizon = builder.HorizonBuild;
        if (horizon != null)
        {
            // The build thread blocks on the horizon build and finishes it with no limit.
            horizon.GetAwaiter().GetResult().Finish(int.MaxValue);
        }
        MissionBuilder.Trace("ahead: distant terrain");
        string? requested = _opt.Drive;
        if (requested != null && builder.World is { } world)
        {
            var (setup, seed, roster) = MakeSetup(builder, world, requested, StartOrigin(world));
            ahead.Setup = setup;
            ahead.Seed = seed;
            ahead.Roster = roster;
            ahead.Requested = requested;
            MissionBuilder.Trace("ahead: the simulation set up");
            // I76_CAR_CONDITION set to a single character skips building the cars' meshes ahead.
            string? roundTracks = Environment.GetEnvironmentVariable("I76_CAR_CONDITION");
            // Any other value, or none, builds the meshes ahead.
            if (roundTracks is not { Length: 1 })
                foreach (var car in setup.Cars)
                    builder.CarParts.MakeAhead(car.File, car.Vehicle.IsHeli);
            MissionBuilder.Trace("ahead: the cars' meshes");
            // The player car's own in-car parts, by its model name.
            if (setup.World.Player is { } player
                && setup.Cars.FirstOrDefault(c => c.Vehicle == player).File is { } playerModel)
                ahead.Player = MakePlayerCarParts(builder, playerModel);
            MissionBuilder.Trace("ahead: the in-car view");
            ahead.Wrecks = new DamageView.WreckMeshes(builder);
            ahead.Wrecks.Prewarm(setup.Cars.Where(c => !c.Vehicle.IsHeli).Select(c => c.File), !_opt.Mode1997);
            if (WreckFire.Enabled) WreckFire.Shared.Init();
            MissionBuilder.Trace("ahead: the wrecks");
            var bank = ahead.Audio = new AudioBank(builder.Vfs);
            var frames = ahead.Sprites = new EffectSprites(builder);
            CombatView.PrepareImpacts(setup.Combat, frames, bank);
            CombatView.PrepareExplosions(setup.Combat, frames);
            // The explosion and burn sounds, then each car's engine sound.
            foreach (var burning in new[] { "vexplode.wav", "tblow.wav" })
                bank.Get(burning, false);
            foreach (var car in setup.Cars)
            {
                // An emplacement is skipped so that no engine sound is loaded for it.
                if (car.Vehicle.IsEmplacement) continue; // No engine sound for an emplacement.
                string? sound = I76.Sim.Vehicles.VehicleFactory.EngineSound(builder.Vfs, car.Vehicle.EngineNumber);
                if (sound != null) bank.Get(sound, true);
            }
            MissionBuilder.Trace("ahead: sounds and effect looks");
        }
        // The plants, only when the modern asset path is ready; otherwise the scene's own build makes them.
        if (vegLevel > 0 && builder.ModernReady)
        {
            ahead.Veg = VegetationNode.Create(builder, vegLevel);
            ahead.VegLevel = vegLevel;
            MissionBuilder.Trace("ahead: plants");
        }
        return ahead;
    }

    /// <summary>Five more audits, half a second apart, after the briefing load.</summary>
    async void AuditAfter()
    {
        for (int i = 0; i < 5; i++)
        {
            // Resetting _auditAt skips the half-second gate, so each of the five passes prints.
            _auditAt = 0;
            Audit();
            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            if (!IsInsideTree()) return;
        }
    }

    /// <summary>I76_AUDIT: what the game is doing while the briefing runs, printed at most every half second.</summary>
    void Audit()
    {
        const double Every = 0.5;
        double clock = Time.GetTicksMsec() / 1000.0;
        // This rate limit keeps the per-frame calls in the loop to one print every half second.
        if (clock - _auditAt < Every) return;
        _auditAt = clock;
        var heard = new List<string>();
        AuditVideos(GetTree().Root, heard);
        GD.Print($"briefing audit{(GetNodeOrNull("Movie") == null ? " (the mission going)" : "")}: ticks {_sim?.Session.Ticks.ToString() ?? "-"}, script tick" +
            $" {_sim?.Script?.Host.FsmTick.ToString() ?? "-"}, CB line {(_sim?.Script?.Host.Cb.Current is { } line ? line.Name : "none")}, paused {GetTree().Paused}, heard {(heard.Count == 0 ? "none" : string.Join(", ", heard))}");
    }

    /// <summary>The plants the build thread made ahead, when made for this level; the caller takes them over, null otherwise.</summary>
    VegetationNode? TakeAheadVeg(int level)
    {
        // Plants made for another level are not handed over. They stay on the Ahead, and the
        // load's finally frees them if they are never put in the tree.
        if (_ahead is not { Veg: { } veg } ahead || ahead.VegLevel != level) return null;
        // Clearing the field passes ownership to the caller, so the cleanup does not free plants
        // that are in use.
        ahead.Veg = null;
        return veg;
    }

    /// <summary>Attaches the built world and finishes the load in main-thread slices, under the briefing.</summary>
    async Task<bool> Rest(Load start, Node3D? world, Func<Exception, bool> failed)
    {
        _slice = Stopwatch.StartNew();
        _sliceWorst = 0;
        _sliceWorstAt = "";
        _slices = 0;
        // 3D drawing is off while the world is attached and finished.
        var view = GetViewport();
        // The old setting is restored early, before the warm steps, and again in finally if a step
        // throws.
        bool no3D = view.Disable3D;
        view.Disable3D = true;
        try
        {
            if (world != null)
            {
                try { await RunSteps(AttachSteps(start, world), true); }
                catch (Exception e) { if (failed(e)) return false; }
            }
            // The finish steps run even when there is no world to attach.
            await RunSteps(FinishSteps(true), true);
            await EndSlice();
            view.Disable3D = no3D;
            await RunSteps(WarmUpEffects(true), true);
            await EndSlice();
            GD.Print($"briefing load: {_slices} slices on the main thread under the movie, the longest {_sliceWorst:0.0} ms ({_sliceWorstAt})");
            return true;
        }
        finally { _slice = null; view.Disable3D = no3D; }
    }
}
