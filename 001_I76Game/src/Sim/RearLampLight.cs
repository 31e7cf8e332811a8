namespace I76.Game.Sim;

/// <summary>The rear lamps' light as a pure mapping from the two states that light them.</summary>
/// <remarks>
/// The tail lamp's share fades out as the brake comes on, and the brake's share takes over. A fully
/// braking car gives <see cref="BrakeEnergy"/> and a running one <see cref="TailEnergy"/>. A braking car
/// therefore always lights the ground brighter than a running one. The result is scaled by daylight.
/// </remarks>
public static class RearLampLight
{
    /// <summary>A tail lamp alone.</summary>
    public const float TailEnergy = 0.06f;

    /// <summary>The energy at full brake, which takes over from <see cref="TailEnergy"/> as the brake comes on.</summary>
    public const float BrakeEnergy = 0.8f;

    /// <summary>The floor passed to the daylight scaling.</summary>
    public const float DayFloor = 0f;

    /// <summary>
    /// Brake 0 gives TailEnergy times tail; brake 1 gives BrakeEnergy whatever the tail; halfway
    /// gives half of each. The result is then scaled by Daylight.Scale.
    /// </summary>
    public static float Energy(float tail, float brake, float daylight) =>
        (TailEnergy * tail * (1 - brake) + BrakeEnergy * brake) * Daylight.Scale(daylight, DayFloor);
}
