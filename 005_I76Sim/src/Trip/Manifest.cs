namespace I76.Sim.Trip;

using Math = System.Math;

using I76.Formats.Shell;
using I76.Formats.Vfs;

/// <summary>
/// The Weapon Restrictions screen's checklist: an "All Weapons" row, then one heading per
/// weapon class that the install offers, with that class's weapons listed under it in tier
/// order and laid out on the screen's two-column grid.
/// </summary>
public sealed class RestrictionChecklist
{
    /// <summary>The screen's grid columns (heading, pair, twin) for the left and right half.</summary>
    public static readonly int[] GridX = [39, 64, 93, 321, 346, 375];

    /// <summary>The screen's grid rows, top to bottom; a step wider than 20 marks a gap.</summary>
    public static readonly int[] GridY = [66, 98, 114, 130, 146, 162, 178, 210, 226, 242, 258, 274,
        290, 306, 322, 338, 354, 370];

    /// <summary>The heading texts: every weapon first, then one per class group.</summary>
    public static readonly string[] GroupNames = ["All Weapons", "All Slug Throwers",
        "All Arc Launchers", "All Missile Launchers", "All Flame Throwers", "All Droppers"];

    /// <summary>The class's index into <see cref="GroupNames"/>: classes 2..6 map to 1..5,
    /// zero — no group — for everything else.</summary>
    public static int GroupOf(int cls) => cls switch { 2 => 1, 3 => 2, 4 => 3, 5 => 4, 6 => 5, _ => 0 };
    public IReadOnlyList<RestrictionRow> Rows { get; }
    public bool[] Checked { get; }

    public RestrictionChecklist(IReadOnlyList<RestrictionRow> rows, bool[]? state = null)
    {
        Rows = rows;
        // The state array is copied, not kept; a shorter state leaves the rest unchecked and a
        // longer one is cut off.
        Checked = new bool[rows.Count];
        if (state != null)
            Array.Copy(state, Checked, Math.Min(state.Length, Checked.Length));
    }

