namespace I76.Formats.Vegetation;

/// <summary>
/// SplitMix64: one multiply-xorshift round per output, a deterministic stream from a seed.
/// Callers that want independent samples go through <see cref="VegHash.Mix"/> instead of
/// consecutive outputs.
/// </summary>
public struct VegRng
{
    private ulong _s;
    public VegRng(ulong seed) { _s = seed; }

    public ulong Next()
    {
        // The state advances by a fixed odd increment before mixing, so the stream never repeats
        // within 2^64 outputs and never sticks at zero.
        ulong z = _s += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>[0,1) on 24 bits — float's mantissa, so nothing is rounded.</summary>
    public float Float() => (Next() >> 40) * (1f / (1 << 24));

    /// <summary>
    /// Passing b below a is allowed and yields values in (b, a].
    /// </summary>
    public float Range(float a, float b) => a + (b - a) * Float();
    /// <summary>
    /// Uses the upper 31 bits before the modulo; n must be positive, since zero throws on the
    /// division and a negative n wraps to a huge unsigned divisor.
    /// </summary>
    public int Int(int n) => (int)((Next() >> 33) % (ulong)n);

    /// <summary>Three draws summed and rescaled to (-1,1): bell-shaped, but not a Gaussian.</summary>
    public float Bell() => (Float() + Float() + Float()) * (2f / 3f) - 1f;

    /// <summary>A child stream that does not disturb the parent — so what a later draw sees does
    /// not change because an earlier one threw a cell away.</summary>
    public readonly VegRng Fork(ulong key) => new(VegHash.Mix(_s, key));
}

public static class VegHash
{
    /// <summary>SplitMix64's finaliser over a pair — a stateless counter-based hash, so the
    /// same (seed, x, z, key) always answers the same without storing anything.</summary>
    public static ulong Mix(ulong a, ulong b)
    {
        // The offset added to b keeps a zero b from collapsing the mix to a multiple of a alone.
        ulong z = a * 0x9E3779B97F4A7C15UL ^ (b + 0x632BE59BD9B4E019UL);
        z = (z ^ (z >> 32)) * 0xD6E8FEB86659FD93UL;
        z = (z ^ (z >> 32)) * 0xD6E8FEB86659FD93UL;
        return z ^ (z >> 32);
    }

    /// <summary>
    /// Nested rather than symmetric, so Mix(a, b, c) and Mix(a, c, b) differ.
    /// </summary>
    public static ulong Mix(ulong a, ulong b, ulong c) => Mix(Mix(a, b), c);

    /// <summary>FNV-1a over the lowercased text — the type's identity, so a rule's placements
    /// do not change when its name's letter case does.</summary>
    public static ulong Of(string s)
    {
        ulong h = 0xCBF29CE484222325UL;
        // Each UTF-16 code unit is folded in whole, not per byte; an empty string returns the
        // offset basis unchanged.
        foreach (char c in s.ToLowerInvariant()) { h ^= c; h *= 0x100000001B3UL; }
        return h;
    }

    /// <summary>[0,1) at one cell — the density sample. <see cref="Mix"/>, not a sequence, so
    /// a query does not depend on which cells were tested before it.</summary>
    public static float Unit(int x, int z, ulong key)
        => (Mix(key, ((ulong)(uint)x << 32) | (uint)z) >> 40) * (1f / (1 << 24));
}
