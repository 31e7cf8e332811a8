namespace I76.Formats.Input;

/// <summary>Parses and writes the game's `input.map` file.</summary>
public static class InputMapFile
{
    public const string Header = "# Interstate '76 Input mapping file";

    /// <summary>The modifiers a keyboard binding keeps the full state of.</summary>
    public static readonly string[] ShellExclusions = ["Shift", "Control"];

    public static bool IsModifierKey(string key) =>
        key.Equals("Shift", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Control", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("Shift", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("Control", StringComparison.OrdinalIgnoreCase);

    /// True when a binding keeps the shell-key rule: keyboard keys other than
    /// the modifiers, except for the glance, track and overview commands.
    public static bool Excludes(string command, string device, string key) =>
        device.Equals("keyboard", StringComparison.OrdinalIgnoreCase)
        && !IsModifierKey(key)
        && !command.StartsWith("pilot_glance_", StringComparison.OrdinalIgnoreCase)
        && !command.StartsWith("track_yaw_", StringComparison.OrdinalIgnoreCase)
        && !command.StartsWith("track_pitch_", StringComparison.OrdinalIgnoreCase)
        && !command.StartsWith("overview_x_", StringComparison.OrdinalIgnoreCase)
        && !command.StartsWith("overview_z_", StringComparison.OrdinalIgnoreCase);

    /// Commands that `inputDef` defines, matched case-insensitively, are not
    /// written from the map; `inputDef` itself is appended after them.
    public static string Write(IReadOnlyDictionary<string, InputBinding> map, string? inputDef = null)
    {
        // Commands named in inputDef are skipped here so the block it carries is the only one
        // written for them; the lookup ignores case, like Parse.
        var defined = inputDef is null
            ? []
            : Parse(inputDef).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder(Header).Append("\n\n");
        foreach (var (command, b) in map)
        {
            if (defined.Contains(command)) continue;
            // The device name is padded to ten columns so the key lines up across blocks, e.g.
            // "keyboard" gains two spaces before the separating one.
            sb.Append(command).Append(" {\n   + ").Append(b.Device.PadRight(10))
              .Append(' ').Append(b.Key).Append('\n');
            // Exclusions are always written as keyboard terms, whatever device the binding uses.
            foreach (var e in b.Exclude) sb.Append("\t- Keyboard\t").Append(e).Append('\n');
            sb.Append("}\n");
        }
        if (inputDef is not null)
            sb.Append(inputDef.Replace("\r", "").TrimEnd('\n')).Append('\n');
        return sb.ToString();
    }

    /// A saved binding with the game's keyboard rule for its key.
    public static InputBinding WithShellRule(string command, string device, string key) =>
        new(device, key, Excludes(command, device, key) ? ShellExclusions : []);

    /// A file saved before the shell rules existed carries none at all; one that
    /// does is left as the user shaped it.
    public static bool NeedsMigration(string text) =>
        text.TrimStart().StartsWith(Header, StringComparison.Ordinal)
        && !text.Replace("\r", "").Split('\n').Any(l => l.TrimStart().StartsWith('-'));

    public static Dictionary<string, InputBinding> Migrate(
        Dictionary<string, InputBinding> map, string? inputDef = null)
    {
        var defined = inputDef is null
            ? []
            : Parse(inputDef).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var migrated = new Dictionary<string, InputBinding>(StringComparer.OrdinalIgnoreCase);
        foreach (var (command, b) in map)
            migrated[command] = defined.Contains(command) ? b : WithShellRule(command, b.Device, b.Key);
        return migrated;
    }

    /// Parses a binding map. Commands without a `+` line are dropped; the first
    /// binding of a command wins.
    public static Dictionary<string, InputBinding> Parse(string text)
    {
        var map = new Dictionary<string, InputBinding>(StringComparer.OrdinalIgnoreCase);
        string? command = null;
        string[]? primary = null;
        var exclude = new List<string>();

        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // Outside a block, only a `name {` line opens one; anything else, including a stray
            // '}', is skipped.
            if (command is null)
            {
                if (tok.Length >= 2 && tok[1] == "{")     // `name {`
                {
                    command = tok[0];
                    primary = null;
                    exclude.Clear();
                }
                continue;
            }

            if (tok[0] == "}")
            {
                // A block with no '+' line is dropped. A repeated command keeps its first block,
                // so later ones cannot override it.
                if (primary is not null && !map.ContainsKey(command))
                    map[command] = new InputBinding(primary[0], primary[1], [.. exclude]);
                command = null;
            }
            else if (tok[0] == "+" && tok.Length >= 3)
            {
                // Only the first '+' line of a block counts; later ones are ignored.
                primary ??= [tok[1], tok[2]];
            }
            else if (tok[0] == "-" && tok.Length >= 3)
            {
                // The exclusion keeps the third token, the key, and drops the device.
                exclude.Add(tok[2]);
            }
        }
        return map;
    }

    /// <summary>Parses a binding map keeping device and command order and multiplicity.</summary>
    public static List<InputBlock> ParseBlocks(string text)
    {
        List<InputBlock> blocks = [];
        string? command = null;
        var terms = new List<InputTerm>();

        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (command is null)
            {
                var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length >= 2 && tok[1] == "{")
                {
                    command = tok[0];
                    terms.Clear();
                }
                else if (tok.Length == 1 && tok[0].EndsWith('{') && tok[0].Length > 1)
                {
                    command = tok[0][..^1];
                    terms.Clear();
                }
                continue;
            }
            // Unlike Parse, this keeps every block, repeats included, along with every term and
            // its sign. Blocks with no terms are dropped.
            if (line[0] == '}')
            {
                if (terms.Count > 0) blocks.Add(new InputBlock(command, [.. terms]));
                command = null;
            }
            else if (line[0] is '+' or '-')
            {
                // The sign may touch the device, as in "+keyboard", because the split starts after
                // the first character.
                var tok = line[1..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length >= 2) terms.Add(new InputTerm(line[0] == '+', tok[0], tok[1]));
            }
        }
        return blocks;
    }
}
