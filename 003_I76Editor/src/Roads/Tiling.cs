using System;
using System.Collections.Generic;
using System.Linq;
using I76.Editor.Objects;

namespace I76.Editor.Roads;

/// <summary>The pieces StretchPieces.Tile settled on, their total length and how far that is off the target.</summary>
public sealed record Tiling(IReadOnlyList<CatalogueItem> Pieces, float Length, float Error)
{
    /// <summary>The pieces by name, with a count where one repeats.</summary>
    public string Describe() => string.Join(" + ", Pieces.GroupBy(p => p.Name)
        .Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} x {g.Key}"));
}
