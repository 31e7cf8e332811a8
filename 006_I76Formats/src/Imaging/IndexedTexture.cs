namespace I76.Formats.Imaging;

/// <summary>
/// An 8-bit texture: palette indices row by row, index 255 see-through. <see cref="Palette"/> is
/// its own RGB565 palette when it carries one; otherwise the indices are into the level's palette.
/// </summary>
public sealed record IndexedTexture(int Width, int Height, byte[] Indices, ushort[]? Palette = null);

/// <summary>Reads .map textures (u32 width, u32 height, then width x height indices) and turns
/// indexed textures into RGBA.</summary>
public static class TextureReader
{
    public const byte Transparent = 255;

    /// <summary>A .map texture; null when the bytes are too short for the size they declare.</summary>
    public static IndexedTexture? ReadMap(byte[] d)
    {
        if (d.Length < 8) return null;
        int w = Bin.I32(d, 0), h = Bin.I32(d, 4);
        if (w <= 0 || h <= 0 || 8L + (long)w * h > d.Length) return null;
        return new IndexedTexture(w, h, d.AsSpan(8, w * h).ToArray());
    }

    /// <summary>5-6-5 bits widened to 8 bits a channel.</summary>
    public static (byte R, byte G, byte B) DecodeRgb565(ushort c)
    {
        int r = c >> 11, g = (c >> 5) & 63, b = c & 31;
        return ((byte)(r << 3 | r >> 2), (byte)(g << 2 | g >> 4), (byte)(b << 3 | b >> 2));
    }

    /// <summary>RGBA bytes of a texture, through its own palette or else <paramref name="palette"/>.
    /// With <paramref name="keyed"/>, index 255 comes out see-through.</summary>
    public static byte[] ToRgba(IndexedTexture tex, Palette? palette, bool keyed)
    {
        var o = new byte[tex.Width * tex.Height * 4];
        for (int i = 0; i < tex.Width * tex.Height; i++)
        {
            byte ix = tex.Indices[i];
            (byte r, byte g, byte b) = tex.Palette is { } own ? (ix < own.Length ? DecodeRgb565(own[ix]) : default)
                : palette is { } p ? p[ix] : (ix, ix, ix);
            o[i * 4] = r; o[i * 4 + 1] = g; o[i * 4 + 2] = b;
            o[i * 4 + 3] = keyed && ix == Transparent ? (byte)0 : (byte)255;
        }
        return o;
    }
}
