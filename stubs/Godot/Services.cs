// Stand-in for the Godot 4 engine (not the engine's code): Engine, OS, Time, ProjectSettings,
// Performance, DisplayServer and Logger. ProjectSettings reads the game's project.godot; res:// is the
// game folder, user:// a user folder; the host (StandIn.Start) says where those are and what the arguments were.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Godot;

/// <summary>What the host tells the stand-in before it starts the SceneTree (not an engine class).</summary>
public static class StandIn
{
    internal static string ResPath { get; private set; } = Directory.GetCurrentDirectory();
    public static string UserPath { get; private set; }
    internal static string[] Args = Array.Empty<string>(), UserArgs = Array.Empty<string>();

    /// <summary>res:// = <paramref name="resPath"/> (read project.godot from it); user:// = <paramref name="userPath"/>
    /// or the engine's usual app_userdata folder; <paramref name="args"/> as the command line (user args after "--").</summary>
    public static void Start(string resPath, string userPath, string[] args)
    {
        ResPath = Path.GetFullPath(resPath);
        ProjectSettings.Load(Path.Combine(ResPath, "project.godot"));
        string name = ProjectSettings.GetSetting("application/config/name", "Godot Project").AsString();
        UserPath = Path.GetFullPath(userPath ?? Path.Combine(OS.GetDataDir(), "godot", "app_userdata", name));
        Directory.CreateDirectory(UserPath);
        ProjectSettings.LoadOverride();
        int dd = Array.IndexOf(args, "--");
        Args = dd < 0 ? args : args[..dd];
        UserArgs = dd < 0 ? Array.Empty<string>() : args[(dd + 1)..];
    }

    /// <summary>Joins or parts a pad (the host's stand-in for a plugged device); Input.JoyConnectionChanged fires.</summary>
    public static void JoyConnection(int device, bool connected, string name = "Stand-in pad") => Input.JoyConnection(device, connected, name);
}

public static partial class Engine
{
    internal static ulong Frames, Drawn;
    internal static MainLoop MainLoop;
    public static int MaxFps { get; set; }
    public static ulong GetProcessFrames() => Frames;
    public static ulong GetFramesDrawn() => Drawn;
    /// <summary>
    /// Averages the process frames over the whole run since Time's start, while Godot counts the
    /// frames of the last second, so a slow stretch stays in this figure for the rest of the run.
    /// </summary>
    public static double GetFramesPerSecond() => Frames == 0 ? 0 : Frames / Math.Max(1e-6, (Stopwatch.GetTimestamp() - Time.Start) / (double)Stopwatch.Frequency);
    public static MainLoop GetMainLoop() => MainLoop;
}

public static partial class Time
{
    internal static readonly long Start = Stopwatch.GetTimestamp();
    public static ulong GetTicksMsec() => (ulong)((Stopwatch.GetTimestamp() - Start) * 1000 / Stopwatch.Frequency);
    public static ulong GetTicksUsec() => (ulong)((Stopwatch.GetTimestamp() - Start) * 1_000_000.0 / Stopwatch.Frequency);
}

public static partial class OS
{
    static readonly List<Logger> _loggers = new();
    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsFreeBSD() ? "FreeBSD" : "Linux";
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";
    public static string[] GetCmdlineArgs() => StandIn.Args;
    public static string[] GetCmdlineUserArgs() => StandIn.UserArgs;
    public static string GetDataDir() => OperatingSystem.IsWindows()
        ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
        : GetEnvironment("XDG_DATA_HOME") is { Length: > 0 } x ? x : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
    /// <summary>
    /// Sleeps whole milliseconds, rounding down, so any delay under 1000 µs sleeps 0 ms; Godot
    /// waits the microseconds asked.
    /// </summary>
    public static void DelayUsec(int usec) => System.Threading.Thread.Sleep(usec / 1000);
    /// <summary>
    /// Only prints the URI and reports Ok; Godot hands it to the system's default handler.
    /// </summary>
    public static Error ShellOpen(string uri) { GD.Print($"(stand-in: would open {uri})"); return Error.Ok; }
    public static int Execute(string path, string[] arguments, Godot.Collections.Array output = null, bool readStderr = false, bool openConsole = false)
    {
        try
        {
            var psi = new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = readStderr, UseShellExecute = false };
            foreach (var a in arguments) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            string text = p.StandardOutput.ReadToEnd() + (readStderr ? p.StandardError.ReadToEnd() : "");
            p.WaitForExit();
            output?.Add(text);
            return p.ExitCode;
        }
        catch (Exception) { return -1; }
    }
    public static void AddLogger(Logger logger) { lock (_loggers) _loggers.Add(logger); }
    internal static void Log(string message, bool error)
    {
        Logger[] ls; lock (_loggers) ls = _loggers.ToArray();
        foreach (var l in ls) l._LogMessage(message + "\n", error);
    }
}

