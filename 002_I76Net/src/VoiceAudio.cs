/*
 * Converts 20ms voice frames between float samples and Opus packets, using Concentus codecs set up
 * from the Lan.Voice settings. The encoder scales floats to 16-bit samples, encodes into a reused
 * buffer and returns a copy. The decoder substitutes loss concealment for a packet that fails to
 * decode, and silence if that fails too.
 */
using System;
using Concentus;
using Concentus.Enums;

namespace I76.Net;

/// <summary>
/// Microphone → Opus, one 20ms frame per call, 8kHz mono.
/// </summary>
public sealed class VoiceEncoder
{
    readonly IOpusEncoder _enc = OpusCodecFactory.CreateEncoder(
        Lan.Voice.SampleRate, Lan.Voice.Channels, OpusApplication.OPUS_APPLICATION_VOIP);
    readonly byte[] _out = new byte[Lan.Voice.PayloadMax];

    public VoiceEncoder()
    {
        _enc.Bitrate = Lan.Voice.Bitrate;
        _enc.UseVBR = true;
        _enc.UseConstrainedVBR = true;
        _enc.UseInbandFEC = true;
        _enc.PacketLossPercent = Lan.Voice.ExpectedLossPercent;
        _enc.Complexity = Lan.Voice.Complexity;
        _enc.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
    }

    /// <summary>frame: 160 floats in -1..1.</summary>
    public byte[] Encode(ReadOnlySpan<float> frame)
    {
        if (frame.Length != Lan.Voice.FrameSamples)
            throw new ArgumentException($"a voice frame is {Lan.Voice.FrameSamples} samples");
        Span<short> pcm = stackalloc short[Lan.Voice.FrameSamples];
        // Scaling by 32767 and clamping makes input slightly beyond ±1 saturate instead of
        // wrapping; for example, 1.2 gives 39320, which is clamped to 32767.
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Clamp(MathF.Round(frame[i] * 32767), short.MinValue, short.MaxValue);

        int n = _enc.Encode(pcm, Lan.Voice.FrameSamples, _out, _out.Length);
        // _out is reused by every call, so the bytes are copied out before the next Encode
        // overwrites them.
        return _out.AsSpan(0, n).ToArray();
    }
}

/// <summary>
/// Opus → PCM floats, one 20ms frame per call.
/// </summary>
public sealed class VoiceDecoder
{
    readonly IOpusDecoder _dec = OpusCodecFactory.CreateDecoder(
        Lan.Voice.SampleRate, Lan.Voice.Channels);
    readonly short[] _pcm = new short[Lan.Voice.FrameSamples];

    /// <summary>Decode one frame. opus==null → packet loss concealment for that frame.</summary>
    public void Decode(byte[]? opus, bool fec, Span<float> frame)
    {
        try
        {
            if (opus is null) _dec.Decode(ReadOnlySpan<byte>.Empty, _pcm, Lan.Voice.FrameSamples, false);
            else _dec.Decode(opus, _pcm, Lan.Voice.FrameSamples, fec);
        }
        catch (OpusException)
        {
            // A packet that fails to decode is replaced by concealment for that frame through a
            // recursive call; if concealment also throws, the frame becomes silence.
            if (opus is not null) { Decode(null, false, frame); return; }
            frame.Clear(); return;
        }
        for (int i = 0; i < frame.Length; i++) frame[i] = _pcm[i] / 32768f;
    }
}
