using I76.Formats;
using I76.Formats.Bwd2;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary><c>Vehicles.cs</c> — a diagnosable car part with its health, state, severity and repair cost.</summary>
public sealed class PartNode(PartDef part, int health, PartState state, int slot = -1)
{
    public PartDef Part { get; set; } = part;
    public int Health { get; set; } = health;
    public PartState State { get; set; } = state;
    public int Slot { get; set; } = slot;
    /// <summary>
    /// Starts as the state given at construction, so it can be compared with later changes to
    /// State.
    /// </summary>
    public PartState Saved { get; set; } = state;
    /// <summary>
    /// Severity is derived from current health against the part's maximum HP.
    /// </summary>
    public int Severity => PartsDatabase.Severity(Health, Part.MaxHp);
    /// <summary>
    /// The part type is clamped to 0..14 so that any type indexes the 15-entry cost table. For
    /// example, a per-type cost of 5 at severity 3 gives 15.
    /// </summary>
    public int RepairCost => PartsDatabase.RepairCost[Math.Clamp(Part.Type, 0, 14)] * Severity;
    public bool Exact { get; set; }
}

/// <summary>One car slot row: part type, label, hardpoint, mount style and facing.</summary>
public sealed record CarSlot(int Type, string Label, int Hardpoint = -1, int MountStyle = 0, int Facing = 0);
