using static System.StringComparer;

namespace I76.Formats.Input;

/// <summary>
/// The current input bindings as an ordered set of blocks, keyed by command.
/// </summary>
public sealed class BindingTable
{
    readonly List<string> _order = [];
    readonly Dictionary<string, List<InputBlock>> _by = new(OrdinalIgnoreCase);

    public static BindingTable Parse(string text) => FromBlocks(InputMapFile.ParseBlocks(text));

    public static BindingTable FromBlocks(IEnumerable<InputBlock> blocks)
    {
        var t = new BindingTable();
        foreach (var b in blocks) t.Add(b);
        return t;
    }

    public BindingTable Clone() => FromBlocks(Blocks);

    void Add(InputBlock b)
    {
        if (!_by.TryGetValue(b.Command, out var list))
        {
            _by[b.Command] = list = [];
            _order.Add(b.Command);
        }
        list.Add(b);
    }

    // Commands in the order they were first added.
    public IEnumerable<InputBlock> Blocks => _order.SelectMany(c => _by[c]);

    public IReadOnlyList<InputBlock> Of(string command) =>
        _by.TryGetValue(command, out var l) ? l : [];

    void Set(string command, params InputBlock[] blocks)
    {
        // The list is cleared in place, not removed, so the command keeps its slot in _order and
        // returns to the same position when rebound. A cleared command still appears in _order
        // with no blocks.
        if (_by.TryGetValue(command, out var old)) old.Clear();
        foreach (var b in blocks) Add(b);
    }

    /// <summary>Remove a command's bindings entirely (reads back as "-----").</summary>
    public void Clear(string command) => Set(command);

    /// <summary>What should a list say next to the command: its last binding, its first term.</summary>
    public InputTerm? Shown(string command) => Of(command).LastOrDefault()?.Terms.FirstOrDefault();

    public static bool IsAxis(InputTerm t) =>
        JoystickBank.DeviceOf(t.Device) >= 0 && IsAnalogName(t.Channel);

    static bool IsAnalogName(string c) =>
        VirtualStick.AnalogNames.Any(n => n.Equals(c, StringComparison.OrdinalIgnoreCase)) ||
        c.Equals("HeadRoll", StringComparison.OrdinalIgnoreCase);

    public InputTerm? AxisOf(string axisCommand)
    {
        var t = Shown(axisCommand);
        return t != null && IsAxis(t) ? t : null;
    }

    /// <summary>The keyboard bindings alone.</summary>
    public BindingTable KeysOnly() => FromBlocks(Blocks.Where(b => !IsPad(b)));

    // -- What a table says ------------------------------------------------

    public const string None = "-----";

    /// <summary>What a list shows for a command: a throttle or steer half driven by a pad axis
    /// shows the axis and its half; anything else the channel it shows, or "-----".</summary>
    public string Text(string command)
    {
        var (stick, half) = command.ToLowerInvariant() switch
        {
            "throttle_up" => ("throttle", false), "throttle_down" => ("throttle", true),
            "steer_left" => ("steer", false), "steer_right" => ("steer", true),
            _ => (null, false)
        };
        if (stick != null && AxisOf(stick) is { } axis)
        {
            var halfName = axis.Channel.ToLowerInvariant() switch
            {
                "down/up" when !half => "Up",
                "left/right" when !half => "Left",
                "down/up" => "Down", "left/right" => "Right",
                _ => axis.Channel
            };
            return $"{axis.Device} {halfName}";
        }
        return Shown(command)?.Channel ?? None;
    }

    static bool Same(InputTerm a, InputTerm b) =>
        a.Device.Equals(b.Device, StringComparison.OrdinalIgnoreCase) &&
        Norm(a).Equals(Norm(b), StringComparison.OrdinalIgnoreCase);

    // The form a term is matched in: a pad button is its virtual stick id ("#<id>"),
    // a pad axis "axis<number>", anything else its channel as written.
    static string Norm(InputTerm t)
    {
        // Pad buttons are matched by virtual stick id, so two channel spellings for the same
        // button count as one input. Axis names skip this and fall through to the axis number.
        if (JoystickBank.DeviceOf(t.Device) >= 0 && !IsAnalogName(t.Channel))
        {
            var d = VirtualStick.DiscreteId(t.Channel);
            if (d >= 0) return "#" + d;
        }
        if (JoystickBank.DeviceOf(t.Device) >= 0)
        {
            var n = GenericStick.AxisNumber(t.Channel);
            if (n > 0) return "axis" + n;
        }
        // Keyboard terms and anything unrecognised compare by raw channel, case-insensitive
        // through Same.
        return t.Channel;
    }

