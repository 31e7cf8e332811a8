using System.Text;
using I76.Sim.Trip;
using I76.Formats.Save;

namespace I76.Game.Shell;

/// <summary>The Bookmarks list on the Load Game screen: what you have bookmarked, with a way to
/// throw one away.</summary>
public sealed class LoadBookmarkScreen : BookmarkScreen
{
    protected override int Record => 12;
    protected override string Action => "Load";
    protected override string EmptyText => "(No Games available)";

    protected override void Build()
    {
        base.Build();
        var (dx, dw) = DeletePlace(Shell.Install.IsNitro, (Small).Measure);
        Add(dx, dw, "Delete", Delete, Small);
        // The original game's saves come across from here (only the base game has them).
        if (!Shell.Install.IsNitro) Add(250, 420, "Import", () => Shell.Overlay(new ImportSavesScreen { Direct = Direct }), Small);
    }

    /// <summary>Where the Delete button goes and how wide it is: in Nitro it ends at 303, otherwise
    /// it has a fixed place.</summary>
    public static (int X, int W) DeletePlace(bool nitro, Func<string, int> measure) =>
        nitro ? (303 - measure("Delete"), 420) : (250, 158);

    private void Delete()
    {
        // Picked can be -1 or stale after the list changes, so it is checked before the popup
        // opens.
        if (Picked < 0 || Picked >= Marks.Entries.Count)
            return;
        // The row is captured now because Picked may move while the confirm popup is open.
        var row = Picked;
        Shell.Modal(new ConfirmPopup
        {
            Lines = ["Delete this bookmark?"],
            Answer = yes =>
            {
                // The list can shrink while the popup waits, so the row is checked again after the
                // answer.
                if (!yes || row >= Marks.Entries.Count)
                    return;
                // The car and checkpoint files go first, while the entry still holds the stem that
                // names them.
                Bookmarks.DeleteCar(Marks.Entries[row].Stem);
                Bookmarks.DeleteCheckpoint(Marks.Entries[row].Stem);
                Picked = Marks.RemoveAt(row);
                Marks.Save();
                // Keeps the first shown row in range for the shorter list, with 10 rows shown: 12
                // entries give a top of at most 2, and fewer than 10 give 0.
                Top = Math.Clamp(Top, 0, Math.Max(0, Marks.Entries.Count - 10));
                Redraw();
            },
        });
    }

    /// <summary>The picked bookmark's level and name, or the trip's mission when nothing is picked.</summary>
    protected override (int Scene, string Trail) Header() =>
        Picked >= 0 && Picked < Marks.Entries.Count
            ? (Marks.Entries[Picked].Scene, Marks.Entries[Picked].Name)
            : (Shell.Trip.Mission, "");

    /// <summary>Loads the picked bookmark: sets the trip's mission, takes the bookmark's car if there
    /// is one, sets the no-salvage option to match, and then either resumes its checkpoint or hands
    /// off to the trip router.</summary>
    protected override void DoAction()
    {
        if (Picked < 0 || Picked >= Marks.Entries.Count)
            return;
        var m = Marks.Entries[Picked];
        Shell.Trip.Mission = m.Scene;
        // Highest only grows, so loading an earlier bookmark does not lower the furthest level
        // reached.
        Shell.Trip.Highest = Math.Max(Shell.Trip.Highest, m.Scene);
        Shell.Trip.FromBookmark = true;

        var car = Bookmarks.ReadCar(m.Stem, Shell.Parts, Shell.Vfs);
        if (car != null)
            Shell.Trip.SetInventory(car);
        // The trip is saved before the settings change, so it is already written by the time the
        // router or launch reads it.
        Shell.Trip.Save();

        // Bit value 2 of PlayOptions carries the bookmark's no-salvage choice; the other bits are
        // kept.
        if (m.NoSalvage)
            Shell.Settings.PlayOptions |= 2;
        else
            Shell.Settings.PlayOptions &= ~2;
        Shell.Settings.Save();

        Shell.Overlay(null);
        // A checkpoint resumes only when both the car and the checkpoint bytes read back;
        // otherwise the trip router takes over.
        if (m.Checkpoint && car != null)
        {
            var bytes = Bookmarks.ReadCheckpoint(m.Stem);
            if (bytes != null)
            {
                Shell.LaunchTrip(car, bytes);
                return;
            }
        }
        Shell.Go(new TripRouterScreen());
    }
}

