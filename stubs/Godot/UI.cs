// Stand-in for the Godot 4 engine (not the engine's code): CanvasItem, Control and the UI widgets the game
// builds. Controls keep their layout values, text and items, run _Draw when redrawn and _GuiInput on the
// events the viewport hands them; drawing calls are accepted and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum HorizontalAlignment : long { Left, Center, Right, Fill }
public enum VerticalAlignment : long { Top, Center, Bottom, Fill }
public enum Side : long { Left, Top, Right, Bottom }

public partial class CanvasItem : Node
{
    internal const int NotificationDraw = 30, NotificationVisibilityChanged = 31;
    public enum TextureFilterEnum : long { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic, Max }
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Draw = "draw", Hidden = "hidden";
    }
    bool _visible = true, _redraw = true;
    public bool Visible
    {
        get => _visible;
        // The setter raises only NotificationVisibilityChanged; Godot's also emits
        // visibility_changed, and hidden when it hides.
        set { if (_visible == value) return; _visible = value; _redraw = true; Notification(NotificationVisibilityChanged); }
    }
    public Color Modulate { get; set; } = Colors.White;
    public bool ShowBehindParent { get; set; }
    public bool TopLevel { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public Material Material { get; set; }
    public event Action Draw { add => On(SignalName.Draw, value); remove => Off(SignalName.Draw, value); }

    public virtual void _Draw() { }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c.Visible) return false;
            if (n is CanvasLayer l && !l.Visible) return false;
        }
        return IsInsideTree();
    }
    public void QueueRedraw() => _redraw = true;
    internal void DrawIfQueued()
    {
        if (!_redraw || !IsVisibleInTree()) return;
        _redraw = false;
        Notification(NotificationDraw);
        _Draw();
        EmitSignal(SignalName.Draw);
    }
    public Rid GetCanvasItem() => _ci.IsValid ? _ci : _ci = Rid.New();
    Rid _ci;
    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    // Drawing: accepted, nothing drawn.
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0f) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0f) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public Vector2 Offset { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Rotation { get; set; }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public partial class Control : CanvasItem
{
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus", ReleaseFocus = "release_focus";
    }
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "resized", GuiInput = "gui_input", MouseEntered = "mouse_entered",
            MouseExited = "mouse_exited", FocusEntered = "focus_entered", FocusExited = "focus_exited",
            MinimumSizeChanged = "minimum_size_changed";
    }
    public enum LayoutPreset : long { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
    public enum LayoutPresetMode : long { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum GrowDirection : long { Begin, End, Both }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }
    public enum FocusModeEnum : long { None, Click, All }
    public enum CursorShape : long { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }

    Vector2 _size;
    // Anchors and offsets place the control once any of them is set, and again whenever its parent's size changes; until then
    // Position and Size stand as given.
    float _al, _at, _ar, _ab, _ol, _ot, _or, _ob;
    bool _anchored;
    public float AnchorLeft { get => _al; set { _al = value; Anchored(); } }
    public float AnchorTop { get => _at; set { _at = value; Anchored(); } }
    public float AnchorRight { get => _ar; set { _ar = value; Anchored(); } }
    public float AnchorBottom { get => _ab; set { _ab = value; Anchored(); } }
    public float OffsetLeft { get => _ol; set { _ol = value; Anchored(); } }
    public float OffsetTop { get => _ot; set { _ot = value; Anchored(); } }
    public float OffsetRight { get => _or; set { _or = value; Anchored(); } }
    public float OffsetBottom { get => _ob; set { _ob = value; Anchored(); } }
    void Anchored() { _anchored = true; Layout(); }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public Vector2 Position { get; set; }
    public Vector2 Size { get => _size.Max(GetCombinedMinimumSize()); set { if (_size == value) return; _size = value; QueueRedraw(); foreach (var c in GetChildren().OfType<Control>()) c.Layout(); EmitSignal(SignalName.Resized); } }
    public Vector2 CustomMinimumSize { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Rotation { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";
    public Theme Theme { get; set; }
    public NodePath FocusNeighborLeft { get; set; } = new();
    public NodePath FocusNeighborRight { get; set; } = new();

    public const int NotificationThemeChanged = 45;
    public event Action MinimumSizeChanged
    {
        add { On(SignalName.MinimumSizeChanged, value); _lastMin ??= Vector2.Zero; }
        remove => Off(SignalName.MinimumSizeChanged, value);
    }
    public event Action Resized { add => On(SignalName.Resized, value); remove => Off(SignalName.Resized, value); }
    public event Action<InputEvent> GuiInput { add => On(SignalName.GuiInput, value); remove => Off(SignalName.GuiInput, value); }
    public event Action MouseEntered { add => On(SignalName.MouseEntered, value); remove => Off(SignalName.MouseEntered, value); }
    public event Action MouseExited { add => On(SignalName.MouseExited, value); remove => Off(SignalName.MouseExited, value); }
    public event Action FocusEntered { add => On(SignalName.FocusEntered, value); remove => Off(SignalName.FocusEntered, value); }
    public event Action FocusExited { add => On(SignalName.FocusExited, value); remove => Off(SignalName.FocusExited, value); }

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    internal virtual Vector2 OwnMinimumSize() => Vector2.Zero;
    internal Vector2 GetMinimumSize() => Overrides(nameof(_GetMinimumSize)) ? _GetMinimumSize() : OwnMinimumSize();
    public Vector2 GetCombinedMinimumSize() => GetMinimumSize().Max(CustomMinimumSize);
    public void UpdateMinimumSize() => EmitSignal(SignalName.MinimumSizeChanged);
    Vector2? _lastMin;
    /// <summary>Raises MinimumSizeChanged, for a control that is listened to, when its contents changed its minimum size
    /// since the last frame (the tree calls this each frame).</summary>
    internal void MinimumSizeCheck()
    {
        if (_lastMin is { } was && GetCombinedMinimumSize() is var now && now != was) { _lastMin = now; UpdateMinimumSize(); }
    }
    public void ResetSize() => Size = GetCombinedMinimumSize();
    public Vector2 GlobalPosition
    {
        // Adds up only the parents' positions, leaving out their Scale, Rotation and any
        // CanvasLayer offset, and a TopLevel control still follows its parents; Godot's comes from
        // the full global transform, so the two agree only for unscaled, unrotated, non-top-level
        // controls.
        get { var p = Position; for (var n = GetParent(); n != null && n is not CanvasLayer && n is not Viewport; n = n.GetParent()) if (n is Control c) p += c.Position; return p; }
        set => Position = value - (GlobalPosition - Position);
    }
    public Rect2 GetRect() => new(Position, Size);
    internal Rect2 GetGlobalRect() => new(GlobalPosition, Size);
    Vector2 GetParentAreaSize() => GetParent() is Control c ? c.Size : GetViewportRect().Size;

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        (_al, _at, _ar, _ab) = preset switch
        {
            LayoutPreset.TopLeft => (0f, 0f, 0f, 0f), LayoutPreset.TopRight => (1f, 0f, 1f, 0f), LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
            LayoutPreset.BottomRight => (1f, 1f, 1f, 1f), LayoutPreset.CenterLeft => (0f, .5f, 0f, .5f), LayoutPreset.CenterTop => (.5f, 0f, .5f, 0f),
            LayoutPreset.CenterRight => (1f, .5f, 1f, .5f), LayoutPreset.CenterBottom => (.5f, 1f, .5f, 1f), LayoutPreset.Center => (.5f, .5f, .5f, .5f),
            LayoutPreset.LeftWide => (0f, 0f, 0f, 1f), LayoutPreset.TopWide => (0f, 0f, 1f, 0f), LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
            LayoutPreset.BottomWide => (0f, 1f, 1f, 1f), LayoutPreset.VcenterWide => (.5f, 0f, .5f, 1f), LayoutPreset.HcenterWide => (0f, .5f, 1f, .5f),
            _ => (0f, 0f, 1f, 1f),
        };
        Anchored();
    }
    void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var sz = resizeMode == LayoutPresetMode.Minsize ? GetCombinedMinimumSize() : Size;
        float Start(float a0, float a1, float w) => a0 != a1 || a0 == 0 ? margin : a0 == 1 ? -w - margin : -w / 2;
        _ol = Start(_al, _ar, sz.X); _or = _al != _ar ? -margin : _ol + sz.X;
        _ot = Start(_at, _ab, sz.Y); _ob = _at != _ab ? -margin : _ot + sz.Y;
        Anchored();
    }
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset); SetOffsetsPreset(preset, resizeMode, margin);
    }
    /// <summary>Places this control from its anchors and offsets in its parent's area; short of its minimum size, it grows
    /// the way its grow directions say (Begin: up and left, Both: from its centre).</summary>
    internal void Layout()
    {
        if (!_anchored || GetParent() is Container || !IsInsideTree()) return;
        var area = GetParentAreaSize();
        var tl = new Vector2(AnchorLeft * area.X + OffsetLeft, AnchorTop * area.Y + OffsetTop);
        var br = new Vector2(AnchorRight * area.X + OffsetRight, AnchorBottom * area.Y + OffsetBottom);
        var lack = (GetCombinedMinimumSize() - (br - tl)).Max(Vector2.Zero);
        static float Back(GrowDirection g) => g == GrowDirection.Begin ? 1 : g == GrowDirection.Both ? 0.5f : 0;
        Position = tl - new Vector2(lack.X * Back(GrowHorizontal), lack.Y * Back(GrowVertical));
        Size = (br - tl).Max(Vector2.Zero);
    }
    /// <summary>Whether the control's place hangs on its minimum size, which its contents change (the tree lays it out each frame).</summary>
    internal bool GrowsBack => _anchored && (GrowHorizontal != GrowDirection.End || GrowVertical != GrowDirection.End);

    // Theme overrides: kept and read back.
    readonly Dictionary<(string, string), object> _theme = new();
    public void AddThemeColorOverride(StringName name, Color color) => _theme[("color", name)] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _theme[("constant", name)] = constant;
    public void AddThemeFontOverride(StringName name, Font font) => _theme[("font", name)] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _theme[("font_size", name)] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _theme[("stylebox", name)] = stylebox;
    internal T Themed<T>(string kind, string name, T fallback)
    {
        for (Node n = this; n != null; n = n.GetParent())
            if (n is Control c)
            {
                if (c._theme.TryGetValue((kind, name), out var v) && v is T t) return t;
                if (c.Theme?.Find(kind, name) is T tt) return tt;
            }
        return fallback;
    }
    /// <summary>
    /// Ignores themeType and gives 0 when nothing overrides the constant, where Godot falls back to
    /// its default theme (a box's separation there is 4 px), so unthemed boxes and grids here set
    /// children with no gaps.
    /// </summary>
    internal int GetThemeConstant(StringName name, StringName themeType = null) => Themed("constant", name, 0);
    public Font GetThemeFont(StringName name, StringName themeType = null) => Themed<Font>("font", name, null) ?? ThemeDB.FallbackFont;
    public int GetThemeFontSize(StringName name, StringName themeType = null) => Themed("font_size", name, ThemeDB.FallbackFontSize);

    // Focus.
    public void GrabFocus()
    {
        // Takes focus whatever FocusMode is; Godot refuses, with an error, for a control whose
        // focus mode is None.
        if (GetViewport() is not { } vp || vp._focus == this) return;
        var old = vp._focus; vp._focus = this;
        old?.FocusLost();
        EmitSignal(SignalName.FocusEntered); QueueRedraw();
    }
    internal void FocusLost() { EmitSignal(SignalName.FocusExited); QueueRedraw(); }
    public void ReleaseFocus() { if (GetViewport() is { } vp && vp._focus == this) vp.GuiReleaseFocus(); }
    public bool HasFocus() => GetViewport()?._focus == this;
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
    internal Control FindNextValidFocus() => Focusables().SkipWhile(c => c != this).Skip(1).FirstOrDefault() ?? Focusables().FirstOrDefault();
    internal Control FindPrevValidFocus() => Focusables().TakeWhile(c => c != this).LastOrDefault() ?? Focusables().LastOrDefault();
    /// <summary>Where ui_up/down/left/right move focus: the neighbour set for that side, else the engine's best guess,
    /// the nearest focusable control wholly past that side.</summary>
    internal Control FocusNeighbor(Side side)
    {
        // There are no FocusNeighborTop or FocusNeighborBottom here, so up and down always use the
        // nearest-control guess; Godot honours neighbours on all four sides, and focus_next and
        // focus_previous for Tab.
        if ((side == Side.Left ? FocusNeighborLeft : side == Side.Right ? FocusNeighborRight : null) is { IsEmpty: false } path)
            return GetNodeOrNull<Control>(path);
        var r = GetGlobalRect();
        bool Past(Rect2 c) => side switch
        {
            Side.Top => c.End.Y <= r.Position.Y, Side.Bottom => c.Position.Y >= r.End.Y, Side.Left => c.End.X <= r.Position.X, _ => c.Position.X >= r.End.X,
        };
        return Focusables().Where(c => c != this && Past(c.GetGlobalRect())).MinBy(c => c.GetGlobalRect().GetCenter().DistanceTo(r.GetCenter()));
    }
    IEnumerable<Control> Focusables()
    {
        var all = new List<Node>(); (GetTree()?.Root ?? (Node)this).Collect(all);
        return all.OfType<Control>().Where(c => c.FocusMode == FocusModeEnum.All && c.IsVisibleInTree());
    }

    internal override void InternalEnter() => Layout();

    /// <summary>The topmost visible control under a point that takes the mouse.</summary>
    internal static Control At(Viewport vp, Vector2 p)
    {
        var all = new List<Node>(); vp.Collect(all);
        return all.OfType<Control>().Reverse().FirstOrDefault(c => c.MouseFilter != MouseFilterEnum.Ignore && c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(p) && !Clipped(c, p));
    }
    /// <summary>Whether an ancestor that clips its contents leaves the point outside, where the engine finds no control.</summary>
    static bool Clipped(Control c, Vector2 p)
    {
        for (var a = c.GetParent() as Control; a != null; a = a.GetParent() as Control)
            if (a.ClipContents && !a.GetGlobalRect().HasPoint(p)) return true;
        return false;
    }
    /// <summary>GUI delivery: mouse events to the control under the pointer (then up its parents while they pass), each a copy
    /// whose Position is in that control's own coordinates, as the engine gives them; keys to the focused control, then Tab
    /// and the ui_ arrows move focus if it left them. As the engine's mouse focus, a press gives the control under the pointer
    /// every mouse event until its buttons are all up (or it hides), wherever the pointer is; a release with none goes to no control.</summary>
    internal static void Gui(Viewport vp, InputEvent e)
    {
        if (e is InputEventMouse m)
        {
            var b = m as InputEventMouseButton;
            // As the engine's mouse_force_pass_scroll_events (on by default): a wheel goes on up past a Stop control that leaves it.
            bool wheel = b?.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown, stopped = false;
            if (vp._mouseFocus?.IsVisibleInTree() != true) vp._mouseMask = 0;
            if (vp._mouseMask == 0) vp._mouseFocus = b is { Pressed: true } ? At(vp, m.Position) : null;
            if (b != null) vp._mouseMask = b.Pressed && vp._mouseFocus != null ? vp._mouseMask | 1L << (int)b.ButtonIndex : vp._mouseMask & ~(1L << (int)b.ButtonIndex);
            if (vp._mouseMask == 0) Hover(vp, At(vp, m.Position));
            for (var c = vp._mouseFocus ?? (b == null ? At(vp, m.Position) : null); c != null; c = c.GetParent() as Control)
            {
                if (c.MouseFilter == MouseFilterEnum.Ignore) continue;
                var local = (InputEventMouse)m.Duplicate();
                local.Position -= c.GlobalPosition;
                c.GuiEvent(local);
                if (vp._handled || c.MouseFilter == MouseFilterEnum.Stop && !wheel) { vp._handled = true; return; }
                stopped |= c.MouseFilter == MouseFilterEnum.Stop;
            }
            if (stopped) vp._handled = true;
        }
        else if (vp.GuiGetFocusOwner() is { } f && f.IsVisibleInTree())
        {
            f.GuiEvent(e);
            if (!vp._handled && e.IsPressed())
            {
                // Tab and Shift+Tab are matched by keycode here, not through ui_focus_next and
                // ui_focus_prev as in Godot, so remapping those actions changes nothing.
                Control next = e is InputEventKey { Keycode: Key.Tab } k ? (k.ShiftPressed ? f.FindPrevValidFocus() : f.FindNextValidFocus())
                    : e.IsAction("ui_up") ? f.FocusNeighbor(Side.Top) : e.IsAction("ui_down") ? f.FocusNeighbor(Side.Bottom)
                    : e.IsAction("ui_left") ? f.FocusNeighbor(Side.Left) : e.IsAction("ui_right") ? f.FocusNeighbor(Side.Right) : null;
                if (next != null) { next.GrabFocus(); vp._handled = true; }
            }
        }
    }
    /// <summary>As the engine's hover: the controls a mouse event at the pointer reaches (the topmost under it, then up its
    /// parents while they pass) are hovered; one that leaves them hears mouse_exited, one that joins them mouse_entered.
    /// It follows the pointer while no button is held.</summary>
    static void Hover(Viewport vp, Control top)
    {
        var now = new List<Control>();
        for (var c = top; c != null; c = c.GetParent() as Control)
        {
            if (c.MouseFilter == MouseFilterEnum.Ignore) continue;
            now.Add(c);
            if (c.MouseFilter == MouseFilterEnum.Stop) break;
        }
        foreach (var c in vp._hover.Except(now).ToList()) if (IsInstanceValid(c)) c.EmitSignal(SignalName.MouseExited);
        foreach (var c in Enumerable.Reverse(now).Except(vp._hover).ToList()) c.EmitSignal(SignalName.MouseEntered);
        vp._hover = now;
    }
    internal void GuiEvent(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true } && FocusMode != FocusModeEnum.None) GrabFocus();
        _GuiInput(e);
        EmitSignal(SignalName.GuiInput, e);
        if (GetViewport() is { _handled: false }) BuiltInInput(e);
    }
    internal virtual void BuiltInInput(InputEvent e) { }
}

