using System.Runtime.CompilerServices;

namespace I76.Tests.Game;

static class TestSettings
{
    /// <summary>The game's exit watchdog ends the process 15 s after a quit; in the test host it stays off.</summary>
    [ModuleInitializer]
    internal static void NoExitWatchdog() => System.Environment.SetEnvironmentVariable("I76_EXIT_WATCHDOG", "0");

    /// <summary>The multiplayer menu's LAN search broadcasts; here it stays on this machine.</summary>
    [ModuleInitializer]
    internal static void LanOnThisMachine() => System.Environment.SetEnvironmentVariable("I76_LAN_BROADCAST", "127.0.0.1");

    /// <summary>No update check: it would ask GitHub.</summary>
    [ModuleInitializer]
    internal static void NoUpdateCheck() => System.Environment.SetEnvironmentVariable("I76_UPDATE_VERSION", "dev");
}
