/*
 * Builds and refreshes the object editor's two right-hand panels and routes mouse and keyboard
 * input to the editor's tools. BuildSidePanels creates the inspector and map check containers.
 * UiChecksChanged and UiSelectionChanged clear and refill those containers from Issues, Layer and
 * Selection, so BuildSidePanels must run before either shows anything. The inspector's widgets
 * write back through EditRecord, SetNumber, MoveCheckpoint and MoveTo, and MoveTo pushes its
 * change onto Undo. HandleMouse and HandleKey return true when they consume an event and false so
 * that other handlers can take it.
 */
using Godot;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Mission.Edit;
using I76.Game.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace I76.Game.Editor.Objects;

/// <summary>
/// The object editor's side panels, map check, inspector and input dispatch.
/// </summary>
public partial class ObjectEditor : Node
{
    // --- side panels -------------------------------------------------------

    /// <summary>The right-hand inspector, visible only while something is selected, and the map
    /// check panel anchored to the bottom right.</summary>
    void BuildSidePanels(Control root, float s)
    {
        // Both horizontal anchors sit at the right edge and GrowHorizontal is Begin, so the panel
        // widens leftwards from its right offset as content grows; every offset is multiplied by s
        // so the layout scales with the UI.
        _inspector = new PanelContainer { Name = "ObjectInspector", Visible = false };
        _inspector.AnchorLeft = 1f; _inspector.AnchorRight = 1f;
        _inspector.AnchorTop = 0f; _inspector.AnchorBottom = 0f;
        _inspector.OffsetRight = -14f * s;
        _inspector.OffsetTop = 70f * s;
        _inspector.GrowHorizontal = Control.GrowDirection.Begin;
        _inspector.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        root.AddChild(_inspector);
        _inspectBox = new VBoxContainer { CustomMinimumSize = new Vector2(280 * s, 0) };
        _inspectBox.AddThemeConstantOverride("separation", (int)(5 * s));
        _inspector.AddChild(EditorStyle.Scrolling(_inspectBox, s, 70f, 502f));

        // Anchored to the bottom-right corner and growing up and left, so the bottom offset fixes
        // its lower edge while taller content pushes it upwards.
        _checks = new PanelContainer { Name = "MapCheck", Visible = false };
        _checks.AnchorLeft = 1f; _checks.AnchorRight = 1f;
        _checks.AnchorTop = 1f; _checks.AnchorBottom = 1f;
        _checks.OffsetRight = -14f * s;
        _checks.GrowHorizontal = Control.GrowDirection.Begin;
        _checks.GrowVertical = Control.GrowDirection.Begin;
        _checks.OffsetBottom = -382f * s;
        _checks.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        root.AddChild(_checks);
        _checkBox = new VBoxContainer { CustomMinimumSize = new Vector2(280 * s, 0) };
        _checkBox.AddThemeConstantOverride("separation", (int)(4 * s));
        _checks.AddChild(EditorStyle.Scrolling(_checkBox, s, 330f, 382f));
    }

