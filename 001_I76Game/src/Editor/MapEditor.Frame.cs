using System;
using Godot;
using I76.Editor;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

public partial class MapEditor
{
    // --- terrain editing ----------------------------------------------------------------------

    /// <summary>Where a mouse ray meets the ground: walk down the ray in steps that grow with the
    /// distance, then bisect. Null past 12 km, from below the ground, or off the map's samples.</summary>
    public Vector3? PickGround(Vector2 screen)
    {
        var org = Cam.ProjectRayOrigin(screen);
        var dir = Cam.ProjectRayNormal(screen);
        var og = Origin();
        var o3 = new Vector3(org.X + og.X, org.Y + og.Y, -org.Z + og.Z);
        var d3 = new Vector3(dir.X, dir.Y, -dir.Z);
        double Above(double t) => o3.Y + d3.Y * t - GroundH(o3.X + d3.X * t, o3.Z + d3.Z * t);

        double t0 = 0, t1 = 0;
        // A ray that starts below the ground would meet it right away, so it is rejected.
        if (Above(0) < 0) return null;          // looking up from below the ground
        while (true)
        {
            double step = Math.Max(1.5, t0 * 0.012);
            t1 = t0;
            t0 += step;
            if (Above(t0) < 0)
            {
                for (int i = 0; i < 18; i++)
                {
                    double m = (t0 + t1) / 2;
                    if (Above(m) < 0) t0 = m; else t1 = m;
                }
                double t = (t0 + t1) / 2;
                float fx = (float)(o3.X + d3.X * t);
                float fz = (float)(o3.Z + d3.Z * t);
                // The sea has no samples: a click must not reach the flat, nor the object
                // tools, which otherwise land props out on the plane.
                if (!Doc.Has((int)Math.Floor(fx * 0.2), (int)Math.Floor(fz * 0.2))) return null;
                return new Vector3(fx, (float)GroundH(fx, fz), fz);
            }
            if (t0 >= 12000) return null;
        }
    }

    // --- per-frame ------------------------------------------------------------------------------

    public override void _Process(double delta)
    {
        // Frees that come from a playtest can still leave one _Process call.
        if (!IsInsideTree())     // already on its way out for a playtest
            return;
        _frame++;
        if (_resumeCountdown > 0 && --_resumeCountdown == 0)
        {
            SwitchTimer.Mark("editor 90 frames after the return", true);
            EditorSession.SwitchedAtMs = 0;        // the watchdog's job is the handoff, not the next minute
        }
        if (_frame == 1)
            SwitchTimer.Mark("editor first frame", false);
        else if (!_switchSettled && Terrain.StaleChunks == 0)
        {
            // All terrain drawn: the switch is over.
            _switchSettled = true;
            SwitchTimer.Mark("editor terrain drawn", true);
            EditorSession.SwitchedAtMs = 0;
        }
        HookFrame();
        // Checked again because HookFrame may have started a playtest.
        if (!IsInsideTree()) return;     // the hook's playtest can leave the editor this very frame
        _overUi = GetViewport().GuiGetHoveredControl() != null;
        // The view-mouse position the map-bar playtest button drops the car under.
        if (!_overUi && !_modal && DisplayServerHasMouse()) _lastViewMouse = GetViewport().GetMousePosition();
        // With the hook cursor set, real mouse picking is off for the rest of the run.
        if (!_hookCursor)
            _hit = (!_modal && !_overUi && DisplayServerHasMouse()) ? PickGround(GetViewport().GetMousePosition()) : null;
        Objects.Frame(delta, _hit, _modal || _overUi);
        UpdateBrushUniform();
        UpdateSurfaceOverlay();
        // Idle timing skips the first 15 frames and any frames still redrawing, to give a clean
        // baseline.
        if (_stroke == null && _frame > 15 && Terrain.StaleChunks == 0) { _idleFrames++; _idleMs += delta * 1000; }
        if (_stroke != null) { _strokeFrames++; _strokeMs += delta * 1000; _strokeMax = Math.Max(_strokeMax, delta * 1000); }

        if (_stroke != null && _hit is { } hit)
        {
            // Scripted strokes take fixed steps; real ones are capped so a stall cannot dump
            // the stroke into one stamp.
            double dt = _hookCursor ? 1.0 / 30 : Math.Min(delta, 0.05);
            StrokeStep(hit, dt);
        }
        PumpRedraw(delta);
        RoadsTool.Process(delta);
        PathsTool.Process(delta);
        UpdateStatus();
    }
}
