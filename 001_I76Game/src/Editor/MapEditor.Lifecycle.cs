using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Editor;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Editor.Objects;
using I76.Game.Editor.PathTools;
using I76.Game.Editor.RoadTools;
using I76.Game.Net;
using I76.Game.World;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

/// <summary>The terrain editor as a screen the game hands control to, not a scene of its own: the
/// world the game just built (<see cref="MissionBuilder"/>, which opens the live CDD surface) and
/// its drape are already correct, so re-creating either in a throwaway scene would cost the editor
/// its whole point - seeing the map it is about to edit.</summary>
public partial class MapEditor : Node
{
    public required MissionBuilder Builder { get; init; }
    public required TerrainDocument Doc { get; init; }
    public required EditorCamera Cam { get; init; }
    public I76.Editor.BrushSettings Brush { get; } = new();
    public required UndoStack Undo { get; init; }
    /// <summary>The origin the world tree is shifted by, for turning the mouse's ray into the game
    /// space the builders use.</summary>
    public required Func<Vector3> Origin { get; init; }
    public required Action ToggleLook { get; init; }
    /// <summary>Whether the 1997 look is on.</summary>
    public required Func<bool> Is1997 { get; init; }
    /// <summary>Rebuild the map from the document: after a look change, or to open another map.</summary>
    public required Action Reload { get; init; }
    /// <summary>Switch to playing the editor's current map: the argument is whether the soundtrack
    /// already began fading before the handoff.</summary>
    public required Action<bool> EnterPlaytest { get; init; }
    /// <summary>Back to the front end.</summary>
    public required Action Leave { get; init; }
    /// <summary>Null off-install: no music, nothing to save into, an empty map list.</summary>
    public GameInstall? Install { get; init; }
    /// <summary>The plants over the terrain, invalidated after an edit; null when there are none.</summary>
    public Func<VegetationNode?> VegetationOf { get; init; } = () => null;
    /// <summary>The object placement, selection and bulldoze tool.</summary>
    public ObjectEditor Objects { get; private set; } = null!;
    public RoadTool RoadsTool { get; private set; } = null!;
    public PathTool PathsTool { get; private set; } = null!;
    public Vector3? Hit => _hit;

    private I76.Formats.Assembly.MissionWorld World => Builder.World;
    private TerrainNode Terrain => Builder.Terrain;

    // --- strokes and the overlay --------------------------------------------------------------
    private BrushStroke? _stroke;
    private int _strokeFrames;
    private int _idleFrames;
    private double _idleMs;
    private double _strokeMs;
    private double _strokeMax;
    private Vector3? _hit;
    private Vector3? _lastStamp;
    private SampleRect? _fast, _slow;
    private double _fastClock, _slowClock;
    private SurfaceOverlay _overlay = null!;
    private bool _brushOn = true, _overlayOn = true, _musicOn = true;
    private int _frame;
    private bool _switchSettled;
    private double _hold;
    private bool _dirtyLook;
    private EditorMusic? _music;
    /// <summary>Set by Playtest so a second one cannot start before the handoff; cleared by Resumed.</summary>
    private bool _leavingForPlaytest;
    /// <summary>
    /// Read once, when the type loads.
    /// </summary>
    private static readonly bool Hook = OS.GetEnvironment("I76_EDITOR_SHOT") is { Length: > 0 };
    private readonly List<(int Frame, string[] A)> _script = new();
    private int _scriptStrokeEnd = -1;
    private int _resumeCountdown;
    /// <summary>The region the terrain last refreshed, waiting for the slow pass (scenery, plants,
    /// cavities).</summary>
    private (int X0, int Z0, int X1, int Z1)? _slowVis;
    private Vector2? _lastViewMouse;
    private bool _modal, _overUi, _hookCursor;
    private (string Kind, float X, float Z, float R, float Str, double F, int Fall, (string S, float T) Seq)? _scripted;
    private (float X, float Z) _scriptPos, _scriptVel;
    private int _scriptStrokeFrames;

