using System;
using System.Numerics;

namespace I76.Formats.Imaging;

/// <summary>
/// One textured triangle — three positions and their texels, the texture it
/// uses, whether it is cut, and a further vector for the face.
/// </summary>
public readonly record struct CarTri(
  Vector3 A, Vector3 B, Vector3 C,
  Vector2 Ua, Vector2 Ub, Vector2 Uc,
  int Tex, bool Cut,
  Vector3 Flat);

/// <summary>
/// A camera looking at a car: the direction towards the camera, the point it
/// looks at, and the half-extent of the view, with its screen basis.
/// </summary>
public sealed record CarCamera(Vector3 ToCamera, Vector3 Centre, float Half)
{
  public Vector3 Centre { get; init; } = Centre;

  /// <summary>
  /// Fixed when the record is built; a later with-copy keeps this value.
  /// </summary>
  public Vector3 Right { get; } = BasisRight(ToCamera);

  public Vector3 Up => Vector3.Cross(Right, Vector3.Normalize(ToCamera));

  static Vector3 BasisRight(Vector3 d)
  {
    d = Vector3.Normalize(d);
    // Near-vertical view directions would make the cross product with UnitY vanish, so UnitZ is
    // used instead.
    var helper = MathF.Abs(d.Y) > 0.97f ? Vector3.UnitZ : Vector3.UnitY;
    return Vector3.Normalize(Vector3.Cross(d, helper));
  }
}
