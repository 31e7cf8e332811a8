using System;
using System.Collections.Generic;

namespace I76.Net
{
    /// <summary>Somebody reached the session's win condition, or its clock ran out.</summary>
    /// <param name="TimeUp">The session ended on its clock rather than on a goal.</param>
    /// <param name="Winner">Slot that reached the goal.</param>
    /// <param name="Team">Winning team.</param>
    /// <param name="Count">The winner's count in the session's goal.</param>
    public sealed record EndEvent(bool TimeUp, sbyte Winner, byte Team, int Count) : NetEvent
    {
        public override EventKind Kind => EventKind.Ended;

        protected override void Body(NetWriter w)
        {
            w.Bool(TimeUp);
            w.I8(Winner);
            w.U8(Team);
            w.VarI(Count);
        }
    }

    /// <summary>Everything that happened on one host tick, in the order it happened.</summary>
    public sealed record EventBatch(uint Tick, IReadOnlyList<NetEvent> Events)
    {
        /// <summary>Writes the wire form: a 0x04 marker byte, the fixed-width <see cref="Tick"/>,
        /// a <c>VarUint</c> event count, then each event. <paramref name="sized"/> is told each
        /// event's wire size once it has been written.</summary>
        public void Write(NetWriter w, Action<NetEvent, int>? sized = null)
        {
            // The marker is written here but never read back by Read, so whoever dispatches on it
            // must consume it before calling Read.
            w.U8(4);
            w.U32(Tick);
            w.VarU((uint)Events.Count);
            foreach (var e in Events)
            {
                // Each event's size is measured as the growth of the writer across its own Write,
                // so the callback sees only that event's bytes.
                int start = w.Length;
                e.Write(w);
                sized?.Invoke(e, w.Length - start);
            }
        }

        /// <summary>
        /// Reads the wire form back: the leading tick, the event count, then each event.
        /// </summary>
        public static EventBatch Read(ref NetReader r)
        {
            uint tick = r.U32();
            // The count is bounded at 65536 before the array is allocated, so a corrupt count
            // cannot size a huge array.
            int count = JoinAccept.Count(ref r, 65536);
            var events = new NetEvent[count];
            for (int i = 0; i < count; i++)
                events[i] = NetEvent.Read(ref r);
            return new EventBatch(tick, events);
        }
    }
}
