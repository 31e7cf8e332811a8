namespace I76.Formats.Mission;

/// <summary>One of a map's files, kept whole so a save can be checked against the map it was written on.</summary>
public sealed record MapFile(string Name, string Path, long Size, byte[] Sha256);
