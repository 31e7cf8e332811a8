using System;
using System.IO;
using I76.Formats.Audio;

namespace I76.Game.Net;

/// <summary>
/// The CB test harness's wav files: a talker read in as mono samples, and what was heard written out as
/// 16-bit mono.
/// </summary>
public static class WavIo
{
    /// <summary>8- or 16-bit PCM of any channel count, folded to mono samples in -1..1.</summary>
    public static (float[] Samples, int Rate) Read(byte[] wav)
    {
        var pcm = SoundFiles.Parse(wav) ?? throw new InvalidDataException("not a RIFF WAVE file");
        if (pcm.Bits is not (8 or 16) || pcm.Channels < 1)
            throw new InvalidDataException($"{pcm.Bits}-bit, {pcm.Channels}-channel wav (needs 8- or 16-bit PCM)");
        int bytes = pcm.Bits / 8, frames = pcm.Data.Length / (bytes * pcm.Channels);
        var samples = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < pcm.Channels; c++)
            {
                int at = (f * pcm.Channels + c) * bytes;
                sum += bytes == 1 ? (pcm.Data[at] - 128) / 128f : BitConverter.ToInt16(pcm.Data, at) / 32768f;
            }
            samples[f] = sum / pcm.Channels;
        }
        return (samples, pcm.Rate);
    }

    public static byte[] Write(ReadOnlySpan<float> samples, int rate)
    {
        var ms = new MemoryStream(44 + samples.Length * 2);
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(36 + samples.Length * 2);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)1); // mono
        w.Write(rate);
        w.Write(rate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(samples.Length * 2);
        foreach (var s in samples)
            w.Write((short)Math.Clamp(MathF.Round(s * 32767), short.MinValue, short.MaxValue));
        w.Flush();
        return ms.ToArray();
    }
}
