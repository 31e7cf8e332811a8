// Host example for the Godot 4 engine stand-in (stubs/Godot), not the engine: reads project.godot,
// makes the main scene's root, adds it to a SceneTree and runs frames at a fixed
// step, feeding input events from a small script, until the game quits or N frames have run.
//
//   godot-host [--path DIR] [--user DIR] [--frames N] [--fps F] [--realtime] [--size WxH] [--input FILE] [--tree] [-- game args...]
//
// Frames run as fast as they can unless --realtime paces them to the wall clock; --tree prints the
// node tree (with visible texts and each control's global rect) when the run stops, to see which screen the game is on.
//
// Input script: one event a line, "<frame> <what> <args>", '#' starts a comment:
//   30 tap Enter          press at frame 30, release at 31 (also: press / release; ctrl+Delete holds Ctrl,
//                         shift+ Shift, ctrl+shift+ both; a digit 0-9 is its key, Key0..Key9)
//   90 text abc           types characters (key events with Unicode)
//   120 click 320 240     the mouse moves to a point, then a left press (frame 121) and release (122) there
//   130 drag 100 100 300 200  the mouse moves to the first point, the left button goes down there (131), the mouse
//                         moves to the second in four steps (132-135) and the button comes up there (136)
//   140 wheel 320 240 up  the mouse moves to a point, then the wheel turns up (or down) once there (141, 142)
//   150 pad 0 A           joypad 0 button tap (the pad is joined first)
//   600 quit              asks the tree to quit
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;

static class Program
{
    static int Main(string[] argv)
    {
        int dd = Array.IndexOf(argv, "--");
        var own = dd < 0 ? argv : argv[..dd];
        var gameArgs = dd < 0 ? Array.Empty<string>() : argv[(dd + 1)..];
        string path = Opt(own, "--path") ?? FindGame();
        string user = Opt(own, "--user");
        int frames = int.Parse(Opt(own, "--frames") ?? "600");
        double step = 1.0 / double.Parse(Opt(own, "--fps") ?? "60", System.Globalization.CultureInfo.InvariantCulture);
        string input = Opt(own, "--input");
        bool realtime = own.Contains("--realtime");

        // The engine's own arguments are the host's; the game's come after "--", as with the engine.
        StandIn.Start(path, user, own.Append("--").Concat(gameArgs).ToArray());
        var tree = new SceneTree();
        var size = Opt(own, "--size") is { } s ? s.Split('x') : null;
        tree.Root.Size = size != null ? new Vector2I(int.Parse(size[0]), int.Parse(size[1]))
            : new Vector2I(ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).AsInt32(),
                           ProjectSettings.GetSetting("display/window/size/viewport_height", 648).AsInt32());
        tree._Initialize();

        // The game's assembly (project.godot's dotnet/project/assembly_name) is loaded so its script classes can be found.
        string asm = ProjectSettings.GetSetting("dotnet/project/assembly_name", "").AsString();
        if (asm.Length > 0)
            try { Assembly.Load(new AssemblyName(asm)); }
            catch (FileNotFoundException) { Console.Error.WriteLine($"godot-host: the game's assembly {asm} is not beside the host"); }

        string main = ProjectSettings.GetSetting("application/run/main_scene", "").AsString();
        var scene = ResourceLoader.Load<PackedScene>(main);
        if (scene?.Instantiate() is not { } root) { Console.Error.WriteLine($"godot-host: can't make the main scene '{main}'"); return 2; }
        tree.Root.AddChild(root);
        tree.CurrentScene = root;
        Console.WriteLine($"godot-host: {root.GetType().FullName} from {main}; {frames} frames at {1 / step:0.#} fps");

