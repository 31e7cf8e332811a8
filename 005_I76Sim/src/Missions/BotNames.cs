namespace I76.Sim.Missions;

/// <summary>
/// A player is a bot exactly when its name carries the bot suffix, <c>name (bot)</c>.
/// </summary>
public static class BotNames
{
    public const string Suffix = " (bot)";

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Name (Bot)" is not a bot.
    /// </summary>
    public static bool IsBot(string name) => name.EndsWith(Suffix, StringComparison.Ordinal);
}
