/*
 * Decodes a BWD2 car record into plain fields and encodes those fields back into bytes. FromVcf
 * reads the VCFC block at fixed offsets, then up to three SPEC values and the weapon mounts. ToVcf
 * writes the same offsets back, framing each block as a 4-byte tag, an Int32 size that counts the
 * 8-byte header, and the payload. PartNames and Mounts read the decoded fields to build display
 * rows for the engine, suspension, brakes, chassis parts and hardpoints.
 */
using System.Text;
using I76.Formats;
using I76.Formats.Bwd2;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary><c>TripCar.cs</c> — the BWD2 car section (<c>VCFC</c>/<c>SPEC</c>/<c>WEPN</c>): decode, encode,
/// part names, and the player's weapon mounts.</summary>
public sealed class TripCar
{
    public int Engine, Suspension, Brakes, Ninth;
    public string Variant = "", Vdf = "", Vtf = "";
    public string[] Wdf = { "null", "null", "null" };        // stored loadouts 1..3
    public int[] Armour = new int[4], Chassis = new int[4];
    public int[] Specials = new int[3];
    public List<(int Slot, string Gizmo)> Weapons = new();

    /// <summary>
    /// engineOrdinal maps the raw engine id at offset 42 to the stored Engine value; when it is
    /// null the raw id is kept. A record without a VCFC block throws InvalidDataException.
    /// </summary>
    public static TripCar FromVcf(byte[] data, Func<int, int>? engineOrdinal = null)
    {
        var f = new Bwd2File(data);
        var v = f.First("VCFC") ?? throw new InvalidDataException("no VCFC");
        int p = v.PayloadOffset;
        byte[] d = f.Data;
        // The VCFC layout is a 16-byte variant name, 13-byte VDF and VTF names, three Int32s at
        // 42, three 13-byte loadout names at 54, four armour Int32s at 93 and four chassis Int32s
        // at 109. Ninth at 125 is read only when the payload has at least 129 bytes; otherwise it
        // is 0.
        var car = new TripCar
        {
            Variant = Bin.CStr(d, p, 16), Vdf = Bin.CStr(d, p + 16, 13), Vtf = Bin.CStr(d, p + 29, 13),
            Engine = engineOrdinal != null ? engineOrdinal(Bin.I32(d, p + 42)) : Bin.I32(d, p + 42),
            Suspension = Bin.I32(d, p + 46), Brakes = Bin.I32(d, p + 50),
            Wdf = new[] { Bin.CStr(d, p + 54, 13), Bin.CStr(d, p + 67, 13), Bin.CStr(d, p + 80, 13) },
            Armour = Enumerable.Range(0, 4).Select(z => Bin.I32(d, p + 93 + 4 * z)).ToArray(),
            Chassis = Enumerable.Range(0, 4).Select(z => Bin.I32(d, p + 109 + 4 * z)).ToArray(),
            Ninth = v.PayloadSize >= 129 ? Bin.I32(d, p + 125) : 0,
        };
        // SPEC blocks beyond the third are dropped, and Specials entries with no SPEC block stay
        // 0.
        var specs = f.All("SPEC").Select(s => Bin.I32(d, s.PayloadOffset)).Take(3).ToList();
        for (int i = 0; i < specs.Count; i++) car.Specials[i] = specs[i];
        car.Weapons = f.WeaponMounts().Select(w => ((int)w.Slot, w.Gizmo)).ToList();
        return car;
    }

    /// <summary>The engine, suspension and brake part ids found in <paramref name="db"/>, followed by up to
    /// four GDF rows taken from the stored loadouts (an empty row for unknown or non-GDF parts).</summary>
    public List<string> PartNames(PartsDatabase db, bool nitro = false)
    {
        // An empty name or "null" in any letter case counts as unset.
        static bool None(string w) => w.Length == 0 || w.Equals("null", StringComparison.OrdinalIgnoreCase);
        var rows = new List<string>();
        foreach (var (type, ordinal) in new[] { (2, Engine), (3, Suspension), (4, Brakes) })
        {
            var part = db.Parts.FirstOrDefault(p => p.Type == type && !p.IsEmpty && p.Ordinal == ordinal);
            if (part != null) rows.Add(part.Id);
        }
        int prefixLen = nitro ? 8 : 7;
        var chassis = new List<string>();
        // i / 2 maps 0..5 to loadouts 0,0,1,1,2,2, so each set loadout is tried twice and can add
        // two rows. The loop stops once four rows exist.
        for (int i = 0; i < 6 && chassis.Count < 4; i++)
        {
            var g = Wdf[i / 2];
            if (None(g)) continue;                             // empty slot: no row
            var part = db.ByStem(g);
            if (part is null || part.Type != 5) { chassis.Add(""); continue; }
            // The first two rows, and any row while Wdf[2] is unset, compare against Wdf[0]; later
            // rows compare against Wdf[2]. A GDF part whose stem differs in its first 7 characters
            // (8 with nitro) adds no row.
            string lead = chassis.Count < 2 || None(Wdf[2]) ? Wdf[0] : Wdf[2];
            if (string.Compare(lead, 0, part.Stem, 0, prefixLen, StringComparison.OrdinalIgnoreCase) == 0)
                chassis.Add(part.Id);
        }
        rows.AddRange(chassis);
        return rows;
    }

