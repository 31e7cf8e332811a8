/*
 * Handles the in-mission shell around gameplay: it opens the map and notepad overlay, acts on what
 * the pause menu returns, pushes play, graphics and audio settings into engine singletons and
 * scene nodes, and ends a mission. MenuClosed reloads ShellSettings from disk and feeds them to
 * ApplyPlayOptions, which can switch modern physics on or off through EnableModern. ApplyGraphics
 * stores quality values in fields that ApplyModernQuality and UpdateVegetation read afterwards, so
 * they must be set first. Ending paths share _ended, _checkpoint, _launch/_lastLaunch, _lastResult
 * and _backToMenu, and set them before ReloadCurrentScene so the reloaded scene opens the menu.
 */
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Editor;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Sim.Modern;
using I76.Game.World;
using I76.Sim.Ai;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using I76.Sim.Views;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;

namespace I76.Game.Boot;

public partial class Main : Node3D
{
    /// <summary>
    /// Runs two environment-driven hooks before a mission is built. I76_ADDON_CARS is a
    /// comma-separated list of file paths, and each file's bytes are served from AssetVfs.Addon
    /// under its bare file name. An unset or empty variable adds nothing.
    /// </summary>
    static void ApplyCarHooks(MissionBuilder builder)
    {
        string? add = System.Environment.GetEnvironmentVariable("I76_ADDON_CARS");
        if (add is not null and not "")
            foreach (string f in add.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                AssetVfs.Addon[System.IO.Path.GetFileName(f)] = System.IO.File.ReadAllBytes(f);
        // The .VCF swap rewrites the .gdf names inside a car def and serves the result as an addon file.
        string? swap = System.Environment.GetEnvironmentVariable("I76_VCF_SWAP");
        // I76_VCF_SWAP has the form "file:old=new,old=new". Splitting at the first colon only
        // keeps any later colons in the second part. For example, "car.vcf:a=b" replaces every
        // "a.gdf" in car.vcf with "b.gdf".
        string[]? p = swap?.Split(':', 2);
        // Nothing happens unless both parts are present and the VFS returns bytes for the named
        // file.
        if (p is { Length: 2 } && builder.Vfs.TryRead(p[0]) is { } was)
        {
            // Latin-1 maps each byte to exactly one char and back, so every byte outside the
            // replaced names survives the round trip unchanged.
            string text = System.Text.Encoding.Latin1.GetString(was);
            // Pairs that do not split into exactly two parts at '=' are skipped. Matching ignores
            // case.
            foreach (string[] r in p[1].Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('=')).Where(x => x.Length == 2))
                text = text.Replace(r[0] + ".gdf", r[1] + ".gdf", System.StringComparison.OrdinalIgnoreCase);
            // The result is keyed by the whole first part as given, whereas addon cars are keyed
            // by bare file name.
            AssetVfs.Addon[p[0]] = System.Text.Encoding.Latin1.GetBytes(text);
        }
    }

    (I76.Sim.Missions.MissionSetup Setup, uint Seed, List<string>? Opponents) MakeSetup(
        MissionBuilder builder, MissionWorld w, string requested, System.Numerics.Vector3 origin)
    {
        // The seed is returned alongside the setup and also seeds the CrtRand passed in.
        uint seed = RandSeed.Pick(_opt.FixedSeed);
        // An AutoMelee launch takes each opponent's car. Otherwise the melee option reads
        // I76_MELEE_OPPONENTS, where an unset variable gives an empty list rather than null.
        // Without either, the result is null, meaning no melee opponents.
        List<string>? opps = _launch?.Kind == GameKind.AutoMelee
            ? _launch.Opponents.Select(o => o.Car).ToList()
            : _opt.Melee
                ? [.. (System.Environment.GetEnvironmentVariable("I76_MELEE_OPPONENTS") ?? "")
                        .Split(',', System.StringSplitOptions.RemoveEmptyEntries)]
                : null;
        // Script AI is used only when the Ai option is exactly "script".
        return (I76.Sim.Missions.MissionSetup.Build(builder.Vfs, w, builder.Assembler, requested, origin,
                script: _opt.Ai == "script",
                rand: new I76.Sim.Rng.CrtRand(seed),
                melee: opps, seed: (int)seed), seed, opps);
    }

