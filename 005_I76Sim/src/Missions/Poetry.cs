namespace I76.Sim.Missions;

/// <summary>
/// CB banter on request: a request line, then a poem in the poet's voice and a
/// sign-off in the player's; or, in the Nitro adventure, one of the driver's
/// lines. Each list is dealt in an order shuffled from a seed and reshuffled once
/// used up, so a save keeps only the seed and the count dealt.
/// </summary>
public sealed class Poetry
{
    public const string RequestLine = "GDSGC40.WAV";

    static readonly string[] AllPoems =
        Enumerable.Range(1, 15).Select(i => $"POSTA{i:00}.WAV").ToArray();
    static readonly string[] AllSignOffs =
        Enumerable.Range(42, 5).Select(i => $"GDSGC{i}.WAV").ToArray();

    readonly string[] _poems = (string[])AllPoems.Clone();
    readonly string[] _signOffs = (string[])AllSignOffs.Clone();
    Random _rng;
    int _poem, _signOff;
    public object Poet { get; }
    readonly string[] _lines;
    readonly string[] _allLines;
    int _line;
    public bool Nitro { get; }
    int _seed, _dealt;

    public Poetry(object poet, int seed, int nitroDriver = 0, bool i76Sounds = false)
    {
        Poet = poet;
        Nitro = nitroDriver > 0;
        _allLines = DriverLines(nitroDriver, i76Sounds);
        _lines = (string[])_allLines.Clone();
        // Deal also sets _rng itself; the assignment here keeps the same generator.
        _rng = Deal(seed, 0);
    }

    /// <summary>
    /// The Nitro adventure's lines for a driver variant; a variant without lines
    /// gets none.
    /// </summary>
    public static string[] DriverLines(int variant, bool i76Sounds = false) => variant switch
    {
        1 when i76Sounds => I76.Formats.Audio.CompanionSounds.GrooveKillLines
            .Select(n => n.ToUpperInvariant() + ".WAV").ToArray(),
        2 => Lines("rltau"), 3 => Lines("rljad"),
        4 => Lines("rlske"), 5 => Lines("rlnat"), _ => [],
    };

    static string[] Lines(string stem) =>
        Enumerable.Range(1, 5).Select(i => $"{stem}{i:00}.WAV").ToArray();

    Random Deal(int seed, int dealt)
    {
        _seed = seed; _dealt = 0; _poem = _signOff = _line = 0;
        AllPoems.CopyTo(_poems, 0); AllSignOffs.CopyTo(_signOffs, 0);
        _allLines.CopyTo(_lines, 0); _rng = new(seed);
        // Only the lists in use are shuffled, so the random sequence depends on the Nitro setting.
        // A restore must use the same driver variant.
        if (Nitro) _rng.Shuffle(_lines); else { _rng.Shuffle(_poems); _rng.Shuffle(_signOffs); }
        // Replaying Next the saved number of times repeats every reshuffle, which gives back the
        // exact positions that were saved.
        for (; _dealt < dealt; Next()) { }
        return _rng;
    }
    void Next()
    {
        if (Nitro)
        {
            _dealt++;
            // When a list runs out it is reshuffled from the same generator, so the next round's
            // order also depends only on the seed.
            if (++_line == _lines.Length) { _line = 0; _rng.Shuffle(_lines); }
            return;
        }
        // Poems (15) and sign-offs (5) advance together but wrap separately, so their pairings
        // vary from one round to the next.
        _poem++; _signOff++; _dealt++;
        if (_poem == _poems.Length) { _poem = 0; _rng.Shuffle(_poems); }
        if (_signOff == _signOffs.Length) { _signOff = 0; _rng.Shuffle(_signOffs); }
    }

    public void Request(CbRadio cb, object player)
    {
        // Banter starts only on a quiet radio.
        if (!cb.Empty) return;
        if (Nitro)
        {
            if (_lines.Length == 0) return;
            var line = _lines[_line]; Next();
            cb.Say(line, player, 5);
            return;
        }
        cb.Say(RequestLine, player, 5);
        // If the request line did not stay on the radio, no poem follows and nothing is dealt.
        if (cb.Empty) return;
        cb.Say(_poems[_poem], Poet, 6);
        cb.Say(_signOffs[_signOff], player, 6);
        Next();
    }

    internal static void AuditFields(I76.Sim.Save.SaveAudit a) => a.For<Poetry>()
        .Saved(nameof(_seed), nameof(_dealt))
        .Derived("dealt again from the seed and the count (Deal)",
            nameof(_rng), nameof(_poems), nameof(_signOffs), nameof(_poem), nameof(_signOff), nameof(_lines), nameof(_line))
        .Structural("the script's actor labelled taurus", nameof(Poet))
        .Structural("the mission's driver variant (Nitro or not), fixed at the build",
            nameof(Nitro), nameof(_allLines));

    internal void Save(I76.Sim.Save.SaveWriter w) { w.Int(_seed); w.Int(_dealt); }
    /// <summary>
    /// A restore reshuffles from the seed and skips ahead by the saved count.
    /// </summary>
    internal void Restore(int seed, int dealt) => Deal(seed, dealt);
}
