using Godot;
using I76.Editor.Intersections;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Editor.Roads;

namespace I76.Game.Editor.Intersections;

/// <summary>
/// One session's intersection pieces — shared between the object editor (which places and shows
/// them) and the road editor (which reads them to split edges and make junctions).
///
/// Owned here rather than by either editor so they see the same instance in both tabs.
/// </summary>
public static class IntersectionSession
{
    /// <summary>
    /// Null until Prepare runs, and again after End.
    /// </summary>
    public static PieceStore Pieces { get; private set; }

    /// <summary>Drop it, so the next session builds new from its own mission.</summary>
    public static void End()
    {
        Pieces = null;
    }

    /// <summary>
    /// Idempotent — remembers it between layer switches, so flipping back doesn't re-parse the
    /// mission.
    /// </summary>
    public static void Prepare(MissionWorld world, RoadStore roads)
    {
        // Parsed only on the first Prepare of a session; later calls reuse the same store.
        Pieces ??= new PieceStore(MapDocument.Parse(world.Mission.Data).Objects);
        // The road editor is handed this same instance, so both tabs see the same edits.
        roads.Pieces = Pieces;
        Sync(world);
    }

    /// <summary>Put the pieces back into the mission bundle, replacing the ones placed before.</summary>
    public static void Sync(MissionWorld world)
    {
        if (Pieces == null)
        {
            return;
        }

        // Only objects both of a piece type and named in the piece catalogue are removed;
        // everything else placed in the mission stays.
        world.Placements.RemoveAll(p =>
            PieceCatalogue.IsPieceType(p.Object.ObjectType)
            && PieceCatalogue.Lookup(p.Object.Name) != null);

        foreach (PlacedPiece p in Pieces.Items)
        {
            MapObject d = p.Data;
            // The payload is copied, so later edits to the piece don't alter what was written into
            // the mission.
            world.Placements.Add(new Placement(
                new PlacedObject(d.Name, d.NameFlags, d.Rotation, d.Position, (byte[])d.Payload.Clone()),
                p.Def.Name + ".sdf", false, -1, -1));
        }
    }
}
