/// Portable model of a state-machine routine, reconstructed from its
/// instruction stream.
///
/// Execution starts at state 0.  A state holds DURING statements and
/// guarded rules; a rule whose test holds runs its statements and its
/// exit transfers control to another state or returns from the routine.
using System.Collections.Generic;
using System.Linq;

namespace I76.Formats.Fsm;

/// A resolved argument: a routine parameter, a local, an immediate
/// value, or a local's known value.
public readonly record struct FsmArg(FsmArgKind Kind, int Value) {
  public static FsmArg Param(int n) => new(FsmArgKind.Param, n);

  public static FsmArg Local(int n) => new(FsmArgKind.Local, n);

  public static FsmArg Imm(int v) => new(FsmArgKind.Imm, v);

  /// A local's compile-time-known value.
  public static FsmArg LocalValue(int n) => new(FsmArgKind.LocalValue, n);
}

/// One source op: its prototype (<c>Proto</c>), its arguments, and a
/// call target (-1 = not a call).
public sealed record FsmStmt(
    int Proto,
    IReadOnlyList<FsmArg> Args,
    int CallTarget = -1) {
  /// <summary>
  /// Any negative target counts as no call, not just -1.
  /// </summary>
  public bool IsCall => CallTarget >= 0;

  /// Structural equality: same prototype, same call target and the
  /// same arguments in order.
  public bool Equivalent(FsmStmt o) =>
      Proto == o.Proto && CallTarget == o.CallTarget &&
      Args.SequenceEqual(o.Args);
}

/// A rule's test: terms combined with NOT, &amp;&amp; and ||.
public abstract record FsmExpr {
  /// Structural equality: the same tree shape with equivalent terms.
  public static bool Same(FsmExpr a, FsmExpr b) => (a, b) switch {
    (Term ta, Term tb) => ta.Op.Equivalent(tb.Op),
    (Not na, Not nb) => Same(na.E, nb.E),
    (And aa, And ab) => Same(aa.L, ab.L) && Same(aa.R, ab.R),
    (Or oa, Or ob) => Same(oa.L, ob.L) && Same(oa.R, ob.R),
    _ => false,
  };

  /// A leaf: one statement.
  public sealed record Term(FsmStmt Op) : FsmExpr;

  /// <summary>
  /// Negates one subexpression; Same compares only its operand.
  /// </summary>
  public sealed record Not(FsmExpr E) : FsmExpr;

  /// <summary>
  /// Same matches operands positionally, so a &amp;&amp; b and b &amp;&amp; a compare unequal.
  /// </summary>
  public sealed record And(FsmExpr L, FsmExpr R) : FsmExpr;

  /// <summary>
  /// Like And, operand order matters to Same.
  /// </summary>
  public sealed record Or(FsmExpr L, FsmExpr R) : FsmExpr;

  /// Every term in the expression, left to right.
  public IEnumerable<FsmStmt> Terms() => this switch {
    Term t => [t.Op],
    Not n => n.E.Terms(),
    And a => a.L.Terms().Concat(a.R.Terms()),
    Or o => o.L.Terms().Concat(o.R.Terms()),
    _ => [],
  };
}

/// A rule's exit: a jump to a state, or a return with a value.
public readonly record struct FsmExit(bool IsReturn, int Value) {
  public static FsmExit To(int state) => new(false, state);

  public static FsmExit Return(int n) => new(true, n);
}

/// One guarded rule: its statements run when the test holds, then
/// the exit transfers control.
public sealed class FsmRule {
  /// <summary>
  /// Required: every rule must carry a test, even one that always holds.
  /// </summary>
  public required FsmExpr Cond {
    get; init;
  }

  /// <summary>
  /// Statements run in list order; Same compares them pairwise, so order matters.
  /// </summary>
  public List<FsmStmt> Body {
    get; init;
  } = new();

  /// <summary>
  /// Settable after construction so the exit can be filled in once the target is known.
  /// </summary>
  public FsmExit Exit {
    get; set;
  }

  /// Same test, same statements, same exit.
  public bool Same(FsmRule o) =>
      FsmExpr.Same(Cond, o.Cond) &&
      Body.Count == o.Body.Count &&
      Body.Zip(o.Body).All(p => p.First.Equivalent(p.Second)) &&
      Exit == o.Exit;
}

/// One state: its rules and its DURING statements.
public sealed class FsmState {
  /// <summary>
  /// Order kept as decoded; Same on rules says nothing about where a rule sits here.
  /// </summary>
  public List<FsmRule> Rules {
    get; init;
  } = new();

  /// Statements that run on every pass over the state.
  public List<FsmStmt> During {
    get; init;
  } = new();
}

/// A routine decompiled: its parameters, its locals, its raw
/// instructions and its state machine.
public sealed class FsmRoutine {
  /// The number of the routine's declared parameters.
  public int Fields {
    // A count, not a list; arguments refer to parameters by index below it.
    get; set;
  }

  /// Each local's known value; null: unknown.
  public List<int?> Locals {
    // Indexed by local number, so a LocalValue or Local argument must stay within Count.
    get; init;
  } = new();

  /// The raw instructions.
  public List<FsmInstr> Asm {
    // Not initialised, so it stays null unless set at construction.
    get; init;
  }

  /// Index 0 = the entry state.
  public List<FsmState> States {
    get; init;
  } = new();

  /// The routine's address; -1 = unknown.
  public int Pc {
    get; init;
  } = -1;
}
