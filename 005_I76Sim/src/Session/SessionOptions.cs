namespace I76.Sim.Session;

/// <summary>
/// Session knobs. The single-player default turns on debug hooks and the modern physics;
/// the network profile turns both off.
/// </summary>
public sealed record SessionOptions
{
    /// <summary>
    /// Single-player default: an object built with new() has debug hooks and modern physics turned
    /// on.
    /// </summary>
    public SessionOptions() { DebugHooks = true; ModernPhysics = true; }
    /// <summary>Per-tick instrument shadow, on-screen dashboard and drift diagnostics.</summary>
    public bool DebugHooks { get; init; }
    /// <summary>Whether the modern physics path is used.</summary>
    public bool ModernPhysics { get; init; }
    /// <summary>Policy for far-away vehicles.</summary>
    public FarPolicy Far { get; init; }
    public static SessionOptions SinglePlayer { get; } = new();

    /// <summary>
    /// Network play turns off debug hooks and modern physics and uses the Humans far-vehicle
    /// policy.
    /// </summary>
    public static SessionOptions Network { get; } = new()
    {
        DebugHooks = false, ModernPhysics = false, Far = FarPolicy.Humans,
    };
}
