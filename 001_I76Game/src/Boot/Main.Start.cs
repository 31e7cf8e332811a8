using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Audio;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Editor;
using I76.Game.Shell;
using I76.Game.Ui;
using I76.Game.World;

namespace I76.Game.Boot;

/// <summary>The start's own steps: the movies, the shell and what it launches, the mission
/// music, and the modern look built after the load.</summary>
public partial class Main : Node3D, IDevHost
{
    /// <summary>One load's opening: the install, its files, the mission file, the clock and the
    /// world's builder.</summary>
    /// <summary>The load's one-line account, printed and shown by the overlay.</summary>
    private string? _status;

    /// <summary>The view commands by their rows in the view table (13 to 25): the seat with the
    /// binoculars up, the driver's seat, the chase camera.</summary>
    private enum ViewRow { BackSeat = 13, FirstSeat = 14, Chase = 15 }

    // ---- state the partial class's files share -------------------------
    private Dictionary<I76.Sim.Vehicles.Vehicle, I76.Game.Sim.CarNode> _carNodes = new();
    /// <summary>The views left for a target view, for the way back (at most 8).</summary>
    private readonly List<int> _viewStack = [];
    private int _lastPreset = 15;
    private readonly HashSet<int> _loggedViews = [];
    private readonly HashSet<I76.Sim.Weapons.Round> _seenRounds = [];
    private (System.Numerics.Vector3 Centre, float Radius) _playerCollider;
    private System.Numerics.Vector3 _lightDir = new(0, -1, 0);
    private int _antialias, _shadowDetail, _vegetation, _vegLevel;
    private bool _extInstruments;
    private bool? _dropsOffMap;
    private double _sceneryAt = -1;
    private int _carCastersSeen = -1;
    private List<(Mesh Mesh, Transform3D At, bool Car)> _sceneryCasters = [];
    private readonly Dictionary<int, ImageTexture> _cardCurves = [];
    private System.Numerics.Vector2 _bandAt = new(float.NaN, float.NaN);
    private int _lastShotTick = -1, _skippedTick = -1;
    private string _sliceWorstAt = "";
    /// <summary>I76_SPAWN_AT's stops: at a mission time, the player is put at a place.</summary>
    private readonly Queue<(float Time, float[] At)> _spawnStops = new();
    /// <summary>Where a co-op session's maps from the host go.</summary>
    private string? _newMapDir = ProjectSettings.GlobalizePath("user://downloaded_maps/session");
    // What a suspended editor hid or held, for Unsuspend to put back.
    private readonly List<(Node Node, ProcessModeEnum Mode)> _stashedModes = [];
    private readonly List<CanvasItem> _stashedItems = [];
    private readonly List<CanvasLayer> _stashedLayers = [];
    private readonly List<Node3D> _stashedRoots = [];

    private sealed record Load(GameInstall Install, AssetVfs Vfs, string Msn, Stopwatch Clock, MissionBuilder Builder);

    /// <summary>The mission file for <c>_opt.Mission</c>; a mission the install lacks is a
    /// <see cref="FileNotFoundException"/> whose message is the reason shown.</summary>
    private string MissionPath(GameInstall install)
        => install.FindMission(_opt.Mission)
           ?? throw new FileNotFoundException($"{_opt.Mission} is not a mission of this install.");

    // ---- movies -------------------------------------------------------

    /// <summary>Plays <paramref name="movies"/> from <paramref name="index"/> on, one after the
    /// other, then runs <paramref name="then"/>. A name is looked up in the install's smk folder
    /// unless it is a file already; one that is found nowhere is passed over.</summary>
    private void PlayMovies(GameInstall install, string[] movies, Action then, int index = 0,
        bool overLoad = false, Func<bool>? waiting = null)
    {
        if (index >= movies.Length)
        {
            then();
            return;
        }
        var name = movies[index];
        var path = File.Exists(name) ? name : MoviePlayer.Find(install, name);
        if (path == null)
        {
            GD.PrintErr($"movie {name}: not in the install");
            PlayMovies(install, movies, then, index + 1, overLoad, waiting);
            return;
        }
        var player = new MoviePlayer
        {
            Path = path, Faithful = _opt.Mode1997, Nitro = install.IsNitro, Name = "Movie",
            Skippable = true, OverLoad = overLoad, Waiting = waiting,
            WaitingTag = waiting == null ? null : new StandByTag { Install = install },
        };
        player.Finished += () => PlayMovies(install, movies, then, index + 1, overLoad, waiting);
        AddChild(player);
    }

