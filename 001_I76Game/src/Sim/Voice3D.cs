using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Assets;
using I76.Sim.Sound;

namespace I76.Game.Sim
{
    /// <summary>
    /// A positional sound. Volume comes from Ds3d.AttenuationDb instead of Godot's
    /// own model; sources out of range are culled, one-shots dropped, loops parked
    /// and resumed when back in range.
    /// </summary>
    public partial class Voice3D : AudioStreamPlayer3D
    {
        /// <summary>
        /// Shared across all voices, keyed by limit name regardless of case; entries are pruned
        /// only when a voice of that name is admitted.
        /// </summary>
        static readonly Dictionary<string, List<Voice3D>> Active = new(StringComparer.OrdinalIgnoreCase);

        public float BaseDb { get; set; }
        public float MinDistance { get; set; } = 10f;

        public Voice3D()
        {
            // Attenuation is done in Attenuate, so Godot's own distance model,
            // filter and doppler are off.
            Bus = "SFX";
            AttenuationModel = AttenuationModelEnum.Disabled;
            MaxDistance = 0f;
            MaxDb = 0f;
            AttenuationFilterCutoffHz = 20500f;
            AttenuationFilterDb = 0f;
            DopplerTracking = DopplerTrackingEnum.Disabled;
        }

        public static Voice3D OneShot(AudioStream s, float minDistance = 10f, float db = 0f)
        {
            var n = new Voice3D { Stream = s, MinDistance = minDistance, BaseDb = db };
            // A one-shot frees itself once it finishes playing.
            n.Finished += n.QueueFree;
            return n;
        }

        /// Limited one-shot, past the cap the least urgent one playing goes off
        /// for this one, unless this one is no more urgent.
        public static Voice3D OneShot(AudioStream s, string name, (int priority, int max) limits,
                                      float minDistance = 10f, float db = 0f)
        {
            var n = OneShot(s, minDistance, db);
            n._limitName = name; n._priority = limits.priority; n._max = limits.max;
            return n;
        }

        string? _limitName;
        int _priority = 50, _max = int.MaxValue;
        bool _parked, _refused;

        bool Admit()
        {
            if (_limitName == null) return true;
            if (!Active.TryGetValue(_limitName, out var list)) Active[_limitName] = list = [];
            // Freed, dying or stopped voices are removed first so they do not count against the
            // cap.
            list.RemoveAll(v => !GodotObject.IsInstanceValid(v) || v.IsQueuedForDeletion() || !v.Playing);
            if (list.Count >= _max)
            {
                // Ties in priority go to whichever is earliest in the list.
                var least = list.OrderBy(v => v._priority).First();
                // An equal priority does not displace a playing voice, so a newcomer needs a
                // strictly higher one.
                if (least._priority >= _priority) return false;
                least.Stop(); least.QueueFree(); list.Remove(least);
            }
            list.Add(this);
            return true;
        }

        /// The node path it was heard under, parent/name.
        public string Who
        {
            get
            {
                var p = GetParent();
                return p == null ? (string)Name : $"{p.Name}/{Name}";
            }
        }

        /// Set I76_AUDIO_LOG=1 to trace starts and culls.
        public static readonly bool LogEnabled = System.Environment.GetEnvironmentVariable("I76_AUDIO_LOG") == "1";
        public static void Trace(string what) { if (LogEnabled) GD.Print("[audio] " + what); }

        /// Stops the voice and forgets that it was parked, so culling will not resume it.
        public void Release() { _parked = false; if (Playing) Stop(); }

        /// Position the culling range is measured from; null turns culling off.
        public static Func<Vector3?>? Followed { get; set; }

        /// Whether the view is inside the cockpit.
        public static Func<bool>? InCockpit { get; set; }

        /// The player's car; voices parented to it may be heard unpanned and unattenuated.
        public static Func<Node>? PlayerCar { get; set; }

        public override void _EnterTree() { Cull(); Attenuate(); }

        /// a refused one-shot frees itself here rather than in OneShot, whose object
        /// is not yet in a tree.
        public void Start()
        {
            // A one-shot culled on entering the tree is already freeing itself, so it is not
            // admitted.
            if (_refused) { Trace("not started: " + Who + ", out of range"); return; }
            // Marked refused so a later Start on the same node returns early instead of admitting
            // again.
            if (!Admit()) { Trace($"not started: {_limitName}, {_max} already playing"); _refused = true; QueueFree(); return; }
            Play();
        }

        public override void _Process(double delta) { Cull(); Attenuate(); }

        /// Told "drop", "park" or "resume" on each cull decision.
        public static Action<string>? CullLog { get; set; }

        void Cull()
        {
            // Culling is skipped when nothing is followed or the node is outside a tree, where
            // GlobalPosition is not usable.
            if (Followed?.Invoke() is not Vector3 followed || !IsInsideTree()) return;
            bool beyond = !Ds3d.LoopStarts(GlobalPosition.DistanceTo(followed));
            bool bed = AudioBank.Loops(Stream);
            if (beyond && !_parked)
            {
                if (!bed)
                {
                    // a one-shot out of range is dropped for good
                    _refused = true;
                    CullLog?.Invoke("drop");
                    Trace($"cull: drop {Who} at {GlobalPosition.DistanceTo(followed):0} m");
                    Stop();
                    QueueFree();
                    return;
                }
                // A stopped loop is not parked, so it will not be restarted on return to range.
                if (!Playing) return;
                _parked = true; Stop();
                CullLog?.Invoke("park");
                Trace($"cull: park {Who} at {GlobalPosition.DistanceTo(followed):0} m");
            }
            else if (!beyond && _parked)
            {
                // A loop restarts from the beginning of its stream on resume.
                _parked = false; Play();
                CullLog?.Invoke("resume");
                Trace("cull: resume " + Who);
            }
        }

        /// The listener is the current AudioListener3D, else the viewport's camera.
        void Attenuate()
        {
            var vp = GetViewport();
            var ear = vp?.GetAudioListener3D();
            // A listener that is not current is ignored in favour of the camera.
            var listener = ear != null && ear.IsCurrent() ? (Node3D)ear : vp?.GetCamera3D();
            // A voice parented directly to the player's car is heard at the listener when
            // Ds3d.AtListener allows it for the current view.
            var mine = IsInsideTree() && GetParent() is var p && p != null && PlayerCar?.Invoke() == p
                && Ds3d.AtListener(true, InCockpit?.Invoke() ?? false);
            // Those voices are unpanned; all others get full panning.
            PanningStrength = mine ? 0f : 1f;

            // a NaN VolumeDb could silence the source for the rest of the run;
            // keep what it was rather than pass it on.
            float db = BaseDb + (listener is null || mine || !IsInsideTree()
                ? 0f
                : Ds3d.AttenuationDb(GlobalPosition.DistanceTo(listener.GlobalPosition), MinDistance));
            if (!float.IsNaN(db)) VolumeDb = db;
        }
    }
}
