/*
 * Exercises road planning and committing. The first test plans a straight road over shaped
 * terrain, commits it with ground conforming, and checks cut, fill and grade before one undo
 * restores everything. Other tests cover refusal of short or folding roads, the priority of road
 * snaps, a bridge tiled from catalogue pieces across a valley, moving the seam of a closed road,
 * and the choice of stretch pieces.
 */
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Editor.Roads;
using Xunit;

namespace I76.Tests.Editor;

public class RoadTests
{
    // E7: a road drawn over a ridge on a side slope is graded: the ridge is cut, the low side filled,
    // and one undo takes back road and ground together.
    [Fact]
    public void RoadAcrossASlopeCutsAndFills()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        // Ground is 100 plus a ridge 30 high centred on z = 6700, rising 0.2 per unit of x. At
        // (6600, 6700) that gives 130, and at (6600, 6550) about 100.
        TestMaps.Shape(doc, (x, z) => 100 + 30 * Math.Exp(-Math.Pow((z - 6700) / 30, 2)) + 0.2 * (x - 6600));
        var undo = new UndoStack(doc);
        // The snapshot is taken before any change, so the final comparison proves that undo
        // restores the terrain exactly, not only the road list.
        var before = doc.Snapshot();

        // The road runs along z from 6550 to 6850 at x = 6600, straight over the ridge crest.
        var path = RoadPlanner.Path(DrawMode.Straight, [new(6600, 6550), new(6600, 6850)]);
        var plan = RoadPlanner.Plan(path, 0, null, null, doc.Roads);
        Assert.Null(plan.Problem);
        // With conform set, Commit also reshapes the ground and returns a cut report alongside the
        // undoable command.
        var (cmd, cut) = RoadPlanner.Commit(doc, doc.Roads, plan, conform: true)!.Value;
        undo.Push(cmd);

        Assert.Equal(1, doc.Roads.Count);
        Assert.True(cut!.MaxCut > 5, $"cut {cut.MaxCut}");
        Assert.True(cut.MaxFill > 0.5, $"fill {cut.MaxFill}");
        var centres = RoadBuilder.Centres(doc.Roads[0]);
        var grades = RoadGrade.Grades(centres, centres.Select(c => RoadTerrain.Ground(doc, c.X, c.Y)).ToList());
        // Grades are measured against the reshaped ground under each centre, so they must stay
        // below 0.13 after the ridge is cut.
        Assert.True(RoadGrade.MaxAbs(grades) < 0.13f, $"grade {RoadGrade.MaxAbs(grades)}");

