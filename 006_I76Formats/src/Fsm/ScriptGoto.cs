namespace I76.Formats.Fsm;

/// <summary>
/// Control-flow target in a rule's tail. <see cref="Step"/> names the target step
/// when <see cref="Kind"/> is <see cref="GotoKind.Step"/>.
/// </summary>
public readonly record struct ScriptGoto(GotoKind Kind, string? Step = null) {
    public static readonly ScriptGoto Default = new(GotoKind.Default);

    /// <summary>
    /// Default renders as an empty string, a step goto renders as the bare step name, and any other
    /// kind renders as its lowercased enum name.
    /// </summary>
    public override String ToString() => Kind switch {
        GotoKind.Default => "",
        GotoKind.Step => Step!,
        _ => Kind.ToString().ToLowerInvariant(),
    };
}
