using Godot;

namespace I76.Game.Boot;

/// <summary>The build's version, shown in the options page, the load screen and the settings page.</summary>
public static class BuildInfo
{
    /// <summary>The project's application/config/version, or "dev" when it is unset or blank.</summary>
    public static string Version => (string)ProjectSettings.GetSetting("application/config/version", "") is var v
        && !string.IsNullOrWhiteSpace(v) ? v : "dev";

    /// <summary>"I26 &lt;version&gt;  net 26" — one line, caller colour. The net number is the protocol:
    /// two machines on different protocols reject the join, so it must be readable.</summary>
    public static string Line => $"I26 {Version}  net 26";
}
