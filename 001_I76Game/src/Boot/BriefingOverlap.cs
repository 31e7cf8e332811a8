/*
 * Decides whether the briefing plays over its movie, from seven inputs, keeping no state.
 */
namespace I76.Game.Boot;

/// <summary>Whether the briefing plays over its movie.</summary>
public static class BriefingOverlap
{
    /// <summary>
    /// True only when all conditions hold; a null or empty briefing, or any of skip, network,
    /// editor or retry, gives false.
    /// </summary>
    public static bool Plan(bool setting, string briefing, bool movieFound, bool skipMovies, bool network,
        bool editor, bool retry) =>
        setting && !string.IsNullOrEmpty(briefing) && movieFound && !skipMovies && !network && !editor && !retry;
}
