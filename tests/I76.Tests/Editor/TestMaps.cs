using I76.Editor;
using I76.Formats.Mission.Edit;

namespace I76.Tests.Editor;

/// <summary>Small maps the editor tests build for themselves.</summary>
internal static class TestMaps
{
    /// <summary>A blank map of tiles x tiles at grid cell (10, 10): samples 1280.. on both axes,
    /// world metres 6400.. (5 m a sample).</summary>
    public static MapProject Blank(string name = "t1", int raw = 1000, int tiles = 2)
        => MapProject.CreateBlank(name, "Test", ".cbt", tiles, tiles, raw, 10, 10);

    /// <summary>The tiny install stubs/TinyInstall writes, once per run.</summary>
    public static readonly Lazy<string> Tiny = TinyInstalls.Once("editor-tiny");

    public static TerrainDocument Doc(MapProject p) => new(p.Terrain, p.Name);

    /// <summary>A fresh folder under the system's temp folder, removed when the test run ends.</summary>
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "i76-editor-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(d, true); } catch (IOException) { } };
        return d;
    }

    /// <summary>Raw heights from a function of world x, z (metres).</summary>
    public static void Shape(TerrainDocument doc, Func<double, double, double> metres)
    {
        var b = doc.Bounds();
        for (int z = b.Z0; z <= b.Z1; z++)
            for (int x = b.X0; x <= b.X1; x++)
                doc.SetHeight(x, z, (int)Math.Round(metres(x * 5.0, z * 5.0) * 10));
    }
}
