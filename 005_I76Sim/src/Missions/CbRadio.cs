using System;
using System.Collections.Generic;

namespace I76.Sim.Missions;

/// <summary>
/// The other team talking on the radio.
///
/// One speaker at a time: a line queues behind the one in progress
/// unless its priority lets it cut in, in which case the one in
/// progress is stopped.  When a line ends, the next one queued begins.
///
/// Priority 5 is only said when nothing else is queued; 6 is dropped
/// while a line of a priority under 5 is at the head.
///
/// This class answers only for what is queued, which line is being
/// spoken, and when lines start and are cut.  What a line holds, and
/// how long it is, the level has already decided.
/// </summary>
public sealed class CbRadio
{
    /// <summary>
    /// The cue that silences the other team's radio for the rest of the
    /// level.  It is not said itself.
    /// </summary>
    public const string StopName = "STOPCBXX";

    public const string SpeakerDiedLine = "cmike.wav";

    /// <summary>How long a background line keeps waiting before it is dropped.</summary>
    private const double ExpireMs = 10000;

    private readonly List<Line> _q;

    /// <param name="lengthSeconds">A line's length, or no answer for one that is not there.</param>
    /// <param name="speakerDead">Whether a speaker's voice has nothing to say any more.</param>
    public CbRadio(Func<string, float?> lengthSeconds, Func<object, bool> speakerDead)
    {
        this.lengthSeconds = lengthSeconds;
        this.speakerDead = speakerDead;
        _q = new();
    }
    /// <summary>What the simulation's clock reads, in milliseconds.</summary>
    public double NowMs { get; set; }

    /// <summary>Silence was cued, and every line said after it is thrown away.</summary>
    public bool Stopped { get; private set; }

    /// <summary>Nothing is being spoken and nothing is queued.</summary>
    public bool Empty => _q.Count == 0;

    /// <summary>The line being spoken, or <c>null</c> when nothing is.</summary>
    public Line? Current => _q.Count > 0 && _q[0].StartedMs >= 0 ? _q[0] : null;

    /// <summary>What is queued, head first.</summary>
    public IReadOnlyList<Line> Queue => _q;

    /// <summary>A line began being spoken.</summary>
    public event Action<Line>? Started;

    /// <summary>A line that was being spoken was cut short (it is not spoken to its end).</summary>
    public event Action<Line>? Cut;

    /// <summary>
    /// Says a line on the other team's radio: plays it, queues it for
    /// later, interrupts what is being said, or drops it.  A silence cue
    /// (<see cref="StopName"/>) cuts the radio off for good: it is
    /// dropped, and <see cref="Stopped"/> becomes true.
    /// </summary>
    public void Say(string name, object? speaker, int prio)
    {
        if (Stopped) return;

        // The stop cue is tested before the dead-speaker check, so it takes effect whatever its
        // speaker.
        if (name == StopName) { Stopped = true; return; }

        // A line from a speaker that is dead is not said.
        if (speaker != null && speakerDead(speaker)) return;

        if (_q.Count > 0)
        {
            var cur = _q[0];

            // No interrupting anything: both wait for silence.
            if (prio == 5) return;
            // Priority 6 is refused while the head is a foreground line (1 to 4), but it queues
            // behind another 5 or 6.
            if (prio == 6 && cur.Priority < 5) return;

            // Priority 1 always wins; a foreground line stops
            // whatever background line it finds ahead of it.
            if (prio == 1 || (prio < 5 && cur.Priority > 4)) Kill();
        }

        // Names are cut to 15 characters, so two names that share their first 15 characters sound
        // alike.
        var ln = new Line(name.Length > 15 ? name[..15] : name, speaker, prio, NowMs);

        if (_q.Count > 0)
        {
            // Priority 2 takes the head's place: the line there is
            // stopped and the new one is played instead.
            if (prio == 2)
            {
                // Priority 2 replaces the head but keeps the rest of the queue; Stop raises Cut
                // only if the head had already started.
                Stop(_q[0]);
                _q[0] = ln;
            }
            else
            {
                // A queued line waits for Update to bring it to the head, so StartHead is not
                // called for it here.
                _q.Add(ln);
                return;
            }
        }
        else
        {
            _q.Add(ln);
        }

        StartHead();
    }

    /// <summary>Say, but cuts anything that is being spoken — used for the screen's own lines.</summary>
    public void Play(string name, object? speaker, int prio)
    {
        Kill();
        _q.Add(new Line(name.Length > 15 ? name[..15] : name, speaker, prio, NowMs));
        StartHead();
    }

