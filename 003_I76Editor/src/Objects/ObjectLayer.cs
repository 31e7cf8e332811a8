using System.Buffers.Binary;
using I76.Formats;

namespace I76.Editor.Objects;

/// <summary>The game mode a map is set up for.</summary>
public enum MapMode { Melee, Race, Ctf, Other, Capture = Ctf, Checkpoint = Race }

/// <summary>What the item marks, if anything.</summary>
public enum MarkerKind
{
    None, Spawn, Regen, Checkpoint, Flag, Race, Start, Metre, Waypoint,
    Object = None, BuildingBay = None, Regeneration = Regen, Respawn = Regen, Repair = Regen,
    CheckpointBox = Checkpoint, FlagBase = Flag,
}

/// <summary>
/// Palette grouping used to sort placeable objects.
/// </summary>
public enum ObjectCategory
{
    Buildings, Structures, Roadside, Props, Vegetation, Fences, RoadPieces, Markers, Scripted, Waypoints, Settings, Tunnel,
    Building = Buildings, Tower = Buildings, Bridges = Structures, Structure = Structures,
    Prop = Props, Plants = Vegetation, Plant = Buildings, Travel = RoadPieces, Marker = Markers, Script = Scripted,
}

/// <summary>
/// Reasons a placement can be rejected; None means it is allowed.
/// </summary>
public enum PlaceProblem { None, OverlapsObject, TooSteep, OnRoad, OffMap, Overlap = OverlapsObject, Steps = TooSteep }

public enum Severity { Info, Warning, Error }

public enum SnapMode { Off, Grid, Roads, None = Off, Road = Roads, RoadsAndGrid = Roads, Railway = RoadsAndGrid }

/// <summary>What the object tool is doing: nothing, picking objects, or placing the armed item.</summary>
public enum ObjectTool { None, Select, Place }