    /// <summary>The map check as a panel: one line of counts, then the findings worst-first.</summary>
    void UiChecksChanged()
    {
        // Returns quietly if the panel has not been built yet or has been freed, so this refresh
        // can be called at any time.
        if (_checkBox == null || !GodotObject.IsInstanceValid(_checkBox)) return;
        // Children are detached before QueueFree because a queued node stays in the container
        // until the end of the frame, and without RemoveChild the old rows would share the layout
        // with the new ones.
        foreach (var child in _checkBox.GetChildren(false)) { _checkBox.RemoveChild(child); child.QueueFree(); }
        var (mode, teams) = ModeNow;
        // With Capture and two teams, for example, the title reads "MAP CHECK  -  CAPTURE THE
        // FLAG, 2 TEAMS".
        string label = mode switch
        {
            MapMode.Race => "RACE",
            MapMode.Capture => $"CAPTURE THE FLAG, {teams} TEAMS",
            MapMode.Melee => "MELEE",
            _ => "MAP",
        };
        var title = new Label { Text = $"MAP CHECK  -  {label}" };
        EditorStyle.Title(title, 17 * _s);
        _checkBox.AddChild(title);

        int spawns = Layer.Spawns.Count(), flags = Layer.Flags.Count();
        int checkpoints = Layer.Checkpoints.Count(), regens = Layer.Regens.Count();
        // Flags are counted only in Capture and checkpoints only in Race; in a Race map with 8
        // spawns, 2 regens and 5 checkpoints the line is "8 spawns   2 regens   5 checkpoints".
        var counts = new Label
        {
            Text = $"{spawns} spawns   {regens} regens"
                + (mode == MapMode.Capture ? $"   {flags} flags" : "")
                + (mode == MapMode.Race ? $"   {checkpoints} checkpoints" : ""),
        };
        EditorStyle.Body(counts, 14 * _s, true);
        _checkBox.AddChild(counts);

        // "Ready to play." appears only when the list is completely empty, so a single warning or
        // note is enough to suppress it.
        if (Issues.Count == 0)
        {
            var ok = new Label { Text = "Ready to play." };
            EditorStyle.Body(ok, 15 * _s, false, new Color(0.55f, 0.95f, 0.5f));
            _checkBox.AddChild(ok);
        }
        // Eight rows at most.
        foreach (var issue in Issues.OrderByDescending(i => i.Severity).Take(8))
        {
            // Colour and tag come from the same severity; anything other than Error or Warning
            // gets dim text and no tag, and LINQ's stable sort keeps equal severities in their
            // order in Issues.
            Color c = issue.Severity switch
            {
                Severity.Error => HudStyle.Danger,
                Severity.Warning => HudStyle.Amber,
                _ => HudStyle.ParchmentDim,
            };
            string tag = issue.Severity switch { Severity.Error => "ERROR  ", Severity.Warning => "WARNING  ", _ => "" };
            var line = new Label { Text = tag + issue.Message, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(270 * _s, 0) };
            EditorStyle.Body(line, 14 * _s, false, c);
            _checkBox.AddChild(line);
        }
        // With 11 issues, for example, eight rows are shown and then "... and 3 more".
        if (Issues.Count > 8)
        {
            var more = new Label { Text = $"... and {Issues.Count - 8} more" };
            EditorStyle.Body(more, 14 * _s, true);
            _checkBox.AddChild(more);
        }
        // Visibility follows Active on every refresh, so the panel stays hidden while this
        // sub-editor is inactive.
        if (_checks != null) _checks.Visible = Active;
    }

