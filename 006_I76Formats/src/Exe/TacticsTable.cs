/*
 * Finds the opponent tactics table inside a game executable by searching for its first entry's
 * name, and decodes it into PtEntry records. For chooses the executable, reads it, and caches the
 * decoded table per path. Read gets the image's code address ranges from CodeRanges, then hands
 * each occurrence of the search string to Decode until one decodes consistently. Decode walks
 * fixed-size records and rejects a candidate as soon as a count is out of range, a routine pointer
 * lies outside code, or an entry index points past the table.
 */
namespace I76.Formats.Exe;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using I76.Formats.Installers;
using I76.Formats.Vfs;

public static class TacticsTable
{
    /// <summary>
    /// Entry layout as Decode reads it: name 0–79, id 80, tick 84, enter 88, precondition count 92
    /// and ten pointers from 96, transition count 136 and ten 8-byte pairs from 140, rule count
    /// 220, ten 472-byte rules from 224, onMatch at 4944, so 224+4720+4+4=4948.
    /// </summary>
    public const int EntrySize = 4948;
    public const int RuleSize = 472;
    public const int NameSize = 80;
    /// <summary>
    /// Caps on the stored counts; any count outside 0..cap rejects the candidate.
    /// </summary>
    private const int MaxPre = 10;
    private const int MaxTrans = 10;
    private const int MaxRules = 10;
    private const int MaxOptions = 16;
    private const int Rows = 5;
    private const int MaxEntries = 64;

    /// <summary>
    /// A path whose read fails throws before anything is stored, so a later call retries it.
    /// </summary>
    private static readonly Dictionary<string, PtEntry[]> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Nitro installs prefer nitro.exe and others prefer i76.exe, each falling back to the other
    /// name; null when neither exists.
    /// </summary>
    public static string? ExecutableOf(GameInstall install)
        => !install.IsNitro ? install.FindFile("i76.exe") ?? install.FindFile("nitro.exe") : install.FindFile("nitro.exe") ?? install.FindFile("i76.exe");

    public static PtEntry[] For(GameInstall install)
    {
        var p = ExecutableOf(install) ?? throw new FileNotFoundException(ExeRepair.MissingMessage(install));
        // The lock is held through the whole file read and decode, so concurrent callers for one
        // path decode it only once.
        lock (Cache) return Cache.TryGetValue(p, out var hit) ? hit : Cache[p] = Read(File.ReadAllBytes(p)) ?? throw new InvalidDataException($"{p}: no tactics table found; is this Interstate '76's executable?");
    }

    /// <summary>Locates the table by its contents rather than by address. It always begins at a
    /// <c>tactics init</c> entry followed by road_ram as its second entry. Every string and routine
    /// reference is validated against the executable's code sections, so a stray match is rejected
    /// rather than yielding garbage.</summary>
    public static PtEntry[]? Read(byte[] exe)
    {
        var code = CodeRanges(exe);
        // With no code ranges no pointer could ever validate.
        if (code.Count == 0) return null;

        // The trailing NUL keeps a longer name with the same prefix from matching.
        ReadOnlySpan<byte> needle = "tactics init\0"u8;
        for (var hit = exe.AsSpan().IndexOf(needle); hit >= 0;)
        {
            if (Decode(exe, hit, code) is { } entries) return entries;
            // The slice starts one byte past the rejected hit, so its index is offset by hit + 1.
            var next = exe.AsSpan(hit + 1).IndexOf(needle);
            hit = next < 0 ? -1 : hit + 1 + next;
        }
        return null;
    }

