using System;
using Godot;

namespace I76.Game.Shell;

/// <summary>The pad's focus drawn over the shell: a frame round the focused rectangle, placed as
/// the letterboxed 640x480 picture is.</summary>
public partial class PadFocusLayer : Control
{
    public required Shell Shell { get; init; }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta) => QueueRedraw();

    public override void _Draw()
    {
        if (Shell.PadFocus is not { } r) return;
        var size = GetViewportRect().Size;
        float scale = Math.Min(size.X / 640f, size.Y / 480f);
        var offset = (size - new Vector2(640, 480) * scale) / 2;
        DrawRect(new Rect2(offset + new Vector2(r.X - 2, r.Y - 2) * scale, new Vector2(r.W + 4, r.H + 4) * scale),
            new Color(1f, 0.8f, 0.3f), false, 2f);
    }
}
