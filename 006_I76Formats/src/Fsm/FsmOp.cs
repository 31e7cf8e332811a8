/*
 * Opcodes are plain integer constants, and their display names sit in a table indexed by opcode.
 * Branches relies on Jump, BranchIfFalse, Yield and Call having consecutive values 8 to 11.
 */
namespace I76.Formats.Fsm;

/// Bytecode opcodes and their mnemonics.
public static class FsmOp {
  public const int PushImm = 1;
  public const int PushLocalAddr = 2;
  public const int PushLocal = 3;
  public const int ArgLocalAddr = 4;
  public const int ArgLocal = 5;
  public const int Alloc = 6;
  public const int Free = 7;
  public const int Jump = 8;
  public const int BranchIfFalse = 9;
  public const int Yield = 10;
  public const int Call = 11;
  public const int Return = 12;
  public const int Exec = 13;
  public const int Not = 14;

  /// True for the ops whose argument is a code target.
  public static bool Branches(int op) => op is >= Jump and <= Call;

  /// <summary>
  /// Entries must stay in opcode order; slot 0 is blank because no opcode is 0.
  /// </summary>
  public static readonly string[] Mnemonics = [
    "",
    "pushImm",
    "pushLocalAddr",
    "pushLocal",
    "argLocalAddr",
    "argLocal",
    "allocLocals",
    "freeLocals",
    "jump",
    "branchIfFalse",
    "yieldJump",
    "call",
    "return",
    "exec",
    "not",
  ];
}