    /// <summary>A movie the mission's script asks for: the mission and its music hold while it
    /// plays.</summary>
    private void PlayMovie(string name)
    {
        if (_opt.Install == null || _opt.SkipMovies || _opt.SkipCutscenes) return;
        var tree = GetTree();
        bool paused = tree.Paused;
        tree.Paused = true;
        var music = GetNodeOrNull<AudioStreamPlayer>("Music");
        if (music != null) music.StreamPaused = true;
        GD.Print("movie: " + name);
        PlayMovies(new GameInstall(_opt.Install), [name], () =>
        {
            if (!IsInsideTree()) return;
            tree.Paused = paused;
            if (music != null && GodotObject.IsInstanceValid(music)) music.StreamPaused = false;
        });
    }

    /// <summary>The mission's briefing before play begins; the mission music follows it.</summary>
    private void MissionMovie(GameInstall install, string briefing)
    {
        GetTree().Paused = true;
        PlayMovies(install, [briefing], () =>
        {
            if (!IsInsideTree()) return;
            GetTree().Paused = false;
            StartMissionMusic(0);
        });
    }

    /// <summary>The co-op mission's briefing, played before joining it; done at once when the
    /// mission has none or it can't be read.</summary>
    private Task CoopBriefing(string mission)
    {
        if (_opt.Install == null || string.IsNullOrEmpty(mission)) return Task.CompletedTask;
        var install = new GameInstall(_opt.Install);
        string? briefing = null;
        try
        {
            if (install.FindMission(mission) is { } path)
                briefing = WorldSettings.Read(new MissionFile(path))?.Briefing;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            GD.PrintErr($"co-op briefing of {mission}: {e.Message}");
        }
        if (string.IsNullOrEmpty(briefing)) return Task.CompletedTask;
        var done = new TaskCompletionSource();
        PlayMovies(install, [briefing], () => done.TrySetResult());
        return done.Task;
    }

    // ---- the shell ----------------------------------------------------

    /// <summary>The main menu and everything behind it. What it launches comes back through
    /// <see cref="LaunchFromShell"/>.</summary>
    private void ShowMenu(GameInstall install, NetResult? lastNet, string? loadError)
    {
        // A --movie run plays its one movie and exits.
        if (_opt.Movie != null)
        {
            GetTree().Quit();
            return;
        }
        var shell = new I76.Game.Shell.Shell
        {
            Name = "Shell",
            Install = install,
            Faithful = _opt.Mode1997,
            LastResult = _lastResult,
            LastLaunch = _lastLaunch,
            LastTrip = _lastTrip,
            LastMelee = _lastMelee,
            LastNet = lastNet,
            LoadError = loadError,
            AnetServer = _opt.AnetServers.FirstOrDefault(),
            Developer = _opt.Dev,
            OnLaunch = LaunchFromShell,
            OnMissionList = () => AddChild(new MainMenu
            {
                Name = "MissionList", Install = install, Layer = 60,
                OnBack = () => GetNodeOrNull("MissionList")?.QueueFree(),
            }),
            OnEditor = () =>
            {
                var layer = new CanvasLayer { Name = "EditorPicker", Layer = 60 };
                layer.AddChild(new EditorPicker
                {
                    Install = install,
                    Picked = stem =>
                    {
                        EditorSession.Begin(stem);
                        GetTree().ReloadCurrentScene();
                    },
                    Cancelled = () => layer.QueueFree(),
                });
                AddChild(layer);
            },
        };
        AddChild(shell);
    }

