/*
 * Computes a checksum incrementally. FileHasher picks one engine for the requested kind: a .NET
 * IncrementalHash for MD5, SHA-1 or SHA-256, or the table-driven Crc32 or Adler32 defined here. It
 * feeds each chunk to that engine through Update, and Finish wraps the digest in a FileChecksum
 * that prints as kind:hex.
 */
using System.Security.Cryptography;

namespace I76.Formats.Installers;

public sealed class Crc32
{
    static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    static readonly uint[] Table = MakeTable();
    uint _crc = 0xFFFFFFFFu;

    public void Update(ReadOnlySpan<byte> data)
    {
        var crc = _crc;
        foreach (byte b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        _crc = crc;
    }
    /// <summary>
    /// The register starts as all ones and is complemented on read, so an empty input gives 0.
    /// </summary>
    public uint Value => ~_crc;
    public static uint Compute(ReadOnlySpan<byte> data) { var c = new Crc32(); c.Update(data); return c.Value; }
}

public sealed class Adler32
{
    uint _a = 1, _b = 0;
    public void Update(ReadOnlySpan<byte> data)
    {
        // 65521 is the largest prime below 65536, and reducing after every byte keeps both sums
        // under 16 bits.
        foreach (byte b in data) { _a = (_a + b) % 65521; _b = (_b + _a) % 65521; }
    }
    public uint Value => (_b << 16) | _a;
}

public readonly record struct FileChecksum(ChecksumKind Kind, byte[] Digest)
{
    public override string ToString() =>
        Kind == ChecksumKind.None ? "none" : $"{Kind.ToString().ToLowerInvariant()}:{Convert.ToHexString(Digest).ToLowerInvariant()}";
}

public sealed class FileHasher
{
    readonly ChecksumKind _kind;
    readonly IncrementalHash? _hash;
    readonly Crc32? _crc;
    readonly Adler32? _adler;

    public FileHasher(ChecksumKind kind)
    {
        _kind = kind;
        switch (kind)
        {
            case ChecksumKind.Md5:    _hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5); break;
            case ChecksumKind.Sha1:   _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1); break;
            case ChecksumKind.Sha256: _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); break;
            case ChecksumKind.Crc32:  _crc = new Crc32(); break;
            case ChecksumKind.Adler32:_adler = new Adler32(); break;
        }
    }

    public void Update(ReadOnlySpan<byte> data)
    {
        if (_hash != null) _hash.AppendData(data);
        else if (_crc != null) _crc.Update(data);
        else _adler?.Update(data);
    }

    public FileChecksum Finish()
    {
        if (_hash != null) return new FileChecksum(_kind, _hash.GetHashAndReset());
        // BitConverter writes the uint in the machine's byte order, so the hex digest follows that
        // order rather than Value's printed form.
        if (_crc  != null) return new FileChecksum(_kind, BitConverter.GetBytes(_crc.Value));
        if (_adler!= null) return new FileChecksum(_kind, BitConverter.GetBytes(_adler.Value));
        // A kind with no engine, such as None, leaves every engine null, so Update did nothing and
        // this empty result is returned.
        return new FileChecksum(ChecksumKind.None, []);
    }
}
