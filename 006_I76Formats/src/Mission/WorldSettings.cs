namespace I76.Formats.Mission;

/// <summary>
/// The WRLD chunk inside WDEF.
/// CString is NUL-terminated and zero-padded to the full field width.
/// </summary>
public sealed record WorldSettings(
    uint  CdTrack,
    string Briefing,
    string Outro,
    string Palette,
    string Luminance,
    string Translucency,
    string Text,
    string Sky,
    string Scrounge,
    string Ground,
    string Overview,
    string Horizon,
    int    Hour,
    byte[] Unk_0x97,
    int    Unk_0x137)
{
    /// <summary>
    /// Fields after the strings sit this many bytes earlier on the revision-8 layout,
    /// which has no Horizon field.
    /// </summary>
    public const int OldLayoutShift = 13;

    /// <summary>The 16-byte arena name at WRLD offset 315 (302 on revision 8), or null.</summary>
    public static string ArenaName(MissionFile msn)
    {
        // Revision 8 lacks the 13-byte Horizon field, so every later offset moves back by that
        // amount.
        int more = msn.WorldRevision() == 8 ? OldLayoutShift : 0;
        foreach (var defn in msn.File.Chunks.Where(c => c.Tag == "WDEF"))
        {
            // Copying the WDEF payload lets sub-chunk offsets be taken relative to that payload
            // rather than the file.
            byte[] data = msn.Data.AsSpan(defn.PayloadOffset, defn.PayloadSize).ToArray();
            foreach (var w in MissionFile.SubChunks(data))
                if (w.Tag == "WRLD" && w.PayloadSize >= 331 - more)
                    return Bin.CStr(data.AsSpan(w.PayloadOffset + 315 - more, 16));
        }
        return null;
    }

    /// <summary>
    /// Writes the look into the first WRLD found and stops; returns false when no WDEF holds a
    /// WRLD.
    /// </summary>
    public static bool Patch(MissionFile msn, MapLook look)
    {
        uint rev = msn.WorldRevision();
        foreach (var defn in msn.File.Chunks.Where(c => c.Tag == "WDEF"))
        {
            var span = msn.Data.AsSpan(defn.PayloadOffset, defn.PayloadSize);
            foreach (var sub in MissionFile.SubChunks(span.ToArray()))
                if (sub.Tag == "WRLD")
                {
                    // The sub-chunk offset is relative to the WDEF payload, so the WDEF payload
                    // offset is added to reach the absolute position in Data.
                    look.WriteTo(msn.Data, rev, defn.PayloadOffset + sub.PayloadOffset);
                    return true;
                }
        }
        return false;
    }

    /// <summary>Return null if the file has no WDEF/WRLD — caller decides.</summary>
    public static WorldSettings Read(MissionFile msn)
    {
        bool rev8 = msn.WorldRevision() == 8;
        int more = rev8 ? OldLayoutShift : 0;
        foreach (var defn in msn.File.Chunks.Where(c => c.Tag == "WDEF"))
        {
            byte[] data = msn.Data.AsSpan(defn.PayloadOffset, defn.PayloadSize).ToArray();
            foreach (var sub in MissionFile.SubChunks(data))
            {
                // 315 bytes cover everything up to the end of Unk_0x137 (311 plus 4); shorter WRLD
                // chunks are skipped, not rejected.
                if (sub.Tag != "WRLD" || sub.PayloadSize < 315 - more) continue;
                byte[] p = data.AsSpan(sub.PayloadOffset, sub.PayloadSize).ToArray();
                // Each name field is 13 bytes wide, so the fields sit at 4, 17, 30 and onward in
                // steps of 13.
                string S(int o) => Bin.CStr(p, o, 13);
                return new WorldSettings(
                    CdTrack: Bin.U32(p, 0),
                    Briefing: S(4), Outro: S(17), Palette: S(30), Luminance: S(43),
                    Translucency: S(56), Text: S(69), Sky: S(82), Scrounge: S(95), Ground: S(108),
                    Overview: S(121), Horizon: rev8 ? "" : S(134),
                    Hour: Bin.I32(p, 147 - more),
                    Unk_0x97: p[(151 - more)..(311 - more)],
                    Unk_0x137: Bin.I32(p, 311 - more)
                );
            }
        }
        return null;
    }
}
