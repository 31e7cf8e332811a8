/*
 * Handles look changes, undo and redo, tool choice, the eyedropper and focusing the camera on the
 * cursor. A look change goes onto the undo stack before the document takes it, and the document's
 * LookChanged then saves the camera pose and rebuilds the map. Look changes and undo or redo first
 * end any open stroke, so that stroke lands on the stack before them.
 */
using System;
using Godot;
using I76.Editor;
using I76.Formats.Mission;

namespace I76.Game.Editor;

public partial class MapEditor
{
    public void ApplyLook(MapLook look, string name)
    {
        EndStroke();
        var current = Doc.Look;
        // No look, or the same look again, changes nothing and adds no undo entry.
        if (current == null || look.Equals(current)) return;
        // Pushed before SetLook, which raises LookChanged and starts the rebuild.
        Undo.Push(new LookCommand(name, current, look));
        Doc.SetLook(look);
    }

    /// <summary>The document's look changed: the map is rebuilt from it, and the editor comes back
    /// with the camera where it is now.</summary>
    private void OnLookChanged()
    {
        EndStroke();
        EditorSession.Capture();
        // Index-wise: pivot, yaw, pitch, distance.
        EditorSession.Pose = new[] { Cam.Pivot.X, Cam.Pivot.Y, Cam.Pivot.Z, Cam.Yaw, Cam.Pitch, Cam.Distance };
        EditorSession.SwitchedAtMs = Time.GetTicksMsec();
        GD.Print($"editor: map style now {Doc.Look}");
        Reload();
    }

    // --- undo -----------------------------------------------------------------------------

    private void DoUndo()
    {
        EndStroke();
        if (Undo.Undo()) Toast("Undo " + Undo.NextRedo);
    }

    private void DoRedo()
    {
        EndStroke();
        if (Undo.Redo()) Toast("Redo " + Undo.NextUndo);
    }

    // --- tools ----------------------------------------------------------------------------

    public void SetTool(BrushKind k)
    {
        // Picking a terrain brush drops all three building tools, so it is the only tool in hand.
        RoadsTool.Deactivate();
        Objects.Deactivate();
        PathsTool.Deactivate();
        Brush.Kind = k;
        SyncUi();
    }

    /// <summary>With the Surface brush, picks the surface type under the cursor; otherwise the ground's
    /// height for the Level brush.</summary>
    public void Eyedrop()
    {
        // With the Surface brush in hand it picks the surface type; otherwise it picks a height.
        if (SurfaceToolOn)
        {
            if (_hit is not { } at
                || !Doc.Locate((int)Math.Floor(at.X * 0.2 + 0.5), (int)Math.Floor(at.Z * 0.2 + 0.5), out int sx, out int sz))
            {
                Toast("Point at the ground to pick its surface");
                return;
            }
            Brush.SurfaceId = SurfaceTypes.Of(Doc.GetSample(sx, sz));
            SyncUi();
            Toast("Surface " + SurfaceTypes.All[Brush.SurfaceId].Name.ToLowerInvariant());
            return;
        }
        if (_hit is not { } hit)
        {
            Toast("Point at the ground to pick its height");
            return;
        }
        // The height is rounded to 0.1 m to match the field's one decimal, and picking it also
        // switches to the Level brush.
        Brush.TargetHeight = (float)Math.Round(hit.Y, 1);
        Brush.Kind = BrushKind.Level;
        SyncUi();
        Toast($"Level height {Brush.TargetHeight:0.0} m");
    }

    public void FocusCursor()
    {
        if (_hit is { } hit) Cam.FocusOn(hit);
    }
}
