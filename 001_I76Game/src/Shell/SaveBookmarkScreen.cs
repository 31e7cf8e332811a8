using System;
using System.Linq;
using Key = Godot.Key;

namespace I76.Game.Shell;

public sealed class SaveBookmarkScreen : BookmarkScreen
{
    protected override int Record => 11;

    protected override string Action => "Save";

    protected override void Build()
    {
        base.Build();
        // the name field: a click starts editing
        Add(183, 127, () => "", () => _editing = true, w: 271, h: 23);
    }

    /// <summary>
    /// The trailing underscore is the edit cursor.
    /// </summary>
    protected override (int, string) Header() => (Shell.Trip.Mission, _name + (_editing ? "_" : ""));

    public override bool TextEditing => _editing;

    public override void StopEditing()
    {
        _editing = false;
        Redraw();
    }

    /// <summary>Picking a saved bookmark takes its name into the field.</summary>
    protected override void Pick(int row)
    {
        base.Pick(row);
        // Picking also replaces the typed name, so saving then overwrites that bookmark under its
        // own name.
        _name = Marks.Entries[row].Name;
    }

    private string _name = "";
    /// <summary>
    /// Editing is on as soon as the screen opens.
    /// </summary>
    private bool _editing = true;

    public override void Tick()
    {
        if (_editing)
        {
            // typed characters are kept below 32 and only while the name still fits its box
            bool typed = false;
            // Each character must have a glyph in the label font, keep the name under 32
            // characters and leave the name plus cursor narrower than 190 pixels; '~' is never
            // accepted.
            foreach (char c in Shell.Typed)
                if (_name.Length < 32 && c != '~'
                    && Label.Glyph(c) != null
                    && Label.Measure(_name + c + "_") < 190)
                { _name += c; typed = true; }
            if (Shell.Keys.Contains(Key.Backspace) && _name.Length > 0)
            {
                _name = _name[..^1];
                typed = true;
            }
            // Returns before base.Tick so the escape does not also close the screen.
            if (Shell.Keys.Contains(Key.Escape))   // a name being typed aborts the editing, not the whole screen
            {
                _editing = false;
                Redraw();
                return;
            }
            // Enter and Tab both confirm the name and save at once.
            if (Shell.Keys.Contains(Key.Enter) || Shell.Keys.Contains(Key.KpEnter) || Shell.Keys.Contains(Key.Tab))
            {
                _editing = false;
                Redraw();
                DoAction();
                return;
            }
            if (typed) Redraw();
        }
        base.Tick();
    }

    /// <summary>Save to the picked bookmark, or to one of the same mission and name after asking to overwrite, or else to a
    /// new stem.</summary>
    protected override void DoAction()
    {
        int mission = Shell.Trip.Mission;
        // A picked row takes precedence over a match by mission and name.
        int same = Picked >= 0 ? Picked : Marks.Entries.FindIndex(e => e.Mission == mission && e.Name == _name);
        if (same < 0) { Write(Marks.NextStem()); return; }
        Shell.Modal(new ConfirmPopup { Lines = ["Overwrite an existing bookmark?"], Answer = yes =>
        {
            // Declining reopens the name field instead of closing.
            if (yes) Write(Marks.Entries[same].Stem);
            else { _editing = true; Redraw(); }
        } });
    }

    /// <summary>Store the bookmark under <paramref name="stem"/> with the current car, and close the screen.</summary>
    private void Write(string stem)
    {
        // replace the entry with the same stem
        Marks.Entries.RemoveAll(e => e.Stem == stem);
        // The new entry always has state 0 and is never a checkpoint.
        Marks.Entries.Add(new Bookmarks.Entry(Shell.Trip.Mission, _name, stem, 0,
            (Shell.Settings.PlayOptions & 2) != 0));
        // Keeps the ordinal order Load gives, so rows do not shift on the next open.
        Marks.Entries.Sort((x, y) => string.CompareOrdinal(x.Stem, y.Stem));
        var car = Shell.Trip.Inventory(Shell);
        if (car != null) Bookmarks.WriteCar(stem, car.Save());
        // Any older snapshot under this stem is removed so it is not restored with the new car.
        Bookmarks.DeleteCheckpoint(stem);
        Marks.Save();
        Shell.Overlay(null);
    }
}
