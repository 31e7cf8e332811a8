using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace I76.Sim.Save;

/// <summary>The fixed-layout header at the front of a snapshot. <b>Everything before the body is
/// readable with no Sim state</b>, so a host can check the version, build, rate and far-policy
/// before touching the body bytes. The fixed header is V · B · R · F · N · H, and the body is
/// deflate-compressed below it. In this build the version must match exactly.</summary>
public sealed record SnapshotHeader(int Version, SessionBuild Build, Session.SimRate Rate, FarPolicy Far, int Ticks, byte[] Host, int BodyOffset, int BodyLength)
{
    /// <summary>The snapshot's format version; it must equal <see cref="CurrentVersion"/>.</summary>
    public int Version { get; init; } = Version;

    /// <summary>The build identity of the game data the snapshot was taken on.</summary>
    public SessionBuild Build { get; init; } = Build;

    /// <summary>The exact rate the match runs at — public so a host can compare it to its own
    /// without instantiating the session.</summary>
    public Session.SimRate Rate { get; init; } = Rate;

    /// <summary>The far-entity policy (<see cref="FarPolicy"/>).</summary>
    public FarPolicy Far { get; init; } = Far;

    /// <summary>Ticks simulated when the snapshot was taken.</summary>
    public int Ticks { get; init; } = Ticks;

    /// <summary>The host bytes stored with the snapshot.</summary>
    public byte[] Host { get; init; } = Host;

    /// <summary>Where the section list — the session body — starts, and its length (it is
    /// deflate-compressed below the fixed header).</summary>
    public int BodyOffset { get; init; } = BodyOffset;
    /// <summary>Counterpart to <see cref="BodyOffset"/>.</summary>
    public int BodyLength { get; init; } = BodyLength;

    /// <summary>The fixed-layout version this build reads and writes.</summary>
    public const int CurrentVersion = 18;

    /// <summary>The 8-byte magic — its own constant so a hosting wrapper can sniff "is this file a
    /// snapshot?" without reading anything else.</summary>
    public static ReadOnlySpan<byte> Magic => [ 0x49, 0x37, 0x36, 0x53, 0x4E, 0x41, 0x50, 0x00 ];

    /// <summary>Reads the fixed header off a snapshot's bytes, before the body is read at all.</summary>
    /// <exception cref="SnapshotFormatException">not the snapshot magic, or the header is truncated.</exception>
    /// <exception cref="SnapshotMismatchException">the snapshot's format version is not <see cref="CurrentVersion"/>.</exception>
    public static SnapshotHeader Read(byte[] data)
    {
        if (data.Length < Magic.Length + 2 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new SnapshotFormatException("not a snapshot (no I76SNAP magic)");
        // Reading starts just past the magic, so the version is the first field read.
        var saveReader = new SaveReader(data, new SaveRefs(), Magic.Length, -1);
        int v = saveReader.Int();
        if (v != CurrentVersion)
            throw new SnapshotMismatchException($"the snapshot is format version {v}; this build reads version {CurrentVersion}");
        var build = SessionBuild.Read(saveReader);
        int rate = saveReader.Int();
        float tickSeconds = saveReader.F32();
        // The byte is cast with no range check, so an unknown policy value passes through
        // unchanged.
        var far = (FarPolicy)saveReader.U8();
        int ticks = saveReader.Int();
        byte[] host = saveReader.Bytes();
        int bodyLength = saveReader.Int();
        // Body offset is counted back from the end of the data rather than from the reader's
        // position, so Read needs no knowledge of where the variable-length header fields stop.
        int bodyOffset = data.Length - bodyLength;
        // An offset inside the magic means the stored length is larger than the file; for example
        // 40 bytes of data with a body length of 36 gives offset 4, which is rejected.
        if (bodyLength < 0 || bodyOffset < Magic.Length) throw new SnapshotFormatException("snapshot truncated");
        return new(v, build, new(rate, tickSeconds), far, ticks, host, bodyOffset, bodyLength);
    }

    /// <summary>Composes a snapshot's bytes from the fixed header — the magic, version, build, rate,
    /// far-policy, ticks, host, body length — and the session body the caller wrote.</summary>
    internal static byte[] Compose(SessionBuild build, Session.SimRate rate, FarPolicy far, int ticks, byte[]? host, byte[] body)
    {
        var save = new SaveWriter(new SaveRefs());
        foreach (byte b in Magic) save.U8(b);
        save.Int(CurrentVersion);
        build.Write(save);
        save.Int(rate.Label); save.F32(rate.TickSeconds);
        save.U8((byte)far);
        save.Int(ticks);
        // A null host is written as an empty array, so Read always gets back a non-null Host.
        save.Bytes(host ?? []);
        var compressed = Pack(body);
        save.Int(compressed.Length);
        var header = save.ToArray();
        var snapshot = new byte[header.Length + compressed.Length];
        // The body sits right after the header, so Read finds it as data.Length - bodyLength;
        // anything appended after the body would shift that offset.
        header.CopyTo(snapshot, 0); compressed.CopyTo(snapshot, header.Length);
        return snapshot;
    }

    /// <summary>deflate-packs the session body: decompressed length first, then the compressed payload.</summary>
    private static byte[] Pack(byte[] bytes)
    {
        using var pack = new MemoryStream();
        // The length prefix uses the machine's byte order, and Body reads it back with the same
        // BitConverter call.
        pack.Write(BitConverter.GetBytes(bytes.Length));          
        // leaveOpen is true so the deflate stream can be disposed, flushing its final block, while
        // pack is still usable for ToArray.
        using (var deflate = new System.IO.Compression.DeflateStream(pack, System.IO.Compression.CompressionLevel.Fastest, true))
            deflate.Write(bytes);
        return pack.ToArray();
    }

    /// <summary>Inflates a packed session body in one shot — the decompressed length comes first, so
    /// the output array is allocated once at its full size.</summary>
    public byte[] Body(byte[] data)
    {
        var span = data.AsSpan(BodyOffset, BodyLength);
        if (span.Length < 4) throw new SnapshotFormatException("snapshot body truncated");
        int length = BitConverter.ToInt32(span);
        // The cap of 1 << 30 (about 1 GiB) keeps a corrupt or hostile length prefix from forcing a
        // huge allocation before any inflating is done.
        if (length < 0 || length > 1 << 30) throw new SnapshotFormatException("bad snapshot body length");
        var buffer = new byte[length];
        using var stream = new MemoryStream(data, BodyOffset + 4, BodyLength - 4);
        using var inflate = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress);
        int got = 0;
        while (got < length)
        {
            // A deflate Read may return fewer bytes than asked, so the loop keeps reading until
            // the declared length is filled.
            int chunk = inflate.Read(buffer, got, length - got);
            // A zero return before the buffer is full means the stream ended short of the length
            // the prefix promised.
            if (chunk <= 0) throw new SnapshotFormatException("snapshot body truncated");
            got += chunk;
        }
        return buffer;
    }
}
