namespace I76.Game.Sim;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Godot;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using I76.Game.Shell;
using I76.Game.Ui;

/// <summary>
/// Writes a stream of frames and events about the driven vehicle for another program to
/// read over UDP.
///
/// Where it goes
/// -------------
/// Only when <c>I76_TELEMETRY_UDP</c> or the shell settings name a destination. Otherwise
/// this node is never created.
///
/// One or more destinations, comma separated. Each may carry its own format:
///   host:port           — the format named by <c>I76_TELEMETRY_FORMAT</c> or the settings
///   i26@host:port
///   outsim@host:port
///   outgauge@host:port
///   localhost:4567      also fine; otherwise the address must be a numeric IPv4 one
///
/// Datagrams go out through one non-blocking socket that is never bound.
/// </summary>
public partial class TelemetryOut : Node {
    /// <summary>
    /// The configured writer, or null when nothing was asked for.
    ///
    /// This method clears the surface the HUD samples: whatever the writer is, including
    /// none, is the whole story for this session.
    /// </summary>
    public static TelemetryOut Configured() {
        Ui.DevSignals.TelemetryTargets = null;
        var stored = ShellSettings.Load();
        // A destination set in the environment wins; otherwise the value saved in the
        // shell settings applies.
        var env       = System.Environment.GetEnvironmentVariable("I76_TELEMETRY_UDP");
        var specified = !string.IsNullOrEmpty(env) ? env : stored.Telemetry;
        if (string.IsNullOrWhiteSpace(specified)) return null;
        // A default named where no @ appears is applied to every destination in the list.
        var defaultFormat = TelemetryPackets.ParseFormat(
            System.Environment.GetEnvironmentVariable("I76_TELEMETRY_FORMAT")
            ?? stored.TelemetryFormat);

        var output = new TelemetryOut { Name = "TelemetryOut", ProcessMode = ProcessModeEnum.Always };
        foreach (var item in specified.Split(',',
                     System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)) {

            var parsed = ParseTarget(item, defaultFormat);
            if (parsed is { } target)
                output._targets.Add(target);
            else
                GD.PrintErr($"telemetry: target \"{item}\" not understood " +
                            "([i26|outsim|outgauge@]host:port, a numeric address or localhost)");
        }
        // No destination parsed, so the socket and the node are released here rather than left for
        // the scene tree, which never receives them.
        if (output._targets.Count == 0) {
            output._socket.Dispose();
            output.Free();
            return null;
        }
        Ui.DevSignals.TelemetryTargets = string.Join(", ",
            output._targets.Select(x =>
                $"{x.Format.ToString().ToLowerInvariant()} to {x.Destination}"));
        GD.Print("telemetry: " + Ui.DevSignals.TelemetryTargets);
        return output;
    }

