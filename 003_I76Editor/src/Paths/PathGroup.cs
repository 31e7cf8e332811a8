using System.Collections.Generic;
using System.Numerics;

namespace I76.Editor.Paths;

/// <summary>What a click does with the paths tool.</summary>
public enum PathMode { Edit, New, Insert, Delete }

/// <summary>
/// One path as the paths panel lists it: the entries that are the same path, the first of them,
/// its label and its points.
/// </summary>
public sealed record PathGroup(int First, IReadOnlyList<int> Entries, string Label,
    IReadOnlyList<Vector3> Points);
