using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading.Tasks;
using Godot;
using I76.Game.Camera;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.World;
using I76.Game.Ui;
using I76.Net;
using I76.Sim.Ai;
using I76.Sim;
using I76.Sim.Missions;
using I76.Sim.Save;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using I76.Server;
using Environment = System.Environment;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    /// <summary>
    /// Runs the build steps one by one. A Task step is awaited (blocking when not sliced),
    /// NextFrame yields a frame, and any other step only yields when the slice has used its budget.
    /// A null _slice makes every plain step yield when sliced.
    /// </summary>
    private async Task RunSteps(IEnumerable<object> steps, bool sliced)
    {
        foreach (var step in steps)
        {
            if (step is Task t)
            {
                // A real Task blocks when not sliced; sliced, frames are handed back until it is done.
                if (!sliced) t.Wait(); else while (!t.IsCompleted) await EndSlice();
                // Rethrows the first inner exception with its original stack, not the
                // AggregateException that Wait or Exception would give, so a failed build step
                // reports its own error.
                if (t.IsFaulted) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    t.Exception.GetBaseException()).Throw();
            }
            else if (ReferenceEquals(step, NextFrame))
            {
                // An explicit request to hand back to the game for a frame.
                if (!sliced) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                else await EndSlice();
            }
            else if (sliced && (_slice is null || _slice.Elapsed.TotalMilliseconds >= SliceBudgetMs))
            {
                // The budget is checked after each step, so a slice can overrun SliceBudgetMs by
                // as much as one step takes.
                await EndSlice();
            }
        }
    }

    // Hand the thread back for a frame. Measures the run that ended, keeping the worst one and,
    // when tracing, logging a long one with the build stage it followed.
    private async Task EndSlice()
    {
        if (_slice is { } s)
        {
            double ms = s.Elapsed.TotalMilliseconds;
            _slices++;
            if (ms > _sliceWorst) { _sliceWorst = ms; _sliceWorstAt = MissionBuilder.LastStage; }
            // The GC pause total is read before the yield and compared with the value taken when
            // the slice began, so the logged pause time covers only this slice.
            var gc = GC.GetTotalPauseDuration();
            if (MissionBuilder.TraceOn && ms > 10)
                GD.Print($"slice: {ms:0.0} ms after {MissionBuilder.LastStage} (gc pauses {(gc - _sliceGc).TotalMilliseconds:0.0} ms)");
        }
        // The stopwatch restarts after the frame, so the time spent yielding never counts toward
        // the next slice.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _slice?.Restart();
        _sliceGc = GC.GetTotalPauseDuration();
    }

    // Checkpoints: the setting, or the environment's switch.
    private static bool CheckpointsOn(ShellSettings s) =>
        s.Checkpoints || Environment.GetEnvironmentVariable("I76_CHECKPOINTS") == "1";
    /// <summary>
    /// Checkpoints are only for single player, outside melee, and either with no launch at all or
    /// with a trip launch.
    /// </summary>
    private bool CheckpointMission => _net == null && (_launch == null || _launch.Kind == GameKind.Trip)
        && !_opt.Melee;

    // A kept checkpoint for exactly this mission, in single player.
    private bool CanRetry => _checkpoint != null && _checkpoint.Mission.Equals(_opt.Mission ?? "",
        StringComparison.OrdinalIgnoreCase) && _net == null;

    // A checkpoint that can be kept as a trip bookmark: a retryable one, in a trip, on the trip's
    // current mission.
    private bool CanSaveBookmark => CanRetry
        && _launch is { Kind: GameKind.Trip } && _launch.TripStart is { } && CheckpointBookmarks.TripMission(_opt.Mission) == _launch.TripStart.Mission;

    // Keep this checkpoint as a trip bookmark, so it can be picked up after the game is closed.
    // True on success.
    private bool SaveCheckpointBookmark()
    {
        // Both the checkpoint and the trip start are needed below. The CanSaveBookmark check alone
        // does not give the compiler non-null locals.
        if (!CanSaveBookmark || _checkpoint is not { } cp || _launch?.TripStart is not { } td) return false;
        try
        {
            var list = Bookmarks.Load();
            // The checkpoint bytes are written through the bookmark list. The list is saved only
            // after the entry is added, so a throw here leaves the file as it was.
            var entry = CheckpointBookmarks.Add(list, td, _launch.NoSalvage, cp.ToBytes(), Bookmarks.WriteCar, Bookmarks.WriteCheckpoint);
            list.Save();
            GD.Print($"checkpoint bookmark: {entry.Stem}, \"Scene {entry.Scene}. {entry.Name}\" ({cp.Why}, tick {cp.Tick})");
            return true;
        }
        catch (Exception e) { GD.PrintErr("checkpoint bookmark: not saved (" + e.Message + ")"); return false; }
    }

    // A loaded bookmark's checkpoint is the resume point for this launch. Anything that rules the
    // data out leaves no checkpoint (the mission starts over) and a notice explaining why.
    private static void ResumeFromBookmark(ShellLaunch l, byte[] data)
    {
        // Any kept checkpoint is cleared first, so a bookmark that is ruled out can never fall
        // back on a stale in-memory one.
        _checkpoint = null;
        // A null result means the data were refused. _resumeNotice then carries the reason, and
        // _retry stays null so the mission starts fresh.
        _retry = Checkpoint.ForLaunch(l.Mission, data, out _resumeNotice);
        GD.Print(_retry is { } cp
            ? $"checkpoint bookmark: {l.Mission} resumes at tick {cp.Tick} ({cp.Why})"
            : $"checkpoint bookmark: not used; {l.Mission} starts from its beginning");
    }

    // The notice a resumed checkpoint's data are saying, if any -- shown once, whether the resume
    // comes from a retry or from a loaded bookmark.
    private void ShowResumeNotice()
    {
        // While a failed restore is reloading the scene, the notice is kept so it shows after the
        // reload.
        if (_restarting || _resumeNotice is not { } t) return;
        _resumeNotice = null;
        if (_opt.Install == null) return;       // the result card has nowhere to read from
        AddChild(new CheckpointNotice { InstallDir = _opt.Install, Faithful = _mode1997,
            Name = "ResumeNotice", Text = t, Hold = 4.5 });
    }

    // Build the session's checkpoint policy. With checkpoints off, or outside a checkpointed
    // mission, there is none.
    private void SetCheckpointPolicy(ShellSettings s, bool resumed)
    {
        if (!CheckpointsOn(s) || !CheckpointMission) { _checkpoints = null; return; }
        // The ??= keeps an existing policy across calls. Without a session the policy stays null,
        // and the next call may build one.
        _checkpoints ??= _sim?.Session is { } ss ? CheckpointPolicy.For(ss, true, resumed) : null;
    }

    private void CheckpointFrame()
    {
        // No checkpoint is taken once the mission has ended or while a menu is open.
        if (_checkpoints == null || _sim?.Session is not { } s || _ended || _menu != null) return;
        if (_checkpoints.Due(s) is { } why) { TakeCheckpoint(s, why); return; }
        // The hook: a checkpoint at a given tick (I76_CHECKPOINT_AT), once, on a run not resumed.
        if (!_resumed && int.TryParse(Environment.GetEnvironmentVariable("I76_CHECKPOINT_AT"), out var at)
            && s.Ticks >= at && _checkpoint?.Why != "hook") TakeCheckpoint(s, "hook");
    }

    // A snapshot of now: the sim state, the salvage, the music position and the view. One in
    // memory; the serialization is timed on the way.
    private void TakeCheckpoint(SimSession s, string why)
    {
        var sw = Stopwatch.StartNew();
        var music = GetNodeOrNull<AudioStreamPlayer>("Music");
        _checkpoint = new Checkpoint(_opt.Mission ?? "", s.Snapshot(), _salvage?.Save(),
            music is { Playing: true } m ? m.GetPlaybackPosition() : null,
            _chase?.SaveState(), _car?.CockpitCamera?.Current == true, _lastPreset, why, s.Ticks);
        GD.Print($"checkpoint ({why}) at tick {s.Ticks}: {_checkpoint.Snapshot!.Length} bytes in {sw.Elapsed.TotalMilliseconds:0.0} ms");
        // A screenshot after the snapshot, when I76_CHECKPOINT_SHOT names a file.
        string shot = Environment.GetEnvironmentVariable("I76_CHECKPOINT_SHOT");
        // When I76_CHECKPOINT_AT is set, only the hook checkpoint takes the shot. The flag means
        // only the first such checkpoint does.
        if (!string.IsNullOrEmpty(shot) && !_checkpointShot
            && (why == "hook" || Environment.GetEnvironmentVariable("I76_CHECKPOINT_AT") == null))
        {
            _checkpointShot = true;
            // Cars are placed at full interpolation before the shot, so the image matches the
            // snapshot's positions.
            foreach (var node in _sim.Cars) node.Place(1f, _origin);
            // The flag 4 is Godot's ConnectFlags.OneShot, so the screenshot callback runs for a
            // single drawn frame only.
            RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw,
                Callable.From(() => { GetViewport().GetTexture().GetImage().SavePng(shot);
                    GD.Print("checkpoint shot: " + shot); ShowCheckpointNotice(); }), 4);
            return;                                     // the notice follows the shot
        }
        ShowCheckpointNotice();
    }

    // "Checkpointed", over the mission. No install dir leaves the result card with nowhere to
    // read from, so the line is skipped.
    private void ShowCheckpointNotice()
    {
        if (_opt.Install == null) return;
        // Free rather than QueueFree, so the old toast is gone before the new one takes the same
        // node name.
        GetNodeOrNull("CheckpointNotice")?.Free();      // the latest checkpoint's toast
        AddChild(new CheckpointNotice { InstallDir = _opt.Install, Faithful = _mode1997,
            Name = "CheckpointNotice" });
    }

    // Restart from checkpoint: the current mission reloaded, the snapshot applied afterwards.
    private void RetryCheckpoint()
    {
        if (_checkpoint is not { } cp) return;
        // Marks the mission ended so no checkpoint or end logic runs during the reload. _retry
        // survives the scene reload and is picked up by ResumeCheckpoint.
        _ended = true;
        _retry = cp;
        NextMission = _launch?.Mission ?? _opt.Mission;
        // Reloading while paused would leave the new scene paused.
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    // A retry resumes: the sim is restored in place of the fresh start's cars, and the nodes and
    // pickups follow. False when there is no retry or it names a different mission.
    private bool ResumeCheckpoint(SimSession session, MissionSetup setup, DamageView damageView)
    {
        if (_retry is not { } cp) return false;
        // The checkpoint is cleared before any check, so a mismatched or failing snapshot is never
        // tried twice.
        _retry = null;                                  // the snapshot is consumed
        if (!cp.Mission.Equals(_opt.Mission ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        var sw = Stopwatch.StartNew();
        RestoreResult r;
        try { r = session.Restore(cp.Snapshot); }
        catch (Exception ex)
        {
            GD.PrintErr($"checkpoint: the restore failed ({ex.Message}); the mission starts over");
            // _checkpoint is cleared too, so the retry option disappears rather than looping on
            // the same failed restore.
            _checkpoint = null;         // a second try would fail the same way
            _resumeNotice = Checkpoint.Notice(Checkpoint.Problem.Unreadable);
            NextMission = _launch?.Mission ?? _opt.Mission;
            // _restarting holds back the resume notice until the reloaded scene shows it.
            _restarting = true;
            // Reloading this very scene is deferred until the frame is clean.
            Callable.From(() => GetTree().ReloadCurrentScene()).CallDeferred();
            return false;
        }
        // The restore may drop vehicles that the fresh start created, or create ones it did not.
        // Nodes are removed or made to match, so every sim vehicle keeps exactly one node.
        foreach (var v in r.Dropped)
            if (_carNodes.Remove(v, out var node)) { _sim.Cars.Remove(node); node.QueueFree(); }
        foreach (var v in r.Created)
            if (v.Definition is { } def) MakeCarNode(v, def, setup.Ground);
        if (cp.Salvage is { } sv) _salvage?.Load(sv);
        damageView.Resync();
        _resumed = true;
        _resumedFrom = cp;
        // The restored checkpoint stays as the retry point, so retrying again without a new
        // checkpoint returns here.
        _checkpoint = cp;               // still checkpointed until something new lands
        GD.Print($"checkpoint ({cp.Why}, tick {cp.Tick}) restored in {sw.Elapsed.TotalMilliseconds:0.0} ms");
        return true;
    }

    // After _Ready builds what a fresh start builds: the chase camera's angles and the view.
    private void ResumeViews()
    {
        // Runs after _Ready's fresh setup, so these settings override the defaults it applied.
        if (_resumedFrom is not { } cp) return;
        if (cp.Chase is { } chase) _chase?.LoadState(chase);
        _lastPreset = cp.LastPreset;
        // A cockpit view resumes in the cockpit when the car is whole; otherwise the kept preset.
        if (cp.Cockpit && _car is { Wrecked: false })
        {
            _car.SetCockpit(true); _cockpitFlag = true;
        }
        else if (cp.LastPreset is not 15 and not 13)
            SelectView(cp.LastPreset);
    }

    /// <summary>
    /// Music resumes at the position saved with the checkpoint, and is started there if it is not
    /// already playing.
    /// </summary>
    private void ResumeMusic()
    {
        if (_resumedFrom?.MusicAt is not { } at) return;
        var m = GetNodeOrNull<AudioStreamPlayer>("Music");
        if (m == null) return;
        // The saved position is a double, while Seek takes a float, so sub-precision detail is
        // lost on long tracks.
        if (m.Playing) m.Seek((float)at); else StartMissionMusic(at);
    }

    // -- Developer Tools. Only when asked for (the Dev launch option, I76_DEV=1, or the
    // settings' switch), and only in single player.
    private bool DevOn => _net == null && (_devOn ??=
        (_opt.Dev || Environment.GetEnvironmentVariable("I76_DEV") == "1"
         || ShellSettings.Load().DeveloperTools));

    private void OpenDevPanel()
    {
        // A second open request toggles the panel closed.
        if (_dev != null) { DevClose(); return; }       // opening again closes
        if (!DevOn || _sim?.Session is not { } s || !DevTools.Allowed(s)
            || _menu != null || _picture != null) return;
        // Recorded so that closing only un-pauses a tree this panel paused itself.
        _devPausedTree = !GetTree().Paused;             // whether closing should un-pause
        GetTree().Paused = true;
        var music = GetNodeOrNull<AudioStreamPlayer>("Music");
        // The music is set to keep playing while the tree is paused under the panel.
        if (music != null) music.ProcessMode = ProcessModeEnum.Always;
        _dev = new CanvasLayer { Layer = 45, ProcessMode = ProcessModeEnum.Always, Name = "DevPanel" };
        _dev.AddChild(new DevPanel { Host = this });
        AddChild(_dev);
        ShowSignals();                          // a panel covers them; leaving removes it
    }

    // The settings seam: the settings screen calls this on every change, and each setting is
    // applied by Main.
    public void DevSettingChanged(ShellSettings settings)
    {
        ApplyGraphics(settings);
        ApplyPlayOptions(settings);
        ApplyDevFps(settings);
    }

    // The frame counter: its own never-pausing layer, on whenever the setting is on.
    private void ApplyDevFps(ShellSettings s)
    {
        // Nothing to do when the overlay's presence already matches the setting. Otherwise one of
        // the two branches below creates or frees it.
        if (s.DevFps == (_fps != null)) return;
        if (!s.DevFps) { _fps.QueueFree(); _fps = null; return; }
        _fps = new CanvasLayer { Layer = 46, ProcessMode = ProcessModeEnum.Always, Name = "DevFps" };
        _fps.AddChild(new FpsOverlay());
        AddChild(_fps);
    }

    public bool DevSignalsShown { get => _signalsShown; set { _signalsShown = value; ShowSignals(); } }

    // A floating panel beside the mission, present only while watching and the panel is closed.
    private void ShowSignals()
    {
        // The signals overlay and the dev panel are never shown at once.
        bool want = _signalsShown && DevSignals.Watching && _dev == null;
        if (want == (_signals != null)) return;
        if (!want) { _signals.QueueFree(); _signals = null; return; }
        _signals = new CanvasLayer { Layer = 44, ProcessMode = ProcessModeEnum.Always, Name = "DevSignals" };
        _signals.AddChild(new SignalsOverlay());
        AddChild(_signals);
    }

    // Close the panel, restoring the tree's paused state. A pause menu underneath keeps its own
    // say about un-pausing.
    public void DevClose()
    {
        if (_dev == null) return;
        _dev.QueueFree(); _dev = null;
        ShowSignals();                          // the panel gone, the diagnostics may show again
        // A pause menu that was open before keeps the game paused.
        if (_devPausedTree && !_gamePaused) GetTree().Paused = false;
    }

    // A cheat is marked exactly where it is applied.
    private string Cheat(string line) { CheatMarker.Mark(); return line; }

    public string DevStatus()
    {
        if (_sim?.Session is not { } s) return "no mission";
        var rate = s.Rate;
        // Substeps for the next tick's frame delta. The delta is shown in 1/2048 s units; for
        // example, a delta of 0.0166 s prints as 34/2048.
        var (n, sub) = VehicleStep.Substeps(rate.FrameDelta(s.Ticks));
        string car = _car?.Sim is { } v
            ? $"\ncar ({v.Pos.X:0.0}, {v.Pos.Y:0.0}, {v.Pos.Z:0.0}) heading {DevTools.HeadingOf(v.Rot.Forward):0}  {v.Speed * 3.6f:0} km/h  health {v.Health?.HealthPercent():0}%"
            : "";
        return $"tick {s.Ticks}  {rate.Label} Hz  next tick {rate.FrameDelta(s.Ticks) * 2048:0}/2048 s = {n} substep{(n == 1 ? "" : "s")} of {sub * 1000:0.0} ms" +
            $"\nsim time {s.World.Time:0.00} s  {Godot.Engine.GetFramesPerSecond():0} fps" +
            $"{(_sim.DevFrozen ? "  FROZEN" : "")}{(_sim.DevTimeScale is var ts && ts != 1 ? $"  x{ts:0.##}" : "")}" +
            $"{(CheatMarker.Set ? "  (cheater)" : "")}" + car;
    }

    // ---- #4: places ----------------------------------------------------------------------

    // The kept places: the places file, for this mission, in the file's order (newest first).
    private string DevPlacesKey => (_opt.Mission ?? "").ToLowerInvariant();
    private static List<string> DevPlacesOf(ConfigFile cfg, string key) =>
        cfg.HasSectionKey(key, "places") ? [.. (string[])cfg.GetValue(key, "places")] : [];

    private List<DevPoint> DevKept()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(DevPlacesPath) != Error.Ok) return [];
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var kept = new List<DevPoint>();
        foreach (string line in DevPlacesOf(cfg, DevPlacesKey))
        {
            var p = line.Split('|');
            // Lines are name|x|z|heading. A line without four fields or with an unparsable number
            // is skipped, not reported.
            if (p.Length == 4 && double.TryParse(p[1], inv, out double x)
                && double.TryParse(p[2], inv, out double z) && float.TryParse(p[3], inv, out float h))
                kept.Add(new DevPoint(KeptPrefix + p[0], x, z, h));
        }
        return kept;
    }

    public IReadOnlyList<DevPoint> DevPoints()
    {
        if (_sim?.Session is not { } s) return Array.Empty<DevPoint>();
        _devLandmarks ??= DevLandmarks.Of(s, _devStart);
        var kept = DevKept();           // read from the file on each open: entries can appear or go
        // Order: kept places (newest first), then landmarks, then the session's points.
        return [.. kept, .. _devLandmarks, .. DevTools.Points(s)];
    }

    public string DevKeep(string name)
    {
        if (_car?.Sim is not { } v) return "no car";
        // '|' is the field separator, so it is replaced to keep the line parsable.
        name = name.Replace("|", " ").Trim();
        // The default number counts the kept places, so it can collide with an existing name. The
        // collision then moves that place.
        if (name.Length == 0) name = $"place {DevKept().Count + 1}";
        var cfg = new ConfigFile();
        // A failed load starts from an empty file, so a missing places file is created on save.
        cfg.Load(DevPlacesPath);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var lines = DevPlacesOf(cfg, DevPlacesKey);
        lines.RemoveAll(e => e.Split('|')[0] == name);  // a name twice is a move, not a second place
        lines.Insert(0, string.Join('|', name, v.Pos.X.ToString("0.0", inv), v.Pos.Z.ToString("0.0", inv),
            DevTools.HeadingOf(v.Rot.Forward).ToString("0", inv)));
        cfg.SetValue(DevPlacesKey, "places", lines.ToArray());
        return cfg.Save(DevPlacesPath) == Error.Ok ? $"kept \"{name}\" for {DevPlacesKey}"
            : "could not write the places file";
    }

    public string DevForget(string pointName)
    {
        if (!pointName.StartsWith(KeptPrefix)) return "only a kept place can be forgotten";
        string name = pointName[KeptPrefix.Length..];
        var c = new ConfigFile();
        if (c.Load(DevPlacesPath) != Error.Ok) return "nothing kept";
        var lines = DevPlacesOf(c, DevPlacesKey);
        if (lines.RemoveAll(e => e.Split('|')[0] == name) == 0) return $"\"{name}\" is not kept";
        // The key is erased when the list empties, so DevPlacesOf sees no key rather than an empty
        // array.
        if (lines.Count == 0) c.EraseSectionKey(DevPlacesKey, "places");
        else c.SetValue(DevPlacesKey, "places", lines.ToArray());
        return c.Save(DevPlacesPath) == Error.Ok ? $"forgot \"{name}\"" : "could not write the places file";
    }

    public (double X, double Z, float Heading)? DevHere() => _car?.Sim is { } v
        ? (v.Pos.X, v.Pos.Z, DevTools.HeadingOf(v.Rot.Forward)) : null;

    public string DevTeleport(double x, double z, float heading)
    {
        if (_sim?.Session is not { } s || s.World.Player is not { } v) return "no car";
        if (!DevTools.Teleport(s, v, x, z, heading)) return "not now: the car is dead, not a car, or the session refuses it";
        _sim.Jumped();          // presentation: a teleport pops, like an impact pop
        return Cheat($"teleported to ({v.Pos.X:0.0}, {v.Pos.Y:0.0}, {v.Pos.Z:0.0}) heading {heading:0}");
    }

    // ---- #5: cheats ----------------------------------------------------------------------

    public string DevRepair()
    {
        if (_sim?.Session is not { } s || s.World.Player is not { } v) return "no car";
        if (!DevTools.Repair(s, v)) return "not repaired: the car is dead or has no damage state";
        if (_carNodes.GetValueOrDefault(v) is { } node && _damageView != null) _damageView.Restore(node);
        return Cheat("repaired and refilled: armour, chassis, every part, the tyres, every weapon's ammunition");
    }

    public bool DevGodOn => _sim?.Session is { } s && DevTools.GodMode(s);

    public string DevGod(bool on)
    {
        if (_sim?.Session is not { } s || !DevTools.SetGodMode(s, on)) return "refused";
        _devGod = on;
        // Turning god mode off reapplies the saved Play Options, since god mode may have
        // overridden their cheats.
        if (!on) ApplyPlayOptions(ShellSettings.Load());     // the Play Options' cheats as set before
        return on ? Cheat("God mode on: unlimited ammo, armour and chassis reinforcement")
            : "God mode off (the Play Options' cheats as set)";
    }

    public string DevBring()
    {
        if (_sim?.Session is not { } s || s.World.Player is not { } v) return "no car";
        const float ahead = 30f;
        if (DevTools.BringNearest(s, v, ahead) is not { } moved) return "no other car to bring";
        _sim.Jumped();
        return Cheat($"brought {moved.Definition} to {ahead:0} m ahead");
    }

    // ---- #6: checkpoint ------------------------------------------------------------------

    public string DevStore()
    {
        if (_sim?.Session is not { } s) return "no mission";
        // This is separate from the mission checkpoint. It also keeps the player's loadout.
        _devStore = new DevStoredState(_opt.Mission ?? "", s.Snapshot(), _salvage?.Save(), s.Ticks,
            DevLoadoutOf(s.World.Player));
        // Integer division: a snapshot under 1024 bytes shows as 0 KB.
        return $"stored tick {s.Ticks} ({_devStore.Snapshot!.Length / 1024} KB)";
    }

    public string DevStored => _devStore is { } d ? $"tick {d.Tick} of {d.Mission}" : null;
}