    /// <summary>
    /// Shows the map or the notepad full screen on its own CanvasLayer. Only one overlay is tracked
    /// in _picture at a time.
    /// </summary>
    void OpenPicture(I76.Game.Ui.MissionPicture.Kind kind)
    {
        Texture2D? pic;
        if (kind == I76.Game.Ui.MissionPicture.Kind.Map)
        {
            // The map needs the world's Overview entry. Its extension is stripped before the
            // picture lookup, and if it is missing nothing opens.
            string? overview = _builder?.Settings?.Overview;
            if (string.IsNullOrEmpty(overview)) return;
            pic = Picture(System.IO.Path.GetFileNameWithoutExtension(overview));
        }
        else
            pic = Picture($"ZNPD6{DriverVariant()}01"); // the driver's notepad
        // A missing texture returns before anything is paused or created.
        if (pic == null) return;
        if (_net is null)
            GetTree().Paused = true; // offline, the simulation stops while the picture is on screen
        // The music is set to keep playing while the tree is paused.
        if (GetNodeOrNull<AudioStreamPlayer>("Music") is { } loop)
            loop.ProcessMode = Node.ProcessModeEnum.Always;
        // Layer 40 with ProcessMode Always keeps the overlay drawn above the game and able to take
        // keys while the tree is paused.
        var layer = new CanvasLayer { Layer = 40, ProcessMode = Node.ProcessModeEnum.Always,
            Name = "MissionPicture" };
        // The notepad sets in the installed typeface, if present.
        Font? lee = null;
        // The notepad font is loaded only when an install folder is known. FindFile's result falls
        // back to the plain path in that folder, and if loading fails lee stays null.
        if (kind == I76.Game.Ui.MissionPicture.Kind.Notepad && _opt.Install != null)
        {
            // The 1997 look renders the font without antialiasing.
            var f = new FontFile { Antialiasing =
                _mode1997 ? TextServer.FontAntialiasing.None : TextServer.FontAntialiasing.Gray };
            if (f.LoadDynamicFont(new GameInstall(_opt.Install).FindFile("Lee_____.ttf")
                    ?? System.IO.Path.Combine(_opt.Install, "Lee_____.ttf")) == Error.Ok)
                lee = f;
        }
        // Each objective pairs its text with its flag. Entry i reads Text.Objectives[i], so the
        // text list must be at least as long as Flags.
        List<(string, int)> tasks = [];
        var objs = _script?.Host.Objectives;
        if (objs != null)
            for (int i = 0; i < objs.Flags.Length; i++)
                tasks.Add((objs.Text.Objectives[i].Item1, objs.Flags[i]));
        var shown = new I76.Game.Ui.MissionPicture
        {
            What = kind, Picture = pic, Objectives = tasks, Lee = lee,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            Closed = (InputEventKey k) =>
            {
                // Every close frees the layer, clears _picture and unpauses before the key is
                // acted on. Pressing SHOW_MAP while the map is open therefore just closes it.
                layer.QueueFree(); _picture = null; GetTree().Paused = false;
                // M/N toggle between the map and the notepad; escape opens the menu.
                if (Controls.Pressed(k, "SHOW_MAP"))
                {
                    if (kind != I76.Game.Ui.MissionPicture.Kind.Map) OpenPicture(I76.Game.Ui.MissionPicture.Kind.Map);
                }
                else if (Controls.Pressed(k, "SHOW_NOTEPAD"))
                {
                    if (kind != I76.Game.Ui.MissionPicture.Kind.Notepad) OpenPicture(I76.Game.Ui.MissionPicture.Kind.Notepad);
                }
                else if (k.Keycode == Key.Escape)
                    OpenMenu();
                else
                    // Everything else resumes gameplay and goes back through the dispatcher, so it also fires its action.
                    Callable.From(() => Input.ParseInputEvent(k)).CallDeferred();
            }
        };
        // The picture is added to the layer before the layer joins the tree.
        layer.AddChild(shown);
        // The map plays its two cues on players that are freed with the layer.
        if (kind == I76.Game.Ui.MissionPicture.Kind.Map && _sim?.Audio is { } audio)
            foreach (string cue in new[] { "cmap2.wav", "gdsgc26.wav" })
                if (audio.Get(cue) is { } stream)
                    layer.AddChild(new AudioStreamPlayer { Stream = stream,
                        Bus = "SFX", Autoplay = true,
                        ProcessMode = Node.ProcessModeEnum.Always });
        // ForceFeedback.Held reads _picture, so rumble is held while the overlay is open.
        _picture = layer;
        AddChild(layer);
    }

