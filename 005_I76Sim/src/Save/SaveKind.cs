namespace I76.Sim.Save;

/// <summary>How a field stands in a snapshot (<see cref="SaveAudit"/>).</summary>
public enum SaveKind
{
    /// <summary>Written and read by the snapshot.</summary>
    Saved,
    /// <summary>Set again by the mission build or the host, the same for the rebuilt mission.</summary>
    Structural,
    /// <summary>Recomputed from saved fields on restore.</summary>
    Derived,
    /// <summary>Output of one tick, cleared at the next.</summary>
    Transient,
}