    /// <summary>A launch out of the shell: kept for the reload, which then loads its mission.</summary>
    private void LaunchFromShell(ShellLaunch l)
    {
        GD.Print($"shell: launch {l.Kind} {l.Mission} in {l.Car}");
        _launch = l;
        NextMission = l.Mission;
        DevCar = null;
        _checkpoint = null;
        _retry = null;
        _resumeNotice = null;
        if (l.Resume is { } data) ResumeFromBookmark(l, data);
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>A multiplayer launch from the shell, turned into the command line's network
    /// options: hosting when there is nothing to connect to.</summary>
    private void ApplyNetLaunch(ShellLaunch launch, NetLaunch net)
    {
        _opt.Arena = launch.Mission;
        _opt.Car = net.StoryCar ? null : launch.Car;
        _opt.PlayerName = launch.Driver;
        // NetLaunch's port is 7676 unless the menu set another; otherwise the command line's --port stands.
        if (net.Port != 7676) _opt.Port = net.Port;
        if (net.AnetGame is { } game)
        {
            _opt.AnetGame = game;
            _opt.JoinAnet = net.AnetServer;
        }
        else if (net.Connect != null) _opt.Connect = net.Connect;
        else _opt.HostListen = true;
        if (net.ListOn != null && !_opt.AnetServers.Contains(net.ListOn)) _opt.AnetServers.Add(net.ListOn);
        _opt.GameName = string.IsNullOrEmpty(net.GameName) ? null : net.GameName;
        _opt.MaxPlayers = net.MaxPlayers;
        _opt.Teams = net.TeamPlay;
        _opt.InviteOnly = net.InviteOnly;
        _opt.Password = net.Password;
        _opt.Restrict = net.Restrictions.IsEmpty ? null : net.Restrictions.ToString();
        _opt.Hidden = net.Hidden;
        _opt.Turrets = net.Turrets;
        _opt.MaxScore = net.MaxScore;
        _opt.Team = net.Team;
        if (net.Kind is { } kind)
        {
            _opt.MeleeKind = kind;
            _opt.MeleeKindGiven = true;
        }
        _opt.MeleeGoal = net.Goal;
        _opt.GoalValue = net.GoalValue;
        _opt.CtfTeams = net.CtfTeams;
        _opt.TimeLimit = net.Minutes * 60; // the menu's minutes; --time-limit is in seconds
        _opt.ShareMaps = net.ShareMaps;
        _opt.CarReset = net.CarReset;
        _opt.IgnitionStaysOn = net.IgnitionStaysOn;
        _opt.Cb = net.Cb;
        _opt.Crosshair = net.Crosshair;
        _opt.Turrets1997 = net.Turrets1997;
        _opt.Bots = net.Bots;
        _opt.BotSkill = net.BotSkill;
        _opt.BotCars = [.. net.BotCars];
        _opt.Rate = net.Rate;
        if (net.Coop)
        {
            _opt.Coop = launch.Mission;
            _opt.CoopLobby = true;
            _opt.CoopDamage = net.CoopDamage;
            _opt.CoopScale = net.CoopScale;
            _opt.CoopRollingStart = net.CoopRollingStart;
        }
    }

    // ---- music --------------------------------------------------------

    /// <summary>The shell's music carried into the load stops.</summary>
    private void DropMenuMusic() => I76.Game.Shell.Shell.DropCarriedMusic(GetTree());

    /// <summary>Sets up the mission's music chain from the mission's own track, the first track
    /// read ahead; <see cref="StartMissionMusic"/> starts it.</summary>
    private void PlayMusic(GameInstall install, WorldSettings? settings)
    {
        _musicInstall = install;
        _musicSeq = new MissionMusic(CdMusic.LastTrack(install),
            MissionMusic.PolicyFromEnvironment(System.Environment.GetEnvironmentVariable("I76_MUSIC_POLICY")));
        _musicTrack = _musicSeq.First((int)(settings?.CdTrack ?? 0));
        _musicStartedMs = 0;
        _musicReady = MusicStream(_musicTrack) is { } first ? (_musicTrack, first) : null;
    }

    /// <summary>Starts the mission music at <paramref name="at"/> seconds into the current track.</summary>
    private void StartMissionMusic(double at = 0)
    {
        if (_opt.NoMusic || _musicSeq == null) return;
        DropMenuMusic();
        var stream = _musicReady is (var ready, var s) && ready == _musicTrack ? s : MusicStream(_musicTrack);
        _musicReady = null;
        if (stream == null) return;
        var player = GetNodeOrNull<AudioStreamPlayer>("Music");
        if (player == null)
        {
            player = new AudioStreamPlayer { Name = "Music", Bus = AudioMix.Music };
            player.Finished += MusicEnded;
            AddChild(player);
        }
        player.Stream = stream;
        player.Play((float)at);
        // The poll the chain waits on counts from the first start.
        if (_musicStartedMs == 0) _musicStartedMs = Time.GetTicksMsec();
    }

    /// <summary>A track ended: the chain's next one, at once or at the next poll.</summary>
    private void MusicEnded()
    {
        if (_musicSeq == null || !IsInsideTree()) return;
        int ended = _musicTrack;
        _musicTrack = _musicSeq.Next(ended);
        double wait = _musicSeq.Wait(ended, (Time.GetTicksMsec() - _musicStartedMs) / 1000.0);
        if (wait <= 0) StartMissionMusic();
        else GetTree().CreateTimer(wait).Timeout += () => { if (IsInsideTree()) StartMissionMusic(); };
    }

    /// <summary>A disc track as a stream; null when the install has no file for it.</summary>
    private AudioStreamMP3? MusicStream(int track)
        => _musicInstall != null && CdMusic.Path(_musicInstall, track) is { } path
            ? new AudioStreamMP3 { Data = File.ReadAllBytes(path) }
            : null;

    // ---- the view distance ---------------------------------------------

    /// <summary>The draw distance setting, or I76_DRAW_DISTANCE's (0 the original's, 1 far).</summary>
    private int _drawDistance = 1;

    private static int DrawDistanceHook(int setting)
        => int.TryParse(System.Environment.GetEnvironmentVariable("I76_DRAW_DISTANCE"), out int d)
            ? I76.Formats.Imaging.DrawDistance.Parse(d) : setting;

    /// <summary>The 1997 look always sees as far as the original did.</summary>
    private int DrawDistanceNow => _mode1997 ? 0 : _drawDistance;

    /// <summary>The far plane and the horizon fog for the draw distance in force: the fog
    /// closes the original's short view, a far view goes without it.</summary>
    private void ApplyDrawDistance()
    {
        if (_skyFog != null) _skyFog.Visible = DrawDistanceNow == 0;
        if (_cam != null) ActiveCamera.Far = I76.Formats.Imaging.DrawDistance.CameraFar(DrawDistanceNow);
    }

    /// <summary>The session's map folder, made when a map is to be downloaded into it.</summary>
    private void EnsureMapDir()
    {
        if (_newMapDir != null) Directory.CreateDirectory(_newMapDir);
    }

    /// <summary>The effect views under <paramref name="node"/>, which the warm-up lets run
    /// while the tree is paused; the simulation itself is not among them.</summary>
    private static void Collect(Node node, List<Node> into)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is I76.Game.Sim.CombatView or I76.Game.Sim.DamageView or DropShadows or GpuParticles3D)
                into.Add(child);
            else Collect(child, into);
        }
    }

    // ---- the sky and the distant terrain --------------------------------

    /// <summary>The mission's light on the scene, a step at a time: the sun along the mission's
    /// light preset (the moon's, dimmer, at night) and the flat look's ambient, then the distant
    /// terrain ring when it is asked for (I76_SKY_3D).</summary>
    private IEnumerable<object> ApplySkySteps()
    {
        if (_builder is not { } b || _sun is null) yield break;
        var light = b.Light;
        _lightDir = light.Direction;
        var toLight = -I76.Game.Sim.Coords.ToGodot(_lightDir).Normalized(); // the preset's direction is the light's way down
        _sun.LookAt(_sun.GlobalPosition - toLight, MathF.Abs(toLight.Dot(Vector3.Up)) > 0.999f ? Vector3.Forward : Vector3.Up);
        _sun.LightEnergy = 1.2f * light.Intensity * (light.IsDay ? 1f : NightSkyGain);
        I76.Game.Sim.Daylight.Current = I76.Game.Sim.Daylight.Of(light.IsDay, light.Intensity);
        if (_env1997 != null) _env1997.AmbientLightEnergy = light.Ambient;
        yield return null;
        if (Horizon3D) StartRingBuild();
    }

    /// <summary>Takes the distant terrain ring the builder makes on its own thread, if it makes one.</summary>
    private void StartRingBuild()
    {
        if (_ringWait != null || _horizon != null || _builder?.HorizonBuild is not { } build) return;
        _ringWait = build;
    }

    /// <summary>Once the ring is built: its mesh made and put in the world, the outside terrain
    /// told where it stands.</summary>
    private void PumpRingBuild()
    {
        if (_ringWait is not Task<HorizonTerrain> { IsCompleted: true } done) return;
        _ringWait = null;
        if (done.IsFaulted)
        {
            GD.PrintErr($"distant terrain: not built: {done.Exception!.GetBaseException().Message}");
            return;
        }
        var ring = done.Result;
        if (!ring.Finish(int.MaxValue)) return;
        _horizon = ring;
        if (ring.GetParent() == null) _worldRoot?.AddChild(ring);
        if (_builder?.OutsideNode is { } outside) outside.Ring = ring;
    }

    /// <summary>The ring shows once there is a camera to see it from, and in the modern look only.</summary>
    private void SetHorizonEye()
    {
        if (_horizon is null || GetViewport().GetCamera3D() is null) return;
        _horizon.Visible = !_mode1997;
        _horizonEyeSet = true;
    }

    /// <summary>Whether something over the mission holds the player's keys: a menu, the loading
    /// card, a picture, the Reconfigure screen, the developer panel or the briefing.</summary>
    private bool KeyHeld() => _inMenu || _menu != null || _loading || _picture != null || _reconfig != null
        || _dev != null || BriefingUp;

    // ---- the build ----------------------------------------------------

    /// <summary>The build under the briefing is over: the frame cap the build raised goes back
    /// to the settings'.</summary>
    private void BuildDone() => FrameLimiter.Apply(ShellSettings.Load());

    /// <summary>Starts the deferred modern look, built a slice a frame by
    /// <see cref="PumpModernBuild"/>.</summary>
    private void StartModernBuild()
    {
        if (_modernJob != null || _builder == null) return;
        _modernJob = _builder.ModernSteps().GetEnumerator();
        _modernMainMs = 0;
        _modernMaxSlice = 0;
    }

    /// <summary>One frame of the modern look's build: steps run until one yields a frame, hands
    /// back a task to wait for, or the slice budget is spent. At the end the look switches over
    /// when it was asked for.</summary>
    private void PumpModernBuild()
    {
        if (_modernJob is not { } job) return;
        if (_modernWait is { } wait)
        {
            if (!wait.IsCompleted) return;
            _modernWait = null;
            if (wait.IsFaulted)
            {
                GD.PrintErr($"modern look: not built: {wait.Exception!.GetBaseException()}");
                _modernJob = null;
                _standBy?.QueueFree();
                _standBy = null;
                return;
            }
        }
        var clock = Stopwatch.StartNew();
        bool more;
        while (more = job.MoveNext())
        {
            if (job.Current is Task t) { _modernWait = t; break; }
            if (job.Current == null || clock.Elapsed.TotalMilliseconds >= SliceBudgetMs) break;
        }
        double ms = clock.Elapsed.TotalMilliseconds;
        _modernMainMs += ms;
        _modernMaxSlice = Math.Max(_modernMaxSlice, ms);
        if (more) return;
        _modernJob = null;
        GD.Print($"modern look: built, {_modernMainMs:0} ms on the main thread, the longest slice {_modernMaxSlice:0.0} ms");
        if (_wantModern) SetMode1997(false);
    }

    /// <summary>The stand-by banner while the modern look is still being built.</summary>
    private void ShowStandBy()
    {
        if (_standBy != null || _opt.Install == null) return;
        _standBy = new CanvasLayer { Name = "StandBy", Layer = 60, ProcessMode = ProcessModeEnum.Always };
        var tag = new StandByTag { Install = new GameInstall(_opt.Install) };
        _standBy.AddChild(tag);
        AddChild(_standBy);
        tag.FadeIn();
    }

    /// <summary>Every sound playing under <paramref name="node"/>, by name, for the audit line.</summary>
    private static void AuditVideos(Node node, List<string> heard)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is AudioStreamPlayer { Playing: true } p) heard.Add(p.Name.ToString());
            else if (child is AudioStreamPlayer3D { Playing: true } q) heard.Add(q.Name.ToString());
            else if (child is MoviePlayer m) heard.Add("movie " + m.Name);
            AuditVideos(child, heard);
        }
    }
}