    /// <summary>A block of binds, wearing the shell hold the shipped file puts on some of them.</summary>
    public static InputBlock NewBlock(string command, string device, string channel)
    {
        // The bound input is always the first term. Most matching elsewhere reads only Terms[0].
        var terms = new List<InputTerm> { new(true, device, channel) };
        if (InputMapFile.Excludes(command, device, channel))
            foreach (var k in InputMapFile.ShellExclusions) terms.Add(new(false, "Keyboard", k));
        return new(command, terms.ToArray());
    }

    // -- The part of a pad that can be one command's ---------------------

    /// <summary>
    /// Whether a command other than <paramref name="except"/> binds this pad button.
    /// </summary>
    public bool PadButtonBound(int padButton, string? except = null)
    {
        // Read as a standard pad with only this button held, so a D-pad button maps to its hat id.
        var id = VirtualStick.DiscreteIdOfPadButton(padButton, new PadRaw(0, 0, 0, 0, 0, 0, 1UL << padButton));
        if (id < 0) return false;
        return Blocks.Any(b => !b.Command.Equals(except, StringComparison.OrdinalIgnoreCase) &&
            b.Terms.Any(t => JoystickBank.DeviceOf(t.Device) >= 0 &&
                VirtualStick.DiscreteId(t.Channel) == id));
    }

    public static bool IsPad(InputBlock b) =>
        b.Terms.Length > 0 && JoystickBank.DeviceOf(b.Terms[0].Device) >= 0;

    public InputTerm? ShownOn(string command, bool pad) =>
        Of(command).LastOrDefault(b => IsPad(b) == pad)?.Terms.FirstOrDefault();

    /// <summary>A command's keyboard bindings, as a list can say them; a setting no key
    /// reaches gets none rather than a made-up pair.</summary>
    public string KeyText(string command)
    {
        var keys = Of(command).Where(b => !IsPad(b) && b.Terms.Length > 0)
            .Select(b => b.Terms[0].Channel).Distinct().Reverse().Take(2).ToArray();
        return keys.Length > 0 ? string.Join(" / ", keys) : None;
    }

    // -- Changes ------------------------------------------------------------

    /// <summary>Radar camera toggle off W onto F, start engine off S onto I, then W, S, A and D
    /// drive where they are free.</summary>
    public BindingTable WithWasd()
    {
        var t = Clone();
        foreach (var (cmd, from, to) in new[]
            { ("RADAR_CAMERA_TOGGLE", "W", "F"), ("start_engine", "S", "I") })
        {
            t.Set(cmd, t.Of(cmd).Select(b => !IsPad(b) && b.Terms.Length > 0 &&
                    b.Terms[0].Channel.Equals(from, StringComparison.OrdinalIgnoreCase)
                ? NewBlock(cmd, b.Terms[0].Device, to) : b).ToArray());
        }
        // Forward/back, steer left/right: a key that is already bound somewhere is left as it is.
        foreach (var (cmd, key) in new[]
            { ("throttle_up", "W"), ("throttle_down", "S"), ("steer_left", "A"), ("steer_right", "D") })
        {
            var want = new InputTerm(true, "keyboard", key);
            // The check runs across every command's keyboard first terms, including the two moved
            // above, which is why the radar and engine moves run before this loop.
            if (!t.Blocks.Any(b => !IsPad(b) && b.Terms.Length > 0 && Same(b.Terms[0], want)))
                t.Set(cmd, [.. t.Of(cmd), NewBlock(cmd, "keyboard", key)]);
        }
        return t;
    }