    /// <summary>
    /// Settings are reloaded from disk on every close, so changes made in the menu take effect
    /// here.
    /// </summary>
    void MenuClosed(I76.Game.Ui.MenuOutcome o)
    {
        var s = Shell.ShellSettings.Load();
        Shell.CheatMarker.Read(s.PlayOptions);
        if (o == I76.Game.Ui.MenuOutcome.Replay && (_opt.Mission ?? "").Equals("t17", System.StringComparison.OrdinalIgnoreCase))
            o = I76.Game.Ui.MenuOutcome.Reconfigure; // t17 is replanned rather than replayed
        // A command-line run without a launch has nothing to go back to: it exits.
        if (_cmdLine && _launch is null && o is I76.Game.Ui.MenuOutcome.Replay or I76.Game.Ui.MenuOutcome.Reconfigure)
            o = I76.Game.Ui.MenuOutcome.Exit;
        // Resume and Developer apply settings in place. Replay and Reconfigure reload the scene,
        // Abort ends the mission, and Exit quits.
        switch (o)
        {
            case I76.Game.Ui.MenuOutcome.Resume:
            case I76.Game.Ui.MenuOutcome.Developer:
                ApplyPlayOptions(s);
                SetCheckpointPolicy(s, true);
                // The look is only switched when it differs from the last value applied.
                if (s.Look1997 != _lookSaved) { _lookSaved = s.Look1997; SetMode1997(_lookSaved); }
                GetTree().Paused = false;
                if (o == I76.Game.Ui.MenuOutcome.Developer) OpenDevPanel();
                break;
            // Returns directly because RetryCheckpoint does its own reload handling.
            case I76.Game.Ui.MenuOutcome.RetryCheckpoint:
                RetryCheckpoint();
                return;
            // Setting _ended makes any later EndMission call return at once. Clearing the
            // checkpoint stops the replay from resuming mid-mission.
            case I76.Game.Ui.MenuOutcome.Replay:
                _ended = true;
                _checkpoint = null;
                NextMission = _launch?.Mission ?? _opt.Mission;
                // With no mission to replay outside a command-line run, the reload goes back to
                // the menu with a Quit result.
                if (NextMission is null && !_cmdLine) { _backToMenu = true; _lastResult = MissionResult.Quit; }
                GetTree().Paused = false;
                GetTree().ReloadCurrentScene();
                break;
            // The launch is kept in _lastLaunch and cleared, and trip and melee results are
            // dropped, so the menu reopens for replanning with a Reconfigure result.
            case I76.Game.Ui.MenuOutcome.Reconfigure:
                _ended = true;
                _checkpoint = null;
                _lastLaunch = _launch;
                _launch = null;
                _lastResult = MissionResult.Reconfigure;
                _lastTrip = null;
                _lastMelee = null;
                _backToMenu = true;
                GetTree().Paused = false;
                GetTree().ReloadCurrentScene();
                break;
            // Offline, an abort counts as a lost mission.
            case I76.Game.Ui.MenuOutcome.Abort:
                // Over the network the answer goes back through the network path instead of ending locally.
                if (_net is not null) BackFromNetwork(NetRows(), null);
                else EndMission(false);
                break;
            case I76.Game.Ui.MenuOutcome.Exit:
                GetTree().Quit();
                break;
        }
    }

