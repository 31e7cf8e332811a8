namespace I76.Formats.Mission;

/// <summary>A playable map: a mission .m stem, a display title ("" when only the stem is known) and a
/// group header.</summary>
public sealed record MapListing(string Stem, string Title, string Group)
{
    /// <summary>
    /// The stem alone in upper case is shown when there is no title or when the title only repeats
    /// the stem; otherwise the label is "Title (STEM)".
    /// </summary>
    public string Label => Title.Length == 0 || Title.Equals(Stem, StringComparison.OrdinalIgnoreCase)
        ? Stem.ToUpperInvariant()
        : Title + " (" + Stem.ToUpperInvariant() + ")";
}
