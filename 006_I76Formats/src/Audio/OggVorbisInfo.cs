namespace I76.Formats.Audio;

/// <summary>Channel count, rate and length of an Ogg Vorbis stream, read from its identification
/// header and the granule position of its last page.</summary>
public readonly record struct OggVorbisInfo(int Channels, int Rate, long Samples)
{
    /// <summary>Length in seconds; 0 on a stream that names no rate.</summary>
    public double Seconds => Rate <= 0 ? 0d : (double)Samples / Rate;

    /// <summary>Parses the header; null when the data is not a mono or stereo Vorbis stream with a
    /// known length.</summary>
    public static OggVorbisInfo? Read(ReadOnlySpan<byte> d)
    {
        // 57 bytes is the least a first page plus an identification header can take, so shorter
        // data is rejected before any slicing.
        if (d.Length < 57 || !d[..4].SequenceEqual("OggS"u8)) return null;
        int segments = d[26];
        // The segment table follows the 27-byte page header, one byte per segment, so the first
        // packet starts at 27 + segments.
        int head = 27 + segments;
        if (head + 16 > d.Length || d[head] != 1 || !d.Slice(head + 1, 6).SequenceEqual("vorbis"u8)) return null;
        int channels = d[head + 11];
        // Channels and rate are read at fixed offsets 11 and 12 into the identification packet;
        // rate is little-endian.
        int rate = BitConverter.ToInt32(d.Slice(head + 12, 4));
        long samples = -1;
        // the last page with a granule position holds the stream's sample count
        for (int i = d.Length - 27; i >= 0; i--)
        {
            if (d[i] == (byte)'O' && d.Slice(i, 4).SequenceEqual("OggS"u8))
            {
                // The granule position sits 6 bytes into the page header, after magic, version and
                // flags.
                samples = BitConverter.ToInt64(d.Slice(i + 6, 8));
                if (samples >= 0) break;
            }
        }
        return channels is >= 1 and <= 2 && rate > 0 && samples >= 0
            ? new OggVorbisInfo(channels, rate, samples) : null;
    }
}
