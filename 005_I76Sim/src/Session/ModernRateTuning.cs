namespace I76.Sim.Session;

/// <summary>
/// Driving and braking axis scales per simulation rate, with the yaw response and stick break
/// derived from the rate's tick length.
/// </summary>
public sealed record ModernRateTuning(int Rate, float DriveScale, float BrakeScale)
{
    public static readonly ModernRateTuning[] Table =
    {
        new(20, 0.968f, 0.805f), new(24, 0.963f, 0.811f), new(25, 0.962f, 0.813f),
        new(28, 0.957f, 0.817f), new(30, 0.954f, 0.821f), new(40, 0.939f, 0.838f),
        new(60, 0.900f, 0.877f),
    };

    /// <summary>
    /// Half a tick less about 1/240 s, never below 0.004; at 30 Hz (tick 1/30) this gives about
    /// 0.0125.
    /// </summary>
    public static float YawResponseFor(float tick) => MathF.Max(tick / 2f - 0.004166667f, 0.004f);
    /// <summary>
    /// Inverse of the tick, so at 20 Hz it is 10 and at 60 Hz it is 30.
    /// </summary>
    public static float StickBreakFor(float tick) => 0.5f / tick;
    public static ModernRateTuning For(SimRate rate)
        => Table.FirstOrDefault(r => r.Rate == rate.Label) ?? For(SimRate.Default);

    /// <summary>Tick length in seconds of this row's rate.</summary>
    public float Tick => SimRate.FromLabel(Rate).TickSeconds;
    public float YawResponse => YawResponseFor(Tick);
    public float StickBreak => StickBreakFor(Tick);
}