    /// <summary>
    /// Modern physics is only allowed for the player car with ObjectClass 1 and the session option
    /// on. With no sim, the class check fails, so the mode stays off. The modern body is created
    /// through _modernSetup the first time it is enabled, and later calls only toggle Enabled.
    /// </summary>
    void EnableModern(bool on)
    {
        bool gameCar = (_sim?.Session.Options.ModernPhysics ?? true) && _sim?.World.Player?.ObjectClass == 1;
        on = on && gameCar;
        if (on && _modern is null && _modernSetup is { } setup && _car is not null)
        {
            _modern = setup();
            AddChild(_modern);
            // The car takes its pose from the modern physics.
            _car.LivePose = _modern.LivePose;
            _modern.ScriptDrives = () => ScriptDrivesPlayer;
        }
        if (_modern is not null) _modern.Enabled = on;
        // While the mode drives (on, no script at the wheel) the sim leaves the player's car to the
        // modern body: it still takes contacts, and VehicleStep.ExternalFrame runs its damage timers.
        if (_sim?.World is { } w && _modern is { } m)
        {
            // The predicate holds only for the player's own vehicle and only while the modern body
            // is active. Turning the mode off sets both hooks to null.
            w.External = on ? v => ReferenceEquals(v, w.Player) && m.Active : null;
            w.ExternalFrame = on ? (v, dt) => w.Step.ExternalFrame(v, dt, m.Car.Grounded, m.Car.SignedSpeed) : null;
        }
    }

    /// <summary>
    /// Pushes play options into static settings and the live sim. It is called whenever the menu
    /// resumes.
    /// </summary>
    void ApplyPlayOptions(Shell.ShellSettings s)
    {
        if (_sim is not null) _sim.AutoReverse = s.AutoReverse;
        ForceFeedback.Enabled = s.ForceFeedback;
        I76.Game.Ui.ChaseCrosshair.Enabled = s.ChaseCrosshair;
        ForceFeedback.Mode = s.RumbleMode;
        ForceFeedback.Strength = s.RumbleStrength;
        // Held is a live check, so rumble stops whenever a menu, a picture, an ended mission or
        // loading is in progress.
        ForceFeedback.Held = () => _menu != null || _picture != null || _ended || _loading;

        // A modern body that has not been created yet counts as off, so EnableModern is only
        // called when the setting actually differs.
        if (_modernSetup != null && s.ModernPhysics != (_modern?.Enabled ?? false))
            EnableModern(s.ModernPhysics);

        if (_sim?.Combat is { } cb)
            s.ApplyTo(cb);
        // God mode is reapplied after the combat settings in case ApplyTo changed it.
        if (_devGod && _sim?.Session is { } dsession) DevTools.SetGodMode(dsession, true);
        // Bit 0 of PlayOptions sets or clears StrongVs1987 and leaves the other flags intact. The
        // int casts allow the bitwise operators.
        if (_sim?.World.Player is { } pl)
            pl.Flags = (VehicleFlags)((s.PlayOptions & 1) != 0
                ? (int)pl.Flags | (int)VehicleFlags.StrongVs1987 : (int)pl.Flags & ~(int)VehicleFlags.StrongVs1987);
    }

    /// <summary>
    /// Graphics[12] drives brightness, 13 the mirrors, 14 external instruments, 6 shadows, 2
    /// terrain detail and 8 antialiasing.
    /// </summary>
    void ApplyGraphics(Shell.ShellSettings s)
    {
        ApplyDevFps(s);
        MuzzleReach.Percent = s.MuzzleReach;
        LampRamp.Setting = s.LampRamp;
        LampHalo.Percent = s.LampHalo;
        MaterialLibrary.ApplyCarInteriors(s.CarInteriors);
        BrushImpacts.Enabled = s.BrushImpacts;
        // Brightness is a whole-frame adjustment in both looks.
        if (_modernEnv != null) { _modernEnv.AdjustmentEnabled = true;
            _modernEnv.AdjustmentBrightness = ModernBrightness(s.Graphics[12]); }

        // The 1997 look keeps brightness at 1 and expresses the setting through a color-correction
        // curve instead.
        if (_env1997 != null) { _env1997.AdjustmentEnabled = true; _env1997.AdjustmentBrightness = 1f;
            _env1997.AdjustmentColorCorrection = CardCurve(s.Graphics[12]); }
        if (_pit != null) _pit.MirrorSetting = s.Graphics[13];
        _extInstruments = s.Graphics[14] != 0;
        _shadowDetail = s.Graphics[6];
        _terrainDetail = s.Graphics[2];
        _antialias = s.Graphics[8];

        MouseCamera.Apply(s);
        FrameLimiter.Apply(s);
        RenderScale.Apply(s);
        ViewFov.Apply(s.FieldOfView);
        _vegetation = s.Vegetation;
        // ApplyDrawDistance and ApplyModernQuality read the fields set above, so they run last.
        _drawDistance = DrawDistanceHook(s.DrawDistance);
        ApplyDrawDistance();
        ApplyModernQuality();
        ApplySoftware(s);
    }

