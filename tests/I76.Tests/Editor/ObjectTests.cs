/*
 * Tests object placement with roads, terrain and map checks. A structure snapped onto a road
 * yields a deck span. RoadSplit cuts the roads at that span, and the cut and the placement go into
 * one Group command, so a single undo reverts both. PlaceRules rejects bad spots, Leveling
 * flattens a footprint as one command, and MapChecks rates spawn and checkpoint gaps by mode.
 */
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Mission.Edit;
using Xunit;

namespace I76.Tests.Editor;

public class ObjectTests
{
    /// <summary>
    /// A ramp 10 wide and 40 long, running along its local Z from 0 to 40.
    /// </summary>
    private static CatalogueItem Ramp() => new()
    {
        Name = "ramp1", Type = 2, Category = ObjectCategory.Structures, MinX = -5, MaxX = 5, MaxY = 4, MinZ = 0, MaxZ = 40,
    };

    // E10: a structure dropped on a road's span lies along it and cuts the road at its deck ends; a road
    // that only crosses the deck is kept. Placing is one undo step.
    [Fact]
    public void ObjectOnARoadSplitsIt()
    {
        var project = TestMaps.Blank();
        var doc = TestMaps.Doc(project);
        var roads = doc.Roads;
        // A north-south road at x 6500, from y 6400 to 6700.
        roads.Insert(0, RoadBuilder.Build(RoadCurves.Resample([new(6500, 6400), new(6500, 6700)]), 0));
        // An east-west road at y 6550, from x 6440 to 6560. It crosses the first road at 6500,
        // 6550.
        roads.Insert(1, RoadBuilder.Build(RoadCurves.Resample([new(6440, 6550), new(6560, 6550)]), 0));
        var crossing = roads[1];
        var layer = new ObjectLayer(project.Mission, _ => null, roads);
        var item = Ramp();

        // Placed 1 unit off the road's centreline, so snapping must move the deck onto x 6500.
        var res = Snapping.Place(item, new Vector2(6501, 6535), 0, SnapMode.Roads, 10, layer.Polylines);
        Assert.True(res.OnRoad);
        var deck = Assert.NotNull(res.Deck);
        Assert.Equal(6500, deck.Start.X, 2);

        // Only the road the deck lies along is cut, so the count is 1 and the crossing road is
        // untouched.
        var ops = RoadSplit.Ops(roads.Roads, deck, out int cut);
        Assert.Equal(1, cut);
        // Apply runs the cut now and returns the command, so the group only needs to record it for
        // undo.
        var steps = new List<IEditCommand> { new RoadCommand("Cut 1 road", roads, ops).Apply() };
        var obj = layer.Add(MapObject.Create(item.Name, item.Type, new Vector3(res.Origin.X, 100, res.Origin.Y), res.Yaw));
        steps.Add(new ObjectCommands.Place(layer, [obj], "Place"));
        var undo = new UndoStack(doc);
        undo.Push(new ObjectCommands.Group("Place ramp1", steps));

        // The cut road becomes two pieces, one on each side of the deck, plus the crossing road.
        Assert.Equal(3, roads.Count);
        Assert.Contains(crossing, roads.Roads);
        Assert.All(roads.Roads.Where(r => r != crossing), r =>
            Assert.DoesNotContain(r.Points, p => p.Centre.Y > deck.Start.Y + 1 && p.Centre.Y < deck.End.Y - 1));
        // One undo reverts the whole group: both road pieces merge back and the object leaves the
        // layer.
        undo.Undo();
        Assert.Equal(2, roads.Count);
        Assert.Empty(layer.Items);
    }

    [Fact]
    public void RefusesPlacementsOffTheMapOnARoadOrOnASlope()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        var roads = RoadGeometry.Build([RoadBuilder.Build(RoadCurves.Resample([new(6500, 6400), new(6500, 6700)]), 0)]);
        var house = new CatalogueItem { Name = "house", Category = ObjectCategory.Buildings, MinX = -6, MaxX = 6, MaxY = 6, MinZ = -6, MaxZ = 6 };
        float Flat(float x, float z) => 100;
        bool OnMap(float x, float z) => doc.Contains(x, z);
        // Builds the footprint at x, z with yaw 0 and runs every rule against it.
        PlaceProblem At(float x, float z, Func<float, float, float> ground, IEnumerable<Footprint>? others = null)
            => PlaceRules.Check(house, Footprint.Of(house, new Vector3(x, 0, z), 0), others ?? [], ground, OnMap, roads);

        Assert.Equal(PlaceProblem.None, At(6600, 6600, Flat));
        // The 12-wide footprint reaches x 6396, and the test expects part of that to lie off the
        // map.
        Assert.Equal(PlaceProblem.OffMap, At(6402, 6600, Flat));
        // The footprint spans x 6499 to 6511, which covers the road at 6500.
        Assert.Equal(PlaceProblem.OnRoad, At(6505, 6600, Flat));
        // Ground rising 0.5 per unit climbs 6 across the 12-unit footprint.
        Assert.Equal(PlaceProblem.TooSteep, At(6600, 6600, (x, z) => x * 0.5f));
        // The other house spans 6599 to 6611 and this one 6594 to 6606, so they overlap.
        Assert.Equal(PlaceProblem.Overlap, At(6600, 6600, Flat, [Footprint.Of(house, new Vector3(6605, 0, 6600), 0)]));
    }

    [Fact]
    public void LevelingFlattensTheFootprintAsOneStep()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        // A slope of 0.3 per unit gives a relief of about 3.6 across the 12-wide footprint.
        TestMaps.Shape(doc, (x, z) => 100 + 0.3 * (x - 6600));
        var house = new CatalogueItem { Name = "house", Category = ObjectCategory.Buildings, MinX = -6, MaxX = 6, MaxY = 6, MinZ = -6, MaxZ = 6 };
        var f = Footprint.Of(house, new Vector3(6600, 0, 6600), 0);
        float Relief() => PlaceRules.Relief(f, (x, z) => RoadTerrain.Ground(doc, x, z));
        float slope = Relief();
        var cmd = Leveling.Flatten(doc, f, (x, z) => RoadTerrain.Ground(doc, x, z));
        Assert.True(Relief() < slope / 2, $"{Relief()} of {slope}");
        // The ground at the centre was 100 before levelling, and it stays within 1 of that.
        Assert.Equal(100, RoadTerrain.Ground(doc, 6600, 6600), 1);
        cmd.Undo(doc);
        // The undo restores the exact relief, so the command keeps the original samples.
        Assert.Equal(slope, Relief());
    }

    [Fact]
    public void MapChecksNameWhatAMeleeMapLacks()
    {
        // An empty melee map is an error, and one spawn is only a warning.
        Assert.Equal(Severity.Error, MapChecks.Worst(MapChecks.Validate([], ".cbt")));
        var one = MapChecks.Validate([MapObject.Spawn(new Vector3(10, 0, 10))], ".cbt");
        Assert.Equal(Severity.Warning, MapChecks.Worst(one));
        // Two spawns in a race map are still an error because checkpoints are missing.
        var race = MapChecks.Validate([MapObject.Spawn(new Vector3(10, 0, 10)), MapObject.Spawn(new Vector3(400, 0, 400))], ".rac");
        Assert.Contains(race, i => i.Severity == Severity.Error && i.Message.Contains("checkpoints"));
    }
}
