namespace I76.Editor.Roads;

public enum BuildMode { Ground, Bridge, Tunnel }

public enum DrawMode { Straight, Curve, Cubic, Freeform }

/// <summary>
/// Backed by uint so values keep a fixed 32-bit width.
/// </summary>
public enum RoadKind : uint { Asphalt, Dirt, Planks }

public enum SnapKind { None, Grid, Angle, RoadEnd, RoadMiddle, Structure }