        undo.Undo();
        Assert.Equal(0, doc.Roads.Count);
        Assert.Equal(before, doc.Snapshot());
    }

    [Fact]
    public void RefusesATooShortOrFoldingRoad()
    {
        var roads = new RoadStore([]);
        // A road only 8 units long is refused with a problem message.
        Assert.NotNull(RoadPlanner.Plan([new(0, 0), new(0, 8)], 0, null, null, roads).Problem);
        // This line goes out 50 units and comes straight back to (4, 0), folding on itself.
        var hairpin = RoadPlanner.Plan([new(0, 0), new(0, 50), new(4, 0)], 0, null, null, roads);
        Assert.StartsWith("Bend too tight", hairpin.Problem);
        // Commit gives null for a plan that carries a problem, and changes nothing.
        Assert.Null(RoadPlanner.Commit(TestMaps.Doc(TestMaps.Blank()), roads, hairpin, true));
    }

    [Fact]
    public void SnapLatchesOntoAnEndBeforeTheMiddleAndWarnsOfNoJunction()
    {
        // The one road runs from (0, 0) to (0, 100).
        var roads = new RoadStore([RoadBuilder.Build(RoadCurves.Resample([new(0, 0), new(0, 100)]), 0)]);
        var o = new SnapOptions { Radius = 8 };
        // (3, 96) is 5 from the far end and 3 from the road's middle line, both within radius 8,
        // yet the end wins.
        var end = RoadSnap.Snap(new(3, 96), o, roads, [], null, null);
        Assert.Equal((SnapKind.RoadEnd, false), (end.Kind, end.AtStart));
        // (3, 50) is 50 from either end, so only the middle can snap, and that snap carries a hint
        // that no junction is made.
        var middle = RoadSnap.Snap(new(3, 50), o, roads, [], null, null);
        Assert.Equal(SnapKind.RoadMiddle, middle.Kind);
        Assert.Equal(RoadSnap.JunctionHint, middle.Hint);
        // (60, 52) is 60 from the road, so only the angle snap from the last point (50, 50) and
        // the heading (0, 1) applies.
        var angle = RoadSnap.Snap(new(60, 52), o, roads, [], new(50, 50), new(0, 1));
        Assert.Equal(SnapKind.Angle, angle.Kind);
        var turned = angle.Point - new Vector2(50, 50);
        Assert.Equal(75, MathF.Atan2(turned.X, turned.Y) * 180 / MathF.PI, 2);   // 79 degrees off the heading rounds to 75
    }

    // E8: a bridge is tiled from the palette's pieces and stands at deck level across a valley.
    [Fact]
    public void BridgeSpansAGap()
    {
        var project = TestMaps.Blank();
        var doc = TestMaps.Doc(project);
        // The valley is 30 wide, between z 6575 and 6605, and lies 20 below the ground of 100 on
        // either side.
        TestMaps.Shape(doc, (x, z) => z is > 6575 and < 6605 ? 80 : 100);
        var layer = new ObjectLayer(project.Mission, _ => null, doc.Roads);
        // This deck piece is 10 wide and 40 long along Z.
        var deck = new CatalogueItem
        {
            Name = "be40", Type = 12, Category = ObjectCategory.Structures,
            MinX = -5, MaxX = 5, MinY = 0, MaxY = 3, MinZ = 0, MaxZ = 40,
        };
        // The span from 6550 to 6630 is 80 long, which two 40-long pieces cover exactly.
        var plan = RoadStructures.Plan(new StretchQuery
        {
            Catalogue = [deck], Mode = BuildMode.Bridge, Start = new(6600, 6550), Aim = new(6600, 6630),
            Ground = p => RoadTerrain.Ground(doc, p.X, p.Y),
        });
        Assert.True(plan.Ok, plan.Problem);
        Assert.Equal("2 x be40", plan.Tiling.Describe());

        var built = RoadStructures.Commit(doc, layer, doc.Roads, plan, true, new RoadGrade.Settings(), new RoadTerrain.Settings())!;
        Assert.Equal(2, built.Objects.Count);
        // Both pieces stand at deck level near 100, not down in the valley at 80.
        Assert.All(built.Objects, o => Assert.InRange(o.Position.Y, 99f, 101f));
        // Halfway along, the deck is more than 15 above the ground, at about 100 over 80.
        Assert.True(plan.Deck[plan.Deck.Count / 2] - plan.Ground[plan.Ground.Count / 2] > 15);
        // Undoing the command removes every placed object from the layer.
        built.Command.Undo(doc);
        Assert.Empty(layer.Items);
    }

    // Moving the seam of a closed road moves both its copies, so the loop still meets.
    [Fact]
    public void MovingAClosedRoadsSeamKeepsItClosed()
    {
        // The ring repeats (0, 0) as its first and last point to close the loop.
        var ring = RoadBuilder.Build([new(0, 0), new(100, 0), new(100, 100), new(0, 100), new(0, 0)], 0, closed: true);
        // Moving point 0 must also move its copy at the end, or the loop would no longer meet.
        var moved = RoadOps.MovePoint(ring, 0, new(-20, -20), 0);
        Assert.Equal(new Vector2(-20, -20), moved.Points[^1].Centre);
        Assert.True(RoadBuilder.IsClosed(moved));
    }

    [Fact]
    public void StretchTilingPrefersFewerJoints()
    {
        // Builds a bridge piece of the given length along Z and 10 wide.
        CatalogueItem Deck(string name, float length) => new()
        {
            Name = name, Type = 12, Category = ObjectCategory.Structures, MinX = -5, MaxX = 5, MaxZ = length,
        };
        // For bridge mode only be20 and be40 pass the filter, in that order.
        var pieces = StretchPieces.For([Deck("be20", 20), Deck("be40", 40), Deck("xx40", 40)], BuildMode.Bridge);
        Assert.Equal(["be20", "be40"], pieces.Select(p => p.Name));
        // For 42 a single be40 is chosen over two be20, and for 78 two be40 are chosen over be40
        // plus two be20. Both choices use fewer joints.
        Assert.Equal("be40", StretchPieces.Tile(pieces, null, 42)!.Describe());
        Assert.Equal("2 x be40", StretchPieces.Tile(pieces, null, 78)!.Describe());
        // A length of 5 is shorter than any piece, so no tiling is found.
        Assert.Null(StretchPieces.Tile(pieces, null, 5));
    }
}
