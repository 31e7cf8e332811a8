using System.Numerics;
using I76.Editor.Objects;

namespace I76.Editor.Roads;

/// <summary>
/// One model the stretch sets down: the catalogue item, where it goes in plan,
/// its yaw and pitch, the height at its start, its length and how far along
/// the stretch it sits, plus an OriginY set on init.
/// </summary>
public sealed record StretchPiece(CatalogueItem Item, Vector2 Origin, float Yaw,
    float Pitch, float StartHeight, float Length, float Along) { public float OriginY {
    // OriginY sits outside the primary constructor, so it stays 0 unless set in an initializer.
    get;
    init;
}
}
