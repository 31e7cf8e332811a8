using System;

namespace I76.Game.Boot;

/// <summary>Pure: the slider→dB curve. Unit-testable without Godot.</summary>
public static class AudioLevels
{
    public static float EffectDb(int level)
    {
        // Levels below 1 map to -80 dB as silence.
        if (level < 1) return -80f;
        // Level 8 gives 0 dB; level 10 gives +1.29 dB; each halving of the level costs 4 dB.
        return 4f * MathF.Log2(level / 10f) - 4f * MathF.Log2(0.8f);
    }
}
