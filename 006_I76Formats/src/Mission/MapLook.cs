using System.Text;

namespace I76.Formats.Mission;

/// <summary>
/// The look of a map as the world chunk (WRLD) holds it: palette, sky, ground and horizon file
/// names (13-byte fields at 30, 82, 108 and 134) and the hour (at 147). Revision 8 has no
/// horizon field, so its hour sits 13 bytes earlier.
/// </summary>
public sealed record MapLook(string Palette, string Sky, string Ground, string Horizon, int Hour)
{
    private const int PaletteAt = 30, SkyAt = 82, GroundAt = 108, HorizonAt = 134, HourAt = 147, Width = 13;

    /// <summary>Reads the look from a WRLD payload of the given world revision.</summary>
    public static MapLook Read(byte[] wrld, uint revision)
    {
        bool rev8 = revision == 8;
        return new MapLook(Bin.CStr(wrld, PaletteAt, Width), Bin.CStr(wrld, SkyAt, Width), Bin.CStr(wrld, GroundAt, Width),
            rev8 ? "" : Bin.CStr(wrld, HorizonAt, Width), Bin.I32(wrld, rev8 ? HourAt - WorldSettings.OldLayoutShift : HourAt));
    }

    /// <summary>The look of already read world settings.</summary>
    public static MapLook Of(WorldSettings w) => new(w.Palette, w.Sky, w.Ground, w.Horizon, w.Hour);

    /// <summary>Writes the look into <paramref name="data"/>, whose WRLD payload starts at
    /// <paramref name="at"/>; on revision 8 the horizon is not written.</summary>
    public void WriteTo(byte[] data, uint revision, int at)
    {
        bool rev8 = revision == 8;
        Name(data, at + PaletteAt, Palette);
        Name(data, at + SkyAt, Sky);
        Name(data, at + GroundAt, Ground);
        if (!rev8) Name(data, at + HorizonAt, Horizon);
        BitConverter.TryWriteBytes(data.AsSpan(at + (rev8 ? HourAt - WorldSettings.OldLayoutShift : HourAt)), Hour);
    }

    // A name too long for its field is an error: it would run into the next field.
    private static void Name(byte[] data, int at, string name)
    {
        if (name.Length > Width - 1) throw new ArgumentException($"'{name}' is longer than {Width - 1} characters");
        Array.Clear(data, at, Width);
        Encoding.Latin1.GetBytes(name, 0, name.Length, data, at);
    }
}
