namespace I76.Formats.Input;

/// <summary>
/// Autorepeat for one held command: after <see cref="Begin"/> the first repeat comes after
/// <see cref="Delay"/> seconds, then one every <see cref="Interval"/> while the same command stays
/// held. Releasing it or producing a different command ends the run.
/// </summary>
public sealed class HoldRepeat
{
    private int _id = -1;
    private double _at;

    /// <summary>The held command's code, -1 when idle.</summary>
    public int Id => _id;

    /// <summary>Seconds before the first repeat.</summary>
    public const double Delay = 0.35;

    /// <summary>Seconds between repeats after the first.</summary>
    public const double Interval = 0.1;
    public void Begin(int id) { _id = id; _at = Delay; }
    public void Stop() => _id = -1;

    /// <summary>
    /// Called every frame: <paramref name="held"/> = the input is down right now,
    /// <paramref name="hit"/> = the command it produced this frame. Returns the number of repeats
    /// due this frame.
    /// </summary>
    public int Update(bool held, int hit, double dt)
    {
        if (_id < 0) return 0;
        // Releasing the input or getting a different command ends the run; a new Begin is needed
        // before repeats resume.
        if (!held || hit != _id)
        {
            _id = -1;
            return 0;
        }

        int fired = 0;
        _at -= dt;
        // Each expiry re-arms the timer by one interval.
        while (_at <= 0) { fired++; _at += Interval; }
        return fired;
    }
}
