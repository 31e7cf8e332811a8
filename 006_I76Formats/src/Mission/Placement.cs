using System;

namespace I76.Formats.Mission;

/// <summary>
/// A placed object of a level together with its definition, its line and its link.
/// </summary>
public sealed record Placement(
    PlacedObject Object,
    string? Definition,
    bool OnLine = false,
    int Line = -1,
    int Link = -1)
{
    /// <summary>
    /// The object class numbers the game accepts: 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 80, 82 and 83.
    /// </summary>
    public static bool Accepted(uint classId) => classId is 1 or 2 or 3 or 4 or 7 or 8 or 9 or 10 or 11 or 12 or 80 or 82 or 83;

    /// <summary>
    /// A placement with a definition whose object type the game does not accept. Keywords are never refused.
    /// </summary>
    public bool Refused => Definition is not null && !Object.IsKeyword && !Accepted(Object.ObjectType);
}
