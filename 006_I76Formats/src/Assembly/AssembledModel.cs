using I76.Formats.Bwd2;
using I76.Formats.Geo;
using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>One geometry placed in model space.</summary>
public sealed record ModelPart(string NodeName, GeoMesh Mesh, Affine ToModel);

/// <summary>
/// Everything the host needs to draw one assembled model: its placed
/// geometry, its wheels and the nodes it marks rather than draws.
/// </summary>
public sealed class AssembledModel
{
    public required string Definition { get; init; }
    public List<ModelPart> Parts { get; } = new();
    public List<string> MissingGeo { get; } = new();
    public List<string> TopNodes { get; } = new();

    /// <summary>
    /// Lookups ignore case, matching node names however they are cased.
    /// </summary>
    public Dictionary<string, string> TopOf { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Lots { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Nodes that mark a place rather than carry geometry to draw;
    /// <see cref="Drawn"/> leaves them out.
    /// </summary>
    public HashSet<string> Markers { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    public required string Kind { get; init; }

    public List<string> TmtNames { get; } = new();

    public List<string> VtfMaps { get; } = new();

    /// <summary>
    /// These are filled while the model is assembled; the host reads them afterwards.
    /// </summary>
    public List<Location> Locations { get; } = new();

    /// <summary>The gizmos that name this object, with the hardpoints their
    /// indexes select.</summary>
    public List<(uint Info, GizmoDef Def, Hardpoint Pt)> Gizmos { get; } = new();

    public List<TurretPart> Turrets { get; } = new();

    /// <summary>Which gizmo each part belongs to.</summary>
    public Dictionary<ModelPart, int> GizmoOf { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Per wheel index: its mesh, its inner mesh and its placement in
    /// model space.
    /// </summary>
    public Dictionary<int, (GeoMesh Geo, GeoMesh Inner, Affine ToModel)> WheelGeos { get; } = new();

    /// <summary>Whether a part is drawn: every part but the markers.</summary>
    public bool Drawn(ModelPart part) => !Markers.Contains(part.NodeName);

    public string? ObjectCode { get; init; }
}

public sealed record TurretPart(int Weapon, string Node, System.Numerics.Vector3 Pivot);