    /// <summary>The screen's rows from the install: per offered class, its installed weapons
    /// in tier order, each weapon beside its higher-tier twin where one exists, twins without
    /// a partner on their own line. Classes 4..6 fill the left half, 2..3 the right.</summary>
    public static List<RestrictionRow> FromInstall(AssetVfs vfs, bool nitro)
    {
        var weapons = new Dictionary<(int Class, int Tier), string>();
        foreach (var name in vfs.Names.Where(n => n.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            var gun = name[..^4].ToLowerInvariant();
            // Only classes 2..6 are listed; the first .gdf (in name order) for a given class and
            // tier wins, and later duplicates are dropped.
            if (WeaponRestrictions.KeyOf(vfs, name) is var k && k is { Item1: >= 2 and <= 6 }
                && HiddenContent.Offered(gun, nitro, false, true))
                weapons.TryAdd(k.Value, gun);
        }
        // The "All Weapons" row is the only row with Class -1, which Toggle, Build and Load use to
        // recognise it.
        var rows = new List<RestrictionRow> { new(0, -1, -1, 3, GridY.Length - 1, GroupNames[0]) };
        void Half(int[] classes, int[] at, int col, int last)
        {
            // A class's heading never takes the last row; members past the last row are not listed.
            int row = 0;
            for (var s = 0; s < classes.Length; s++)
            {
                var cls = classes[s]; int group = GroupOf(cls);
                var mine = weapons.Where(w => w.Key.Class == cls).ToList();
                (int tier, string gun)? Twin(string gun)
                {
                    // A twin is a tier of 100 or more whose name matches the base weapon's except
                    // for a leading 't'; gun[1..] assumes names of at least one character.
                    var t = mine.FirstOrDefault(w => w.Key.Tier >= 100 && w.Value[1..] == gun[1..]
                        && w.Value[0] == 't');
                    return t.Value == null ? null : (t.Key.Tier, t.Value);
                }
                var pairs = mine.Where(w => w.Key.Tier < 100).OrderBy(w => w.Key.Tier).ToList();
                // Base weapons sort at even keys (tier * 2), leaving the odd keys between them for
                // unpartnered twins.
                var lines = pairs.Select(w => (w.Key.Tier * 2,
                    ((int tier, string gun)?)(w.Key.Tier, w.Value), Twin(w.Value))).ToList();
                // Tiers of 100 or more that no base weapon claimed get their own line, sorted at
                // odd keys (tier % 100 * 2 + 1) so that, for example, an orphan twin of tier 103
                // lands at 7, just after base tier 3 at 6.
                foreach (var any in mine.Where(w => w.Key.Tier >= 100 && lines.All(l => l.Item3?.gun != w.Value)))
                    lines.Add((any.Key.Tier % 100 * 2 + 1, null, (any.Key.Tier, any.Value)));
                if (lines.Count == 0) continue;
                // A class starts at its fixed row or lower if the class before it ran past that
                // row; for example, a class placed at row 6 whose predecessor ended at slot 8
                // starts at 8 or 9.
                int tab = Math.Max(at[s], row);
                // The heading needs at least one member row below it, so a heading at the last row
                // stops the whole half, including any later classes.
                if (tab > last - 1) break;
                rows.Add(new RestrictionRow(group, cls, -1, col, tab, GroupNames[group]));
                int slot = tab + 1;
                foreach (var (_, pair, any) in lines.OrderBy(l => l.Item1))
                {
                    if (slot > last) break;
                    if (pair != null) rows.Add(new RestrictionRow(group, cls, pair.Value.tier, col + 1,
                        slot, HiddenContent.WeaponName(vfs, pair.Value.gun)));
                    if (any != null) rows.Add(new RestrictionRow(group, cls, any.Value.tier, col + 2,
                        slot, HiddenContent.WeaponName(vfs, any.Value.gun)));
                    slot++;
                }
                // The next class starts right at a wide gap in the grid, else one blank row down.
                row = slot < GridY.Length && GridY[slot] - GridY[slot - 1] > 20 ? slot : slot + 1;
            }
        }
        Half([4, 5, 6], [0, 6, 12], 0, GridY.Length - 1);
        // The right half stops one row short of the grid, because its bottom row holds the "All
        // Weapons" row.
        Half([2, 3], [0, 7], 3, GridY.Length - 2);
        return rows;
    }

    /// <summary>
    /// A check rides its children: ticking a heading ticks every weapon under it (and
    /// unticking one unticks its heading), and unticking anything unticks the "All
    /// Weapons" row.
    /// </summary>
    public void Toggle(int i)
    {
        if (i < 0 || i >= Rows.Count) return;
        bool on = Checked[i] = !Checked[i];
        var row = Rows[i];
        // The "All Weapons" row only flips itself; it does not tick or untick the classes.
        if (row.Class == -1) return;
        if (row.IsHeader)
        {
            // Headers match on Group, so rows of classes without a group (group 0) would share the
            // "All Weapons" group; Class != -1 keeps that row out.
            for (var j = 0; j < Rows.Count; j++)
                if (Rows[j].Group == row.Group && Rows[j].Class != -1) Checked[j] = on;
        }
        else if (!on)
            for (var j = 0; j < Rows.Count; j++)
                if (Rows[j].Group == row.Group && Rows[j].IsHeader && Rows[j].Class != -1)
                    Checked[j] = false;
        // This runs for both headers and weapons, so any untick clears "All Weapons".
        if (!on)
            for (var j = 0; j < Rows.Count; j++)
                if (Rows[j].Class == -1) Checked[j] = false;
    }

    /// <summary>The annotation to persist (see <see cref="WeaponRestrictions.Normalize"/>).</summary>
    public WeaponRestrictions Build() =>
        Rows.Where((r, i) => r.Class == -1 && Checked[i]).Any()
            ? WeaponRestrictions.Everything
            : WeaponRestrictions.Normalize(false, Rows.Where((_, i) => Checked[i])
                .Select(r => (r.Class, r.Tier)));

    /// <summary>Ticks an annotation's rows in (the shown state on entry): "Restrict All"
    /// ticks only the "All Weapons" row, a class row only when the annotation restricts it whole.</summary>
    public void Load(WeaponRestrictions w)
    {
        Array.Clear(Checked);
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // When w.All holds, only "All Weapons" is ticked, so toggling another row afterwards
            // starts from an empty list.
            Checked[i] = row.Class == -1 ? w.All
                : !w.All && (row.IsHeader
                    ? w.Pairs.Contains((row.Class, -1))
                    : w.Restricts(row.Class, row.Tier));
        }
    }
}

/// <summary>
/// The Specials screen's checklist: a header row "No Specials" on top, then every special.
/// Rows are Class = -2, Tier = special id; the header is group 0, the specials groups 1
/// and 2 by column. Unchecking a special clears the header.
/// </summary>
public sealed class SpecialChecklist
{
    public const int Class = -2;
    public IReadOnlyList<RestrictionRow> Rows { get; }
    public bool[] Checked { get; }

    public SpecialChecklist(bool nitro)
    {
        Rows = ChecklistRows(nitro);
        Checked = new bool[Rows.Count];
    }

    /// <summary>The screen's laid-out rows: the header, then specials 1..6 down the left
    /// column and the rest down the right.</summary>
    public static List<RestrictionRow> ChecklistRows(bool nitro)
    {
        // The header sits at column 3, row 17, at the bottom of the right half; specials 7 onwards
        // start at row 1 there, so more than 22 specials would reach it.
        var rows = new List<RestrictionRow> { new(0, Class, -1, 3, 17, "No Specials") };
        for (int n = PartsDatabase.SpecialCount(nitro), i = 1; i <= n; i++)
            rows.Add(new RestrictionRow(i <= 6 ? 1 : 2, Class, i,
                i <= 6 ? 0 : 3, i <= 6 ? i : i - 6, WeaponRestrictions.SpecialName(i)));
        return rows;
    }

