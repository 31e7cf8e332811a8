using System;
using Godot;

namespace I76.Game.Ui;

/// <summary>The target's health bar's thresholds and size.</summary>
/// <remarks>Percent is <c>clamp(health*100, 0.1, 100)</c>; the bar's width is
/// <c>round(30*sqrt(percent/100))</c> units.</remarks>
public static class TargetHealthBar
{
    /// <summary>
    /// The floor of 0.1 keeps a live target's bar above zero; health 0.5 gives 50.
    /// </summary>
    public static float Percent(float health) => Math.Clamp(health * 100, 0.1f, 100);

    /// <summary>0 red, 1 yellow, 2 green, 3 full at 100 exactly.</summary>
    public static int Band(float percent) => percent switch { 100f => 3, <= 100f / 3f => 0, <= 100f * 2f / 3f => 1, _ => 2 };

    /// <summary>The bar's width in units: 30 at 100%, round(30*sqrt(p/100)).</summary>
    public static int Width(float percent) => (int)(30 * Math.Sqrt(percent * 0.01) + 0.5);

    /// <summary>The plate and the bar centred on <paramref name="x"/>, their top 5 units above
    /// <paramref name="boxTop"/>, the bar inset one unit into the plate.</summary>
    public static (Rect2 plate, Rect2 bar) Rects(float percent, float x, float boxTop, float scale)
    {
        int w = Width(percent);
        // w >> 1 halves the width rounding down, so with an odd width the left half is the shorter
        // one.
        float left = x - (w >> 1) * scale, top = boxTop - 5 * scale;
        // A width of 1 or less gives an empty plate, which callers skip through HasArea.
        var plate = w - 1 > 0 ? new Rect2(left, top, (w - 1) * scale, 4 * scale) : new Rect2(left, top, 0, 0);
        var bar = w - 2 > 0 ? new Rect2(left + scale, top + scale, (w - 2) * scale, 3 * scale) : new Rect2(left + scale, top + scale, 0, 0);
        return (plate, bar);
    }
}
