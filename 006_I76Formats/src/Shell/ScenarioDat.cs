/*
 * Turns the scenario text into characters, each holding its missions, and sets a mission's done
 * flag directly in the text. Parse walks the lines with one shared index. A CHAR line opens a
 * character, the next MISS line sets how many mission lines to read, and each of those lines goes
 * to ParseMission. Blank lines and '#' lines are skipped, and parsing stops at four characters.
 * MarkDone edits the raw text rather than the parsed model, so every other line keeps its original
 * form.
 */
using System.Text;

namespace I76.Formats.Shell;

/// <summary>
/// ASCII SCENARIO.DAT: up to four characters, each followed by a MISS line giving
/// its mission count and that many mission lines (title, file, done flag and
/// recommended pairs). <see cref="MarkDone"/> sets a mission's done flag in the text.
/// </summary>
public sealed class ScenarioDat
{
    public List<ScenarioCharacter> Characters { get; } = [];
    public const int MaxCharacters = 4, MaxMissions = 20, MaxPairs = 5;

    /// <summary>
    /// False for an empty list; with a single character nothing is checked, so it is true.
    /// </summary>
    public bool AllDoneExceptLast => Characters.Count > 0 && Characters.Take(Characters.Count - 1).All(c => c.Missions.All(m => m.Done));

    public static ScenarioDat Parse(string text)
    {
        var fd = new ScenarioDat();
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        for (int i = 0; i < lines.Count && fd.Characters.Count < MaxCharacters; ++i)
        {
            var l = lines[i].TrimStart(' ', '\t');
            // Lines outside a character block that do not start with CHAR (in any letter case) are
            // skipped.
            if (l.Length == 0 || l[0] == '#' || !l.StartsWith("CHAR", StringComparison.OrdinalIgnoreCase)) continue;
            var tok = l.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 2) continue;
            // Underscores in the name token become spaces, so "Big_Bad" is read as "Big Bad".
            var c = new ScenarioCharacter { Name = tok[1].Replace('_', ' ') };
            fd.Characters.Add(c);
            // The MISS line gives the block's mission count, capped at 20.
            int declared = 0;
            for (++i; i < lines.Count; ++i)
            {
                var k = lines[i].TrimStart(' ', '\t');
                if (k.Length == 0 || k[0] == '#') continue;
                var t = k.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // If no MISS line follows, the index reaches the end and declared stays 0.
                if (k.StartsWith("MISS", StringComparison.OrdinalIgnoreCase) && t.Length >= 2 && int.TryParse(t[1], out declared)) break;
            }
            declared = Math.Min(declared, MaxMissions);
            // Lines that ParseMission rejects are consumed but not counted, so reading goes on
            // until the declared number of missions parse or the text ends.
            for (++i; i < lines.Count && c.Missions.Count < declared; ++i)
            {
                if (lines[i].Trim().Length == 0 || lines[i].TrimStart()[0] == '#') continue;
                var m = ParseMission(lines[i]);
                if (m is not null) c.Missions.Add(m);
            }
            // Steps back one line so that the outer loop's increment lands on the line after the
            // last one consumed, which may be the next CHAR line.
            --i;
        }
        return fd;
    }

    /// <summary>
    /// The title is the text before the first comma, cut to 31 characters. The remainder, split on
    /// spaces, commas and tabs, gives the file, the done flag, the pair count, and then up to
    /// min(count, 5) "a-b" tokens. For example, "Opening, m01.msn 0 2 1-2 3-4" gives file m01.msn,
    /// not done, and pairs (1,2) and (3,4). A malformed pair token is skipped.
    /// </summary>
    private static ScenarioMission? ParseMission(string line)
    {
        int comma = line.IndexOf(',');
        if (comma < 0) return null;
        var title = line[..comma].Trim(' ', '\t');
        var f = line[(comma + 1)..].Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 3 || !int.TryParse(f[1], out int done) || !int.TryParse(f[2], out int pairs)) return null;
        var m = new ScenarioMission { Title = title.Length > 31 ? title[..31] : title, File = f[0], Done = done != 0 };
        for (int i = 0; i < Math.Min(pairs, MaxPairs) && 3 + i < f.Length; ++i)
        {
            var p = f[3 + i].Split('-');
            if (p.Length == 2 && int.TryParse(p[0], out int lvl) && int.TryParse(p[1], out int p2))
                m.Recommended.Add((lvl, p2));
        }
        return m;
    }

    /// <summary>
    /// Appends .msn if it is missing, then finds the first line that contains the file name in any
    /// letter case and takes the first digit after the next comma. A 0 there becomes 1; any other
    /// digit leaves the text unchanged but still returns it. The result is null when no line has
    /// such a digit. Splitting on '\n' alone keeps any '\r' characters, so the joined text keeps
    /// its line endings.
    /// </summary>
    public static string? MarkDone(string text, string file)
    {
        file = file.EndsWith(".msn", StringComparison.OrdinalIgnoreCase) ? file : file + ".msn";
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; ++i)
        {
            int at = lines[i].IndexOf(file, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            int comma = lines[i].IndexOf(',', at);
            if (comma < 0) continue;
            for (int j = comma + 1; j < lines[i].Length; ++j)
                if (char.IsDigit(lines[i][j]))
                {
                    if (lines[i][j] == '0')
                    {
                        var sb = new StringBuilder(lines[i]);
                        sb[j] = '1';
                        lines[i] = sb.ToString();
                    }
                    return string.Join('\n', lines);
                }
        }
        return null;
    }
}

public sealed class ScenarioCharacter
{
    public string Name { get; init; } = "";
    public List<ScenarioMission> Missions { get; } = [];
}

public sealed class ScenarioMission
{
    public string Title { get; init; } = "";
    public string File { get; init; } = "";
    /// <summary>
    /// "m01.msn" gives "m01".
    /// </summary>
    public string Stem => System.IO.Path.GetFileNameWithoutExtension(File);
    public List<(int, int)> Recommended { get; } = [];
    public bool Done { get; set; }
}
