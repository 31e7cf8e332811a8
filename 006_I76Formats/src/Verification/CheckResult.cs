namespace I76.Formats.Verification;

/// <summary>Outcome of one verification check, identified by <see cref="Section"/> + <see cref="Name"/> and carrying a human-readable <see cref="Detail"/>.</summary>
public sealed record CheckResult(string Section, string Name, bool Ok, string Detail);