public partial class Main
{
    /// <summary>The test hooks' input (I76_GAME_KEYS, I76_MOUSE), fed in by frame number on a
    /// clock that runs on while the game is paused, so a script can work the menus too.</summary>
    private sealed partial class PausedClock
    {
        private int _frame;
        private const int Ctrl = 1, Shift = 2, Alt = 4;

        public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

        /// <summary>"Key", "Ctrl+Key", "Shift+Alt+Key": the key by its engine name and the
        /// modifiers as bits; null when a part isn't understood.</summary>
        private static (Key, int)? ParseKey(string spec)
        {
            var parts = spec.Split('+', StringSplitOptions.TrimEntries);
            int mods = 0;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].ToLowerInvariant())
                {
                    case "ctrl" or "control": mods |= Ctrl; break;
                    case "shift": mods |= Shift; break;
                    case "alt": mods |= Alt; break;
                    default: return null;
                }
            }
            return Enum.TryParse(parts[^1], true, out Key key) && key != Key.None ? (key, mods) : null;
        }

        public override void _Process(double delta)
        {
            _frame++;
            foreach (var (from, to, key, mods) in _keys)
            {
                // Pressed on the first frame of its span, released after the last.
                if (_frame == from) Send(key, mods, true);
                if (_frame == to + 1) Send(key, mods, false);
            }
            foreach (var (at, dx, dy) in _mouse)
                if (_frame == at) Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(dx, dy) });
            foreach (var (at, steps) in _wheel)
                if (_frame == at)
                    for (int i = 0; i < Math.Abs(steps); i++)
                        foreach (bool down in new[] { true, false })
                            Input.ParseInputEvent(new InputEventMouseButton
                            {
                                ButtonIndex = steps > 0 ? MouseButton.WheelUp : MouseButton.WheelDown, Pressed = down,
                            });
            foreach (var (at, where) in _clicks)
                if (_frame == at)
                    foreach (bool down in new[] { true, false })
                        Input.ParseInputEvent(new InputEventMouseButton
                        {
                            ButtonIndex = MouseButton.Left, Pressed = down, Position = where, GlobalPosition = where,
                        });
        }

        private static void Send(Key key, int mods, bool pressed) => Input.ParseInputEvent(new InputEventKey
        {
            Keycode = key, PhysicalKeycode = key, Pressed = pressed,
            CtrlPressed = (mods & Ctrl) != 0, ShiftPressed = (mods & Shift) != 0, AltPressed = (mods & Alt) != 0,
        });

        /// <summary>The pause key lifts the game's pause here: Main, paused with the tree, hears no key.</summary>
        public override void _UnhandledInput(InputEvent e)
        {
            if (GetParent() is Main { _gamePaused: true } main && e is InputEventKey k && GameKeys.CommandOf(k) == GameKey.Pause)
            { main.TogglePause(); GetViewport().SetInputAsHandled(); }
        }
    }
}