    public BindingTable WithReverseOffTab(out bool changed)
    {
        var t = Clone();
        var changedNow = false;
        var want = new InputTerm(true, "keyboard", ReverseKey);
        // Only another command's first term on the keyboard makes X taken. reverse_direction
        // already holding X does not block the move.
        var taken = t.Blocks.Any(b => !b.Command.Equals("reverse_direction", StringComparison.OrdinalIgnoreCase) &&
            !IsPad(b) && b.Terms.Length > 0 && Same(b.Terms[0], want));
        var kept = new List<InputBlock>();
        foreach (var b in t.Of("reverse_direction"))
        {
            if (!IsPad(b) && b.Terms.Length > 0 && b.Terms[0].Channel.Equals(ScoresKey, StringComparison.OrdinalIgnoreCase)
                && b.Terms[0].Plus)
            {
                changedNow = true;
                // When X is taken, the Tab binding is dropped rather than kept. Either way the
                // result counts as changed.
                if (!taken)    // X is free: the binding moves onto it; otherwise it goes
                    kept.Add(b with { Terms = b.Terms.Select((x, i) => i == 0 ? x with { Channel = ReverseKey } : x).ToArray() });
            }
            else kept.Add(b);
        }
        // The command is rewritten only when a Tab binding was found, so an untouched table keeps
        // its block instances.
        if (changedNow) t.Set("reverse_direction", [.. kept]);
        changed = changedNow;
        return t;
    }

    public const string ReverseKey = "X";
    public const string Scores = "show_player_scores";
    public const string ScoresKey = "Tab";

    /// <summary>The game's own keyboard stock: show_player_scores is Quote and nothing else.</summary>
    static bool StockScores(InputBlock b) =>
        b.Terms is [{ Plus: true, Device: var dev, Channel: var key }]
            && dev.Equals("keyboard", StringComparison.OrdinalIgnoreCase)
            && key.Equals("Quote", StringComparison.OrdinalIgnoreCase);

    public bool KeyTaken(string channel, string? except = null)
    {
        var want = new InputTerm(true, "keyboard", channel);
        return Blocks.Any(b => !b.Command.Equals(except, StringComparison.OrdinalIgnoreCase) &&
            !IsPad(b) && b.Terms.Length > 0 && Same(b.Terms[0], want));
    }

    public bool ScoresOnFallback =>
        !Of(Scores).Any(b => !IsPad(b)) && !KeyTaken(ScoresKey, Scores);

    public BindingTable WithScoreboardOnTab()
    {
        var t = Clone();
        // All is true on an empty list, so a command with no bindings counts as stock. Clearing it
        // then changes nothing.
        bool Stock(string cmd, string key) => t.Of(cmd).All(b =>
            b.Terms.Length == 1 && !IsPad(b) && b.Terms[0].Channel.Equals(key, StringComparison.OrdinalIgnoreCase));

        // The stock Quote block is removed first so that ScoresOnFallback sees no keyboard binding
        // and adds Tab, provided Tab is not taken by another command.
        if (t.Of(Scores).Any(StockScores))
            t.Set(Scores, [.. t.Of(Scores).Where(b => !StockScores(b))]);
        if (t.ScoresOnFallback) t.Set(Scores, [.. t.Of(Scores), NewBlock(Scores, "keyboard", ScoresKey)]);
        if (Stock("show_team_scores", "SemiColon")) t.Clear("show_team_scores");
        return t;
    }

    // -- What pressing a key or a button amounts to -----------------------

    /// <summary>Bind one input to a command, in place of the command's bindings on the same
    /// side (keyboard or pad). Any other command holding the input loses it.</summary>
    public void Assign(string command, string device, string channel)
    {
        // Other commands holding this input let go of it first.
        var want = new InputTerm(true, device, channel);
        var pad = JoystickBank.DeviceOf(device) >= 0;
        foreach (var c in _order.ToList())
        {
            if (c.Equals(command, StringComparison.OrdinalIgnoreCase)) continue;
            // A block with no terms can't be matched, so it always stays. Only the first term is
            // compared, so an input appearing only as a later shell-hold term is not released.
            var kept = _by[c].Where(b => b.Terms.Length == 0 || !Same(b.Terms[0], want)).ToArray();
            if (kept.Length != _by[c].Count) Set(c, kept);
        }

        // A pad input on a throttle or steer half takes the place of a pad axis
        // driving that control.
        var stick = command.ToLowerInvariant() switch
        {
            "throttle_up" or "throttle_down" => "throttle",
            "steer_left" or "steer_right" => "steer",
            _ => null
        };
        // The whole axis command is cleared, so a pad button on throttle_up also unbinds the axis
        // from throttle_down's view, because both halves read the same "throttle" axis.
        if (pad && stick != null && AxisOf(stick) != null) Clear(stick);

        // Blocks on the other side are kept and the new one goes last, so Shown and ShownOn report
        // the new input.
        Set(command, [.. Of(command).Where(b => !IsPad(b) == pad), NewBlock(command, device, channel)]);
    }

