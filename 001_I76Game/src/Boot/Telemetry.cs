/*
 * Collects boot-time diagnostics. GpuTimer, once in the scene tree, turns on render timing for its
 * viewport in _Ready. It then samples GPU and CPU render time each frame and prints running
 * statistics. HeapTrim tunes malloc once through Configure, reports heap usage through Describe,
 * and through Run forces repeated garbage collection before asking libc to release free memory.
 * Each libc call is wrapped so that a failure falls back quietly.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Boot;

/// <summary>
/// I76_GPU_TIME=1: per-frame GPU and CPU render time of the viewport.
/// </summary>
public partial class GpuTimer : Node
{
    public static bool Enabled
        => System.Environment.GetEnvironmentVariable("I76_GPU_TIME") == "1";

    private readonly List<double> _gpu = new();
    private readonly List<double> _cpu = new();
    private int _frames;

    public override void _Ready()
        => RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);

    public override void _Process(double delta)
    {
        var rid = GetViewport().GetViewportRid();
        // The first 10 frames are counted but never sampled, so sampling starts on frame 11.
        if (++_frames > 10)
        {
            _gpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid));
            _cpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid));
        }
        // This reports at every multiple of 10 samples (frames 20, 30, …), and each report covers
        // all samples since the start, not just the last 10.
        if (_gpu.Count > 0 && _gpu.Count % 10 == 0)
            Report();
    }

    private void Report()
    {
        // The sorted copy puts the minimum at index 0 and the median at Count/2, which is the
        // upper middle for even counts (10 samples gives index 5).
        var g = _gpu.OrderBy(x => x).ToList();
        GD.Print($"gpu-time: {g.Count} frames, mean {g.Average():0.00} ms, "
                 + $"median {g[g.Count / 2]:0.00} ms, min {g[0]:0.00} ms; "
                 + $"cpu render {_cpu.Average():0.00} ms");
    }
}

/// <summary>
/// Heap tuning for the boot phase. Linux-only; other platforms keep the
/// default allocators. I76_MALLOC_DEFAULT=1 restores glibc defaults.
/// </summary>
public static class HeapTrim
{
    private const int MmapThreshold = -3;
    private static bool _set;

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "malloc_trim")]
    private static extern int MallocTrim(nuint pad);

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "mallopt")]
    private static extern int MallOpt(int param, int value);

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "mallinfo2")]
    private static extern MallInfo Mallinfo2();

    public static void Configure()
    {
        if (_set || !System.OperatingSystem.IsLinux()) return;
        if (System.Environment.GetEnvironmentVariable("I76_MALLOC_DEFAULT") == "1") return;
        // The flag is set before the call, so a failing mallopt is not retried.
        _set = true;
        try
        {
            // Passes 1 MiB as the value for the MmapThreshold parameter.
            MallOpt(MmapThreshold, 1024 * 1024);
        }
        catch (System.Exception) { /* non-glibc libc: keep defaults */ }
    }

    public static string Describe()
    {
        try
        {
            var info = Mallinfo2();
            // Shifting right by 20 truncates bytes to whole MiB, so 3,500,000 bytes becomes 3.
            long MiB(nuint x) => (long)x >> 20;
            return $"malloc used {MiB(info.Uordblks)}, free {MiB(info.Fordblks)}, mapped {MiB(info.Hblkhd)}";
        }
        catch (System.Exception) { return "-"; }
    }

    public static void Run()
    {
        // Three collect-and-finalize passes let objects released by finalizers also be collected
        // before the native heap is trimmed.
        for (int i = 0; i < 3; i++)
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }
        if (!System.OperatingSystem.IsLinux()) return;
        try { MallocTrim(0); }
        catch (System.Exception) { /* non-glibc libc: nothing to trim */ }
    }

    /// <summary>
    /// Field order and the nuint width must match the struct that mallinfo2 returns by value.
    /// </summary>
    private struct MallInfo
    {
        public nuint Arena, Ordblks, Smblks, Hblks, Hblkhd, Usmblks, Fsmblks, Uordblks, Fordblks, Keepcost;
    }
}
