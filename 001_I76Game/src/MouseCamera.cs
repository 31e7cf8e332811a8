using System;
using System.Linq;
using Godot;
using I76.Sim.Views;

namespace I76.Game;

/// <summary>The game's mouse camera settings and the mouse motion it orbits by.</summary>
public static class MouseCamera
{
    /// <summary>0 is off.</summary>
    public static int Level = 2;
    public static float Sensitivity = 1f;
    public static bool InvertY;
    public static bool CockpitLook;
    /// <summary>Mouse-wheel steps cycle the weapons instead of zooming.</summary>
    public static bool WheelCycleWeapon;
    public static bool Confine;
    public static bool ReturnBehind = true;

    /// <summary>Whether the zoom is kept across view switches.</summary>
    public static bool KeepZoom { get; set; }

    /// <summary>One zoom level per camera kind.</summary>
    public static readonly float[] Zooms =
        [.. Enumerable.Repeat(1f, 6)];

    /// <summary>
    /// Kind values are used as direct indexes into Zooms, which has six entries.
    /// </summary>
    public static float ZoomOf(ViewZoom.Kind k) => Zooms[(int)k];

    /// <summary>Bumped every time all zooms are reset.</summary>
    public static int ZoomEpoch { get; private set; }

    /// <summary>Put one camera's zoom back to its native level.</summary>
    public static void ResetZoom(ViewZoom.Kind k) => Zooms[(int)k] = 1f;

    /// <summary>Put every camera's zoom back to its native level.</summary>
    public static void ResetAllZooms()
    {
        Array.Fill(Zooms, 1f);
        // The epoch lets any holder of a zoom notice a reset-all without comparing every value.
        ZoomEpoch++;
    }

    /// <summary>The camera a mouse-wheel turn zooms, if any.</summary>
    public static ViewZoom.Kind? WheelView { get; set; }

    /// <summary>Whether a wheel turn zooms a camera now (else it is left to the weapons).</summary>
    public static bool WheelActive => !WheelCycleWeapon && WheelView is not null;

    /// <summary>Zoom the wheel's camera by the given number of notches.</summary>
    public static void Wheel(float notches)
    {
        // With WheelCycleWeapon set the wheel cycles the weapons instead.
        if (!WheelCycleWeapon && WheelView is ViewZoom.Kind k) Zooms[(int)k] = ViewZoom.Notch(k, Zooms[(int)k], notches);
    }

    /// <summary>Whether the mouse orbits the camera at all right now.</summary>
    public static bool Active { get; set; }

    /// <summary>Whether the camera is the cockpit's.</summary>
    public static bool CockpitActive { get; set; }

    /// <summary>Take the mouse settings from the saved shell settings.</summary>
    public static void Apply(Shell.ShellSettings s)
    {
        Level = s.MouseCamera;
        Sensitivity = MouseLook.ClampSensitivity(s.MouseSensitivity);
        InvertY = s.MouseInvertY;
        CockpitLook = s.MouseCockpit;
        WheelCycleWeapon = s.WheelCycleWeapon;
        Confine = s.KeepMouseInWindow;
        ReturnBehind = s.CameraReturn;
        // The setting is stored as ZoomReset, so KeepZoom is its inverse.
        KeepZoom = !s.ZoomReset;
    }

    static float _dx, _dy;

    /// <summary>Accumulate one motion event.</summary>
    public static void Motion(Vector2 relative)
    {
        // Motion is dropped while inactive rather than stored, so no stale deltas pile up for
        // later.
        if (!Active) return;
        // In the cockpit the mouse only looks with CockpitLook; elsewhere not at level 0.
        if (CockpitActive ? !CockpitLook : Level == 0) return;
        _dx += relative.X;
        _dy += relative.Y;
    }

    /// <summary>The orbit from the accumulated deltas, which are cleared.</summary>
    public static (float Yaw, float Pitch) Take()
    {
        // The deltas are copied and cleared before the Active check, so motion from an inactive
        // stretch is thrown away instead of applied later.
        float dx = _dx, dy = _dy;
        (_dx, _dy) = (0, 0);
        if (!Active) return (0f, 0f);
        bool cockpit = CockpitActive ? CockpitLook : Level is not 0;
        return MouseLook.Orbit(dx, dy, cockpit: cockpit, Sensitivity, InvertY);
    }

    /// <summary>
    /// Only a change of <see cref="ViewZoom.Kind"/> is a view switch, and only that one resets
    /// the zoom, unless <paramref name="keepZoom"/> is set. An overlaid view changes nothing.
    /// </summary>
    public static (ViewZoom.Kind? Remembered, bool Reset) TrackView(
        ViewZoom.Kind? remembered, ViewZoom.Kind? now, bool overlaid, bool keepZoom) =>
        overlaid || now == remembered ? (remembered, false) : (now, now is not null && !keepZoom);
}

/// <summary>What the mouse pointer does: free over the menus and an unfocused window, grabbed
/// while it steers a camera, hidden (and kept in the window when asked) while the game plays.</summary>
public static class CursorPolicy
{
    /// <param name="direct">A mission takes the mouse directly (no menu, no pointer mode).</param>
    /// <param name="chaseCam">The chase camera is the view.</param>
    /// <param name="level">The mouse camera setting; 0 is off.</param>
    /// <param name="activated">The window has the focus.</param>
    /// <param name="confine">The pointer is to stay in the window.</param>
    /// <param name="cockpitView">The cockpit is the view, free looking allowed.</param>
    /// <param name="cockpitLook">The mouse looks about in the cockpit.</param>
    public static CursorMode For(bool direct, bool chaseCam, int level, bool activated, bool confine,
        bool cockpitView, bool cockpitLook)
    {
        if (!activated) return CursorMode.Visible;
        if (!direct) return confine ? CursorMode.Confined : CursorMode.Visible;
        if ((chaseCam && level > 0) || (cockpitView && cockpitLook)) return CursorMode.Captured;
        return confine ? CursorMode.ConfinedHidden : CursorMode.Hidden;
    }
}