        var script = input != null ? Script(File.ReadAllLines(input)) : new Dictionary<int, List<Action<SceneTree>>>();
        int frame = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (; frame < frames; frame++)
        {
            if (realtime && clock.Elapsed.TotalSeconds < frame * step) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(frame * step - clock.Elapsed.TotalSeconds));
            if (script.TryGetValue(frame, out var evs)) foreach (var ev in evs) ev(tree);
            if (tree._PhysicsProcess(step) || tree._Process(step)) break;
        }
        if (own.Contains("--tree")) Dump(tree.Root, 0);
        tree._Finalize();
        Console.WriteLine($"godot-host: stopped after {frame} frames" + (tree.QuitCode is { } q ? $", quit with {q}" : ""));
        return tree.QuitCode ?? 0;
    }

    static void Dump(Node n, int depth)
    {
        string text = n switch { Label l => l.Text, Button b => b.Text, LineEdit e => e.Text, _ => null };
        bool shown = n switch { CanvasItem c => c.IsVisibleInTree(), Node3D d => d.IsVisibleInTree(), _ => true };
        Console.WriteLine($"{new string(' ', depth * 2)}{n.Name} ({n.GetType().Name}){(shown ? "" : " hidden")}{(n is Control ctl ? $" {new Rect2(ctl.GlobalPosition, ctl.Size)}" : "")}{(string.IsNullOrEmpty(text) ? "" : $": \"{text}\"")}");
        foreach (var c in n.GetChildren()) Dump(c, depth + 1);
    }

    static string Opt(string[] a, string name) { int i = Array.IndexOf(a, name); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

    static string FindGame()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "001_I76Game", "project.godot"))) return Path.Combine(d.FullName, "001_I76Game");
        return Directory.GetCurrentDirectory();
    }

    static Dictionary<int, List<Action<SceneTree>>> Script(string[] lines)
    {
        var at = new Dictionary<int, List<Action<SceneTree>>>();
        void Add(int f, Action<SceneTree> a) { if (!at.TryGetValue(f, out var l)) at[f] = l = new(); l.Add(a); }
        foreach (var raw in lines)
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            int f = int.Parse(w[0]);
            string arg = w.Length > 2 ? w[2] : "";
            switch (w[1])
            {
                case "press": Add(f, _ => Key(arg, true)); break;
                case "release": Add(f, _ => Key(arg, false)); break;
                case "tap": Add(f, _ => Key(arg, true)); Add(f + 1, _ => Key(arg, false)); break;
                case "text":
                    // Each character is pressed and released in the frame, so no key stays held.
                    foreach (char c in arg)
                        foreach (bool down in new[] { true, false })
                            Add(f, _ => Input.ParseInputEvent(new InputEventKey { Pressed = down, Unicode = down ? c : 0, Keycode = char.IsLetter(c) ? (Key)char.ToUpperInvariant(c) : (Key)c }));
                    break;
                case "click" or "drag" or "wheel":
                    var p = arg.Split(' ');
                    var from = new Vector2(float.Parse(p[0]), float.Parse(p[1]));
                    var to = w[1] == "drag" ? new Vector2(float.Parse(p[2]), float.Parse(p[3])) : from;
                    var button = w[1] != "wheel" ? MouseButton.Left : p[2] == "up" ? MouseButton.WheelUp : MouseButton.WheelDown;
                    int steps = w[1] == "drag" ? 4 : 0;
                    void Move(int at, Vector2 v, MouseButtonMask mask) => Add(at, t => Input.ParseInputEvent(Held(new InputEventMouseMotion { Position = v, GlobalPosition = v, Relative = v - t.Root.GetMousePosition(), ButtonMask = mask })));
                    Move(f, from, 0);
                    Add(f + 1, _ => Input.ParseInputEvent(Held(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = from, GlobalPosition = from })));
                    for (int i = 1; i <= steps; i++) Move(f + 1 + i, from.Lerp(to, i / (float)steps), MouseButtonMask.Left);
                    Add(f + 2 + steps, _ => Input.ParseInputEvent(Held(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = to, GlobalPosition = to })));
                    break;
                case "pad":
                    var q = arg.Split(' ');
                    int dev = int.Parse(q[0]); var b = Enum.Parse<JoyButton>(q[1], true);
                    Add(f, _ => { if (!Input.IsJoyKnown(dev)) StandIn.JoyConnection(dev, true); Input.ParseInputEvent(new InputEventJoypadButton { Device = dev, ButtonIndex = b, Pressed = true }); });
                    Add(f + 1, _ => Input.ParseInputEvent(new InputEventJoypadButton { Device = dev, ButtonIndex = b, Pressed = false }));
                    break;
                case "quit": Add(f, t => t.Quit()); break;
                default: Console.Error.WriteLine($"godot-host: unknown input line '{raw}'"); break;
            }
        }
        return at;
    }

    /// <summary>A mouse event carries the modifiers held down (a "press Shift" line before it), as the engine's do.</summary>
    static T Held<T>(T e) where T : InputEventWithModifiers
    {
        (e.ShiftPressed, e.CtrlPressed, e.AltPressed) = (Input.IsKeyPressed(Godot.Key.Shift), Input.IsKeyPressed(Godot.Key.Ctrl), Input.IsKeyPressed(Godot.Key.Alt));
        return e;
    }

    static void Key(string name, bool down)
    {
        // "ctrl+Delete", "shift+X", "ctrl+shift+X": the key with Ctrl and/or Shift held; "1" is the key 1 (Key1).
        bool ctrl = name.StartsWith("ctrl+", StringComparison.OrdinalIgnoreCase);
        if (ctrl) name = name[5..];
        bool shift = name.StartsWith("shift+", StringComparison.OrdinalIgnoreCase);
        if (shift) name = name[6..];
        var k = name.Length == 1 && char.IsDigit(name[0]) ? Godot.Key.Key0 + (name[0] - '0') : Enum.Parse<Godot.Key>(name, true);
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down, CtrlPressed = ctrl, ShiftPressed = shift });
    }
}
