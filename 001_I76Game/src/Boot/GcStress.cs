namespace I76.Game.Boot;

/// Collects continuously in a background thread, so any GC hole shows up
/// under a normal run instead of once in a thousand.
/// A number above 1 in the variable is a pause in ms between collections.
public static class GcStress
{
    private static bool _on;

    public static void Install()
    {
        // Installing twice would start a second collector thread.
        if (_on) return;
        string spec = System.Environment.GetEnvironmentVariable("I76_GC_STRESS");
        // Unset, empty or "0" leaves stress off; any other value turns it on.
        if (spec == null || spec.Length == 0 || spec == "0") return;
        _on = true;
        // A value of 1, or text that isn't a number, still means on, with no pause between
        // collections. For example "50" waits 50 ms and "1" doesn't wait.
        int pauseMs = int.TryParse(spec, out int v) && v > 1 ? v : 0;
        // The loop never ends; being a background thread, it does not keep the process alive at
        // exit.
        new System.Threading.Thread(() =>
        {
            long n = 1;
            while (true)
            {
                // Mostly gen0, with a full collection every 100th.
                System.GC.Collect(n % 100 == 0 ? System.GC.MaxGeneration : 0);
                System.GC.WaitForPendingFinalizers();
                if (pauseMs > 0) System.Threading.Thread.Sleep(pauseMs);
                n++;
            }
        }) { IsBackground = true, Name = "gc-stress", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
        Godot.GD.Print("gc stress: collecting "
            + (pauseMs > 0 ? $"every {pauseMs} ms" : "continuously"));
    }
}
