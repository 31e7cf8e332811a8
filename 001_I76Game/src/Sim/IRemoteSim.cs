using I76.Sim.Session;

namespace I76.Game.Sim;

/// <summary>
/// What a networked world of either role needs from its sim — the same
/// surface on both sides.
/// </summary>
public interface IRemoteSim
{
    /// <summary>Real input if this world owns the car, empty if it watches.</summary>
    void SendInput(CarInput input);

    /// <summary>Advance one rendered frame; returns how far the body is ahead.</summary>
    float Advance(double delta, float tickAlpha);

    /// <summary>How much sim time one wall second produces.</summary>
    double ClockScale { get; }

    /// <summary>The sim's own tick count.</summary>
    int Tick { get; }

    /// <summary>Whether the sim is frozen; false unless an implementation says otherwise.</summary>
    bool Frozen => false;
}
