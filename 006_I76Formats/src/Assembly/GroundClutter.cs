using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// The ground cover scattered around the camera: a fixed pattern of points repeated over
/// the nine cells around the viewer, kept where the surface under them carries clutter,
/// the ground is not far above the camera's own ground, and the point lies inside the view.
/// </summary>
public static class GroundClutter
{
    /// <summary>The metre cell the whole pattern is snapped to.</summary>
    public const double Cell = 100.0;

    /// <summary>The far limit. Every candidate past it is refused.</summary>
    public const double DepthLimit = 120.00001;

    /// <summary>
    /// How far above the ground under the camera a candidate may stand and still be placed.
    /// </summary>
    public const double HeightLimit = 5.0;

    /// <summary>
    /// The detail per surface index: 0, 1 and 5 carry clutter, every other surface none.
    /// </summary>
    public static int DetailOf(int surface) => surface switch
    {
        0 => 1,
        1 => 2,
        5 => 3,
        _ => 0
    };

    /// <summary>The corner of the cell a coordinate falls in.</summary>
    public static double CellOf(double c) => Math.Floor(c / Cell) * Cell;

    /// <summary>The pattern's points, offsets within one cell.</summary>
    public static readonly (float X, float Z)[] Points =
        [
            (6.95f, 14.3f), (27.35f, 9f), (86.45f, 15.4f), (10.05f, 36.7f), (17.55f, 33.8f), (55.65f, 26.3f), (64.25f, 30.4f),
            (9.15f, 59.2f), (12.05f, 60.9f), (66.25f, 50.1f), (90.85f, 50.5f), (34.55f, 74.8f), (37.65f, 76f), (11.85f, 94.4f),
            (72.95f, 88.6f), (75.75f, 89.8f)
        ];

    /// <summary>The nine cells around the camera's own, row by row.</summary>
    public static readonly (int X, int Z)[] Offsets =
        [
            (-100, -100), (0, -100), (100, -100), (-100, 0), (0, 0), (100, 0),
            (-100, 100), (0, 100), (100, 100)
        ];

    /// <summary>
    /// The camera: its position, its right, up and forward axes, and the tangents of its
    /// horizontal and vertical half angles.
    /// </summary>
    public readonly record struct View(System.Numerics.Vector3 Position, System.Numerics.Vector3 Right, System.Numerics.Vector3 Up, System.Numerics.Vector3 Forward, float TanH, float TanV);

    /// <summary>
    /// One emitted card: which pattern point it came from, its detail, and where it stands.
    /// </summary>
    public readonly record struct Card(int Point, int Detail, System.Numerics.Vector3 Position);

    /// <summary>
    /// Every card the camera sees, over the nine cells around it.
    /// </summary>
    public static List<Card> Place(View v, Func<double, double, double> height, Func<double, double, int> surface)
    {
        // Sixteen points over nine cells is the most cards one call can return, so the list never
        // grows.
        var cards = new List<Card>(16 * 9);
        // Snapping to the camera's cell keeps the pattern fixed in the world as the camera moves;
        // a camera at x = 250 gives an origin of 200.
        var originX = CellOf(v.Position.X);
        var originZ = CellOf(v.Position.Z);
        // Every candidate is measured against the ground under the camera, not against the
        // camera's own height.
        var baseY = height(v.Position.X, v.Position.Z);
        // The cosine of the half angle turns a distance along the view axis past the side plane
        // into a distance at right angles to it; a tangent of 1 gives about 0.707.
        var cosH = 1 / Math.Sqrt(1 + (double)v.TanH * v.TanH);
        var cosV = 1 / Math.Sqrt(1 + (double)v.TanV * v.TanV);
        for (var p = 0; p < Points.Length; p++)
        {
            foreach (var (ox, oz) in Offsets)
            {
                var x = originX + ox + Points[p].X;
                var z = originZ + oz + Points[p].Z;
                // The surface is read first because it needs no height lookup, and a surface with
                // no clutter ends the candidate at once.
                var detail = DetailOf(surface(x, z));
                if (detail == 0)
                    continue;
                var y = height(x, z);
                // Only ground that rises above the camera's ground is limited; ground that falls
                // away below is kept at any depth.
                if (y - baseY > HeightLimit)
                    continue;
                // The offset is narrowed to float only after subtracting the camera position, so
                // large world coordinates keep their precision.
                var d = new System.Numerics.Vector3((float)(x - v.Position.X), (float)(y - v.Position.Y), (float)(z - v.Position.Z));
                var lx = System.Numerics.Vector3.Dot(d, v.Right);
                var ly = System.Numerics.Vector3.Dot(d, v.Up);
                var z2 = System.Numerics.Vector3.Dot(d, v.Forward);
                // Only the depth along the forward axis is limited; sideways distance is left to
                // the frustum test.
                if (z2 > DepthLimit)
                    continue;
                if (Outside(lx, ly, z2, v.TanH, v.TanV, cosH, cosV))
                    continue;
                // The card keeps its pattern index so the same point in every cell can be matched
                // up again.
                cards.Add(new Card(p, detail, new System.Numerics.Vector3((float)x, (float)y, (float)z)));
            }
        }
        return cards;
    }

    /// <summary>
    /// Whether a point in camera space lies outside the view: more than two metres behind
    /// the camera, or beyond the frustum's side planes by more than 2.2 metres sideways or
    /// 2 metres vertically.
    /// </summary>
    private static bool Outside(double x, double y, double z, double tanH, double tanV, double cosH, double cosV)
    {
        // Points up to two metres behind the camera still count, so sprites whose centre has just
        // passed it are not dropped.
        if (z < -2)
            return true;
        // The margin lets a sprite whose centre lies just outside the side planes still be drawn
        // where it overlaps the view.
        if ((Math.Abs(x) - z * tanH) * cosH > 2.2)
            return true;
        if ((Math.Abs(y) - z * tanV) * cosV > 2)
            return true;
        return false;
    }
}
