namespace I76.Formats.Fsm;

/// <summary>Conditional branch: <c>when Cond then Actions goto Goto</c> (also used for guards in the preamble).</summary>
public sealed class ScriptRule {
    /// <summary>
    /// A rule with nothing set fires unconditionally, runs no actions and takes the default goto.
    /// </summary>
    public ScriptCond When { get; set; } = ScriptCond.True;
    public List<ScriptAction> Then { get; set; } = [];
    public ScriptGoto Goto { get; set; } = ScriptGoto.Default;

    /// <summary>
    /// Optional nested steps; null means the rule has none.
    /// </summary>
    public List<ScriptNode>? Steps { get; set; }
}
