using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>The bookmark list kept in user://saves/bookmarks.cfg, with each bookmark's car and checkpoint files beside it.</summary>
public sealed class Bookmarks
{
    private const string Path = "user://saves/bookmarks.cfg";

    /// <summary>
    /// State 1 marks the bookmark as one scene on; Save writes state 0 for every entry.
    /// </summary>
    public sealed record Entry(int Mission, string Name, string Stem, int State, bool NoSalvage, bool Checkpoint = false)
    {
        /// <summary>The scene shown for the bookmark: its mission, one further for state 1.</summary>
        public int Scene => Mission + (State == 1 ? 1 : 0);
    }

    /// <summary>The bookmarks, in ordinal order of their stems.</summary>
    public List<Entry> Entries { get; } = [];

    public static Bookmarks Load()
    {
        var marks = new Bookmarks();
        var cfg = new Godot.ConfigFile();
        // A missing or unreadable file yields an empty list, not an error.
        if (cfg.Load(Path) != Godot.Error.Ok) return marks;
        // Each config section is one bookmark, named by its stem.
        foreach (var stem in cfg.GetSections())
            marks.Entries.Add(new Entry(
                (int)(long)cfg.GetValue(stem, "mission", 1),
                (string)cfg.GetValue(stem, "name", ""),
                stem,
                (int)(long)cfg.GetValue(stem, "state", 0),
                (bool)cfg.GetValue(stem, "nosalvage", false),
                (bool)cfg.GetValue(stem, "checkpoint", false)));
        // Sections come back in file order, so sorting here keeps the ordinal order promised for
        // Entries.
        marks.Entries.Sort((x, y) => string.CompareOrdinal(x.Stem, y.Stem));
        return marks;
    }

    public void Save()
    {
        var cfg = new Godot.ConfigFile();
        foreach (var e in Entries)
        {
            cfg.SetValue(e.Stem, "mission", e.Mission);
            cfg.SetValue(e.Stem, "name", e.Name);
            cfg.SetValue(e.Stem, "state", e.State);
            cfg.SetValue(e.Stem, "nosalvage", e.NoSalvage);
            // Written only when set, so a missing key reads back as false.
            if (e.Checkpoint) cfg.SetValue(e.Stem, "checkpoint", true);
        }
        // ConfigFile.Save fails when the directory does not exist yet.
        Godot.DirAccess.MakeDirRecursiveAbsolute("user://saves");
        cfg.Save(Path);
    }

    // the car a bookmark remembers
    private static string CarPath(string stem) => "user://saves/bookmark_" + stem + ".json";

    public static string CarJson(string stem)
    {
        using var f = Godot.FileAccess.Open(CarPath(stem), Godot.FileAccess.ModeFlags.Read);
        // Null when the file is missing or cannot be opened.
        return f?.GetAsText();
    }

    public static void WriteCar(string stem, string json)
    {
        Godot.DirAccess.MakeDirRecursiveAbsolute("user://saves");
        using var f = Godot.FileAccess.Open(CarPath(stem), Godot.FileAccess.ModeFlags.Write);
        f?.StoreString(json);
    }

    /// <summary>The remembered car, its records re-derived like a load's.</summary>
    public static TripInventory ReadCar(string stem, PartsDatabase db, I76.Formats.Vfs.AssetVfs vfs)
    {
        using var f = Godot.FileAccess.Open(CarPath(stem), Godot.FileAccess.ModeFlags.Read);
        // Null when no car was stored for the stem.
        return f == null ? null : TripInventory.Load(f.GetAsText(), db, vfs);
    }

    /// <summary>Drop entry <paramref name="index"/>; returns the row to highlight next, -1 when none are left.</summary>
    public int RemoveAt(int index)
    {
        Entries.RemoveAt(index);
        // Keeps the same row highlighted, or the new last row when the last one was removed.
        return Entries.Count == 0 ? -1 : Math.Min(index, Entries.Count - 1);
    }

    public static void DeleteCar(string stem)
    {
        if (Godot.FileAccess.FileExists(CarPath(stem))) Godot.DirAccess.RemoveAbsolute(CarPath(stem));
    }

    // a saved game snapshot kept beside a bookmark
    private static string CheckpointPath(string stem) => "user://saves/bookmark_" + stem + ".snap";

    public static void WriteCheckpoint(string stem, byte[] data)
    {
        Godot.DirAccess.MakeDirRecursiveAbsolute("user://saves");
        using var f = Godot.FileAccess.Open(CheckpointPath(stem), Godot.FileAccess.ModeFlags.Write);
        f?.StoreBuffer(data);
    }

    public static byte[] ReadCheckpoint(string stem)
    {
        using var f = Godot.FileAccess.Open(CheckpointPath(stem), Godot.FileAccess.ModeFlags.Read);
        return f?.GetBuffer((long)f.GetLength());
    }

    public static void DeleteCheckpoint(string stem)
    {
        if (Godot.FileAccess.FileExists(CheckpointPath(stem))) Godot.DirAccess.RemoveAbsolute(CheckpointPath(stem));
    }