/// <summary>Containers place their visible control children each frame (SceneTree calls Sort); the base fills its rect.</summary>
public partial class Container : Control
{
    internal IEnumerable<Control> Kids => GetChildren().OfType<Control>().Where(c => c.Visible && !c.TopLevel);
    internal override Vector2 OwnMinimumSize() => Kids.Select(c => c.GetCombinedMinimumSize()).Aggregate(Vector2.Zero, (a, b) => a.Max(b));
    internal virtual void Sort() { foreach (var c in Kids) Place(c, new Rect2(Vector2.Zero, Size)); }
    /// <summary>Puts a child in a rect by its size flags (fill, or shrink to its minimum at the begin/center/end).</summary>
    internal static void Place(Control c, Rect2 r)
    {
        var min = c.GetCombinedMinimumSize();
        float Axis(SizeFlags f, float at, float room, float need, out float size)
        {
            if ((f & SizeFlags.Fill) != 0) { size = room; return at; }
            size = Math.Min(need, room);
            return (f & SizeFlags.ShrinkCenter) != 0 ? at + (room - size) / 2 : (f & SizeFlags.ShrinkEnd) != 0 ? at + room - size : at;
        }
        float x = Axis(c.SizeFlagsHorizontal, r.Position.X, r.Size.X, min.X, out float w);
        float y = Axis(c.SizeFlagsVertical, r.Position.Y, r.Size.Y, min.Y, out float h);
        c.Position = new(x, y); c.Size = new(w, h);
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin, Center, End }
    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
    internal override Vector2 OwnMinimumSize()
    {
        var kids = GetChildren().OfType<Control>().Where(c => c.Visible).Select(c => c.GetCombinedMinimumSize()).ToList();
        int sep = GetThemeConstant("separation"); float gaps = Math.Max(0, kids.Count - 1) * sep;
        return Vertical ? new(kids.Select(k => k.X).DefaultIfEmpty().Max(), kids.Sum(k => k.Y) + gaps)
                        : new(kids.Sum(k => k.X) + gaps, kids.Select(k => k.Y).DefaultIfEmpty().Max());
    }
    internal override void Sort()
    {
        var kids = Kids.ToList(); if (kids.Count == 0) return;
        int sep = GetThemeConstant("separation");
        float Along(Vector2 v) => Vertical ? v.Y : v.X;
        var mins = kids.Select(c => Along(c.GetCombinedMinimumSize())).ToList();
        float room = Along(Size), extra = Math.Max(0, room - mins.Sum() - sep * (kids.Count - 1));
        var expand = kids.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToList();
        int nx = expand.Count(e => e);
        // Expanding children share the extra room equally; Godot splits it by their stretch
        // ratios, so layouts match only while every ratio stays at its default of 1.
        float at = nx > 0 ? 0 : Alignment switch { AlignmentMode.Center => extra / 2, AlignmentMode.End => extra, _ => 0 };
        for (int i = 0; i < kids.Count; i++)
        {
            float len = mins[i] + (expand[i] ? extra / nx : 0);
            var r = Vertical ? new Rect2(0, at, Size.X, len) : new Rect2(at, 0, len, Size.Y);
            Place(kids[i], r);
            at += len + sep;
        }
    }
}
public partial class VBoxContainer : BoxContainer { public VBoxContainer() { Vertical = true; } }
public partial class HBoxContainer : BoxContainer { }
public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
    /// <summary>
    /// One cell size, the largest minimum of any child, serves every row and column; Godot sizes
    /// each column to its widest child and each row to its tallest, and lets expanding columns and
    /// rows take spare room.
    /// </summary>
    Vector2 Cell => Kids.Select(c => c.GetCombinedMinimumSize()).Aggregate(Vector2.Zero, (a, b) => a.Max(b));
    internal override Vector2 OwnMinimumSize()
    {
        int n = Kids.Count(), cols = Math.Max(1, Math.Min(Columns, n)), rows = (n + cols - 1) / cols;
        return new(Cell.X * cols + GetThemeConstant("h_separation") * (cols - 1), Cell.Y * rows + GetThemeConstant("v_separation") * Math.Max(0, rows - 1));
    }
    internal override void Sort()
    {
        int i = 0, cols = Math.Max(1, Columns); var cell = Cell;
        foreach (var c in Kids) { Place(c, new Rect2((i % cols) * (cell.X + GetThemeConstant("h_separation")), (i / cols) * (cell.Y + GetThemeConstant("v_separation")), cell)); i++; }
    }
}
public partial class MarginContainer : Container
{
    Rect2 Inner => new(GetThemeConstant("margin_left"), GetThemeConstant("margin_top"),
        Size.X - GetThemeConstant("margin_left") - GetThemeConstant("margin_right"), Size.Y - GetThemeConstant("margin_top") - GetThemeConstant("margin_bottom"));
    internal override Vector2 OwnMinimumSize() => base.OwnMinimumSize() + new Vector2(GetThemeConstant("margin_left") + GetThemeConstant("margin_right"), GetThemeConstant("margin_top") + GetThemeConstant("margin_bottom"));
    internal override void Sort() { foreach (var c in Kids) Place(c, Inner); }
}
public partial class CenterContainer : Container
{
    internal override void Sort() { foreach (var c in Kids) { var m = c.GetCombinedMinimumSize(); c.Position = ((Size - m) / 2).Floor(); c.Size = m; } }
}
public partial class PanelContainer : Container { }
public partial class Panel : Control { }
public partial class Separator : Control { }
public partial class HSeparator : Separator { }
public partial class VSeparator : Separator { }

