using System;
using System.Globalization;
using Godot;

namespace I76.Game.Editor;

/// <summary>Small helpers the editor's panels and script hooks share.</summary>
public static class EditorUi
{
    /// <summary>The UI scale the editor was built at (set by <see cref="MapEditor"/> when it lays out its UI).</summary>
    public static float Scale { get; set; } = 1f;

    /// <summary>A script argument as a number, in the invariant culture (the script's decimal point is '.').</summary>
    public static float Num(this string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A toggle row: lit from <paramref name="get"/> now, and every press hands its new state to <paramref name="set"/>.</summary>
    public static Button Toggle(this Container box, string text, string tip, Func<bool> get, Action<bool> set)
    {
        Button b = null!;
        b = EditorStyle.Button(text, () => set(b.ButtonPressed), Scale, 17, toggle: true);
        b.TooltipText = tip;
        b.Alignment = HorizontalAlignment.Left;
        b.SetPressedNoSignal(get());
        box.AddChild(b);
        return b;
    }
}
