using System.Text;

namespace I76.Formats.Mission.Edit;

/// <summary>
/// A <c>BWD2</c> file as its top-level chunks plus whatever bytes follow the last one. Each chunk's payload and
/// children are kept as read, so a change to some children leaves the rest of the file as it was.
/// <see cref="ToBytes"/> writes the chunks back in order, followed by the tail.
/// </summary>
public sealed class BwdTree
{
    public List<BwdNode> Chunks { get; }
    public byte[] Tail { get; }

    public BwdTree(List<BwdNode> chunks, byte[]? tail = null)
    {
        Chunks = chunks;
        Tail = tail ?? [];
    }

    public static BwdTree Parse(byte[] data)
    {
        // Eight bytes is the least a file can have: the four-byte magic plus at least one more
        // word.
        if (data.Length < 8 || Encoding.Latin1.GetString(data, 0, 4) != "BWD2") throw new InvalidDataException("not a BWD2 file");
        return new BwdTree(BwdNode.ParseRun(data, 0, data.Length, true, out var tail), tail);
    }

    public byte[] ToBytes()
    {
        // Chunks are written in list order and then the tail, so a tree that was parsed and left
        // untouched gives back the bytes it was parsed from.
        using var memory = new MemoryStream();
        foreach (var chunk in Chunks) chunk.WriteTo(memory);
        memory.Write(Tail);
        return memory.ToArray();
    }

    /// <summary>First top-level chunk of this <paramref name="tag"/> (<c>"ODEF"</c> and so on).</summary>
    public BwdNode? First(string tag) => Chunks.FirstOrDefault(c => c.Tag == tag);

    /// <summary>
    /// The sub-chunks of a <paramref name="container"/> chunk with this <paramref name="tag"/>, each with its host
    /// (useful when an insertion, rather than a mutation, is what is wanted).
    /// </summary>
    public List<(BwdNode Host, BwdNode Sub)> Subs(string container, string tag)
    {
        var subs = new List<(BwdNode, BwdNode)>();
        foreach (var host in Chunks.Where(c => c.Tag == container && c.Children != null))
        foreach (var sub in host.Children!.Where(k => k.Tag == tag)) subs.Add((host, sub));
        return subs;
    }

    /// <summary>
    /// Replaces the <paramref name="tag"/> sub-chunks under <paramref name="container"/> (only those
    /// <paramref name="only"/> accepts, when given) with <paramref name="nodes"/>, in order. Matches left over once
    /// <paramref name="nodes"/> runs out are removed; nodes left over once the matches run out go in right after the
    /// last chunk of this tag in the last host, or, when there was no match at all, just before the first container's
    /// <c>EXIT</c> terminator.
    /// </summary>
    public void ReplaceSubs(string container, string tag, IReadOnlyList<BwdNode> nodes, Func<BwdNode, bool>? only = null)
    {
        // Snapshot the matches first, because the loop below replaces and removes children in the
        // very lists it would otherwise be walking.
        var existing = Subs(container, tag).Where(s => only == null || only(s.Sub)).ToList();
        var used = 0;
        foreach (var (host, sub) in existing)
        {
            // IndexOf is looked up again on each pass because earlier removals in the same host
            // shift the positions.
            var position = host.Children!.IndexOf(sub);
            // Replacing in place keeps each kept node where its match was, so chunks of other tags
            // between them are not reordered.
            if (used < nodes.Count) { host.Children[position] = nodes[used]; used++; }
            else host.Children.RemoveAt(position);
        }
        if (used >= nodes.Count) return;
        BwdNode host2;
        int at;
        // Appending after the last chunk of this tag keeps new nodes grouped with their kind,
        // including nodes the filter rejected.
        if (existing.Count > 0) { host2 = existing[^1].Host; at = host2.Children!.FindLastIndex(c => c.Tag == tag) + 1; }
        else { host2 = Chunks.First(c => c.Tag == container && c.Children != null); at = ExitAt(host2); }
        host2.Children!.InsertRange(at, nodes.Skip(used));
    }

    /// <summary>
    /// Where new children of a chunk go when it has none of the kind: ahead of its <c>EXIT</c> terminator, and at
    /// its end when there is none.
    /// </summary>
    private static int ExitAt(BwdNode host)
    {
        var exit = host.Children!.FindIndex(c => c.Tag == "EXIT");
        return exit >= 0 ? exit : host.Children.Count;
    }
}
