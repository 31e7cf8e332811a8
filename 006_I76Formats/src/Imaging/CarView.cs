namespace I76.Formats.Imaging;

/// <summary>
/// One rendered view of a car, per screen pixel: which texture it showed (Tex, -1 for none),
/// the texel in it (Tx, Ty) and how squarely the texel was seen (Q, 0 or less for not at all).
/// </summary>
public sealed record CarView(int[] Tex, int[] Tx, int[] Ty, float[] Q);
