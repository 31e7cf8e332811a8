namespace I76.Formats.Imaging;

/// <summary>One decoded car texture member: RGB pixels plus a per-pixel key mask.</summary>
public sealed record CarTexture(string Member, int W, int H, byte[] Rgb, bool[] Key);
