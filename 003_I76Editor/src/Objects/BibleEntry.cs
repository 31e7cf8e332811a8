namespace I76.Editor.Objects;

/// <summary>
/// One line of the asset bible's sheet: a model's name, what it is, the section it is listed in,
/// whether only the Gold and Nitro editions have it, and a note.
/// </summary>
public sealed record BibleEntry(string Name, string Description, string Section, bool GoldNitroOnly, string Note);
