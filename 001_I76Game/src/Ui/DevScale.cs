namespace I76.Game.Ui;

using Godot;

/// Scales the developer panel with the window.
///
/// The window is measured, not the display. On a display whose scale is left at 1:1 a 1920
/// window still reports 1920 to the game, and that is what this follows.
///
/// The panel measures its content (a ScrollContainer minimum) rather than a fraction of the
/// window, so it is never bigger than it needs to be and never taller than the window.
///
/// Sizes are given in pixels at factor 1 and are multiplied by the factor when applied.
public static class DevScale
{
    /// <summary>
    /// The keys hold each control's size at factor 1, so Walk can rescale from the base value on
    /// every resize instead of compounding the previous factor.
    /// </summary>
    private const string MinKey = "dev_min";
    private const string SepKey = "dev_sep";
    private const string GridKey = "dev_grid";

    public static Color Background => new(0.08f, 0.09f, 0.10f, 0.85f);

    /// Move the second control to `at` each time the first one resizes, while the second
    /// one is still valid.
    public static void Follow(Control first, Control second, System.Func<Vector2> at)
    {
        first.Resized += () =>
        {
            // The handler keeps firing for as long as the first control lives, so a freed second
            // control has to be skipped rather than touched.
            if (GodotObject.IsInstanceValid(second)) second.Position = at();
        };
    }

    /// The panel, its scroll and its content column, built in one place.
    public static (PanelContainer Panel, ScrollContainer Scroll, VBoxContainer Content) Frame(Theme theme, StyleBoxFlat bg)
    {
        PanelContainer panel = Min(new PanelContainer { Theme = theme }, 430);
        panel.AddThemeStyleboxOverride("panel", bg);
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);
        VBoxContainer content = Sep(new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }, 6);
        scroll.AddChild(content);
        return (panel, scroll, content);
    }

    /// The factor, from 1 up to 3.
    public static int Factor(float windowHeight) =>
        System.Math.Clamp((int)System.Math.Round(windowHeight / 1440f, System.MidpointRounding.AwayFromZero), 1, 3);

    /// The three ways a container is sized, under keys, so things decorated afterwards can
    /// be walked in one pass.
    public static T Min<T>(T c, float w, float h = 0f) where T : Control
    {
        c.SetMeta(MinKey, new Vector2(w, h));
        c.CustomMinimumSize = new Vector2(w, h);
        return c;
    }
    public static T Sep<T>(T c, int sep) where T : BoxContainer
    {
        c.SetMeta(SepKey, sep);
        c.AddThemeConstantOverride("separation", sep);
        return c;
    }
    public static GridContainer Grid(GridContainer g, int h, int v)
    {
        g.SetMeta(GridKey, new Vector2I(h, v));
        g.AddThemeConstantOverride("h_separation", h);
        g.AddThemeConstantOverride("v_separation", v);
        return g;
    }

    public static void Apply(PanelContainer panel, ScrollContainer scroll, Control content,
        Theme theme, StyleBoxFlat bg, int f, System.Func<Vector2> at = null)
    {
        theme.DefaultFontSize = 15 * f;
        bg.SetBorderWidthAll(2 * f);
        bg.SetContentMarginAll(12 * f);
        bg.SetCornerRadiusAll(4 * f);
        panel.Position = new Vector2(16, 16) * f;
        Walk(panel, f);
        // Deferred, because each container sizes itself next frame and the panel would have been
        // sized before it had.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(panel)) return;
            // The body may use the window height less the 16 margin above and below, the 12
            // content margin above and below and the 2 border above and below, all scaled: at
            // factor 2 on a 2160 window that leaves 2160 - 64 - 48 - 8 = 2040.
            float maxBody = panel.GetViewportRect().Size.Y - 32 * f - 24 * f - 4 * f;
            // The scroll asks for its content's height up to that limit, so a short panel fits its
            // content and a long one scrolls.
            scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(content.GetCombinedMinimumSize().Y, maxBody));
            // ResetSize lets the panel shrink to its new minimum; without it a panel that was once
            // taller would keep that height.
            panel.ResetSize();
            // Where the panel should sit once it knows how tall it is.
            if (at != null) panel.Position = at();
        }).CallDeferred();
    }

    /// Scales every control under `n` that Min, Sep or Grid marked: a minimum size, a box's
    /// separation, and a grid's two separations.
    static void Walk(Node n, int f)
    {
        // Nodes that are not Controls are still descended into, so marked controls under them are
        // scaled too.
        if (n is Control c)
        {
            // A minimum of 0 in either axis stays 0 at any factor, leaving that axis to the
            // content.
            if (c.HasMeta(MinKey)) c.CustomMinimumSize = c.GetMeta(MinKey).AsVector2() * f;
            if (c.HasMeta(SepKey)) c.AddThemeConstantOverride("separation", c.GetMeta(SepKey).AsInt32() * f);
            if (c.HasMeta(GridKey))
            {
                Vector2I s = c.GetMeta(GridKey).AsVector2I();
                c.AddThemeConstantOverride("h_separation", s.X * f);
                c.AddThemeConstantOverride("v_separation", s.Y * f);
            }
        }
        foreach (Node child in n.GetChildren())
            Walk(child, f);
    }
}
