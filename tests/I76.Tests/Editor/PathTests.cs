/*
 * Checks the path editing round trip on a blank saved map. A path is added and one of its points
 * moved through PathEdits commands on a PathStore read from the mission bytes. The store is then
 * written into a MapDocument and saved. The reloaded map and the store's own script payload must
 * both give back the same points. Undoing the move last shows that the command still acts on the
 * store after the write.
 */
using System.Numerics;
using I76.Editor.Paths;
using I76.Formats.Mission.Edit;
using Xunit;

namespace I76.Tests.Editor;

public class PathTests
{
    // E11: a path is added, reshaped and undone through PathEdits, and written into the map's script.
    [Fact]
    public void PathIsEditedAndWritten()
    {
        var dir = TestMaps.TempDir();
        var path = TestMaps.Blank("path1").SaveTo(dir).First(f => f.EndsWith(".cbt"));
        var store = PathStore.FromMission(File.ReadAllBytes(path));
        Assert.Null(store.WhyNotEdit);

        // On a blank map FreeLabel gives "path1", as the label check below shows, and each 2D
        // point becomes a Vector3 with Y set to 0.
        PathEdits.Add(store, store.FreeLabel(), [new(6500, 6500), new(6600, 6500), new(6600, 6600)])!.Apply();
        var g = store.Groups().Single();
        Assert.Equal("path1", g.Label);
        var move = PathEdits.MovePoint(store, g, 1, new Vector2(6650, 6450))!.Apply();
        Assert.Equal(new Vector3(6650, 0, 6450), store[0].Points[1]);
        // A label that differs from "path1" only in case is reported as taken.
        Assert.Equal("another path is called PATH1", store.LabelProblem("PATH1", null));

        var doc = MapDocument.Load(path);
        store.WriteTo(doc);
        File.WriteAllBytes(path, doc.ToBytes());
        var back = MapDocument.Load(path).Paths.Single();
        Assert.Equal("path1", back.Name);
        Assert.Equal(store[0].Points, back.Points);
        // Payload is the script bytes the store holds, so FsmPaths.Read on it must agree with the
        // document that was just saved.
        Assert.Equal(store[0].Points, FsmPaths.Read(store.Payload()).Single().Points);

        // Undo is passed null here and still puts point 1 back at (6600, 0, 6500).
        move.Undo(null!);
        Assert.Equal(new Vector3(6600, 0, 6500), store[0].Points[1]);
    }
}
