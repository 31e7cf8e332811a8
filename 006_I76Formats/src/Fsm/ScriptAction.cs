namespace I76.Formats.Fsm;

/// <summary>
/// A readable value: a plain number, or a reference to a named, numbered item. The number
/// is what the script actually holds, so an unknown reference reads back as that number.
/// </summary>
public readonly record struct ScriptValue(int Number, RefKind? Kind = null, string? Key = null)
{
    /// <summary>
    /// The number stays 0 until the reference is resolved; only Kind and Key carry meaning here.
    /// </summary>
    public static ScriptValue Ref(RefKind k, string key) => new(0, k, key);

    /// <summary>Whether it names an item rather than holding a plain number.</summary>
    public bool IsRef => Kind is not null;

    /// <summary>
    /// Numbers print with the invariant culture so the readable text is the same on every machine
    /// locale.
    /// </summary>
    public override string ToString() => Kind is { } k
        ? RefPrefix(k) + "." + Key : Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any kind other than Actor or Path prints as "sound".
    /// </summary>
    public static string RefPrefix(RefKind k) => k switch
    {
        RefKind.Actor => "actor", RefKind.Path => "path", _ => "sound",
    };
}

/// <summary>An operand of a <see cref="ScriptAction"/>; how the value lives is decided by the schema.</summary>
public abstract record ScriptOperand
{
    /// <summary>A writable register, by name.</summary>
    public sealed record Name(string Id) : ScriptOperand;

    /// <summary>Indirect through a writable register: the value held in it is an id.</summary>
    public sealed record Deref(string Id) : ScriptOperand;

    /// <summary>A number, or a reference to a named item (see <see cref="ScriptValue"/>).</summary>
    public sealed record Literal(ScriptValue Value) : ScriptOperand;
}

/// <summary>
/// One script verb: a command, or - when <see cref="Call"/> is set - a call to a named
/// routine, which reads exactly as a command does.
/// </summary>
/// <param name="Op">The verb, as the game names it.</param>
/// <param name="Args">Operands, in order; which ones come from the stack or jump is set by the schema.</param>
/// <param name="Call">Set for a call to a named routine rather than a command.</param>
public sealed record ScriptAction(string Op, IReadOnlyList<ScriptOperand> Args, string? Call = null)
{
    /// <summary>
    /// A call is marked only by Call being non-null; Op and Args read the same as for a command.
    /// </summary>
    public bool IsCall => Call is not null;
}