    private static PtEntry[]? Decode(byte[] b, int at, List<(uint lo, uint hi)> code)
    {
        bool InCode(uint a) => code.Any(r => a >= r.lo && a < r.hi);
        // Zero is accepted here as an unset routine; preconditions and transition actions go
        // through InCode and must be real addresses.
        bool Code(uint a) => a == 0 || InCode(a);
        string? Name(int o)
        {
            if (o + NameSize > b.Length) return null;
            // No NUL within the field makes IndexOf return -1, giving a negative length and a
            // rejection.
            var len = Array.IndexOf(b, (byte)0, o, NameSize) - o;
            if (len <= 0) return null;
            for (var i = 0; i < len; i++) if (b[o + i] is < 0x20 or > 0x7e) return null;
            return Encoding.ASCII.GetString(b, o, len);
        }

        var n = 0;
        while (n < MaxEntries && at + (n + 1) * EntrySize <= b.Length && Name(at + n * EntrySize) is { } s && BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + n * EntrySize + NameSize)) == n) n++;
        if (n < 2 || Name(at + EntrySize) != "road_ram") return null;

        var table = new PtEntry[n];
        for (var id = 0; id < n; id++)
        {
            var o = at + id * EntrySize;
            var tick = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 84));
            var enter = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 88));
            var onMatch = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 4944));
            var np = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 92));
            var nt = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 136));
            var nr = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 220));
            if (np is < 0 or > MaxPre || nt is < 0 or > MaxTrans || nr is < 0 or > MaxRules) return null;
            if (!Code(tick) || !Code(enter) || !Code(onMatch))
                return null;

            var pre = new uint[np];
            for (var i = 0; i < np; i++) if (!InCode(pre[i] = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 96 + 4 * i)))) return null;

            var trans = new (uint, int)[nt];
            for (var i = 0; i < nt; i++)
            {
                var a = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 140 + 8 * i));
                var to = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 144 + 8 * i));
                // A transition's target must be an index inside this table.
                if (!InCode(a) || to < 0 || to >= n) return null;
                trans[i] = (a, to);
            }

            var rules = new PtRule[nr];
            for (var g = 0; g < nr; g++)
            {
                // Rule layout: predicate 0, name 4–83, option count 84, sixteen options from 88,
                // then five weight rows from 152; rule 2 starts at o + 1168.
                var ro = o + 224 + g * RuleSize;
                var pred = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(ro));
                var no = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(ro + 84));
                if (Name(ro + 4) is not { } name || !Code(pred) || no is < 0 or > MaxOptions) return null;
                var opt = new int[no];
                for (var k = 0; k < no; k++)
                {
                    opt[k] = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(ro + 88 + 4 * k));
                    if (opt[k] is < 0 || opt[k] >= n) return null;
                }
                var w = new int[Rows][];
                for (var r = 0; r < Rows; r++)
                {
                    w[r] = new int[no];
                    // Rows are strided by MaxOptions, not by the option count, so row 1 option 2
                    // sits at ro + 152 + 64 + 8 = ro + 224.
                    for (var k = 0; k < no; k++) w[r][k] = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(ro + 152 + r * 4 * MaxOptions + 4 * k));
                }
                rules[g] = new(name, pred, opt, w);
            }

            // The counting loop already proved every entry name is valid.
            table[id] = new(id, Name(o)!, tick, enter, onMatch, pre, trans, rules);
        }
        return table;
    }

    /// <summary>Sections the image marks as code or executable, as address ranges. A record whose
    /// pointers are not real code addresses is rejected, so a stray copy of the string cannot be
    /// mistaken for the live table.</summary>
    private static List<(uint lo, uint hi)> CodeRanges(byte[] b)
    {
        var r = new List<(uint, uint)>();
        // DOS header: the "MZ" signature, then the PE header offset at 0x3c.
        if (b.Length < 0x40 || BinaryPrimitives.ReadUInt16LittleEndian(b) != 0x5a4d) return r;
        var pe = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(0x3c));
        // Needs room for the "PE\0\0" signature, the 20-byte file header and a 0xe0-byte PE32
        // optional header.
        if (pe < 0 || pe + 4 + 20 + 0xe0 > b.Length || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pe)) != 0x00004550) return r;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pe + 6));
        var opt = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pe + 20));
        // Ranges are built as virtual addresses, image base plus section RVA, to match how the
        // table stores routine pointers.
        var imageBase = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pe + 24 + 28));
        for (var i = 0; i < count; i++)
        {
            // Section headers follow the optional header, 40 bytes each: virtual size at 8,
            // address at 12, flags at 36.
            var q = pe + 24 + opt + i * 40;
            if (q + 40 > b.Length) break;
            var vsize = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(q + 8));
            var va = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(q + 12));
            const uint IMAGE_SCN_CNT_CODE = 0x00000020, IMAGE_SCN_MEM_EXECUTE = 0x20000000;
            // Either flag alone marks the section as code.
            if ((BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(q + 36)) & (IMAGE_SCN_CNT_CODE | IMAGE_SCN_MEM_EXECUTE)) != 0)
                r.Add((imageBase + va, imageBase + va + vsize));
        }
        return r;
    }
}
