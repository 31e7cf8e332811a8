using System;
using Godot;
using I76.Game.Net;
namespace I76.Game.Editor;
/// <summary>
/// A scroller that fits its content (SCREENS.md "Overflowing the height", §23.3): the content takes its own
/// height tightened to the visible height less a reserve for the actions cluster, and the view scrolls only
/// the overflow.
/// </summary>
public partial class FitScroll : ScrollContainer
{
    private readonly Control _content;
    /// <summary>Vertical space the sibling actions cluster takes, so the fitted content clears it.</summary>
    public float Reserve { get; set; }
    public FitScroll(Control content, float s, float reserve)
    {
        _content = content; Reserve = reserve;
        // Horizontal scrolling is off, so content is laid out to the view's width and only the
        // height overflows.
        HorizontalScrollMode = ScrollMode.Disabled;
        VerticalScrollMode = ScrollMode.Auto;
        // A tab head inside reaches the view when its body grows or shrinks (§23.4 Tabbed.Sync).
        FollowFocus = true;
        var gutter = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A right margin keeps the content clear of the scroll bar.
        gutter.AddThemeConstantOverride("margin_right", (int)(4f * s));
        gutter.AddChild(content);
        AddChild(gutter);
        // The bar rides as a thin inset column off the right gutter.
        var bar = GetVScrollBar();
        var groove = EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.7f), 4f, s);
        groove.ContentMarginLeft = groove.ContentMarginRight = 4f * s;
        bar.AddThemeStyleboxOverride("scroll", groove);
        bar.AddThemeStyleboxOverride("scroll_focus", groove);
        bar.AddThemeStyleboxOverride("grabber", EditorStyle.Flat(new Color(HudStyle.Orange, 0.85f), 4f, s));
        bar.AddThemeStyleboxOverride("grabber_highlight", EditorStyle.Flat(HudStyle.Amber, 4f, s));
        bar.AddThemeStyleboxOverride("grabber_pressed", EditorStyle.Flat(HudStyle.Amber, 4f, s));
        bar.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Any growth of the content (tab changes, hints shown, saves saying so) re-fits
        content.MinimumSizeChanged += Fit;
    }
    public override void _Ready()
    {
        // Subscribed on entering the tree and unsubscribed on exit, so a freed scroller is never
        // called by the viewport.
        GetViewport().SizeChanged += Fit;
        Fit();
    }
    public override void _ExitTree()
    {
        var vp = GetViewport();
        if (vp != null) vp.SizeChanged -= Fit;
    }
    /// <summary>Recompute the fitted height against the current view.</summary>
    public void Fit()
    {
        if (!IsInsideTree()) return;
        // Never below 80, so a small window or a large reserve still leaves a usable strip.
        float avail = MathF.Max(80, GetViewport().GetVisibleRect().Size.Y - Reserve);
        // The view only grows to the content's height, so short content gets no empty scroll area;
        // a 300 tall content in a 500 space stays 300.
        CustomMinimumSize = new Vector2(0, MathF.Min(_content.GetCombinedMinimumSize().Y, avail));
    }
    /// <summary>Scroll a control held inside into view once the layout has settled.</summary>
    public void Show(Control c)
    {
        if (!IsInsideTree() || !IsAncestorOf(c)) return;
        // Deferred so the scroll happens after layout settles; the control is checked again, as it
        // may have been freed or removed in the meantime.
        Callable.From(() =>
        {
            if (IsInstanceValid(c) && c.IsInsideTree())
                EnsureControlVisible(c);
        }).CallDeferred();
    }
}