    /// <summary>
    /// Returns early in the 1997 look or without a sun. Past that point _modernEnv is assumed to
    /// exist.
    /// </summary>
    void ApplyModernQuality()
    {
        // Shadows, terrain detail and antialiasing only apply to the modern look.
        if (_mode1997 || _sun is null) return;
        _sun.ShadowEnabled = _shadowDetail > 0;
        UpdateDrops();
        // Ambient occlusion needs a shadow detail above 1 and a renderer other than Compatibility.
        _modernEnv!.SsaoEnabled = _shadowDetail > 1 && !RenderBackend.Compatibility;
        // Low terrain detail leaves out the finest terrain level.
        if (_builder?.Terrain is { } td) td.FinestLevel = _terrainDetail <= 0 ? 1 : 0;
        GetViewport().Msaa3D = RenderScale.Msaa(_antialias, RenderBackend.Compatibility);
        RenderTweaks.ApplyModern(_modernEnv, _sun, GetViewport());
        UpdateVegetation();
    }

    /// <summary>
    /// Trees are shown whenever the modern scenery is ready, whatever the grass level.
    /// </summary>
    void UpdateVegetation()
    {
        if (!_mode1997 && _builder is { ModernReady: true })
            _builder.Scenery?.Trees.Show(_builder);
        MissionBuilder.Trace("trees shown");

        int level = VegetationNode.LevelFor(_vegetation);
        // In the 1997 look with a nonzero level, only visibility changes and _vegLevel is kept, so
        // returning to the modern look at the same level just shows the grass again.
        if (_mode1997 || level == 0)
        {
            if (_veg != null)
            {
                if (level == 0 && _vegLevel != 0) _veg.SetLevel(0); // stop drawing every blade
                _veg.Visible = false;
            }
            if (level == 0) _vegLevel = 0;
            return;
        }

        if (_veg is null)
        {
            if (_builder is not { ModernReady: true } b || b.Terrain?.Surface is null) return;
            // A node built ahead of time is used if available. Otherwise one is created, and if
            // neither exists nothing is drawn.
            _veg = TakeAheadVeg(level) ?? VegetationNode.Create(b, level);
            if (_veg is null) return;
            _worldRoot.AddChild(_veg);
            _vegLevel = level;
            _status += "\n" + _veg.Stats;
            // Prewarm runs only once loading has finished, both on creation and on a level change.
            if (_loaded) _veg.Prewarm();
            return;
        }
        else { if (level != _vegLevel) { _veg.SetLevel(level); _vegLevel = level; if (_loaded) _veg.Prewarm(); } }
        _veg.Visible = true;
    }

