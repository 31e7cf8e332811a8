namespace I76.Formats.Exe;

/// <summary>One entry of a tactics table: a named behaviour the opponent can be in, the routines it runs
/// on tick, on entry and on match, its precondition routines, and the per-action transitions and rule
/// blocks that decide what it does next.</summary>
public sealed record PtEntry(int Id, string Name, uint Tick, uint Enter, uint OnMatch, uint[] Pre, (uint Action, int Next)[] Trans, PtRule[] Rules);
