/*
 * Gives the editor's labels, buttons and sliders the HUD's fonts and colours, all sized by a scale
 * factor s. Flat is the base builder: the panel, button and slider helpers call it to make their
 * style boxes. Title and Body set a label's font, size and colours, while Style fills in the four
 * button states and Toolbar and Button are shortcuts over it. The helpers keep no state and only
 * add theme overrides to the control they are given.
 */
using Godot;
using I76.Game.Net;
namespace I76.Game.Editor;
// The editor's controls in the game's own voice (a forge customisation menu): wood rails, brass
// borders, the beaten metal panel.
public static class EditorStyle
{
    public const float ToolWidth = 178f;
    /// <summary>
    /// Radius, border width and content margin are all multiplied by s, so a 10-pixel radius at s =
    /// 1.5 becomes 15.
    /// </summary>
    public static StyleBoxFlat Flat(Color bg, float radius, float s, Color? border = null, float margin = 0)
    {
        var sb = new StyleBoxFlat { BgColor = bg, AntiAliasing = true };
        sb.SetCornerRadiusAll((int)System.Math.Round(radius * s));
        if (border is { } c)
        {
            sb.BorderColor = c;
            // The border width is kept at one pixel or more, so at s = 0.4 the rounded 0 becomes 1
            // and the border still shows.
            sb.SetBorderWidthAll(System.Math.Max(1, (int)System.Math.Round(s)));
        }
        // With a margin of zero or less, the box keeps its default content margins.
        if (margin > 0) sb.SetContentMarginAll(margin * s);
        return sb;
    }
    public static StyleBoxFlat Panel(float s) =>
        Flat(HudStyle.Panel, 10f, s, HudStyle.Edge, 14f);
    public static void Title(Label l, float size)
    {
        l.AddThemeFontOverride("font", HudStyle.Title);
        l.AddThemeFontSizeOverride("font_size", (int)size);
        l.AddThemeColorOverride("font_color", HudStyle.Amber);
        l.AddThemeColorOverride("font_shadow_color", new Color(HudStyle.Ink, 0.85f));
        l.AddThemeConstantOverride("shadow_offset_x", 2);
        l.AddThemeConstantOverride("shadow_offset_y", 2);
    }
    public static void Body(Label l, float size, bool dim = false, Color? color = null, bool italic = false)
    {
        // Italic is the bold face slanted, as the HUD fonts carry no italic.
        l.AddThemeFontOverride("font", italic ? new FontVariation { BaseFont = HudStyle.Bold, VariationTransform = new Transform2D(1f, 0.2f, 0f, 1f, 0f, 0f) } : HudStyle.Bold);
        l.AddThemeFontSizeOverride("font_size", (int)size);
        l.AddThemeColorOverride("font_color", color ?? (dim ? HudStyle.ParchmentDim : HudStyle.Parchment));
        // With Ignore set, the label does not take mouse events, so clicks on it reach the
        // controls under it.
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
    }
    public static void Style(Button b, float s, float size)
    {
        // Without focus, a click does not leave the button holding keyboard focus.
        b.FocusMode = Control.FocusModeEnum.None;
        b.AddThemeFontOverride("font", HudStyle.Bold);
        // The font is shrunk to 80% of the scaled size and then truncated, so size 22 at s = 1
        // gives 17.
        b.AddThemeFontSizeOverride("font_size", (int)(size * s * 0.8f));
        var normal = Flat(new Color(0.21f, 0.12f, 0.07f, 0.92f), 6f, s, new Color(HudStyle.Edge, 0.25f), 8f);
        // Flat set every margin to 8·s, and this widens only the left and right sides to 12·s.
        normal.ContentMarginLeft = normal.ContentMarginRight = 12 * s;
        var hover = Flat(new Color(0.34f, 0.18f, 0.09f, 0.96f), 6f, s, new Color(HudStyle.Amber, 0.55f), 8f);
        hover.ContentMarginLeft = hover.ContentMarginRight = 12 * s;
        var pressed = Flat(HudStyle.Amber, 6f, s, HudStyle.Orange, 8f);
        pressed.ContentMarginLeft = pressed.ContentMarginRight = 12 * s;
        var disabled = Flat(new Color(0.15f, 0.1f, 0.07f, 0.7f), 6f, s, null, 8f);
        disabled.ContentMarginLeft = disabled.ContentMarginRight = 12 * s;
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", hover);
        b.AddThemeStyleboxOverride("pressed", pressed);
        // A toggled button under the mouse uses the pressed box, so hovering does not hide its
        // pressed state.
        b.AddThemeStyleboxOverride("hover_pressed", pressed);
        b.AddThemeStyleboxOverride("disabled", disabled);
        b.AddThemeColorOverride("font_color", HudStyle.Parchment);
        b.AddThemeColorOverride("font_hover_color", HudStyle.Amber);
        b.AddThemeColorOverride("font_pressed_color", HudStyle.Ink);
        b.AddThemeColorOverride("font_hover_pressed_color", HudStyle.Ink);
        b.AddThemeColorOverride("font_disabled_color", new Color(HudStyle.ParchmentDim, 0.45f));
    }
    /// <summary>A tool button of the left column, in the size the terrain tools use.</summary>
    public static void Toolbar(Button b, float s) => Style(b, s, 22f);
    public static Button Button(string text, System.Action onPress, float s, float size = 20f, bool toggle = false)
    {
        var b = new Button { Text = text, ToggleMode = toggle };
        b.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        Style(b, s, size);
        // The handler is called on every press, and in toggle mode that means both on and off.
        b.Pressed += () => onPress();
        return b;
    }
    // Settings-menu rows do not scroll with the view, so a page that might over-run the screen
    // wears a fitting scroller instead (§23.3).
    public static FitScroll Scrolling(Control content, float s, float top, float bottom) =>
        new(content, s, (top + bottom + 28f) * s);
    public static void Slider(HSlider sl, float s)
    {
        sl.FocusMode = Control.FocusModeEnum.None;
        sl.AddThemeStyleboxOverride("slider", Flat(new Color(0.3f, 0.18f, 0.1f, 0.9f), 3f, s, margin: 3));
        sl.AddThemeStyleboxOverride("grabber_area", Flat(HudStyle.Orange, 3f, s, margin: 3));
        sl.AddThemeStyleboxOverride("grabber_area_highlight", Flat(HudStyle.Amber, 3f, s, margin: 3));
        // Only the minimum height is set here, so the container decides the slider's width.
        sl.CustomMinimumSize = new Vector2(0f, 22f * s);
    }
}
