namespace I76.Formats.Assembly;

// A battered vehicle factory gets "<MODEL> <PART> <LEHT|MITTEL|SCHWER>.MAP" at the same mesh UVs
// (WorldScene.cs:29392-29422, 2B2+); a wreck skins everything <MODEL> WRACK.MAP (29358-29366).
public static class DamageTextures
{
    /// <summary>Zone slots, each listing the case-variants that can occupy it. The list is not purely
    /// case: bike and truck both call the same mesh BACK (1.geo int_9..20), and I76BASE had the truck
    /// there while the HUD-proven Cruiser/Knight/Enforcer/P-Wagon rosters have BIKE. A <c>v1</c> also
    /// carries suspension parts (v1_23/26/27...) skinned <c>V1 SU BK.MAP</c>, and a crewed vehicle
    /// skins v1_29 head <c>V1 HD CP.MAP</c> — neither is in the 5x6, which is what the zone was for;
    /// a repaint mission names any of them as FaceTexture, so findability comes from here.</summary>
    public static readonly string[][] ZoneSlots =
    [
        ["V1 FT FT.MAP","V1 FT LF.MAP","V1 FT RT.MAP","V1 FT TP.MAP","V1 FT UN.MAP","V5 FT TP.MAP"],
        ["V1 MD LF.MAP"], ["V1 MD RT.MAP"],
        ["V1 BK BK.MAP","V1 BK LF.MAP","V1 BK RT.MAP","V1 BK TP.MAP","V1 BK UN.MAP"],
        ["V1 TP TP.MAP"],
    ];

    /// <summary>The zone a material's FaceTexture belongs to, or -1 for a one-off the game building
    /// never offered.</summary>
    public static int Zone(string faceTexture)
    {
        // Returns the first slot that lists the name, so a name in two slots would resolve to the
        // lower one.
        for (int s = 0; s < ZoneSlots.Length; s++) foreach (var t in ZoneSlots[s])
            if (t.Equals(faceTexture, StringComparison.OrdinalIgnoreCase)) return s;
        return -1;
    }

    /// <summary>The damage frame a wreck level shows: none (0), undamaged (1), 1/3 (2) or 2/3 (3) —
    /// all crisp, none looped (dam_tex, 2A0E06F0: 67A4E4F4>>3 == 2 --> 'A'+frame, 2A0E0758).</summary>
    public static int Frame(int level) => level switch { <= 0 => 0, 1 or 2 => 1, 3 => 2, _ => 3 };
    /// <summary>Damage level to part Condition: CondMedium at 1, High at 2, DstHiLevel past the
    /// 2/3 stage clamps at High.</summary>
    public static char Condition(int level) => (char)('1' + Math.Clamp(level - 1, 0, 2));
    /// <summary>The wreck frame: the map-editor/archive convention and every on-disk file (the game's
    /// own one-char indexing, frame 4, names no texture; 15-04-59.png).</summary>
    public const int WreckFrame = 3;
}
