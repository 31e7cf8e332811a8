using System.Runtime.CompilerServices;

namespace I76.Tests.Game;

static class TestSettings
{
    /// <summary>The game's exit watchdog ends the process 15 s after a quit; in the test host it stays off.</summary>
    [ModuleInitializer]
    internal static void NoExitWatchdog() => System.Environment.SetEnvironmentVariable("I76_EXIT_WATCHDOG", "0");
}
