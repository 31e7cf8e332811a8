using I76.Editor.Roads;
using System.Numerics;
using Attach = I76.Formats.Assembly.StructureAttach.Attach;

namespace I76.Editor.Objects;

/// <summary>Where a structure lands when you drop it — <see cref="Snapping"/>.</summary>
/// <param name="Origin">Its origin on the ground plane.</param>
/// <param name="Yaw">Radians, the game's: the local +Z faces <c>(sin Yaw, cos Yaw)</c>.</param>
/// <param name="OnRoad">It was snapped onto or beside a road.</param>
/// <param name="Hit">The road point it snapped to.</param>
/// <param name="Deck">The stretch of road it lies over mid-span, for <see cref="RoadSplit"/>.</param>
public readonly record struct PlacementSnap(Vector2 Origin, float Yaw, bool OnRoad,
    RoadHit? Hit = null, Deck? Deck = null)
{
    /// <summary>It joined an open road end rather than lying over a road's span.</summary>
    public bool OnRoadEnd { get; init; }

    /// <summary>
    /// The origin sits at height 0, and the footprint is taken on the ground plane.
    /// </summary>
    public Footprint Footprint(CatalogueItem item) => I76.Editor.Objects.Footprint.Of(item, new Vector3(Origin.X, 0f, Origin.Y), Yaw);
}

/// <summary>
/// Decides where a dropped structure or road piece goes. It can go onto or beside the nearest road,
/// onto a grid, or where the cursor points.
/// </summary>
public static class Snapping
{
    /// <summary>How far from the cursor a road is looked for.</summary>
    public const float Range = 55f;
    /// <summary>How far from the cursor an open road end is looked for.</summary>
    public const float EndRange = 22f;

    /// <summary>The gap kept between a road's edge and a structure of each category set beside it.</summary>
    public static float Setback(ObjectCategory c) => c switch
    {
        ObjectCategory.Buildings => 6f,
        ObjectCategory.Props => 4f,
        ObjectCategory.Roadside => 1.5f,
        ObjectCategory.Fences => 1f,
        _ => 0f
    };

    /// <summary>Normalize an angle to (-PI, PI].</summary>
    public static float Wrap(float a)
    {
        // The % keeps the sign of a, so the result lies in (-Tau, Tau). The two folds that follow
        // bring it into (-PI, PI].
        a %= MathF.Tau;
        if (a > MathF.PI) a -= MathF.Tau;
        if (a <= -MathF.PI) a += MathF.Tau;
        return a;
    }

    /// <summary>The step the yaw is snapped to, in radians (15°).</summary>
    public static readonly float AngleStep = MathF.PI / 12f;

    /// <summary>
    /// For example, with a step of PI/2, a yaw of 1.0 rounds to PI/2 and a yaw of 2.5 rounds to PI.
    /// </summary>
    public static float SnapAngle(float yaw, float step) => Wrap(MathF.Round(yaw / step) * step);

    /// <summary>Road pieces turn in quarter turns, everything else in <see cref="AngleStep"/>.</summary>
    public static float StepFor(CatalogueItem? item) =>
        item?.Category == ObjectCategory.RoadPieces ? MathF.PI / 2f : AngleStep;

    /// <summary>The ground-space origin that puts the asset's footprint centre at <paramref name="centre"/>.</summary>
    public static Vector2 OriginFor(CatalogueItem item, Vector2 centre, float yaw)
    {
        var f = Footprint.Of(item, Vector3.Zero, yaw);
        // The footprint is built at a zero origin, so f.Centre - f.Origin is the offset from
        // origin to centre at this yaw.
        return centre - (f.Centre - f.Origin);
    }

    /// <summary>Round a point to the grid; a grid of zero or less leaves it as it is.</summary>
    public static Vector2 SnapGrid(Vector2 p, float grid)
    {
        if (grid <= 0) return p;   // off: the cursor is taken as it stands
        return new(MathF.Round(p.X / grid) * grid, MathF.Round(p.Y / grid) * grid);
    }

    /// <summary>The yaw looking along <paramref name="dir"/>: <c>(sin, cos)</c>, the game's.</summary>
    public static float YawOf(Vector2 dir) => MathF.Atan2(dir.X, dir.Y);

