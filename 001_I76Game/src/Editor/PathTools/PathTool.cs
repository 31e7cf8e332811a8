/*
 * An editor node for the map's path table. It turns mouse clicks, keys and editor-script lines
 * into PathCommand edits through Press, Release and HandleKey. Do applies each edit and puts it on
 * Ed.Undo. The store's Changed event rewrites the mission's FsmOverride and checks that the
 * selection still exists. Each frame, Process refreshes the panel, works out hover and drag, and
 * redraws through PathVisuals only when a cached key changes. The side panel is built once by
 * BuildPanel and refreshed by UpdatePanel whenever _panelDirty is set. _Ready must run before
 * drawing, since it creates _vis and subscribes to the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Godot;
using I76.Editor;
using I76.Editor.Paths;
using I76.Formats.Fsm;
using I76.Game.Net;
using Color = Godot.Color;
using Control = Godot.Control;
using Label = Godot.Label;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor.PathTools;

/// <summary>The paths layer.
/// Click to select, drag a point, double click the line to put one in,
/// Delete removes. The new path is a draft: the points land together as
/// one <see cref="PathCommand"/>, so Ctrl+Z takes the whole path back.
/// </summary>
public sealed partial class PathTool : Node
{
    public bool Active { get; private set; }
    /// <summary>
    /// Required at init because _Ready already reads Ed.Builder and Ed.Doc. All ground hits,
    /// toasts, the camera and the undo stack come through it.
    /// </summary>
    public required MapEditor Ed { get; init; }
    public PathMode Mode { get; private set; }

    /// <summary>Paths on screen with every tool, not only the path tool's.</summary>
    public static bool ShowLayer;

    /// <summary>What the tool is waiting for, shown in the panel and the status line.</summary>
    public string Hint { get; private set; } = "";

    /// <summary>A draft or a drag is under way.</summary>
    public bool Busy => _draft is not null || _dragPt >= 0;

    /// <summary>The table being edited; an empty one when the document has none.</summary>
    PathStore Store => Ed.Doc.Paths ??= new PathStore([]);

    /// <summary>
    /// Created in _Ready. Every member that draws or moves the marker depends on _Ready having run
    /// first.
    /// </summary>
    PathVisuals _vis = null!;

    /// <summary>
    /// _sel holds the First index of the selected group (the key GroupOf takes), or -1 for none.
    /// _selPt is a point index inside that group, or -1 when the whole path is selected. _hoverPt
    /// is only set while the cursor is over the selected path.
    /// </summary>
    int _sel = -1, _selPt = -1, _hoverPt = -1, _hoverPath = -1;
    /// <summary>
    /// The spot on the ground the last pick found under the cursor. Insert mode shows its marker
    /// here.
    /// </summary>
    Vector2? _hoverOn;
    /// <summary>
    /// The points clicked in New mode, not yet in the store; null when there is no draft. Finish
    /// turns the whole list into one Add command.
    /// </summary>
    List<Vector2>? _draft;

    // A drag of an existing point.
    int _dragPt = -1;
    /// <summary>
    /// Where the dragged point would land. It starts at the picked spot and follows the cursor once
    /// the drag has moved.
    /// </summary>
    Vector2 _dragTo;
    /// <summary>
    /// Set only after the cursor leaves the press spot by more than 0.5 m. A plain click on a point
    /// therefore selects it without producing a move edit.
    /// </summary>
    bool _dragMoved;
    /// <summary>
    /// The ground position of the last press, which the 0.5 m drag threshold is measured from.
    /// </summary>
    Vector2 _pressAt;

    // Two clicks on the same spot a moment apart are a double click Godot
    // does not always report on its own.
    ulong _lastClickMs;
    /// <summary>
    /// Screen position in pixels of the last left press; a new press within 6 px of it can count as
    /// a double click.
    /// </summary>
    Godot.Vector2 _lastClickPos;

    /// <summary>Where the cursor is, for the script: instead of a mouse.</summary>
    Vector2? _virtual;

    /// <summary>What was drawn last; the paths are drawn again only when it changes.</summary>
    (int, int, int, int, int, int, bool, (Vector2, int)) _shown = (-1, 0, 0, 0, 0, 0, false, (default(Vector2), -1));

    /// <summary>The layer button in the tools column.</summary>
    Button? _layerButton;
    /// <summary>
    /// Filled by BuildPalette with one button per Modes entry. SyncPanel presses the one matching
    /// the current mode.
    /// </summary>
    readonly Dictionary<PathMode, Button> _modeButtons = new();

    // --- the panel ---------------------------------------------------------

    Button? _panelLayer;
    Button? _delPoint, _delPath;
    PanelContainer? _panel;
    Control? _brushPanel;
    /// <summary>
    /// Holds the selected path's label. The panel's own writes to it are guarded by _syncing so
    /// they are not taken as renames.
    /// </summary>
    LineEdit? _label;
    Label? _labelNote;
    Label? _info, _script, _hintL, _listTitle, _note;
    /// <summary>
    /// The groups in the order they appear in _list, so an ItemClicked index maps back to its
    /// group.
    /// </summary>
    List<PathGroup> _listed = [];
    ItemList? _list;
    /// <summary>
    /// UpdatePanel rebuilds the labels and the list only while this is set. Edits, selection
    /// changes, store changes and every script command set it.
    /// </summary>
    bool _panelDirty = true;
    /// <summary>
    /// True while UpdatePanel writes into the widgets; ApplyLabel returns at once meanwhile.
    /// </summary>
    bool _syncing;

    /// <summary>
    /// One entry per mode. Key is the shortcut shown before the glyph, and "=" and "-" match the
    /// Equal and Minus cases in HandleKey. An empty Key is replaced by four spaces so the glyphs
    /// still line up.
    /// </summary>
    static readonly (PathMode Mode, string Key, string Glyph, string Tip)[] Modes =
    [
        (PathMode.Edit, "-", "EDIT PATHS",
            "Select a path, drag its points; a double click on its line inserts a point, Delete removes one"),
        (PathMode.New, "=", "NEW PATH",
            "Click the points of a new path in the order it is driven; Enter or a right click finishes"),
        (PathMode.Insert, "", "INSERT POINT", "Click on a path's line to put a point there"),
        (PathMode.Delete, "", "DELETE", "Click a point to remove it, or a line to delete its path"),
    ];

    public override void _Ready()
    {
        // The visuals go under the terrain's parent so they sit in the same 3D space as the
        // ground. The lambda gives them the ground height at any x, z.
        Node3D editorRoot = (Node3D)Ed.Builder.Terrain.GetParent();
        _vis = new PathVisuals((x, z) => Ed.GroundAt(x, z));
        editorRoot.AddChild(_vis);
        // Store creates an empty table when the document has none, so there is always one to
        // subscribe to.
        Store.Changed += OnPathsChanged;
    }

    public override void _ExitTree()
    {
        // Reads Ed.Doc.Paths directly rather than Store, so leaving the tree does not create an
        // empty table just to unsubscribe from it.
        if (Ed.Doc.Paths is { } s) s.Changed -= OnPathsChanged;
        if (GodotObject.IsInstanceValid(_vis)) _vis.QueueFree();
    }

    void OnPathsChanged(PathChange _)
    {
        // What the script runs from: the game reads it again at the next game.
        Ed.Builder.World.Mission.FsmOverride = Store.Payload();
        if (_sel >= 0) // the table under the selection may just have been replaced
        {
            var g = Store.GroupOf(_sel);
            // A selected path that no longer exists clears the selection. A point index past the
            // new end clears only the point: _selPt 4 on a path now of 4 points becomes -1.
            if (g is null) { _sel = -1; _selPt = -1; }
            else if (_selPt >= g.Points.Count) _selPt = -1;
        }
        _panelDirty = true;
    }

    // --- modes ---------------------------------------------------------------

    public void SetMode(PathMode m)
    {
        // When the store gives a reason it cannot be edited, the mode is left as it was and the
        // tool does not turn on.
        if (Store.WhyNotEdit is { } blocked) { Ed.Toast("Paths: " + blocked, true); return; }
        // Switching modes, even to the same one, throws away an unfinished draft and any drag.
        Cancel();
        Mode = m;
        Active = true;
        Ed.PathToolChanged();
        Ed.Toast(ModeHelp(), false);
    }

    public void Deactivate()
    {
        // Does nothing when already off. Passing null to ShowMarker hides the cursor marker.
        if (!Active) return;
        Cancel();
        Active = false;
        _vis.ShowMarker(null, default, 1);
        Ed.PathToolChanged(); // the brush and its grid come back: the panel is gone
    }

    /// <summary>
    /// The text toasted on each SetMode. Edit is the default arm, so any mode not listed falls back
    /// to it.
    /// </summary>
    public string ModeHelp() => Mode switch
    {
        PathMode.New => "New path: click its points in the order it is driven; "
                      + "Enter or a right click finishes, Backspace takes one back, Esc cancels.",
        PathMode.Insert => "Insert: click on a path's line to put a point there "
                         + "(hold the button to drag it into place).",
        PathMode.Delete => "Delete: click a point to remove it; click a path's line to delete the path.",
        _ => "Paths: click one to select it, drag its points; "
           + "a double click on its line inserts a point; Delete removes the point.",
    };

    /// <summary>Drops what the current press was building.</summary>
    void Cancel()
    {
        _draft = null;
        // The selection stays. A cancelled drag leaves its point where it was, because no
        // MovePoint command was applied until Release.
        if (_dragPt >= 0) { _dragPt = -1; _dragMoved = false; }
    }

    /// <summary>Where the cursor is on the ground, for the mouse or the script.</summary>
    Vector2? Cursor()
    {
        // The script's virtual cursor wins over the mouse until "cursor,off" clears it. Ground X
        // and Z map to Vector2 X and Y, the convention used by every ground position in this
        // class.
        if (_virtual is { } v) return v;
        return Ed.Hit is { } h ? new Vector2(h.X, h.Z) : null;
    }

    // --- picking -----------------------------------------------------------

    /// <summary>How close, in ground metres, a click has to be to a point or
    /// a line; it grows with the camera's distance.</summary>
    float Scale => Math.Clamp(Ed.Cam.Distance * 0.012f, 0.8f, 14f);

    /// <summary>
    /// The point tolerance is at least 3 m and the line tolerance at least 2.5 m. Camera distance
    /// 100 gives Scale 1.2, so 1.92 and 1.44 are raised to 3 and 2.5. Distance 1000 gives Scale 12,
    /// so 19.2 m and 14.4 m.
    /// </summary>
    PathEdits.Hit? PickAt(Vector2 p) =>
        PathEdits.Pick(Store.Groups(), p, MathF.Max(3f, Scale * 1.6f), MathF.Max(2.5f, Scale * 1.2f));

    /// <summary>
    /// Looked up in the store on every read, so it is null as soon as the selected group
    /// disappears.
    /// </summary>
    PathGroup? Selected => _sel < 0 ? null : Store.GroupOf(_sel);

    // --- mouse and keys ------------------------------------------------------

    public bool HandleMouse(InputEventMouseButton mb)
    {
        // When the tool is off the click is not consumed, so the editor can use it.
        if (!Active) return false;
        if (mb.ButtonIndex == MouseButton.Right) // a right click finishes the draft
        {
            if (mb.Pressed && _draft is not null) { Finish(); return true; }
            // A right release, or a right click with no draft, is left to the editor.
            return false;
        }
        if (mb.ButtonIndex != MouseButton.Left) return false;
        if (mb.Pressed)
        {
            ulong now = Time.GetTicksMsec();
            // Godot's flag, or this class's own check: two presses under 320 ms and 6 px apart.
            // Presses at 1000 ms and 1250 ms, 3 px apart, count as a double. && binds before ||.
            bool dbl = mb.DoubleClick
                || now - _lastClickMs < 320 && _lastClickPos.DistanceTo(mb.Position) < 6;
            // Every press is recorded, so a third quick click also counts as a double of the
            // second.
            _lastClickMs = now;
            _lastClickPos = mb.Position;
            Press(dbl);
        }
        else Release();
        return true;
    }

    /// <summary>The tool's keys; true when one was used.</summary>
    public bool HandleKey(InputEventKey k)
    {
        // Ctrl and Alt combinations, Ctrl+Z among them, go to the editor.
        if (k.CtrlPressed || k.AltPressed) return false;
        switch (k.Keycode)
        {
            // These two shortcuts work even while the tool is off and switch it on. Key repeat is
            // ignored so a held key does not reset the mode over and over.
            case Key.Equal or Key.KpAdd when !k.Echo:
                SetMode(PathMode.New); return true;
            case Key.Minus or Key.KpSubtract when !k.Echo:
                SetMode(PathMode.Edit); return true;
        }
        if (!Active) return false;
        switch (k.Keycode)
        {
            // Esc first drops a draft or drag, then clears the selection, and only then passes the
            // key on.
            case Key.Escape when !k.Echo:
                if (Busy) { Cancel(); return true; }
                if (_sel >= 0) { _sel = -1; _selPt = -1; _panelDirty = true; return true; }
                return false;
            case Key.Enter or Key.KpEnter when !k.Echo && _draft is not null:
                Finish(); return true;
            // This case comes before the Delete/Backspace one, so while a draft exists Backspace
            // only takes back its last point. Emptying the draft drops it.
            case Key.Backspace when !k.Echo && _draft is not null:
                _draft.RemoveAt(_draft.Count - 1);
                if (_draft.Count == 0) _draft = null;
                return true;
            case Key.Delete or Key.Backspace when !k.Echo && Selected is { } g:
                // With a point selected it is removed straight away. A whole-path selection goes
                // through the confirmation instead.
                if (_selPt >= 0) DeletePoint(g, _selPt);
                else AskDelete(g);
                return true;
            // Needs both a selected path and ground under the cursor.
            case Key.Insert when !k.Echo && Selected is { } gi && Cursor() is { } c:
                InsertNear(gi, c); return true;
        }
        return false;
    }

    /// <summary>Mouse down. A draft takes each click; otherwise the pick
    /// decides what a drag will move.</summary>
    void Press(bool dbl)
    {
        // With no ground under the cursor the press is ignored, and the following Release finds no
        // drag.
        if (Cursor() is not { } c) return;
        _pressAt = c;
        switch (Mode)
        {
            case PathMode.New:
                _draft ??= [];
                // A click within 1 m of the last draft point adds no duplicate. A double click
                // there finishes the path: with (0,0) in the draft, a click at (0.5,0) adds
                // nothing.
                if (_draft.Count > 0 && Vector2.Distance(_draft[^1], c) < 1f)
                { if (dbl) Finish(); return; }
                _draft.Add(c);
                // A double click on a new spot adds that point and finishes, but only once there
                // are two points. A double click as the first point just starts the draft.
                if (dbl && _draft.Count > 1) Finish();
                break;
            case PathMode.Edit:
                // Hitting a point selects it and arms a drag. Release turns the drag into an edit
                // only if the cursor moved.
                if (PickAt(c) is { Point: >= 0 } h)
                {
                    Select(h.Path.First, h.Point);
                    _dragPt = h.Point;
                    _dragTo = h.OnLine;
                    _dragMoved = false;
                }
                else if (PickAt(c) is { Segment: >= 0 } s)
                {
                    // A double click on the line puts a point in, ready to drag.
                    if (dbl && s.Path.First == _sel) InsertAt(s.Path, s.Segment, s.OnLine, true);
                    else Select(s.Path.First, -1);
                }
                else Select(-1, -1);
                break;
            case PathMode.Insert:
                // Lines take priority over points here. Clicking a point still selects it and lets
                // it be dragged.
                if (PickAt(c) is { Segment: >= 0 } l) InsertAt(l.Path, l.Segment, l.OnLine, true);
                else if (PickAt(c) is { Point: >= 0 } hp)
                {
                    Select(hp.Path.First, hp.Point);
                    _dragPt = hp.Point;
                    _dragTo = hp.OnLine;
                    _dragMoved = false;
                }
                else Ed.Toast("Click on a path's line to put a point there");
                break;
            case PathMode.Delete:
                if (PickAt(c) is { } hit)
                {
                    Select(hit.Path.First, hit.Point);
                    // Points are deleted at once. Lines ask first, because they delete the whole
                    // path.
                    if (hit.Point >= 0) DeletePoint(hit.Path, hit.Point);
                    else AskDelete(hit.Path);
                }
                break;
        }
    }

    /// <summary>Mouse up: the drag, if there was one, becomes an edit.</summary>
    void Release()
    {
        if (_dragPt < 0) return;
        // The index check covers a path that shrank during the drag. A whole drag is one MovePoint
        // command, so one undo puts the point back where the drag began.
        if (_dragMoved && Selected is { } g && _dragPt < g.Points.Count)
        {
            var c = PathEdits.MovePoint(Store, g, _dragPt, _dragTo);
            Do(c);
            Ed.Toast($"Moved point {_dragPt + 1} of {g.Label}");
        }
        _dragPt = -1;
        _dragMoved = false;
    }

    void Select(int first, int point)
    {
        // The panel is rebuilt only when the selected path changes. A new point within the same
        // path reaches the panel only through the hint line.
        if (first != _sel) _panelDirty = true;
        _sel = first;
        _selPt = point;
    }

    // --- edits -------------------------------------------------------------

    /// <summary>Applies an edit and puts it on the undo stack.</summary>
    void Do(PathCommand c)
    {
        // Refused edits only toast. Otherwise what Apply returns goes on the undo stack, so
        // applying and recording happen together.
        if (Store.WhyNotEdit is { } blocked) { Ed.Toast("Paths: " + blocked, true); return; }
        Ed.Undo.Push(c.Apply());
        _panelDirty = true;
    }

    void Finish()
    {
        var draft = _draft;
        // An empty draft is dropped without an edit.
        if (draft is null || draft.Count == 0) { _draft = null; return; }
        string label = Store.FreeLabel("path");
        Do(PathEdits.Add(Store, label, draft));
        _draft = null;
        // The new path is taken to be the last group Groups returns.
        Select(Store.Groups().Last().First, -1);
        Ed.Toast($"New path {label}, {draft.Count} point{(draft.Count == 1 ? "" : "s")}: give it a label in the panel");
        GD.Print($"editor paths: new {label} ({draft.Count} points), table {Store.Count}");
    }

    void InsertAt(PathGroup g, int segment, Vector2 at, bool drag)
    {
        Do(PathEdits.InsertPoint(Store, g, segment, at));
        // The selection and drag use segment as the new point's index.
        Select(g.First, segment);
        // The mouse paths pass true so the point follows the cursor until release; the script
        // passes false.
        if (drag) { _dragPt = segment; _dragTo = at; _dragMoved = false; }
        Ed.Toast("Inserted a point in " + g.Label);
    }

    /// <summary>Points join in the middle of the path when they are put on
    /// its line, at the end otherwise.</summary>
    void InsertNear(PathGroup g, Vector2 at)
    {
        // Picks within g alone, with a point tolerance of 0 and an unbounded line tolerance. The
        // point joins whatever segment the pick returns, and the end of the path is used only when
        // it returns none.
        if (PathEdits.Pick([g], at, 0, float.MaxValue) is { Segment: >= 0 } h)
        {
            InsertAt(g, h.Segment, at, false);
            return;
        }
        Do(PathEdits.InsertPoint(Store, g, g.Points.Count, at));
        // g is the group as it was before the insert, so g.Points.Count is the index of the new
        // last point.
        Select(g.First, g.Points.Count);
        Ed.Toast("Added a point at the end of " + g.Label);
    }

    void DeletePoint(PathGroup g, int k)
    {
        var c = PathEdits.DeletePoint(Store, g, k);
        // A null command means the store would not remove the point. The toast states the
        // one-point minimum.
        if (c is null) { Ed.Toast("A path keeps at least one point (delete the path instead)", true); return; }
        Do(c);
        // Only the point is deselected; the path stays selected.
        _selPt = -1;
        Ed.Toast($"Deleted point {k + 1} of {g.Label}");
    }

    void AskDelete(PathGroup g)
    {
        // The store can forbid deleting a path; the panel's note says the script's own paths
        // cannot be deleted.
        if (Store.WhyNotDelete(g) is { } why) { Ed.Toast(g.Label + ": " + why, true); return; }
        // The dialog keeps the First index, not the group. DeletePath looks it up again, so a
        // table that changed before the answer is checked afresh.
        Ed.Confirm("Delete the path " + g.Label + "?", () => DeletePath(g.First));
    }

    void DeletePath(int first)
    {
        if (Store.GroupOf(first) is not { } g || PathEdits.Delete(Store, g) is not { } c) return;
        Do(c);
        _sel = -1;
        _selPt = -1;
        Ed.Toast("Deleted the path " + g.Label + " (Ctrl+Z brings it back)");
    }

    /// <summary>Renames the selected path; returns why it cannot be, or null.</summary>
    string? Rename(string label)
    {
        // Null means there is nothing to report, which includes having no selection and, after
        // trimming, an unchanged label.
        if (Selected is not { } g) return null;
        label = label.Trim();
        if (label == g.Label) return null;
        if (Store.LabelProblem(label, g) is { } why) return why;
        Do(PathEdits.Rename(Store, g, label));
        Ed.Toast("Path " + g.Label + " is now " + label);
        return null;
    }

    // --- process and drawing ------------------------------------------------

    /// <summary>Runs every frame: the panel, the hover, the drag and the
    /// paths on the ground.</summary>
    public void Process(double dt)
    {
        // Runs before the early return; UpdatePanel itself does nothing while the tool is off.
        UpdatePanel();
        if (!Active && !ShowLayer)
        {
            // When the paths leave the screen they are cleared once. The key is reset to its -1
            // sentinel so the next showing redraws fully.
            if (_shown.Item1 != -1) { _vis.Clear(); _shown = (-1, 0, 0, 0, 0, 0, false, (default(Vector2), -1)); }
            return;
        }
        float s = Scale;
        // With the layer shown but the tool off there is no cursor, so no hover and no marker.
        Vector2? c = Active ? Cursor() : null;
        _hoverPt = -1;
        _hoverPath = -1;
        _hoverOn = null;
        if (Active && c is { } cur)
        {
            if (_dragPt >= 0)
            {
                if (Vector2.Distance(cur, _pressAt) > 0.5f) _dragMoved = true;
                if (_dragMoved) _dragTo = cur;
            }
            else if (Mode != PathMode.New && PickAt(cur) is { } h)
            {
                _hoverPath = h.Path.First;
                if (h.Path.First == _sel) _hoverPt = h.Point;
                _hoverOn = h.OnLine;
            }
        }
        // The marker shows the cursor in New mode. In Insert mode it shows the spot on a line, but
        // not while over a point of the selected path. Other modes show none.
        Vector2? show = Active && c is { } cc
            ? Mode switch
            {
                PathMode.New => cc,
                PathMode.Insert => _hoverOn is { } o && _hoverPt < 0 ? o : null,
                _ => null,
            }
            : null;
        _vis.ShowMarker(show,
            Mode == PathMode.New ? new Color(0.45f, 1f, 0.5f) : new Color(1f, 0.6f, 0.15f), s);
        _vis.ShowDraft(_draft,
            Mode == PathMode.New ? c : null, s);

        // The fixed part rebuilds only when it changes; the cursor itself is
        // one marker, moved every frame without touching them.
        int cam = (int)MathF.Round(MathF.Log(s) * 8);
        // cam is round(ln(s) × 8): s = 1 gives 0, s = 2 gives 6. Zooming redraws only after the
        // scale changes by about an eighth of an e-fold. The draft count is in the key so each
        // added point redraws, and the drag target is included only once the drag has moved.
        var key = (Store.Version, _sel, _selPt, _hoverPt, _hoverPath, cam, true,
            (_dragMoved ? _dragTo : default(Vector2), _draft?.Count ?? -1));
        // An unchanged key skips the rebuild and everything below it.
        if (key == _shown) return;
        _shown = key;
        var groups = Store.Groups();
        // A point being dragged is drawn where the cursor has it.
        if (_dragPt >= 0 && _dragMoved && Selected is { } sel
            && _dragPt < sel.Points.Count)
        {
            // The dragged point is drawn on a copied list that keeps its height Y. "with" makes a
            // new group, so the store is untouched until Release applies the move.
            var pts = sel.Points.ToList();
            pts[_dragPt] = new Vector3(_dragTo.X, pts[_dragPt].Y, _dragTo.Y);
            var live = new List<PathGroup>();
            foreach (var g in groups) live.Add(g.First == sel.First ? g with { Points = pts } : g);
            groups = live;
        }
        // The selection is highlighted only while the tool is on; with the layer alone no path
        // stands out.
        _vis.Show(groups, Active ? _sel : -1, _selPt, _hoverPt, _hoverPath, s,
            labels: true);
        Hint = HintText();
    }

    /// <summary>What the tool is waiting for, in a few words for the panel.</summary>
    string? HintText()
    {
        if (_draft is { } d)
            return $"{d.Count} point{(d.Count == 1 ? "" : "s")}: click on, Enter or right click finishes, "
                 + "Backspace takes one back, Esc cancels";
        if (_dragPt >= 0) return "drag the point; let go to place it";
        return Mode switch
        {
            PathMode.New => "click the first point of a new path",
            PathMode.Insert => "click on a line to put a point there",
            PathMode.Delete => "click a point to remove it, a line to delete its path",
            _ => Selected is { } g
                ? g.Label + ": drag a point, double-click the line to insert, Del removes "
                  + (_selPt < 0 ? "the path" : $"point {_selPt + 1}")
                : "click a path to select it",
        };
    }

    /// <summary>The status line: the mode, the hint and the ground under the cursor.</summary>
    public string StatusText(Vector3? ground)
    {
        // Height gets one decimal, while X and Z are rounded to whole metres.
        string g = ground is { } gg ? $"ground {gg.Y:0.0} m at {gg.X:0}, {gg.Z:0}" : "no ground";
        string m = Mode switch
        {
            PathMode.New => "NEW PATH",
            PathMode.Insert => "INSERT POINT",
            PathMode.Delete => "DELETE",
            _ => "EDIT PATHS",
        };
        return $"{m}    {Hint}    |    {g}";
    }

    // --- what the editor asks the tool for ------------------------------------

    /// <summary>The five buttons of the paths layer, in the tools column.</summary>
    public void BuildPalette(VBoxContainer tools, float s)
    {
        // Cleared first so building the palette again does not keep buttons that were freed.
        _modeButtons.Clear();
        tools.AddChild(new HSeparator());
        var title = new Label { Text = "PATHS" };
        EditorStyle.Title(title, 18 * s);
        tools.AddChild(title);

        // One group makes the mode buttons exclusive; AllowUnpress lets the pressed one be
        // released.
        var group = new ButtonGroup { AllowUnpress = true };
        foreach (var (m, key, glyph, tip) in Modes)
        {
            var b = EditorStyle.Button(key.Length == 0 ? "    " + glyph : $"{key}   {glyph}",
                () => SetMode(m), s, toggle: true);
            b.ButtonGroup = group;
            b.TooltipText = tip;
            b.Alignment = HorizontalAlignment.Left;
            b.CustomMinimumSize = new Godot.Vector2(178 * s, 30 * s);
            tools.AddChild(b);
            _modeButtons[m] = b;
        }
        _layerButton = EditorStyle.Button("    SHOW PATHS", ToggleLayer, s, toggle: true);
        _layerButton.TooltipText = "Show the paths over the ground while another tool is in use";
        _layerButton.Alignment = HorizontalAlignment.Left;
        _layerButton.CustomMinimumSize = new Godot.Vector2(178 * s, 30 * s);
        tools.AddChild(_layerButton);
    }

    void ToggleLayer()
    {
        // Static, so every PathTool shares the setting.
        ShowLayer = !ShowLayer;
        Ed.Toast(ShowLayer ? "Paths shown with every tool" : "Paths shown with the path tool only");
        SyncPanel();
    }

    /// <summary>The panel on the right while the tool is in use: the selected
    /// path's label, its size, the list of every path on the map.</summary>
    public void BuildPanel(Control root, float s, Control brushPanel)
    {
        _brushPanel = brushPanel;
        _panel = new PanelContainer { Name = "PathPanel", Visible = false };
        // Anchored to the top right corner and grown leftwards, so the panel's right edge stays 14
        // px (scaled) in from the screen edge.
        _panel.AnchorLeft = 1; _panel.AnchorRight = 1;
        _panel.AnchorTop = 0; _panel.AnchorBottom = 0;
        _panel.OffsetRight = -14 * s;
        _panel.OffsetTop = 70 * s;
        _panel.GrowHorizontal = Control.GrowDirection.Begin;
        _panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        root.AddChild(_panel);

        var body = new VBoxContainer { CustomMinimumSize = new Godot.Vector2(290 * s, 0) };
        body.AddThemeConstantOverride("separation", (int)(6 * s));
        _panel.AddChild(EditorStyle.Scrolling(body, s, 70, 60));

        var title = new Label { Text = "PATH" };
        EditorStyle.Title(title, 18 * s);
        body.AddChild(title);
        var cap = new Label { Text = "PATH LABEL" };
        EditorStyle.Body(cap, 15 * s);
        body.AddChild(cap);
        _label = new LineEdit
        {
            MaxLength = 39,
            SelectAllOnFocus = true,
            PlaceholderText = "select a path",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _label.AddThemeFontOverride("font", HudStyle.Bold);
        _label.AddThemeFontSizeOverride("font_size", (int)(18 * s));
        _label.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _label.AddThemeStyleboxOverride("normal", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s,
            new Color(HudStyle.Edge, 0.3f), 6));
        _label.AddThemeStyleboxOverride("focus", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s,
            HudStyle.Amber, 6));
        // Enter applies the label and drops focus. Dropping focus fires FocusExited, and the
        // second ApplyLabel then finds the label unchanged and does nothing.
        _label.TextSubmitted += text => { ApplyLabel(text); GetViewport().GuiReleaseFocus(); };
        _label.FocusExited += () => ApplyLabel(_label.Text); // losing focus applies the label
        _label.TextChanged += text =>
        {
            // Each keystroke checks the typed label; the selected path's own current label shows
            // no problem.
            if (Selected is { } g) Note(text.Trim() == g.Label ? null : Store.LabelProblem(text.Trim(), g));
        };
        body.AddChild(_label);
        _labelNote = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_labelNote, 14 * s, color: HudStyle.Danger);
        body.AddChild(_labelNote);
        _info = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_info, 15 * s);
        body.AddChild(_info);
        _script = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_script, 14 * s, italic: true);
        body.AddChild(_script);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(6 * s));
        _delPoint = EditorStyle.Button("DELETE POINT", () =>
        { if (Selected is { } g && _selPt >= 0) DeletePoint(g, _selPt); }, s, 17);
        _delPoint.TooltipText = "Delete or Backspace: remove the selected point";
        _delPoint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _delPath = EditorStyle.Button("DELETE PATH", () =>
        { if (Selected is { } g) AskDelete(g); }, s, 17);
        _delPath.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(_delPoint);
        row.AddChild(_delPath);
        body.AddChild(row);

        body.AddChild(new HSeparator());
        _listTitle = new Label();
        EditorStyle.Body(_listTitle, 15 * s);
        body.AddChild(_listTitle);
        _list = new ItemList
        {
            CustomMinimumSize = new Godot.Vector2(0, 200 * s),
            AllowReselect = true,
            SelectMode = ItemList.SelectModeEnum.Single,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _list.AddThemeFontOverride("font", HudStyle.Bold);
        _list.AddThemeFontSizeOverride("font_size", (int)(15 * s));
        _list.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _list.AddThemeColorOverride("font_selected_color", HudStyle.Ink);
        _list.AddThemeColorOverride("font_hovered_color", HudStyle.Amber);
        _list.AddThemeStyleboxOverride("panel", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.6f), 5, s, null, 4));
        _list.AddThemeStyleboxOverride("selected", EditorStyle.Flat(HudStyle.Amber, 4, s));
        _list.AddThemeStyleboxOverride("selected_focus", EditorStyle.Flat(HudStyle.Amber, 4, s));
        _list.AddThemeStyleboxOverride("hovered", EditorStyle.Flat(new Color(0.34f, 0.18f, 0.09f, 0.9f), 4, s));
        _list.ItemClicked += (i, _, _) =>
        { if (i >= 0 && i < _listed.Count) PickFromList(_listed[(int)i]); };
        body.AddChild(_list);

        _panelLayer = EditorStyle.Button("SHOW PATHS WITH EVERY TOOL", ToggleLayer, s, 17, true);
        _panelLayer.Alignment = HorizontalAlignment.Left;
        body.AddChild(_panelLayer);
        _note = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_note, 13 * s, italic: true);
        body.AddChild(_note);
        _hintL = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_hintL, 14 * s, color: HudStyle.Amber);
        body.AddChild(_hintL);
        _panelDirty = true;
        SyncPanel();
    }

    /// <summary>The label's problem, said under it.</summary>
    void Note(string? problem)
    {
        // Safe to call before BuildPanel or after the panel has been freed.
        if (_labelNote is null || !GodotObject.IsInstanceValid(_labelNote)) return;
        _labelNote.Visible = problem is not null;
        _labelNote.Text = problem ?? "";
    }

    void ApplyLabel(string text)
    {
        if (_syncing) return;
        // The note shows the refusal, if any. Otherwise the box is set back to the path's label,
        // for example the trimmed form of what was typed.
        Note(Rename(text));
        // Unless the rename was refused, the box shows the path's label.
        if (_labelNote is { Visible: false } && Selected is { } g && _label is not null)
            _label.Text = g.Label;
    }

    void PickFromList(PathGroup g)
    {
        // Picking from the list while the tool is off switches it on in Edit mode. The camera then
        // centres on the path's first point at ground height.
        if (!Active) SetMode(PathMode.Edit);
        Select(g.First, -1);
        if (g.Points.Count > 0)
        {
            var p = g.Points[0];
            Ed.Cam.FocusOn(new Vector3(p.X, Ed.GroundAt(p.X, p.Z), p.Z));
        }
    }

    public void SyncPanel()
    {
        foreach (var (m, b) in _modeButtons)
            if (GodotObject.IsInstanceValid(b)) b.SetPressedNoSignal(Active && m == Mode);
        if (_layerButton is not null && GodotObject.IsInstanceValid(_layerButton))
            _layerButton.SetPressedNoSignal(ShowLayer);
        if (_panel is null || !GodotObject.IsInstanceValid(_panel)) return;
        _panel.Visible = Active;
        // The brush panel shares the space, so it is hidden while the path panel is showing.
        if (Active && _brushPanel is not null && GodotObject.IsInstanceValid(_brushPanel))
            _brushPanel.Visible = false;
        _panelLayer?.SetPressedNoSignal(ShowLayer);
        _panelDirty = true;
    }

    void UpdatePanel()
    {
        // The hint line is refreshed every frame the tool is on; the rest only when dirty.
        if (!Active || _panel is null || !GodotObject.IsInstanceValid(_panel)) return;
        if (_hintL is not null) _hintL.Text = Hint;

        if (!_panelDirty) return;
        _panelDirty = false;
        _syncing = true;
        var groups = Store.Groups();
        var g = Selected;
        // A box the user is typing in is not overwritten.
        if (_label is not null && !_label.HasFocus())
        {
            _label.Text = g?.Label ?? "";
            _label.Editable = g is not null;
        }
        if (g is null) Note(null);
        if (_info is not null)
            _info.Text = g is null
                ? "Click a path, or pick it from the list"
                : $"{g.Points.Count} point{(g.Points.Count == 1 ? "" : "s")}, "
                  + $"{PathEdits.Length(g.Points):0} m"
                  + (g.Entries.Count > 1 ? $"; the script's table holds it {g.Entries.Count} times "
                                         + "(one copy for each place that names it), all edited together" : "");
        if (_script is not null) _script.Text = g is null ? "" : ScriptText(g);
        // Delete Point is off with no point selected or on a one-point path, matching the store's
        // refusal to empty a path.
        if (_delPoint is not null) _delPoint.Disabled = g is null || _selPt < 0 || g.Points.Count <= 1;
        if (_delPath is not null)
        { _delPath.Disabled = g is null || Store.WhyNotDelete(g) is not null;
            // WhyNotDelete's reason doubles as the tooltip, so a disabled button explains itself.
            _delPath.TooltipText = (g is null ? null : Store.WhyNotDelete(g)) ?? "Delete the path (asks first)"; }
        if (_listTitle is not null) _listTitle.Text = $"PATHS ON THIS MAP   ({groups.Count})";
        _listed = groups;
        _list?.Clear();
        foreach (var each in groups)
        {
            // A trailing "*" marks paths the script names.
            bool used = Store.UsesOf(each).Any();
            int i = _list!.AddItem($"{each.Label}   {each.Points.Count} pt{(each.Points.Count == 1 ? "" : "s")}" +
                                   (used ? "   *" : ""));
            _list.SetItemTooltip(i, used ? "named by the map's script"
                : each.First >= Store.Fixed ? "added in the editor" : "the script's");
            // The selected row is highlighted and scrolled into view. Other rows take their path's
            // colour, lightened to read on the dark list.
            if (each.First == _sel) { _list.Select(i); _list.EnsureCurrentIsVisible(); }
            else _list.SetItemCustomFgColor(i, PathVisuals.Colour(each.First, false).Lightened(0.3f));
        }
        if (_note is not null)
            _note.Text = Store.HasScript
                ? "* named by the mission's script. It names paths by their place in its table: "
                  + "its own can be reshaped and renamed, not deleted. A new path is saved with the map; "
                  + "the script cannot order a car along it."
                : "This map has no script: its paths are saved with it for a script to use.";
        _syncing = false;
    }

    /// <summary>What the script names this path, for the panel.</summary>
    string ScriptText(PathGroup g)
    {
        if (!Store.HasScript) return "No script on this map names it.";
        // Groups the script's uses by Op, giving text such as "Op (2)" per kind.
        var uses = Store.UsesOf(g).GroupBy(u => u.Op)
            .Select(x => $"{x.Key} ({x.Count()})").ToList();
        return uses.Count == 0
            ? g.First < Store.Fixed ? "Not found in the script's orders (it may pick it while it runs)."
                                    : "Added in the editor: the script does not name it."
            : "The script names it: " + string.Join(", ", uses);
    }

    // --- the editor script ----------------------------------------------------

    /// <summary>Argument i, read as a number in the invariant culture.</summary>
    static float F(string[] a, int i) =>
        float.Parse(a[i], CultureInfo.InvariantCulture);

    /// <summary>One command of the editor script: the verb, then its
    /// comma-separated arguments.</summary>
    public void Script(string line)
    {
        // Splits at the first comma: "click,10,20,double" gives verb "click" and args 10, 20,
        // double. A line without a comma has no args.
        var (verb, args) = line.IndexOf(',') is var i and >= 0
            ? (line[..i], line[(i + 1)..].Split(','))
            : (line, Array.Empty<string>());
        switch (verb)
        {
            case "mode":
                // Mode names are matched ignoring case.
                SetMode(Enum.Parse<PathMode>(args[0], true));
                break;
            case "click":
                _virtual = new Vector2(F(args, 0), F(args, 1));
                // A click is a press and an immediate release, so it never moves a point.
                Press(args.Length > 2 && args[2] == "double");
                Release();
                break;
            case "drag":
            {
                var from = new Vector2(F(args, 0), F(args, 1));
                // A drag applies MovePoint directly and skips the press, threshold and release of
                // the mouse path.
                if (PickAt(from) is not { Point: >= 0 } g)
                { GD.Print("editor paths: no point to drag there"); break; }
                Select(g.Path.First, g.Point);
                Do(PathEdits.MovePoint(Store, g.Path, g.Point, new Vector2(F(args, 2), F(args, 3))));
                _virtual = new Vector2(F(args, 2), F(args, 3));
                break;
            }
            case "cursor":
                // "cursor,off" gives the cursor back to the mouse.
                _virtual = args[0] == "off" ? null : new Vector2(F(args, 0), F(args, 1));
                break;
            case "finish":
                Finish();
                break;
            case "insert":
            {
                _virtual = new Vector2(F(args, 0), F(args, 1));
                if (PickAt(_virtual.Value) is not { Segment: >= 0 } h)
                { GD.Print("editor paths: no line to insert on there"); break; }
                InsertAt(h.Path, h.Segment, h.OnLine, false);
                break;
            }
            case "select":
                _virtual = new Vector2(F(args, 0), F(args, 1));
                if (PickAt(_virtual.Value) is { } n) Select(n.Path.First, n.Point);
                else Select(-1, -1);
                break;
            case "delete":
                if (PickAt(new Vector2(F(args, 0), F(args, 1))) is not { } d) break;
                // Only points are deleted; a hit on a line does nothing here.
                if (d.Point >= 0) { Select(d.Path.First, d.Point); DeletePoint(d.Path, d.Point); }
                break;
            case "deletepath":
                if (PickAt(new Vector2(F(args, 0), F(args, 1))) is { } e)
                { Select(e.Path.First, -1); AskDelete(e.Path); }
                break;
            case "label":
                // The args are joined back with commas, so a label containing commas survives the
                // split.
                if (Rename(string.Join(",", args)) is { } why)
                    GD.Print("editor paths: label refused: " + why);
                break;
            case "layer":
                // "layer" alone, or with any argument but "0", shows the paths with every tool.
                ShowLayer = args.Length == 0 || args[0] != "0";
                SyncPanel();
                break;
            case "off":
                Deactivate();
                break;
            case "log":
                foreach (var g in Store.Groups())
                    GD.Print($"editor paths: {g.First} {g.Label} x{g.Entries.Count}: "
                        + string.Join(" ", g.Points.Select(p => $"({p.X:0.#},{p.Z:0.#})")));
                // Prints the table size, the store version and how large the mission's override
                // is.
                GD.Print($"editor paths: table {Store.Count}, version {Store.Version}, override "
                    + (Ed.Builder.World.Mission.FsmOverride is { } x ? x.Length + " bytes" : "none"));
                break;
            default:
                GD.PrintErr("editor script: path: unknown command " + verb);
                break;
        }
        // Every command, known or not, marks the panel for a rebuild.
        _panelDirty = true;
    }
}
