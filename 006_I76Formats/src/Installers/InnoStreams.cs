using System.Buffers.Binary;

namespace I76.Formats.Installers;

/// <summary>
/// A blocked, CRC'd run: each piece of up to 4096 bytes is preceded by the CRC32 of its bytes,
/// checked as the piece is read.
/// </summary>
internal sealed class CrcChunkStream : ReadOnlyStream
{
    private readonly Stream _src;
    private readonly byte[] _buf = new byte[4096];
    private int _pos, _len;
    private long _left;

    public CrcChunkStream(Stream src, long stored)
    {
        _src = src;
        _left = stored;
    }

    private bool NextPiece()
    {
        if (_left == 0) {
            return false;
        }

        // Each piece has a 4-byte CRC plus at least one byte. A remainder of 1 to 4 bytes
        // therefore cannot be a whole piece.
        if (_left <= 4) {
            throw new InstallerException(InstallerError.Corrupt,
                "the installer's setup headers are damaged (block ends early)");
        }

        Span<byte> crc = stackalloc byte[4];
        _src.ReadExactly(crc);
        _left -= 4;
        // With 10,000 bytes stored, the pieces are 4+4096, 4+4096 and 4+1796.
        _len = (int)Math.Min(4096, _left);
        _src.ReadExactly(_buf, 0, _len);
        _left -= _len;
        _pos = 0;
        // The CRC is read in machine byte order, which matches the little-endian on-disk value
        // only on little-endian hosts.
        if (Crc32.Compute(_buf.AsSpan(0, _len)) != BitConverter.ToUInt32(crc)) {
            throw new InstallerException(InstallerError.Corrupt,
                "the installer's setup headers are damaged (block CRC mismatch)");
        }

        return true;
    }

    public override int Read(Span<byte> buffer)
    {
        int n = 0;
        while (n < buffer.Length) {
            // A piece is read only once the previous one is used up, so a CRC error shows up at
            // the read that reaches that piece.
            if (_pos == _len && !NextPiece()) {
                break;
            }

            int take = Math.Min(buffer.Length - n, _len - _pos);
            _buf.AsSpan(_pos, take).CopyTo(buffer[n..]);
            _pos += take;
            n += take;
        }

        return n;
    }
}

internal sealed class LimitedStream : ReadOnlyStream
{
    private readonly Stream _src;
    private long _left;

    public LimitedStream(Stream src, long length)
    {
        _src = src;
        _left = length;
    }

    public override int Read(Span<byte> buffer)
    {
        if (_left <= 0) {
            return 0;
        }

        // Caps the read at the bytes remaining. A source that ends early returns 0 and leaves
        // _left above zero.
        int n = _src.Read(buffer[..(int)Math.Min(buffer.Length, _left)]);
        _left -= n;
        return n;
    }
}

/// <summary>
/// Undoes Inno's call/jmp (E8/E9) address filter on an extracted file. The 4108 filter works
/// across the whole stream; the 5200 and 5309 filters work per 64 KB block and rewrite only
/// operands whose top byte is 0 or 255.
/// </summary>
public sealed class InnoExeFilter : ReadOnlyStream
{
    private const int Block = 65536;
    private readonly Stream _src;
    private readonly InnoFilter _kind;
    /// <summary>
    /// For the byte at stream position p, _addrOffset is p+5, which is the end of a 5-byte call
    /// starting there.
    /// </summary>
    private uint _addrOffset = 5;
    private uint _addr;
    private int _addrLeft;
    private readonly byte[] _block;
    private int _bpos, _blen;
    private long _blockStart;

    public InnoExeFilter(Stream src, InnoFilter kind)
    {
        _src = src;
        _kind = kind;
        if (kind is InnoFilter.Call5200 or InnoFilter.Call5309) {
            // _block is only allocated for the block filters; the None and 4108 paths never touch
            // it.
            _block = new byte[Block];
        }
    }

    public override int Read(Span<byte> buffer)
    {
        if (_kind == InnoFilter.None) {
            return _src.Read(buffer);
        }

        if (_kind == InnoFilter.Call4108) {
            // Unbounded stateful stream: no block partitioning, just self-contained relocation.
            int got = _src.Read(buffer);
            Decode4108(buffer[..got]);
            return got;
        }

        int n = 0;
        while (n < buffer.Length) {
            if (_bpos == _blen) {
                // _blockStart is the stream offset of the new block, so addresses are computed
                // from the position in the whole stream.
                _blockStart += _blen;
                // Each block is filled completely before decoding, because the block filters work
                // on whole 64 KB blocks and a short read would move the block boundaries.
                _blen = ReadFull(_block);
                _bpos = 0;
                if (_blen == 0) {
                    break;
                }

                Decode5200(_block.AsSpan(0, _blen), _blockStart, _kind == InnoFilter.Call5309);
            }

            int take = Math.Min(buffer.Length - n, _blen - _bpos);
            _block.AsSpan(_bpos, take).CopyTo(buffer[n..]);
            _bpos += take;
            n += take;
        }

        return n;
    }

    private int ReadFull(byte[] b)
    {
        int n = 0;
        while (n < b.Length) {
            int r = _src.Read(b, n, b.Length - n);
            if (r <= 0) {
                break;
            }

            n += r;
        }

        return n;
    }

    /// <summary>
    /// After each E8/E9 the next four bytes get minus the running offset added back, byte by byte
    /// with the carry; the state carries over from one read to the next.
    /// </summary>
    private void Decode4108(Span<byte> d)
    {
        for (int i = 0; i < d.Length; i++) {
            byte b = d[i];
            if (_addrLeft == 0) {
                if (b is 0xE8 or 0xE9) {
                    // Two's-complement negation: _addr = -(p+5), and the next four bytes add to it
                    // with the carry.
                    _addr = ~_addrOffset + 1;
                    _addrLeft = 4;
                }
            } else {
                _addr += b;
                d[i] = (byte)_addr;
                // The shift keeps the carry for the next operand byte, and each decoded byte is
                // the low 8 bits.
                _addr >>= 8;
                _addrLeft--;
            }

            _addrOffset++;
        }
    }

    /// <summary>
    /// For each E8/E9 whose operand's top byte is 0 or 255, the 24-bit absolute address is made
    /// relative to the end of the instruction again.
    /// </summary>
    public static void Decode5200(Span<byte> d, long start, bool flipHighByte)
    {
        // "i + 4 < d.Length" means an opcode in the last four bytes of a block is left as it is;
        // no operand crosses a block boundary.
        for (int i = 0; i + 4 < d.Length; i++) {
            byte b = d[i];
            if (b is 0xE8 or 0xE9) {
                b = d[i + 4];
                if (b is 0 or 255) {
                    // Example: an E8 at offset 0x10 in a block starting at 0 gives abs 0x15. A
                    // stored operand of 0x000115 becomes rel 0x000100.
                    uint abs = (uint)(start + i + 5) & 0xFFFFFF;
                    uint rel = (uint)((d[i + 1] | d[i + 2] << 8 | d[i + 3] << 16) - abs);
                    d[i + 1] = (byte)rel;
                    d[i + 2] = (byte)(rel >> 8);
                    d[i + 3] = (byte)(rel >> 16);
                    // Only the 5309 filter complements the top byte, and only when the
                    // displacement's sign bit is set.
                    if (flipHighByte && (rel & 0x800000) != 0) {
                        d[i + 4] = (byte)~d[i + 4];
                    }
                }

                // The operand bytes are skipped, even when not rewritten, so an E8 inside an
                // operand is never treated as an opcode.
                i += 4;
            }
        }
    }
}
