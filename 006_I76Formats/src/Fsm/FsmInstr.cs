namespace I76.Formats.Fsm;

/// One directly executed bytecode item before source-level structuring.
public readonly record struct FsmInstr(
    int Op,
    int Arg) {
  /// <summary>
  /// Opcode 0 or out of range prints as "op" plus the number, e.g. "op99 5".
  /// </summary>
  public override string ToString() =>
      $"{(Op > 0 && Op < FsmOp.Mnemonics.Length ? FsmOp.Mnemonics[Op] : "op" + Op)} {Arg}";
}
