namespace I76.Net.Hud;

/// <summary>
/// The scoreboard is down while Tab is down by default, and a little longer:
/// a tap <i>locks</i> it down until any key (or another tap) closes it.
/// I76MP.EXE does exactly this - its Tab handler asks whether the key came up
/// within 300ms, and if so sets scorepin so the board stays up and the steering
/// wheel is freed for notepad. Being able to read a farmed leaderboard while
/// driving is the point; <i>always</i> costing you control of the car is not.
/// </summary>
public sealed class BoardLock
{
    /// <summary>EXE's threshold, from the same handler (FUN_0042e430 passes
    /// 0x12c ms).</summary>
    public const double Tap = 0.3;

    private bool _down, _wasLocked;
    private double _downAt;

    public bool Locked { get; private set; }

    /// <summary>Feed the held state every tick; the answer is whether the board
    /// is up. <paramref name="t"/> is the frame clock.</summary>
    public bool Update(bool held, double t)
    {
        // Each press remembers whether the board was already locked and then unlocks it, so a
        // release can tell an opening tap from a closing one.
        if (held && !_down) { _down = true; _downAt = t; _wasLocked = Locked; Locked = false; }
        else if (!held && _down)
        {
            _down = false;
            // A tap counts as "let go quickly" (EXE: Timer - Start <= 300ms).
            // On release a board that was already locked closes - the same tap
            // toggles it.
            if (!_wasLocked && t - _downAt <= Tap) Locked = true;
        }
        // The board shows while the key is held or while it is locked.
        return _down || Locked;
    }

    /// <summary>Anything else closing the board does so for real - a key, or
    /// opening the menu.</summary>
    public void Close() => Locked = false;
}
