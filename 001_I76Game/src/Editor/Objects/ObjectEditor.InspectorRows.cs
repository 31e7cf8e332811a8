using System;
using System.Linq;
using Godot;
using I76.Editor.Objects;
using I76.Formats.Mission.Edit;
using I76.Game.Net;

namespace I76.Game.Editor.Objects;

public partial class ObjectEditor : Node
{
    // === The inspector's rows ===

    /// <summary>The inspector's title line.</summary>
    void Heading(string text)
    {
        var l = new Label { Text = text };
        EditorStyle.Title(l, 17 * _s);
        _inspectBox.AddChild(l);
    }

    /// <summary>A caption and its control on one inspector row.</summary>
    void Field(string label, Control c)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(8 * _s));
        var l = new Label { Text = label, CustomMinimumSize = new Vector2(90 * _s, 0) };
        EditorStyle.Body(l, 15 * _s, true);
        row.AddChild(l);
        c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(c);
        _inspectBox.AddChild(row);
    }

    /// <summary>A text box that hands its text to <paramref name="commit"/> on Enter or when it loses focus.</summary>
    Godot.LineEdit EditField(string text, Action<string> commit, bool numeric = false)
    {
        var e = new Godot.LineEdit { Text = text, SelectAllOnFocus = true,
                               Alignment = numeric ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        e.AddThemeFontOverride("font", HudStyle.Bold);
        e.AddThemeFontSizeOverride("font_size", (int)(16 * _s));
        e.AddThemeColorOverride("font_color", HudStyle.Parchment);
        e.AddThemeStyleboxOverride("normal", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, _s, new Color(HudStyle.Edge, 0.3f), 5));
        e.AddThemeStyleboxOverride("focus", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, _s, HudStyle.Amber, 5));
        e.TextSubmitted += t => { commit(t); e.ReleaseFocus(); };
        e.FocusExited += () => commit(e.Text);
        return e;
    }

    /// <summary>The number a marker carries, as <see cref="SetNumber"/> hands it to be changed.</summary>
    sealed class Numbered { public int Number; }

    /// <summary>
    /// Changes the selected marker's number (spawn team, flag team, checkpoint order) as one undo step.
    /// The number lives in the name, so the marker is renamed the way the mission names it.
    /// </summary>
    void SetNumber(Action<Numbered> set)
    {
        if (Selection.Count != 1) return;
        var e = Selection[0];
        var n = new Numbered { Number = e.Data.Number };
        set(n);
        EditRecord(e, r => r.Name = e.Role switch
        {
            MapRole.Spawn => n.Number > 0 ? $"#spawn{n.Number}" : "spawn",
            MapRole.Flag => $"a1flag{n.Number}",
            _ => $"check{n.Number}",
        }, "Renumber " + e.Name);
        _selDirty = true;
    }

    /// <summary>The object nearest to a map point, or null on an empty map.</summary>
    EditObject? Nearest(float x, float z) => Layer.Items
        .OrderBy(o => (o.Position.X - x) * (o.Position.X - x) + (o.Position.Z - z) * (o.Position.Z - z))
        .FirstOrDefault();
}