public partial class Logger : RefCounted
{
    public virtual void _LogMessage(string message, bool error) { }
    public virtual void _LogError(string function, string file, int line, string code, string rationale, bool editorNotify,
        int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces) { }
}

public partial class ScriptBacktrace : RefCounted
{
    public string Format(int indentAll = 0, int indentFrames = 4) => "";
}

/// <summary>Settings from project.godot ("[section]" then "key=value"), looked up as "section/key".</summary>
public static partial class ProjectSettings
{
    static readonly Dictionary<string, Variant> _s = new();
    internal static void Load(string file, bool over = false)
    {
        if (!over) _s.Clear();
        if (!File.Exists(file)) return;
        string section = "";
        var lines = File.ReadAllLines(file);
        for (int li = 0; li < lines.Length; li++)
        {
            var line = lines[li].Trim();
            // a value that opens a bracket runs on until its brackets close
            while (Depth(line) > 0 && li + 1 < lines.Length) line += "\n" + lines[++li].Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[')) { section = line.Trim('[', ']'); continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line[..eq].Trim(), val = line[(eq + 1)..].Trim();
            _s[section.Length == 0 ? key : section + "/" + key] = ConfigFile.ParseValue(val);
            if (section == "shader_globals" && _s[section + "/" + key].Obj is Godot.Collections.Dictionary g && g.TryGetValue("value", out var gv))
                RenderingServer.GlobalShaderParameterSet(key, gv);
        }
    }
    /// <summary>The override file project.godot names (in user://), over the settings loaded.</summary>
    internal static void LoadOverride()
    {
        if (GetSetting("application/config/project_settings_override", "").AsString() is { Length: > 0 } o) Load(GlobalizePath(o), true);
    }
    static int Depth(string s)
    {
        int d = 0; bool q = false;
        foreach (char c in s) { if (c == '"') q = !q; else if (!q && c is '{' or '[' or '(') d++; else if (!q && c is '}' or ']' or ')') d--; }
        return d;
    }
    public static Variant GetSetting(string name, Variant defaultValue = default) => _s.TryGetValue(name, out var v) ? v : defaultValue;
    public static void SetSetting(string name, Variant value) => _s[name] = value;
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(StandIn.ResPath, path[6..]);
        if (path.StartsWith("user://")) return Path.Combine(StandIn.UserPath ?? "", path[7..]);
        return path;
    }
}

public static partial class Performance
{
    public enum Monitor : long
    {
        TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax, MemoryMessageBufferMax,
        ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount, RenderTotalObjectsInFrame,
        RenderTotalPrimitivesInFrame, RenderTotalDrawCallsInFrame, RenderVideoMemUsed, RenderTextureMemUsed, RenderBufferMemUsed,
    }
    /// <summary>
    /// Only FPS, the .NET managed heap (not Godot's static memory) and the tree's node count are
    /// measured; every other monitor reads 0 here, where Godot reports a real figure.
    /// </summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.GetFramesPerSecond(),
        Monitor.MemoryStatic => GC.GetTotalMemory(false),
        Monitor.ObjectNodeCount => (Engine.GetMainLoop() as SceneTree)?.GetNodeCount() ?? 0,
        _ => 0,
    };
}

public static partial class DisplayServer
{
    public enum WindowMode : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    public enum VSyncMode : long { Disabled, Enabled, Adaptive, Mailbox }
    static WindowMode _mode;
    static VSyncMode _vsync = VSyncMode.Enabled;
    static Window Root => (Engine.GetMainLoop() as SceneTree)?.Root;
    public static string GetName() => "headless";
    /// <summary>
    /// A fixed 1920×1080 screen, as in the usable rect and safe area below; Godot reports the real
    /// screen.
    /// </summary>
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(0, 0, 1920, 1080);
    public static Rect2I GetDisplaySafeArea() => new(0, 0, 1920, 1080);
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static void WindowSetVsyncMode(VSyncMode mode, int windowId = 0) => _vsync = mode;
    public static void WindowSetSize(Vector2I size, int windowId = 0) { if (Root is { } r) r.Size = size; }
    public static Vector2I WindowGetPosition(int windowId = 0) => Root?.Position ?? default;
    public static void WindowSetPosition(Vector2I position, int windowId = 0) { if (Root is { } r) r.Position = position; }
    public static bool WindowIsFocused(int windowId = 0) => true;
}
