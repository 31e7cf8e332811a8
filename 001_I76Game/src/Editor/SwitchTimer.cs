using System;
using I76.Formats.Vfs;
using Godot;

namespace I76.Game.Editor;

/// <summary>
/// Startup timing for the Mission Builder launch (I76_SWITCH_TIMING=1). The
/// clock starts inside <see cref="EditorSession.Begin"/>, after the boot path
/// already paid for the session.
/// </summary>
public static class SwitchTimer
{
    /// <summary>
    /// Any non-empty value enables timing; the variable is read once per process.
    /// </summary>
    public static readonly bool On =
        OS.GetEnvironment("I76_SWITCH_TIMING") is { Length: > 0 };

    private static readonly bool Collect =
        OS.GetEnvironment("I76_SWITCH_MEM") is { Length: > 0 };

    public static void Mark(string what, bool memory = false)
    {
        // No output before the session has set its start time, since elapsed time would be
        // measured from zero.
        if (!On || EditorSession.SwitchedAtMs == 0) return;
        string mem = memory ? ", " + Memory() : "";
        GD.Print($"switch: {what} @{Time.GetTicksMsec() - EditorSession.SwitchedAtMs} ms{mem}");
    }

    /// <summary>Engine/GPU/managed counters, and what RSS is made of (anon =
    /// heap and stacks, file = mapped, shmem = IPC). With I76_SWITCH_MEM set,
    /// collection is forced first so the split is not garbage the collector
    /// would otherwise free.</summary>
    public static string Memory()
    {
        long M(Performance.Monitor m) => (long)Performance.GetMonitor(m);
        // Forced collection runs before every counter is read, so the managed figure reflects live
        // objects only.
        if (Collect) { GC.Collect(); GC.WaitForPendingFinalizers(); }
        return $"resident {Resident() >> 20} MB ({Split()}), " +
               $"engine {M(Performance.Monitor.MemoryStatic) >> 20} MB, " +
               $"video {M(Performance.Monitor.RenderVideoMemUsed) >> 20} MB " +
               $"(textures {M(Performance.Monitor.RenderTextureMemUsed) >> 20}, " +
               $"buffers {M(Performance.Monitor.RenderBufferMemUsed) >> 20}), " +
               $"{M(Performance.Monitor.ObjectNodeCount)} nodes " +
               $"({M(Performance.Monitor.ObjectOrphanNodeCount)} orphans), " +
               $"{M(Performance.Monitor.ObjectResourceCount)} resources, " +
               $"{M(Performance.Monitor.ObjectCount)} objects, " +
               $"managed {GC.GetTotalMemory(false) >> 20} MB, " +
               $"session store {SessionStore.Count} items {SessionStore.Bytes >> 20} MB";
    }

    /// <summary>RssAnon = heap and stacks (a malloc-fragmentation signature:
    /// the managed heap stays flat while this climbs).</summary>
    private static string Split()
    {
        long Of(string key)
        {
            // Linux only; a missing file throws and the caller reports "-".
            foreach (string l in System.IO.File.ReadLines("/proc/self/status"))
                if (l.StartsWith(key))
                    return long.Parse(l.Split(':')[1].Trim().Split(' ')[0]) >> 10;
            return 0;
        }
        try
        {
            return $"anon {Of("RssAnon")}, file {Of("RssFile")}, " +
                   $"shmem {Of("RssShmem")}, " +
                   I76.Game.Boot.HeapTrim.Describe();
        }
        catch (Exception) { return "-"; }
    }

    private static long Resident()
    {
        try
        {
            // The second statm field counts resident pages; a 4096-byte page size is assumed.
            return long.Parse(System.IO.File.ReadAllText("/proc/self/statm").Split(' ')[1]) * 4096;
        }
        catch (Exception) { return 0; }
    }
}