    /// <summary>Take a command's bindings off one side only: its keyboard keys, or its pad
    /// bindings. The other side stays.</summary>
    public void ClearOn(string command, bool pad) =>
        Set(command, [.. Of(command).Where(b => !IsPad(b) == pad)]);

    /// <summary>Take one pad input off every command that binds it.</summary>
    public void ClearInput(string channel)
    {
        var want = Norm(new InputTerm(true, "joystick1", channel));
        foreach (var c in _order.ToList())
            if (_by[c].Any(b => IsPad(b) && Norm(b.Terms[0]).Equals(want, StringComparison.OrdinalIgnoreCase)))
                Set(c, _by[c].Where(b => !IsPad(b) || !Norm(b.Terms[0]).Equals(want, StringComparison.OrdinalIgnoreCase)).ToArray());
    }

    /// <summary>Give every command its defaults on one side only: its keyboard keys, or its pad
    /// bindings. The other side stays.</summary>
    public void ResetSide(BindingTable defaults, bool pad)
    {
        // This is the union of both tables' commands, so a command known only to the defaults is
        // added at the end of _order. Distinct ignores case to match the dictionary.
        foreach (var c in _order.Concat(defaults._order).Distinct(OrdinalIgnoreCase).ToList())
        {
            // This keeps the side not being reset. Reversing the test would wipe the other side
            // instead.
            var bound = Of(c).Where(b => !(IsPad(b) == pad));
            var from = defaults.Of(c).Where(b => IsPad(b) == pad);
            var next = bound.Concat(from).ToArray();
            Set(c, next);
        }
    }

    /// <summary>Bind a pad axis to an axis control in place of its pad bindings:
    /// track_pitch_delta takes it with a plus sign, every other control with a minus.</summary>
    public void AssignAxis(string axisCommand, string device, string channel)
    {
        // The sign is fixed by the row, so a fresh assignment is never inverted. IsInverted relies
        // on this same rule.
        var want = new InputTerm(axisCommand.Equals("track_pitch_delta", StringComparison.OrdinalIgnoreCase),
            device, channel);
        // The axis leaves every other axis control first.
        foreach (var c in AxisControls.Rows)
            if (!c.Equals(axisCommand, StringComparison.OrdinalIgnoreCase))
                Set(c, Of(c).Where(b => !IsPad(b) || b.Terms.Length == 0 || !Same(b.Terms[0], want)).ToArray());
        // The new axis block replaces every pad block of the control, so any pad buttons on it go
        // too.
        Set(axisCommand, [.. Of(axisCommand).Where(b => !IsPad(b)), new InputBlock(axisCommand, [want])]);
    }

    /// <summary>Which axis control a pad axis drives, if any.</summary>
    public string? RowOfAxis(int axisNumber) =>
        AxisControls.Rows.FirstOrDefault(r => AxisOf(r) is { } a && GenericStick.AxisNumber(a.Channel) == axisNumber);

    /// <summary>Whether a control's axis runs against its normal sign: track_pitch_delta normally
    /// takes a plus sign, every other control a minus.</summary>
    public static bool IsInverted(string row, InputTerm t) => t.Plus != row.Equals("track_pitch_delta", StringComparison.OrdinalIgnoreCase);

    public bool InvertAxis(int axisNumber)
    {
        if (RowOfAxis(axisNumber) is not { } row || AxisOf(row) is not { } t) return false;
        // The axis is rebuilt as a single-term block with the sign flipped. Any other pad blocks
        // on the row are dropped.
        Set(row, [.. Of(row).Where(b => !IsPad(b)), new InputBlock(row, [t with { Plus = !t.Plus }])]);
        return true;
    }

