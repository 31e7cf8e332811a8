/*
 * Builds a vehicle definition's hardpoint list from its HLOC chunks, and substitutes a fixed
 * built-in set for one vehicle, identified by display name, that has none. Also decodes an
 * ordnance record from raw bytes at a given offset.
 */
namespace I76.Formats.Bwd2;

public sealed record Hardpoint(string Name, uint Id, uint Facing, uint Style, Transform Transform)
{
    /// <summary>
    /// An HLOC payload is an 8-byte name, then Id, Facing and Style as 32-bit words at 16, 20 and
    /// 24. The transform sits at 28, the same offset Locations uses.
    /// </summary>
    public static List<Hardpoint> Read(Bwd2File f) =>
    [..f.All("HLOC").Select(c =>
    {
        var d = f.Data;
        int p = c.PayloadOffset;
        return new Hardpoint(Bin.CStr(d, p, 8), Bin.U32(d, p + 16),
            Bin.U32(d, p + 20), Bin.U32(d, p + 24), Bwd2File.ReadTransform(d, p + 28));
    }),
    ..VehiclePatches.ExtraHardpoints(f)];
}

public static class VehiclePatches
{
    /// <summary>
    /// Nine-float matrices in the layout ReadTransform produces, each paired with a fixed position
    /// below.
    /// </summary>
    private static readonly float[] Right = [0, -1, 0, 1, 0, 0, 0, 0, 1];
    private static readonly float[] Left = [0, 1, 0, -1, 0, 0, 0, 0, 1];
    private static readonly float[] Under = [-1, 0, 0, 0, -1, 0, 0, 0, 1];
    private static readonly float[] Back = [-1, 0, 0, 0, 1, 0, 0, 0, -1];

    public static readonly IReadOnlyList<Hardpoint> PhantomHardpoints =
    [
        new("UP1_GSF1", 0, 1, 2, new(Left, [-2.5f, 0.15f, 0.5f])),
        new("UP1_GSF2", 1, 1, 2, new(Right, [2.5f, 0.15f, 0.5f])),
        new("UP1_GDB1", 2, 2, 4, new(Back, [0, 0.08f, -1])),
        new("UP1_GPF1", 3, 1, 1, new(Under, [0, 0.1f, 2]))
    ];

    public const string PhantomName = "F4D Phantom II";

    /// <summary>
    /// The display-name comparison is exact and case-sensitive, and any HLOC chunk in the file
    /// disables the fallback.
    /// </summary>
    public static IReadOnlyList<Hardpoint> ExtraHardpoints(Bwd2File vdf) =>
        vdf.DisplayName() == PhantomName && !vdf.All("HLOC").Any() ? PhantomHardpoints : [];
}

public sealed record OrdnanceDef(uint Kind, float TerminalSpeed, float Gravity, uint Mask,
    uint Tracer, string[] ImpactXdf, string[] ImpactWav)
{
    /// <summary>
    /// The impact names are four interleaved pairs 26 bytes apart. Pair k has its xdf name at p +
    /// 33 + 26k and its wav name at p + 46 + 26k, so the last wav name ends at p + 137. Bytes 20 to
    /// 32 are not read.
    /// </summary>
    public static OrdnanceDef Read(byte[] d, int p) => new(Bin.U32(d, p), Bin.F32(d, p + 4),
        Bin.F32(d, p + 8), Bin.U32(d, p + 12), Bin.U32(d, p + 16),
        [Bin.CStr(d, p + 33, 13), Bin.CStr(d, p + 59, 13), Bin.CStr(d, p + 85, 13), Bin.CStr(d, p + 111, 13)],
        [Bin.CStr(d, p + 46, 13), Bin.CStr(d, p + 72, 13), Bin.CStr(d, p + 98, 13), Bin.CStr(d, p + 124, 13)]);
}
