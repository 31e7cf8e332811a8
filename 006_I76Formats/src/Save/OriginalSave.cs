namespace I76.Formats.Save;
using System.IO;

/// <summary>One slot of the 1024-byte registry a record is indexed by: a type, a name, the slot's own grid position.</summary>
public sealed record OriginalSlot(int Type, string Label, int X, int Y);

/// <summary>
/// An original .cmp/.dir campaign save (ty_rec_game_0x830_head.md): one driver's career, the garage the game writes the moment
/// its palette exits, a 1024-byte registry of every slot with what is in it, the 14 parts a team of five is running, the
/// 2244-byte record the game takes a logo from, and the body records of the current car, the pair before it and the original.
/// </summary>
public sealed class OriginalSave
{
    public const int GarageSize = 2244;
    public const int EquippedCount = 14;

    /// <summary>The label a registry slot is printed with when nothing is in it.</summary>
    public const string EmptyLabel = "Empty";

    /// <summary>The unresearched dword at 2076: the image record's, no game string, and 0 in every garage that stored no logo.</summary>
    public int Ninth;

    public string CarName = "", Variant = "", Ident = "";
    public List<OriginalSlot> Registry = [];
    public string[] Equipped = new string[EquippedCount];
    public int[] Armour = new int[4], Chassis = new int[4];
    public string Vdf = "", Vtf = "";
    public string[] Wdf = ["", "", ""];
    public int[] Unk_0x864 = new int[13];
    public List<OriginalPart> Inventory = [], RepairQueue = [];

    /// <summary>
    /// The 2244-byte garage record followed by an inventory of parts and the list of the ones waiting in the shop.
    /// </summary>
    /// <exception cref="InvalidDataException">The two sections do not total the record, or a part name is not a special or a weapon def.</exception>
    public static OriginalSave Read(byte[] d)
    {
        // Both counts must be readable before either can be trusted, so anything shorter than the
        // record plus two dwords is refused outright.
        if (d.Length < GarageSize + 4 + 4) throw new InvalidDataException($"{d.Length} bytes is shorter than a garage record and two counts");
        var inventory = Bin.I32(d, GarageSize);
        // Each part record is 116 bytes; the arithmetic is in long so a huge inventory count
        // cannot wrap into a small offset. An inventory of 3 puts the queue count at 2244 + 4 +
        // 348 = 2596.
        long repairAt = GarageSize + 4 + 116L * inventory;
        if (inventory < 0 || repairAt + 4 > d.Length) throw new InvalidDataException($"an inventory of {inventory} runs past the end ({d.Length} bytes)");
        var repair = Bin.I32(d, (int)repairAt);
        // The file must end exactly where the two lists do: inventory 3 and queue 2 give 2244 + 8
        // + 580 = 2832 bytes, and any trailing or missing byte is rejected.
        long end = GarageSize + 8 + 116L * ((long)inventory + repair);
        if (repair < 0 || d.Length != end) throw new InvalidDataException($"{d.Length} bytes, not the {end} an inventory of {inventory} and a queue of {repair} take");
        var save = new OriginalSave {
            CarName = Bin.CStr(d, 0, 20), Variant = Bin.CStr(d, 20, 20), Ident = Bin.CStr(d, 40, 16),
            Vdf = Bin.CStr(d, 0x820, 13), Vtf = Bin.CStr(d, 0x82D, 13),
            Wdf = [Bin.CStr(d, 0x83A, 13), Bin.CStr(d, 0x847, 13), Bin.CStr(d, 0x854, 13)], Ninth = Bin.I32(d, 0x81C),
        };
        // The registry occupies bytes 64 to 1024, so at most 30 slots of 32 bytes are read however
        // large the stored count is; a negative count reads none.
        for (int n = 0, count = Bin.I32(d, 60); n < count && 64 + 32 * (n + 1) <= 1024; n++)
        {
            var o = 64 + 32 * n;
            save.Registry.Add(new(Bin.I32(d, o), Bin.CStr(d, o + 4, 16), Bin.I32(d, o + 20), Bin.I32(d, o + 24)));
        }
        // The fourteen fitted part names are 30-byte fields packed from 0x400, ending at 0x5A4.
        for (var s = 0; s < EquippedCount; s++) save.Equipped[s] = Bin.CStr(d, 0x400 + 30 * s, 30);
        for (var n = 0; n < 4; n++) { save.Armour[n] = Bin.I32(d, 0x7FC + 4 * n); save.Chassis[n] = Bin.I32(d, 0x80C + 4 * n); }
        for (var n = 0; n < 13; n++) save.Unk_0x864[n] = Bin.I32(d, 0x864 + 4 * n);
        // The casts to int are safe here because the exact-length check already bounded both
        // offsets by the array length.
        for (var n = 0; n < inventory; n++) save.Inventory.Add(OriginalPart.Read(d, GarageSize + 4 + 116 * n));
        for (var n = 0; n < repair; n++) save.RepairQueue.Add(OriginalPart.Read(d, (int)repairAt + 4 + 116 * n));
        return save;
    }

    /// <summary>True when a registry slot's label reads 'Empty' (case-insensitive, as the game stores it) or is blank.</summary>
    public static bool IsEmpty(string label) => label.Length == 0 || label.Equals(EmptyLabel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The inventory parts waiting on the shop shelf, each at most one entry per inventory part: the shelf is a list of part
    /// records and the inventory a list too, and a part that fits the car clears both, so matching the first unconsumed
    /// in-storage entry with the same name and condition never reports a spare the repair list did not ask for.
    /// </summary>
    public List<int> QueuedInventory()
    {
        var matched = new List<int>();
        foreach (var entry in RepairQueue)
        {
            var k = -1;
            // Stops at the first match, so each queue entry claims at most one inventory index.
            for (var n = 0; n < Inventory.Count && k < 0; n++)
            {
                var part = Inventory[n];
                // Only parts in state 3 are candidates, and an index already claimed by an earlier
                // queue entry is passed over, so two identical queue entries need two identical
                // spares.
                if (part.State == 3 && part.Condition == entry.Condition && part.Def.Equals(entry.Def, StringComparison.OrdinalIgnoreCase) && !matched.Contains(n)) k = n;
            }
            if (k >= 0) matched.Add(k);
        }
        return matched;
    }
}
