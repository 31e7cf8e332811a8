using System;
using I76.Net;

namespace I76.Game.Net;

/// <summary>
/// Cuts 8 kHz speech into 20 ms frames, encodes each with Opus and numbers the packets. The host fills in the
/// slot, so the packets leave with slot 0.
/// </summary>
public sealed class VoiceSender
{
    readonly VoiceEncoder _enc = new();
    readonly float[] _frame = new float[Lan.Voice.FrameSamples];
    int _fill;
    ushort _seq;

    /// <summary>Sends every whole frame the samples complete; a part frame waits for the next call.</summary>
    public void Feed(ReadOnlySpan<float> pcm, Action<VoicePacket> send)
    {
        while (pcm.Length > 0)
        {
            int n = Math.Min(pcm.Length, _frame.Length - _fill);
            pcm[..n].CopyTo(_frame.AsSpan(_fill));
            _fill += n;
            pcm = pcm[n..];
            if (_fill < _frame.Length) break;
            _fill = 0;
            send(new VoicePacket(0, _seq++, VoiceFlags.Talking, _enc.Encode(_frame)));
        }
    }

    /// <summary>Closes the transmission: what is held goes out padded with silence, marked as the end.</summary>
    public void End(Action<VoicePacket> send)
    {
        _frame.AsSpan(_fill).Clear();
        _fill = 0;
        send(new VoicePacket(0, _seq++, VoiceFlags.Talking | VoiceFlags.End, _enc.Encode(_frame)));
    }
}