/// <summary>A file dialog: keeps its settings; no window opens here, so it never picks a file.</summary>
public partial class FileDialog : Window
{
    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName FileSelected = "file_selected", DirSelected = "dir_selected",
            Canceled = "canceled";
    }
    public enum FileModeEnum : long { OpenFile, OpenFiles, OpenDir, OpenAny, SaveFile }
    public enum AccessEnum : long { Resources, Userdata, Filesystem }
    public FileModeEnum FileMode { get; set; } = FileModeEnum.SaveFile;
    public AccessEnum Access { get; set; }
    public string CurrentDir { get; set; } = "";
    public string[] Filters { get; set; } = System.Array.Empty<string>();
    public bool UseNativeDialog { get; set; }
    public bool Visible { get; set; }
    public event Action<string> FileSelected { add => On(SignalName.FileSelected, value); remove => Off(SignalName.FileSelected, value); }
    public event Action<string> DirSelected { add => On(SignalName.DirSelected, value); remove => Off(SignalName.DirSelected, value); }
    public event Action Canceled { add => On(SignalName.Canceled, value); remove => Off(SignalName.Canceled, value); }
    public void PopupCentered(Vector2I minsize = default) => Visible = true;
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    /// <summary>
    /// Only kept: focusing a child scrolls nothing here, where Godot, with this set, scrolls the
    /// focused child into view.
    /// </summary>
    public bool FollowFocus { get; set; }
    readonly VScrollBar _v = new();
    int _scroll;
    public ScrollContainer() { ClipContents = true; }
    /// <summary>
    /// The bar is not added as a child here and its Value does not follow ScrollVertical; Godot's
    /// is the container's own bar, whose value is the scroll.
    /// </summary>
    public VScrollBar GetVScrollBar() => _v;
    /// <summary>How far the content is scrolled down; each sort keeps it between 0 and the content's height past the view.</summary>
    public int ScrollVertical { get => _scroll; set => _scroll = Math.Max(0, value); }
    /// <summary>As the engine: the least scroll that brings the control's rect inside the view.</summary>
    public void EnsureControlVisible(Control control)
    {
        Rect2 g = GetGlobalRect(), o = control.GetGlobalRect();
        ScrollVertical += (int)(Math.Max(Math.Min(o.Position.Y, g.Position.Y), o.End.Y - g.Size.Y) - g.Position.Y);
        Sort();
    }
    /// <summary>The wheel scrolls an eighth of the view a notch, as the engine's, and is taken when it scrolled.</summary>
    internal override void BuiltInInput(InputEvent e)
    {
        if (VerticalScrollMode == ScrollMode.Disabled || e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } mb) return;
        int was = _scroll;
        ScrollVertical += (int)((mb.ButtonIndex == MouseButton.WheelUp ? -1 : 1) * Size.Y / 8 * mb.Factor);
        Sort();
        if (_scroll != was) AcceptEvent();
    }
    internal override Vector2 OwnMinimumSize()
    {
        var m = base.OwnMinimumSize();
        return new(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, VerticalScrollMode == ScrollMode.Disabled ? m.Y : 0);
    }
    /// <summary>
    /// Only vertical scrolling exists: every child starts at x 0 however wide it is, where Godot
    /// also shifts it sideways by its horizontal scroll.
    /// </summary>
    internal override void Sort()
    {
        foreach (var c in Kids)
        {
            var size = Size.Max(c.GetCombinedMinimumSize());
            _scroll = Math.Clamp(_scroll, 0, (int)Math.Max(0, size.Y - Size.Y));
            Place(c, new Rect2(new Vector2(0, -_scroll), size));
        }
    }
}

