using Godot;
using I76.Game.Boot;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using Xunit;
using Environment = System.Environment;

namespace I76.Tests.GameWorld;

/// <summary>A mission of the tiny install played from the game's start on the engine stand-in (G5).
/// The stand-in's engine is one per process, so these run one after another with the other game tests.</summary>
[Collection("engine stand-in")]
public class MissionTests
{
    static readonly Lazy<string> Tiny = I76.Tests.Game.StartTests.Tiny;

    /// <summary>Runs project.godot's main scene as the start tests do, with no update check going out,
    /// until it quits, <paramref name="until"/> holds (given the current scene) or <paramref name="frames"/> have run.</summary>
    static SceneTree Run(string[] args, int frames, Func<Node, bool> until)
    {
        string user = Directory.CreateTempSubdirectory("i26-user").FullName;
        File.WriteAllText(Path.Combine(user, "shell.cfg"), "[port]\n\nupdate_check=false\n");
        return I76.Tests.Game.StartTests.Run(user, args, frames, m => m is not null && until(m)).Tree;
    }

    static void Press(Key k) => Input.ParseInputEvent(new InputEventKey { Keycode = k, Pressed = true });
    static void Release(Key k) => Input.ParseInputEvent(new InputEventKey { Keycode = k, Pressed = false });
    static Button Button(Node menu, string text) => menu.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text.StartsWith(text));

    [Fact] // G5
    public void AMissionFromTheListIsBuiltDrivenFoughtAndLeftForTheMenu()
    {
        // Main menu, F9 for the mission list, T01; the car drives and fires on held keys; after 300
        // frames Esc opens the menu; its Options are left by Esc, and its Abort goes back to the main menu.
        var log = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(log);
        int stage = 0, frames = 0, shots = 0, hits = 0;
        I76.Sim.Math.Double3 start = default, end = default;
        double held = 0, back = 0;
        bool world = false, hud = false;
        SimDriver? hooked = null;
        SceneTree tree;
        try
        {
            tree = Run(["--install", Tiny.Value, "--skip-movies", "--seed", "1", "--hold-throttle", "--hold-fire"], 1500, m =>
            {
                var shell = m.GetNodeOrNull<Shell>("Shell");
                switch (stage)
                {
                    case 0 when shell is { Current: MainMenuScreen }:
                        stage = 1; Press(Key.F9);
                        break;
                    case 1 when m.GetNodeOrNull("MissionList")?.FindChildren("*", "ItemList", true, false).FirstOrDefault() is ItemList list:
                        stage = 2; Release(Key.F9);
                        list.EmitSignal(ItemList.SignalName.ItemActivated,
                            Enumerable.Range(0, list.ItemCount).First(i => list.GetItemText(i).StartsWith("T01", StringComparison.OrdinalIgnoreCase)));
                        break;
                    case 2 when m.GetNodeOrNull<SimDriver>("Sim") is { Player.Sim: { } car } sim:
                        if (hooked != sim)
                        {
                            hooked = sim; start = car.Pos;
                            sim.TickRan += (events, from) =>
                            {
                                for (int i = from; i < events.Count; i++)
                                    if (events[i] is ShotFired s && s.Shooter == car) shots++;
                                    else if (events[i] is Impact { Victim: Vehicle v } && v != car) hits++;
                            };
                        }
                        // Pause at 200 and again at 220 lets the game go on.
                        if (++frames is 200 or 220) { Press(Key.Pause); Release(Key.Pause); }
                        if (frames < 480) break;
                        // Ctrl+F7 at 480 hands the car to the modern body, which the stand-in never moves; again at 540 back to the sim.
                        if (frames == 500) held = car.Pos.Z;
                        if (frames == 540) (held, back) = (car.Pos.Z - held, car.Pos.Z);
                        if (frames is 480 or 540) { Input.ParseInputEvent(new InputEventKey { Keycode = Key.F7, CtrlPressed = true, Pressed = true }); Release(Key.F7); }
                        if (frames == 560) { Press(Key.F1); Release(Key.F1); } // in the car
                        if (frames < 600) break;
                        stage = 3; end = car.Pos;
                        world = m.FindChild("Terrain", true, false) is I76.Game.World.TerrainNode
                            && m.FindChild("Roads", true, false) is I76.Game.World.RoadNode
                            && m.FindChild("Vegetation", true, false) is I76.Game.World.VegetationNode
                            && I76.Game.World.CabClip.Count > 0 // the cars handed to the brush and the tumbleweeds
                            && I76.Game.Sim.Daylight.Current > 0 // t01 is played by day
                            && m.GetNodeOrNull<I76.Game.Camera.ChaseCamera>("Chase") is { LocalCentre.Y: 0.9f }; // the tiny car's sphere, 0.9 up
                        hud = m.GetNodeOrNull("Hud/Crosshair") != null && m.GetNodeOrNull("Hud/Target") != null && m.GetNodeOrNull("Cockpit/Mirror") != null
                            && m.GetNodeOrNull<Cockpit>("Cockpit") is { RadarTexture: not null } pit
                            && pit.Node3D is { CockpitCamera.Current: true, CockpitMesh.Visible: true, Needles: [not null, not null] } node && GodotObject.IsInstanceValid(node.CockpitCamera);
                        Press(Key.Escape);
                        break;
                    case 3 when m.GetNodeOrNull("EscapeMenu") is { } menu:
                        // Options, then Esc out of them, and the menu is back for Abort.
                        stage = 4; Release(Key.Escape);
                        Button(menu, "Options").EmitSignal(BaseButton.SignalName.Pressed);
                        Press(Key.Escape);
                        break;
                    case 4 when m.GetNodeOrNull("EscapeMenu") is { } menu && menu.FindChild("Options", true, false) is null:
                        stage = 5; Release(Key.Escape);
                        Button(menu, "Abort").EmitSignal(BaseButton.SignalName.Pressed);
                        break;
                    case 5 when shell is { Current: MainMenuScreen }:
                        stage = 6;
                        break;
                }
                return stage == 6;
            });
        }
        finally { Console.SetError(stderr); }
        tree._Finalize();
        Assert.Equal(6, stage);
        Assert.True(world && hud);
        Assert.True(end.Z - start.Z > 20, $"the car went from {start} to {end}");
        Assert.True(held == 0 && end.Z - back > 5, $"modern on, the car moved {held}; back on the sim, {end.Z - back}");
        Assert.True(shots > 0 && hits > 0, $"{shots} shots, {hits} hits");
        Assert.DoesNotContain("ERROR:", log.ToString());
    }

    [Fact]
    public void InThe1997LookTheScriptsCameraHoldsTheViewUntilTheScriptPopsIt()
    {
        // t01's script, in a copy of the tiny install, looks at the enemy from behind the player for 2 s;
        // it is played in the 1997 look with the software renderer, which is applied.
        string ti = Path.Combine(Directory.CreateTempSubdirectory("i26-cam").FullName, "ti"), msn = Path.Combine(ti, "miss16", "t01.msn");
        TinyInstall.InstallWriter.Write(ti);
        File.WriteAllBytes(msn, I76.Formats.Fsm.MissionScriptFile.Compile("""
            mission: t01
            actors: {player: {object: vppirna1, id: '76707069726e6131'}, enemy: {object: vcgcour1, id: 766367636f757231}}
            scripts:
              main:
                variables: {t: 0}
                steps:
                  - {id: start, do: [startTimer(t), pushCam(), "camObjObj(actor.player, 0, 5, -12, actor.enemy)"]}
                  - {id: hold, wait_until: "timeGreater(*t, 2)", then: [popCam()], goto: stop}
            threads: {one: {script: main}}
            """, File.ReadAllBytes(msn)));
        var seen = new List<string>();
        bool software = false;
        Environment.SetEnvironmentVariable("I76_SOFTWARE", "1");
        SceneTree tree;
        try
        {
            tree = Run(["--install", ti, "--skip-movies", "--drive", "", "t01", "--1997"], 600, m =>
            {
                software |= I76.Game.World.SoftwareLook.Active;
                if (m.GetNodeOrNull<SimDriver>("Sim") is not null && m.GetViewport().GetCamera3D()?.Name.ToString() is { } cam
                    && (seen.Count == 0 || seen[^1] != cam)) seen.Add(cam);
                return seen.Count == 2;
            });
        }
        finally { Environment.SetEnvironmentVariable("I76_SOFTWARE", null); }
        tree._Finalize();
        Assert.Equal(["ScriptCamera", "Chase"], seen);
        Assert.True(software);
    }

    [Fact]
    public void TheRoundViewLeftForTheChaseViewTenTimesStillOpens()
    {
        // View 18 follows a round in flight; left for the chase view (15) each time, it opens again the tenth time.
        const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var select = typeof(Main).GetMethod("SelectView", Own)!;
        string? cam = null;
        Run(["--install", Tiny.Value, "--skip-movies", "--seed", "1", "--drive", "", "t01", "--hold-fire"], 600, m =>
        {
            if (m is not Main main || main.GetNodeOrNull<SimDriver>("Sim")?.Combat?.Rounds is not [{ } round, ..]) return false;
            typeof(Main).GetField("_latestRound", Own)!.SetValue(main, round);
            for (int i = 0; i < 10; i++) { select.Invoke(main, [18]); cam = main.GetViewport().GetCamera3D()?.Name; select.Invoke(main, [15]); }
            return true;
        })._Finalize();
        Assert.Equal("TargetView", cam);
    }

    [Fact]
    public void AMissionWithNoDrivableCarRunsOnTheFreeCamera()
    {
        // The mission list's tank is not in the tiny install: t01 runs with no car, on the free camera.
        var log = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(log);
        try { Run(["--install", Tiny.Value, "--skip-movies", "--drive", "vstank1.vcf", "t01"], 120, _ => false)._Finalize(); }
        finally { Console.SetError(stderr); }
        Assert.DoesNotContain("ERROR:", log.ToString());
    }

    [Fact]
    public void TheTumbleweedsAreDrawnWhereTheyRoll()
    {
        // t01, the camera still: the nearest weed drawn is as far from the camera as the field's nearest.
        float drawn = float.MaxValue, nearest = -1;
        Run(["--install", Tiny.Value, "--skip-movies", "--seed", "1", "--drive", "", "t01"], 300, m =>
        {
            if (m.FindChild("Tumbleweeds", true, false) is not I76.Game.World.TumbleweedNode weeds || m.GetViewport().GetCamera3D() is not { } cam
                || System.Text.RegularExpressions.Regex.Match(weeds.Stats, @"nearest (\d+) m$") is not { Success: true } at) return false;
            nearest = float.Parse(at.Groups[1].Value);
            foreach (var node in weeds.GetChildren().OfType<MultiMeshInstance3D>().Where(n => n.Name.ToString().StartsWith("Tumbleweed")))
                for (int i = 0; i < node.Multimesh.VisibleInstanceCount; i++)
                {
                    var b = node.Multimesh.Buffer;
                    drawn = Math.Min(drawn, (node.GlobalTransform * new Vector3(b[i * 16 + 3], b[i * 16 + 7], b[i * 16 + 11])).DistanceTo(cam.GlobalPosition));
                }
            return drawn < float.MaxValue;
        })._Finalize();
        Assert.True(Math.Abs(drawn - nearest) < 5, $"nearest weed drawn {drawn} m from the camera, in the field {nearest} m");
    }

    [Fact]
    public void AMeleeCarBlownUpComesBackWholeOnItsOneNode()
    {
        // m05 as a melee: the player's car self-destructs at frame 60 and comes back after the respawn delay.
        int frame = 0;
        bool died = false, whole = false;
        int nodes = 0;
        Run(["--install", Tiny.Value, "--skip-movies", "--seed", "1", "--melee", "--drive", "", "m05"], 900, m =>
        {
            if (m.GetNodeOrNull<SimDriver>("Sim") is not { Player: { } car } sim) return false;
            if (++frame == 60) sim.SelfDestruct();
            died |= car.Wrecked;
            whole = died && sim.Script?.Melee is { PlayerDestroyed: false } && !car.Wrecked;
            nodes = m.GetChildren().OfType<CarNode>().Count();
            return whole;
        })._Finalize();
        Assert.True(died && whole, $"died {died}, whole again {whole}");
        Assert.Equal(1, nodes);
    }

    [Fact]
    public void RetryFromTheCheckpointTakesTheMissionBackToIt()
    {
        // Checkpoints on, one taken at tick 30; at frame 300 the menu's retry reloads the mission there.
        Environment.SetEnvironmentVariable("I76_CHECKPOINTS", "1");
        Environment.SetEnvironmentVariable("I76_CHECKPOINT_AT", "30");
        int frame = 0, stage = 0, resumedAt = -1;
        double left = 0, resumed = 0;
        SceneTree tree;
        try
        {
            tree = Run(["--install", Tiny.Value, "--skip-movies", "--seed", "1", "--drive", "", "t01", "--hold-throttle"], 800, m =>
            {
                var sim = m.GetNodeOrNull<SimDriver>("Sim");
                if (stage == 0 && ++frame == 300 && sim?.Player?.Sim is { } car) { stage = 1; left = car.Pos.Z; Press(Key.Escape); }
                else if (stage == 1 && m.GetNodeOrNull("EscapeMenu") is not null) { stage = 2; Release(Key.Escape); Press(Key.Down); Press(Key.Enter); }
                else if (stage == 2 && m.GetNodeOrNull("EscapeMenu") is null && sim?.Player?.Sim is { } again)
                { stage = 3; resumedAt = sim.Ticks; resumed = again.Pos.Z; }
                return stage == 3;
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("I76_CHECKPOINTS", null);
            Environment.SetEnvironmentVariable("I76_CHECKPOINT_AT", null);
        }
        tree._Finalize();
        Assert.Equal(3, stage);
        Assert.InRange(resumedAt, 30, 31);
        Assert.True(resumed < left - 20, $"left at z {left}, resumed at z {resumed}");
    }
}
