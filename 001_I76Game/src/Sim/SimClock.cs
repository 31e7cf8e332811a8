using System;

namespace I76.Game.Sim;

/// <summary>
/// The one clock the simulation runs on. Time is counted in integer ticks;
/// seconds exist only at the display and config edges.
/// </summary>
public static class SimClock
{
    /// <summary>
    /// The live session's rate. Defaults to <see cref="I76.Sim.Session.SimRate.Default"/>.
    /// </summary>
    public static I76.Sim.Session.SimRate Rate { get; set; } = I76.Sim.Session.SimRate.Default;

    /// <summary>Length of one tick, seconds.</summary>
    public static float Tick => Rate.TickSeconds;

    /// <summary>
    /// The live session's clock, in ticks. Set once per race by whoever spawns one.
    /// </summary>
    public static Func<int> Ticks { get; set; }

    /// <summary>The live session's clock, or 0 before the first race has spawned one.</summary>
    public static int Now => Ticks?.Invoke() ?? 0;

    /// <summary>Scroll speed of the sky in units/second, derived from the tick length.</summary>
    public static float SkyScrollPerSecond => 1f / Tick / 1000.9922f;

    /// <summary>
    /// Returns the newly elapsed ticks since <paramref name="last"/>, clamped to
    /// [0, <paramref name="max"/>], and advances the caller's cursor.
    /// </summary>
    public static int Take(ref int last, int max = 4)
    {
        // Before any race Now is 0, so the cursor snaps to 0 and nothing is returned.
        int t = Now;
        int n = t - last;
        last = t;
        // A clock that went backwards, such as a new race restarting ticks, yields 0 and resets
        // the cursor; large gaps are capped at max (default 4) so a stall cannot force a burst of
        // catch-up ticks.
        return n < 0 ? 0 : Math.Min(n, max);
    }
}
