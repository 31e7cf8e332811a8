using System.Text;

using I76.Sim.Damage;
using I76.Sim.Vehicles;

namespace I76.Sim.Trip;

using Math = System.Math;

/// <summary>Salvage gathered during a trip, held as groups of (type, items). Types come from
/// TypeOf: 0 = `.wdf` weapons, 1 = `.gdf` gear, 2 = engines `eng##`, 3 = suspension `sus##`,
/// 4 = brakes `bra##`, 5 = chassis specials `spc##`. Salvageable dead cars add every intact
/// wheel/engine/suspension/brake/weapon/special of the vehicle. Adding a name that already has a
/// group appends to that group, so a name can repeat.</summary>
public sealed class SalvagePool
{
    public bool Disabled { get; }

    /// <summary>Digits after the stem's first character + 1 (40 when there are none);
    /// passed to Clamp as the level.</summary>
    public int Level { get; }

    /// <summary>Mission class from the stem's first character: 2 for 't', 3 for 'p'/'s',
    /// 1 for 'm'/'n', else 0. Selects the gate Clamp applies.</summary>
    public int Kind { get; }
    public IEnumerable<SalvageItem> Items => _groups.SelectMany(g => g.Items);

    /// <param name="missionStem">lowercase 8.3 .uca file name without extension, eg "m07".</param>
    /// <param name="noSalvageManagement">a pool that adds nothing and delivers nothing.</param>
    public SalvagePool(string missionStem, bool noSalvageManagement = false)
    {
        _stem = missionStem.ToLowerInvariant();
        Disabled = noSalvageManagement;
        // With no digits after the first character the parse fails and 39 is used, so Level
        // becomes 40. Example: "m07" parses 7, Level 8.
        int num = _stem.Length > 1 && int.TryParse(new string(_stem.Skip(1).TakeWhile(char.IsDigit).ToArray()), out int n) ? n : 39;
        Level = num + 1;
        Kind = _stem.Length > 0 ? _stem[0] switch { 't' => 2, 'p' or 's' => 3, 'm' or 'n' => 1, _ => 0 } : 0;
    }

    private readonly List<(int Type, List<SalvageItem> Items)> _groups = [];
    private readonly string _stem;