    // --- UI -------------------------------------------------------------------------------
    private CanvasLayer _layer = null!;
    private Control _root = null!;
    private float _s = 1;
    private Label _status = null!, _title = null!, _toast = null!, _undoLabel = null!,
                  _radiusLabel = null!, _strengthLabel = null!;
    private Button _lookButton = null!, _musicButton = null!;
    private HSlider _radius = null!, _strength = null!;
    private Button _overlayButton = null!;
    private LineEdit _height = null!;
    private Control? _menu, _help, _dialog;
    private readonly Dictionary<BrushKind, Button> _toolButtons = new();
    private readonly Dictionary<Falloff, Button> _falloffButtons = new();
    private readonly List<Control> _heightOnly = new();
    private readonly List<Control> _surfaceOnly = new();
    private readonly Dictionary<int, Button> _surfaceButtons = new();
    private FitScroll? _toolScroll;
    private VBoxContainer? _tools;

    public override void _Ready()
    {
        // Editing is set before any listeners are attached; _ExitTree clears it only while the
        // terrain still exists.
        Terrain.Editing = true;
        Terrain.Refreshed += OnTerrainRefreshed;
        _overlay = new SurfaceOverlay(Doc);
        Doc.Changed += OnChanged;
        Doc.LookChanged += OnLookChanged;
        Cam.GroundAt = (x, z) => (float)Builder.World.BilinearHeight(x, z);
        Cam.Origin = Origin;
        Cam.Cursor = () => _hit;
        Cam.Enabled = () => !_modal;
        // Back from a playtest or a rebuild: the pose the editor last had.
        if (EditorSession.Pose is { Length: 6 } restore)
            Cam.Set(new Vector3(restore[0], restore[1], restore[2]), restore[3], restore[4], restore[5]);
        else
        {
            // From the terrain centre, looking slightly down across it.
            var c = Builder.World.Centre();
            Cam.Set(c, 0.6f, -0.85f, 900f);
            Cam.Pivot = c;
        }
        ApplyEnvironmentCamera();
        GD.Print($"map editor: camera pivot {Cam.Pivot.X:0}, {Cam.Pivot.Z:0}, ground {Cam.Pivot.Y:0.0} m; "
            + $"{Doc.Tiles.TileCount} tiles, bounds {Doc.Bounds()}");
        if (EditorSession.SwitchedAtMs is not 0)
            GD.Print($"editor: back from the playtest in {Time.GetTicksMsec() - EditorSession.SwitchedAtMs} ms");
        RoadsTool = new RoadTool { Name = "RoadTool", Ed = this };
        AddChild(RoadsTool);
        PathsTool = new PathTool { Name = "PathTool", Ed = this };
        AddChild(PathsTool);
        Objects = new ObjectEditor
        {
            Name = "Objects", Ed = this, Builder = Builder, Cam = Cam, Doc = Doc, Undo = Undo,
            Layer = Doc.Layer, Origin = Origin,
            PickGround = PickGround,
        };
        AddChild(Objects);
        _musicOn = Shell.ShellSettings.Load().EditorMusic;
        if (Install != null)
        {
            _music = new EditorMusic { Name = "EditorMusic", Install = Install };
            AddChild(_music);
        }
        // BuildUi runs after the tools are created, because it calls their palette builders.
        BuildUi();
        SyncUi();
        GetViewport().SizeChanged += OnResize;
        HookStart();
        SwitchTimer.Mark("editor ready", false);
    }

