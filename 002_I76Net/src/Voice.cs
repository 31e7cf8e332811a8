using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Net;

/// <summary>One encoded microphone frame (20ms of speech), either way.</summary>
public readonly record struct VoicePacket(byte Slot, ushort Seq, VoiceFlags Flags, byte[] Opus)
{
    public void WriteUp(NetWriter w)
    { w.U8((byte)MsgType.VoiceAudio); w.U16(Seq); w.U8((byte)Flags); w.Bytes(Opus); }
    public void WriteDown(NetWriter w)
    { w.U8((byte)MsgType.VoiceFrame); w.U8(Slot); w.U16(Seq); w.U8((byte)Flags); w.Bytes(Opus); }

    public static VoicePacket ReadUp(ref NetReader r, byte slot)
    {
        ushort seq = r.U16(); var f = (VoiceFlags)r.U8();
        // Everything left in the message is the Opus payload, refused above PayloadMax.
        int n = r.Remaining; if (n > Lan.Voice.PayloadMax) throw new WireException($"voice frame of {n} bytes");
        // Only the Talking and End bits are kept; any other incoming bits are cleared.
        return new(slot, seq, f & (VoiceFlags.Talking | VoiceFlags.End), r.Bytes(n).ToArray());
    }
    public static VoicePacket ReadDown(ref NetReader r)
    {
        byte slot = r.U8(); ushort seq = r.U16(); var f = (VoiceFlags)r.U8();
        int n = r.Remaining; if (n > Lan.Voice.PayloadMax) throw new WireException($"voice frame of {n} bytes");
        return new(slot, seq, f & (VoiceFlags.Talking | VoiceFlags.End), r.Bytes(n).ToArray());
    }
}

/// <summary>
/// Who hears a talker.
/// </summary>
public static class VoiceRouting
{
    /// <summary>In a round with you (team play: on your team) and not you.</summary>
    public static bool Hears(bool teamPlay, int senderSlot, int senderTeam,
        int listenerSlot, int listenerTeam)
        => listenerSlot != senderSlot && (!teamPlay || listenerTeam == senderTeam);
}

/// <summary>
/// The chat window speaks by name, so "/mute ROB" must mean ROB. Exact match
/// wins; otherwise the string needs to be an unambiguous prefix, then an
/// unambiguous substring, so "/mute ro" still works but "/mute r" doesn't
/// silently pick a winner.
/// </summary>
public static class VoiceNames
{
    public static string? Match(IEnumerable<string> names, string typed)
    {
        var list = names.ToList();
        // Comparisons ignore case. Two names that match exactly the same way count as ambiguous
        // and fall through to the prefix test.
        var exact = list.Where(n => n.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1) return exact[0];
        var prefix = list.Where(n => n.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (prefix.Count == 1) return prefix[0];
        var sub = list.Where(n => n.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        // null when nothing matches or more than one name does.
        return sub.Count == 1 ? sub[0] : null;
    }
}

/// <summary>
/// The cap on talkable frames: a rate, not a total, plus a limit on how long one
/// unbroken talk may last. A pause of a second starts a new talk. Burst lets
/// ordinary jitter through.
/// </summary>
public sealed class VoiceLimiter
{
    public const double FramesPerSecond = 60, Burst = 12,
        MaxTalkSeconds = 30, PauseSeconds = 1;
    double _credit = Burst;
    double _last = double.NegativeInfinity;     // last arrival, talking or not
    double _talkStart = double.NegativeInfinity; // first frame of the current arc
    double _lastFrame = double.NegativeInfinity; // last frame counted, allowed or not
    bool _dropping;

    /// <summary>True if the frame may be decoded and relayed. firstDrop flags the
    /// start of a refused run so the caller can say so once, not every frame.</summary>
    public bool Allow(double now, int payload, out bool firstDrop)
    {
        firstDrop = false;
        // Credit refills at FramesPerSecond for the time elapsed, capped at Burst; the very first
        // call starts from the full burst.
        if (_last > double.NegativeInfinity)
            _credit = Math.Min(Burst, _credit + (now - _last) * FramesPerSecond);
        _last = now;

        // A gap of PauseSeconds or more since the last frame, even a refused one, starts a new
        // talk, so continuous refused sending keeps the talk clock running.
        if (now - _lastFrame >= PauseSeconds) _talkStart = now;
        // Refused frames spend no credit.
        bool ok = payload <= Lan.Voice.PayloadMax && _credit >= 1
            && now - _talkStart <= MaxTalkSeconds;
        if (ok) _credit--;
        _lastFrame = now;

        if (!ok)
        {
            // Only the first refusal of a run sets firstDrop; any allowed frame ends the run.
            firstDrop = !_dropping;
            _dropping = true;
            return false;
        }
        _dropping = false;
        return true;
    }
}

/// <summary>
/// Everyone this player isn't listening to, by slot; All mutes everyone.
/// </summary>
public sealed record VoiceIgnore(bool All, IReadOnlyList<byte> Slots)
{
    public const int MaxSlots = 64;

    public void Write(NetWriter w)
    {
        w.U8((byte)MsgType.VoiceIgnore);
        w.Bool(All);
        // Slots past MaxSlots are cut off, so the count byte fits and the reader's limit is met.
        var list = Slots.Take(MaxSlots).ToList();
        w.U8((byte)list.Count);
        foreach (byte s in list) w.U8(s);
    }

    public static VoiceIgnore Read(ref NetReader r)
    {
        bool all = r.Bool();
        int n = r.U8();
        // The count is checked before allocating, so a malformed count cannot exceed MaxSlots.
        if (n > MaxSlots) throw new WireException($"{n} ignored voices");
        var slots = new byte[n];
        for (int i = 0; i < n; i++) slots[i] = r.U8();
        return new(all, slots);
    }
}
