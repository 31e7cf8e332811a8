using Godot;
using System;
using System.Numerics;
using I76.Game.Camera; using I76.Game.Sim;
using Vector3 = System.Numerics.Vector3;
using Vector2 = System.Numerics.Vector2;
namespace I76.Game.Editor;

/// <summary>The map editor's camera: orbits a pivot point on the ground. Right-drag orbits,
/// middle-drag pans, the wheel zooms (drawing toward the cursor when zooming in), WASD and the
/// arrow keys pan, Q/E turn, Page Up/Down zoom. FocusOn glides the pivot to a point.</summary>
public partial class EditorCamera : FlyCamera
{
    /// <summary>World point the camera orbits.</summary>
    public Vector3 Pivot;
    public float Distance = 300f;
    public const float MinDistance = 6f;          // metres
    public const float MaxDistance = 3500f;       // metres
    public Func<Vector3> Origin { get; set; } = () => default;  // world position of the local frame's origin
    public Action<Vector3> Rebase { get; set; } = (_) => { };   // hook to re-origin
    public Func<float, float, float> GroundAt { get; set; } = (_, _) => 0;
    /// <summary>The world point under the mouse cursor, which zooming in draws the pivot
    /// toward. Null when nothing is under the cursor.</summary>
    public Func<Vector3?> Cursor { get; set; } = () => null;
    public Func<bool> Enabled { get; set; } = () => true;        // when false, the camera ignores input
    /// <summary>Pan at the view's edge: with it enabled and the pointer within a few pixels of
    /// the window's edge, the camera pans that way for as long as it stays there.</summary>
    public bool EdgePan { get; set; }
    public float Yaw { get => _yaw; set { _yaw = value; ApplyRotation(); } }
    /// <summary>
    /// Pitch stays between -1.50 and -0.12 radians, always looking down: never straight down and
    /// never up to the horizon.
    /// </summary>
    public float Pitch { get => _pitch; set { _pitch = Godot.Mathf.Clamp(value, -1.50f, -0.12f); ApplyRotation(); } }
    public void Set(Vector3 pivot, float yaw, float pitch, float distance)
    { Pivot = pivot; _yaw = yaw; Distance = Godot.Mathf.Clamp(distance, MinDistance, MaxDistance);
      _pitch = Godot.Mathf.Clamp(pitch, -1.50f, -0.12f); ApplyRotation(); Place(); }
    /// <summary>Glides the pivot to a world point without changing the angle. Any pan or
    /// wheel zoom by hand ends the glide.</summary>
    public void FocusOn(Vector3 p) => _glideTo = p;

    private Vector3? _glideTo;
    private bool _orbiting;
    private bool _dragging;

    /// <summary>
    /// Basis.Z points backward from the view, so this is the compass heading of the camera's
    /// backward axis, in degrees.
    /// </summary>
    public float HeadingDegrees => Godot.Mathf.RadToDeg(Godot.Mathf.Atan2(-Basis.Z.X, Basis.Z.Z));

    private void Place()
    {
        // The pivot relative to the current origin, then backed off along the view by Distance.
        var local = Coords.ToGodot(Pivot - Origin());
        // The camera sits Distance along its own +Z from the pivot, which puts the pivot in the
        // middle of the view.
        Position = local + Basis * new Godot.Vector3(0, 0, Distance);
    }

    /// <summary>Horizontal part of a direction, so panning follows the ground, not the look angle.</summary>
    private Godot.Vector3 Flat(Godot.Vector3 v) { v.Y = 0; return v.LengthSquared() < 1e-8f ? Godot.Vector3.Zero : v.Normalized(); }

