namespace I76.Game;

using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Game.Ui;

/// <summary>
/// The pad's rumble motors for the current frame; the priorities between the sources are the
/// <see cref="RumbleMix"/>'s and the pacing is <see cref="ThrottledRumble"/>'s. The force reaches
/// every connected joypad.
///
/// A rumble call can stall the game on some pads. So every rumble call that went to a pad feeds
/// a <see cref="RumbleStallGuard"/>: a frame that takes far longer than its own work explains,
/// right after one of ours and with force feedback in play, is attributed to it, and once more
/// within a window rumble goes off for the session.
/// </summary>
public sealed class GodotRumble : IRumbleSink
{
    public static bool Tripped => Guard.Tripped;

    /// <summary>When the last call went to the pad, raw stopwatch timestamp.</summary>
    public static long LastCall { get; private set; }

    private static readonly RumbleStallGuard Guard = new();
    private static readonly bool Log = System.Environment.GetEnvironmentVariable("I76_RUMBLE_LOG") == "1";

    public void Rumble(float weak, float strong)
    {
        // Once tripped, the overlay still sees zero force, but no call reaches a pad for the rest
        // of the session unless the guard is reset.
        if (Tripped)
        {
            DevSignals.Pad(0f, 0f);
            return;
        }
        DevSignals.Pad(weak, strong);
        using var _ = Hitch.Time(Hitch.Phase.Rumble);
        bool toPad = false;
        // Only joypads Godot recognises get vibration; Stop below reaches every connected joypad,
        // known or not.
        foreach (int dev in Godot.Input.GetConnectedJoypads().Where(Godot.Input.IsJoyKnown))
        {
            // The 0.75 s duration means a pad left without a further call stops by itself.
            Godot.Input.StartJoyVibration(dev, weak, strong, 0.75f);
            toPad = true;
        }
        Sent(toPad, $"{weak:0.000} {strong:0.000}");
    }

    public void Stop()
    {
        DevSignals.Pad(0f, 0f);
        if (Tripped)
            return;
        using var _ = Hitch.Time(Hitch.Phase.Rumble);
        bool toPad = false;
        foreach (int dev in Godot.Input.GetConnectedJoypads())
        {
            Godot.Input.StopJoyVibration(dev);
            toPad = true;
        }
        Sent(toPad, "stop");
    }

    /// <summary>Records a call that went to a pad (or while the overlay watches) for the guard, and logs it if asked.</summary>
    private static void Sent(bool toPad, string what)
    {
        // A call that reached no pad is not recorded, so a stall after it cannot be blamed on
        // rumble, unless the overlay is watching.
        if (!toPad && !DevSignals.Watching)
            return;
        // Raw stopwatch ticks, compared in FrameEnded against the frame's start timestamp, which
        // is in the same units.
        LastCall = System.Diagnostics.Stopwatch.GetTimestamp();
        if (Log)
            GD.Print($"rumble: {what} (frame {Engine.GetProcessFrames()})");
    }

    /// <summary>Immediate stop for teardown: the pad shouldn't buzz while the game returns to the menu.</summary>
    public static void StopNow()
    {
        DevSignals.Pad(0f, 0f);
        if (Tripped)
            return;
        foreach (int dev in Godot.Input.GetConnectedJoypads())
            Godot.Input.StopJoyVibration(dev);
    }

    /// <summary>The options screen turned the setting on again.</summary>
    public static void ResetGuard()
    {
        // Without a trip there is nothing to undo, and no message is printed.
        if (!Tripped)
            return;
        Guard.Reset();
        GD.Print("force feedback: rumble is on again (the setting was changed)");
    }

    /// <summary>
    /// Called once per rendered frame with the frame's length (ms), the stopwatch timestamp the
    /// frame started at, and how much of it the frame's own work explains (ms).
    /// </summary>
    public static void FrameEnded(double ms, long since, double explainedMs)
    {
        // The in-play state is remembered on every call, even for short or tripped frames, so the
        // next long frame sees the state at its start.
        bool inPlay = ForceFeedback.InPlay;
        bool wasInPlay = _inPlayBefore;
        _inPlayBefore = inPlay;
        // Frames under 1500 ms are never judged by the guard.
        if (Tripped || ms < 1500)
            return;
        // Seconds as a double, for example a stopwatch at 30,000,000 ticks with a 10,000,000 Hz
        // frequency gives 3.0 s.
        double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        // Only counts when force feedback was in play on both sides of the frame.
        switch (Guard.Frame(now, ms, explainedMs, sentSince: LastCall != 0 && LastCall >= since, inPlay: inPlay && wasInPlay))
        {
            case RumbleStallGuard.Verdict.Warned:
                GD.Print($"force feedback: the game stalled {ms:0} ms ({explainedMs:0} ms of it the game's own work) just after a rumble was sent to the pad; once more within {10d:0} s switches rumble off for this session");
                break;
            case RumbleStallGuard.Verdict.Tripped:
                GD.Print($"force feedback: the game stalled {ms:0} ms again just after a rumble was sent to the pad; rumble is off for this session (some Bluetooth pads block on it; Play Options > Force Feedback or Rumble switches it back on)");
                break;
        }
    }

    private static bool _inPlayBefore;
}
