using System;
using System.Collections.Generic;
using Concentus;

namespace I76.Game.Net;

/// <summary>
/// Mono rate conversion for the CB: the mix rate down to the 8 kHz of the voice frames, and back up for
/// playback. Keeps its filter state between calls, so one stream is converted in pieces without seams.
/// </summary>
public sealed class VoiceResampler
{
    readonly IResampler _r;
    readonly int _from, _to;
    float[] _in = [], _out = [];

    public VoiceResampler(int from, int to)
    {
        _from = from;
        _to = to;
        _r = ResamplerFactory.CreateResampler(1, from, to, 5);
    }

    /// <summary>Converts the samples and appends the result.</summary>
    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        if (input.Length == 0) return;
        if (_in.Length < input.Length) _in = new float[input.Length];
        input.CopyTo(_in);
        int room = (int)((long)input.Length * _to / _from) + 32;
        if (_out.Length < room) _out = new float[room];
        int done = 0;
        while (done < input.Length)
        {
            int inLen = input.Length - done, outLen = _out.Length;
            _r.Process(0, _in.AsSpan(done, inLen), ref inLen, _out, ref outLen);
            for (int i = 0; i < outLen; i++) output.Add(_out[i]);
            if (inLen == 0 && outLen == 0) break;
            done += inLen;
        }
    }
}
