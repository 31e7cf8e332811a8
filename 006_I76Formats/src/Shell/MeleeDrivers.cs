namespace I76.Formats.Shell;

/// <summary>The names the computer's drivers go by in a melee, handed out in order.</summary>
public static class MeleeDrivers
{
    /// <summary>Seven: one for each opponent a melee can have.</summary>
    public static readonly string[] Names = ["Dusty", "Buck", "Raven", "Hoss", "Lobo", "Sparky", "Vic"];

    /// <summary>The name of the i-th bot: a pool name, marked as a bot's.</summary>
    public static string Bot(int i) => Names[i % Names.Length] + " (bot)";

    /// <summary>The pool name a computer-driven car's entity goes by, or null when it has none.</summary>
    public static string? ForFillEntity(string entityName) =>
        Array.Find(Names, n => n.Equals(entityName, StringComparison.OrdinalIgnoreCase));
}
