/*
 * Flies a Godot camera freely while it is current: mouse buttons and motion turn it and change its
 * speed, and keys polled each frame move it. Yaw and pitch are kept in radians, and both
 * SetYawPitch and mouse look rebuild the basis through ApplyRotation.
 */
using Godot;

namespace I76.Game.Camera;

/// <summary>Free fly camera: hold the right mouse button to look, WASD/QE to move (Shift is faster),
/// and the wheel changes the speed.</summary>
public partial class FlyCamera : Godot.Camera3D
{
    protected float _yaw, _pitch;

    public float Speed { get; set; } = 60f;

    public void SetYawPitch(float yawDeg, float pitchDeg)
    {
        _yaw = Mathf.DegToRad(yawDeg);
        _pitch = Mathf.DegToRad(pitchDeg);
        ApplyRotation();
    }

    /// <summary>
    /// Roll stays zero, and the Yxz order turns yaw about world up before pitch.
    /// </summary>
    protected void ApplyRotation() => Basis = Godot.Basis.FromEuler(new Vector3(_pitch, _yaw, 0), EulerOrder.Yxz);

    /// <summary>
    /// Null unless current and the right button, so the caller falls through to the wheel; right
    /// press captures the mouse and release shows it.
    /// </summary>
    public static Input.MouseModeEnum? LookMode(bool current, MouseButton button, bool pressed) =>
        current && button == MouseButton.Right ? (pressed ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible) : null;

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Current) return;
        if (e is InputEventMouseButton mb)
        {
            if (LookMode(Current, mb.ButtonIndex, mb.Pressed) is { } mode) Input.MouseMode = mode;
            else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp) Speed *= 1.25f;
            else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown) Speed /= 1.25f;
        }
        else if (e is InputEventMouseMotion mm && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            _yaw -= mm.Relative.X * 0.003f;
            // Clamped just short of straight up or down so the view never flips over.
            _pitch = Mathf.Clamp(_pitch - mm.Relative.Y * 0.003f, -1.55f, 1.55f);
            ApplyRotation();
        }
    }

    public override void _Process(double delta)
    {
        if (!Current) return;
        Vector3 dir = Vector3.Zero;
        if (Input.IsKeyPressed(Key.W)) dir -= Basis.Z;
        if (Input.IsKeyPressed(Key.S)) dir += Basis.Z;
        if (Input.IsKeyPressed(Key.A)) dir -= Basis.X;
        if (Input.IsKeyPressed(Key.D)) dir += Basis.X;
        if (Input.IsKeyPressed(Key.E)) dir += Vector3.Up;
        if (Input.IsKeyPressed(Key.Q)) dir -= Vector3.Up;
        // Normalized so diagonals are no faster; at Speed 60 with Shift over 1/60 s it moves 5
        // units.
        if (dir != Vector3.Zero) Position += dir.Normalized() * Speed * (Input.IsKeyPressed(Key.Shift) ? 5f : 1f) * (float)delta;
    }
}
