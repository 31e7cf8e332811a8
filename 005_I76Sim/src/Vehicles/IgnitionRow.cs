namespace I76.Sim.Vehicles;

/// <summary>One row of <c>[Ignition Rules]</c>. <c>Sounds</c> gives the loop sample per
/// intensity tier and <c>Times</c> the tier widths.</summary>
public sealed record IgnitionRow(string[] Sounds, float[] Times)
{
    /// <summary>Tier selection: ratio &gt; 0.66
    /// → tier 0, else ratio &gt; 0.33 → tier 1, else tier 2.</summary>
    public int Pick(float ratio) => ratio > 0.66f ? 0 : (ratio > 0.33f ? 1 : 2);
}