    public override void _UnhandledInput(InputEvent e)
    {
        // Disabling the camera mid-drag releases the captured mouse, so it isn't left hidden.
        if (!Current || !Enabled()) { if (_orbiting || _dragging) Release(); return; }
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Right)  { _orbiting = mb.Pressed;  Input.MouseMode = mb.Pressed ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible; GetViewport().SetInputAsHandled(); }
            else if (mb.ButtonIndex == MouseButton.Middle) { _dragging = mb.Pressed; Input.MouseMode = mb.Pressed ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible; GetViewport().SetInputAsHandled(); }
            else if (mb.Pressed && (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown)
                     && !mb.ShiftPressed && !mb.CtrlPressed && !mb.AltPressed)
            {
                // Each notch changes the distance by 14%: from 300 m, wheel up gives 258 m and
                // wheel down about 349 m.
                float factor = mb.ButtonIndex == MouseButton.WheelUp ? 0.86f : 1f / 0.86f;   // wheel up zooms in
                var to = Math.Clamp(Distance * factor, MinDistance, MaxDistance);
                // Zooming in draws the pivot toward the cursor's world point, by half the fraction
                // the distance shrank; zooming out leaves the pivot where it is.
                if (Cursor() is Vector3 c && to < Distance)
                    Pivot = Vector3.Lerp(Pivot, c, (1 - to / Distance) * 0.5f);
                Distance = to; _glideTo = null; GetViewport().SetInputAsHandled();
            }
        }
        else if (e is InputEventMouseMotion mm)
        {
            // Orbiting moves 0.004 radians per pixel of mouse movement; pitch is clamped to the
            // same range as the Pitch property.
            if (_orbiting) { _yaw -= mm.Relative.X * 0.004f; _pitch = Godot.Mathf.Clamp(_pitch - mm.Relative.Y * 0.004f, -1.50f, -0.12f); ApplyRotation(); }
            else if (_dragging)
            {
                // The ground follows the hand: moving right pushes the pivot left, moving down pushes
                // it forward along the view, scaled with the distance.
                var drag = (-Flat(Basis.X) * mm.Relative.X + Flat(-Basis.Z) * mm.Relative.Y) * (Distance * 0.0016f);
                // The Godot Z axis is negated to get the game's Z, matching how Coords maps
                // between the two frames.
                Pivot += new Vector3(drag.X, 0, -drag.Z);
                _glideTo = null;   // a hand on the map ends the glide
            }
        }
    }

    private void Release() { _orbiting = _dragging = false; if (Input.MouseMode == Input.MouseModeEnum.Captured) Input.MouseMode = Input.MouseModeEnum.Visible; }

    public override void _Process(double delta)
    {
        if (!Current) return;
        // Capped so a long frame doesn't move the view in one big step.
        float dt = (float)Math.Min(delta, 0.1);
        // Keys are ignored while a text field has focus or Ctrl is held, so typing a name or a
        // shortcut (Ctrl+S, Ctrl+A) doesn't move the camera.
        if (Enabled() && !(GetViewport().GuiGetFocusOwner() is LineEdit) && !Input.IsKeyPressed(Key.Ctrl))
        {
            var move = Godot.Vector2.Zero;
            if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) move.Y += 1;
            if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) move.Y -= 1;
            if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) move.X += 1;
            if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) move.X -= 1;
            if (EdgePan && DisplayServer.WindowIsFocused() && !_orbiting && !_dragging)
            {   // the pointer at the window's edge pans that way
                var mp = GetViewport().GetMousePosition(); var vp = GetViewport().GetVisibleRect().Size;
                // The edge pan applies only while the pointer is inside the window, so a pointer
                // outside it never pans.
                if (mp.X >= 0 && mp.Y >= 0 && mp.X <= vp.X && mp.Y <= vp.Y)
                {
                    // The edge band is 4 pixels wide; the top edge pans forward, like W.
                    if (mp.X < 4) move.X -= 1; else if (mp.X > vp.X - 4) move.X += 1;
                    if (mp.Y < 4) move.Y += 1; else if (mp.Y > vp.Y - 4) move.Y -= 1;
                }
            }
            if (move != Godot.Vector2.Zero)
            {
                // Normalizing stops diagonals, or a key combined with the edge, from panning
                // faster than one direction alone.
                move = move.Normalized();
                // WASD lives on the ground: forward/back follows the horizontal part of the camera's
                // view, so pitching up toward the horizon doesn't drag the pivot up into the sky.
                var speed = Distance * 1.1f * (Input.IsKeyPressed(Key.Shift) ? 3f : 1f);
                var d = (Flat(Basis.X) * move.X + Flat(-Basis.Z) * move.Y) * speed * dt;
                Pivot += new Vector3(d.X, 0, -d.Z);
                _glideTo = null;   // a hand on the keys ends the glide
            }
            var turn = (Input.IsKeyPressed(Key.E) ? 1f : 0f) - (Input.IsKeyPressed(Key.Q) ? 1f : 0f);
            if (turn != 0) { _yaw -= turn * 1.3f * dt; ApplyRotation(); }
            var zoom = (Input.IsKeyPressed(Key.Pagedown) ? 1f : 0f) - (Input.IsKeyPressed(Key.Pageup) ? 1f : 0f);
            // Holding a key for one second changes the distance by a factor of 1.9 either way.
            if (zoom != 0) Distance = Godot.Mathf.Clamp(Distance * Godot.Mathf.Pow(1.9f, zoom * dt), MinDistance, MaxDistance);
        }
        // Exponential easing toward the focus point, framerate-independent; it ends once close enough.
        if (_glideTo is Vector3 to)
        {
            // At 60 fps, t is about 0.14, so each frame covers about 14% of the remaining gap.
            float t = 1f - Godot.Mathf.Exp(-9f * dt);
            Pivot = Vector3.Lerp(Pivot, to, t);
            if ((Pivot - to).Length() < 0.3f) _glideTo = null;
        }
        // Once the pivot strays more than 1500 m horizontally from the origin, the origin is moved
        // to it, keeping local coordinates small.
        if (new Vector2(Pivot.X - Origin().X, Pivot.Z - Origin().Z).Length() > 1500f) Rebase(Pivot);
        // The pivot settles onto the ground beneath it.
        float gy = GroundAt(Pivot.X, Pivot.Z);
        // The pivot eases toward the ground height instead of jumping, so steep terrain doesn't
        // make the view jerk.
        Pivot.Y += (gy - Pivot.Y) * (1 - Godot.Mathf.Exp(-10f * dt));
        Place();
        // Never let the eye sink under the ground: it is lifted to at least 3 m above the
        // ground beneath it.
        var ax = Coords.ToGame(Position) + Origin();
        float floor = GroundAt(ax.X, ax.Z) + 3;
        // Only the height is changed, so the eye can end up nearer the pivot than Distance but
        // never under the ground.
        if (ax.Y < floor) { var p = Position; p.Y = floor - Origin().Y; Position = p; }
    }
}
