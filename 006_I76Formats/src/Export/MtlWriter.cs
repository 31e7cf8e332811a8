/*
 * Writes Wavefront MTL text: optional header comment lines, then one block per material. Each
 * block has a diffuse colour, opacity and illum 1, with ambient and specular fixed at zero.
 * Texture and alpha-map lines appear only when those paths are set.
 */
using System.Globalization;
using System.Numerics;

namespace I76.Formats.Export;

public sealed class ObjMaterial {
    public required string Name { get; init; }
    public string? Texture { get; init; }
    public string? AlphaTexture { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Defaults to white and fully opaque when the caller sets neither.
    /// </summary>
    public Vector3 Colour { get; init; } = Vector3.One;
    public float Opacity { get; init; } = 1;
    public bool Unlit { get; init; }
}

public static class MtlWriter {
    public static void Write(TextWriter w, IEnumerable<ObjMaterial> materials, IEnumerable<string>? header = null) {
        // Forces LF endings whatever the platform's Environment.NewLine is.
        w.NewLine = "\n";
        foreach (string h in header ?? []) w.WriteLine("# " + h);
        // Invariant culture keeps '.' as the decimal separator in every locale.
        var ci = CultureInfo.InvariantCulture;
        foreach (var m in materials) {
            w.WriteLine();
            if (m.Note != null) w.WriteLine("# " + m.Note);
            w.WriteLine("newmtl " + m.Name);
            w.WriteLine("Ka 0 0 0");
            // Up to four decimals with trailing zeros dropped: 0.5 prints "0.5" and 1 prints "1".
            w.WriteLine($"Kd {m.Colour.X.ToString("0.####", ci)} {m.Colour.Y.ToString("0.####", ci)} {m.Colour.Z.ToString("0.####", ci)}");
            w.WriteLine("Ks 0 0 0");
            w.WriteLine("d " + m.Opacity.ToString("0.###", ci));
            w.WriteLine("illum 1");
            if (m.Texture != null) w.WriteLine("map_Kd " + m.Texture);
            if (m.AlphaTexture != null) w.WriteLine("map_d " + m.AlphaTexture);
        }
    }
}
