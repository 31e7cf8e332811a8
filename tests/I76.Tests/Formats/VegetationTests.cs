/*
 * Checks the vegetation placer and the plant mesh shapes. A placer built over a flat terrain with
 * a road mask must plant shrubs the same way for the same seed, keep them off the road and at
 * ground level, and plant nothing past the terrain. A wobbled tube must still close where each
 * ring meets itself.
 */
using System.Numerics;
using I76.Formats.Mission;
using I76.Formats.Vegetation;
using Xunit;

namespace I76.Tests.Formats;

public class VegetationTests
{
    static TilesTerrain Flat()
    {
        var grid = new byte[80 * 80];
        // All cells but the first hold 0xFF; the shrub call at x 700 below expects nothing there,
        // so changing which cells are set changes that assertion.
        Array.Fill(grid, (byte)0xFF);
        grid[0] = 0;
        return new TilesTerrain(new TerrainTiles(TinyFiles.Ter(100), 1, grid));
    }

    [Fact] // F16
    public void PlainsGetShrubsOffTheRoadAndPlantsGetMeshes()
    {
        var region = Biomes.For("t01")!;
        var mask = new VegMask();
        // The road quad spans Z 100 to 140 across X 0 to 300, which the DoesNotContain check
        // mirrors.
        mask.AddRoadQuad(new(0, 100), new(300, 100), new(300, 140), new(0, 140));
        // Seed 7 fixes the random stream, so two Place calls with the same arguments must give
        // equal lists; the Y range 9.5 to 10 below is set against LowLevel 10.
        var placer = new VegetationPlacer(region.Biome, new VegetationParams { LowLevel = 10 }, Flat(), mask, 7);
        var shrubs = placer.Place(VegLayer.Shrub, 20, 20, 200);
        Assert.NotEmpty(shrubs);
        Assert.Equal(shrubs, placer.Place(VegLayer.Shrub, 20, 20, 200));          // the same seed plants the same
        Assert.DoesNotContain(shrubs, p => p.Position.Z is > 100 and < 140);       // none on the road
        Assert.All(shrubs, p => Assert.InRange(p.Position.Y, 9.5f, 10f));        // on the ground, sunk a little
        Assert.All(shrubs, p => Assert.Equal(VegLayer.Shrub, placer.Species[p.Species].Layer));
        Assert.Empty(placer.Place(VegLayer.Shrub, 700, 20, 100));                  // past the terrain's one tile

        var def = placer.Species[shrubs[0].Species];
        Assert.True(def.Build(1, 0).TriangleCount > 0);
    }

    [Fact]
    public void AWobblyTubeClosesAtItsSeam()
    {
        var m = new PlantMesh();
        // The loop assumes six sides give seven positions per ring, the last repeating the first,
        // so with two rings it compares index k*7 with k*7+6 for k 0 to 2.
        Shapes.Tube(m, Vector3.Zero, Vector3.UnitY, 0.2f, 0.1f, 6, Vector3.UnitX, Vector4.One, Vector4.One, 0f, 0f,
            AtlasCell.Bark, rings: 2, wobble: 0.3f, seed: 5);
        for (int k = 0; k <= 2; k++)
            Assert.True(Vector3.Distance(m.Positions[k * 7], m.Positions[k * 7 + 6]) < 1e-5f);
    }
}
