namespace I76.Formats.Fsm;

/// <summary>What a builtin's argument slot holds, from its vocabulary signature letter.</summary>
public enum FsmSlot { Value, Actor, Path, Sound, Out, OutActor }

/// <summary>How a resolved routine argument is passed: a parameter, a local's address, an
/// immediate, or a local's known value.</summary>
public enum FsmArgKind { Param, Local, Imm, LocalValue }

/// <summary>What a script reference names: an actor, a path or a sound.</summary>
public enum RefKind { Actor, Path, Sound }

/// <summary>Where a rule goes after it runs; Default (no goto) falls through to the next step.</summary>
public enum GotoKind { Default, Stop, Restart, Next, Continue, Break, Step }

/// <summary>
/// A step's kind, as its YAML key names it: <c>do</c> (one rule that always fires),
/// <c>wait_until</c> (one conditional rule) or <c>wait</c> (any number of rules, which may
/// branch into steps of their own).
/// </summary>
public enum StepKind { Do, WaitUntil, Wait }
