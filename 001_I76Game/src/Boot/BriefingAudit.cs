namespace I76.Game.Boot;

/// <summary>Whether this process prints the briefing audit (I76_AUDIT=1).</summary>
public static class BriefingAudit
{
    public static bool ForProcess() => System.Environment.GetEnvironmentVariable("I76_AUDIT") == "1";
}

/// <summary>I76_DEBUG_RETURN=N: a playtest presses F5 by itself after N frames, back to the editor
/// (0, the default, never).</summary>
public static class DebugReturn
{
    public static int Requested { get; } =
        int.TryParse(System.Environment.GetEnvironmentVariable("I76_DEBUG_RETURN"), out int n) && n > 0 ? n : 0;
}
