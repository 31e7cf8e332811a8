using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Camera;
using I76.Game.Editor;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using I76.Game.Net;
using I76.Sim.Math;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using I76.Sim.Views;
using I76.Sim.Weapons;
using Vector3 = System.Numerics.Vector3;
using FileAccess = System.IO.FileAccess;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    private LaunchOptions? _opt;
#if MAIN_CS_DUPLICATES // declared in Main.CarLabel.cs
    private MissionBuilder? _builder;
#endif
    private Node3D? _worldRoot;
    private FlyCamera? _cam;
    private MapEditor? _editor;
    private bool _editorMode;
    private ChaseCamera? _chase;
    private PresetCamera? _preset;
    private TargetViewCamera? _tv;
    private CarNode? _car;
    private SimDriver? _sim;
    private MissionScript? _script;
    private ObjectiveText? _objectives;
    private Camera3D? _scriptCam;
    private bool _cockpitBeforeScript, _presetBeforeScript, _tvBeforeScript;
    private static bool _backToMenu;
    private bool _inMenu;
    private DebugOverlay? _overlay;
    private DirectionalLight3D? _sun;
    private WorldEnvironment? _env;
    private Godot.Environment? _modernEnv, _env1997;
    private bool _mode1997, _lookSaved;
    private Cockpit? _pit;
    private readonly static string? ShotPipe =
        System.Environment.GetEnvironmentVariable("I76_SHOT_PIPE");
    private Stream? _shotPipe;
    private bool _lightOnly;
    private int _frames, _ptFrames;

#if MAIN_CS_DUPLICATES // declared in Main.ProcessAndBriefing.cs
    private Vector3 _origin;
