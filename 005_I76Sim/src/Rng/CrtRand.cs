using System;
using System.Collections.Generic;

namespace I76.Sim.Rng;

/// <summary>
/// Microsoft's C runtime's rand()/srand(): a linear congruential
/// generator mod 2^32 (seed = seed*214013 + 2531011,
/// result = (seed >> 16) &amp; 0x7FFF), and a tape of recorded results in
/// place of the generator, which is how the world is replayed.
/// </summary>
public sealed class CrtRand
{
    public const int RandMax = 0x7FFF;

    public uint Seed { get; set; }

    private readonly Queue<int>? _oracle;

    public CrtRand(uint seed = 1) { Seed = seed; }

    private CrtRand(IEnumerable<int> oracle) { _oracle = new Queue<int>(oracle); }

    public static CrtRand Oracle(IEnumerable<int> values) => new(values);

    public bool IsOracle => _oracle != null;

    public void SRand(uint seed) => Seed = seed;

    public int Next()
    {
        if (_oracle != null)
        {
            // A replay that asks for more numbers than were recorded has gone off its course, so
            // it fails rather than making up values.
            if (_oracle.Count == 0) throw new InvalidOperationException("rand oracle exhausted");
            return _oracle.Dequeue();
        }

        // The arithmetic wraps mod 2^32. With seed 1, the seed becomes 214013 + 2531011 = 2745024,
        // and 2745024 >> 16 gives 41, the first result.
        Seed = unchecked(Seed * 214013u + 2531011u);
        return (int)((Seed >>> 16) & RandMax);
    }
}

/// <summary>The game seeds from the time, in seconds, like its clock.</summary>
public static class RandSeed
{
    /// <summary>
    /// The seconds are truncated to 32 bits, so times past 2106 wrap around.
    /// </summary>
    public static uint FromClock(Func<DateTimeOffset>? clock = null)
        => (uint)(clock ?? (() => DateTimeOffset.UtcNow))().ToUnixTimeSeconds();

    /// <summary>The seed a run starts from — a fixed one if it was given one, the clock if not.</summary>
    public static uint Pick(uint? fixedSeed, Func<DateTimeOffset>? clock = null)
        => fixedSeed ?? FromClock(clock);
}