/// <summary>Lists the original game's saves found in the install and brings the picked one across
/// as a bookmark.</summary>
public sealed class ImportSavesScreen : BookmarkScreen
{
    protected override int Record => 12;
    protected override string Action => "Import";
    protected override string EmptyText => "(None in the game folder)";

    private readonly List<(OriginalSaveEntry Entry, OriginalSave Save, string File)> _found = [];

    /// <summary>The picked save's level and name, or the trip's mission when nothing is picked.</summary>
    protected override (int Scene, string Trail) Header() =>
        Picked >= 0 && Picked < Marks.Entries.Count
            ? (Marks.Entries[Picked].Scene, Marks.Entries[Picked].Name)
            : (Shell.Trip.Mission, "");

    /// <summary>Every save found in the original game's folders, once per file name, as bookmark
    /// entries.</summary>
    protected override Bookmarks List()
    {
        var local = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : null;
        var folders = OriginalSaveFolders.Find(Shell.Install.Root, local);
        // Folders are walked in reverse so that, for a file name found in more than one folder,
        // the copy in the folder listed last in Find's order is kept.
        folders.Reverse();
        foreach (var folder in folders)
        {
            try
            {
                foreach (var (e, save, error) in OriginalSaveFolders.Read(folder))
                {
                    // A record that doesn't parse can't be brought across; it is only logged.
                    if (save is null) { Godot.GD.Print($"import saves: {e.File}: {error}"); continue; }
                    string file = e.File;
                    // File names match without regard to case, so only the first save seen for a
                    // name is kept.
                    if (!_found.Any(f => f.Entry.File.Equals(e.File, StringComparison.OrdinalIgnoreCase)))
                        _found.Add((e, save, file));
                }
            }
            catch (Exception x) when (x is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                Godot.GD.Print($"import saves: {folder}: {x.Message}");
            }
        }

        var marks = new Bookmarks();
        foreach (var (e, _, _) in _found)
            marks.Entries.Add(new Bookmarks.Entry(e.Scene, e.Name, e.File, e.State, NoSalvage: false, Checkpoint: false));
        return marks;
    }

    /// <summary>Converts the picked save and stores it as a new bookmark, unless the same save is
    /// already there, then goes back to the Load Game list.</summary>
    protected override void DoAction()
    {
        // Picked also has to be within _found, because the rows and _found are built in the same
        // order.
        if (Picked < 0 || Picked >= Marks.Entries.Count || Picked >= _found.Count)
            return;
        var (entry, save, file) = _found[Picked];
        try
        {
            var imp = OriginalSaveImport.Convert(entry, save, Shell.Parts, Shell.Vfs);
            foreach (var note in imp.Notes) Godot.GD.Print($"import save {file}: {note}");
            var json = imp.Inventory.Save();
            // The bookmarks are the player's own list, not the found saves this screen shows.
            var marks = Bookmarks.Load();
            // The same save twice is the same bookmark.
            if (!marks.Entries.Any(m => m.Mission == imp.Mission && m.Name == imp.Name
                && m.State == imp.State && Bookmarks.CarJson(m.Stem) == json))
            {
                var stem = marks.NextStem();
                Bookmarks.WriteCar(stem, json);
                marks.Entries.Add(new Bookmarks.Entry(imp.Mission, imp.Name, stem, imp.State, imp.NoSalvage, false));
                marks.Save();
            }
        }
        catch (Exception x) when (x is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Godot.GD.Print($"import save {file}: {x.Message}");
            // On a failed conversion the screen stays where it is instead of going back to the
            // list.
            return;
        }
        Shell.Overlay(new LoadBookmarkScreen { Direct = Direct });
    }

    private void Back() => Shell.Overlay(new LoadBookmarkScreen { Direct = Direct });
    protected override void Cancel() => Back();
    protected override void Escape() => Back();
}
