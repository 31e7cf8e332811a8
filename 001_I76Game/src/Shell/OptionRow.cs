using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>One option row's data and its command.</summary>
public sealed record OptionRow(string Label, bool Step, bool On,
    string Value, System.Action<int> Act, bool Locked = false, bool Link = false);
