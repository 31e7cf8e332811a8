namespace I76.Formats.Mission;

/// <summary>
/// A mission's .txt: up to six objectives in play order, each optionally tagged "(hidden)";
/// then up to sixteen failure lines after a "(failure)" line.
/// </summary>
public sealed record ObjectiveText(
    List<(string Text, bool Hidden)> Objectives, List<string> Failures)
{
    public const int MaxObjectives = 6, MaxFailures = 16;
    private const string HiddenTag = "(hidden)";
    private const string FailureTag = "(failure)";

    public static ObjectiveText Parse(string text)
    {
        var objs = new List<(string, bool)>();
        var fails = new List<string>();
        bool failure = false;
        foreach (string raw in text.Split('\n'))
        {
            // Only trailing whitespace and NULs are removed, so leading indentation stays part of
            // the text.
            string s = raw.TrimEnd('\r', ' ', '\t', '\0');
            if (s.Length == 0) continue;
            // The "(failure)" marker line itself is not kept, and every later non-blank line
            // counts as a failure.
            if (s.Trim().Equals(FailureTag, StringComparison.OrdinalIgnoreCase)) { failure = true; continue; }
            // Lines beyond the limits are dropped silently: objectives past six before the marker,
            // failures past sixteen after it.
            if (failure) { if (fails.Count < MaxFailures) fails.Add(s); }
            else if (objs.Count < MaxObjectives)
            {
                // The tag must be at the very start of the line; "(hidden)" appearing later stays
                // part of the text.
                bool hidden = s.StartsWith(HiddenTag, StringComparison.OrdinalIgnoreCase);
                objs.Add((hidden ? s[HiddenTag.Length..].TrimStart() : s, hidden));
            }
        }
        return new(objs, fails);
    }
}
