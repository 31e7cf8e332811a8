namespace I76.Game.Boot;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using I76.Game.Sim;
using Environment = System.Environment;

/// <summary>
/// Measures where a frame goes (CPU as what work happens before the render is submitted, GPU as
/// per-pass timestamps read back from the RenderingDevice a few frames late).
///
/// One summary line every N frames goes to the log; a longer median report and a single
/// `frame-profile-result:` line are printed when the node leaves the tree.
/// </summary>
public partial class FrameProfiler : Node
{
    /// <summary>
    /// Profiling is on only when the variable is exactly "1".
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("I76_FRAME_PROFILE") == "1";
    private static int Env(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : fallback;
    private readonly int _skip = Env("I76_FRAME_PROFILE_SKIP", 30);
    private readonly int _every = Env("I76_FRAME_PROFILE_EVERY", 60);

    private readonly Dictionary<string, List<double>> _series = new();
    private readonly Dictionary<string, double> _frame = new();
    private readonly List<string> _order = new();
    private readonly List<string> _hide =
        (Environment.GetEnvironmentVariable("I76_HIDE") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

    private ulong _lastCaptured;
    private int _frames;
    private int _gc0;
    private bool _sawTimestamps;

    // Probes that bracket the simulation driver's processing
    private Probe _simStart;
    private double _simMs;
    private double _nodesMs;
    private double _start;
    private double _lastWall;

    /// <summary>
    /// Pass headers are matched by header string, never by iteration order, so renaming a pass
    /// cannot silently shift numbers between buckets.
    /// </summary>
    private static string PassOf(string name) => name switch
    {
        _ when name.Contains("Shadow") && !name.StartsWith("Setup") => "shadows",
        _ when name.Contains("Depth Pre-Pass") => "depth",
        _ when name.Contains("SSAO") || name.Contains("SSIL") => "ssao",
        "Render Opaque Pass" or "Render Motion Pass" => "opaque",
        _ when name.Contains("Sky") => "sky",
        "Resolve MSAA" or "Resolve" => "msaa",
        "Render 3D Transparent Pass" or "Copy Screen Texture" or "Copy Depth Texture" => "transparent",
        "Tonemap" or "Glow" or "SMAA" or "FSR2" or "Auto exposure" or "Depth of Field" or "TAA" => "post",
        _ when name.StartsWith("Render Canvas") || name.Contains("2D") => "2d",
        _ when name.StartsWith("Setup") || name.StartsWith("Prepare") || name.StartsWith("Pre Opaque") || name.StartsWith("Cull") => "setup",
        _ => "other",
    };

    private static readonly string[] Passes =
    [
        "shadows", "depth", "ssao", "opaque", "sky", "msaa", "transparent", "post", "setup", "2d", "other",
    ];

    /// <summary>Milliseconds of terrain update work, recorded every frame as cpu.terrain.</summary>
    public static double TerrainUpdateMs;

    public override void _Ready()
    {
        // First thing in the frame; no user script can move in front of this
        ProcessPriority = int.MinValue;
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);

        // The simulation driver can appear later; bracket the first one with a probe just
        // before and one just after it
        GetTree().NodeAdded += OnNodeAdded;

        // Runs after every other node's processing this frame
        AddChild(new Probe
        {
            ProcessPriority = int.MaxValue, Name = "ProcessEnd",
            OnTick = () => _nodesMs = Now() - _start,
        });
    }

    private void OnNodeAdded(Node n)
    {
        // Only the first SimDriver is bracketed; later ones are ignored because the probes already
        // exist.
        if (n is not SimDriver d || _simStart is not null)
        {
            return;
        }

        // Fixed priorities -1001, -1000, -999 put the start probe, the driver and the end probe in
        // that order, so cpu.sim is just the driver's own processing.
        d.ProcessPriority = -1000;
        _simStart = new Probe
        {
            ProcessPriority = -1001, Name = "SimProbeStart", OnTick = () => _simMs = -Now(),
        };
        var end = new Probe
        {
            ProcessPriority = -999, Name = "SimProbeEnd", OnTick = () => _simMs += Now(),
        };
        // Deferred because this handler runs while the tree is mid-change, and adding children
        // directly during NodeAdded can fail.
        CallDeferred(MethodName.AddChild, _simStart);
        CallDeferred(MethodName.AddChild, end);
    }

    private static double Now() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    private void Add(string key, double v)
    {
        if (!_series.ContainsKey(key))
        {
            _series[key] = new List<double>();
            // _order keeps first-seen order so reports list series in a stable order.
            _order.Add(key);
        }
        _series[key].Add(v);
    }

    public override void _Process(double delta)
    {
        _frames++;
        if (_hide.Count > 0 && _frames % 5 == 0)
        {
            // Iterates a copy because entries are removed from _hide inside the loop.
            foreach (var name in _hide.ToArray())
            {
                foreach (var found in GetTree().Root.FindChildren(name, "Node3D", true, false))
                {
                    ((Node3D)found).Visible = false;
                    // A name is dropped once any match is hidden; names with no match yet are
                    // retried every 5 frames, since nodes can load late.
                    _hide.Remove(name);
                    GD.Print($"hidden at frame {_frames}: {found.GetPath()}");
                }
            }
        }
        var now = Now();
        // The first frame has no previous stamp and records 0 wall time.
        var wall = _lastWall > 0 ? now - _lastWall : 0;
        // _start is read by the end probe later this frame, giving cpu.nodes as time spent in all
        // node processing.
        _start = _lastWall = now;

        var vp = GetViewport().GetViewportRid();
        _frame.Clear();
        var total = ReadTimestamps();

        // The first moments include shader compiles, buffer allocs, first-call table builds
        if (_frames <= _skip)
        {
            // Reset every warm-up frame so collections and sim time from warm-up never reach the
            // recorded series.
            _simMs = 0;
            _gc0 = GC.CollectionCount(0);
            return;
        }
        // n is the zero-based index of this recorded frame, so n + 1 counts recorded frames
        // including this one.
        var n = _frames - _skip - 1;

        // GPU passes: missing this frame records as 0 so the series stay aligned
        foreach (var p in Passes)
        {
            // Every bucket gets a value each recorded frame, so all gpu pass series have the same
            // length as gpu.total.
            Add("gpu." + p, _frame.GetValueOrDefault(p));
        }
        // Per-viewport split
        foreach (var (key, v) in _frame)
        {
            // Viewport series only grow on frames where that viewport appeared, so their counts
            // can be lower than the others.
            if (key.StartsWith("vp"))
            {
                Add("gpu." + key, v);
            }
        }
        Add("gpu.total", total);

        // Threads and counters
        Add("gpu.viewport", RenderingServer.ViewportGetMeasuredRenderTimeGpu(vp));
        Add("cpu.render", RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp));
        Add("cpu.setup", RenderingServer.GetFrameSetupTimeCpu());
        Add("cpu.wall", wall);
        Add("cpu.nodes", _nodesMs);
        Add("cpu.physics", Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000);
        Add("cpu.sim", _simMs);
        Add("cpu.terrain", TerrainUpdateMs);
        Add("prims_k", Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame) / 1000.0);
        // Collections since the warm-up ended, scaled per 100 recorded frames; for example 3
        // collections over 150 frames gives 2.
        Add("gc0_per_100", (GC.CollectionCount(0) - _gc0) * 100.0 / (n + 1));
        Add("draws", Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame));
        _simMs = 0;

        var count = _series["gpu.total"].Count;
        // Checked on the recorded count, so the first summary appears _every frames after warm-up,
        // not after launch.
        if (count % _every == 0)
        {
            GD.Print($"frame-profile: {count} frames, " +
                Line(k => k is "gpu.total" or "gpu.viewport" or "cpu.render" or "cpu.wall" or "cpu.nodes" or "cpu.sim" ||
                          (k.StartsWith("gpu.") && Median(_series[k]) >= 0.05)));
        }
    }

    private double ReadTimestamps()
    {
        var d = RenderingServer.GetRenderingDevice();
        if (d is null)
        {
            return 0;
        }

        // Timestamps come back a couple of frames late; a frame where nothing new was captured
        // contributes nothing rather than repeating the last capture
        var captured = d.GetCapturedTimestampsCount();
        var frame = d.GetCapturedTimestampsFrame();
        // Fewer than two captures give no interval; an unchanged frame number means this data was
        // already counted.
        if (captured < 2 || frame == _lastCaptured)
        {
            return 0;
        }
        _lastCaptured = frame;
        _sawTimestamps = true;

        var min = d.GetCapturedTimestampGpuTime(0);
        var max = min;
        var vp = "";
        // Pairs each timestamp with the next; the last capture only closes the final interval and
        // never opens one.
        for (uint i = 0; i + 1 < captured; i++)
        {
            var name = d.GetCapturedTimestampName(i);
            var a = d.GetCapturedTimestampGpuTime(i);
            var b = d.GetCapturedTimestampGpuTime(i + 1);
            max = Math.Max(max, b);
            if (name.StartsWith("> Render Viewport "))
            {
                // Every later pass is credited to this viewport until the next "> Render Viewport
                // " marker; passes before the first marker have no viewport.
                vp = "vp" + name["> Render Viewport ".Length..];
            }
            // "< X" and "> X" are region markers, not passes
            if (name.Length > 0 && (name[0] == '<' || name[0] == '>'))
            {
                continue;
            }

            // Out-of-order timestamps would wrap around, so they claim no bucket
            var ms = (b - a) / 1e6;
            // Intervals with b < a are skipped but still advance max through Math.Max.
            if (b >= a)
            {
                var pass = PassOf(name);
                _frame[pass] = _frame.GetValueOrDefault(pass) + ms;
                if (vp != "")
                {
                    _frame[vp] = _frame.GetValueOrDefault(vp) + ms;
                }
            }
        }
        // Total is the span from the first capture to the latest end seen, so it includes gaps
        // between passes that no bucket holds.
        return (max - min) / 1e6;
    }

    /// <summary>
    /// With an even count, the mean of the two middle values; for example 1, 2, 4, 9 gives 3.
    /// </summary>
    private static double Median(List<double> v) => v.Count == 0 ? 0 :
        v.Order().ToList() is var o && o.Count % 2 == 1 ? o[o.Count / 2] : (o[o.Count / 2 - 1] + o[o.Count / 2]) / 2;

    private string Line(Func<string, bool> keep) =>
        string.Join(" ", _order.Where(keep).Select(k =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{k}={Median(_series[k]):0.000}")));

    public override void _ExitTree()
    {
        // Only reached on clean quit; a force-kill still leaves the periodic lines in the log
        if (!_series.TryGetValue("gpu.total", out var total) || total.Count == 0)
        {
            GD.Print("frame-profile: no frames past the warm-up");
            return;
        }
        if (!_sawTimestamps)
        {
            GD.Print("frame-profile: no GPU timestamps (run Godot with --gpu-profile; tools/shot.sh adds it when I76_FRAME_PROFILE=1)");
        }

        // Nearest-rank index without interpolation; with 100 samples it picks index 94.
        string P95(string m) { var o = _series[m].Order().ToList(); return o[(int)(0.95 * (o.Count - 1))].ToString("0.000", System.Globalization.CultureInfo.InvariantCulture); }
        var s = new System.Text.StringBuilder($"frame-profile: {total.Count} frames past the first {_skip}, medians (mean, p90) in ms\n");
        foreach (var k in _order)
        {
            var o = _series[k].Order().ToList();
            // GPU series whose largest value is 0 or less are left out of the report; CPU series
            // are always printed.
            if (!(o[^1] <= 0) || !k.StartsWith("gpu."))
            {
                s.Append(System.Globalization.CultureInfo.InvariantCulture, $"  {k,-18} {Median(o),8:0.000}  ({o.Average():0.000}, {o[(int)(0.9 * (o.Count - 1))]:0.000})\n");
            }
        }
        GD.Print(s.ToString().TrimEnd());

        // One line with the median of every series past the warm-up, plus p95 of the wall,
        // node and total GPU times
        GD.Print(
            $"frame-profile-result: frames={total.Count} " + Line(_ => true) +
            $" cpu.wall.p95={P95("cpu.wall")} cpu.nodes.p95={P95("cpu.nodes")}" +
            $" gpu.total.p95={P95("gpu.total")}"
        );
    }

    private sealed partial class Probe : Node
    {
        public Action OnTick;
        public override void _Process(double delta) => OnTick?.Invoke();
    }
}
