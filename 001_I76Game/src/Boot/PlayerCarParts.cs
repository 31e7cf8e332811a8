using System.Collections.Generic;
using I76.Formats.Assembly;
using I76.Formats.Cockpit;
using I76.Game.Sim;

namespace I76.Game.Boot;

/// <summary>
/// The player car's own parts, made once per car (ahead of the scene when the build runs on its
/// thread): the exterior and the interior models, the eye in the cockpit, the cabin meshes
/// (the cockpit, its rings, the gauge needle, a helicopter's cabin rotor) and the dashboard's
/// layout.
/// </summary>
public sealed record PlayerCarParts(
    string CarDef,
    AssembledModel Model,
    AssembledModel? Interior,
    System.Numerics.Vector3 Eye,
    Godot.Mesh? Cockpit,
    Godot.Mesh? Ring1,
    Godot.Mesh? Ring6,
    Godot.Mesh? Needle,
    EltLayout? Layout,
    Godot.Mesh? CabRotors,
    List<CarNode.RotorSpec>? CabRotorSpecs);
