namespace I76.Editor.Roads;

public enum BuildMode { Ground, Bridge, Tunnel, Road = Ground }

public enum DrawMode { Straight, Curve, Cubic, Freeform, Arc = Curve, Spline = Freeform }

/// <summary>What a click does with the road tool: the drawing modes (each also under the other names callers use), then the edits.</summary>
public enum RoadMode { Straight, Curve, Freeform, Insert, Select, Split, Upgrade, Bulldoze, Arc = Curve, Freehand = Freeform, Draw = Straight, Extrude = Curve, Place = Freeform }

/// <summary>
/// Backed by uint so values keep a fixed 32-bit width.
/// </summary>
public enum RoadKind : uint { Asphalt, Dirt, Planks }

public enum SnapKind
{
    None, Grid, Angle, RoadEnd, RoadMiddle, Structure,
    ArmEnd = RoadEnd, Joint = RoadEnd, Resume = RoadEnd,
    RoadSide = RoadMiddle, Junction = RoadMiddle, Branch = RoadMiddle, Piece = RoadMiddle, Exit = Structure,
}
