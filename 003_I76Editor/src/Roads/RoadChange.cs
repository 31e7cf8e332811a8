using System.Numerics;

namespace I76.Editor.Roads;

/// <summary>A road whose extent changed: its store index and its bounds.</summary>
public readonly record struct RoadChange(int Index, Vector4 Bounds);
