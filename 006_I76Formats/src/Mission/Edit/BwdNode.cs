using System.Buffers.Binary;
using System.Text;

namespace I76.Formats.Mission.Edit;

/// <summary>
/// One BWD2 chunk, mutable. Leaves (HEAD, OBJT, …) carry their payload verbatim;
/// container tags parse into children and a literal zero-padding tail.
///
/// Size fields are recomputed on write, bottom-up, so no LEN field can be left stale.
/// </summary>
public sealed class BwdNode
{
    public string Tag { get; set; }
    public byte[] Payload { get; set; }
    /// <summary>
    /// Set Children to null to make a node a leaf again; otherwise Payload is ignored on write.
    /// </summary>
    public List<BwdNode> Children { get; set; }   // non-null ⇔ container; Payload unused then
    public byte[] Tail { get; set; } = [];         // literal zero fill at the end of a container's run

    public BwdNode(string tag, byte[] payload) { Tag = tag; Payload = payload; }
    public BwdNode(string tag, List<BwdNode> children) { Tag = tag; Payload = []; Children = children; }

    /// <summary>
    /// Each child adds its 8-byte header; this recursion is what keeps every LEN consistent on
    /// write.
    /// </summary>
    public int PayloadSize => Children is null ? Payload.Length : Children.Sum(c => 8 + c.PayloadSize) + Tail.Length;

    public BwdNode Child(string tag) => Children.First(c => c.Tag == tag);

    /// <summary>Tags that ParseRun parses into children.</summary>
    public static readonly string[] Containers = ["WDEF", "TDEF", "RDEF", "ODEF", "LDEF", "ADEF"];

    internal void WriteTo(Stream s)
    {
        Span<byte> h = stackalloc byte[8];
        Encoding.Latin1.GetBytes(Tag.AsSpan(), h[..4]);
        // LEN counts the 8-byte header too, matching what ParseRun expects.
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)(8 + PayloadSize));
        s.Write(h);
        if (Children is null) { s.Write(Payload); return; }
        foreach (var c in Children) c.WriteTo(s);
        // The tail is written verbatim, so unparsed bytes round-trip.
        s.Write(Tail);
    }

    internal static List<BwdNode> ParseRun(byte[] d, int start, int end, bool nest, out byte[] tail)
    {
        var kids = new List<BwdNode>();
        int p = start;
        while (p + 8 <= end)
        {
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 4));
            // A LEN under 8 would not advance p and would spin.
            if (len < 8 || p + len > end) break;
            string tag = Encoding.Latin1.GetString(d, p, 4);
            if (nest && Array.IndexOf(Containers, tag) >= 0)
            {
                // nest is false here, so containers nest only one level; inner container tags stay
                // as raw leaves.
                var sub = ParseRun(d, p + 8, p + (int)len, false, out var t);
                kids.Add(new BwdNode(tag, sub) { Tail = t });
            }
            else kids.Add(new BwdNode(tag, d.AsSpan(p + 8, (int)len - 8).ToArray()));
            p += (int)len;
        }
        tail = d.AsSpan(p, end - p).ToArray();
        return kids;
    }
}
