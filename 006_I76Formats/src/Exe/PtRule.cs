namespace I76.Formats.Exe;

/// <summary>One per-rule block inside a tactics-table entry: a prediction name, the prediction routine it
/// tests, the entry options it can switch to, and a <see cref="Weights"/> row for each of the five
/// weighting rows, one value per option.</summary>
public sealed record PtRule(string Name, uint Pred, int[] Options, int[][] Weights);
