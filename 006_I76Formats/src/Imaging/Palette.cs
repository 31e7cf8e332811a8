namespace I76.Formats.Imaging;

/// <summary>A 256-colour palette as an .act file holds it: 256 RGB triples, one byte a channel.</summary>
public sealed class Palette
{
    /// <summary>The 768 bytes R, G, B of entries 0 to 255.</summary>
    public byte[] Rgb { get; } = new byte[768];

    /// <summary>Takes the first 768 bytes of an .act file; a shorter file leaves the rest black.</summary>
    public Palette(byte[] act) => Array.Copy(act, Rgb, Math.Min(act.Length, Rgb.Length));

    public (byte R, byte G, byte B) this[int i] => (Rgb[i * 3], Rgb[i * 3 + 1], Rgb[i * 3 + 2]);
}