#endif
    private const float RebaseDistance = 2000f;
    private static readonly Vector3 GameLight = new(-0.45f, 0.82f, 0.34f);
    public static string? NextMission;
    public static string? DebugCar;
    public static string? DevCar;
    private static ShellLaunch? _launch, _lastLaunch;
    private static MissionResult _lastResult = MissionResult.FirstEntry;
    private static TripResult? _lastTrip;
    private static MeleeResult? _lastMelee;
    private static NetResult? _lastNet;
    /// <summary>The on-screen reason when a launch fails to load into the game.</summary>
    private static string? _lastLoadError;
    private static CheatTyper _typer = new();

    private EscapeMenu? _menu;
    private Func<bool>? _held;
    private bool _endMenuShown, _ended;
    private SalvagePool? _salvage;
    private static bool _menuShown;
    private static bool _cmdLine, _cmdLineKnown;
    private bool _loading;
    private static bool _buildPrinted, _sceneBuilt;
    private CanvasLayer? _picture;
    private Func<I76.Game.Sim.Modern.ModernPhysics>? _modernSetup;
    private I76.Game.Sim.Modern.ModernPhysics? _modern;
    private int _terrainDetail;
    private I76.Game.World.VegetationNode? _veg;
    private bool _loaded;
    private string? _playtestNote;
    private static int _warmedLooks;
    private bool _switchFrameLogged;
    private int _playFrames;
    private static readonly int _debugReturn = DebugReturn.Requested;
    private AudioBank? _audio;
    private CombatView? _combatView;
    private const int LightPoolVloc = 38;
    private (Mesh, Material)? _lightPool;
    private bool _lightPoolTried;
    private static string? _zoomMission;
    private int? _viewBeforeDeath;
    private I76.Formats.Audio.MissionMusic? _musicSeq;
    private GameInstall? _musicInstall;
    private int _musicTrack;
    private (int, AudioStreamMP3)? _musicReady;
    private ulong _musicStartedMs;
    private static readonly float NightSkyGain = 0.18f;
    private static ImageTexture? _moon;
    private HorizonTerrain? _horizon;
    private static readonly bool Horizon3D = System.Environment.GetEnvironmentVariable("I76_SKY_3D") == "1";
    private bool _horizonEyeSet;
    private ShaderMaterial? _horizonSky;
    private I76.Formats.Mission.LightPreset? _horizonLight;

    private IEnumerator<object?>? _modernJob;
    private Task? _modernWait;
    private bool _wantModern;
    private CanvasLayer? _standBy;
    private IEnumerator<object?>? _ringJob;
    private Task? _ringWait;
    private double _modernMainMs, _modernMaxSlice;
    private MeshInstance3D? _skyFog;
    private ShaderMaterial? _sky1997;
    private const float Far1997 = 600f;

    private DropShadows? _drops;
    private DamageView? _damageView;
    private static bool? _shadowFilterSet, _atlasSet;
    private bool _cockpitFlag;
    private bool _gamePaused;
    private static int _shotCounter;

    private ViewZoom.Kind? _zoomView;
    private int _tvMode;

    private I76.Sim.Weapons.Round? _latestRound;

    private (Vector3 Origin, Vector3 Forward, Vector3 Up)? _spawnAiFrame;
    private List<Vehicle>? _spawnAiCars;
    private static readonly int SpawnAiTick = int.TryParse(
            System.Environment.GetEnvironmentVariable("I76_SPAWN_AI_TICK"), out var st) ? st : -1;
    private static readonly int SpawnAiUntil = int.TryParse(
            System.Environment.GetEnvironmentVariable("I76_SPAWN_AI_UNTIL"), out var su) ? su : 2000;
    private bool _spawnAiDone;
    private double _animClock;

    private bool _chooser, _installerOnly;
    private Ahead _ahead;
    private const double CardHold = 0.7;
    private BuildJob? _buildJob;

    private readonly static bool AuditOn = BriefingAudit.ForProcess();
    private double _auditAt;
    private const double SliceBudgetMs = 12;
    private readonly static object NextFrame = new();
    private System.Diagnostics.Stopwatch? _slice;
    private double _sliceWorst;
    private int _slices;
    private TimeSpan _sliceGc;

    private static Checkpoint? _checkpoint;
    private static Checkpoint? _retry;
    private I76.Sim.Save.CheckpointPolicy _checkpoints;
    private bool _resumed;
    private Checkpoint? _resumedFrom;
    private static string? _resumeNotice;
    private bool _restarting;
    private bool _checkpointShot;
    private bool? _devOn;
    private CanvasLayer? _dev;
    private bool _devGod;
    /// <summary>True while the developer pause has the tree paused.</summary>
    private bool _devPausedTree;
    private static DevStoredState? _devStore;
    private CanvasLayer? _fps;
    private CanvasLayer? _signals;
    private static bool _signalsShown;
    private (double X, double Z, float Angle)? _devStart;
    private IReadOnlyList<DevPoint>? _devLandmarks;
    private const string DevPlacesPath = "user://dev-places.cfg";
    private const string KeptPrefix = "kept: ";
    private static PartsDatabase? _devParts;
    private SoftwareLook? _software;
    private float[]? _cardRamp;
    private float _bandGround;

    internal static readonly I76.Editor.ViewStash<Main> Stash = new(m => { if (GodotObject.IsInstanceValid(m)) m.QueueFree(); });
    private ProcessModeEnum _stashedProcess;
    private bool _stashedEnv;
    private static readonly bool StashOff = System.Environment.GetEnvironmentVariable("I76_NO_STASH") == "1";

    private NetSession? _net;
    private static NetSession? _carriedNet;
    private int _netNextRound;
    private int _roundsAtBuild;
    private I76.Net.JoinAccept? _netAccept;
    private I76.Net.ClientWorld? _netWorld;
    private NetHud? _netHud;
    private bool _netWinOrbit;
    private Shell.Shell? _reconfig;
    private static string? _reconfigPick;
    private static string? _reconfigAsked;
    private Shell.Shell? _lobbyShell;
    private CoopLobbyScreen? _lobbyScreen;
    private bool _lobbyLeft;
    private int _lobbyFrames;
    private static readonly (int, int)? LobbyShot = EnvPair("I76_LOBBY_SHOT");
    public static Func<string, CarPaint>? PaintOfCar;
    private static readonly (int, int)? NetTest = EnvPair("I76_NET_TEST");
    private int _netTestFrames;
    /// <summary>"A,B" (or "A") from an environment variable; null when unset or unreadable.</summary>
    private static (int, int)? EnvPair(string name)
    {
        var v = System.Environment.GetEnvironmentVariable(name)?.Split(',', ':');
        if (v is not { Length: > 0 } || !int.TryParse(v[0], out var a)) return null;
        return (a, v.Length > 1 && int.TryParse(v[1], out var b) ? b : 0);
    }
    private static readonly int NetHurtEvery = int.TryParse(System.Environment.GetEnvironmentVariable("I76_NET_HURT"), out var nh) ? nh : 0;
    private uint _netHurtAt;
    private Vehicle? _netHurtTarget;
    private int _movieSeq;
    private MoviePlayer? _netMovie;
    private AudioStreamPlayer? _netMovieMusic;
    private double? _netOverAt;
    private ReconfigureScreen? _reconfigScreen;

    // -------------------------------------------------------------------

    private static void PlacePlayer(Vehicle pv, I76.Sim.Terrain.IGround ground, float[] a)
    {
        // The yaw in a[2] is in degrees about +Y; 0 faces +Z and 90 faces +X, since the forward
        // vector is (sin, 0, cos).
        float rad = Mathf.DegToRad(a[2]);
        var fwd = new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad));
        // a[0] and a[1] are the world X and Z; the car starts on the bare ground height there, not
        // on anything placed above it.
        pv.Pos = new Double3(a[0], ground.BareHeight(a[0], a[1]), a[1]);
        // The rows are right, up and forward, with right = Y × forward, so the car starts upright
        // with no roll or pitch whatever the ground slope.
        pv.Rot = new Rows(Vector3.Cross(Vector3.UnitY, fwd), Vector3.UnitY, fwd);
        // Clearing the velocity keeps a car carried over or re-placed from moving off at its old
        // speed.
        pv.Vel = default;
    }

    /// <summary>
    /// Saves the finished frame as PNG, or writes its raw RGB bytes to the named pipe when one
    /// is set.
    /// </summary>
    private void SaveSeriesFrame(string path)
    {
        var img = GetViewport().GetTexture().GetImage();
        // Without a pipe each frame is written as its own PNG file at the given path.
        if (ShotPipe is null) img.SavePng(path);
        else
        {
            // The reader of the pipe expects three bytes per pixel, so any alpha channel or other
            // layout is converted away before the raw bytes are written.
            if (img.GetFormat() != Image.Format.Rgb8) img.Convert(Image.Format.Rgb8);
            // The pipe is opened once on the first frame and then kept; it opens for write only,
            // so it must already exist, and a 1 MiB buffer holds a whole row batch per write.
            _shotPipe ??= new FileStream(ShotPipe, FileMode.Open, FileAccess.Write,
                FileShare.ReadWrite, bufferSize: 1 << 20);
            _shotPipe.Write(img.GetData());
            // The flush after every frame lets the reader take each frame as soon as it is
            // written, rather than when the buffer fills.
            _shotPipe.Flush();
        }
    }

    // The headlamp lens centres in model space, read from the car's own parts.
    private static Vector3[]? HeadlampCentres(AssembledModel m) => LampCentres(m, "HLGT", rear: false);

    /// <summary>Each lamp's depth over the car's own geometry behind it (lens z minus the
    /// nearest-lying part below and behind the lens); 0 where no geometry lies behind.</summary>
    private static float[] RearOverhangs(AssembledModel m, Vector3[] lamps)
    {
        // Lamp parts are left out, so a lamp never counts as the geometry behind another lamp.
        var pts = m.Parts.Where(p => !CarNode.IsLamp(p.NodeName))
            .SelectMany(p => p.Mesh.Vertices.Select(p.ToModel.Apply)).ToList();
        return lamps.Select(a =>
            pts.Where(q => MathF.Abs(q.X - a.X) < 0.6f && q.Y <= a.Y + 0.05f && q.Z < a.Z)
                .Select(q => a.Z - q.Z).DefaultIfEmpty().Max())
            .ToArray();
    }

    /// <summary>The left and right lamp centres for the parts carrying <paramref name="code"/>;
    /// null unless both sides have one.</summary>
    private static Vector3[]? LampCentres(AssembledModel m, string code, bool rear = true)
    {
        bool mlt(ModelPart p)
        {
            var n = p.NodeName;
            // The code match ignores case, and is a substring match anywhere in the node name.
            return CarNode.IsLamp(n, rear) && n.ToUpperInvariant().Contains(code);
        }
        var pts = m.Parts.Where(mlt)
            .SelectMany(p => p.Mesh.Vertices.Select(p.ToModel.Apply)).ToList();
        // Vertices at exactly X = 0 go to neither side.
        var l = pts.Where(q => q.X < 0).ToList();
        var r = pts.Where(q => q.X > 0).ToList();
        // Both sides must have at least one vertex; a single lamp on one side gives null rather
        // than one centre.
        if (l.Count == 0 || r.Count == 0) return null;
        // The left centre always comes first, then the right one.
        return [Centre(l), Centre(r)];

        Vector3 Centre(List<Vector3> side)
        {
            // Each centre is the middle of the side's bounding box, not the average of its
            // vertices, so a dense part of the lens mesh does not pull it off centre.
            var lo = side.Aggregate(Vector3.Min);
            var hi = side.Aggregate(Vector3.Max);
            return (lo + hi) * 0.5f;
        }
    }

    /// <summary>
    /// The vehicle's collision sphere: the bounds of its parts and wheels, widened to take in
    /// the corners of the vehicle's box.
    /// </summary>
    private static (Vector3 Local, float Radius) Collider(AssembledModel m, Vehicle v)
    {
        var pts = m.Parts.SelectMany(p => p.Mesh.Vertices.Select(p.ToModel.Apply)).ToList();
        foreach (var loc in m.Locations.Where(l => l.Tag == "WLOC")) // place the wheel models the engine's way
        {
            // A wheel location with no wheel model is skipped rather than failing the collider.
            if (!m.WheelGeos.TryGetValue(loc.Index, out var wg)) continue;
            var at = new Vector3(loc.Transform.Translation[0], loc.Transform.Translation[1],
                loc.Transform.Translation[2]);
            // A location sitting at the origin is taken as unplaced and left out, so it cannot
            // drag the bounds to the model's centre.
            if (at.LengthSquared() < 1e-12f) continue;
            // The wheel's own Y offset is added after rotation, so the lift is never turned by the
            // wheel's rotation.
            var lift = new Vector3(0, wg.Item3.T.Y, 0);
            pts.AddRange(wg.Item1.Vertices.Select(x => at + wg.Item3.Rotate(x) + lift));
        }
        // With no geometry at all, a default sphere of radius 2.5 centred 0.7 up is used, so the
        // car still collides.
        if (pts.Count == 0) return (new Vector3(0, 0.7f, 0), 2.5f);
        var lo = pts.Aggregate(Vector3.Min);
        var hi = pts.Aggregate(Vector3.Max);
        var c = (lo + hi) * 0.5f;
        // The radius reaches the farthest vertex from the box centre, so every part and wheel lies
        // inside the sphere.
        float r = pts.Max(x => Vector3.Distance(x, c));
        // Only indices 0 and 3 of each box axis are used as its extremes; every corner then sits
        // at least 0.1 inside the sphere's edge.
        foreach (var x in new[] { v.BoxX[0], v.BoxX[3] })
            foreach (var y in new[] { v.BoxY[1], v.BoxY[3] })
                foreach (var z in new[] { v.BoxZ[0], v.BoxZ[3] })
                    r = MathF.Max(r, Vector3.Distance(new(x, y, z), c) + 0.1f);
        return (c, r);
    }

    /// <summary>
    /// True when the node name holds GRPF or GLPF at offsets 4 to 7.
    /// </summary>
    private static bool HandgunMuzzle(string node) =>
        node.Length >= 8 && node.Substring(4, 4).ToUpperInvariant() is "GRPF" or "GLPF";

    // -------------------------------------------------------------------

    /// <summary>A mission the shell can't load returns there with the reason posted.</summary>
    private void BackFromLoadFailure(string error)
    {
        GD.PrintErr("back to the shell: " + error);
        _lastLoadError = error;
        // The failed launch is kept so the shell can show it again with the reason.
        _lastLaunch = _launch;
        _launch = null;
        // Quit is posted as the result, and the trip and melee results are cleared, so the shell
        // treats the failure as no outcome rather than a win or loss.
        _lastResult = MissionResult.Quit;
        _lastTrip = null;
        _lastMelee = null;
        _backToMenu = true;
        // The tree is unpaused before the reload so the reloaded scene does not start paused.
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>The install in this run.</summary>
    internal string? InstallPath => _opt?.Install;
    /// <summary>The mission in this run.</summary>
    internal bool MissionRunning => _sim != null && !_loading && !_inMenu;
    internal string? MissionName => _opt?.Mission;
    /// <summary>
    /// Clears everything carried between runs, so the next launch starts at the menu like a
    /// fresh process.
    /// </summary>
    internal static void ResetForGameSwitch()
    {
        NextMission = null;
        DebugCar = null;
        DevCar = null;
        _launch = null;
        _lastLaunch = null;
        _lastResult = MissionResult.FirstEntry;
        _lastTrip = null;
        _lastMelee = null;
        _lastNet = null;
        _lastLoadError = null;
        CheatMarker.Clear();
        // A new typer drops any half-typed cheat code from the last run.
        _typer = new();
        _menuShown = false;
        _backToMenu = false;
        _cmdLine = false;
        _cmdLineKnown = false;
        _checkpoint = null;
        _retry = null;
    }
    // ===================================================================

#if MAIN_CS_DUPLICATES // the live _Ready is Main.Ready.cs's
    public override async void _Ready()
    {
        var win = GetTree().Root;
        win.Title = "Interstate '76";
        win.MinSize = new Vector2I(640, 480);
        RenderingServer.SetDefaultClearColor(Colors.Black);
        var setting = ShellSettings.Load();
        _checkpoints = setting.Checkpoints;
        // When a stand-by layer is already up, no loading screen is made and that layer stays as
        // the cover.
        var loading = _standBy == null
            ? new LoadingScreen(_opt?.Install, _opt?.Mission, _opt?.Text) : null;
        if (loading != null) AddChild(loading);
        // One frame is awaited so the loading screen draws before the blocking build starts.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);  // let the loading screen paint
        _loading = true;
        var load = new Hitch.Scope("load");

        try
        {
            BeginBuild();
            // The steps run to the end here in one go; only a sliced caller lets frames pass
            // between them.
            foreach (var _ in FinishSteps(false)) { }
            if (_modernMainMs > 0)
                GD.Print($"I76: modern chunks on the main thread {_modernMainMs:0} ms in all, "
                    + $"longest uninterrupted section {_modernMaxSlice:0.0} ms");
        }
        catch (TaskCanceledException)
        {
            // A cancelled load leaves quietly: the loading screen is removed and nothing is
            // reported.
            _loading = false;
            load.Dispose();
            if (loading != null) loading.QueueFree();
            return;
        }
        catch (Exception ex)
        {
            if (LoadFailed(ex, loading, load)) return;
            // A failure that LoadFailed does not handle is rethrown unchanged.
            throw;
        }
        load.Dispose();
        if (loading != null)
        {
            loading.QueueFree();
        }
        if (PlaytestStart.Requested)
        {
            _playtestNote = PlaytestStart.Begin(_sim!, _cam!);
        }
    }
#endif

    private bool LoadFailed(Exception ex, LoadingScreen? loading, Hitch.Scope? load = null)
    {
        _status = "failed to load: " + ex.Message;
        GD.PrintErr(ex.ToString());
        var from = _launch;
        // Only a shell launch that is not multiplayer goes back to the shell; a command-line run
        // or network play leaves the error to the caller.
        if (from is not null and not { Kind: GameKind.Multiplayer })
        {
            load?.Dispose();
            if (loading != null) loading.QueueFree();
            _loading = false;
            BackFromLoadFailure(ex is FileNotFoundException
                ? ex.Message : _opt!.Mission + " could not be loaded: " + ex.Message);
            return true;
        }
        return false;
    }

    /// <summary>The tail of the load sequence, from the loaded mission to the first tick, as
    /// steps: the caller lets a frame run between steps.</summary>
    private IEnumerable<object?> FinishSteps(bool sliced)
    {
        I76.Game.World.MissionBuilder.Trace("mission loaded");
        yield return null;
        foreach (var _ in AddDropShadowsSteps(sliced)) yield return _;
        I76.Game.World.MissionBuilder.Trace("drop shadows");
        yield return null;
        var uiSet = ShellSettings.Load();
        _drawDistance = DrawDistanceHook(uiSet.DrawDistance);
        _vegetation = uiSet.Vegetation;
        // Terrain levels are prewarmed only in a sliced load and never in 1997 mode.
        if (sliced && !_opt!.Mode1997 && _builder?.Terrain is { } terW)
        {
            foreach (var _ in terW.PrewarmSteps()) yield return _;
            I76.Game.World.MissionBuilder.Trace("terrain levels about the camera");
        }
        foreach (var _ in SetMode1997Steps(_opt!.Mode1997)) yield return _;
        I76.Game.World.MissionBuilder.Trace("look set");
        if (_opt.Drive != null)
        {
            if (_builder?.World != null)
            {
                yield return null;
                foreach (var _ in SpawnAsync(_opt.Drive, sliced)) yield return _;
                I76.Game.World.MissionBuilder.Trace("car spawned");
                yield return null;
                if (_car is { } pcar && _damageView != null) _damageView.Prewarm(pcar);
                I76.Game.World.MissionBuilder.Trace("damage view prewarmed");
                // The scenery markers are hidden once a car is driving.
                if (_builder.Scenery is { } markers) markers.Markers.Visible = false;
            }
        }
        if (_editorMode && _builder?.World != null)
        {
            StartEditor();
            StartRingBuild();
        }
        // First tick: spawn entities and run mission segments before the first frame is drawn.
        if (_sim != null)
        {
            if (_resumed)
            {
                _sim.Resume();
                // Setting I76_CHECKPOINT_HOLD to 1 keeps a resumed mission held at the checkpoint.
                _sim.Hold = System.Environment.GetEnvironmentVariable("I76_CHECKPOINT_HOLD") == "1";
            }
            else
            {
                // Cars are settled for 4 seconds only offline; network play skips it.
                if (_net == null) _sim.Session.SettleCars(4.0f);
                I76.Game.World.MissionBuilder.Trace("cars settled");
                yield return null;
                bool wasPaused = GetTree().Paused;
                // The first tick runs with the tree unpaused, whatever the state before, and that
                // state is put back afterwards.
                GetTree().Paused = false;
                _sim.FirstTick();
                GetTree().Paused = wasPaused;
            }
            UpdateScriptCamera();
        }
        // The mission counts as loaded after the first tick, before vegetation and trees are
        // prewarmed.
        _loaded = true;
        I76.Game.World.MissionBuilder.Trace("first tick done");
        yield return null;
        if (_veg != null)
            foreach (var _ in _veg.PrewarmSteps(sliced)) yield return _;
        I76.Game.World.MissionBuilder.Trace("vegetation prewarmed");
        _builder?.Scenery?.Trees.Prewarm();
        I76.Game.World.MissionBuilder.Trace("trees prewarmed");
        I76.Game.World.MissionBuilder.Trace("car, first tick");
        if (I76.Game.World.MissionBuilder.TraceOn)
        {
            TraceFrames(6);
        }
    }

    private void OpenMenu((string Label, bool Next)? end = null)
    {
        // Only one menu at a time, and none once the mission has ended.
        if (_menu != null || _ended) return;
        var pal = _builder?.ActPalette;
        // Without the act palette or an install the menu cannot draw, so nothing opens.
        if (pal == null || _opt!.Install == null) return;
        // Single play pauses the tree; network play keeps running under the menu.
        if (_net == null) GetTree().Paused = true;
        if (GetNodeOrNull<AudioStreamPlayer>("Music") is { } mu)
            mu.ProcessMode = ProcessModeEnum.Always;           // the music keeps playing through the menu
        var miss = _opt!.Mission ?? "";
        // Reconfiguring is offered only in a trip, and never in a01 missions, t01, t13 or t17, or
        // when play option bit 2 is set.
        bool noReconfigure = _launch?.Kind != GameKind.Trip
            || miss.StartsWith("a01", StringComparison.OrdinalIgnoreCase)
            || (ShellSettings.Load().PlayOptions & 2) != 0
            || miss.ToLowerInvariant() is "t01" or "t13" or "t17";
        // Layer 50 with Always processing keeps the menu drawn on top and working while the tree
        // is paused.
        var layer = new CanvasLayer { Layer = 50, ProcessMode = ProcessModeEnum.Always, Name = "EscapeMenu" };
        _menu = new EscapeMenu
        {
            Vfs = _builder!.Vfs, Palette = pal, InstallDir = _opt.Install, Mission = miss,
            NoReconfigure = noReconfigure,
            Faithful = _mode1997, End = end, Net = _net != null,
            Live = s => { ApplyAudio(s); ApplyGraphics(s); },
            CheatsOff = CheatMarker.Clear,
            CanRetry = CanRetry,
            Developer = DevOn,
            SaveBookmark = CanSaveBookmark ? SaveCheckpointBookmark : null,
            Closed = outcome =>
            {
                _menu = null;
                layer.QueueFree();
                MenuClosed(outcome);
            },
        };
        layer.AddChild(_menu);
        AddChild(layer);
    }

    private Texture2D? Picture(string stem)
    {
        var path = _builder?.Resolver?.FindByStem(stem);
        var raw = path == null ? null : _builder!.Textures?.GetRgba(path);
        if (raw == null) return null;
        // The pixels are copied before the alpha is forced opaque, so the shared texture data
        // stays unchanged.
        var rgba = (byte[])raw.Rgba.Clone();
        for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
        var img = Image.CreateFromData(raw.Width, raw.Height, false, Image.Format.Rgba8, rgba);
        // Every format but .vqm is stored bottom-up and is flipped to draw upright.
        if (!path!.EndsWith(".vqm", StringComparison.OrdinalIgnoreCase)) img.FlipY();
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>The driver variant for this mission and install.</summary>
    private int DriverVariant()
    {
        var mission = _opt!.Mission;
        var nitro = _opt!.Install is { } ins && new GameInstall(ins).IsNitro;
        return GameInstall.DriverVariant(mission, nitro);
    }
}
