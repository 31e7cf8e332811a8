using System.Numerics;
using I76.Editor;
using I76.Editor.Intersections;
using I76.Editor.Roads;
using I76.Formats.Mission.Edit;
using Xunit;

namespace I76.Tests.Editor;

public class JunctionTests
{
    /// <summary>The road tool's step: snapshot, the road edit, then the junctions settled, as one undo.</summary>
    private static IEditCommand Edit(Junctions j, Func<IEditCommand> make, string name)
    {
        var snap = j.Take();
        var road = make();
        return Junctions.Join(name, road, j.Settle(snap, name, true))!;
    }

    private static RoadCommand Draw(TerrainDocument doc, Vector2 a, Vector2 b)
        => RoadPlanner.Commit(doc, doc.Roads, RoadPlanner.Plan(RoadPlanner.Path(DrawMode.Straight, [a, b]), 0, null, null, doc.Roads), false)!.Value.Command;

    // E9: a road ending on another's side settles into a T piece, the through road cut at its arms.
    [Fact]
    public void IntersectionSettles()
    {
        var project = TestMaps.Blank();
        var doc = TestMaps.Doc(project);
        var pieces = new PieceStore();
        doc.Roads.Pieces = pieces;
        var j = new Junctions(doc.Roads, pieces, p => RoadTerrain.Ground(doc, p.X, p.Y)) { LevelDoc = doc };
        var undo = new UndoStack(doc);
        undo.Push(Edit(j, () => Draw(doc, new(6500, 6450), new(6500, 6750)), "Road"));
        Assert.Equal(0, pieces.Count);

        undo.Push(Edit(j, () => Draw(doc, new(6380, 6600), new(6500, 6600)), "Road"));
        var t = Assert.Single(pieces.Items);
        Assert.Equal(PieceShape.T, t.Def.Shape);
        Assert.Equal(3, doc.Roads.Count);                          // the through road in two, the stem
        Assert.Equal(3, j.Connected(t).Count(c => c));
        doc.Roads.WriteTo(project.Mission);                         // what a save writes
        Assert.Equal(PieceShape.T, Assert.Single(new PieceStore(project.Mission.Objects).Items).Def.Shape);
        Assert.Equal(3, project.Mission.Roads.Count);

        undo.Undo();
        Assert.Equal(0, pieces.Count);
        Assert.Equal(1, doc.Roads.Count);
    }

    // A file piece removed, then two saves: the second keeps the other pieces, each with its own data.
    [Fact]
    public void SavingTwiceAfterRemovingAFilePieceKeepsTheRest()
    {
        var mission = TestMaps.Blank().Mission;
        var def = PieceCatalogue.Pick(PieceShape.T, 0);
        foreach (var x in new[] { 6400f, 6500f, 6600f })
            mission.Objects.Add(MapObject.Create(def.Name, def.ObjectType, new Vector3(x, 0, 6500)));
        var pieces = new PieceStore(mission.Objects);
        pieces.RemoveAt(0);
        pieces.WriteTo(mission);
        pieces.WriteTo(mission);
        Assert.Equal([6500f, 6600f], mission.Objects.Where(o => PieceStore.Recognise(o) != null).Select(o => o.Position.X));
    }

    [Fact]
    public void RoadEndsOfferWhatTheirKindAllows()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        var pieces = new PieceStore();
        var j = new Junctions(doc.Roads, pieces, p => RoadTerrain.Ground(doc, p.X, p.Y)) { LevelDoc = doc };
        Draw(doc, new(6500, 6450), new(6500, 6600));
        var road = doc.Roads[0];
        Assert.Null(j.SetEnd(road, false, RoadEnd.Open, out _));    // already open
        var cap = j.SetEnd(road, false, RoadEnd.Cap, out var why);
        Assert.NotNull(cap);
        Assert.Equal("", why);
        Assert.True(pieces.Count >= 1);
        cap!.Undo(doc);
        Assert.Equal(0, pieces.Count);

        j.SetKind(0, 2).Redo(doc);                                 // planks: no turn-around
        Assert.Null(j.SetEnd(doc.Roads[0], false, RoadEnd.Turn, out why));
        Assert.Contains("no turn-around", why);
    }
}
