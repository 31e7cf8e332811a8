namespace I76.Formats.Fsm;

using System.Globalization;
using I76.Formats.Mission;

/// <summary>
/// A disassembled line of the script: its index, byte offset, opcode,
/// mnemonic and operand as text, branch targets shown as <c>@n</c>.
/// </summary>
public readonly record struct FsmInstruction(
    int Index,
    int Offset,
    uint Op,
    string Mnemonic,
    string Operand);

public static class FsmDisassembler
{
    public const int Instr = 8;

    /// <summary>
    /// The program is the longest run of eight byte units, searched from
    /// <paramref name="start"/>, whose opcode falls in 1..14.
    /// </summary>
    public static (int Offset, int Count) FindProgram(byte[] b, int start)
    {
        // Counts consecutive 8-byte units from off whose first word is an opcode from 1 to 14. It
        // stops at the first other value or at the end of the buffer.
        int Run(int off)
        {
            int n = 0;
            for (; off + Instr <= b.Length; off += Instr)
            {
                var op = Bin.U32(b, off);
                if (op is < 1 or > 14)
                {
                    break;
                }

                n++;
            }

            return n;
        }

        (int Offset, int Count) best = (start, 0);
        int at = start;
        // The loop stops once fewer than 9 bytes remain. A unit that ends exactly at the buffer's
        // end is counted only as part of a run that starts earlier.
        while (at < b.Length - Instr)
        {
            var n = Run(at);
            if (n > best.Count)
            {
                best = (at, n);
            }

            // After a run, the scan skips past it, because any later start inside it gives a
            // shorter run. Where there is no run it steps 4 bytes to try the other word alignment.
            at += n == 0 ? 4 : n * Instr;
        }

        return (best.Offset, best.Count);
    }

    /// <summary>
    /// The operand text describes the effect of each opcode, with n standing for the instruction's
    /// second word.
    /// </summary>
    public static readonly IReadOnlyDictionary<uint, (string Mnemonic, string Operand)> Ops =
        new Dictionary<uint, (string, string)>
        {
            [1] = ("pushImm", "push the operand"),
            [2] = ("pushLocalAddr", "push &local[n]"),
            [3] = ("pushLocal", "push local[n]"),
            [4] = ("argLocalAddr", "append &local[n] to the argument list"),
            [5] = ("argLocal", "append local[n] to the argument list"),
            [6] = ("allocLocals", "stack += n slots"),
            [7] = ("freeLocals", "stack -= n slots"),
            [8] = ("jump", "pc = code + n"),
            [9] = ("branchIfFalse", "if !cond: pc = code + n"),
            [10] = ("yieldJump", "pc = code + n, then return to the scheduler"),
            [11] = ("call", "push frame, pc = code + n"),
            [12] = ("return", "pop frame and n slots"),
            [13] = ("exec", "run prototype n from the mission's table"),
            [14] = ("not", "cond = !cond"),
        };

    /// <summary>
    /// Operands that are positions, which a branch editor should ask for
    /// by line rather than by raw offset.
    /// </summary>
    public static readonly uint[] Branchers = [8, 9, 10, 11];

    public static (int ProgramOffset, List<FsmInstruction>)? Disassemble(MissionFile msn)
    {
        var code = msn.FsmPayload();
        if (code.Length < 4)
        {
            return null;
        }

        var tables = msn.GetFsmTables();
        var protos = msn.FsmOpcodes();

        // The search starts at the offset from GetFsmTables. The program is still located by the
        // longest opcode run rather than taken at that offset.
        var (start, n) = FindProgram(code, tables.ProgramOffset);
        var rows = new List<FsmInstruction>(n);
        for (int i = 0; i < n; i++)
        {
            // Instruction i sits at start plus 8 times i. For example, the fourth line, index 3,
            // is at start + 24.
            var at = start + (i * Instr);
            var op = Bin.U32(code, at);
            var operand1 = Bin.U32(code, at + 4);
            rows.Add(new(
                i,
                at,
                op,
                Ops.TryGetValue(op, out var m) ? m.Mnemonic : "?",
                op is 13
                    ? operand1 < protos.Count ? protos[(int)operand1] : $"proto#{operand1}"
                    : Array.Exists(Branchers, x => x == op)
                        ? $"@{operand1}"
                        : ((int)operand1).ToString(CultureInfo.InvariantCulture)));
        }

        return (start, rows);
    }
}

/// <summary>Where a path is used: by which operation, in which thread, at
/// which position.</summary>
public readonly record struct PathUse(int Path, string Op, int Thread, int Pc);