    /// <summary>Layout: group count i32, then per group {type i32, count i32,
    /// count x {name string, health i32, random condition bool}}.</summary>
    public byte[] Save()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Group order is kept on save, and Finish walks groups in this order.
        bw.Write(_groups.Count);
        foreach ((int type, List<SalvageItem> items) in _groups)
        {
            bw.Write(type);
            bw.Write(items.Count);
            foreach (SalvageItem x in items)
            {
                bw.Write(x.Name);
                bw.Write(x.Health);
                bw.Write(x.RandomCondition);
            }
        }
        return ms.ToArray();
    }

    public void Load(byte[] data)
    {
        using var br = new BinaryReader(new MemoryStream(data));
        _groups.Clear();
        // Counts are read back in the same order Save writes them. Truncated data throws from
        // BinaryReader and leaves any groups read so far.
        for (int g = br.ReadInt32(); g > 0; g--)
        {
            int type = br.ReadInt32();
            var items = new List<SalvageItem>();
            for (int i = br.ReadInt32(); i > 0; i--)
                items.Add(new(br.ReadString(), br.ReadInt32(), br.ReadBoolean()));
            _groups.Add((type, items));
        }
    }

    /// <summary>Item class of a file name (by extension and 8.3 stem prefix); -1 when unknown.</summary>
    public static int TypeOf(string path)
    {
        string ext = path.ToLowerInvariant();
        if (ext.EndsWith(".wdf")) return 0;
        if (ext.EndsWith(".gdf")) return 1;
        // A dotted name that is neither .wdf nor .gdf is rejected before the stem prefixes are
        // tested, so "eng01.x" is unknown.
        return ext.Contains('.') ? -1
            : ext.StartsWith("eng") ? 2
            : ext.StartsWith("sus") ? 3
            : ext.StartsWith("bra") ? 4
            : ext.StartsWith("spc") ? 5
            : -1;
    }

    /// <summary>Logs one item; without a health (a part the script hands over) it stands as <see cref="SalvageItem"/>'s defaults.</summary>
    /// <returns>false when the item has no class or Clamp rejects its name</returns>
    public bool Add(string path, int health = -1, bool randomCondition = false)
    {
        // A disabled pool reports success so AddDeadCar and Finish keep going while storing
        // nothing.
        if (Disabled) return true;
        int type = TypeOf(path);
        if (type < 0) return false;
        string temp = path.ToLowerInvariant();
        // Weapon files are put on the wauto_0 stem before clamping.
        if (type == 0 && temp.Length >= 7)
            temp = "wauto_0" + temp[7..];
        string? name = Clamp(temp, type, Level, Kind);
        if (name == null) return false;
        // Only the first item's name is compared, which holds because every item in a group was
        // added under the same clamped name.
        var group = _groups.FirstOrDefault(x => x.Type == type && x.Items[0].Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A default tuple from FirstOrDefault has a null list, which marks "no matching group".
        if (group.Items == null)
        {
            group = (type, new List<SalvageItem>());
            _groups.Add(group);
        }
        group.Items.Add(new(name, health, randomCondition));
        return true;
    }

    /// <summary>Attach to a run's damage model: salvageable cars other than the player's
    /// add their intact parts.</summary>
    public void Watch(DamageModel damage, Vehicle player)
    { damage.Salvageable += v => { if (!ReferenceEquals(v, player)) AddDeadCar(v); }; }

    /// <summary>Every intact wheel (that car's own wheel file per axle), engine,
    /// suspension, brake, weapon and chassis special is logged; destroyed parts add nothing.
    /// Stops at the first part that Add rejects.</summary>
    public void AddDeadCar(Vehicle v)
    {
        if (Disabled || v.Health is not { } hp || v.Loadout is not { } lo) return;
        // Slots 0 to 5 are wheels, two per axle, so s / 2 picks that axle's wheel file.
        for (int s = 0; s < 6; s++)
            if (hp.Slots[s] is WheelPart { Hp: > 0 } wheel && lo.Wdf[s / 2] is { Length: > 0 } wdf
                && !wdf.Equals("null", StringComparison.OrdinalIgnoreCase)
                && !Add(wdf, wheel.Hp, false)) return;
        // Loadout indices are zero-based and names are one-based two-digit, so an engine index of
        // 2 becomes "eng03".
        if (hp.Engine is { Hp: > 0 } && !Add($"eng{lo.Engine + 1:00}", hp.Engine.Hp, false)) return;
        if (hp.Suspension is { Hp: > 0 } && !Add($"sus{lo.Suspension + 1:00}", hp.Suspension.Hp, false)) return;
        if (hp.Brake is { Hp: > 0 } && !Add($"bra{lo.Brakes + 1:00}", hp.Brake.Hp, false)) return;
        for (int s = 10; s <= 16; s++)
            if (hp.Slots[s] is WeaponPart { Hp: > 0 } w && !Add(w.Weapon.Def.File, w.Hp, false)) return;
        for (int s = 17; s <= 19; s++)
            if (hp.Slots[s] is SpecialPart sp && !Add($"spc{sp.Type:00}", 1, false)) return;
    }

    /// <summary>Mission end: adds every name listed in the mission's .fsi file as random-condition
    /// salvage, then picks from each group (4 for type 0, 1 for type 5, else 1 to 3 by rand).
    /// Returns null for t12 and an empty list for t04 or a disabled pool.</summary>
    public List<SalvageItem>? Finish(Func<string, byte[]?> read, Func<int> rand)
    {
        // These checks come before Disabled, so t12 returns null even for a disabled pool.
        if (_stem.StartsWith("t12")) return null;
        if (_stem.StartsWith("t04")) return [];
        if (Disabled) return [];
        byte[]? text = read($"{_stem}.fsi");
        if (text is not null)
            foreach (string ln in Encoding.Latin1.GetString(text).Split('\n'))
            {
                string l = ln.Trim('\r', ' ', '\t');
                if (l.Length == 0 || l.StartsWith('#')) continue;
                int sp = l.IndexOf(' ');
                // Only the first space-separated token is the file name; the rest of the line is
                // ignored. Health -1 marks listed loot.
                Add(sp < 0 ? l : l[..sp], -1, true);
            }
        var delivered = new List<SalvageItem>();
        foreach ((int type, List<SalvageItem> items) in _groups)
        {
            // pick count per group
            int k = type switch
            {
                0 => 4,
                5 => 1,
                _ => rand() switch { var r when (r & 1) != 0 => 3, var r when (r & 2) != 0 => 1, _ => 2 }
            };
            var all = items.ToArray();
            // re-roll until an item not yet picked comes up
            for (int j = Math.Min(k, items.Count); j > 0; j--)
            {
                // Picks are drawn without replacement by nulling the array copy. Since j never
                // exceeds items.Count, an unpicked entry always remains, but each re-roll still
                // depends on rand eventually hitting one.
                int p = rand() % items.Count;
                while (all[p] is null) p = rand() % items.Count;
                delivered.Add(all[p]);
                // null! lets the nulled slot pass the type checker; the while loop above is what
                // reads it.
                all[p] = null!;
            }
        }
        return delivered;
    }

    private sealed record Tier(string Name, int TripMin, int MeleeMin, bool Always);

    private static readonly (int Off, Tier[] Tiers)[] Tables =
    [
        (7, // .wdf weapons: tier letter after the wauto_0 stem
        [new("a", 1, 1, true), new("b", 3, 1, false), new("c", 7, 3, false), new("d", 11, 5, false)]),
        (0, // .gdf gear
        [
            new("gmlight", 1, 1, true), new("gmmedium", 3, 1, false), new("gclight", 5, 2, false),
            new("gcmedium", 7, 3, false), new("gmheavy", 9, 4, false), new("gcheavy", 12, 6, false),
            new("gchades", 15, 7, false),
            new("tmlight", 7, 3, true), new("tmmedium", 7, 3, false), new("tclight", 14, 7, false),
            new("tcmedium", 14, 7, false), new("tmheavy", 9, 4, false), new("tcheavy", 14, 7, false),
            new("tchades", 15, 7, false),
            new("gdumb", 1, 1, true), new("gsheat", 5, 2, false), new("gsradar", 10, 5, false),
            new("gscherub", 14, 7, false),
            new("tdumb", 9, 4, true), new("tsheat", 9, 4, false), new("tsradar", 10, 5, false),
            new("tscherub", 14, 7, false),
            new("gflight", 2, 1, true), new("gfmedium", 4, 2, false), new("gfheavy", 8, 4, false),
            new("gfpyro", 12, 6, false),
            new("tflight", 14, 7, true), new("tfmedium", 14, 7, false), new("tfheavy", 14, 7, false),
            new("tfpyro", 14, 7, false),
            new("ggrenade", 2, 1, true), new("gwhiteph", 6, 3, false), new("gcluster", 10, 5, false),
            new("gezkill", 13, 6, false),
            new("goilslck", 1, 1, true), new("gblox", 4, 2, false), new("glandmin", 9, 4, false),
            new("gfirdrop", 13, 6, false), new("gceracer", 16, 7, false)
        ]),
        (3, // eng##
        [new("01", 1, 1, true), new("02", 5, 2, false), new("03", 9, 4, false), new("04", 13, 6, false)]),
        (3, // sus##
        [new("01", 1, 1, true), new("02", 4, 2, false), new("03", 8, 4, false), new("04", 12, 6, false)]),
        (3, // bra##
        [new("01", 1, 1, true), new("02", 2, 1, false), new("03", 6, 3, false), new("04", 10, 5, false)]),
        (3, // spc##
        [new("05", 1, 1, true), new("02", 3, 1, false), new("04", 5, 2, false), new("07", 6, 3, false),
            new("01", 7, 3, false), new("06", 8, 4, false), new("09", 10, 5, false), new("03", 11, 5, false),
            new("08", 13, 6, false)])
    ];

    /// <summary>Finds the table entry the name holds at the type's offset and steps down to the
    /// nearest entry that is Always or within level (TripMin for kind 2, MeleeMin for kind 3; other
    /// kinds step down to the nearest Always entry). Returns the name carrying that entry, or null
    /// when the name is too short or not listed.</summary>
    public static string? Clamp(string name, int type, int level, int kind)
    {
        (int off, var tiers) = Tables[type];
        // A name exactly off characters long passes here, and then only matches an entry with an
        // empty Name.
        if (name.Length < off) return null;
        // This is a prefix match, so the first listed entry that the name starts with wins.
        int match = Array.FindIndex(tiers, t => string.CompareOrdinal(name, off, t.Name, 0, t.Name.Length) == 0);
        if (match < 0) return null;
        int i = match;
        // Stepping down stops at index 0, so the first entry of each table is the floor even when
        // it is out of level. Kinds other than 2 or 3 always step past entries that are not
        // Always.
        while (i > 0 && !tiers[i].Always &&
               (kind == 2 ? tiers[i].TripMin > level :
                kind == 3 ? tiers[i].MeleeMin > level : true))
            i--;
        // An unchanged entry returns the original string, keeping its casing and suffix.
        if (i == match) return name;

        string tier = tiers[i].Name;
        // names at offset 0 keep their extension after the entry's name
        if (off == 0)
        {
            int dot = name.IndexOf('.');
            // Gear names take the entry name whole. Example: "gcheavy.gdf" stepped down to
            // "gmlight" gives "gmlight.gdf".
            return tier + (dot >= 0 ? name[dot..] : "");
        }
        // Only the tier part at the offset is replaced and any suffix is kept. Example:
        // "wauto_0dx.wdf" clamped to "b" becomes "wauto_0bx.wdf".
        return name[..off] + tier + (name.Length > off + tiers[i].Name.Length ? name[(off + tiers[i].Name.Length)..] : "");
    }
}
