using System.Buffers.Binary;
using I76.Formats;

namespace I76.Editor.Objects;

/// <summary>The game mode a map is set up for.</summary>
public enum MapMode { Melee, Race, Ctf, Other }

/// <summary>What the item marks, if anything.</summary>
public enum MarkerKind { None, Spawn, Regen, Checkpoint, Flag }

/// <summary>
/// Palette grouping used to sort placeable objects.
/// </summary>
public enum ObjectCategory { Buildings, Structures, Roadside, Props, Vegetation, Fences, RoadPieces, Markers, Scripted }

/// <summary>
/// Reasons a placement can be rejected; None means it is allowed.
/// </summary>
public enum PlaceProblem { None, OverlapsObject, TooSteep, OnRoad, OffMap }

public enum Severity { Info, Warning, Error }

public enum SnapMode { Off, Grid, Roads }