    /// <summary>The inspector: rebuilt from the selection, hidden while nothing is selected.</summary>
    void UiSelectionChanged()
    {
        if (_inspectBox == null || !GodotObject.IsInstanceValid(_inspectBox)) return;
        foreach (var child in _inspectBox.GetChildren(false)) { _inspectBox.RemoveChild(child); child.QueueFree(); }
        // The inspector shows only while the editor is active and something is selected; the map
        // check's visibility is reasserted here as well.
        if (_inspector != null) _inspector.Visible = Active && Selection.Count > 0;
        if (_checks != null) _checks.Visible = Active;
        if (Selection.Count == 0) return;

        float s = _s;
        if (Selection.Count > 1)
        {
            Heading($"{Selection.Count} OBJECTS");
            // Names are grouped case-insensitively and only the four largest groups are shown;
            // three "Tree", two "tree" and one "rock" give "tree x5   rock x1".
            var groups = Selection.GroupBy(e => e.Name.ToLowerInvariant())
                .OrderByDescending(g => g.Count()).Take(4)
                .Select(g => $"{g.Key} x{g.Count()}");
            var names = new Label { Text = string.Join("   ", groups), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            EditorStyle.Body(names, 14 * s, true);
            _inspectBox.AddChild(names);
        }
        else
        {
            var one = Selection[0];
            var item = ItemOf(one.Name);
            // For checkpoints, a Number below 99 is an ordinary checkpoint and 99 or more is the
            // finish line; for flags, Number is the team.
            string head = one.Role switch
            {
                MapRole.Spawn => "SPAWN POINT",
                MapRole.Regen => "REGEN PAD",
                MapRole.Checkpoint => one.Data.Number < 99 ? $"CHECKPOINT {one.Data.Number}" : "FINISH LINE",
                MapRole.Flag => $"TEAM {one.Data.Number} FLAG",
                _ => one.Name.ToUpperInvariant(),
            };
            Heading(head);

            if (one.Role == MapRole.Object)
            {
                // A blank or whitespace-only name is ignored, but a name that is kept is stored
                // untrimmed, and the map check refreshes either way.
                Field("NAME", EditField(one.Name, v => { if (v.Trim().Length > 0) EditRecord(one, r => r.Name = v, "Rename " + one.Name); UiChecksChanged(); }));
                var type = new OptionButton { FocusMode = Control.FocusModeEnum.None };
                uint[] seenTypes = item?.TypesSeen;
                // Lists the types the catalogue item has seen, or a default set when it has none;
                // the current type is always unioned in so that IndexOf finds it. Seen {3, 2} with
                // current type 28 gives 2, 3, 1c.
                List<uint> seen = (seenTypes is { Length: > 0 } ? seenTypes : new uint[] { 2, 3, 4, 11, 12 })
                    .Union([one.Data.ObjectType]).OrderBy(t => t).ToList();
                foreach (var t in seen) type.AddItem($"{t:x}  {TypeName(t)}");
                type.Selected = seen.IndexOf(one.Data.ObjectType);
                // The chosen index maps back through the same sorted list the lambda captured.
                type.ItemSelected += v => { EditRecord(one, r => r.ObjectType = seen[(int)v], "Retype " + one.Name); UiChecksChanged(); };
                Field("TYPE", type);
            }
            else if (one.Role == MapRole.Spawn)
            {
                var team = new OptionButton { FocusMode = Control.FocusModeEnum.None };
                // Index 0 means any team (melee) and 1 to 4 are teams; the clamp only picks what
                // is displayed for an out-of-range Number, and the chosen index is written back
                // unchanged.
                for (int t = 0; t <= 4; t++) team.AddItem(t == 0 ? "any (melee)" : $"team {t}");
                team.Selected = Mathf.Clamp(one.Data.Number, 0, 4);
                team.ItemSelected += v => SetNumber(f => f.Number = (int)v);
                Field("TEAM", team);
            }
            else if (one.Role == MapRole.Flag)
            {
                var team = new OptionButton { FocusMode = Control.FocusModeEnum.None };
                for (int t = 1; t <= 4; t++) team.AddItem($"team {t}");
                // Flags store teams 1 to 4 while the list indexes 0 to 3, hence the -1 when
                // displaying and +1 when saving.
                team.Selected = Mathf.Clamp(one.Data.Number - 1, 0, 3);
                team.ItemSelected += v => SetNumber(f => f.Number = (int)v + 1);
                Field("TEAM", team);
            }
            else if (one.Role == MapRole.Checkpoint)
            {
                var order = new HBoxContainer();
                order.AddThemeConstantOverride("separation", (int)(5 * s));
                order.AddChild(EditorStyle.Button("EARLIER", () => MoveCheckpoint(one, -1), s, 17));
                order.AddChild(EditorStyle.Button("LATER", () => MoveCheckpoint(one, 1), s, 17));
                _inspectBox.AddChild(order);
                // The number is read when the button is clicked: a finish line becomes an ordinary
                // checkpoint numbered by the count of checkpoints below 99, so three ordinary ones
                // give 3, while anything else becomes 99.
                _inspectBox.AddChild(EditorStyle.Button(one.Data.Number >= 99 ? "MAKE AN ORDINARY CHECKPOINT" : "MAKE THE FINISH LINE (99)",
                    () => { SetNumber(f => f.Number = one.Data.Number >= 99 ? Layer.Checkpoints.Count(c => c.Data.Number < 99) : 99); UiChecksChanged(); }, s, 17));
            }

            // Values are formatted and parsed with the invariant culture, so decimal commas in the
            // user's locale do not break them; text that does not parse falls back to the current
            // value. Heading is shown in degrees and converted back to radians, so a yaw of π/2
            // displays as "90".
            Field("X", EditField(one.Position.X.ToString("0.0", CultureInfo.InvariantCulture), v => MoveTo(one, ParseF(v, one.Position.X), one.Position.Z, one.Yaw), true));
            Field("Z", EditField(one.Position.Z.ToString("0.0", CultureInfo.InvariantCulture), v => MoveTo(one, one.Position.X, ParseF(v, one.Position.Z), one.Yaw), true));
            Field("HEADING", EditField((one.Yaw * 180f / MathF.PI).ToString("0", CultureInfo.InvariantCulture),
                v => MoveTo(one, one.Position.X, one.Position.Z, ParseF(v, one.Yaw * 180f / MathF.PI) * MathF.PI / 180f), true));
            // Footprint and height appear only for plain objects whose catalogue item reports a
            // positive area.
            if (item != null && item.Area > 0 && one.Role == MapRole.Object)
            {
                var dims = new Label
                {
                    Text = $"{item.Width:0.#} x {item.Depth:0.#} m, {item.Height:0.#} m high"
                        + (item.NeedsScript ? "\nneeds a mission script" : ""),
                };
                EditorStyle.Body(dims, 14 * s, true);
                _inspectBox.AddChild(dims);
            }
        }

        // This row is added for both single and multiple selections; the turn buttons always use
        // the unshifted step.
        var rotate = new HBoxContainer();
        rotate.AddThemeConstantOverride("separation", (int)(5 * s));
        rotate.AddChild(EditorStyle.Button("TURN  ,", () => RotateSelection(-SelectionStep(false)), s, 17));
        rotate.AddChild(EditorStyle.Button("TURN  .", () => RotateSelection(SelectionStep(false)), s, 17));
        rotate.AddChild(EditorStyle.Button("COPY", Copy, s, 17));
        _inspectBox.AddChild(rotate);
        _inspectBox.AddChild(EditorStyle.Button("BULLDOZE  Del", Bulldoze, s, 18));
    }

    /// <summary>Empty or non-numeric text is ignored, so a half-typed field cannot move anything.</summary>
    static float ParseF(string t, float fallback)
        => float.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Unknown codes map to an empty string, so the type list shows the bare hex value.
    /// </summary>
    static string TypeName(uint t) => t switch
    {
        2 => "solid", 3 => "breakable", 4 => "sign", 11 => "structure", 12 => "bridge",
        7 => "gate", 8 => "gun", 9 => "helicopter", 1 => "vehicle", _ => "",
    };

    /// <summary>An inspector move, committed as an undoable transform; no-op when nothing changes.</summary>
    void MoveTo(EditObject e, float x, float z, float yaw)
    {
        // If the position is within 0.005 on both axes and the wrapped yaw difference is within
        // 0.0001 rad, nothing is set or pushed onto Undo.
        var before = new Pose(e.Position, e.Yaw);
        if (MathF.Abs(before.Position.X - x) < 0.005f && MathF.Abs(before.Position.Z - z) < 0.005f
            && MathF.Abs(Snapping.Wrap(before.Yaw - yaw)) < 0.0001f) return;
        Layer.SetPose(e, new System.Numerics.Vector3(x, 0, z), yaw);
        // The after-pose is read back from e after SetPose, so the undo record holds whatever the
        // layer actually stored.
        Undo.Push(new ObjectCommands.Transform(Layer, [(e, before, new Pose(e.Position, e.Yaw))], "Move " + e.Name));
    }

    void UiFrame()
    {
        // Only reads Tool and discards the result, on each frame while the palette exists.
        if (_palette != null) _ = Tool;
    }

    void UiBox(Vector2? from, Vector2 to)
    {
        // A null start hides the rectangle; otherwise the corners are normalised, so dragging from
        // (100,50) to (40,80) gives position (40,50) and size (60,30).
        if (_boxRect == null) return;
        if (from == null) { _boxRect.Visible = false; return; }
        _boxRect.Visible = true;
        _boxRect.Position = new Vector2(Math.Min(from.Value.X, to.X), Math.Min(from.Value.Y, to.Y));
        _boxRect.Size = (from.Value - to).Abs();
    }

    // --- input -------------------------------------------------------------

    /// <summary>Mouse buttons that belong to this sub-editor.</summary>
    public bool HandleMouse(InputEventMouseButton mb)
    {
        // Returns false while inactive so that other sub-editors can take the click.
        if (!Active) return false;
        if (mb.ButtonIndex == MouseButton.Left)
        {
            // A release is consumed only in the Select tool while a drag is in progress.
            if (!mb.Pressed)
                return Tool == ObjectTool.Select && _drag != DragKind.None; // swallow the tail of a drag
            var pick = Mouse();
            if (Tool == ObjectTool.Place)
            {
                // The same click then starts a selection drag.
                if (Armed == null)
                {
                    SetTool(ObjectTool.Select); // nothing chosen to place: a click is a selection
                    BeginDrag(pick, mb.ShiftPressed, mb.AltPressed);
                    return true;
                }
                // After placing, control falls through to return true; shift is passed on to
                // PlaceHere.
                PlaceHere(mb.ShiftPressed);
            }
            else BeginDrag(pick, mb.ShiftPressed, mb.AltPressed);
            return true;
        }
        // Ctrl+wheel dollies the camera; the plain wheel turns the armed ghost.
        if (mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            float dir = mb.ButtonIndex == MouseButton.WheelUp ? 1 : -1;
            if (mb.CtrlPressed)
            {
                // Each notch scales the distance by 0.86 inwards or 1/0.86 outwards, clamped to
                // 6..3500: 100 becomes 86, then 73.96.
                float f = dir > 0 ? 0.86f : 1f / 0.86f;
                Cam.Distance = Mathf.Clamp(Cam.Distance * f, 6f, 3500f);
                return true;
            }
            // Any other wheel use falls through unconsumed.
            if (Tool == ObjectTool.Place && Armed != null)
            {
                TurnGhost(dir, mb.ShiftPressed);
                return true;
            }
        }
        return false;
    }

    /// <summary>One press: a discrete snap, or a free 1° with shift.</summary>
    void TurnGhost(float dir, bool free)
    {
        // Free turning is only allowed when the armed item's step is no coarser than the global
        // snap; the free path just wraps the angle, while the snapped path rounds to the item's
        // step.
        float step = Snapping.StepFor(Armed);
        if (step > Snapping.AngleStep) free = false; // a step coarser than the snap ignores shift
        float s = free ? MathF.PI / 180f : step;
        _yaw = free ? Snapping.Wrap(_yaw + dir * s) : Snapping.SnapAngle(_yaw + dir * s, step);
    }

    /// <summary>How far one press turns the selection: a quarter turn when every selected object is
    /// a hand piece, otherwise the snap step, or 1° with shift.</summary>
    float SelectionStep(bool free)
    {
        // For hand pieces the shift flag is ignored and every press turns 90°.
        if (Selection.Count > 0 && Selection.All(e => ObjectCatalogue.IsHandPiece(e.Name))) return MathF.PI / 2f;
        return free ? MathF.PI / 180f : Snapping.AngleStep;
    }

    public bool HandleKey(InputEventKey key)
    {
        // Ctrl combinations never reach the plain keys below. Ctrl+A works only in the Select tool
        // and selects all unlocked items, marking the selection dirty instead of rebuilding it;
        // Ctrl+C needs Active; Ctrl+V pastes even when inactive.
        if (key.CtrlPressed)
        {
            switch (key.Keycode)
            {
                case Key.A: if (Tool == ObjectTool.Select) { Selection.Clear(); Selection.AddRange(Layer.Items.Where(i => !i.Locked)); _selDirty = true; return true; } break;
                case Key.C: if (Active) { Copy(); return true; } break;
                case Key.V: Paste(); return true;
            }
            return false;
        }
        switch (key.Keycode)
        {
            // One key per tool.
            case Key.M: if (key.Echo) break; SetTool(ObjectTool.Select); return true;
            // These tool keys ignore held-key repeats but do not check Active; P also disarms and
            // reopens the current palette tab.
            case Key.P: if (key.Echo) break;
                SetTool(ObjectTool.Place);
                Disarm(); // back to the palette
                ShowTab(_tab);
                return true;
            case Key.J: if (key.Echo) break; ArmMarker(MarkerKind.Spawn); return true;
            case Key.R: if (key.Echo) break; ArmMarker(MarkerKind.Regen); return true;
            case Key.Y: if (key.Echo) break; ArmMarker(MarkerKind.Flag); return true;
            case Key.Z: if (key.Echo) break; ArmMarker(MarkerKind.Checkpoint); return true;
            case Key.Escape:
                // Backs out one step at a time: drag, armed ghost, selection, then the place tool.
                if (!Active || key.Echo) break;
                // Each press backs out only one level and consumes the key.
                if (_drag != DragKind.None) { CancelDrag(); return true; }
                if (Armed != null) { Disarm(); SetTool(ObjectTool.Select); return true; }
                if (Selection.Count > 0) { Selection.Clear(); _selDirty = true; return true; }
                if (Tool == ObjectTool.Place) { SetTool(ObjectTool.Select); return true; }
                break;
        }
        // Everything below requires the editor to be active.
        if (!Active) return false;
        // Computed once before the switch; with shift it is 1° unless every selected object is a
        // hand piece.
        float step = SelectionStep(key.ShiftPressed);
        switch (key.Keycode)
        {
            case Key.Comma: case Key.Period:
                float dir = key.Keycode == Key.Period ? 1 : -1;
                // There is no echo check here, so holding the key keeps turning; with an armed
                // ghost in the Place tool the ghost turns instead of the selection.
                if (Tool == ObjectTool.Place && Armed != null) TurnGhost(dir, key.ShiftPressed);
                else RotateSelection(dir * step);
                return true;
            case Key.X: case Key.Delete: case Key.Backspace:
                // Deleting works only in the Select tool and ignores key repeats.
                if (Tool != ObjectTool.Select || key.Echo) break;
                Bulldoze();
                return true;
            case Key.N: // cycle the snap
                if (key.Echo) break;
                CycleSnap();
                return true;
            case Key.L: // flatten ground: off / on
                if (key.Echo) break;
                // UiToolChanged redraws the tool display and a toast reports the new state.
                Flatten = !Flatten;
                UiToolChanged();
                Ed.Toast(Flatten ? "Flatten ground under buildings: on" : "Flatten ground: off");
                return true;
            // A repeat falls out of the switch and returns false.
            case Key.T: if (!key.Echo) { CycleTeam(); return true; } break;
        }
        return false;
    }
}
