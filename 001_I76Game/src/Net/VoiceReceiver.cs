using System.Collections.Generic;
using I76.Net;

namespace I76.Game.Net;

/// <summary>
/// The voice heard from the host, by talker: each slot's packets go through its own jitter buffer and Opus
/// decoder, and come out as 20 ms frames of 8 kHz samples at the rate the playback asks for them.
/// </summary>
public sealed class VoiceReceiver
{
    public enum PullKind { Wait, Frame, Ended }

    readonly Dictionary<byte, (JitterBuffer Jitter, VoiceDecoder Decoder)> _talkers = new();

    public void Push(ref VoicePacket packet)
    {
        if (!_talkers.TryGetValue(packet.Slot, out var t))
            _talkers[packet.Slot] = t = (new JitterBuffer(), new VoiceDecoder());
        t.Jitter.Push(packet.Seq, packet.Flags, packet.Opus);
    }

    /// <summary>
    /// The talker's next frame into frame (160 samples). started tells whether it opens a transmission;
    /// Ended comes once when a transmission is over, Wait while there is nothing to play.
    /// </summary>
    public PullKind Pull(byte slot, float[] frame, ref bool started)
    {
        if (!_talkers.TryGetValue(slot, out var t)) return PullKind.Wait;
        var r = t.Jitter.Pull();
        switch (r.Kind)
        {
            case JitterKind.Frame:
                t.Decoder.Decode(r.Opus, false, frame);
                started = r.Started;
                return PullKind.Frame;
            case JitterKind.Lost:
                // A lost frame is rebuilt from the next one's redundancy when that is here, else concealed.
                t.Decoder.Decode(r.NextOpus, r.NextOpus != null, frame);
                started = false;
                return PullKind.Frame;
            case JitterKind.End:
                return PullKind.Ended;
            default:
                return PullKind.Wait;
        }
    }
}