public partial class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
}

public partial class Range : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed", Changed = "changed";
    }
    double _value;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    public double Page { get; set; }
    public bool Rounded { get; set; }
    public double Value { get => _value; set { var v = Clamp(value); if (v == _value) return; _value = v; QueueRedraw(); EmitSignal(SignalName.ValueChanged, v); } }
    public event Action<double> ValueChanged { add => On(SignalName.ValueChanged, value); remove => Off(SignalName.ValueChanged, value); }
    public void SetValueNoSignal(double value) => _value = Clamp(value);
    double Clamp(double v)
    {
        if (Step > 0) v = Math.Round((v - MinValue) / Step) * Step + MinValue;
        if (Rounded) v = Math.Round(v);
        v = Math.Min(v, MaxValue - Page);
        v = Math.Max(v, MinValue);
        return v;
    }
}
public partial class Slider : Range
{
    public bool Editable { get; set; } = true;
    bool _grab; float _from; double _ratio;
    double Ratio { get => MaxValue > MinValue ? (Value - MinValue) / (MaxValue - MinValue) : 0; set => Value = MinValue + Math.Clamp(value, 0, 1) * (MaxValue - MinValue); }
    /// <summary>As the engine's: a left press puts the grabber (the default theme's, 16 wide) under the pointer, and a drag
    /// with the button held moves it on by as much as the pointer moves.</summary>
    internal override void BuiltInInput(InputEvent e)
    {
        const float grabber = 16;
        // Only a left press and a drag act here; Godot's slider also steps on the wheel and on
        // ui_left and ui_right, which pass through this one unhandled.
        if (!Editable || Size.X <= grabber) return;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb && (_grab = mb.Pressed))
        {
            _from = mb.Position.X;
            Ratio = (_from - grabber / 2) / (Size.X - grabber);
            _ratio = Ratio;
        }
        else if (e is InputEventMouseMotion m && _grab) Ratio = _ratio + (m.Position.X - _from) / (Size.X - grabber);
    }
}
public partial class HSlider : Slider { }
public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }
public partial class ProgressBar : Range { public bool ShowPercentage { get; set; } = true; }

