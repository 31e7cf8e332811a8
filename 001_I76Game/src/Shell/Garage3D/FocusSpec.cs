using Godot;

namespace I76.Game.Shell.Garage3D;

/// A camera focus request: target point, whether it is relative, and the
/// yaw, pitch and distance to view it from.
///
/// Pure value type.
public readonly record struct FocusSpec(
    Vector3 Target,
    bool Relative,
    float Yaw,
    float Pitch,
    float Distance);
