namespace I76.Formats.Fsm;

/// <summary>
/// Boolean condition tree evaluated to select a <see cref="ScriptRule"/>.
/// <see cref="True"/> is sugar for <c>Test(new ScriptAction("true"))</c>.
/// </summary>
public abstract record ScriptCond {
    public sealed record Test(ScriptAction Op)     : ScriptCond;
    public sealed record Not(ScriptCond E)         : ScriptCond;
    public sealed record And(ScriptCond L, ScriptCond R) : ScriptCond;
    public sealed record Or(ScriptCond L, ScriptCond R)  : ScriptCond;

    // Synthetic default condition.
    public static readonly ScriptCond True = new Test(new ScriptAction("true", Array.Empty<ScriptOperand>()));

    /// <summary>
    /// Matches only an argument-free non-call op named "true" in any letter case, so a rule built
    /// with a differently cased literal still counts as the default condition.
    /// </summary>
    public bool IsTrue => this is Test { Op: { IsCall: false, Args: { Count: 0 } } a }
                          && a.Op.Equals("true", StringComparison.OrdinalIgnoreCase);
}
