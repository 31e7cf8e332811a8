/*
 * Drives the networked client's view each frame. Advance steps the world from received snapshots,
 * then lets the own-car predictor reconcile and smooth. It then pushes changed car poses and
 * visibility to their scene nodes, and starts or stops engine sounds when the running flag
 * changes. Play sends sound and misfire events to those same nodes. Debug output is switched by
 * environment variables that are read once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Assets;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Net;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using Environment = System.Environment;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    private sealed partial class NetView : IRemoteSim
    {
        public NetView()
        {
            // Any non-empty value other than "0" turns on debug prints; only the exact value "2"
            // also turns on tracing.
            var d = Environment.GetEnvironmentVariable("I76_NET_DEBUG");
            _debug = d is { Length: > 0 } && d != "0";
            _trace = Environment.GetEnvironmentVariable("I76_NET_DEBUG") == "2";
            // A bot driver exists only when I76_NET_BOT is exactly "1"; any other value leaves it
            // null.
            _bot = Environment.GetEnvironmentVariable("I76_NET_BOT") == "1" ? new BotDriver() : null;
            _poses = new();
            _engineOn = new();
        }

        public float Advance(double delta, float tickAlpha)
        {
            TickAlpha = tickAlpha;
            // How far between the two latest inputs the red car drew — sampled ahead on
            // the server by the same number, or it would drag back the moment you steered.
            World.InputAlpha = tickAlpha;
            World.Hold = Frozen;
            // While frozen, the world is advanced by zero time and the method returns at once, so
            // prediction, pose pushes and engine sound changes all wait for that frame.
            if (Frozen)
            {
                World.Advance(0, Client);
                return World.Alpha;
            }
            // While a cutscene runs the own car follows the snapshots like everyone else.
            World.OwnFromSnapshots = World.Session.Cutscene;
            World.Advance(delta, Client);
            if (Predictor is { } p)
            {
                var before = p.Reconciles;
                p.Reconcile();
                p.Smooth(delta);
                // A correction is printed only when a reconcile happened this frame and moved the
                // car by more than the tolerance; smaller corrections stay silent.
                if (_debug && p.Reconciles != before && p.LastCorrection > p.Tolerance)
                    GD.Print($"prediction: correction {p.LastCorrection:0.000} m "
                             + $"(server tick {Client.NewestTick}, acked {Client.AckedInput} "
                             + $"of {Client.InputTick}, off by {p.LastError:0.000} m)");
                // Integer division prints the summary once per 600 reconciles: going from 1199 to
                // 1200 changes the quotient from 1 to 2, which differs from _told and prints once.
                if (_debug && p.Reconciles / 600 != _told)
                {
                    _told = p.Reconciles / 600;
                    var shots = p.Shots is { } s
                        ? $"; shots: {s.Predicted} drawn at once, {s.Rejected} taken back, "
                          + $"{s.Adopted} the server's drawn, {s.HandedOver} handed over"
                        : "";
                    GD.Print($"prediction: {p.Compared} compared, {p.Corrections} off by more "
                             + $"than {p.Tolerance * 100:0} cm, {p.Inexact} not exact, max "
                             + $"{p.MaxError:0.000} m, {p.Snaps} snaps; clock "
                             + $"{Client.ClockScale:0.000}{shots}");
                }
            }
            if (_carsTrace)
                foreach (var m in World.Cars.Values)
                    if (m.Drawn is { } d && m.Info.Serial != World.OwnSerial)
                        GD.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"cars: {Time.GetTicksUsec()} {m.Info.Serial} {d.Item2.X:0.000} {d.Item2.Y:0.000} {d.Item2.Z:0.000} "
                            + $"speed {m.Vehicle.Speed:0.00} interval {m.Track.Interval} extra {m.Track.Extra:0.00} "
                            + $"offset {m.Track.Offset.Length():0.000} extrapolated {m.Track.Extrapolated} "
                            + $"lead {m.Track.Lead:0.00}"));
            foreach (var m in World.Cars.Values)
                if (Nodes.GetValueOrDefault(m.Vehicle) is { } n)
                {
                    var pose = m.PoseVersion;
                    // A node receives new poses only when the car's pose version differs from the
                    // last one recorded; a car not yet recorded compares against the default
                    // value.
                    if (_poses.GetValueOrDefault(m) != pose)
                    {
                        _poses[m] = pose;
                        // The prediction owns the own car's place between snapshots: pushing
                        // whole ones at it again would undo its own correction.
                        if (Predictor is not { Ready: true } || m != World.Own
                            || World.OwnFromSnapshots)
                            n.SetPoses(m.PrevRot, m.PrevPos, m.Rot, m.Pos);
                    }
                    n.Visible = m.Present;
                    // An engine that started or stopped since the last frame starts or stops
                    // its sound; a destroyed engine stays quiet.
                    var on = (m.Vehicle.Flags & CarFlags.EngineRunning) != 0;
                    // The first frame a vehicle is seen only records its engine state, so no sound
                    // starts or stops just because a car appeared.
                    if (_engineOn.TryGetValue(m.Vehicle, out var was) && was != on)
                    {
                        if (on && (m.Vehicle.Flags & CarFlags.EngineDestroyed) == 0) n.RestartEngine();
                        else if (!on) n.StopEngine();
                    }
                    _engineOn[m.Vehicle] = on;
                }
            // Entries for cars that left the world are swept only after the map exceeds the car
            // count by more than 16, so the scan doesn't run every frame.
            if (_poses.Count > World.Cars.Count + 16)
                foreach (var gone in _poses.Keys.Where(k => !World.Cars.ContainsValue(k)).ToList())
                    _poses.Remove(gone);
            return World.Alpha;
        }

        public void Play(NetEvent e, AudioBank audio)
        {
            switch (e)
            {
                // A sound plays only when the serial resolves to a car that has a scene node;
                // otherwise the event is dropped.
                case SoundEvent { Car: var serial } s when World.Car(serial) is { } v
                    && Nodes.GetValueOrDefault(v) is { } m:
                    // The own car's sounds play as one-shots; other cars' through their
                    // voice, except the landing thump.
                    if (serial == World.OwnSerial) m.OneShot(audio.Get(s.Name), 0);
                    else if (s.Name != "vland.wav")
                        m.Voice(audio.Get(s.Name), 10f);
                    break;
                case MisfireEvent { Car: var serial }:
                    // Misfires make a sound only for the own car, and only once its node exists.
                    if (serial == World.OwnSerial && World.Own is { } ownCar
                        && Nodes.GetValueOrDefault(ownCar.Vehicle) is { } mNode)
                        mNode.OneShotSingle("wmiss.wav", audio.Get("wmiss.wav"));
                    break;
            }
        }
    }
}
