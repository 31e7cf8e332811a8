namespace I76.Formats.Cockpit;

using System;
using System.Collections.Generic;

/// <summary>One named screen element within a cockpit texture, with the bounding box the ELT file assigns
/// it in the texture's own pixel space.</summary>
public readonly record struct EltLabel(string Name, int X, int Y, int W, int H);

/// <summary>One texture block from an ELT file: its source filename and the elements named within it, in
/// file order.</summary>
public sealed record EltBlock(bool IsSource, string Texture, IReadOnlyList<EltLabel> Labels);

/// <summary>A parsed ELT file (see <c>FileFormat_ELT.md</c>): the per-texture element map. There are two
/// block kinds, <c>src</c> and <c>dst</c>.</summary>
public sealed class EltLayout
{
    /// <summary>
    /// Name lookup is case-insensitive, and the first block holding a name wins, because later
    /// duplicates are ignored by TryAdd.
    /// </summary>
    private readonly Dictionary<string, (EltBlock Block, EltLabel Label)> _byName = new(StringComparer.OrdinalIgnoreCase);

    private EltLayout(List<EltBlock> blocks)
    {
        Blocks = blocks;
        foreach (var b in blocks)
            foreach (var l in b.Labels) _byName.TryAdd(l.Name, (b, l));
    }

    public IReadOnlyList<EltBlock> Blocks { get; }

    /// <summary>Parses the text of a game's ELT file. Unknown directives are skipped rather than rejected.</summary>
    public static EltLayout Parse(string text)
    {
        var blocks = new List<EltBlock>();
        string? tex = null;
        var src = false;
        var labels = new List<EltLabel>();

        // Closes the current block; labels before any src or dst line are never kept, and a fresh
        // list is started so finished blocks keep their own labels.
        void Flush()
        {
            if (tex != null) blocks.Add(new(src, tex, labels));
            labels = new();
        }

        foreach (var raw in text.Split('\n'))
        {
            // Carriage returns are token separators, so CRLF files parse the same as LF files.
            var toks = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length == 0) continue;
            switch (toks[0].ToLowerInvariant())
            {
                case "src":
                case "dst":
                    // A src or dst line without a texture name is ignored and the current block
                    // stays open.
                    if (toks.Length < 2) continue;
                    Flush();
                    src = toks[0].Equals("src", StringComparison.OrdinalIgnoreCase);
                    tex = toks[1];
                    break;
                case "label":
                    // Labels need a name plus four integers and an open block; int.Parse throws on
                    // a non-numeric coordinate.
                    if (toks.Length < 6 || tex == null) continue;
                    labels.Add(new(toks[1],
                        int.Parse(toks[2]), int.Parse(toks[3]),
                        int.Parse(toks[4]), int.Parse(toks[5])));
                    break;
            }
        }
        // The last block has no following src or dst line to close it.
        Flush();
        return new(blocks);
    }

    /// <summary>The named element within a specific texture's block, or null if either is absent.</summary>
    public EltLabel? FindIn(string tex, string name)
    {
        // Unlike Find, this scans every block with a matching texture, so a name in a later block
        // of the same texture is still found.
        foreach (var b in Blocks)
        {
            if (!b.Texture.Equals(tex, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var l in b.Labels)
                if (l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return l;
        }
        return null;
    }

    /// <summary>The named element in the first block that contains it, along with that block's texture.</summary>
    public (string Texture, EltLabel Label)? Find(string name)
        => _byName.TryGetValue(name, out var hit) ? (hit.Block.Texture, hit.Label) : null;
}
