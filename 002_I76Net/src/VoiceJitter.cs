using System.Collections.Generic;
using System.Linq;

namespace I76.Net;

public enum JitterKind { Frame, /*concealed frame*/ Lost, End, Wait }
public readonly record struct JitterResult(JitterKind Kind, byte[]? Opus = null,
    byte[]? NextOpus = null /* for FEC recovery: the frame AFTER a Lost */,
    bool Started = false /* first frame of a new stream */);

/// <summary>
/// Reordering + gap handling for one sender. Frames are pulled at the rate the
/// mixer reads them.
/// </summary>
public sealed class JitterBuffer(int prebuffer = 4, int maxDepth = 12)
{
    readonly SortedDictionary<long, byte[]> _held = new();
    readonly int _prebuffer = prebuffer, _maxDepth = maxDepth;
    readonly int _silenceFrames = Lan.Voice.HoldMs / Lan.Voice.FrameMs;
    long _next, _newest, _end = long.MaxValue;
    bool _active, _playing, _started;
    int _starved;                       // consecutive empty pulls while playing
    public int Dropped { get; private set; }
    public int Lost { get; private set; }

    public bool Active => _active;   // false = no stream seen yet (or ended)
    public int Depth => _held.Count;

    long Unwrap(ushort seq)
    {
        if (!_active) return seq;
        long candidate = (_newest & ~0xFFFFL) | seq;
        // Picks whichever wrap of the 16-bit sequence lies within half the range of the newest
        // seen: newest 65535 with seq 2 gives 65538.
        if (candidate - _newest > 32768) candidate -= 65536;
        else if (_newest - candidate > 32768) candidate += 65536;
        return candidate;
    }

    public void Push(ushort seq, VoiceFlags flags, byte[] opus)
    {
        long s = Unwrap(seq);
        if (!_active)
        {
            // A new stream starts clean: nothing of an earlier one may linger.
            _active = true; _playing = false; _started = false;
            _next = s; _newest = s; _end = long.MaxValue; _starved = 0;
            _held.Clear();
        }
        // Before playback starts, an earlier frame moves the start back instead of being dropped
        // as late.
        if (!_playing && s < _next) _next = s;   // still prebuffering: the stream opens here
        // Late frames and duplicates are counted and discarded.
        if (s < _next || _held.ContainsKey(s)) { Dropped++; return; }
        if (s > _newest) _newest = s;
        _held[s] = opus;
        if ((flags & VoiceFlags.End) != 0) _end = s; // don't walk past the tail
    }

    public JitterResult Pull()
    {
        if (!_active) return new(JitterKind.Wait);
        if (!_playing)
        {
            // While prebuffering, start from the oldest frame held.
            if (_held.Count > 0 && _held.Keys.First() < _next) _next = _held.Keys.First();
            if (_held.Count < _prebuffer)
            {
                // Unless the stream's over, in which case its short tail still plays.
                if (_end == long.MaxValue || _held.Count <= 0 || !_held.ContainsKey(_end))
                {
                    // This stream has gone cold: tear down so a new stream prebuffers
                    // from its own first frame.
                    if (++_starved > _silenceFrames) Reset();
                    return new(JitterKind.Wait);
                }
            }
            _playing = true;
            _starved = 0;
        }
        // Once the span behind the newest reaches maxDepth, everything older than the last
        // prebuffer frames is dropped: newest 100 with prebuffer 4 keeps 97 and later.
        if (_newest - _next >= _maxDepth)
        {
            // Fell behind: catch up, dropping the oldest (buffer ceiling).
            long keep = _newest - _prebuffer + 1;
            foreach (long k in _held.Keys.Where(k => k < keep).ToList())
            { _held.Remove(k); Dropped++; }
            _next = keep;
        }
        // Walking past the frame marked End closes the stream.
        if (_next > _end) { Reset(); return new(JitterKind.End); }
        bool first = !_started;
        if (_held.Remove(_next, out var opus))
        { _next++; _started = true; _starved = 0; return new(JitterKind.Frame, opus, Started: first); }
        if (_held.Count == 0 && _newest < _next)
        {
            // Nothing held and nothing newer: a stream that stays silent this long ends
            // and resets.
            if (++_starved > _silenceFrames) { Reset(); return new(JitterKind.End); }
            // The first two empty pulls only wait; from the third, each pull yields a concealed
            // frame.
            return _starved > 2 ? Conceal(null) : new(JitterKind.Wait);
        }
        // Gap: frame next was lost. The next call decodes the one after it with FEC
        // guidance; this one yields PLC output hinted by the later frame, if buffered.
        _held.TryGetValue(_next + 1, out var after);
        return Conceal(after);
    }

    /// <summary>
    /// Concealment advances past the missing frame and counts it as lost.
    /// </summary>
    JitterResult Conceal(byte[]? after) { _next++; Lost++; _started = true; return new(JitterKind.Lost, NextOpus: after); }

    void Reset() { _active = _playing = false; _held.Clear(); }
}