    /// <summary>
    /// Static so the shell can call it without a mission. The limiter check scans the master bus so
    /// repeated calls never stack limiters, and named buses are created only when missing.
    /// </summary>
    public static void ApplyAudio(Shell.ShellSettings s)
    {
        // A hard limiter on the master bus, added once.
        if (!Enumerable.Range(0, AudioServer.GetBusEffectCount(0)).Any(e => AudioServer.GetBusEffect(0, e) is AudioEffectHardLimiter))
            AudioServer.AddBusEffect(0, new AudioEffectHardLimiter { CeilingDb = -1f, PreGainDb = 0f, Release = 0.1f }, 0);
        void Level(string name, float db, bool off) { int i = AudioServer.GetBusIndex(name); AudioServer.SetBusMute(i, off); AudioServer.SetBusVolumeDb(i, db); }
        foreach (var (bus, send) in AudioMix.Buses)
            if (AudioServer.GetBusIndex(bus) < 0)
            {
                AudioServer.AddBus();
                int i = AudioServer.BusCount - 1;
                AudioServer.SetBusName(i, bus);
                AudioServer.SetBusSend(i, send);
            }
        CbVoice.Active?.ApplyMic(s.CbMic);
        HiFiAudio.Enabled = s.HiFiAudio;
        AudioServer.SetBusMute(0, LaunchOptions.Muted); // the command-line mute survives settings
        // The music level maps linearly: level 8 gives 0 dB and level 4 gives -8 dB. Levels below
        // 2 mute the bus.
        Level("Music", (s.Audio[0] - 8) * 2f, s.Audio[0] < 2);
        Level("SFX", AudioLevels.EffectDb(s.Audio[1]), s.Audio[1] < 2);
        Level("Voice", AudioLevels.EffectDb(s.Audio[2]), s.Audio[2] < 2);
        // Cues follow the SFX setting.
        Level("Cues", AudioLevels.EffectDb(s.Audio[1]), s.Audio[1] < 2);
    }

    /// <summary>
    /// The _ended guard makes this run once per mission, and Replay and Reconfigure set it too.
    /// </summary>
    void EndMission(bool won)
    {
        if (_ended) return;
        _ended = true;
        _checkpoint = null; // an ending is never a retry point
        _lastMelee = null;
        // A melee result records 1 for destroyed when the script says so or the damage model
        // reports the car dead.
        if (_launch is { Kind: GameKind.Melee or GameKind.AutoMelee } mp && _sim?.World.Player is { } mpp)
            _lastMelee = new MeleeResult(mp.Driver, mp.Model,
                _script?.Melee is { PlayerDestroyed: true } || DamageModel.IsDead(mpp) ? 1 : 0,
                _script?.Melee?.Kills ?? 0, _script?.Melee?.Score ?? 0, won, mpp.P.Mass);
        _lastLaunch = _launch;
        _launch = null;
        _lastResult = won ? MissionResult.Won : MissionResult.Lost;
        _lastTrip = null;
        // Field salvage settles only on a won mission.
        if (won && _salvage is { } sv && _builder?.Vfs is { } rvfs && _sim?.World.Player is { } spl)
        {
            try
            {
                var rng = new System.Random();
                // The roll callback returns 0 to 0x7FFF. If nothing is found, the trip result
                // carries no captured car state.
                var found = sv.Finish(rvfs.TryRead, () => rng.Next(0x8000));
                _lastTrip = new TripResult(found is null ? null : CarState.Capture(spl), found);
                GD.Print("field salvage: " + (found is null ? "none (no state written)"
                    : $"{found.Count} items: " + string.Join(' ', found.Select(i => $"{i.Name}:{i.Health}"))));
            }
            catch (System.Exception ex) { GD.PrintErr($"field salvage: not taken: {ex}"); }
            // The salvage is cleared even when settling threw and was logged.
            _salvage = null;
        }
        _backToMenu = true;
        // Only a command-line run without a launch quits after the ending.
        bool cmd = _cmdLine && _lastLaunch is null;
        void Finish()
        {
            // The master bus stays muted across the reload, and a quitting run is muted only by
            // the command-line mute.
            AudioServer.SetBusMute(0, !cmd || LaunchOptions.Muted);
            // Any other run goes back to the menu, which the reload opens since _backToMenu is set.
            if (!cmd) { GetTree().Paused = false; GetTree().ReloadCurrentScene(); return; }
            GetTree().Quit();
        }

        WorldSettings? setup = _builder?.Settings;
        // The outro plays only on a win with movies enabled, a non-empty outro and a known
        // install. Finish is then passed in to run after the movie.
        if (won && !_opt.SkipMovies && setup?.Outro is { Length: > 0 } outro && _opt.Install is { } gi)
        {
            GetNodeOrNull<AudioStreamPlayer>("Music")?.Stop();
            GetTree().Paused = true;
            // The outro is the mission's own FMV — a corrupt or missing copy SKIPS, it never fails
            // the mission the player just won.
            try { PlayMovies(new GameInstall(gi), [setup.Outro], Finish); }
            catch (System.Exception ex) { GD.PrintErr($"movie {setup.Outro}: not played: {ex}"); Finish(); }
        }
        else Finish();
    }

