using System;

namespace I76.Game.Net;

/// <summary>
/// What makes a voice sound like it came over the CB: speech narrowed to the radio's band (300-3000 Hz),
/// driven into soft clipping, with a little hiss under it; and the bursts of squelch noise that open and close
/// each transmission.
/// </summary>
public sealed class RadioVoice
{
    const float Drive = 2.5f, Hiss = 0.01f;
    readonly float _rate;
    readonly Band _voice, _squelch;
    uint _noise = 0x9E3779B9;

    public RadioVoice(float rate)
    {
        _rate = rate;
        _voice = new Band(rate);
        _squelch = new Band(rate);
    }

    /// <summary>Turns one frame into radio voice, in place.</summary>
    public void Process(float[] frame)
    {
        float norm = MathF.Tanh(Drive);
        for (int i = 0; i < frame.Length; i++)
            frame[i] = MathF.Tanh(_voice.Run(frame[i]) * Drive) / norm + Noise() * Hiss;
    }

    /// <summary>The squelch burst: a short one as the channel opens, a longer fading one as it closes.</summary>
    public float[] Squelch(bool open)
    {
        var burst = new float[(int)(_rate * (open ? 0.05f : 0.16f))];
        for (int i = 0; i < burst.Length; i++)
        {
            float fade = 1f - (float)i / burst.Length;
            burst[i] = _squelch.Run(Noise()) * 0.5f * fade;
        }
        return burst;
    }

    float Noise()
    {
        _noise ^= _noise << 13;
        _noise ^= _noise >> 17;
        _noise ^= _noise << 5;
        return _noise / (float)uint.MaxValue * 2f - 1f;
    }

    /// <summary>A high-pass at 300 Hz followed by a low-pass at 3000 Hz (two second-order sections).</summary>
    sealed class Band(float rate)
    {
        readonly Section _high = new(rate, 300, true), _low = new(rate, MathF.Min(3000, rate * 0.45f), false);
        public float Run(float x) => _low.Run(_high.Run(x));
    }

    sealed class Section
    {
        readonly float _b0, _b1, _b2, _a1, _a2;
        float _x1, _x2, _y1, _y2;

        public Section(float rate, float freq, bool high)
        {
            float w = 2 * MathF.PI * freq / rate, cos = MathF.Cos(w), alpha = MathF.Sin(w) / (2 * 0.7071f);
            float a0 = 1 + alpha;
            float side = high ? (1 + cos) / 2 : (1 - cos) / 2;
            _b0 = side / a0;
            _b1 = (high ? -(1 + cos) : 1 - cos) / a0;
            _b2 = side / a0;
            _a1 = -2 * cos / a0;
            _a2 = (1 - alpha) / a0;
        }

        public float Run(float x)
        {
            float y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
            return y;
        }
    }
}
