using System.Collections.Generic;

namespace I76.Formats.Mission;

/// <summary>A road graph vertex: X and Z, with its undecoded bytes in <see cref="Raw"/>.</summary>
public sealed record RoadPoint(float X, float Z, byte[] Raw);

/// <summary>A road segment: its kind and its points in file order.</summary>
public sealed record RoadSegment(uint Kind, List<RoadPoint> Points);