public partial class Label : Control
{
    string _text = "";
    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool ClipText { get; set; }
    int GetLineHeight(int line = -1) => GetThemeFontSize("font_size");
    internal override Vector2 OwnMinimumSize()
    {
        if (AutowrapMode != TextServer.AutowrapMode.Off || ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming) return new(1, GetLineHeight());
        var font = GetThemeFont("font"); int size = GetThemeFontSize("font_size");
        return _text.Split('\n').Select(l => font.GetStringSize(l, HorizontalAlignment.Left, -1, size)).Aggregate(Vector2.Zero, (a, b) => new(Math.Max(a.X, b.X), a.Y + b.Y));
    }
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed", Toggled = "toggled", ButtonDown = "button_down";
    }
    bool _pressed;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public bool ButtonPressed { get => _pressed; set { if (_pressed == value) return; _pressed = value; if (ToggleMode) EmitSignal(SignalName.Toggled, value); QueueRedraw(); } }
    /// <summary>
    /// Only kept: pressing a toggle button here leaves the others in its group pressed, where Godot
    /// releases them and, unless AllowUnpress, keeps one pressed.
    /// </summary>
    public ButtonGroup ButtonGroup { get; set; }
    public event Action Pressed { add => On(SignalName.Pressed, value); remove => Off(SignalName.Pressed, value); }
    public event Action<bool> Toggled { add => On(SignalName.Toggled, value); remove => Off(SignalName.Toggled, value); }
    public event Action ButtonDown { add => On(SignalName.ButtonDown, value); remove => Off(SignalName.ButtonDown, value); }
    public void SetPressedNoSignal(bool pressed) => _pressed = pressed;
    internal void Press()
    {
        if (Disabled) return;
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        EmitSignal(SignalName.Pressed);
    }
    internal override void BuiltInInput(InputEvent e)
    {
        // A left release presses the button wherever the pointer is, since Gui sends the release
        // to the control that took the press; Godot's release counts only while the pointer is
        // still over the button.
        bool click = e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false };
        bool key = e is InputEventKey { Pressed: true, Echo: false } && e.IsAction("ui_accept");
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }) EmitSignal(SignalName.ButtonDown);
        if (click || key) { Press(); AcceptEvent(); }
    }
}

public partial class ButtonGroup : Resource { public bool AllowUnpress { get; set; } }

