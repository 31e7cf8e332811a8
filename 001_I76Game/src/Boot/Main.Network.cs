using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Shell;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using I76.Net;
using I76.Net.Anet;
using I76.Server;
using I76.Sim;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using Environment = System.Environment;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    /// <summary>Joins a network game: directly, or through the lobby session the launch
    /// names, with every other address-book entry offered as a further hub.</summary>
    private void JoinServer(string host, int port)
    {
        string name = _opt.PlayerName ?? Environment.UserName;
        // "*mission" means that no car file goes with the join.
        string pick = _opt.Car ?? "*mission";
        Godot.GD.Print($"network: joining {host}:{port} as {name} in {(pick == "*mission" ? "the default or the mission's own car" : pick)}");
        // The car's own file travels with the join; null when the mission picks the car
        // or the file cannot be found.
        byte[]? vcf = pick == "*mission" ? null
            : AssetVfs.Addon.TryGetValue(pick, out byte[]? b) ? b
            : new GameInstall(_opt.Install!).Resolve("addon", pick) is { } file ? File.ReadAllBytes(file) : null;
        AnetSession? leg = _opt.AnetGame;
        if (leg != null && !_opt.HostListen)
        {
            Godot.GD.Print($"network: joining \"{leg.Name}\" through {host}:{port} (the host at {leg.Master}" +
                $"{(leg.KeyAddress != leg.Master ? $", at home {leg.KeyAddress}" : "")})");
            var hubs = new List<(string Host, int Port)>();
            // Every address-book entry other than the one asked is a further hub to try.
            try
            {
                foreach (AddressBook.Entry h in AddressBook.Load().Entries)
                    if (AnetClient.TryParse(h.Address, out string ho, out int po)
                        && (!ho.Equals(host, StringComparison.OrdinalIgnoreCase) || po != port))
                        hubs.Add((ho, po));
            }
            catch (Exception e) when (e is IOException or ArgumentException) { }
            _net!.JoinVia(host, port, leg, name, pick, _opt.Team, vcf, _opt.Password ?? "",
                hubs, PaintBytes(pick));
            return;
        }
        _net!.Join(host, port, name, pick, _opt.Team, vcf, _opt.Password ?? "", PaintBytes(pick));
    }

#if MAP_OFFER_OLD // an older form of Main.HostMap.cs's DownloadHostMap, written against a map API that exists nowhere
    /// <summary>Answers an incoming map offer, if there is one: the map is fetched and
    /// installed for the session's key, and the server is told it is ready.</summary>
    async Task AnswerMapOffer(LoadingScreen loading)
    {
        try
        {
            MapOffer? offer = _net!.Client.Offer;
            // The host runs the server itself and already has the map.
            if (offer is null || _net.Server is not null)
                return;
            // The offer is cleared before the first await, so a later frame does not answer the
            // same offer a second time.
            _net.Client.Offer = null;
            GameInstall install = new(_opt.Install!);
            byte[] key = _net.Client.Accept!.Key;
            // A co-op session's maps go to the session's own map directory.
            if (_net.Client.Accept is { Coop: { } jco } &&
                MapBundle.Demand(install, offer, jco.Setup) is { } demanded)
            {
                // A map already in the session's directory is reported ready without another
                // download.
                if (CoopMission.TryPreinstall(_newMapDir!, demanded, key) is { } alreadyThere)
                {
                    Godot.GD.Print($"network: AnN.MIS already installed for session " +
                        $"{BitConverter.ToString(key)} ({alreadyThere.Length} bytes)");
                    _net.Client.SendMapReady();
                    return;
                }
                EnsureMapDir();
                // Set before the download, so the install below writes into the session's own
                // directory.
                GameInstall.SessionMapDir = _newMapDir;
            }

            loading?.SetStatus($"downloading {offer.Manifest.Name}");
            byte[] bytes = await CoopMission.Obtain(install, offer, key);
            loading?.SetStatus("installing");
            // Installed under the session's key, the same key used for the co-op preinstall check.
            string path = MapBundle.InstallOnto(install, offer.Manifest, bytes, key);
            Godot.GD.Print($"network: map installed for session {BitConverter.ToString(key)}: {path}  ({offer.Manifest.Name}, {offer.Manifest.Assets.Count} assets)");
            _net.Client.SendMapReady();
        }
        catch (Exception e)
        {
            // A failed transfer is logged; the game goes on with the plain install.
            Godot.GD.PrintErr($"network: map offer not solved: {e.Message}");
        }
    }

#endif

    /// <summary>Asks the server at <paramref name="host"/> for its session list, once a
    /// second for up to twelve seconds, and returns the first lobby session listed (or the
    /// one called <paramref name="name"/>); null if none turns up.</summary>
    private async Task<AnetSession?> FindListed(string host, int port, string? name, LoadingScreen? loading)
    {
        SessionBrowser browser = new() { Nitro = new GameInstall(_opt.Install!).IsNitro };
        try
        {
            ulong timeout = 12000;
            ulong listStart = Time.GetTicksMsec();
            ulong lastAsk = 0;
            while (Time.GetTicksMsec() - listStart < timeout)
            {
                // Asks for the list at most once a second while polling on every frame.
                if (Time.GetTicksMsec() - lastAsk > 1000) { lastAsk = Time.GetTicksMsec(); browser.List(host, port); }
                browser.Poll();
                // Only entries with a lobby session count; a null name takes the first one.
                if (browser.Sessions.FirstOrDefault(f => f.Anet is { } a && (name == null || f.Info.Name == name))?.Anet is { } found)
                    return found.Session;
                if (loading is not null) loading.Status = browser.ServerStatus;
                // Yields one frame between polls so the loading screen keeps drawing.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            GD.PrintErr($"network: {browser.ServerStatus}");
            return null;
        }
        finally { browser.Dispose(); }
    }

    /// <summary>The first free UDP port from <paramref name="from"/> on, among
    /// <paramref name="count"/> ports; <paramref name="from"/> itself if none is free.</summary>
    static int FreePort(int from, int count)
    {
        for (int port = from; port < from + count; port++)
        {
            // Binding succeeds only when nothing holds the port; the probe is closed at once.
            try { using System.Net.Sockets.UdpClient probe = new(port); return port; }
            catch (System.Net.Sockets.SocketException) { }
        }
        // The caller then uses the first port even if it is taken.
        return from;
    }

    /// <summary>The game refused to run as a network game: say why. From the shell the
    /// player goes back to it with the notice; from the command line the program ends.</summary>
    void NetFailed(string log, string notice)
    {
        GD.PrintErr("network: " + log);
        // Later games use the plain install instead of the session's map directory.
        GameInstall.SessionMapDir = null;
        // Only a game started from the shell has a shell to go back to.
        if (_launch?.Kind != GameKind.Multiplayer)
        {
            ExitWatchdog.ExitCode = 1;
            GetTree().Quit(1);
        }
        else
            BackFromNetwork(Array.Empty<StandingRow>(), notice);
    }

    /// <summary>Back to the shell with the network game's standings and error, if any.
    /// A game started from the command line ends the program instead.</summary>
    void BackFromNetwork(IReadOnlyList<StandingRow> rows, string? error)
    {
        // NetWatch can ask for this on several frames in a row; only the first call acts.
        if (_ended)
            return;
        _ended = true;
        GameInstall.SessionMapDir = null;
        if (_launch?.Kind != GameKind.Multiplayer)
        {
            GD.Print("network: the game is over (" + (error ?? "game over") + "): a command-line game ends the program");
            GetTree().Paused = false;
            GetTree().Quit();
            return;
        }
        GD.Print($"network: back to the shell ({rows.Count} standings" + (error == null ? "" : ", " + error) + ")");
        // A co-op game reports no standings.
        if (_netAccept?.Coop is not null)
            rows = Array.Empty<StandingRow>();
        // Without an accept, team play is false and the kind keeps its default value.
        _lastNet = new NetResult(rows, error, _netAccept?.TeamPlay == true, _netAccept?.Kind ?? default);
        _lastLaunch = _launch;
        _launch = null;
        _lastResult = MissionResult.Quit;
        _lastTrip = null;
        _lastMelee = null;
        _backToMenu = true;
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>The session's standings from the client's scoreboard; empty when there is none.</summary>
    private List<StandingRow> NetRows()
        => _net?.Client.Scores?.Players.Select(p => new StandingRow(p.Name, CarOf(_netWorld?.Cars.GetValueOrDefault(p.CarSerial)?.Info), p.Deaths, p.Kills, p.Score, p.Team)).ToList()
            ?? new List<StandingRow>();

    /// <summary>A mirrored car's name: the body its own file names, or its definition.</summary>
    private static string CarOf(CarInfo? c)
        => c is null ? "" : c.Vcf is { Length: > 0 } vcf ? CarNames.BodyOf(vcf) ?? c.Def : c.Def;

    /// <summary>I76_NET_TEST: once enough players are on the scoreboard, a screenshot of
    /// the game is saved at the 90th frame, with a line on players and mirrored cars.</summary>
    private void NetTestFrame()
    {
        // Past frame 90 the screenshot is taken, so nothing more is done.
        if (NetTest is not { Item1: var want } || _opt.Screenshot == null || _netTestFrames > 90)
            return;
        IReadOnlyList<PlayerRow>? players = _net?.Client.Scores?.Players;
        // Frames are counted only once enough players are listed, and the shot is taken on exactly
        // the 90th.
        if (players == null || players.Count < want || ++_netTestFrames != 90)
            return;
        string path = _opt.Screenshot.Replace(".png", "_game.png");
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"net test: {players.Count} players ({string.Join(", ", players.Select(x => x.Name))}), {_netWorld?.Cars.Count} cars in the mirror; saved {path}");
    }

    /// <summary>I76_NET_HURT: on the host, the car nearest to the own one is put in front of
    /// it once, then hit every <see cref="NetHurtEvery"/> ticks with the own car as attacker.</summary>
    private void NetHurt()
    {
        if (NetHurtEvery <= 0 || _netWorld is not { } mirror)
            return;
        _net!.Server!.Invoke(h =>
        {
            // The own car on the host is the seat whose car serial matches the mirror's own
            // serial.
            Vehicle? me = h.Seats.FirstOrDefault(s => (s.Actor.Car.NetId & 0xFFFFFF) == mirror.OwnSerial)?.Actor.Car;
            if (me is null)
                return;
            if (_netHurtTarget is null)
            {
                Vehicle? target = h.Setup.World.Vehicles
                    .Where(v => v != me && v.NetId != 0)
                    .MinBy(v => (v.Pos.ToVector3() - me.Pos.ToVector3()).LengthSquared());
                if (target is null)
                    return;
                _netHurtTarget = target;
                // The target is placed 30 units ahead of the own car and 2 units up, facing the
                // same way, so the hits land on a car in view.
                target.Pos = me.Pos + me.Rot.Forward * 30f + new Vector3(0f, 2f, 0f);
                target.Rot = me.Rot;
                target.Vel = target.AngVel = default;
                target.NetGeneration++;
                h.Setup.Combat.RadarTarget[me] = target;
                _netHurtAt = (uint)h.Session.Ticks;
                return;
            }
            Vehicle hurt = _netHurtTarget;
            // Hits stop once the target is dead.
            if (h.Session.Ticks < _netHurtAt + NetHurtEvery || DamageModel.IsDead(hurt))
                return;
            _netHurtAt = (uint)h.Session.Ticks;
            DamagePacket packet = new() { Attacker = me, Mask = 2, Kind = DamageKind.Collision };
            packet.Ch[1] = 150;
            h.Setup.Damage.Apply(hurt, packet, new Vector3(0f, 0.5f, 2f));
            // The low 24 bits of NetId are the id the views use for a car.
            GD.Print($"net hurt: {hurt.NetId & 0xFFFFFF} at tick {h.Tick}, bar {hurt.Health?.BarRatio():0.00}");
        });
    }

    /// <summary>In a co-op game, plays the movie the host names; each movie seen (or
    /// skipped, or not found) is reported back, and the host's clearing of it closes it.</summary>
    private void NetMovie(MeleeClient c)
    {
        if (_netAccept?.Coop == null || _opt.Install == null)
            return;
        // MovieSeq marks each request once; it is stored even when a movie is still open, so that
        // request is never played later.
        if (c.MovieName is { } wanted && c.MovieSeq != _movieSeq)
        {
            _movieSeq = c.MovieSeq;
            // Only one movie plays at a time; a new request while one is live is dropped.
            if (_netMovie is { } live && GodotObject.IsInstanceValid(live))
                return;
            GameInstall install = new(_opt.Install);
            string? path = _opt.SkipMovies ? null : MoviePlayer.Find(install, wanted);
            // A skipped or missing movie is reported at once, so the host is not left waiting for
            // it.
            if (path == null)
            {
                c.SendMovieDone(wanted);
                return;
            }
            DropMenuMusic();
            AudioStreamPlayer? mm = GetNodeOrNull<AudioStreamPlayer>("Music");
            if (mm != null)
                mm.StreamPaused = true; // resumes when the movie is over
            _netMovieMusic = mm;
            GD.Print("movie: " + wanted + (SkipsCutscenes ? "" : " (the host's to skip)"));
            try
            {
                MoviePlayer player = new()
                {
                    Path = path, Faithful = _opt.Mode1997, Nitro = install.IsNitro, Name = "Movie",
                    Skippable = SkipsCutscenes,
                };
                // Music and the report to the host both follow the end of the movie, so the next
                // request can start.
                player.Finished += () => { GD.Print("movie: " + wanted + " over here"); NetMovieOver(); c.SendMovieDone(wanted); };
                _netMovie = player;
                AddChild(player);
            }
            catch (Exception e) { GD.PrintErr($"movie {wanted}: not played: {e}"); NetMovieOver(); c.SendMovieDone(wanted); }
        }
        else if (c.MovieName == null && _netMovie is { } open)
        {
            _netMovie = null;
            if (GodotObject.IsInstanceValid(open))
                open.QueueFree();
            // The host closed the movie, so the music comes back here as well.
            NetMovieOver();
        }
    }

    /// <summary>The movie is over: the paused music resumes, or the mission music starts
    /// if it was not playing.</summary>
    private void NetMovieOver()
    {
        _netMovie = null;
        AudioStreamPlayer? mm = _netMovieMusic;
        if (mm != null && GodotObject.IsInstanceValid(mm))
        {
            mm.StreamPaused = false;
            // If the music was not playing before the movie, pausing kept nothing, so the mission
            // music starts fresh.
            if (!mm.Playing)
                StartMissionMusic();
        }
        _netMovieMusic = null;
    }

    /// <summary>Watches the network game each frame: movies, the host's heads-up display,
    /// the next round, and the end of the game.</summary>
    private void NetWatch()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        MeleeClient client = _net!.Client;
        NetMovie(client);
        // The host's server can appear after the HUD is built; it is handed over once.
        if (_netHud is { Server: null } hud && _net!.Server is { } server)
        {
            hud.Server = server;
            hud.Host = true;
        }
        // A round count above the one this scene was built for means the server moved on, so the
        // scene is rebuilt for it; a won or finished game goes back instead.
        if (client.Rounds > _roundsAtBuild && client.State is not (ClientState.Won or ClientState.GameOver))
        {
            CarryNetwork();
            return;
        }
        // Waits 8 seconds after the game is over, or the next-round delay plus 30 seconds; with
        // _netNextRound at 10 that is 40 seconds before going back with the standings.
        double wait = _netNextRound > 0 ? _netNextRound + 30 : 8;
        if (_netOverAt is { } at && now - at > wait)
            BackFromNetwork(NetRows(), null);
        // The client is GameOver as the game over arrives, ahead of its news; with a heads-up
        // display the standings are shown and timed from that news instead of cut short. A lost
        // connection (Disconnected; a migration is Migrating) goes back at once, unless the news came.
        else if (client.State is ClientState.Won or ClientState.GameOver && _netHud == null
            || client.State is ClientState.Disconnected && _netOverAt == null)
            BackFromNetwork(NetRows(), _netOverAt == null || _netNextRound > 0
                ? "The game ended: " + (client.Reason ?? "the server went away").TrimEnd('.') + "." : null);
    }

    /// <summary>The server starts another round: the session is kept across a scene
    /// reload, which builds the next round.</summary>
    private void CarryNetwork()
    {
        if (_ended || _net == null)
            return;
        // Shares _ended with BackFromNetwork, so only one reload or return can happen although
        // NetWatch calls in every frame.
        _ended = true;
        GD.Print("network: the server starts another round (" + _net.Client.NextArena + ")");
        _net.Carrying = true;
        // Out of the tree, the network node is not freed by the scene reload; _carriedNet keeps it
        // for the next scene.
        RemoveChild(_net); // kept over the reload
        _carriedNet = _net;
        _net = null;
        GameInstall.SessionMapDir = null;
        if (_launch?.Kind == GameKind.Multiplayer)
            NextMission = _launch.Mission;
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>Once the server accepts a car: the mission set up from the accept, the
    /// world mirrored from the server, and the views, damage and heads-up display over it.</summary>
    private void SpawnNetwork(JoinAccept accept)
    {
        MissionWorld world = _builder.World;
        // The co-op build takes a fixed random seed of 1.
        MissionSetup setup = accept.Coop is { } co
            ? CoopMission.Build(_builder.Vfs, world, _builder.Assembler, co.Setup, new CrtRand(1), 1, true)
            : MissionSetup.Build(_builder.Vfs, world, _builder.Assembler, null, _origin, false, null, Array.Empty<string>(), new MeleeRules
            {
                Network = true, Kind = accept.Kind, TeamPlay = accept.TeamPlay,
            });
        _script = setup.Script; _objectives = setup.ObjectiveText;
        SimWorld simWorld = setup.World;
        ClientWorld mirror = _netWorld = new(setup, accept, accept.Coop != null ? new CoopMirrorCars(_builder.Vfs) : null);
        mirror.Log += m => GD.Print("network: " + m);
        foreach (MirrorCar mc in mirror.Cars.Values)
            if (mc.StandInFor is { } because)
                GD.Print($"network: car {mc.Info.Serial} ({mc.Info.Name}): {because} cannot be built here; drawn as {mc.Info.Def}");
        // Applies whatever snapshot the accept already carried.
        MeleeClient meleeNet = _net!.Client;
        // Tick 0 applies the accept's snapshot before any car nodes are built.
        mirror.Advance(0, meleeNet);
        // The own car is predicted ahead of the server unless I76_NET_PREDICT=0;
        // I76_NET_PREDICT_FIRE=0 leaves firing out of the prediction.
        string? predictMode = Environment.GetEnvironmentVariable("I76_NET_PREDICT");
        bool predictFire = Environment.GetEnvironmentVariable("I76_NET_PREDICT_FIRE") != "0";
        OwnCarPredictor? predictor = predictMode == "0" ? null : new OwnCarPredictor(mirror, meleeNet, predictFire);
        predictor?.Reconcile(); // the first snapshot may already have landed
        GD.Print(predictor == null ? "network: no prediction (I76_NET_PREDICT=0)" : "network: the own car is predicted");
        mirror.NearAtPresent = Environment.GetEnvironmentVariable("I76_NET_NEAR") != "0";
        AudioBank audio = new(_builder.Vfs);
        NetView view = new() { World = mirror, Client = meleeNet, Nodes = _carNodes, Predictor = predictor };
        Controls.Held = _held = KeyHeld;
        _sim = new SimDriver
        {
            Session = mirror.Session, Name = "Sim", HoldThrottle = _opt.HoldThrottle, HoldFire = _opt.HoldFire,
            Origin = () => _origin, Audio = audio, Remote = view,
            InputHeld = KeyHeld, CameraSubject = () => _car?.ChaseTarget, HookRemoteScript = accept.Coop is not null,
        };
        // A negative priority makes Godot process the sim before nodes at the default priority in
        // each frame.
        _sim.ProcessPriority = -1;
        AddChild(_sim);
        AddChild(new PausedClock { Owner = this, Name = "PausedClock" });
        ShellSettings settings = ShellSettings.Load();
        ApplyAudio(settings);
        ApplyPlayOptions(settings);
        ApplyGraphics(settings);
        _audio = audio;
        AddCombatView(setup.Combat, () => view.TickAlpha);
        DamageView damageView = new()
        {
            Damage = setup.Damage, Origin = () => _origin, Builder = _builder, Cars = _carNodes,
            PlacementOf = setup.PlacementOf, LinksOf = setup.LinksOf, Audio = audio, Ground = setup.Ground, Name = "Damage",
        };
        // The cars that may appear: the mirrored ones and the server's default bot and AI cars.
        ServerOptions defaults = new() { Install = _opt.Install };
        // Every car family that can be wrecked is loaded ahead, so a wreck does not stall the game
        // the first time it appears.
        List<string> wreckFamilies = [.. mirror.Cars.Values.Select(c => c.Info.Def),
            "vppirna1.vcf", .. defaults.BotCars, .. defaults.AiCars];
        PrewarmCars(wreckFamilies);
        foreach (MirrorCar car in mirror.Cars.Values)
            AddMirrorCar(car);
        AddChild(damageView);
        damageView.PrewarmWrecks(wreckFamilies, !_opt.Mode1997);
        if (accept.Coop is not null)
            _damageView = damageView;
        // In co-op, gates open by their recorded motion, matched by placement and name.
        if (accept.Coop is not null && _builder.Scenery is { } gated)
        {
            var gateOf = new Dictionary<(Placement P, string Name), GateMotion>();
            foreach (var (obj, p) in setup.PlacementOf)
                foreach (StructureNode n in obj.Nodes)
                    if (n.Gate is { } g)
                        gateOf[(p, n.Name)] = g;
            if (gateOf.Count > 0)
                gated.GateShift = (p, name) => gateOf.TryGetValue((p, name), out GateMotion g) ? g.Shift : Vector3.Zero;
        }
        // Structures already destroyed on the server.
        foreach (StaticObject od in mirror.DestroyedStructures)
            damageView.Destroy(od, true);
        mirror.Added += AddMirrorCar;
        mirror.Removed += RemoveMirrorCar;
        mirror.Rebuilt += RebuildMirrorCar;
        mirror.Renewed += RenewMirrorCar;
        mirror.News += OnMirrorNews;
        mirror.News += ReactToNews;

        // Without the own car there is nothing to follow, so the player views and heads-up display
        // are not added.
        if (_car is not { } avatar)
        {
            _status += "\nthe server's car for us is not in this install";
            return;
        }
        Rebase(avatar.GamePosition);
        AddPlayerViews(simWorld, setup.Combat);
        if (_pit is {} pit && accept.Kind == MeleeKind.CaptureTheFlag)
            pit.Blips = CtfBlips;

        // One marker a flag, at the post of its home base.
        if (accept.Kind == MeleeKind.CaptureTheFlag)
        {
            var flagAt = MissionSetup.CtfFlagPlacements(_builder.World.Placements);
            ScenerySpawner? flagScenery = _builder.Scenery;
            AddChild(new FlagView
            {
                World = mirror, Origin = () => _origin, CarNode = i => _carNodes.FirstOrDefault(kv => (kv.Key.NetId & 0xFFFFFF) == i).Value, Name = "Flags",
                ShowHome = (i, shown) => { if (i < flagAt.Count) flagScenery?.ShowFlag(flagAt[i].Object, shown); },
            });
        }

        // Each player's label above his car.
        AddChild(new NetNames { World = mirror, Nodes = _carNodes, Name = "NetNames", Kind = accept.Kind, Modern = () => !_mode1997, CanAct = () => _sim.IsRunning });
        _netHud = new NetHud { Client = meleeNet, World = mirror, Name = "NetHud", Predictor = predictor, Host = _net.Server != null, Server = _net.Server, Nitro = _builder.Vfs.Install.IsNitro, LeeFont = _builder.Vfs.Install.FindFile("Lee_____.ttf"), Won = NetWon, Modern = () => !_mode1997,
            Cutscene = () => _netMovie is { Finishing: false }, CanChat = () => _sim.IsRunning, HostStatus = NetHostStatus };
        AddChild(_netHud);
        _status += accept.Coop is { } cd
            ? $"\nnetwork co-op {accept.Arena}: seat {cd.Seat}, slot {accept.Slot}, {accept.Car}, {mirror.Cars.Count} cars; Ctrl+F10 leaves"
            : $"\nnetwork melee: slot {accept.Slot}, {accept.Car}, {mirror.Cars.Count} cars; Ctrl+F10 leaves";
    }

    /// <summary>Opens the reconfigure screen over the game; a pick is sent to the server
    /// as a reconfigure request.</summary>
    private void OpenReconfigure()
    {
        if (_reconfig != null || _net is null || _opt.Install == null)
            return;
        MeleeClient client = _net.Client;
        string? applied = _netWorld?.Own?.Info.Def;
        ReconfigureScreen screen = new()
        {
            Model = -1, Variant = 1, CarFile = _reconfigPick ?? applied ?? _launch?.Car ?? _opt.Car,
            FallbackModel = _launch?.ModelIndex ?? -1,
            Send = (car, config) =>
            {
                GD.Print("network: reconfigure: asking for " + car + (config == null ? "" : " (our own variant)"));
                // Remembered so that a later "taken" answer can mark this car as the pick.
                _reconfigAsked = car;
                client.SendReconfigure(car, config, PaintBytes(car));
            },
        };
        GD.Print("network: reconfigure: open on " + screen.CarFile);
        _reconfigScreen = screen;
        // Closing is deferred so the shell is not freed inside its own callback.
        _reconfig = new Shell.Shell { Install = new GameInstall(_opt.Install), OnLaunch = _ => { }, Faithful = _mode1997,
            Name = "Reconfigure", Hosted = screen, HostDone = () => Callable.From(CloseReconfigure).CallDeferred() };
        AddChild(_reconfig);
    }

    /// <summary>Closes the reconfigure screen; playing goes on.</summary>
    private void CloseReconfigure()
    {
        _reconfig?.QueueFree();
        _reconfig = null;
        _reconfigScreen = null;
    }

    /// <summary>Handles the server's answers to reconfigure requests: a taken pick is
    /// remembered, the answer shown, and the screen closed.</summary>
    private void NetReconfigureAnswers()
    {
        if (_net is null)
            return;
        while (_net.Client.ReconfigureAnswers.TryDequeue(out ReconfigureAnswer answer))
        {
            GD.Print("network: reconfigure: " + (answer.Taken ? "taken, " + answer.Text : "refused, " + answer.Text));
            if (answer.Taken && _reconfigAsked is { } asked)
                _reconfigPick = asked;
            _netHud?.Reconfigured(answer, answer.Taken && _reconfigPick is { } pk ? CarLabel(pk) : null);
            _reconfigScreen?.Answer(answer);
            if (answer.Taken)
                CloseReconfigure();
        }
        // The screen is closed when the heads-up display no longer lets the player come back to
        // it.
        if (_reconfig is not null && _netHud?.CanComeBack != true)
            CloseReconfigure();
    }
}
