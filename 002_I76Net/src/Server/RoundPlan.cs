namespace I76.Server;

/// <summary>The arenas rounds are played on, as they are named on the command line.</summary>
public static class RoundPlan
{
    /// <summary>An arena or mission as the install finds it: its file name without the folder, so
    /// "miss16/m05.cbt" names m05.cbt; an extension, when given, stays and tells the game's kind.</summary>
    public static string Normalize(string name) => Path.GetFileName(name.Trim().Replace('\\', '/'));

    /// <summary>"a,b,c": the rounds in order, each normalized; blank entries are dropped.</summary>
    public static IReadOnlyList<string> ParseRotation(string list) =>
        [.. list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Normalize).Where(a => a.Length > 0)];
}
