using Godot;
using I76.Editor;
using I76.Editor.Roads;
using I76.Game.Editor;
using I76.Game.Editor.RoadTools;
using Xunit;

namespace I76.Tests.GameEditor;

/// <summary>The map editor as the game opens it (I76_EDITOR, scripted with I76_EDITOR_SCRIPT), on the engine stand-in over a tiny install.</summary>
[Collection("engine stand-in")]
public class MapEditorTests : IDisposable
{
    /// <summary>The editor's session is the process's: each test leaves the game as a fresh start finds it.</summary>
    public void Dispose()
    {
        EditorSession.End();
        EditorSession.Install = null;
        EditorSession.Catalogue = null;
        EditorSession.EnvTaken = false;
        EditorSession.SwitchedAtMs = 0;
        // The editor's background work (repaints, refreshes) ends before the next test's frames are counted.
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); ThreadPool.PendingWorkItemCount > 0 && sw.ElapsedMilliseconds < 5000;) Thread.Sleep(10);
    }

    static string NewInstall()
    {
        string root = Path.Combine(Path.GetTempPath(), "i76-gedit-" + Guid.NewGuid().ToString("N")[..8]);
        TinyInstall.InstallWriter.Write(root);
        return root;
    }

    /// <summary>Runs the game for <paramref name="frames"/> frames with the editor opened on <paramref name="mission"/>;
    /// <paramref name="each"/> sees the editor after every frame it is in the tree.</summary>
    static void Run(string install, string mission, string script, int frames, Action<MapEditor>? each = null)
    {
        EditorSession.End();
        EditorSession.EnvTaken = false;
        System.Environment.SetEnvironmentVariable("I76_EDITOR", mission);
        System.Environment.SetEnvironmentVariable("I76_EDITOR_SCRIPT", script);
        SceneTree? tree = null;
        try
        {
            tree = I76.Tests.Game.StartTests.Run(Path.Combine(install, "user"), ["--install", install], frames, m =>
            {
                if (m?.GetNodeOrNull<MapEditor>("MapEditor") is { } ed) each?.Invoke(ed);
                return false;
            }, new Vector2I(1280, 720)).Tree;
        }
        finally
        {
            tree?._Finalize();
            // The next test in this process starts the game without the editor unless it asks for it.
            System.Environment.SetEnvironmentVariable("I76_EDITOR", null);
            System.Environment.SetEnvironmentVariable("I76_EDITOR_SCRIPT", null);
        }
    }

    static int At(int x, int z) => EditorSession.Doc.GetHeight(x / 5, z / 5);

    [Fact]
    public void G7_SculptsAndUndoes()
    {
        string dir = NewInstall();
        // A TYPE picked in the inspector (the car, which the catalogue lacks, is offered the default types) is an edit Ctrl+Z takes back.
        uint picked = 0;
        static uint Type() => EditorSession.Layer.Items.First(i => i.Name == "vppirna1").Data.ObjectType;
        Run(dir, "t01", "5:pickobj:1280,1180;15:undo", 45, ed =>
        {
            if (picked == 0 && ed.FindChild("ObjectInspector", true, false)?.FindChildren("*", "", true, false).OfType<OptionButton>().FirstOrDefault() is { } type)
            { type.EmitSignal(OptionButton.SignalName.ItemSelected, 1L); picked = Type(); }
        });
        Assert.Equal(2u, picked);
        Assert.Equal(1u, Type());
        int before = -1, top = -1, issues = 0;
        // The object tool, armed first, checks the map as it opens: t01 has no spawn point.
        Run(dir, "t01", "2:arm:0;5:tool:raise;10:stroke:raise,1280,1280,60,1,0.5;40:undo", 120, ed =>
        {
            issues = Math.Max(issues, ed.Objects.Issues.Count);
            if (before < 0) before = At(1280, 1280);
            top = Math.Max(top, At(1280, 1280));
        });
        Assert.True(before >= 0, "the editor never opened");
        Assert.True(top > before);
        Assert.Equal(before, At(1280, 1280));
        Assert.False(EditorSession.Undo.CanUndo);
        Assert.True(issues > 0);
        // Ctrl+A (select all) held a few frames leaves the view where it was (A alone slides it).
        int n = 0; (float, float) at = default, now = default;
        Run(dir, "t01", "", 40, ed =>
        {
            if (++n == 3) { at = (ed.Cam.Pivot.X, ed.Cam.Pivot.Z); foreach (var k in new[] { Key.Ctrl, Key.A }) Input.ParseInputEvent(new InputEventKey { Keycode = k, Pressed = true, CtrlPressed = true }); }
            if (n == 12) foreach (var k in new[] { Key.A, Key.Ctrl }) Input.ParseInputEvent(new InputEventKey { Keycode = k });
            now = (ed.Cam.Pivot.X, ed.Cam.Pivot.Z);
        });
        Assert.True(n > 12, "the editor never opened");
        Assert.Equal(at, now);
    }

    [Fact]
    public void G7_PlacesAndSavesAsANewMapThatOpensAgain()
    {
        string dir = NewInstall();
        // A style change rebuilds the map and the editor with it, and the script starts again in the new one.
        int objects = 0, hour = -1;
        Run(dir, "t01", "10:stroke:raise,1280,1280,60,1,0.5;30:spawn:1300,1250;32:put:0,1250,1250,0;33:put:1,1300,1300,0;34:mapstyle:hour,3;40:saveas:mymap,My Map", 200,
            ed => { objects = ed.Objects.Layer.Items.Count; if (hour < 0) hour = ed.Doc.Look.Hour; });
        Assert.True(File.Exists(Path.Combine(dir, "ADDON", "mymap.lvl")));
        Run(dir, "mymap", "", 30);
        Assert.Equal("My Map", EditorSession.Doc.Name);
        Assert.Equal(objects, EditorSession.Layer.Items.Count);
        Assert.NotEqual(3, hour);
        Assert.Equal(3, EditorSession.Doc.Look.Hour);
        Assert.True(At(1280, 1280) > 100);
        // The tunnel piece levels the ground under it; the bridge does not.
        Assert.Equal(At(1295, 1295), At(1305, 1305));
        Assert.NotEqual(At(1245, 1245), At(1255, 1255));
    }

    [Fact]
    public void G7_SavesARoadAndABridgeThatOpenAgain()
    {
        string dir = NewInstall();
        // A road across the map, capped at its start, then a 45 m bridge: two of the install's 20 m pieces; then the
        // box house, armed with the default snap over the ground beside the road, whose preview is tinted green, and
        // placed.
        Color tint = default;
        Run(dir, "t01", "10:road:click,1000,1000;11:road:click,1500,1000;12:road:finish;14:road:end,1000,1000,start,cap;16:road:build,bridge;"
            + "20:road:click,1100,1300;22:road:click,1100,1345;24:arm:2;25:cursor:1223,1020;28:place;30:saveas:bridged,Bridged", 80, ed =>
            {
                Input.ParseInputEvent(new InputEventMouseMotion { Position = new Vector2(700, 250) });
                if (ed.GetTree().Root.FindChildren("Ghost*", "", true, false).SelectMany(g => g.GetChildren()).OfType<MeshInstance3D>().FirstOrDefault()
                    is { MaterialOverride: StandardMaterial3D m }) tint = m.AlbedoColor;
            });
        Assert.True(tint.G > tint.R, $"tint {tint}");
        // Against the road (facing it, its x along the road kept), not on the 10 m grid.
        Assert.Contains(EditorSession.Layer.Items, i => i.Name == "tbox" && i.Position.X is > 1222 and < 1224 && i.Position.Z is > 1000 and < 1040);
        Assert.True(File.Exists(Path.Combine(dir, "ADDON", "bridged.lvl")));
        // The road end's cap is drawn in the map opened again.
        bool cap = false;
        Run(dir, "bridged", "", 30, ed => cap |= ed.GetTree().Root.FindChildren("ijd27t1*", "", true, false).Count > 0);
        Assert.Equal(1, EditorSession.Roads.Count);
        Assert.Equal(2, EditorSession.Layer.Items.Count(i => i.Name == "bebridga"));
        Assert.True(cap);
        // Ground raised ahead of flat ground, the road tool's grade set to 4%, and a bridge drawn from the flat towards
        // the rise: its plan climbs at the tool's 4%, not the 7% a bridge may take at most.
        string readout = "";
        try
        {
            Run(dir, "t01", "5:stroke:raise,1100,1370,40,1,1;40:road:grade,4;42:road:build,bridge;44:road:click,1100,1300;45:road:cursor,1100,1345", 80,
                ed => { if (ed.RoadsTool.Readout() is { } r && r.Contains("grade")) readout = r; });
        }
        finally { RoadTool.MaxGrade = RoadGrade.DefaultMaxGrade; }
        Assert.Contains("grade +4.0%", readout);
    }

    [Fact]
    public void G7_TheRealPlaceDialogGivesItsMapAndSearchFieldTheirRoomAndDrawsAndResizesWhereDragged()
    {
        Vector2 map = default, search = default;
        int shown = 0; (double, double) corner = default, middle = default; double drawn = 0, north = 0;
        Run(NewInstall(), "t01", "5:geoform", 30, ed =>
        {
            var all = ed.FindChildren("*", "", true, false);
            if (all.OfType<GeoMapView>().FirstOrDefault() is not { } v) return;
            (map, search) = (v.Size, all.OfType<GeoMapDialog>().First().FindChildren("*", "", true, false).OfType<LineEdit>().First().Size);
            // In DRAW mode a drag from the map's middle draws an area whose south-west corner is the place in the middle.
            var mid = v.GlobalPosition + v.Size / 2;
            if (++shown == 5) { v.DrawMode = true; Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = mid }); }
            if (shown == 6) Input.ParseInputEvent(new InputEventMouseMotion { Position = mid + new Vector2(100, -100) });
            // Its north handle dragged up past the view's top moves the north edge there, and the release up there ends the drag.
            var top = mid + new Vector2(50, -100);
            if (shown == 7) { drawn = v.Box!.Value.North; Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = top }); }
            if (shown == 8) Input.ParseInputEvent(new InputEventMouseMotion { Position = top with { Y = 0 } });
            if (shown == 9) Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = top with { Y = 0 } });
            if (shown == 10) Input.ParseInputEvent(new InputEventMouseMotion { Position = mid });
            if (v.Box is { } b) (corner, middle, north) = ((b.South, b.West), (v.CenterLat, v.CenterLon), b.North);
        });
        Assert.True(map.X > 100 && map.Y > 100 && search.Y > 0, $"map {map}, search {search}");
        Assert.True(north > drawn, $"north {north}, drawn {drawn}");
        Assert.Equal(middle.Item1, corner.Item1, 6);
        Assert.Equal(middle.Item2, corner.Item2, 6);
    }

    [Fact]
    public void Rules_ATerrainToolPutsTheRoadToolAway()
    {
        string dir = NewInstall();
        bool roadOn = false, roadAfter = true;
        BrushKind kind = BrushKind.Raise;
        float grade = 0;
        Run(dir, "t01", "10:road:mode,straight;20:tool:smooth", 40, ed =>
        {
            // The road panel's first slider is the steepest grade, in percent.
            if (ed.RoadsTool.Active && grade == 0 && ed.FindChild("RoadPanel", true, false).FindChildren("*", "", true, false).OfType<HSlider>().First() is { } g)
            {
                g.Value = 20;
                (grade, RoadTool.MaxGrade) = (RoadTool.MaxGrade, 0.10f);
            }
            roadOn |= ed.RoadsTool.Active;
            roadAfter = ed.RoadsTool.Active;
            kind = ed.Brush.Kind;
        });
        Assert.True(roadOn);
        Assert.False(roadAfter);
        Assert.Equal(BrushKind.Smooth, kind);
        Assert.Equal(0.2f, grade, 3);
    }

    [Fact]
    public void Rules_ASaveNameOutsideTheGamesRulesWritesNothing()
    {
        string dir = NewInstall();
        Run(dir, "t01", "10:stroke:raise,1280,1280,60,1,0.5;30:saveas:toolongname,Too Long", 45);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "ADDON"), "toolong*"));
        Assert.True(EditorSession.Doc.Modified);
    }
}
