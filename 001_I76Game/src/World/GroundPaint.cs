/*
 * Turns a ground image into marking data and loads that data into a terrain shader material. Find
 * makes a decompressed, mipmap-free Rgba8 copy and hands its raw bytes to GroundMarkings.Find;
 * Apply then uploads the result as textures and uniforms, adding asphalt material uniforms only
 * when a pack is given.
 */
using Godot;
using I76.Formats.Assembly;

namespace I76.Game.World;

public static class GroundPaint
{
    /// <summary>Paint against the original high-detail terrain material instead of
    /// imitating it with the repo's procedural grass shader.</summary>
    public static GroundMarkings Find(Image ground)
    {
        // Only the exact value "0" disables painting; Apply reads g's fields, so a null result
        // must be skipped before calling it.
        if (System.Environment.GetEnvironmentVariable("I76_GROUND_PAINT") == "0") return null;
        // Works on a copy so decompressing and converting leave the caller's image unchanged.
        var image = (Image)ground.Duplicate();
        if (image.IsCompressed()) image.Decompress();
        image.ClearMipmaps();
        image.Convert(Image.Format.Rgba8);
        return GroundMarkings.Find(image.GetData(), image.GetWidth(), image.GetHeight(), 40f);
    }

    public static void Apply(ShaderMaterial m, GroundMarkings g, TerrainMaterials.Pack asphalt)
    {
        var b = Image.CreateFromData(g.Width, g.Height, false, Image.Format.Rgba8, g.Base);
        b.GenerateMipmaps();
        // Field is Scale times finer per axis at two bytes per texel, so it needs
        // Width*Scale*Height*Scale*2 bytes.
        var f = Image.CreateFromData(g.Width * g.Scale, g.Height * g.Scale,
            false, Image.Format.Rg8, g.Field);
        f.GenerateMipmaps();
        m.SetShaderParameter("mark_base", ImageTexture.CreateFromImage(b));
        m.SetShaderParameter("mark_field", ImageTexture.CreateFromImage(f));
        m.SetShaderParameter("mark_range", 2f);
        m.SetShaderParameter("mark_texels", (float)g.Width);
        var (r, gg, bb) = g.Paint;
        // Paint is stored in sRGB, but the shader receives it linear.
        var linear = new Color(r, gg, bb).SrgbToLinear();
        m.SetShaderParameter("paint_colour", new Vector3(linear.R, linear.G, linear.B));
        m.SetShaderParameter("use_materials", asphalt != null);
        if (asphalt == null) return;
        m.SetShaderParameter("mat_tile", new Vector4(AsphaltTile, 3.2f, 1.8f, 9f));
        if (int.TryParse(System.Environment.GetEnvironmentVariable("I76_TERRAIN_DEBUG"), out int debug))
            m.SetShaderParameter("debug_view", debug);
        m.SetShaderParameter("mat_albedo", asphalt.Albedo);
        m.SetShaderParameter("mat_normal", asphalt.Normal);
        // Only each asphalt array's first entry is used, repeated to fill all four slots.
        var mean = asphalt.MeanColour[0];
        m.SetShaderParameter("mat_mean",
            new[] { mean, mean, mean, mean });
        m.SetShaderParameter("mat_lum_mean", new Vector4(asphalt.LumMean[0], 0, 0, 0));
        m.SetShaderParameter("mat_lum_spread", new Vector4(asphalt.LumSpread[0], 1, 1, 1));
    }

    public const string Shader = "res://Shaders/terrain_lot.gdshader";

    public const float AsphaltTile = 1f;
}
