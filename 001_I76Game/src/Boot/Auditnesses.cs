namespace I76.Game.Boot;

/// <summary>Whether this process prints the briefing audit (I76_AUDIT=1).</summary>
public static class Auditnesses
{
    public static bool ForProcess() => System.Environment.GetEnvironmentVariable("I76_AUDIT") == "1";
}
