using I76.Formats;
using I76.Formats.Bwd2;
using I76.Formats.Vfs;

namespace I76.Sim.Trip;

/// <summary>Catalog entry for the shop / salvage screen.</summary>
public sealed record PartDef(string Id, int Type, int Subtype, string Code, string Stem, int Ordinal, int MaxHp, float Weight,
    int Class = 0, int Tier = 0)
{
    public bool IsEmpty => Id == "EMPTY";
    public bool IsTurret => Subtype == 11;
}

/// <summary>
/// The parts menu is a flat list: one EMPTY part per type, the parts read from the data files,
/// then the special parts.
/// </summary>
public sealed class PartsDatabase
{
    public List<PartDef> Parts { get; } = new();

    /// <summary>Part types: the components, the wheels (.wdf), and the front and rear weapons (.gdf).</summary>
    public const int TypeEngine = 2, TypeSusp = 3, TypeBrake = 4, TypeWheel = 5, TypeFront = 7, TypeRear = 8;

    /// <summary>Repair credit per part type.</summary>
    public static readonly int[] RepairCost = { 0, 1, 4, 3, 2, 1, 2, 2, 2, 1, 1, 2, 5, 5, 0 };

    /// <summary>Special parts; installs without Nitro only offer the first nine.</summary>
    public static readonly string[] SpecialNames =
    {
        "Radar Jammer", "NitrousOxide", "Blower", "X-Aust Brake", "Structo Bmpr", "Curb Feelers", "Mud Flaps",
        "Heated Seats", "Cup Holders", "Dashboard Mary", "Tire Covers",
    };
    public static int SpecialCount(bool nitro) => nitro ? 11 : 9;

    public static PartsDatabase Build(AssetVfs vfs)
    {
        var db = new PartsDatabase();

        // One default per type.
        foreach (int t in new[] { 2, 3, 4, 5, 7, 8, 9, 10, 11, 13 })
            db.Parts.Add(new PartDef("EMPTY", t, 0, "", "", 0, 1, 0f));

        // Sorting by name ignoring case makes the order of parts within each file type independent
        // of how the file system lists the names.
        var names = vfs.Names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string n in names.Where(n => n.EndsWith(".wdf", StringComparison.OrdinalIgnoreCase)))
        {
            var b = vfs.TryRead(n);
            if (b is null) continue;
            var wdf = new Bwd2File(b).First("WDFC");
            if (wdf is not { } w) continue;
            int o = w.PayloadOffset;
            // The name is at offset 0 and the code at offset 52; the stored weight is doubled, so
            // a record holding 3.5 gives a part weighing 7.
            db.Parts.Add(new PartDef(Bin.CStr(b, o, 16), 5, 0, Bin.CStr(b, o + 52, 13), n.ToLowerInvariant(), 0,
                Bin.I32(b, o + 40), 2f * Bin.F32(b, o + 44)));
        }

        foreach (string n in names.Where(n => n.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase)))
        {
            var b = vfs.TryRead(n);
            if (b is null) continue;
            var g = new Bwd2File(b).First("GDFC");
            if (g is not { } gg) continue;
            int o = gg.PayloadOffset;
            uint cls = Bin.U32(b, o + 16), tier = Bin.U32(b, o + 20);
            // Class 1 maps to type 9, classes 2 to 5 to type 7, and class 6 to type 8; a tier of
            // 100 or more marks a class 2 to 5 part as a turret (subtype 11). Any other class
            // gives type 0 and is skipped.
            var (type, sub) = cls switch
            {
                1 => (9, 10),
                2 or 3 or 4 or 5 => (7, tier >= 100 ? 11 : 0),
                6 => (8, 0),
                _ => (0, 0),
            };
            if (type == 0) continue;
            db.Parts.Add(new PartDef(Bin.CStr(b, o, 16), type, sub, Bin.CStr(b, o + 56, 13), n.ToLowerInvariant(), 0, Bin.I32(b, o + 48),
                Bin.F32(b, o + 52), (int)cls, (int)tier));
        }

        foreach (string n in names.Where(n => n.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase)))
        {
            var b = vfs.TryRead(n);
            if (b is null) continue;
            var v = new Bwd2File(b).First("VTFC");
            if (v is not { } vv) continue;
            int o = vv.PayloadOffset;
            db.Parts.Add(new PartDef(Bin.CStr(b, o + 13, 16), 14, 0, "", n.ToLowerInvariant(), 0, 1, 0f));
        }

        // Engines, brakes and suspension come from COMPNENT.CDF.
        var cd = vfs.TryRead("compnent.cdf");
        if (cd is not null)
        {
            var cdf = new Bwd2File(cd);

            List<string> Table(string tag)
            {
                if (cdf.First(tag) is not { } t) return new();
                // A table is a 32-bit count followed by that many 16-byte names; a missing chunk
                // gives an empty list, so every record falls back to its code.
                int n = Bin.I32(cd, t.PayloadOffset);
                return Enumerable.Range(0, n).Select(i => Bin.CStr(cd, t.PayloadOffset + 4 + 16 * i, 16)).ToList();
            }

            // Up to four records per chunk; the name comes from the table, else the record's code.
            void Aij(string chunk, string table, int type, int massAt, int codeAt)
            {
                var labels = Table(table);
                // Zip with a range of four caps each chunk kind at four records, and the index
                // becomes both the label position and the Ordinal.
                foreach (var (c, i) in cdf.All(chunk).Zip(Enumerable.Range(0, 4)))
                {
                    int o = c.PayloadOffset;
                    string code = Bin.CStr(cd, o + codeAt, 13);
                    db.Parts.Add(new PartDef(i < labels.Count ? labels[i] : code, type, 0, code, code, i,
                        Bin.I32(cd, o), Bin.F32(cd, o + massAt)));
                }
            }
            Aij("ENGN", "NTBL", 2, 8, 12);
            Aij("BRAK", "BTBL", 4, 8, 12);
            Aij("SUSP", "STBL", 3, 12, 16);
        }

        // Installs without Nitro stop at index 9, which leaves out "Dashboard Mary" and "Tire
        // Covers".
        for (int i = 0; i < SpecialCount(vfs.Install.IsNitro); i++)
            db.Parts.Add(new PartDef(SpecialNames[i], 13, 0, $"spc{i + 1:00}", $"spc{i + 1:00}", i, 0, 0));

        return db;
    }

    /// <summary>
    /// EMPTY defaults have an empty stem, so they are excluded here and only found through Empty.
    /// </summary>
    public PartDef? ByStem(string stem) => Parts.FirstOrDefault(p => !p.IsEmpty && p.Stem.Equals(stem, StringComparison.OrdinalIgnoreCase));
    public PartDef? ById(string id, int type) =>
        Parts.FirstOrDefault(p => p.Type == type && p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// This throws if the type has no EMPTY entry; only the ten types seeded in Build have one.
    /// </summary>
    public PartDef Empty(int type) => Parts.First(p => p.IsEmpty && p.Type == type);

    /// <summary>
    /// Below two thirds of the maximum a part is worn, below one third broken.
    /// </summary>
    public static int Severity(int health, int max) => max > 0 && health * 3 < max * 2
        ? (health * 3 < max ? 3 : 2)
        : 1;
}
