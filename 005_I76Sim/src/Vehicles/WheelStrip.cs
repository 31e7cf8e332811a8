namespace I76.Sim.Vehicles;

/// <summary>
/// The animated wheel texture: twelve frames in each of three rows (a
/// stationary car, past 10 mph, past 25 mph). The wheel steps one frame per
/// period on the game clock while the car moves, and a reversing car runs the
/// frames backwards.
/// </summary>
public sealed class WheelStrip
{
    /// <summary>The interval between frames (on the game clock).</summary>
    public const float Period = 0.05f;

    /// <summary>Frames to each row (the strip is rows by frames).</summary>
    public const int Count = 12;

    /// <summary>A wheel that counts as stationary.</summary>
    public const float Still = 0.044704f;

    /// <summary>10 mph: the middle row.</summary>
    public const float Mid = 4.4704f;

    /// <summary>25 mph: the fast row.</summary>
    public const float Fast = 11.176f;

    private float _next;

    /// <summary>Begins a wheel's animation at the stationary row, its next frame due a step from now.</summary>
    public WheelStrip(float now) => _next = now + Period;

    /// <summary>The frame within the row that this wheel shows.</summary>
    public int Frame { get; private set; }

    /// <summary>The row, 0 the stationary, 1 past 10 mph, 2 past 25.</summary>
    public int Row { get; private set; }

    /// <summary>Whether this wheel is going forward; a backing car reads the strips backwards.</summary>
    public bool Forward { get; private set; } = true;

    /// <summary>The index along the packed sheet: the row's frame.</summary>
    public int Index => Row * Count + Frame;

    /// <summary>The frame index shown, this tick's.</summary>
    public int Shown { get; private set; }

    /// <summary>
    /// Advances the wheel for this tick's speed: picks the row by speed; a
    /// stationary wheel holds its frame; a moving one steps a frame each period,
    /// backwards when reversing. Returns the frame index shown.
    /// </summary>
    public int Tick(float now, float speed)
    {
        // A speed of exactly zero counts as forward, so a car at rest never runs the strip
        // backwards.
        Forward = speed >= 0;
        float a = MathF.Abs(speed);
        // At or below this speed the row drops to 0 and the frame is held, not advanced; the frame
        // clock is not moved either.
        if (a <= Still)
        {
            Row = 0;
            return Shown = Index;
        }

        // Any speed above Still and up to Mid uses row 0, the same row as a stationary wheel, but
        // the frames still step.
        Row = a > Fast ? 2 : a > Mid ? 1 : 0;
        // The frame changes only once _next has passed, so the strip moves at one frame per Period
        // whatever the tick rate.
        if (now <= _next)
        {
            return Shown;
        }

        // This adds one Period per tick rather than jumping to now. After a long stall the wheel
        // catches up one frame per tick.
        _next += Period;
        // Frames wrap at both ends. Forward from 11 goes to 0, and backward from 0 goes to 11.
        Frame = Forward ? (Frame < Count - 1 ? Frame + 1 : 0) : (Frame == 0 ? Count : Frame) - 1;
        return Shown = Index;
    }
}