    /// <summary>Where a structure goes. In roads mode, an asset carrying its own road joins the route
    /// (<see cref="OntoRoad"/>), and other assets stand beside the nearest road, facing it. When no road
    /// is taken, the cursor is snapped to the grid unless snapping is off.</summary>
    public static PlacementSnap Place(CatalogueItem item, Vector2 cursor, float yaw, SnapMode mode, float grid,
        IReadOnlyList<RoadPolyline>? roads)
    {
        if (item.Category == ObjectCategory.RoadPieces)
            return PlacePiece(item, cursor, yaw, mode, grid, roads);

        // Markers and items with no area are never snapped to a road.
        if (mode == SnapMode.Roads && roads is { Count: > 0 } && item.Marker == MarkerKind.None && item.Area > 0)
            if (ToRoad(item, cursor, yaw, roads) is { } hit) return hit;

        if (mode != SnapMode.Off) cursor = SnapGrid(cursor, grid);
        // Race, start and metre markers, and items with no area, keep the cursor as their origin
        // rather than a footprint centre.
        if (item.Marker is MarkerKind.Race or MarkerKind.Start or MarkerKind.Metre || item.Area <= 0)
            return new PlacementSnap(cursor, yaw, false);
        return new PlacementSnap(OriginFor(item, cursor, yaw), yaw, false);
    }

    private static PlacementSnap PlacePiece(CatalogueItem item, Vector2 cursor, float yaw, SnapMode mode, float grid,
        IReadOnlyList<RoadPolyline>? roads)
    {
        yaw = SnapAngle(yaw, MathF.PI / 2f);   // road pieces turn in quarter turns

        if (mode == SnapMode.Roads && roads is { Count: > 0 })
            if (RoadGeometry.Nearest(roads, cursor, 9f) is { } hit)
            {
                // A piece near a road lands on it when it lies along or across it, within 12°.
                var tangent = hit.Tangent;
                var align = MathF.Abs(Vector2.Dot(tangent, new Vector2(MathF.Sin(yaw), MathF.Cos(yaw))));
                // A cosine of at least cos 12° means the piece lies along the road, and a value of
                // at most sin 12° means it lies across it.
                if (align >= MathF.Cos(MathF.PI * 12f / 180f) || align <= MathF.Sin(MathF.PI * 12f / 180f))
                    return new PlacementSnap(OriginFor(item, hit.Point, yaw), yaw, true, hit);
            }

        // Road pieces snap their origin to the grid, not their footprint centre.
        var at = OriginFor(item, cursor, yaw);
        return new PlacementSnap(
            mode != SnapMode.Off ? SnapGrid(at, grid) : at, yaw, false);
    }

    /// <summary>Stand the structure beside the nearest road, facing it, set back from its edge.</summary>
    private static PlacementSnap? ToRoad(CatalogueItem item, Vector2 cursor, float yaw, IReadOnlyList<RoadPolyline> roads)
    {
        // An asset carrying its own road joins the route lengthwise.
        if (item.CarriesRoad) return OntoRoad(item, cursor, yaw, roads);

        if (RoadGeometry.Nearest(roads, cursor, Range) is not { } hit) return null;
        if (item.Category is ObjectCategory.Vegetation or ObjectCategory.Scripted) return null;

        var n = hit.Normal;
        // The sign says which side of the road the cursor is on, and the structure is placed on
        // that same side.
        var sign = Vector2.Dot(cursor - hit.Point, n) >= 0 ? 1f : -1f;
        var hostYaw = YawOf(-sign * n);                       // it faces the road
        // Half of the footprint's Y size, taken at the facing yaw, is the depth from the
        // structure's centre to its road-facing edge.
        var half = Footprint.Of(item, Vector3.Zero, hostYaw).HalfSize.Y;
        var centre = hit.Point + sign * n * (hit.HalfWidth + Setback(item.Category) + half);
        return new PlacementSnap(OriginFor(item, centre, hostYaw), hostYaw, true, hit);
    }

    /// <summary>Where an end of an asset at (origin, yaw) sits in the world: its position and its direction.</summary>
    public static (Vector2 A, Vector2 B) EndAt(Attach e, Vector2 origin, float yaw)
    {
        var (c, s) = (MathF.Cos(yaw), MathF.Sin(yaw));
        // This rotates a local point by the yaw into world space. Local +Y maps to (sin yaw, cos
        // yaw), the same convention YawOf uses.
        Vector2 W(Vector2 l) => new(l.X * c + l.Y * s, -l.X * s + l.Y * c);   // world offset of a local point
        return (origin + W(new Vector2(e.Position.X, e.Position.Z)), W(e.Direction));
    }

