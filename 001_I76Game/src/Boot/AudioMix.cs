using System;

namespace I76.Game.Boot;

/// <summary>The four-bus audio setup: the bus names, the master ceiling, and which sounds go to the
/// driver's cue bus.</summary>
public static class AudioMix
{
    public const string Master = "Master";
    public const string Music = "Music";
    public const string Sfx = "SFX";
    public const string Voice = "Voice";
    public const string Cues = "Cues";

    public const float CeilingDb = -1f;          // the master ceiling

    /// <summary>
    /// Every bus hangs directly off Master; there is no nesting.
    /// </summary>
    public static readonly (string Bus, string Parent)[] Buses =
    {
        (Music, Master), (Sfx, Master), (Voice, Master), (Cues, Master),
    };

    /// <summary>The driver's own cue sounds, a fixed list rather than a prefix; they go to Cues.</summary>
    public static bool IsDriverCue(string sound) => System.IO.Path.GetFileNameWithoutExtension(sound)
        .ToLowerInvariant() is "clockon" or "cammo" or "msllock1" or "msllock2" or "msllock3"
        or "cradar" or "cgrowl";

    /// <summary>
    /// Anything not on the cue list goes to SFX, never to Music or Voice.
    /// </summary>
    public static string BusFor(string sound) => IsDriverCue(sound) ? Cues : Sfx;
}
