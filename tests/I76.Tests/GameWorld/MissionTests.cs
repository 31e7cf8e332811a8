using Godot;
using I76.Game.Boot;
using Xunit;
using Environment = System.Environment;

namespace I76.Tests.GameWorld;

[Collection("engine stand-in")]
public class MissionTests
{
    static MissionTests() => Environment.SetEnvironmentVariable("I76_EXIT_WATCHDOG", "0");

    static readonly Lazy<string> Tiny = new(() =>
    {
        string d = Path.Combine(Path.GetTempPath(), "i26-world-tiny-" + Environment.ProcessId);
        TinyInstall.InstallWriter.Write(d);
        return d;
    });

    static string GameDir([System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "001_I76Game", "project.godot"))) return Path.Combine(d.FullName, "001_I76Game");
        throw new DirectoryNotFoundException("001_I76Game");
    }

    static (SceneTree Tree, Node Main, int Frames) Run(string[] args, int frames, Func<Node, bool>? until = null)
    {
        StandIn.Start(GameDir(), Directory.CreateTempSubdirectory("i26-user").FullName, ["--", .. args]);
        GameSwitch.ResetStatics();
        LaunchOptions.Switched = false;
        RenderBackend.NoticeShown = true;
        var tree = new SceneTree();
        tree.Root.Size = new Vector2I(640, 480);
        tree._Initialize();
        var main = ResourceLoader.Load<PackedScene>("res://Main.tscn").Instantiate();
        tree.Root.AddChild(main);
        tree.CurrentScene = main;
        int f = 0;
        for (; f < frames; f++)
        {
            if (tree._PhysicsProcess(1 / 60.0) || tree._Process(1 / 60.0)) break;
            if (until?.Invoke(tree.CurrentScene) == true) break;
        }
        return (tree, tree.CurrentScene, f);
    }

    internal static string TinyX => Tiny.Value;
    internal static (SceneTree Tree, Node Main, int Frames) RunX(string[] a, int f, Func<Node, bool>? u = null) => Run(a, f, u);

    [Fact] // G5
    public void AMissionLoadsDrivesFightsAndEnds()
    {
        var err = new StringWriter(); var olderr = Console.Error; Console.SetError(err);
        I76.Sim.Math.Double3? start = null; int shots = 0, hits = 0, frame = 0; bool hooked = false, menu = false;
        var (tree, main, frames) = Run(["--install", Tiny.Value, "--skip-movies", "--drive", "", "t01", "--hold-throttle", "--hold-fire"], 900, m =>
        {
            var sim = m?.GetNodeOrNull<I76.Game.Sim.SimDriver>("Sim");
            if (sim?.Player?.Sim is { } p) start ??= p.Pos;
            if (sim != null && !hooked)
            {
                hooked = true;
                sim.TickRan += (ev, from) =>
                {
                    for (int i = from; i < ev.Count; i++)
                        if (ev[i] is I76.Sim.Weapons.ShotFired f && f.Shooter == sim.Player.Sim) shots++;
                        else if (ev[i] is I76.Sim.Weapons.Impact { Victim: I76.Sim.Vehicles.Vehicle v } && v != sim.Player.Sim) hits++;
                };
            }
            if (++frame == 300)
            {
                var sd = m.GetNodeOrNull<I76.Game.Sim.SimDriver>("Sim");
                Console.WriteLine($"start {start} now {sd?.Player?.Sim.Pos} ticks {sd?.Ticks} shots {shots} hits {hits}");
                foreach (var c in sd.Cars) Console.WriteLine($"car {c.Name} pos {c.Sim.Pos} chassis {string.Join(",", c.Sim.Health?.Chassis ?? [])} armour {string.Join(",", c.Sim.Health?.Armour ?? [])} wreck {c.Sim.Wreck}");
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            }
            if (frame == 302) Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = false });
            if (!menu && m?.GetNodeOrNull("EscapeMenu") is { } layer)
            {
                menu = true;
                Console.WriteLine("menu at " + frame);
                foreach (var b in layer.FindChildren("*", "Button", true, false).OfType<Button>()) Console.WriteLine(" row " + b.Text);
                layer.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text.StartsWith("Abort")).EmitSignal(BaseButton.SignalName.Pressed);
            }
            return false;
        });
        Console.SetError(olderr);
        Console.WriteLine($"frames {frames} quit {tree.QuitCode} scene {tree.CurrentScene?.Name}");
        Console.WriteLine("ERR:\n" + string.Join("\n", err.ToString().Split('\n').Take(200)));
        tree._Finalize();
    }
}