    /// <summary>Whether both tables bind the same pad side, order aside.</summary>
    public bool PadSideIs(BindingTable other)
    {
        // Lowercased and sorted lines make the comparison ignore case and order. Duplicate blocks
        // still count, because Order keeps them.
        static IEnumerable<string> Lines(BindingTable t) => t.Blocks.Where(IsPad)
            .Select(b => $"{b.Command.ToLowerInvariant()}:{string.Join(",",
                b.Terms.Select(x => (x.Plus ? "+" : "-") + x.Device.ToLowerInvariant() + " " + x.Channel.ToLowerInvariant()))}")
            .Order();
        return Lines(this).SequenceEqual(Lines(other));
    }

    /// <summary>
    /// When the table binds nothing on the pad, give it the default pad side once;
    /// after that the table rules, and a command taken to none stays none.
    /// </summary>
    public bool AddPadSideIfNone(BindingTable defaults) => AddPadSideIfNone(() => defaults);

    public bool AddPadSideIfNone(Func<BindingTable> defaults)
    {
        // Any pad block at all makes this a no-op, so a user who cleared only some pad commands
        // keeps that choice.
        if (Blocks.Any(IsPad)) return false;
        ResetSide(defaults(), pad: true);
        return true;
    }

    /// <summary>
    /// Copy each first command's bindings onto its twins, in place of theirs.
    /// </summary>
    public BindingTable WithTwins(IEnumerable<(string First, string[] Twins)> twins)
    {
        var t = Clone();
        foreach (var (first, twins2) in twins)
            for (var i = 0; i < twins2.Length; i++)
            {
                var a = twins2[i];
                // Each twin gets the first's blocks as they stand at this point, so a twin listed
                // as a later first copies already-copied bindings.
                t.Set(a, t.Of(first).Select(b => b with { Command = a }).ToArray());
            }
        return t;
    }

    // -- The file itself --------------------------------------------------
    // First term indented three spaces, continuations tabbed, '}' at col 0,
    // LF line ends.

    /// <summary>
    /// The table as a mapping file. Commands the priority page holds are left to it,
    /// bar a show_player_scores that is not the stock one; the priority page follows
    /// untouched.
    /// </summary>
    public string ToText(string? inputDef = null)
    {
        // Ours only: a command the priority page already wrote is theirs to keep.
        var inDef = inputDef == null ? [] : InputMapFile.ParseBlocks(inputDef).Select(b => b.Command).ToHashSet(OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder("# Interstate '76 Input mapping file").Append("\n\n");
        foreach (var b in Blocks)
            if (!inDef.Contains(b.Command) || (b.Command.Equals(Scores, StringComparison.OrdinalIgnoreCase) && !StockScores(b)))
            {
                sb.Append(b.Command).Append(" {\n");
                for (var i = 0; i < b.Terms.Length; i++)
                {
                    var t = b.Terms[i];
                    // PadRight(10) lines device names up in the column the file expects. Longer
                    // names are not cut.
                    if (i == 0) sb.Append("   ").Append(t.Plus ? '+' : '-').Append(' ').Append(t.Device.PadRight(10)).Append(' ').Append(t.Channel).Append('\n');
                    else sb.Append('\t').Append(t.Plus ? '+' : '-').Append(' ').Append(t.Device).Append('\t').Append(t.Channel).Append('\n');
                }
                sb.Append("}\n");
            }
        // CR is stripped and trailing newlines are collapsed to one, so the output keeps LF-only
        // endings.
        if (inputDef != null) sb.Append(inputDef.Replace("\r", "").TrimEnd('\n')).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Single-term blocks that the priority page doesn't hold and that a shell exclusion
    /// applies to are written anew with it.
    /// </summary>
    public BindingTable Migrate(string? inputDef = null)
    {
        var inDef = inputDef == null ? [] : InputMapFile.ParseBlocks(inputDef).Select(b => b.Command).ToHashSet(OrdinalIgnoreCase);
        return FromBlocks(Blocks.Select(b =>
            inDef.Contains(b.Command) ||
            b.Terms is not [{ Plus: true } t] || !InputMapFile.Excludes(b.Command, t.Device, t.Channel)
                ? b : NewBlock(b.Command, t.Device, t.Channel) with { Command = b.Command }));
    }
}
