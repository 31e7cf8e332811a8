namespace I76.Editor;

/// <summary>One ground, sky, horizon or palette the look panel offers.</summary>
/// <param name="Name">The file the map's world chunk names.</param>
/// <param name="Tip">The row's tooltip.</param>
/// <param name="Maps">The stock maps that use it.</param>
/// <param name="Panels">A horizon's panel files, in order; null for the others.</param>
/// <param name="Same">Every horizon file listing the same panels; null for the others.</param>
/// <param name="Palettes">The palettes it is used under, the most used first; null for a 16-bit look.</param>
public sealed record LookChoice(string Name, string Tip, IReadOnlyList<string> Maps,
    string[]? Panels, IReadOnlyList<string>? Same, IReadOnlyList<string>? Palettes);
