using System;
using System.IO;
using System.Linq;
using Godot;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Vfs;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

public partial class MapEditor
{
    /// <summary>
    /// Ends any open stroke first so the edit in progress is pushed to undo and written with the
    /// map; a map that has no name of its own yet goes through the Save As form instead.
    /// </summary>
    public void Save()
    {
        EndStroke();
        if (Doc.NeedsSaveAs) { SaveAs(); return; }
        DoSave(null, null);
    }

    public void SaveAs()
    {
        EndStroke();
        if (Install == null) { Toast("No install to save into", true); return; }
        // The suggested name is the base mission cut to 7 characters plus "x", so it fits in 8.
        // For example, "mission1" becomes "missionx".
        string stem = (Doc.BaseMission.Length > 7 ? Doc.BaseMission[..7] : Doc.BaseMission) + "x";
        // Each collision tries a numbered stem trimmed so base plus number stays at 8 characters;
        // "mission1" gives "mission2" at n = 2. The loop gives up at 99 and offers the last name
        // even if it is taken, leaving the form to catch it.
        for (int n = 2; Install.FindMission(stem) != null && n < 100; n++)
            stem = Doc.BaseMission[..Math.Min(Doc.BaseMission.Length, 8 - n.ToString().Length)] + n;
        ShowDialog(FormDialog.SaveAs(Install, stem, Doc.Name, (name, listed) =>
        {
            CloseModal();
            DoSave(name, listed);
        }, CloseModal));
    }

