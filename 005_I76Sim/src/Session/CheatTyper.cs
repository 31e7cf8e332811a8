namespace I76.Sim.Session;

using I76.Sim.Vehicles;

/// <summary>
/// The game's cheat words. Typed keys go into a small rolling buffer; <see cref="Push"/>
/// shifts it on every typed character key, and a cheat is recognised when the buffer ends
/// with one of <see cref="Words"/>.
/// </summary>
public sealed class CheatTyper
{
    /// <summary>The cheat words and the cheat each one switches on.</summary>
    public static readonly (string Word, Cheat Cheat)[] Words =
    [
        ("wiggleburger", Cheat.WiggleBurger),
        ("freelance", Cheat.Freelance),
        ("getdown", Cheat.GetDown),
        ("flflat", Cheat.FlatFrontLeft),
        ("frflat", Cheat.FlatFrontRight),
        ("blflat", Cheat.FlatBackLeft),
        ("brflat", Cheat.FlatBackRight),
        ("thirdnostril", Cheat.ThirdNostril),
    ];

    /// <summary>Feed one code. It says which cheat, if any, this completes.</summary>
    public Cheat Push(int code)
    {
        // Only codes whose high byte is 0x3 count as typed character keys; anything else leaves
        // the buffer untouched, so a non-character key between letters does not break a word.
        if ((code & 0xff00) != 0x300) return Cheat.None;

        // Shift everything one place left so the newest character always sits in the last slot;
        // the oldest drops off the front.
        System.Array.Copy(_buf, 1, _buf, 0, _buf.Length - 1);
        _buf[^1] = (byte)code;

        // The first word in table order whose letters end the buffer wins.
        foreach ((string word, Cheat cheat) in Words)
            if (EndsWith(word)) return cheat;

        return Cheat.None;
    }

    /// <summary>What a cheat does to the car, as a car command.</summary>
    public static CarCommands Command(Cheat c) => c switch
    {
        Cheat.GetDown => CarCommands.CheatGetDown,
        Cheat.FlatFrontRight => CarCommands.CheatFlatFR,
        Cheat.FlatFrontLeft => CarCommands.CheatFlatFL,
        Cheat.FlatBackRight => CarCommands.CheatFlatRR,
        Cheat.FlatBackLeft => CarCommands.CheatFlatRL,
        _ => CarCommands.None,
    };

    /// <summary>The tyre cheats and the row each one acts on.</summary>
    public static readonly (CarCommands Command, int Row)[] Tyres =
    [
        (CarCommands.CheatFlatFL, 1),
        (CarCommands.CheatFlatFR, 0),
        (CarCommands.CheatFlatRL, 5),
        (CarCommands.CheatFlatRR, 4),
    ];

    /// <summary>
    /// Fifteen slots hold the longest word, twelve letters, with room to spare; a word longer than
    /// the buffer would index below zero.
    /// </summary>
    private readonly byte[] _buf = new byte[15];

    private bool EndsWith(string word)
    {
        for (int k = 0; k < word.Length; k++)
        {
            // Compares from the last letter backwards, so only the tail of the buffer matters, not
            // what was typed before the word.
            if (_buf[_buf.Length - 1 - k] != word[word.Length - 1 - k]) return false;
        }

        return true;
    }
}
