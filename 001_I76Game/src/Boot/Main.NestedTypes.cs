/*
 * Nested helper types of Main. A node reads scripted key, mouse-move, wheel and click events from
 * environment variables into lists keyed by tick. A build job uses one atomic flag to decide
 * whether the builder's finished world goes to the caller or is freed because the caller gave up.
 * A record stores dev state. A network view sends each car input, which a bot may replace, and
 * then steps a local predictor with that same input to pose the player's own car.
 */
using Godot;
using I76.Formats;
using I76.Game;
using I76.Game.Assets;
using I76.Game.Ui;
using I76.Sim;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Game.World;
using I76.Net;
using I76.Server;
using I76.Editor;
using I76.Game.Editor;
using I76.Game.Sim;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Environment = System.Environment;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    private sealed partial class PausedClock : Node
    {
        private readonly List<(int, int, Key, int)> _keys;
        private readonly List<(int, float, float)> _mouse;
        private readonly List<(int, int)> _wheel;
        private readonly List<(int, Vector2)> _clicks;

        public PausedClock()
        {
            // Entries are split on ';' and each has the form key@tick or key@from-to, so "X@5"
            // gives the span (5,5). Entries whose key ParseKey rejects are dropped, but a tick
            // that is not a number makes int.Parse throw.
            _keys = (Environment.GetEnvironmentVariable("I76_GAME_KEYS") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split('@'))
                .Where(p => p.Length == 2 && ParseKey(p[0]) != null)
                .Select(p =>
                {
                    var range = p[1].Split('-');
                    var span = range.Length == 2
                        ? (int.Parse(range[0]), int.Parse(range[1]))
                        : (int.Parse(p[1]), int.Parse(p[1]));
                    return (Span: span, Key: ParseKey(p[0]).Value);
                })
                .Select(x => (x.Span.Item1, x.Span.Item2, x.Key.Item1, x.Key.Item2))
                .ToList();

            _mouse = (Environment.GetEnvironmentVariable("I76_MOUSE") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split('@', ','))
                .Where(p => p.Length == 3 && !p[1].StartsWith('c'))
                .Select(p => (int.Parse(p[0]),
                    float.Parse(p[1], CultureInfo.InvariantCulture),
                    float.Parse(p[2], CultureInfo.InvariantCulture)))
                .ToList();

            _wheel = (Environment.GetEnvironmentVariable("I76_MOUSE") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split('@'))
                .Where(p => p.Length == 2 && p[1].StartsWith('w') && int.TryParse(p[1][1..], out _))
                .Select(p => (int.Parse(p[0]), int.Parse(p[1][1..])))
                .ToList();

            // Clicks are written tick@cX,Y and need exactly two coordinates, so "40@c100,200"
            // gives (40, (100,200)).
            _clicks = (Environment.GetEnvironmentVariable("I76_MOUSE") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split('@'))
                .Where(p => p.Length == 2 && p[1].StartsWith('c') && p[1][1..].Split(',').Length == 2)
                .Select(p => (int.Parse(p[0]),
                    p[1][1..].Split(',').Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray()))
                .Select(x => (x.Item1, new Vector2(x.Item2[0], x.Item2[1])))
                .ToList();
        }
    }

    /// <summary>
    /// Mission data that travels with a built world. Its Veg node is freed together with the world
    /// when the job was given up.
    /// </summary>
    private sealed class Ahead
    {
        public MissionSetup Setup;
        public uint Seed;
        public List<string> Roster;
        public string Requested;
        public AudioBank Audio;
        public EffectSprites Sprites;
        public PlayerCarParts Player;
        public DamageView.WreckMeshes Wrecks;
        public VegetationNode Veg;
        public int VegLevel;
    }

    private sealed class BuildJob
    {
        private MissionBuilder _builder;
        public readonly CancellationTokenSource Cancel;
        public Node3D World;
        public Ahead Ahead;
        public Exception Error;
        /// <summary>
        /// Holds 0 while undecided, 1 once the caller gives up and 2 once the builder finishes
        /// first. It only ever leaves 0 through CompareExchange, so exactly one side wins.
        /// </summary>
        private int _owner;

        public BuildJob(MissionBuilder builder)
        {
            _builder = builder;
            Cancel = new CancellationTokenSource();
        }

        /// <summary>Called by the builder when it finishes; frees the result if the job was given up.</summary>
        public void Done()
        {
            // If the old value was 0, the builder claims the result (2) and leaves World for the
            // caller. If it was 2, nothing happens. Cleanup runs only if it was 1.
            if (Interlocked.CompareExchange(ref _owner, 2, 0) != 1)
                return;
            (World ?? _builder.Root)?.Free();
            World = null;
            Ahead?.Veg?.Free();
        }

        public bool GiveUp()
        {
            // Fails once Done has claimed the result, and the caller must then take World instead
            // of discarding it.
            if (Interlocked.CompareExchange(ref _owner, 1, 0) != 0)
                return false;
            Cancel.Cancel();
            return true;
        }
    }

    private sealed record DevStoredState(string Mission, byte[] Snapshot, byte[] Salvage, int Tick, (uint, string)[] Loadout);

    private sealed partial class NetView : IRemoteSim
    {
        private readonly Dictionary<MirrorCar, int> _poses;
        private readonly bool _carsTrace;
        private readonly bool _debug;
        private readonly bool _trace;
        private int _told;
        private readonly Dictionary<Vehicle, bool> _engineOn;
        private readonly BotDriver _bot;

        public required ClientWorld World { get; init; }
        public required MeleeClient Client { get; init; }
        public required Dictionary<Vehicle, CarNode> Nodes { get; init; }
        public OwnCarPredictor Predictor { get; init; }
        public float TickAlpha { get; private set; }

        /// <summary>
        /// Truncates World.IntervalTo to a whole tick.
        /// </summary>
        public int Tick => (int)World.IntervalTo;
        public double ClockScale => Client.ClockScale;
        /// <summary>
        /// Stays true while the client has a movie name set.
        /// </summary>
        public bool Frozen => Client.MovieName != null;

        private CarNode OwnNode
        {
            // Returns null when there is no own car or when its vehicle has no node.
            get
            {
                var own = World.Own;
                if (own == null)
                    return null;
                return Nodes.GetValueOrDefault(own.Vehicle);
            }
        }

        public void SendInput(CarInput input)
        {
            if (_bot != null)
            {
                // Every car's info is fed to the bot before it picks the input, and its choice
                // replaces the caller's input.
                foreach (var car in World.Cars.Values)
                    _bot.Learn(car.Info);
                input = _bot.Next(Client);
            }
            Client.SendInput(input);

            var predictor = Predictor;
            if (predictor == null)
                return;
            // The predictor is keyed by the client's InputTick. Poses are applied only when it is
            // ready and the own car is not driven by snapshots, so snapshot positions are not
            // overwritten.
            predictor.Step(Client.InputTick, input);
            if (predictor.Ready && !World.OwnFromSnapshots)
                OwnNode?.SetPoses(predictor.PrevRot, predictor.PrevPos, predictor.Rot, predictor.Pos);

            if (_trace)
            {
                var own = World.Own?.Vehicle;
                if (own != null && Client.Snapshots.Count > 0)
                {
                    var snapshots = Client.Snapshots.Values;
                    // Compares the prediction with the last snapshot entry. If the own car is
                    // missing from it, zeros are printed for the server values.
                    var last = snapshots[snapshots.Count - 1];
                    var server = last.Cars.FirstOrDefault(c => c.Serial == World.OwnSerial);
                    GD.Print($"prediction: input {Client.InputTick} keys {input.Buttons} predicted {own.Speed:0.00} m/s at {own.Pos.X:0.00},{own.Pos.Z:0.00}; "
                        + $"server tick {last.Tick} (acked {last.AckedInput}) {(server?.Speed ?? 0f):0.00} m/s at {(server?.Pos.X ?? 0d):0.00},{(server?.Pos.Z ?? 0d):0.00}; offset {predictor.Offset:0.000} m");
                }
            }
        }
    }
}