public partial class Button : BaseButton
{
    string _text = "";
    public string Text { get => _text; set { _text = value ?? ""; QueueRedraw(); } }
    public bool Flat { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public Button() { FocusMode = FocusModeEnum.All; }
    internal override Vector2 OwnMinimumSize()
    {
        var s = GetThemeFont("font").GetStringSize(_text, HorizontalAlignment.Left, -1, GetThemeFontSize("font_size"));
        return s + new Vector2(8, 8);
    }
}
public partial class CheckBox : Button { public CheckBox() { ToggleMode = true; } }
public partial class LinkButton : BaseButton { public string Text { get; set; } = ""; }

public partial class OptionButton : Button
{
    public new class SignalName : BaseButton.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
    readonly List<(string text, int id)> _items = new();
    int _selected = -1;
    readonly Dictionary<int, Variant> _meta = new();
    public int Selected { get => _selected; set => Select(value); }
    public bool FitToLongestItem { get; set; } = true;
    readonly PopupMenu _popup = new();
    public PopupMenu GetPopup() => _popup;
    /// <summary>As the engine's (its action mode is press): a left press shows the popup under the button; an item picked
    /// there becomes the current one and is told by item_selected, unless it was the current one already.</summary>
    public OptionButton() { _popup._owner = this; _popup.IndexPressed += i => { if (i != _selected) { Select((int)i); EmitSignal(SignalName.ItemSelected, i); } }; }
    internal override void BuiltInInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) { base.BuiltInInput(e); return; }
        if (mb.Pressed && !Disabled && GetViewport() is { } vp) _popup.Open(vp);
        AcceptEvent();
    }
    public void SetItemMetadata(int idx, Variant metadata) => _meta[idx] = metadata;
    public Variant GetItemMetadata(int idx) => _meta.TryGetValue(idx, out var v) ? v : default;
    public int ItemCount => _items.Count;
    public event Action<long> ItemSelected { add => On(SignalName.ItemSelected, value); remove => Off(SignalName.ItemSelected, value); }
    public void AddItem(string label, int id = -1) { _items.Add((label, id < 0 ? _items.Count : id)); if (_selected < 0) Select(0); }
    public void Clear() { _items.Clear(); _meta.Clear(); _selected = -1; Text = ""; }
    public void Select(int idx) { _selected = idx; Text = idx >= 0 && idx < _items.Count ? _items[idx].text : ""; }
    public string GetItemText(int idx) => _items[idx].text;
    internal IEnumerable<string> ItemTexts => _items.Select(i => i.text);
}

/// <summary>A popup: a window embedded in its viewport, as the engine's are by default; while it shows, it takes the viewport's input.</summary>
public partial class Popup : Window
{
    public bool Visible { get; set; }
    internal Viewport _vp;
    /// <summary>Whether it shows: it is hidden too, as the engine's is, while its parent control is off the screen.</summary>
    internal bool Shown => Visible && _owner?.IsVisibleInTree() == true;
    internal Control _owner;
    public void Hide() { Visible = false; if (_vp?._popup == this) _vp._popup = null; }
}

/// <summary>An OptionButton's menu: its owner's items one a row, the default theme's 4 px margins and 4 px between rows.
/// A left release on an item hides it and says which was pressed; a press outside it, or ui_cancel, hides it.</summary>
public partial class PopupMenu : Popup
{
    public new class SignalName : Viewport.SignalName { public static readonly StringName IndexPressed = "index_pressed"; }
    public event Action<long> IndexPressed { add => On(SignalName.IndexPressed, value); remove => Off(SignalName.IndexPressed, value); }
    const int Margin = 4;
    static float Row => ThemeDB.FallbackFont.GetHeight(ThemeDB.FallbackFontSize) + 4;
    string[] Items => ((OptionButton)_owner).ItemTexts.ToArray();
    /// <summary>As the engine's OptionButton.show_popup: below the button, at least as wide, kept inside the viewport.</summary>
    internal void Open(Viewport vp)
    {
        var r = _owner.GetGlobalRect();
        float w = Items.Select(t => ThemeDB.FallbackFont.GetStringSize(t, HorizontalAlignment.Left, -1, ThemeDB.FallbackFontSize).X + 2 * Margin + 8).Append(r.Size.X).Max();
        var size = new Vector2(w, Items.Length * Row + 2 * Margin);
        Position = (Vector2I)new Vector2(r.Position.X, r.End.Y).Clamp(Vector2.Zero, (vp.GetVisibleRect().Size - size).Max(Vector2.Zero));
        Size = (Vector2I)size;
        (_vp, vp._popup, vp._mouseFocus, vp._mouseMask, Visible) = (vp, this, null, 0, true);
    }
    internal void Input(InputEvent e)
    {
        if (e.IsAction("ui_cancel") && e.IsPressed()) Hide();
        if (e is not InputEventMouseButton mb) return;
        var local = mb.Position - Position;
        if (!new Rect2(Vector2.Zero, Size).HasPoint(local)) { if (mb.Pressed) Hide(); return; }
        if (mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
        int at = (int)Math.Floor((local.Y - Margin) / Row);
        Hide();
        if (at >= 0 && at < Items.Length) EmitSignal(SignalName.IndexPressed, (long)at);
    }
}

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed", TextSubmitted = "text_submitted";
    }
    string _text = "";
    public string Text { get => _text; set { _text = value ?? ""; CaretColumn = Math.Min(CaretColumn, _text.Length); QueueRedraw(); } }
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;
    public bool SelectAllOnFocus { get; set; }
    public bool ClearButtonEnabled { get; set; }
    public HorizontalAlignment Alignment { get; set; }
    internal int CaretColumn { get; set; }
    public event Action<string> TextChanged { add => On(SignalName.TextChanged, value); remove => Off(SignalName.TextChanged, value); }
    public event Action<string> TextSubmitted { add => On(SignalName.TextSubmitted, value); remove => Off(SignalName.TextSubmitted, value); }
    public LineEdit() { FocusMode = FocusModeEnum.All; }
    /// <summary>As the engine has it: room for minimum_character_width (4) W's by the font's height, inside the normal stylebox's
    /// margins (the default theme's are 4 a side).</summary>
    internal override Vector2 OwnMinimumSize()
    {
        var font = GetThemeFont("font"); int size = GetThemeFontSize("font_size");
        var text = new Vector2(Themed("constant", "minimum_character_width", 4) * font.GetStringSize("W", HorizontalAlignment.Left, -1, size).X, font.GetHeight(size));
        return text + (Themed<StyleBox>("stylebox", "normal", null)?.GetMinimumSize() ?? new Vector2(8, 8));
    }
    public void Clear() { Text = ""; }
    public void Edit() => GrabFocus();
    void Type(string s)
    {
        if (MaxLength > 0 && _text.Length + s.Length > MaxLength) s = s[..Math.Max(0, MaxLength - _text.Length)];
        if (s.Length == 0) return;
        _text = _text.Insert(CaretColumn, s); CaretColumn += s.Length; QueueRedraw();
        EmitSignal(SignalName.TextChanged, _text);
    }
    internal override void BuiltInInput(InputEvent e)
    {
        // Keys are matched by keycode, not through Godot's ui_text_ actions, so remapping those
        // changes nothing; there is no selection, clipboard or word-wise caret movement, and Ctrl
        // with a character is ignored, all of which Godot's LineEdit handles.
        if (!Editable || e is not InputEventKey { Pressed: true } k) return;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter: EmitSignal(SignalName.TextSubmitted, _text); break;
            case Key.Backspace when CaretColumn > 0: _text = _text.Remove(CaretColumn - 1, 1); CaretColumn--; EmitSignal(SignalName.TextChanged, _text); break;
            case Key.Delete when CaretColumn < _text.Length: _text = _text.Remove(CaretColumn, 1); EmitSignal(SignalName.TextChanged, _text); break;
            case Key.Left: CaretColumn = Math.Max(0, CaretColumn - 1); break;
            case Key.Right: CaretColumn = Math.Min(_text.Length, CaretColumn + 1); break;
            case Key.Home: CaretColumn = 0; break;
            case Key.End: CaretColumn = _text.Length; break;
            default: if (k.Unicode >= 32 && !k.CtrlPressed) Type(char.ConvertFromUtf32((int)k.Unicode)); else return; break;
        }
        AcceptEvent();
    }
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    public bool FlipV { get; set; }
    internal override Vector2 OwnMinimumSize() => ExpandMode == ExpandModeEnum.KeepSize && Texture != null ? Texture.GetSize() : Vector2.Zero;
}

