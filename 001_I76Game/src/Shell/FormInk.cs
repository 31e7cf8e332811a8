using Godot;
using System;
using System.Collections.Generic;

namespace I76.Game.Shell;

/// <summary>The paints the form's shapes are filled with.</summary>
public enum Paint { Ink, Strip, Shadow, Orange }

/// <summary>
/// The menu tones: a flat colour per paint, plus a table of dithered tones
/// that each cell of a filled rectangle picks from.
/// </summary>
public static class FormInk
{
    public static readonly Color Ink    = Color.Color8(57, 49, 24);     // frame border, face letters
    public static readonly Color Strip  = Color.Color8(218, 189, 140);  // plate: cream
    public static readonly Color Shadow = Color.Color8(167, 135, 102);  // dropshadow: brown, dithered 55/45
    public static readonly Color Orange = Color.Color8(237, 158, 72);   // button face

    // Each cell picks one tone of its rule, so each rule's odds sum to 100.
    private static readonly (Color c, int pct)[] StripTones =
        { (Color.Color8(222, 189, 140), 45), (Color.Color8(214, 186, 129), 20), (Color.Color8(207, 185, 146), 20), (Color.Color8(225, 198, 148), 15) };
    private static readonly (Color c, int pct)[] ShadowTones =
        { (Color.Color8(165, 128, 99), 55), (Color.Color8(170, 144, 106), 45) };
    private static readonly (Color c, int pct)[] OrangeTones =
        { (Color.Color8(237, 156, 74), 60), (Color.Color8(247, 165, 74), 13), (Color.Color8(237, 158, 55), 10), (Color.Color8(239, 165, 74), 10), (Color.Color8(222, 165, 66), 7) };

    public static Color Of(Paint p) => p switch
    {
        Paint.Strip  => Strip,
        Paint.Shadow => Shadow,
        Paint.Orange => Orange,
        _            => Ink,
    };

    /// <summary>
    /// One cell's tone. An (x,y) xor-multiply hash rolls 0..99, and the roll
    /// walks the paint's tone table by its odds. Ink has no table and stays flat.
    /// </summary>
    public static Color ToneAt(Paint p, int x, int y)
    {
        (Color c, int pct)[]? tones = p switch
        {
            Paint.Strip  => StripTones,
            Paint.Shadow => ShadowTones,
            Paint.Orange => OrangeTones,
            _            => null,
        };
        // Ink has no dither table, so every Ink cell returns the flat Ink colour.
        if (tones == null) return Ink;
        // Integer multiplies wrap unchecked, so large x or y overflow into a mixed signed value
        // rather than throwing; the cast to uint later keeps the roll non-negative.
        int h32 = x * 73856093 ^ y * 19349663;
        var h = ((h32 ^ (int)((uint)h32 >> 13)) * 1540483477);
        var roll = (int)((uint)(h ^ ((int)((uint)h >> 15))) % 100u);
        foreach (var (c, pct) in tones)
        {
            // Walking the odds: for Shadow a roll of 70 fails 55, drops to 15, then lands in the
            // 45 slot.
            if (roll < pct) return c;
            roll -= pct;
        }
        // Reached only if a table's odds sum under 100; then the first tone wins.
        return tones[0].c;
    }

    /// <summary>
    /// Keyed by array identity, not contents: two equal palettes in different arrays get separate
    /// memos, and a palette edited in place keeps its old answers.
    /// </summary>
    private static readonly Dictionary<byte[], Dictionary<int, byte>> Near = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The palette index whose colour has the smallest RGB sum of squared
    /// differences, lowest index on a tie. Results are memoised per palette.
    /// </summary>
    public static byte Nearest(byte[] pal, float r, float g, float b)
    {
        if (!Near.TryGetValue(pal, out var memo)) Near[pal] = memo = new();
        // Inputs are rounded and clamped to 0..255 so blended floats like 140.4 share one memo
        // key.
        int R = Math.Clamp((int)MathF.Round(r), 0, 255), G = Math.Clamp((int)MathF.Round(g), 0, 255), B = Math.Clamp((int)MathF.Round(b), 0, 255);
        var key = (R << 16) | (G << 8) | B;
        if (memo.TryGetValue(key, out var hit)) return hit;
        int best = 0, bestE = int.MaxValue;
        // Assumes a full 768-byte RGB palette; a shorter array throws.
        for (int i = 0; i < 256; i++)
        {
            int dr = pal[i * 3] - R, dg = pal[i * 3 + 1] - G, db = pal[i * 3 + 2] - B;
            int e = dr * dr + dg * dg + db * db;
            // Strict less-than keeps the lowest index when two entries tie.
            if (e < bestE) { bestE = e; best = i; }
        }
        return memo[key] = (byte)best;
    }
}