    /// <summary>save000 for an empty list, otherwise the highest stem number + 1.</summary>
    public string NextStem() => $"save{(Entries.Count == 0 ? 0 : Entries.Max(e => int.TryParse(e.Stem.AsSpan(4), out int n) ? n : 0) + 1):000}";
}

/// <summary>The bookmark chooser shared by save and load: ten rows of bookmarks, a header line and the action buttons.</summary>
public abstract class BookmarkScreen : OverlayScreen
{
    protected Bookmarks Marks;

    /// <summary>Index of the first bookmark drawn.</summary>
    protected int Top;

    /// <summary>
    /// -1 while no row is picked.
    /// </summary>
    protected int Picked = -1;

    /// <summary>The font of the rows.</summary>
    protected ShellFont Rows;
    /// <summary>
    /// Each row is the font height plus 8 pixels of spacing.
    /// </summary>
    protected int RowH => Rows.Height + 8;

    public bool Direct { get; init; }

    protected virtual string EmptyText => null;

    protected abstract string Action { get; }
    protected abstract void DoAction();

    /// <summary>The line above the rows: the scene and the text after it.</summary>
    protected abstract (int Scene, string Trail) Header();

    protected override void Build()
    {
        Marks = List();
        Rows = Shell.Db.Font(69);
        int w = Small.Measure(Action);
        Add(328, 420, Action, DoAction, Small);
        Add(328 + w + 25, 420, "Cancel", Cancel, Small);
        // the arrows: one bookmark per click, held down they repeat
        Add(201, 158, () => "", () => Top = Math.Max(0, Top - 1), w: 20, h: 18).Repeats = true;
        // Top never goes past the last full page of ten, or 0 for ten or fewer bookmarks.
        Add(201, 413, () => "", () => Top = Math.Min(Math.Max(0, Marks.Entries.Count - 10), Top + 1), w: 20, h: 17).Repeats = true;
    }

    /// <summary>All bookmarks.</summary>
    protected virtual Bookmarks List() => Bookmarks.Load();

    protected virtual void Cancel()
    {
        // Opened straight from play, Cancel closes the overlay; otherwise it goes back to the
        // options.
        if (Direct) { Shell.Overlay(null); return; }
        Shell.Overlay(new OptionsScreen());
    }

    protected override void Escape() => Shell.Overlay(new OptionsScreen());

    /// <summary>A click on a row picks that bookmark.</summary>
    protected override void ClickElsewhere(Godot.Vector2I m)
    {
        // Clicks outside the list box are ignored.
        if (m.X <= 185 || m.X >= 452 || m.Y <= 179 || m.Y >= 408) return;
        // Rows start at y 184; a click in the 5 pixels above that still gives 0, since the
        // division truncates toward zero.
        int i = Top + (m.Y - 184) / RowH;
        if (i < 0 || i >= Marks.Entries.Count) return;
        Pick(i);
        Redraw();
    }

    /// <summary>Select a row.</summary>
    protected virtual void Pick(int row) => Picked = row;

    /// <summary>The wheel scrolls the ten rows.</summary>
    protected override bool Wheeled(int rows)
    {
        // Same bounds as the arrows. Returns false when already at the end so the wheel is left
        // unhandled.
        int top = Math.Clamp(Top + rows, 0, Math.Max(0, Marks.Entries.Count - 10));
        if (top == Top) return false;
        Top = top;
        return true;
    }

    /// <summary>Scroll the rows by a step; false when they did not move.</summary>
    private bool Scroll(int by)
    {
        int top = Math.Clamp(Top + by, 0, Math.Max(0, Marks.Entries.Count - 10));
        if (top == Top) return false;
        Top = top;
        Redraw();
        return true;
    }

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            // one region per row: up from the first row and down from the tenth scroll the list
            var r = base.PadRegions.ToList();
            // Fewer than ten regions when the list ends before the page does.
            int rows = Math.Min(10, Marks.Entries.Count - Top);
            for (int i = 0; i < rows; i++)
            {
                int row = i;
                r.Add(PadRegion.Of(190, 184 + i * RowH, 262, RowH, k =>
                    k == NavDir.Up && row == 0 ? Scroll(-1) : k == NavDir.Down && row == 9 ? Scroll(1) : false));
            }
            return r;
        }
    }

    protected override void DrawExtra()
    {
        if (Marks.Entries.Count == 0 && EmptyText is string empty)
            Frame.Text(Label, 228, 252, empty, ShellFrame.OverlayInk);

        var (scene, trail) = Header();
        Frame.Text(Label, 186, 132, $"Scene {scene}. ", ShellFrame.OverlayInk);
        Frame.Text(Label, 275, 132, trail, ShellFrame.OverlayInk);

        // Draws only the entries from Top on, at most ten.
        int limit = Math.Min(10, Marks.Entries.Count - Top);
        for (int i = 0; i < limit; i++)
        {
            var e = Marks.Entries[Top + i];
            Frame.Text(Rows, 190, 184 + i * RowH, $"Scene {e.Scene}. {e.Name}", ShellFrame.OverlayInk);
        }
    }
}