    /// <summary>
    /// Enumerates every step of SpawnAsync immediately, so the spawn completes synchronously.
    /// </summary>
    void SpawnCar(string requested)
    {
        foreach (object _ in SpawnAsync(requested, false)) { }
    }

    /// <summary>
    /// Clears playtest state and stamps the switch time. Reloading is skipped when a stashed editor
    /// can be restored.
    /// </summary>
    void LeavePlaytest()
    {
        EditorSession.Playtest = false;
        EditorSession.PlaytestAt = null;
        EditorSession.SwitchedAtMs = Time.GetTicksMsec();
        if (ReturnToStashedEditor()) return;
        GetTree().Paused = false;
        ReleaseCursor();
        GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// Most members are lambdas, so the view reads the current origin, camera and look on each use
    /// rather than copying them.
    /// </summary>
    void AddCombatView(I76.Sim.Weapons.Combat combat, System.Func<float>? predictedAlpha = null,
        EffectSprites? sprites = null, bool staged = false)
    {
        // SceneLight scales the scene light by 1.5 and clamps it: an intensity of 0.4 gives 0.6,
        // and 0.1 is raised to 0.25.
        _combatView = new CombatView
        {
            Combat = combat,
            Origin = () => _origin,
            Audio = _audio,
            Sprites = sprites ?? new EffectSprites(_builder),
            Staged = staged,
            CarOf = v => _carNodes.GetValueOrDefault(v),
            Alpha = () => _sim?.Alpha ?? 1f,
            PredictedAlpha = predictedAlpha,
            Modern = () => !_mode1997,
            Builder = _builder,
            Name = "Combat",
            Inside = v => _car is { } c && c.Sim == v && (c.CockpitCamera?.Current ?? false),
            SceneLight = Mathf.Clamp(_builder.Light.Intensity * 1.5f, 0.25f, 1f),
        };
        AddChild(_combatView);
    }

    /// <summary>
    /// Runs the effect warm-up steps through RunSteps and returns its task.
    /// </summary>
    System.Threading.Tasks.Task WarmEffects() => RunSteps(WarmUpEffects(false), false);

    (Godot.Mesh, Godot.Material)? LightPool()
    {
        // The tried flag is set before the read, so a missing file is only looked up once and
        // later calls return null from the cache.
        if (_lightPoolTried) return _lightPool;
        _lightPoolTried = true;
        byte[]? data = _builder.Vfs.TryRead("hdlt_msk.geo");
        if (data == null) return null;
        var geo = GeoMesh.Parse(data);
        var st = new SurfaceTool();
        st.Begin(Godot.Mesh.PrimitiveType.Triangles);
        // Each face is a fan around its first vertex.
        foreach (GeoFace face in geo.Faces)
            for (int i = 1; i + 1 < face.Vertices.Length; i++)
                foreach (FaceVertex fv in new[] { face.Vertices[0], face.Vertices[i], face.Vertices[i + 1] })
                    st.AddVertex(Coords.ToGodot(geo.Vertices[fv.Index]));
        _lightPool = (st.Commit(), new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/light_pool_1997.gdshader") });
        return _lightPool;
    }

    /// <summary>
    /// Loads each car definition once, ignoring case. A failure is logged and does not stop the
    /// others.
    /// </summary>
    void PrewarmCars(IEnumerable<string> carDefs)
    {
        foreach (string def in carDefs.Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            try { _builder.CarParts.Get(def, false); }
            catch (System.Exception ex) { GD.Print("car prewarm " + def + ": " + ex.Message); }
        }
    }
}
