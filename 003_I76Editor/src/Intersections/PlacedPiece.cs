using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Intersections;

/// <summary>
/// One placement on the editor canvas. Wraps an <see cref="I76.Formats.Mission.Edit.MapObject"/>
/// by reference rather than copying (must not drift from the Objects tab).
/// </summary>
public sealed class PlacedPiece
{
    /// <summary>Stable across undo/redo and folder re-load. Distinct from the list index on purpose.</summary>
    public int Id { get; }

    public PieceDef Def { get; }

    public MapObject Data { get; }

    /// <summary>
    /// False for pieces the Place tool inserted. Round-trip has to know the difference: recognised
    /// objects are <em>dropped and regenerated</em> from the store on save, while objects this tool
    /// added must go on the end of the file instead.
    /// </summary>
    public bool FromFile { get; }

    /// <summary>
    /// Nothing is copied here; the caller decides whether Data is shared or a clone.
    /// </summary>
    internal PlacedPiece(int id, PieceDef def, MapObject data, bool fromFile)
    {
        Id = id;
        Def = def;
        Data = data;
        FromFile = fromFile;
    }

    /// <summary>Pose of this placement — read-through to the .map MapObject, never stored.</summary>
    public PiecePose Pose => new(new Vector2(Data.Position.X, Data.Position.Z), Data.Yaw);

    /// <summary>World (X, Z) of this piece's placement origin.</summary>
    public Vector2 Origin => Pose.ToWorld(Def.Origin);

    /// <summary>Each end arm's (local, world) position and heading, placed by this piece's <see cref="Pose"/>.</summary>
    /// <remarks>
    /// What snap matches and what snap writes back both read. Widening the snap search while these
    /// stayed in place would have let two T heads connect while the arms drawn on screen said
    /// otherwise — so there is exactly one place arms meet the world, here.
    /// </remarks>
    public IEnumerable<(Vector2 P, Vector2 Out)> Arms
    {
        get
        {
            // Take the pose once so every arm is placed with the same origin and yaw, even if Data
            // moves while the sequence is enumerated.
            PiecePose p = Pose;
            return Def.Arms.Select(p.World);
        }
    }

    /// <summary>
    /// Tarmac footprint on the ground plane: the difference between a road that snaps and a
    /// junction you can see.
    /// </summary>
    public IEnumerable<Vector2[]> Footprint
    {
        get
        {
            PiecePose p = Pose;
            // Each polygon is materialised into its own array, so callers can hold it after Data
            // moves. The outer sequence still reads the pose lazily.
            return Def.Polygons.Select(poly => poly.Select(p.ToWorld).ToArray());
        }
    }

    /// <summary>(MinX, MinZ, MaxX, MaxZ) over the footprints, or the arm endpoints when there are none, padded 2 m for hit-testing.</summary>
    public Vector4 Bounds
    {
        get
        {
            // With no polygons, the arm positions serve as the extent. For example, arms at X = 3
            // and X = 9 give MinX 1 and MaxX 11 after the 2 m padding.
            Vector2[] points = Def.Polygons.Count > 0
                ? Footprint.SelectMany(p => p).ToArray()
                : Arms.Select(a => a.P).ToArray();
            // The Y component of each Vector2 is world Z, so the result is (MinX, MinZ, MaxX,
            // MaxZ).
            return new Vector4(
                points.Min(v => v.X) - 2f, points.Min(v => v.Y) - 2f,
                points.Max(v => v.X) + 2f, points.Max(v => v.Y) + 2f);
        }
    }
}
