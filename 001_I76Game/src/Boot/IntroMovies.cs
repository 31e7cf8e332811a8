namespace I76.Game.Boot;

/// <summary>
/// The shell's boot-time movie policy.
/// </summary>
public static class IntroMovies
{
    /// <summary>The intro movies, in playing order.</summary>
    public static readonly string[] Original = ["introf01.smk", "credf01.smk"];

    /// <summary>The movies to play at startup: <paramref name="only"/> alone when given,
    /// none when the menu was already shown or movies are skipped, else <see cref="Original"/>.</summary>
    public static string[] Startup(
        string only, bool menuShown, bool skipMovies, bool skipIntro) => only != null
        ? [only]
        : menuShown || skipMovies || skipIntro
            ? [] : Original;
}