    /// <summary>
    /// A lengthwise asset joins the road. Near an open road end, it is turned so that one of its ends
    /// meets that end. Elsewhere, it is laid along the road with its deck centre on it, pointing the way
    /// nearer the user's yaw. Axis-aligned assets only take quarter turns, within 25° of the road.
    /// </summary>
    private static PlacementSnap? OntoRoad(CatalogueItem item, Vector2 cursor, float userYaw, IReadOnlyList<RoadPolyline> roads)
    {
        var ends = item.DeckEnds();
        var a = new Vector2(ends[0].Position.X, ends[0].Position.Z);
        var b = new Vector2(ends[1].Position.X, ends[1].Position.Z);
        // The two deck ends coincide, so there is no direction to lay the asset along.
        if ((b - a).LengthSquared() < 1e-4f) return null;
        var dir = Vector2.Normalize(b - a);
        var legYaw = YawOf(dir);
        var jm = (a + b) / 2f;   // the deck's centre in model x/z

        if (!item.IsTunnel && RoadGeometry.NearestEnd(roads, cursor, EndRange) is { } open)
        {
            // This is the turn that points the model's a→b direction along the open end's outward
            // direction. An end with zero outward falls back to the user's yaw.
            var oyaw = open.Out.LengthSquared() > 0 ? YawOf(open.Out) - legYaw : userYaw;
            if (item.AxisAligned)   // quarter turns only, or no snap
            {
                var snapped = SnapAngle(YawOf(open.Out), MathF.PI / 2f);
                // An open end more than 25° away from every quarter turn cannot be met, so no snap
                // is made.
                if (MathF.Abs(Wrap(snapped - YawOf(open.Out))) > MathF.PI * 25f / 180f) return null;
                oyaw = snapped - legYaw;
            }
            var best = 0; var bestError = float.MaxValue;     // the end facing most against the road's outward
            for (var i = 0; i < 2; i++)
            {
                var e = ends[i];
                var target = open.Out;
                // The lowest dot product picks the end that faces most against the outward
                // direction, so it butts onto the road end.
                var error = Vector2.Dot(EndAt(e, default, oyaw).B, target);
                if (error < bestError) { bestError = error; best = i; }
            }
            // The origin is chosen so that this end's world position lands exactly on the open
            // point.
            return Finish(item, ends, open.Point - EndAt(ends[best], default, oyaw).A, Wrap(oyaw), open.Hit, onEnd: true);
        }

        if (RoadGeometry.Nearest(roads, cursor, Range) is not { } hit) return null;
        var leg = hit.Tangent;
        var (c, s) = (MathF.Cos(userYaw), MathF.Sin(userYaw));
        // This is the deck direction rotated by the user's yaw, and it picks which way along the
        // road the asset points.
        var fwd = new Vector2(dir.X * c + dir.Y * s, -dir.X * s + dir.Y * c);
        var desired = YawOf(Vector2.Dot(fwd, leg) >= 0 ? leg : -leg);

        if (item.AxisAligned)   // quarter turns only, or no snap
        {
            var snapped = SnapAngle(desired, MathF.PI / 2f);
            if (MathF.Abs(Wrap(snapped - desired)) > MathF.PI * 25f / 180f) return null;
            desired = snapped;
        }

        // The deck's centre goes on the road point.
        var turn = Wrap(desired - legYaw);
        var tc = MathF.Cos(turn); var ts = MathF.Sin(turn);
        // The centre of the deck, rotated by the turn, is subtracted so that it lands on the road
        // point.
        var m = hit.Point - new Vector2(jm.X * tc + jm.Y * ts, -jm.X * ts + jm.Y * tc);
        return Finish(item, ends, m, turn, hit, false);
    }

    /// <summary>The snap for an asset laid on the road. Mid-span, it carries the deck that the road is cut to.</summary>
    private static PlacementSnap Finish(CatalogueItem item, IReadOnlyList<Attach> ends, Vector2 origin, float yaw,
        RoadHit? hit, bool onEnd)
    {
        var deck = new Deck(EndAt(ends[0], origin, yaw).A, EndAt(ends[1], origin, yaw).A,
            MathF.Max(ends[0].Width, ends[1].Width));
        // Only a mid-span placement carries a deck, so an asset joined at a road end never cuts
        // the road.
        return new PlacementSnap(origin, yaw, OnRoad: true, hit, onEnd ? null : deck) {OnRoadEnd = onEnd};
    }
}
