/*
 * Draws colored swatch rectangles laid out on a 640×480 screen, scaled and centered to fit the
 * control. Set swaps the list and visibility, and queues a redraw.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// The widget swatches for the Garage's paint tabs, drawn over the car.
/// </summary>
internal sealed partial class SwatchLayer : Control
{
    private List<(Rect2I Rect, Color Color)> _items = new();

    public SwatchLayer()
    {
        // Ignoring the mouse lets clicks pass through to controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public void Set(List<(Rect2I Rect, Color Color)> items, bool visible)
    {
        Visible = visible;
        _items = items;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // A uniform scale letterboxes the layout: at 1280×720, s = min(2, 1.5) = 1.5 and the
        // origin is (160, 0).
        float s = MathF.Min(Size.X / 640f, Size.Y / 480f);
        var origin = new Vector2((Size.X - 640f * s) / 2, (Size.Y - 480f * s) / 2);
        foreach ((Rect2I rect, Color color) in _items)
        {
            var r = new Rect2(origin + new Vector2(rect.Position.X, rect.Position.Y) * s,
                new Vector2(rect.Size.X, rect.Size.Y) * s);
            DrawRect(r, color);
            DrawRect(r, new Color(0.29f, 0.22f, 0.13f), false, MathF.Max(1f, s));
        }
    }
}