    /// <summary>Cuts whatever is being spoken and throws every queued line away.</summary>
    public void Kill()
    {
        if (_q.Count > 0) Stop(_q[0]);
        _q.Clear();
    }

    /// <summary>Advances the clock, and starts the next line when the playing one is done.</summary>
    public void Update(double nowMs)
    {
        NowMs = nowMs;

        // A while loop, so a long jump in time can finish several lines within one call, each next
        // one starting at the new NowMs.
        while (Current is { } cur && NowMs - cur.StartedMs >= cur.Length * 1000)
        {
            _q.RemoveAt(0);

            // Anything whose speaker is dead isn't said; it is
            // skipped at the end of the current one.
            while (_q.Count > 0 && _q[0].Speaker is { } sp && speakerDead(sp)) _q.RemoveAt(0);

            StartHead();
        }
    }

    /// <summary>Drops the queued lines of a speaker that died; if it was talking, a line says so.</summary>
    public void SpeakerDied(object speaker)
    {
        bool cur = Current?.Speaker == speaker;
        // When the dying speaker is talking, index 0 is kept so that Say(…, 2) below can replace
        // it and raise Cut for it.
        for (int i = _q.Count - 1; i >= (cur ? 1 : 0); i--)
            if (_q[i].Speaker == speaker) _q.RemoveAt(i);

        // This goes through Say, so when the radio is Stopped the death line is dropped as well.
        if (cur) Say(SpeakerDiedLine, null, 2);
    }

    private void Stop(Line l)
    {
        if (l.StartedMs >= 0) Cut?.Invoke(l);
    }

    private void StartHead()
    {
        while (_q.Count > 0)
        {
            var ln = _q[0];

            // A background line that has been waiting too long is given up.
            if (ln.Priority == 4 && NowMs - ln.QueuedMs > ExpireMs) { _q.RemoveAt(0); continue; }

            // A line with no known length is dropped.
            if (lengthSeconds(ln.Name) is not { } lenSec) { _q.RemoveAt(0); continue; }

            // Setting StartedMs to anything but -1 is what makes Current and Stop treat the line
            // as being spoken.
            ln.StartedMs = NowMs;
            ln.Length = lenSec;
            Started?.Invoke(ln);
            return;
        }
    }

    internal static void AuditFields(Save.SaveAudit a)
    {
        a.For<CbRadio>().Saved("_q", "NowMs", "Stopped")
         .Structural("the sound lengths and the speakers' deaths, linked by the mission build",
            "lengthSeconds", "speakerDead")
         .Transient("the host's hooks", "Started", "Cut");
        a.For<Line>().Saved("Name", "Speaker", "Priority", "QueuedMs", "StartedMs", "Length");
    }

    internal void Save(Save.SaveWriter w)
    {
        w.F64(NowMs); w.Bool(Stopped);
        w.VarU((ulong)_q.Count);
        foreach (var l in _q)
        {
            w.Str(l.Name); w.Obj(l.Speaker); w.Int(l.Priority); w.F64(l.QueuedMs);
            w.F64(l.StartedMs); w.F32(l.Length);
        }
    }

    internal void Load(Save.SaveReader r)
    {
        NowMs = r.F64(); Stopped = r.Bool();
        _q.Clear();
        // The count is capped at 16777216 so that a damaged snapshot cannot ask for an enormous
        // queue.
        for (int n = r.Count(16777216); n > 0; n--)
            _q.Add(new Line(r.Str() ?? "", r.Obj(), r.Int(), r.F64()) { StartedMs = r.F64(), Length = r.F32() });
    }

    /// <summary>One queued line: its name, its speaker and its priority.</summary>
    public sealed class Line(string name, object? speaker, int priority, double queuedMs)
    {
        /// <summary>The audio file's name (fifteen characters at the most).</summary>
        public string Name { get; } = name;

        /// <summary>The vehicle whose voice it is, or none.</summary>
        public object? Speaker { get; } = speaker;

        /// <summary>
        /// The priority: 1 cuts everything and clears the rest,
        /// 2 takes the place of the line at the head, 3 and 4 queue
        /// (cutting a line of 5 or 6), 4 expires when it waits too long,
        /// 5 and 6 wait for silence.
        /// </summary>
        public int Priority { get; } = priority;

        /// <summary>When it was asked for, in milliseconds (for expiring).</summary>
        public double QueuedMs { get; } = queuedMs;

        /// <summary>When it began being spoken, or <c>-1</c> while it is queued.</summary>
        public double StartedMs { get; set; } = -1;

        /// <summary>Its length, in seconds.</summary>
        public float Length { get; set; }

    }

    private readonly Func<string, float?> lengthSeconds;
    private readonly Func<object, bool> speakerDead;
}
