/*
 * Builds a modal Godot form with a title, an optional note, one labelled text field per entry in
 * Fields, an error line and OK/CANCEL buttons. _Ready builds the whole node tree from the
 * init-only properties, so they must be set before the node enters the tree. Enter in any field,
 * or the OK button, runs Submit, which trims every value and runs Check. If Check returns a
 * message, it is shown and the form stays; otherwise the values go to Ok. Escape and the CANCEL
 * button call Cancel, and nothing here frees the node, so closing is left to those callbacks. Two
 * factories build the new-flat-map and save-as forms, which check names against the install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Vfs;
using static I76.Editor.MapSaver;

namespace I76.Game.Editor;

/// <summary>
/// A modal form of labelled fields. Enter in a field submits, and Escape cancels.
/// Check returns the problem with the fields as given, or null when they pass.
/// </summary>
public partial class FormDialog : Control
{
    public required string Title { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Each entry becomes one row, and MaxLength caps what can be typed in it; the order of entries
    /// is the order of the values array given to Check and Ok.
    /// </summary>
    public required (string Label, string Value, int MaxLength)[] Fields { get; init; }
    public string OkText { get; init; } = "OK";
    /// <summary>
    /// Returns an error message, or null when the values pass; leaving it unset lets every submit
    /// through.
    /// </summary>
    public Func<string[], string?>? Check { get; init; }
    public required Action<string[]> Ok { get; init; }
    public required Action Cancel { get; init; }

    /// <summary>
    /// Assigned in _Ready, so Submit is only usable after the node is ready.
    /// </summary>
    Label _error = null!;
    readonly List<LineEdit> _edits = new List<LineEdit>();

    public override void _Ready()
    {
        // Every pixel size below is multiplied by this factor. It is the viewport height over
        // 1080, clamped to 0.8–2.4: a 720-px-tall window gives 0.667, raised to 0.8, and a 2160-px
        // one gives 2.
        float s = Math.Clamp(GetViewportRect().Size.Y / 1080f, 0.8f, 2.4f);

        // Covers the whole screen; the panel sits centred in it.
        SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Together with the full-rect preset, this swallows clicks across the whole screen.
        MouseFilter = MouseFilterEnum.Stop; // no clicks fall through to the editor

        // The dimming backdrop ignores the mouse so that clicks reach this root control, which
        // stops them.
        AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.55f),
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore });
        // With all four anchors at the centre and growing both ways, the panel stays centred as it
        // sizes to its content.
        var box = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            GrowHorizontal = Control.GrowDirection.Both, GrowVertical = Control.GrowDirection.Both,
        };
        box.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        AddChild(box);

        var col = new VBoxContainer { CustomMinimumSize = new Vector2((float)(520 * s), 0) };
        col.AddThemeConstantOverride("separation", (int)(10 * s));
        box.AddChild(col);

        var title = new Label { Text = Title };
        EditorStyle.Title(title, (float)(28 * s));
        col.AddChild(title);
        if (Text.Length > 0)
        {
            var note = new Label { Text = Text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            EditorStyle.Body(note, (float)(16 * s), true);
            col.AddChild(note);
        }

        foreach ((string label, string value, int max) in Fields)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", (int)(10 * s));
            var name = new Label { Text = label, CustomMinimumSize = new Vector2((float)(190 * s), 0) };
            EditorStyle.Body(name, (float)(17 * s));
            row.AddChild(name);
            var edit = new LineEdit
            {
                Text = value, MaxLength = max,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, SelectAllOnFocus = true,
            };
            edit.AddThemeFontOverride("font", I76.Game.Net.HudStyle.Bold);
            edit.AddThemeFontSizeOverride("font_size", (int)(18 * s));
            edit.AddThemeColorOverride("font_color", I76.Game.Net.HudStyle.Parchment);
            edit.AddThemeStyleboxOverride("normal", EditorStyle.Flat(
                new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s,
                new Color(I76.Game.Net.HudStyle.Edge, 0.3f), 6f));
            edit.AddThemeStyleboxOverride("focus", EditorStyle.Flat(
                new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s, I76.Game.Net.HudStyle.Amber, 6f));
            // The submitted text is ignored because Submit reads every field itself.
            edit.TextSubmitted += _ => Submit();
            row.AddChild(edit);
            _edits.Add(edit);
            col.AddChild(row);
        }

        // Check's messages replace this text, and a later successful submit does not clear it.
        _error = new Label { Text = " ", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_error, (float)(16 * s), color: I76.Game.Net.HudStyle.Danger);
        col.AddChild(_error);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", (int)(10 * s));
        buttons.AddChild(EditorStyle.Button(OkText, Submit, s, 22));
        buttons.AddChild(EditorStyle.Button("CANCEL", () => Cancel(), s, 22));
        col.AddChild(buttons);

        // Focusing the first field lets the user type and press Enter at once; a form with no
        // fields focuses nothing.
        if (_edits.Count > 0) _edits[0].GrabFocus();
    }

    void Submit()
    {
        // Both Check and Ok see the trimmed values, so surrounding spaces never reach the
        // callbacks.
        string[] values = _edits.Select(e => e.Text.Trim()).ToArray();
        string? problem = Check?.Invoke(values);
        if (problem != null)
        {
            _error.Text = problem;
            return;
        }
        Ok(values);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only a fresh Escape press counts, not a key-repeat echo. Marking it handled keeps it
        // from reaching the editor underneath.
        if (e is InputEventKey { Pressed: true, Echo: false } k && k.Keycode == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            Cancel();
        }
    }

    /// <summary>A new, flat map, modal and on top of everything.</summary>
    public static FormDialog NewFlatMap(GameInstall install,
        Action<string, string, int, double> ok, Action cancel) =>
        new FormDialog
        {
            Title = "NEW FLAT MAP",
            Text = "A flat map with a spawn in the middle, saved to the game's addon folder. "
                 + "Its sky and light are a Nitro arena's.",
            Fields = new[]
            {
                (Label: "Name (1-8 letters, digits, _)", Value: "myarena", MaxLength: 8),
                (Label: "Listed name (15)", Value: "My Arena", MaxLength: 15),
                (Label: "Size in tiles (1-4)", Value: "2", MaxLength: 1),
                (Label: "Height (m)", Value: "10", MaxLength: 6),
            },
            OkText = "CREATE",
            Check = v =>
            {
                // The checks run in order and the first failure's message is returned, so only one
                // problem is shown at a time.
                if (!ValidName(v[0])) return "The name is 1 to 8 letters, digits and underscores.";
                if (!ValidDisplayName(v[1])) return "The listed name is 1 to 15 characters.";
                if (!int.TryParse(v[2], out int n) || n is < 1 or > 4)
                    return "The size is 1 to 4 tiles a side (640 m each).";
                // NumberStyles.Float with the invariant culture accepts "10.5" and "1e2" (100) but
                // rejects "10,5". The accepted range is 0 through 409.5 inclusive.
                if (!double.TryParse(v[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double h)
                    || h is < 0 or > 409.5)
                    return "The height is 0 to 409.5 m.";
                // The clash lookup runs only after the name has passed the format checks.
                if (NameTaken(install, v[0])) return "A map of that name exists.";
                return null;
            },
            Ok = v => ok(v[0], v[1], int.Parse(v[2]),
                double.Parse(v[3], System.Globalization.CultureInfo.InvariantCulture)),
            Cancel = cancel,
        };

    /// <summary>Save as, with the current name filled in.</summary>
    public static FormDialog SaveAs(GameInstall install, string name, string listed,
        Action<string, string> ok, Action cancel) =>
        new FormDialog
        {
            Title = "SAVE AS",
            Text = "Saved to the game's addon folder. The stock maps are never written over.",
            Fields = new[]
            {
                (Label: "Name (1-8 letters, digits, _)", Value: name, MaxLength: 8),
                (Label: "Listed name (15)", Value: listed.Length > 15 ? listed[..15] : listed, MaxLength: 15),
            },
            OkText = "SAVE",
            Check = v =>
            {
                // These are the same name checks as the flat-map form, without the size and height
                // fields.
                if (!ValidName(v[0])) return "The name is 1 to 8 letters, digits and underscores.";
                if (!ValidDisplayName(v[1])) return "The listed name is 1 to 15 characters.";
                if (NameTaken(install, v[0])) return "A map of that name exists.";
                return null;
            },
            Ok = v => ok(v[0], v[1]),
            Cancel = cancel,
        };

    /// <summary>
    /// A name counts as taken whenever the install's mission lookup returns anything for it.
    /// </summary>
    static bool NameTaken(GameInstall install, string name) => install.FindMission(name) != null;
}
