using System.Buffers.Binary;

namespace I76.Net.Anet;

/// <summary>
/// A DPTAB message, with its key and subkey already reassembled from whatever chunks they were sent in.
/// A null value is a deletion.
/// </summary>
public sealed record TableChange(byte[] Key, byte[] Subkey, byte[]? Value);

/// <summary>
/// Reassembles DPTAB messages from the packets that carry them.
///
/// A message too long for one packet comes as a transfer: opened by id, filled with chunks, checked against a checksum
/// of the whole. It is applied only once it is complete and passes the checksum, and never twice.
///
/// Single changes come as-is.
/// </summary>
public sealed class DptabReader
{
    private sealed class Xfer
    {
        public byte[] Key = Array.Empty<byte>(), Subkey = Array.Empty<byte>(), Buf = Array.Empty<byte>();
        public int At;
        public uint Crc;
    }

    private readonly Dictionary<byte, Xfer> _xfers = new();

    /// <summary>Malformed messages and transfers that failed their checksum. Causes nothing else.</summary>
    public int Bad { get; private set; }

    /// <summary>The messages in one packet, in the order they arrived. A transfer shows up only when its last chunk does.</summary>
    public List<TableChange> Read(ReadOnlySpan<byte> p)
    {
        var o = new List<TableChange>();
        // Anything shorter than three bytes, or not starting with 100, carries no table message
        // and yields an empty list without counting as bad.
        if (p.Length < 3 || p[0] != AnetWire.Initial) return o;

        // Reading past the end of a short packet throws. The handlers below lean on that for
        // lengths they do not check, and it is counted once as bad.
        try
        {
            switch (p[1])
            {
                // One key, then subkeys each with its value.
                case AnetWire.TabSmall:
                {
                    // Bytes 3 and 4 are the subkey width m and the key length q. A packet only
                    // three bytes long throws here.
                    int m = p[3], q = p[4], at = 5;
                    var key = p.Slice(at, q).ToArray();
                    at += q;
                    // A record needs at least its length byte plus m subkey bytes. Fewer than m+1
                    // bytes left ends the loop without complaint.
                    while (p.Length - at > m)
                    {
                        int len = p[at++];
                        bool delete = len == AnetWire.SmallDelete; // 255 marks a deletion
                        if (delete) len = 0;
                        // A truncated final record stops the loop but keeps the records already
                        // read.
                        if (at + m + len > p.Length) { Bad++; break; }
                        var subkey = p.Slice(at, m).ToArray(); at += m;
                        o.Add(new TableChange(key, subkey, delete ? null : p.Slice(at, len).ToArray()));
                        at += len;
                    }
                    break;
                }

                // A transfer: opened by id, filled with chunks, applied when complete and checksummed.
                case AnetWire.TabInitial:
                {
                    int total = BinaryPrimitives.ReadInt32LittleEndian(p[2..]);
                    uint crc = BinaryPrimitives.ReadUInt32LittleEndian(p[6..]);
                    byte id = p[10];
                    int klen = p[11], slen = p[12];
                    int at = 14;
                    // The size cap keeps a hostile total from allocating without limit. With a cap
                    // of 1 << 16, a transfer holds at most 65536 bytes.
                    if (total <= 0 || total > 1 << 16 || at + klen + slen > p.Length) { Bad++; break; }
                    var x = new Xfer
                    {
                        Key = p.Slice(at, klen).ToArray(),
                        Subkey = p.Slice(at + klen, slen).ToArray(),
                        Buf = new byte[total],
                        Crc = crc,
                    };
                    at += klen + slen;
                    // The opening packet may already hold the whole body. Bytes past the declared
                    // total are ignored.
                    int have = Math.Min(total, p.Length - at);
                    p.Slice(at, have).CopyTo(x.Buf);
                    x.At = have;
                    // Reusing an id replaces any unfinished transfer under it, and its chunks so
                    // far are lost.
                    _xfers[id] = x;
                    Finish(id, x, o);
                    break;
                }

                case AnetWire.TabBody:
                    // A chunk for an unknown or already finished id is dropped silently. That is
                    // how a late duplicate can never apply a transfer twice.
                    if (_xfers.TryGetValue(p[2], out var xc))
                    {
                        // The copy is clamped to the room left, so a transfer never overfills. For
                        // example, 10 bytes left and a 300-byte chunk copies 10.
                        int n2 = Math.Min(p.Length - 3, xc.Buf.Length - xc.At);
                        p.Slice(3, n2).CopyTo(xc.Buf.AsSpan(xc.At));
                        xc.At += n2;
                        Finish(p[2], xc, o);
                    }
                    break;

                // A single deletion: key and subkey, no value.
                case AnetWire.TabDelete:
                {
                    int klen = p[2], slen = p[3];
                    if (4 + klen + slen > p.Length) { Bad++; break; }
                    o.Add(new TableChange(p.Slice(4, klen).ToArray(), p.Slice(4 + klen, slen).ToArray(), null));
                    break;
                }
            }
        }
        catch (ArgumentOutOfRangeException) { Bad++; }
        catch (IndexOutOfRangeException) { Bad++; }
        return o;
    }

    private void Finish(byte id, Xfer x, List<TableChange> o)
    {
        // Removal happens before the checksum test, so a failed transfer is gone too and its id is
        // free again.
        if (x.At < x.Buf.Length) return;
        _xfers.Remove(id);
        // A transfer that does not match its checksum is dropped.
        if (AnetWire.Crc32(x.Buf) != x.Crc) { Bad++; return; }
        o.Add(new TableChange(x.Key, x.Subkey, x.Buf));
    }
}