    /// <summary>The player's weapon mounts. Without hardpoints a copy of the stored list; given them, one row
    /// per hardpoint holding the last loaded weapon at its id, else "null".</summary>
    public List<(int, string)> Mounts(IReadOnlyList<Hardpoint> hardpoints)
    {
        if (hardpoints.Count == 0) return new List<(int, string)>(Weapons);
        // When no weapon matches, LastOrDefault returns a default tuple whose Item2 is null, so
        // the row becomes "null".
        return hardpoints.Select(h => ((int)h.Id,
            Weapons.LastOrDefault(w => w.Item1 == h.Id && HasGdf(w.Item2)).Item2 ?? "null")).ToList();
    }

    internal static bool HasGdf(string gdf) =>
        gdf.Length > 0 && !gdf.Equals("null", StringComparison.OrdinalIgnoreCase);

    public byte[] ToVcf()
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Tag(string tag, byte[] payload, int? size = null)
        {
            // Each tag is cut or NUL-padded to exactly four ASCII bytes, so "REV" becomes "REV\0".
            w.Write(Encoding.ASCII.GetBytes(tag.PadRight(4, '\0')[..4]));
            // By default the size is the payload length plus the 8-byte header, but the EXIT tags
            // pass 16 even though their payload is empty.
            w.Write(size ?? payload.Length + 8);
            w.Write(payload);
        }
        Tag("BWD2", Array.Empty<byte>());
        Tag("REV", BitConverter.GetBytes(3));
        var vcfc = new byte[129];
        void Str(byte[] d, int at, int width, string s)
        {
            var b = Encoding.Latin1.GetBytes(s);
            // Fields 13 bytes wide or narrower keep at least one trailing zero byte, so a name
            // always ends in NUL. The 16-byte variant field can use all 16 bytes, and longer
            // strings are cut.
            Array.Copy(b, 0, d, at, Math.Min(b.Length, width - (width <= 13 ? 1 : 0)));
        }
        Str(vcfc, 0, 16, Variant); Str(vcfc, 16, 13, Vdf); Str(vcfc, 29, 13, Vtf);
        BitConverter.TryWriteBytes(vcfc.AsSpan(42), Engine); BitConverter.TryWriteBytes(vcfc.AsSpan(46), Suspension);
        BitConverter.TryWriteBytes(vcfc.AsSpan(50), Brakes);
        Str(vcfc, 54, 13, Wdf[0]); Str(vcfc, 67, 13, Wdf[1]); Str(vcfc, 80, 13, Wdf[2]);
        for (int i = 0; i < 4; i++)
        {
            BitConverter.TryWriteBytes(vcfc.AsSpan(93 + 4 * i), Armour[i]);
            BitConverter.TryWriteBytes(vcfc.AsSpan(109 + 4 * i), Chassis[i]);
        }
        BitConverter.TryWriteBytes(vcfc.AsSpan(125), Ninth);
        Tag("VCFC", vcfc);
        for (int i = 0; i < 3; i++) Tag("SPEC", BitConverter.GetBytes(Specials[i]));
        foreach (var (slot, gizmo) in Weapons.AsEnumerable().Reverse())   // written last-in-first
        {
            // Only empty gizmo names are skipped; a "null" name is still written as a WEPN block.
            if (gizmo.Length == 0) continue;
            var wgzm = new byte[17];
            BitConverter.TryWriteBytes(wgzm.AsSpan(0), slot);
            Str(wgzm, 4, 13, gizmo);
            Tag("WEPN", wgzm);
        }
        Tag("EXIT", Array.Empty<byte>(), 16);
        Tag("EXIT", Array.Empty<byte>(), 16);
        return ms.ToArray();
    }
}
