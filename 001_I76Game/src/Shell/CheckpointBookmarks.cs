using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>Checkpoint bookmarks: the car and the checkpoint data are written under a new stem, and
/// the bookmark is listed under the name "Checkpoint".</summary>
public static partial class CheckpointBookmarks
{
    public const string Name = "Checkpoint";

    /// <summary>"tNN" — a trip file's mission number.</summary>
    [GeneratedRegex("^t(\\d\\d)$", RegexOptions.IgnoreCase)]
    private static partial Regex TripStem();

    /// <summary>The mission number, 1 to 17, that a "tNN" name stands for; none otherwise.</summary>
    public static int? TripMission(string? mission)
    {
        if (mission == null)
            return null;
        var m = TripStem().Match(mission);
        if (!m.Success)
            return null;
        var n = int.Parse(m.Groups[1].Value);
        // Two digits can reach 99, but only 1 to 17 count: "t05" gives 5, and "t18" gives none.
        return n >= 1 && n <= 17 ? n : null;
    }

    public static Bookmarks.Entry Add(Bookmarks marks, TripStart start, bool noSalvage, byte[] checkpoint,
        Action<string, string> writeCar, Action<string, byte[]> writeCheckpoint)
    {
        var stem = marks.NextStem();
        // The car and checkpoint are written before the entry is added, so a listed checkpoint
        // bookmark already has its files.
        writeCar(stem, start.Car);
        writeCheckpoint(stem, checkpoint);
        var row = new Bookmarks.Entry(start.Mission, Name, stem, 0, noSalvage, true);
        marks.Entries.Add(row);
        // Entries are kept in ordinal stem order after each add, so the new row may not be the
        // last one.
        marks.Entries.Sort(static (x, y) => string.CompareOrdinal(x.Stem, y.Stem));
        return row;
    }
}