public partial class ColorRect : Control { public Color Color { get; set; } = Colors.White; }

public partial class ItemList : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected", ItemActivated = "item_activated",
            ItemClicked = "item_clicked";
    }
    public enum IconModeEnum : long { Top, Left }
    public enum SelectModeEnum : long { Single, Multi, Toggle }
    sealed class Item
    {
        public string Text;
        public Texture2D Icon;
        public bool Selected, Disabled, Selectable = true;
        public Variant Meta;
        public string Tooltip = "";
        public Color? Custom;
    }
    readonly List<Item> _items = new();
    public int ItemCount => _items.Count;
    public SelectModeEnum SelectMode { get; set; }
    public IconModeEnum IconMode { get; set; } = IconModeEnum.Left;
    public Vector2I FixedIconSize { get; set; }
    public int FixedColumnWidth { get; set; }
    public int MaxColumns { get; set; } = 1;
    public bool SameColumnWidth { get; set; }
    public bool AllowReselect { get; set; }
    public int MaxTextLines { get; set; } = 1;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.TrimEllipsis;
    public event Action<long> ItemSelected { add => On(SignalName.ItemSelected, value); remove => Off(SignalName.ItemSelected, value); }
    public event Action<long> ItemActivated { add => On(SignalName.ItemActivated, value); remove => Off(SignalName.ItemActivated, value); }
    public event Action<long, Vector2, long> ItemClicked { add => On(SignalName.ItemClicked, value); remove => Off(SignalName.ItemClicked, value); }
    public ItemList() { FocusMode = FocusModeEnum.All; }
    public int AddItem(string text, Texture2D icon = null, bool selectable = true) { _items.Add(new Item { Text = text, Icon = icon, Selectable = selectable }); QueueRedraw(); return _items.Count - 1; }
    public void Clear() { _items.Clear(); QueueRedraw(); }
    public void Select(int idx, bool single = true)
    {
        if (single || SelectMode == SelectModeEnum.Single) foreach (var i in _items) i.Selected = false;
        if (idx >= 0 && idx < _items.Count) _items[idx].Selected = true;
        QueueRedraw();
    }
    public void DeselectAll() { foreach (var i in _items) i.Selected = false; }
    public int[] GetSelectedItems() => _items.Select((it, i) => (it, i)).Where(p => p.it.Selected).Select(p => p.i).ToArray();
    public string GetItemText(int idx) => _items[idx].Text;
    public void SetItemIcon(int idx, Texture2D icon) => _items[idx].Icon = icon;
    public Variant GetItemMetadata(int idx) => _items[idx].Meta;
    public void SetItemMetadata(int idx, Variant metadata) => _items[idx].Meta = metadata;
    public void SetItemDisabled(int idx, bool disabled) => _items[idx].Disabled = disabled;
    public void SetItemTooltip(int idx, string tooltip) => _items[idx].Tooltip = tooltip;
    public void SetItemCustomFgColor(int idx, Color color) => _items[idx].Custom = color;
    /// <summary>
    /// Does nothing: this list never scrolls and its bar is not tied to it, while Godot's scrolls
    /// the current item into view.
    /// </summary>
    public void EnsureCurrentIsVisible() { }
    /// <summary>The item at a point in the list's own coordinates: the one whose rect holds it (the last of a row reaching the
    /// list's right edge), else, unless exact, the nearest.</summary>
    public int GetItemAtPosition(Vector2 position, bool exact = false)
    {
        var (rects, cols) = Shape();
        var p = position - (Themed<StyleBox>("stylebox", "panel", null)?.GetOffset() ?? Vector2.Zero);
        int closest = -1; float best = float.MaxValue;
        for (int i = 0; i < rects.Length; i++)
        {
            var rc = rects[i];
            if (i % cols == cols - 1) rc.Size = new(Size.X - rc.Position.X, rc.Size.Y);
            if (rc.HasPoint(p)) return i;
            if (exact) continue;
            float gap = new[] { rc.Position.X - p.X, rc.Position.Y - p.Y, p.X - rc.End.X, p.Y - rc.End.Y }.Where(d => d >= 0).Min();
            if (gap < best) (closest, best) = (i, gap);
        }
        return closest;
    }
    /// <summary>The items' rects as the engine lays them out: an item is its icon (FixedIconSize if set), the icon margin and
    /// its text (up to MaxTextLines lines under the icon in IconMode.Top, one line beside it in Left), FixedColumnWidth wide if
    /// set, plus the separations; the items fill rows, as many to a row as fit the panel's inside (MaxColumns at most), each row
    /// as high as its highest item.</summary>
    (Rect2[] rects, int cols) Shape()
    {
        var font = GetThemeFont("font"); int fs = GetThemeFontSize("font_size");
        var sep = new Vector2(Themed("constant", "h_separation", 4), Themed("constant", "v_separation", 4));
        int margin = Themed("constant", "icon_margin", 4), lineSep = Themed("constant", "line_separation", 2);
        bool top = IconMode == IconModeEnum.Top;
        var sizes = _items.Select(it =>
        {
            var icon = it.Icon == null ? Vector2.Zero : FixedIconSize.X > 0 && FixedIconSize.Y > 0 ? new Vector2(FixedIconSize.X, FixedIconSize.Y) : it.Icon.GetSize();
            if (it.Icon != null && it.Text.Length > 0) icon += top ? new Vector2(0, margin) : new Vector2(margin, 0);
            var lines = it.Text.Length == 0 ? Array.Empty<string>() : top ? it.Text.Split('\n').Take(MaxTextLines).ToArray() : new[] { it.Text };
            var text = new Vector2(lines.Select(l => font.GetStringSize(l, HorizontalAlignment.Left, -1, fs).X).DefaultIfEmpty().Max(), lines.Length * font.GetHeight(fs));
            var size = top ? new Vector2(Math.Max(icon.X, text.X), icon.Y + text.Y + (lines.Length > 0 ? lineSep * MaxTextLines : 0)) : new Vector2(icon.X + text.X, Math.Max(icon.Y, text.Y));
            return (FixedColumnWidth > 0 ? new Vector2(FixedColumnWidth, size.Y) : size) + sep;
        }).ToList();
        if (SameColumnWidth && sizes.Count > 0) { float w = sizes.Max(z => z.X); sizes = sizes.Select(z => new Vector2(w, z.Y)).ToList(); }
        float fit = Size.X - (Themed<StyleBox>("stylebox", "panel", null)?.GetMinimumSize().X ?? 0);
        int cols = MaxColumns > 0 ? MaxColumns : int.MaxValue;
        var rects = new Rect2[sizes.Count];
        for (bool fits = false; !fits;)
        {
            fits = true; float x = 0, y = 0, h = 0; int col = 0;
            for (int i = 0; i < sizes.Count; i++)
            {
                if (cols > 1 && x + sizes[i].X > fit) { cols = Math.Max(col, 1); fits = false; break; }
                rects[i] = new Rect2(x, y, sizes[i]); x += sizes[i].X; h = Math.Max(h, sizes[i].Y);
                if (++col < cols && i < sizes.Count - 1) continue;
                for (int j = i - col + 1; j <= i; j++) rects[j].Size.Y = h;
                x = 0; y += h; h = 0; col = 0;
            }
        }
        return (rects, cols);
    }
    public VScrollBar GetVScrollBar() => _v;
    readonly VScrollBar _v = new();
    /// <summary>As the engine: a press on an enabled item selects it with the left button (unless selected already, without
    /// AllowReselect), then says which was clicked with any button; a left double click activates it. Then the keys.</summary>
    internal override void BuiltInInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true } mb && GetItemAtPosition(mb.Position, true) is var at and >= 0 && !_items[at].Disabled)
        {
            bool left = mb.ButtonIndex == MouseButton.Left;
            if (left && _items[at].Selectable && (!_items[at].Selected || AllowReselect))
            {
                Select(at, !mb.CtrlPressed);
                // In Multi mode no selection signal is emitted here; Godot emits multi_selected
                // there.
                if (SelectMode == SelectModeEnum.Single) EmitSignal(SignalName.ItemSelected, (long)at);
            }
            EmitSignal(SignalName.ItemClicked, (long)at, mb.Position, (long)mb.ButtonIndex);
            if (left && mb.DoubleClick) EmitSignal(SignalName.ItemActivated, (long)at);
        }
        if (e is not InputEventKey { Pressed: true } k || _items.Count == 0) return;
        int cur = GetSelectedItems().DefaultIfEmpty(-1).First();
        // Down and Up move one item whatever the columns, matched by keycode; Godot's list goes
        // through ui_up and ui_down, moving a whole row when there are several columns, and also
        // handles page up and down.
        int next = k.Keycode switch { Key.Down => Math.Min(cur + 1, _items.Count - 1), Key.Up => Math.Max(cur - 1, 0), _ => -2 };
        if (next >= 0 && next != cur) { Select(next); EmitSignal(SignalName.ItemSelected, (long)next); AcceptEvent(); }
        else if (cur >= 0 && e.IsAction("ui_accept")) { EmitSignal(SignalName.ItemActivated, (long)cur); AcceptEvent(); }
    }
}


