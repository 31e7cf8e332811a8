/*
 * Draws the mouse options panel over its parent, mapping a 640x480 shell coordinate space onto the
 * viewport and centring it. The panel is redrawn every frame. Each draw first sets the scale and
 * offset, then paints the dashed table rules, then the title and one label bar per slot. The
 * rules, slots, colours and Fit come from ControllerScreen, and the slot strings from
 * MouseOptionsScreen.SlotText. T and Caps rely on _s and _off, so they only give right results
 * after _Draw has set them.
 */
using System;
using Godot;
using I76.Formats.Shell;
using Font = Godot.Font;

namespace I76.Game.Shell;

/// <summary>The mouse panel: a shell-coordinate art sheet. Shell/MouseSheet.cs.</summary>
public partial class MouseSheet : Control
{
    /// <summary>The panel this draws for; it owns the values and their cycling.</summary>
    public required MouseOptionsScreen Screen { get; init; }

    private Font? _arial;
    private float _s;
    private Vector2 _off;

    /// <summary>
    /// Shell point to screen point: on a 1280x720 viewport, _s = min(2, 1.5) = 1.5 and _off = (160,
    /// 0), so the shell point (320, 33) lands at (640, 49.5).
    /// </summary>
    private Vector2 T(Vector2 shell) => _off + (shell * _s);

    /// <summary>Fills the parent and lets the mouse through. Shell/MouseSheet.cs.</summary>
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Ignoring the mouse lets clicks reach the controls beneath the art.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>Shell/MouseSheet.cs.</summary>
    public override void _Process(double delta) => QueueRedraw();

    /// <summary>The dashed rule, the title and the slots. Shell/MouseSheet.cs.</summary>
    public override void _Draw()
    {
        Vector2 size = GetViewportRect().Size;
        _s = Mathf.Min(size.X / 640f, size.Y / 480f);
        _off = (size - (new Vector2(640f, 480f) * _s)) / 2f;

        // The fixed seed gives the same alpha jitter on every frame, so the dashes do not flicker
        // under per-frame redraws.
        System.Random rng = new(16);
        foreach (Rect2I seg in ControllerScreen.TableRules())
        {
            // A square segment counts as horizontal.
            bool horizontal = seg.Size.X >= seg.Size.Y;
            int length = horizontal ? seg.Size.X : seg.Size.Y;
            for (int i = 0; i < length; i += 6)
            {
                // The last dash is clipped: a length of 20 gives runs of 6, 6, 6 and 2, told apart
                // only by their alpha of 0.8 to 1.0.
                int run = Math.Min(6, length - i);
                Rect2 dash = horizontal
                    ? new Rect2(seg.Position.X + i, seg.Position.Y, run, seg.Size.Y)
                    : new Rect2(seg.Position.X, seg.Position.Y + i, seg.Size.X, run);
                DrawRect(
                    new Rect2(T(dash.Position), dash.Size * _s),
                    new Color(ControllerScreen.RuleColor, 0.8f + (0.2f * (float)rng.NextDouble())));
            }
        }

        // The font is cached once loaded; while it is null, only the rules are drawn and loading
        // is tried again next frame.
        _arial ??= HdAssets.Arial(
            true,
            TextServer.FontAntialiasing.Gray,
            TextServer.Hinting.Normal);
        Font? font = _arial;
        if (font is null)
        {
            return;
        }

        Caps(font, "MOUSE OPTIONS", new Vector2(320f, 33f), 29f, 0.86f, ControllerScreen.TitleInk, 1.6f);
        // Slot 0 is skipped because the loop starts at index 1.
        for (int i = 1; i < ControllerScreen.Slots.Length; i++)
        {
            Rect2I slot = ControllerScreen.Slots[i];
            Rect2 sink = new(T(slot.Position), new Vector2(slot.Size.X, slot.Size.Y) * _s);
            DrawRect(sink, ControllerScreen.BarEdge);
            // The 2-unit inset leaves a BarEdge border around the BarColor fill.
            DrawRect(sink.Grow(-2 * _s), ControllerScreen.BarColor);
            // The measure returns the width in shell units, squeezed by 0.94 as Caps draws it, and
            // the space is the slot width less 8.
            string text = ControllerScreen.Fit(
                MouseOptionsScreen.SlotText[i],
                s => (font.GetStringSize(
                    s,
                    HorizontalAlignment.Left,
                    -1f,
                    Math.Max(1, (int)MathF.Round(14.6f * _s)),
                    TextServer.JustificationFlag.Kashida,
                    TextServer.Direction.Auto,
                    TextServer.Orientation.Horizontal).X / _s) * 0.94f,
                slot.Size.X - 8);
            Caps(
                font,
                text,
                new Vector2(slot.Position.X + (slot.Size.X / 2f), slot.Position.Y + 15),
                14.6f,
                0.94f,
                ControllerScreen.TitleInk,
                0.7f);
        }
    }

    private void Caps(
        Font f,
        string s,
        Vector2 at,
        float px,
        float narrow,
        Color c,
        float bold = 0f)
    {
        int fsize = Math.Max(1, (int)MathF.Round(px * _s));
        float width = f.GetStringSize(
            s,
            HorizontalAlignment.Left,
            -1f,
            fsize,
            TextServer.JustificationFlag.Kashida,
            TextServer.Direction.Auto,
            TextServer.Orientation.Horizontal).X * narrow;
        Vector2 p = T(at);
        // Because width already includes the squeeze, shifting left by half of it centres the text
        // on at.X, with at.Y as the baseline.
        DrawSetTransform(new Vector2(p.X - (width / 2), p.Y), 0f, new Vector2(narrow, 1f));
        if (bold > 0f)
        {
            DrawStringOutline(
                f,
                Vector2.Zero,
                s,
                HorizontalAlignment.Left,
                -1f,
                fsize,
                Math.Max(1, (int)MathF.Round(bold * _s)),
                c,
                TextServer.JustificationFlag.Kashida,
                TextServer.Direction.Auto,
                TextServer.Orientation.Horizontal,
                0f);
        }

        DrawString(
            f,
            Vector2.Zero,
            s,
            HorizontalAlignment.Left,
            -1f,
            fsize,
            c,
            TextServer.JustificationFlag.Kashida,
            TextServer.Direction.Auto,
            TextServer.Orientation.Horizontal,
            0f);
        // Resetting the transform keeps later draws unscaled.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }
}
