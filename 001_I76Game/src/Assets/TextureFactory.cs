using System.Collections.Concurrent;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Imaging;

namespace I76.Game.Assets;

/// <summary>
/// Turns the install's indexed .map textures into RGBA and engine textures through the mission's
/// palette. Each file is decoded once; a file that is missing or unreadable is remembered as null.
/// </summary>
public sealed class TextureFactory
{
    /// <summary>One decoded texture: its engine texture and its size.</summary>
    public sealed record Entry(ImageTexture Texture, int Width, int Height);

    private readonly TextureResolver _resolver;
    private readonly Palette? _palette;
    private readonly ConcurrentDictionary<string, RoadRaster.Tex?> _rgba = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Entry?> _entries = new(StringComparer.OrdinalIgnoreCase);

    public TextureFactory(TextureResolver resolver, Palette? palette)
    {
        _resolver = resolver;
        _palette = palette;
    }

    /// <summary>The RGBA pixels of a texture file, index 255 see-through; null when it can't be read.</summary>
    public RoadRaster.Tex? GetRgba(string file) =>
        _rgba.GetOrAdd(file, f => _resolver.Load(f) is { } t
            ? new RoadRaster.Tex(t.Width, t.Height, TextureReader.ToRgba(t, _palette, true))
            : null);

    /// <summary>The engine texture of a file, with mipmaps; null when it can't be read.</summary>
    public Entry? Get(string file) =>
        _entries.GetOrAdd(file, f =>
        {
            if (GetRgba(f) is not { } t) return null;
            var img = Image.CreateFromData(t.Width, t.Height, false, Image.Format.Rgba8, t.Rgba);
            img.GenerateMipmaps();
            return new Entry(ImageTexture.CreateFromImage(img), t.Width, t.Height);
        });
}