public partial class Theme : Resource
{
    readonly Dictionary<(string, string), object> _v = new();
    public int DefaultFontSize { get; set; } = -1;
    internal object Find(string kind, string name)
    {
        // Matches an item of the right kind under any theme type whose key ends with the name,
        // taking the first found; Godot looks only under the control's own theme types.
        foreach (var ((k, n), v) in _v) if (k == kind && n.EndsWith("/" + name)) return v;
        if (kind == "font_size" && DefaultFontSize > 0) return DefaultFontSize;
        return null;
    }
    public void SetColor(StringName name, StringName themeType, Color color) => _v[("color", themeType + "/" + name)] = color;
}

public static partial class ThemeDB
{
    static Font _font;
    public static Font FallbackFont { get => _font ??= new SystemFont(); set => _font = value; }
    internal static int FallbackFontSize { get; set; } = 16;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
    public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
    /// <summary>The content margins; one left unset (-1) is the style's own margin (a flat box's border).</summary>
    public Vector2 GetMinimumSize() => new(Margin(ContentMarginLeft, Side.Left) + Margin(ContentMarginRight, Side.Right), Margin(ContentMarginTop, Side.Top) + Margin(ContentMarginBottom, Side.Bottom));
    /// <summary>Where the content starts: the left and top margins.</summary>
    internal Vector2 GetOffset() => new(Margin(ContentMarginLeft, Side.Left), Margin(ContentMarginTop, Side.Top));
    float Margin(float content, Side side) => content >= 0 ? content : StyleMargin(side);
    internal virtual float StyleMargin(Side side) => 0;
}
public partial class StyleBoxEmpty : StyleBox { }
public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public bool AntiAliasing { get; set; } = true;
    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    /// <summary>
    /// The radius is not kept; Godot's stores it and rounds the box's corners.
    /// </summary>
    public void SetCornerRadiusAll(int radius) { }
    internal override float StyleMargin(Side side) => side switch { Side.Left => BorderWidthLeft, Side.Top => BorderWidthTop, Side.Right => BorderWidthRight, _ => BorderWidthBottom };
}