    /// <summary>
    /// A null name and listed name save under the document's current name. Only the listed I/O,
    /// access, argument and invalid-operation failures turn into a toast; any other exception
    /// propagates.
    /// </summary>
    private void DoSave(string name, string listed)
    {
        try
        {
            var written = Doc.Save(name, listed);
            // Captures the session right after the write, so a later rebuild or playtest reopens
            // what is on disk.
            EditorSession.Capture();
            // The objects check runs on what was just saved: its errors keep the map from playing.
            var notPlaying = Objects.CheckNow().Where(i => i.Severity == Severity.Error).ToList();
            Toast($"Saved {Doc.Name}: {string.Join(", ", written.Select(Path.GetFileName))} (addon folder)"
                  + (notPlaying.Count > 0 ? $"  -  {notPlaying.Count} problem{(notPlaying.Count == 1 ? "" : "s")}"
                                            + $" to fix before it plays: {notPlaying[0].Message}" : ""),
                  notPlaying.Count > 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                     or InvalidOperationException)
        {
            GD.PrintErr($"editor save: {e}");
            Toast("Could not save: " + e.Message, true);
        }
    }

    /// <summary>
    /// Go is run directly, or only after a YES when there are unsaved edits, so the creation form
    /// never opens over work the user has not agreed to lose.
    /// </summary>
    public void NewFlatMap()
    {
        void Go()
        {
            ShowDialog(FormDialog.NewFlatMap(Install, (name, listed, tiles, metres) =>
            {
                CloseModal();
                try
                {
                    NewMap.CreateFlat(Install.AddonDir, name, listed, tiles, metres, Install.IsNitro);
                    // The map is opened by its lower-cased name, so the session and the file on
                    // disk agree whatever case was typed.
                    OpenMap(name.ToLowerInvariant());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    Toast("Could not create it: " + e.Message, true);
                }
            }, CloseModal));
        }
        EndStroke();
        // Checked before the form opens: with no addon folder, CreateFlat would have nowhere to
        // write.
        if (Install?.AddonDir == null) { Toast("The install has no addon folder to save a map to", true); return; }
        if (Doc.Modified) Confirm("Start a new map? Edits not saved are lost.", Go);
        else Go();
    }

    /// <summary>A new map built from real-world terrain.</summary>
    public void NewGeoMap()
    {
        void Go()
        {
            ShowDialog(new GeoMapDialog
            {
                Install = Install,
                Built = stem => { CloseModal(); OpenMap(stem); },
                Cancelled = CloseModal,
            });
        }
        EndStroke();
        if (Install?.AddonDir == null) { Toast("The install has no addon folder to save a map to", true); return; }
        if (Doc.Modified) Confirm("Start a new map? Edits not saved are lost.", Go);
        else Go();
    }

    // --- playtest ----------------------------------------------------------------------------

    /// <summary>The game-space ray under <paramref name="screen"/>: game space is the Z-mirror of
    /// this camera's space, shifted by the world origin.</summary>
    public (Vector3 Origin, Vector3 Dir) GameRay(Vector2 screen)
    {
        var o = Cam.ProjectRayOrigin(screen);
        var d = Cam.ProjectRayNormal(screen);
        var org = Origin();
        return (new Vector3(o.X + org.X, o.Y + org.Y, -o.Z + org.Z), new Vector3(d.X, d.Y, -d.Z));
    }

    /// <summary>Where the playtest starts the car: under the cursor, wherever it is now. <c>fromBar</c>
    /// reads the last position <i>over the 3D view</i> instead - the click on the PLAYTEST button
    /// moved it onto the button. No point over the view means no ray.</summary>
    private (Vector3 Origin, Vector3 Dir)? PlaytestRay(bool fromBar)
    {
        Vector2? vp;
        if (_hookCursor && _hit is { } h)
        {                                    // the automation hook places the cursor past Input
            var o = Origin();
            // Inverse of GameRay: subtracts the origin and flips Z back into camera space before
            // unprojecting onto the screen.
            var p = new Godot.Vector3(h.X - o.X, h.Y - o.Y, -(h.Z - o.Z));
            vp = Cam.IsPositionBehind(p) ? null : Cam.UnprojectPosition(p);
        }
        else
            vp = fromBar ? _lastViewMouse
                         : (_modal || _overUi || !DisplayServerHasMouse()) ? null
                         : GetViewport().GetMousePosition();
        if (vp is not { } v || !GetViewport().GetVisibleRect().HasPoint(v))
        {
            EditorSession.PlaytestNoRay = fromBar ? "the cursor was not over the view" : "the cursor is not over the 3D view";
            return null;
        }
        return GameRay(v);
    }

    /// <summary>Drop a car in the open map and play. The game keeps the editor alive and hands it
    /// back where it was.</summary>
    public void Playtest(bool fromBar = false)
    {
        if (_leavingForPlaytest) return;                        // the swap cannot nest
        EndStroke();
        EditorSession.PlaytestRay = PlaytestRay(fromBar);
        EditorSession.Capture();
        // Pose order is pivot x, y, z, yaw, pitch, distance; _Ready restores it only when exactly
        // six values are present.
        EditorSession.Pose = new[] { Cam.Pivot.X, Cam.Pivot.Y, Cam.Pivot.Z, Cam.Yaw, Cam.Pitch, Cam.Distance };
        EditorSession.Playtest = true;
        EditorSession.SwitchedAtMs = Time.GetTicksMsec();
        EditorSession.PlaytestAt = new[] { Cam.Pivot.X, Cam.Pivot.Z, Cam.HeadingDegrees };
        // The soundtrack fades under the handoff in the same frame the scene swap begins.
        bool faded = _music?.FadeOut(0.4) ?? false;
        // Set before EnterPlaytest, so a second F5 or a hook command in the same frame returns
        // early instead of starting a nested swap.
        _leavingForPlaytest = true;
        EnterPlaytest(faded);
    }

    public void ToggleMusic()
    {
        var settings = Shell.ShellSettings.Load();
        // The flipped value goes to both the saved settings and the local flag, so the button
        // label and the next session agree.
        settings.EditorMusic = _musicOn = !settings.EditorMusic;
        settings.Save();
        _music?.Apply();
        Toast(_musicOn
            ? (settings.Audio[0] < 2 ? "Music on (the Music level in Audio Control is off)"
               : _music is { Available: false } ? "Music on (no tracks in this install)" : "Music on")
            : "Music off");
    }

    // --- the 1997/modern look toggle -------------------------------------------------------------
    //
    // In the editor L belongs to the Objects tool, so the look takes F12 and F2: either flips it.
    // Esc stays the map menu.

    /// <summary>Flips the look this instant. Returns false when the event is not the look's key.</summary>
    private bool LookKey(InputEventKey key)
    {
        bool isLookKey = key.Keycode is Key.F2 or Key.F12;
        // Ctrl or Alt with F2/F12 is left to other handlers. A held key is still reported as
        // handled so its repeats do not fall through, but only the first press flips the look.
        if (!isLookKey || key.CtrlPressed || key.AltPressed) return false;
        if (!key.Echo)
        {
            ToggleLook();
            _dirtyLook = true;
            GD.Print($"editor: look {(Is1997() ? "1997" : "modern")} ({key.Keycode})");
        }
        return true;
    }

    // --- opening and leaving a map -------------------------------------------------------------

    /// <summary>Hand the editor a different map without leaving it: an open map's edits are lost.</summary>
    public void OpenMap(string mission)
    {
        EditorSession.Begin(mission);
        Reload();
    }

    public void Exit()
    {
        EditorSession.End();
        Leave();
    }
}
