namespace I76.Game;

using System;
using System.Diagnostics;
using Godot;

/// <summary>
/// Where a frame's time went: each timed phase adds its milliseconds to the frame's tally, and
/// <see cref="HitchWatch"/> prints the tally of a frame slower than <see cref="LimitMs"/>.
/// </summary>
public static class Hitch
{
    public enum Phase { Load, Shell, Input, Sim, Views, Force, Rumble, PadEnum, PadPlug }

    /// <summary>A frame slower than this is a hitch (I76_HITCH_MS; 1000 when unset).</summary>
    public static readonly double LimitMs =
        double.TryParse(System.Environment.GetEnvironmentVariable("I76_HITCH_MS"), out var ms) && ms > 0 ? ms : 1000;

    private static readonly double[] Spent = new double[Enum.GetValues<Phase>().Length];

    /// <summary>Times <paramref name="phase"/> until the scope is disposed.</summary>
    public static Scope Time(Phase phase) => new(phase, Stopwatch.GetTimestamp());

    /// <summary>One timed stretch of a phase.</summary>
    public readonly struct Scope(Phase phase, long start) : IDisposable
    {
        public void Dispose()
        {
            if (start != 0) Spent[(int)phase] += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        }
    }

    /// <summary>The frame's tally as text (when <paramref name="shown"/>), the phases that took time only; then cleared.</summary>
    internal static string TakeTally(bool shown)
    {
        var text = "";
        for (int i = 0; i < Spent.Length; i++)
        {
            if (shown && Spent[i] >= 0.05) text += $" {(Phase)i} {Spent[i]:0.0} ms";
            Spent[i] = 0;
        }
        return text;
    }
}

/// <summary>Watches frame times and prints a frame that took longer than <see cref="Hitch.LimitMs"/>,
/// with the phases it went to.</summary>
public partial class HitchWatch : Node
{
    private ulong _last;

    public static void Install(SceneTree tree)
    {
        if (tree.Root.GetNodeOrNull("HitchWatch") != null) return;
        tree.Root.CallDeferred(Node.MethodName.AddChild, new HitchWatch { Name = "HitchWatch", ProcessMode = ProcessModeEnum.Always });
    }

    public override void _Process(double delta)
    {
        ulong now = Time.GetTicksUsec();
        double ms = _last == 0 ? 0 : (now - _last) / 1000.0;
        _last = now;
        bool hitch = ms > Hitch.LimitMs;
        string tally = Hitch.TakeTally(hitch);
        if (hitch) GD.Print($"hitch: frame {Engine.GetProcessFrames()} took {ms:0} ms:{tally}");
    }
}

/// <summary>Which thread is the engine's main thread, and which threads build a scene of their own.</summary>
public static class MainThread
{
    public static int Id { get; private set; } = -1;

    /// <summary>A thread building its own scene, off the main one (the garage warm-up).</summary>
    [ThreadStatic] public static bool OwnsItsScene;

    /// <summary>Notes the calling thread as the main thread.</summary>
    public static void Mark() => Id = System.Environment.CurrentManagedThreadId;
}

/// <summary>I76_MUSIC_PROBE=1: prints each change of what the music players are playing.</summary>
public partial class MusicProbe : Node
{
    private string _was = "";

    public static void Install(SceneTree tree)
    {
        if (System.Environment.GetEnvironmentVariable("I76_MUSIC_PROBE") != "1" || tree.Root.GetNodeOrNull("MusicProbe") != null) return;
        tree.Root.CallDeferred(Node.MethodName.AddChild, new MusicProbe { Name = "MusicProbe", ProcessMode = ProcessModeEnum.Always });
    }

    public override void _Process(double delta)
    {
        // The shell's carried music at the root, the mission's under the scene.
        var carried = GetTree().Root.GetNodeOrNull<AudioStreamPlayer>("CarriedMusic");
        var mission = GetTree().CurrentScene?.GetNodeOrNull<AudioStreamPlayer>("Music");
        string now = (carried is { Playing: true } ? " the shell's" : "") + (mission is { Playing: true } ? " the mission's" : "");
        if (now == _was) return;
        _was = now;
        GD.Print("music:" + (now.Length > 0 ? now : " none"));
    }
}