    /// <summary>Toggles a row; unchecking a special unchecks "No Specials".</summary>
    public void Toggle(int i)
    {
        if (i < 0 || i >= Rows.Count) return;
        bool on = Checked[i] = !Checked[i];
        if (!on && !Rows[i].IsHeader)
            for (var j = 0; j < Rows.Count; j++)
                if (Rows[j].IsHeader) Checked[j] = false;
    }

    /// <summary>The restricted special ids; a checked "No Specials" restricts every one.</summary>
    public IReadOnlyList<int> Build()
    {
        // A checked header overrides the individual ticks, so every special is returned whatever
        // its own box shows.
        var all = Rows.Where((r, i) => r.IsHeader && Checked[i]).Any();
        var list = new List<int>();
        foreach (var id in Rows.Where((r, i) => !r.IsHeader && (all || Checked[i]))
            .Select(r => r.Tier)) list.Add(id);
        return [.. list];
    }

    /// <summary>Ticks the saved restricted ids back in; "No Specials" ticks when the whole
    /// list reads back restricted.</summary>
    public void Load(WeaponRestrictions w)
    {
        // With no specials, All over an empty list is true, so the header loads ticked.
        bool all = Rows.Where(r => !r.IsHeader).All(r => w.RestrictsSpecial(r.Tier));
        for (var i = 0; i < Rows.Count; i++)
            Checked[i] = Rows[i].IsHeader ? all : !all && w.RestrictsSpecial(Rows[i].Tier);
    }
}

/// <summary>
/// Wheel styles by stem: the first seven characters name the style family, the eighth
/// the size class. A family's sizes and the best pick for a wanted size come from the
/// wheels the install holds (<see cref="Sizes"/>, <see cref="Pick"/>).
/// </summary>
public static class WheelStyles
{
    /// <summary>The style names, by stem family; families not listed show by stem.</summary>
    public static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["wauto_0"] = "Dark Star Mag", ["wauto_1"] = "Vented Hubcap", ["wauto_2"] = "Whitewall Cover",
            ["wauto_3"] = "Rusty Steel", ["wauto_4"] = "Silver Mag", ["wauto_5"] = "Plain Hubcap",
            ["wauto_6"] = "Wire Spokes", ["wauto_7"] = "Blue Whitewall", ["wauto_8"] = "Chrome Dog-Dish",
            ["wauto_9"] = "Alloy Spokes", ["wauto_a"] = "Red Whitewall",
            ["wbtck_1"] = "Truck Duals", ["wftck_1"] = "Truck Disc", ["wxtcf_1"] = "Red Truck Rim",
            ["wytcb_1"] = "Red Truck Duals", ["wctnk_1"] = "Tank Wheel", ["wdtnk_1"] = "Tank Tread",
            ["wetnk_1"] = "Tank Tread B", ["wdilo_1"] = "Not Drawn",
        };

    /// <summary>A stem's family: its first seven characters, lowercase.</summary>
    public static string Family(string stem) =>
        (stem.Length >= 7 ? stem[..7] : stem).ToLowerInvariant();

    /// <summary>A stem's size class: its eighth character, lowercase; 'a' for short stems.</summary>
    public static char SizeOf(string stem) => stem.Length < 8 ? 'a' : char.ToLowerInvariant(stem[7]);

    /// <summary>A style's display name; unnamed families show by stem.</summary>
    public static string NameOf(string family) => Names.GetValueOrDefault(family, family);

    /// <summary>The install's wheel families, in order of first appearance.</summary>
    public static List<string> Families(IEnumerable<PartDef> wheels) =>
        [.. wheels.Select(w => Family(w.Stem)).Distinct()];

    /// <summary>One family's sizes a → b → c (input order within each class),
    /// empty only if the family is absent.</summary>
    public static List<PartDef> Sizes(IEnumerable<PartDef> wheels, string family) =>
        [.. wheels.Where(w => Family(w.Stem) == family).OrderBy(w => SizeOf(w.Stem))];

    /// <summary>The family's wheel for a size class: the same class, else the nearest one,
    /// ties going to the smaller class. <paramref name="exact"/> when the class itself
    /// ships; null only if the family is empty.</summary>
    public static PartDef? Pick(IEnumerable<PartDef> wheels, string family, char size, out bool exact)
    {
        // Sizes sorts by the eighth character using OrderBy, which is stable, so wheels of one
        // size class keep their input order.
        var have = Sizes(wheels, family); exact = false;
        // For an empty family, exact stays false and the result is null.
        if (have.Count is 0) return null;
        size = char.ToLowerInvariant(size);
        // The distance works on the char codes, so for a wanted 'b' with only 'a' and 'c' present
        // both are at distance 1 and 'a' wins.
        var pick = have.OrderBy(w => Math.Abs(SizeOf(w.Stem) - size))  // distance picks nearest, then ties by class…
            .ThenBy(w => SizeOf(w.Stem)).First();                      // …resolved toward the smaller class
        exact = SizeOf(pick.Stem) == size;
        return pick;
    }
}