    /// <summary>
    /// Unhooks document events, because the document outlives this node and would call into a freed
    /// editor.
    /// </summary>
    public override void _ExitTree()            // freed for the playtest: leave no engine state behind
    {
        Doc.Changed -= OnChanged;
        Doc.LookChanged -= OnLookChanged;
        // A terrain that is already gone has nothing left to unhook.
        if (GodotObject.IsInstanceValid(Builder.Terrain))
            Terrain.Refreshed -= OnTerrainRefreshed;
        // Erase the ring and overlay uniforms, or they stay drawn in the map the playtest builds on.
        RenderingServer.GlobalShaderParameterSet("i76_brush", Vector4.Zero);
        RenderingServer.GlobalShaderParameterSet("i76_surface_on", Vector4.Zero);
        if (GodotObject.IsInstanceValid(Builder.Terrain)) Terrain.Editing = false;
    }

    /// <summary>Playtest is starting while this editor stays alive behind it: clear the shader
    /// state it would otherwise leave, the brush ring's and the overlay's.</summary>
    public void Suspended()
    {
        RenderingServer.GlobalShaderParameterSet("i76_brush", Vector4.Zero);
        RenderingServer.GlobalShaderParameterSet("i76_surface_on", Vector4.Zero);
    }

    /// <summary>Back from the playtest (F5 or Esc): the music resumes and the UI is built again.</summary>
    public void Resumed()
    {
        _leavingForPlaytest = false;
        _music?.Resume();
        BuildUi();
        SyncUi();
        SwitchTimer.Mark("editor resumed", true);
        _resumeCountdown = 90;        // the last timing mark, ninety frames on
    }

    private void OnResize() { BuildUi(); SyncUi(); }

    // --- redraw ---------------------------------------------------------------------------

    private void OnTerrainRefreshed((int X0, int Z0, int X1, int Z1) vis) =>
        _slowVis = _slowVis is { } s ? Union(s, vis) : vis;

    private void OnChanged(SampleRect r)
    {
        _overlay.Touch(r);
        _fast = _fast?.Union(r) ?? r;
        _slow = _slow?.Union(r) ?? r;
    }

    /// <summary>The fast pass redraws the edited terrain every 0.06 s; the slow pass regrounds the
    /// scenery, plants and cavities over what was refreshed, every 0.4 s (while a stroke is on,
    /// only when it is overdue).</summary>
    private void PumpRedraw(double delta)
    {
        // Both clocks keep counting down below zero while idle, so an overdue slow pass can be
        // detected during a stroke.
        _fastClock -= delta;
        _slowClock -= delta;
        if (_fast is { } fast && _fastClock <= 0)
        {
            _fastClock = 0.06;
            Terrain.RefreshRegion(fast.X0, fast.Z0, fast.X1, fast.Z1);
            _fast = null;
        }
        // During a stroke the slow pass waits until the clock is below -0.4, that is at least 0.8
        // s since it last ran.
        if (_slowVis is { } vis && _slowClock <= 0 && (_stroke == null || _slowClock < -0.4))
        {
            _slowClock = 0.4;
            // Sample indices become metres at 5 m per cell; X1 + 1 covers the far edge of the last
            // cell.
            float cell = 5f;
            Builder.Scenery?.Reground(vis.X0 * cell, vis.Z0 * cell, (vis.X1 + 1) * cell, (vis.Z1 + 1) * cell);
            VegetationOf()?.Invalidate(vis.X0 * cell, vis.Z0 * cell, (vis.X1 + 1) * cell, (vis.Z1 + 1) * cell);
            Terrain.RefreshCavities(vis.X0, vis.Z0, vis.X1, vis.Z1);
            _slowVis = null;
            _slow = null;
        }
    }

    private static (int, int, int, int) Union((int, int, int, int) a, (int, int, int, int) b) =>
        (Math.Min(a.Item1, b.Item1), Math.Min(a.Item2, b.Item2), Math.Max(a.Item3, b.Item3), Math.Max(a.Item4, b.Item4));

    private double GroundH(double x, double z) => Builder.World.BilinearHeight(x, z);
    public float GroundAt(double x, double z) => (float)Builder.World.BilinearHeight(x, z);
}