    /// <summary>
    /// "host:port" or "format@host:port" — the address being numeric IPv4 or localhost.
    ///
    /// The format is optional and comes first, separated by @; where it is absent the
    /// fallback applies, and where neither is given the target is not understood.
    /// </summary>
    public static (IPEndPoint Destination, TelemetryFormat Format)? ParseTarget(
        string item, TelemetryFormat? fallback) {
        var format = fallback;
        var at = item.IndexOf('@');
        if (at >= 0) {
            // A name a format cannot be cuts the whole target, not the target's format: a
            // typo must not silently become the right UDP write with a different dialect.
            if (TelemetryPackets.ParseFormat(item[..at]) is { } named) format = named;
            else return null;
            item = item[(at + 1)..];
        }
        // The last colon separates the port, and one in first place means an empty host.
        var colon = item.LastIndexOf(':');
        if (format == null || colon <= 0 ||
            !int.TryParse(item[(colon + 1)..], out var port) || port is < 1 or > 65535)
            return null;
        var host = item[..colon];
        var ip = host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase)
            ? IPAddress.Loopback
            : IPAddress.TryParse(host, out var a) ? a : null;
        // Only IPv4 passes, since the socket is created for InterNetwork and could not send to an
        // IPv6 address.
        return ip is { AddressFamily: AddressFamily.InterNetwork }
            ? (new IPEndPoint(ip, port), format.Value)
            : null;
    }

    public override void _Ready() {
        _driver = GetParent() as SimDriver;
        if (_driver == null) return;
        _driver.TickRan += OnTick;
        // Only a local simulation has a damage model to listen to.
        if (_driver.Remote == null &&
            _driver.Combat?.Damage is DamageModel damage)
            damage.Damaging += OnDamage;
    }

    public override void _ExitTree() {
        if (_driver != null) {
            _driver.TickRan -= OnTick;
            // Unsubscribing does not check Remote, matching the subscription in _Ready only where
            // the combat has a damage model.
            if (_driver.Combat?.Damage is DamageModel damage)
                damage.Damaging -= OnDamage;
        }
        _socket.Dispose();
    }

    private Vehicle Car    => _driver?.Player?.Sim;

    /// <summary>The driver's tick count, never negative.</summary>
    private uint TickNow => (uint)System.Math.Max(0, _driver?.Ticks ?? 0);

    /// <summary>
    /// Queues for the next send, capped rather than grown without bound: events beyond
    /// the cap are dropped.
    /// </summary>
    private void Add(TelemetryEvent e) {
        // 32 events is the most one frame carries; later ones in the same interval are lost.
        if (_events.Count < 32) _events.Add(e);
    }

    private void OnDamage(Vehicle v, DamagePacket p) {
        // Only damage to the player's own car counts, and a hit that did nothing is not reported.
        if (!ReferenceEquals(v, Car) || p.Total == 0) return;

        byte mask = 0;
        for (int i = 0; i < 4; i++)
            if (p.Ch[i] != 0) mask |= (byte)(1 << i);
        // One bit per damage channel that took a share.
        Add(new TelemetryEvent(TelemetryEventKind.Hit, mask, 0, TickNow, new System.Numerics.Vector4(p.Total, 0, 0, 0)));
    }

    /// <summary>
    /// Reads the combat events of the tick that just ran, from <paramref name="from"/> onward.
    /// </summary>
    private void OnTick(System.Collections.Generic.IReadOnlyList<CombatEvent> events, int from) {
        var car = Car;
        if (car == null || _driver == null) return;
        // A different vehicle, after a respawn or a switch, must not share a velocity history with
        // the last one.
        if (!ReferenceEquals(car, _carSeen)) {
            _carSeen = car;  _velPrev = _velCur = car.Vel;
        }
        // Done on every tick, even the first for a new car, so both samples agree then and
        // acceleration starts at zero rather than jumping across cars.
        _velPrev = _velCur;  _velCur = car.Vel;
        var playerNode = _driver.Player;
        if (playerNode != null) {
            var (prev, curr) = playerNode.TickRows;
            _rates = TelemetryPackets.BodyRates(prev, curr, _driver.Tick);
        }
        uint tick = TickNow;
        var origin = car.Pos.ToVector3();

        if (events != null) {
            // Earlier entries in the list belong to past ticks; a negative start is treated as
            // zero.
            for (int i = System.Math.Max(0, from); i < events.Count; i++) {
                switch (events[i]) {
                    case ShotFired shot:
                        if (!ReferenceEquals(shot.Shooter, car)) continue;
                        Add(new TelemetryEvent(TelemetryEventKind.Shot,
                            (byte)System.Math.Min(255u, shot.Weapon.Def.Class),
                            (ushort)System.Math.Max(0, car.Armory?.LoadOrder.IndexOf(shot.Weapon) ?? 0),
                            tick, new System.Numerics.Vector4(shot.Forward, 0)));
                        break;
                    case Explosion boom:
                        // The offset runs from the car to the blast; V holds its length first,
                        // then its three parts.
                        var away = boom.At - origin;
                        Add(new TelemetryEvent(TelemetryEventKind.Explosion, A: 0, B: 0, tick,
                            new System.Numerics.Vector4(away.Length(), away.X, away.Y, away.Z)));
                        break;
                }
            }
        }

        var step = _driver.World.Step;
        foreach (var (victim, other, impulse, dir, _) in step.Impacts) {
            if (ReferenceEquals(victim, car))
                Add(new TelemetryEvent(TelemetryEventKind.Collision,
                    (byte)(other is Vehicle ? 1 : 0),
                    0,
                    tick, new System.Numerics.Vector4(impulse.Length(), dir.X, dir.Y, dir.Z)));
        }
        // Scenery struck is marked with 2; its name is not sent.
        foreach (var (v, _, _, at, strength) in step.ObjectHits) {
            if (ReferenceEquals(v, car))
                Add(new TelemetryEvent(TelemetryEventKind.Collision, 2, 0, tick,
                    new System.Numerics.Vector4(strength, at.X, at.Y, at.Z)));
        }
    }

    public override void _Process(double delta) {
        if (_driver == null) return;

        // The rate limit is wall time: whichever machine this runs on, and whether or not
        // anything is rendering, the receiving end sees the same cadence.
        ulong now = Godot.Time.GetTicksUsec();
        // The first call fixes the zero point, so Ms and the pacer's clock both count from the
        // first frame, not from engine start; MaxValue marks "not yet set".
        if (_startUsec == ulong.MaxValue) _startUsec = now;
        if (!_pacer.Due((now - _startUsec) / 1_000_000.0)) return;

        var frame = new TelemetryFrame {
            Seq   = _seq++,
            Tick  = TickNow,
            Alpha = _driver.Alpha,
            Car   = "I26",
            Ms    = (uint)((now - _startUsec) / 1000)
        };
        // Time of the shown pose, in seconds, never negative.
        var stepLength = (float)_driver.Tick;
        // Tick is the step just finished, so the pose shown lies Alpha of the way from tick-1 to
        // tick: at Tick 10, Alpha 0.5 and a 1/60 s step, Time is 9.5/60 ≈ 0.158 s.
        frame.Time = System.Math.Max(0f, (frame.Tick - 1f + frame.Alpha) * stepLength);

        if (GetTree().Paused)              frame.Status |= TelemetryStatus.Paused;
        if (_driver.Remote != null)        frame.Status |= TelemetryStatus.Network;
        if (_driver.Remote == null &&
            _driver.Session.Cutscene)      frame.Status |= TelemetryStatus.Cutscene;

        var car = Car;
        if (car != null && _driver.Player is { } node) {
            frame.Status |= TelemetryStatus.Present;
            if (car.Flags.HasFlag(VehicleFlags.EngineOn))           frame.Status |= TelemetryStatus.EngineOn;
            if (car.Flags.HasFlag(VehicleFlags.Airborne))           frame.Status |= TelemetryStatus.Airborne;
            if (car.Flags.HasFlag(VehicleFlags.Sliding))            frame.Status |= TelemetryStatus.Sliding;
            if ((car.Flags & (VehicleFlags.Destroyed | VehicleFlags.Wrecked)) != 0) frame.Status |= TelemetryStatus.Dead;
            if (car.Flags.HasFlag(VehicleFlags.Lights))             frame.Status |= TelemetryStatus.Lights;
            if (car.Handbrake != 0)                                 frame.Status |= TelemetryStatus.Handbrake;

            (frame.Rot, frame.Pos) = node.PoseAt(frame.Alpha);
            frame.Vel    = System.Numerics.Vector3.Lerp(_velPrev, _velCur, frame.Alpha);
            // Acceleration is the change over one simulation step; a zero step would divide by
            // zero, so it falls back to zero.
            frame.Accel  = stepLength > 0
                ? (_velCur - _velPrev) / stepLength
                : default;
            frame.Rates  = _rates;
            frame.Speed  = car.Speed;
            frame.Rpm    = car.Engine.Rpm;
            // Reverse is sent as 0; forward gears are held to 1..4 whatever the engine reports.
            frame.Gear   = (byte)(car.Gear < 0 ? 0 : System.Math.Clamp(car.Engine.Gear, 1, 4));
            // Throttle carries both pedals: positive is throttle, negative is brake, and each
            // field gets only its own side, e.g. -0.4 gives Throttle 0, Brake 0.4.
            frame.Throttle = System.Math.Max(0, car.Throttle);
            frame.Brake    = System.Math.Max(0, -car.Throttle);
            frame.Steer    = car.Steer;
            frame.Health   = car.Health?.GaugeFraction() ?? 1f;
            // The order of this array sets the bit order of both masks: bit 0 front right, 1 front
            // left, 2 rear right, 3 rear left.
            var corners = new Wheel[] { car.FrontRight, car.FrontLeft, car.RearRight, car.RearLeft };
            for (int i = 0; i < 4; i++) {
                if (corners[i].Marking) frame.SkidMask |= (byte)(1 << i);
                if (corners[i].Blown)   frame.BlownMask |= (byte)(1 << i);
            }
            if (car.Definition is { Length: > 0 } definition)
                frame.Car = System.IO.Path.GetFileNameWithoutExtension(definition);
        }

        // The shell's own console sees exactly what the wire sees.
        if (DevSignals.Watching && (frame.Status & TelemetryStatus.Present) != 0) {
            var attitude = TelemetryPackets.Attitude(frame.Rot);
            DevSignals.Telemetry(Godot.Time.GetTicksUsec() / 1_000_000.0,
                attitude.Y, attitude.Z,
                System.Numerics.Vector3.Dot(frame.Accel, frame.Rot.Forward),
                System.Numerics.Vector3.Dot(frame.Accel, frame.Rot.Right),
                System.Numerics.Vector3.Dot(frame.Accel, frame.Rot.Up));
        }

        var weaponArmory = Car?.Armory;
        // A selection out of range or below zero sends an empty name rather than throwing.
        string weaponName = weaponArmory is { Selected: >= 0 and var sel } && sel < weaponArmory.Weapons.Count
            ? weaponArmory.Weapons[sel].Def.Name : "";
        // Every target receives the same frame; only the encoding differs.
        foreach (var (destination, pick) in _targets) {
            // The whole event list goes to each target, so every destination sees the same events
            // before they are cleared once below.
            int length = TelemetryPackets.Write(pick, _buf, in frame, CollectionsMarshal.AsSpan(_events), weaponName, 0);
            try { _socket.SendTo(_buf.AsSpan(0, length), SocketFlags.None, destination); }
            catch (SocketException ex)
            {
                // One line for the first failure only: per-frame spam would hide it.
                if (_errors++ == 0)
                    GD.Print($"telemetry: a send to {destination} failed " +
                             $"({ex.SocketErrorCode}); packets that cannot go are dropped");
            }
        }
        // Events are cleared only after a frame went out; between frames they pile up to the cap
        // in Add.
        _events.Clear();
    }

    private SimDriver _driver;
    private readonly System.Collections.Generic.List<(IPEndPoint Destination, TelemetryFormat Format)> _targets =
        new();

    /// <summary>
    /// Blocking off: if the receiver stops reading, a send must not stall the simulation.
    /// </summary>
    private readonly Socket   _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                                            { Blocking = false };
    private readonly byte[]   _buf = new byte[944];

    /// <summary>What has happened since the last frame went out.</summary>
    private readonly System.Collections.Generic.List<TelemetryEvent> _events = new();
    private readonly TelemetryPacer _pacer = new();
    private uint   _seq;
    private ulong  _startUsec = ulong.MaxValue;
    private System.Numerics.Vector3 _velPrev, _velCur;
    private System.Numerics.Vector3 _rates;
    private Vehicle _carSeen;
    private int    _errors;
}

/// <summary>
/// The interval between frames, measured in seconds rather than by counting calls.
///
/// Sending at sixty per second whatever the framerate: a 240Hz display must not turn
/// into 240 UDP sends a second. The limit is held against the measured time, so the
/// pacing is the same at 30 and at 240 frames per second, and a caller that stops
/// asking neither bursts on return nor spreads the gap.
/// </summary>
public sealed class TelemetryPacer {
    public const double MaxRate = 60;

    private const double Interval = 1.0 / MaxRate;
    private const double Slack    = 0.25 / MaxRate;

    /// <summary>
    /// Negative infinity makes the very first call due whatever the clock reads.
    /// </summary>
    private double _next = double.NegativeInfinity;

    public bool Due(double now) {
        // A frame arriving a hair early by the measured clock is still due.
        if (now < _next - Slack) return false;
        // When the slot is only barely gone we make up for it; when it is more than an
        // interval gone the schedule restarts from now.
        _next = (_next < now - Interval ? now : _next) + Interval;
        return true;
    }
}
