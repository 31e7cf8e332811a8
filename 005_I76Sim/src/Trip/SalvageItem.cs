namespace I76.Sim.Trip;

/// <summary>One line of the Inventory section.</summary>
public sealed record SalvageItem(string Name, int Health, bool RandomCondition);
