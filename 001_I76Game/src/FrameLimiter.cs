namespace I76.Game;

using System;
using Godot;
using I76.Game.Shell;
using I76.Sim.Views;

/// <summary>
/// Godot's <c>MaxFps</c> and vsync settings for the build, plus an optional pacing floor for
/// shot tools set from the environment.
/// </summary>
public static class FrameLimiter
{
    /// <summary>The lowest cap the build uses when vsync is on or a limit is set.</summary>
    public const int BuildFps = 240;

    /// <summary>From <c>I76_SHOT_MAX_FPS</c>; unset leaves no pacing.</summary>
    private static readonly int? ShotMaxFps = int.TryParse(System.Environment.GetEnvironmentVariable("I76_SHOT_MAX_FPS"), out int f) && f > 0 ? f : null;

    /// <summary>Start of the current frame's period; 0 until the first call.</summary>
    private static ulong _next;

    /// <summary>
    /// Called at the top of the frame: if a shot tool's floor is set, waits out the frame's
    /// remainder so every pass is paced the same. Returns at once without it.
    /// </summary>
    public static void Pace()
    {
        // Without I76_SHOT_MAX_FPS set to a positive integer, frames are not paced.
        if (ShotMaxFps is not { } fps)
            return;
        ulong now = Time.GetTicksUsec();
        // For example, 60 fps gives 16,666 µs per frame, the integer division dropping the
        // remainder.
        ulong period = 1_000_000UL / (ulong)fps;
        // More than four periods behind, the schedule restarts from now rather than letting frames
        // run unpaced to catch up.
        if (_next == 0 || now > _next + period * 4)
            _next = now; // first frame, or far behind: start the phase over
        else if (now < _next)
            OS.DelayUsec((int)(_next - now));
        // The next deadline advances from the schedule and not from now, so any early wake-up or
        // delay does not drift the phase.
        _next += period;
    }

    /// <summary>
    /// Start of a session: the cap is at least <see cref="BuildFps"/> unless both the limit and
    /// vsync are off; with vsync on the window gets mailbox vsync.
    /// </summary>
    public static void ForBuild(I76.Game.Shell.ShellSettings s)
    {
        int fps = FrameLimit.Fps(s.MaxFps);
        // With limit 0 and vsync off the cap stays off; otherwise, for example, a 60 fps limit is
        // raised to 240.
        Engine.MaxFps = fps == 0 && !s.VSync ? 0 : Math.Max(fps, BuildFps);
        if (s.VSync)
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Mailbox);
    }

    /// <summary>Pass the settings' frame limit and vsync to Godot as they stand.</summary>
    public static void Apply(Shell.ShellSettings s)
    {
        Engine.MaxFps = FrameLimit.Fps(s.MaxFps);
        DisplayServer.WindowSetVsyncMode(s.VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
    }
}
