/*
 * Builds a mission's playable scene as an iterator. Each yielded null is a point where a sliced
 * build hands a frame back, while an unsliced caller drains every step at once. The setup comes
 * either from a staged _ahead bundle made for the same requested car or from MakeSetup, and a
 * SimSession wrapping it drives a SimDriver node. One vehicle-to-node dictionary is shared by
 * _carNodes, the damage view and the melee callbacks, so spawns and removals keep nodes and
 * vehicles in step. After the cars exist, wrecks are prewarmed, debug or editor placement may move
 * the player and a checkpoint may resume; only then is the scene rebased on the player and the
 * player's views added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Environment = System.Environment;   // Godot also has an Environment
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Editor;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Sim.Modern;
using I76.Game.Ui;
using I76.Game.World;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Math;
using I76.Sim.Save;
using I76.Sim.Session;
using I76.Sim.Terrain;
using I76.Sim.Trip;
using I76.Sim.Vehicles;


namespace I76.Game.Boot;

public partial class Main
{
    /// <summary>
    /// The mission build as a run of steps. Each yielded step gives a frame
    /// back, so a sliced build keeps the screen alive while it runs; a boot
    /// simply walks all of them at once.
    /// </summary>
    IEnumerable<object> SpawnAsync(string requested, bool sliced = false)
    {
        // A network start takes its own spawn path.
        if (_net != null && _netAccept is { } accept)
        {
            // SpawnNetwork runs in full before the iterator ends, so a caller walking the steps
            // gets no yielded step on this path.
            SpawnNetwork(accept);
            yield break;
        }
        var source = _builder.World;
        // A staged setup made for a different car is ignored and a fresh one is built below; in
        // that case _ahead.Setup is left as it was.
        var setup = _ahead is { Setup: { } staged } a
            && a.Requested == requested              // a staged setup only serves the car it was made for
            ? staged : null;
        uint seed;
        IReadOnlyList<string> roster;
        if (setup != null)
        {
            seed = _ahead!.Seed;
            roster = _ahead.Roster;
            // Clearing Setup makes the staged setup single-use, while its seed and roster have
            // already been copied out.
            _ahead.Setup = null;
        }
        else
        {
            // Car hooks are applied only on this path, before MakeSetup reads the builder; a
            // staged setup skips this call.
            ApplyCarHooks(_builder);
            (setup, seed, roster) = MakeSetup(_builder, source, requested, _origin);
        }
        // " (clock)" is appended only when the options carry no fixed seed.
        GD.Print($"mission {_opt.Mission}: rand seed {seed}{(_opt.FixedSeed == null ? " (clock)" : "")}");
        MissionBuilder.Trace("spawn: sim world set up");

        yield return null;
        var world = setup.World;
        // _devStart keeps the player's starting x, z and heading, or null when the world has no
        // player.
        _devStart = world.Player is { } pc
            ? (pc.Pos.X, pc.Pos.Z, DevTools.HeadingOf(pc.Rot.Forward)) : null;
        // A retry takes its rate from its snapshot's header so the resumed run ticks as it was
        // saved; otherwise the shell settings' rate label chooses it.
        var session = new SimSession(setup, SessionOptions.SinglePlayer,
            _retry == null ? SimRate.FromLabel(ShellSettings.Load().SimRate)
                : SnapshotHeader.Read(_retry.Snapshot).Rate)
        {
            // What a save's header records about this run: its mission, its install,
            // the car chosen (free play only), whether a script drives it, and the melee roster.
            Build = new SessionBuild
            {
                Mission = (_opt.Mission ?? "").ToLowerInvariant(),
                Install = _opt.Install is { } installRoot
                    ? SessionBuild.InstallIdentity(new GameInstall(installRoot), _opt.Mission ?? "")
                    : 0UL,
                Car = string.IsNullOrEmpty(requested) ? null : requested,
                Script = _opt.Ai == "script",
                Melee = roster,
            },
        };
        // Publishes the session's chosen rate through the static SimClock.
        SimClock.Rate = session.Rate;
        GD.Print($"sim rate: {session.Rate.Label} Hz, tick {session.TickSeconds.ToString("0.000000", CultureInfo.InvariantCulture)} s");
        // A trip mission carries the player's car state in and collects salvage out.
        if (_launch is { Kind: GameKind.Trip } launch
            && launch.Mission.StartsWith("t", StringComparison.OrdinalIgnoreCase))
        {
            // Car state carried in from the trip is applied only when both a state and a player
            // exist.
            if (launch.State is { } carState && world.Player is { } traveller)
                carState.Apply(traveller);
            // The pool is made for every trip mission whose name starts with "t"; NoSalvage is
            // handed to the pool rather than skipping it.
            _salvage = new SalvagePool(launch.Mission, launch.NoSalvage);
            _salvage.Watch(setup.Damage, world.Player);
            if (setup.Script is { } tripScript)
            {
                // Copying into a local makes the handler add to this pool even if _salvage is
                // replaced later.
                var pool = _salvage;
                tripScript.Host.Salvaged += name => pool.Add(name, -1, true);
            }
        }
        MissionBuilder.Trace("spawn: session");

        yield return null;
        var ground = setup.Ground;
        // Audio and sprites come from _ahead when it staged them; otherwise audio is a fresh bank
        // over the builder's VFS and sprites stay null.
        var audio = _ahead?.Audio ?? new AudioBank(_builder.Vfs);
        var sprites = _ahead?.Sprites;
        if (_ahead is { } ahead)
        {
            // handed over: this build owns them now
            ahead.Audio = null;
            ahead.Sprites = null;
        }
        _script = setup.Script;
        // Movies the script asks for are played by name through PlayMovie.
        if (_script != null)
            _script.Host.Movie += name => PlayMovie(name);
        _objectives = setup.ObjectiveText;
        // Only a present player is added as a driver; a world without one runs with no driver.
        if (world.Player is { } player)
            session.AddDriver(player);
        // The I76_BOOM variable reaches the session only when its options allow debug hooks.
        if (session.Options.DebugHooks)
            session.DebugBoom = Environment.GetEnvironmentVariable("I76_BOOM");
        // Origin and CameraSubject are lambdas read on each use, so they follow later Rebase
        // calls; the subject is the player's position less _origin, or null with no player.
        _sim = new SimDriver
        {
            Session = session, Name = "Sim",
            HoldThrottle = _opt.HoldThrottle, HoldFire = _opt.HoldFire,
            Origin = () => _origin, Audio = audio,
            // the driving camera's pivot tracks the player's car
            CameraSubject = () => session.World.Player?.Pos.ToVector3() is { } at
                ? new Godot.Vector3(at.X - _origin.X, at.Y - _origin.Y, at.Z - _origin.Z)
                : null,
        };
        // A priority of -1 makes Godot process the sim node before nodes at the default priority
        // 0.
        _sim.ProcessPriority = -1;
        _sim.FlyCameraActive = () => ActiveCamera == _cam;
        // DevSignals is reset before watching is switched on and the signals are shown.
        DevSignals.Reset();
        DevSignals.Watching = DevOn;
        ShowSignals();
        AddChild(_sim);
        AddChild(new PausedClock { Owner = this, Name = "PausedClock" });
        // These settings are reused below for play options, modern physics and the checkpoint
        // policy.
        var settings = ShellSettings.Load();
        CheatMarker.Read(settings.PlayOptions);
        ApplyAudio(settings);
        ApplyPlayOptions(settings);
        ApplyGraphics(settings);
        MissionBuilder.Trace("spawn: settings applied");

        yield return null;
        // This one dictionary is held by _carNodes, the damage view and the melee handlers, so a
        // change through any of them is seen by all.
        var carNodes = new Dictionary<Vehicle, CarNode>();
        _carNodes = carNodes;
        _audio = audio;
        // With sliced set, the combat view's own ready steps are walked here, each yielded as a
        // frame of this build.
        AddCombatView(setup.Combat, null, sprites, sliced);
        if (sliced)
        {
            foreach (var step in _combatView.ReadySteps())
                yield return step;
        }
        MissionBuilder.Trace("spawn: combat view");

        yield return null;
        // The local function binds the setup's ground and serves both the starting cars and cars
        // the melee spawns later.
        CarNode SpawnNode(Vehicle v, string name) => MakeCarNode(v, name, setup.Ground);

        var origin = default(System.Numerics.Vector3);
        var label = "";
        // Every car gets a node; the player's car also records the origin and label and runs the
        // player-car setup steps, with an extra yield before them.
        foreach (var (_, carLabel, v) in setup.Cars)
        {
            var node = SpawnNode(v, carLabel);
            if (v == world.Player)
            {
                yield return null;
                origin = v.Pos.ToVector3();
                label = carLabel;
                foreach (var step in SetupPlayerCarSteps(node, v, carLabel, setup.Combat,
                             true, _ahead?.Player, sliced))
                    yield return step;
            }
            yield return null;
        }
        MissionBuilder.Trace("spawn: cars made");
        // _car still null here means no drivable player car was set up; the build ends with a
        // status note and adds no damage view, views or rebase.
        if (_car == null)
        {
            _status += "\nno drivable car";
            yield break;
        }

        // Like the sim driver, the damage view reads _origin through a lambda; wrecks staged in
        // _ahead are handed in.
        var damageView = new DamageView
        {
            Damage = setup.Damage,
            Origin = () => _origin,
            Builder = _builder,
            Cars = carNodes,
            PlacementOf = setup.PlacementOf,
            LinksOf = setup.LinksOf,
            Audio = audio,
            Ground = setup.Ground,
            Name = "Damage",
            Wrecks = _ahead?.Wrecks};
        AddChild(damageView);
        _damageView = damageView;
        MissionBuilder.Trace("spawn: damage view");
        // the player's own wreck is built now rather than on the frame the car dies
        if (_car != null) damageView.Prewarm(_car);
        MissionBuilder.Trace("spawn: car prewarmed");

        yield return null;
        // every other car's wrecks too, one name per step
        foreach (var name in setup.Cars.Where(c => !string.IsNullOrEmpty(c.Item2))
                     .Select(c => c.Item2).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Blank labels are dropped and duplicates removed ignoring case, so cars labelled "a",
            // "A" and "" prewarm "a" once.
            damageView.PrewarmWrecks(
                new[] { name }, _car?.Modern ?? true);
            yield return null;
        }
        MissionBuilder.Trace("spawn: wrecks prewarmed");

        yield return null;
        // moving gates: the scenery draws each gate node where its motion has it
        if (_builder.Scenery is { } scenery)
        {
            // Gates are keyed by placement and node name; a later node with the same pair replaces
            // an earlier one.
            var gateOf = new Dictionary<(Placement, string), GateMotion>();
            foreach (var (obj, placement) in setup.PlacementOf)
                foreach (var structure in obj.Nodes)
                    if (structure.Gate is { } gate)
                        gateOf[(placement, structure.Name)] = gate;
            // GateShift is hooked only when some gate exists; nodes without a gate get a zero
            // offset.
            if (gateOf.Count > 0)
                scenery.GateShift = (placement, nodeName) =>
                    gateOf.TryGetValue((placement, nodeName), out var gate)
                        ? gate.Offset : System.Numerics.Vector3.Zero;
        }
        if (setup.Melee is { } melee)
        {
            // The player's own car, seated by the melee, has its node already.
            melee.Spawned += (v, name) => { if (!carNodes.ContainsKey(v)) SpawnNode(v, name); };
            // A removed car's node leaves the map and is freed by QueueFree at the end of the
            // frame; a car with no node is ignored.
            melee.Removed += v =>
            {
                if (carNodes.Remove(v, out var gone))
                    gone.QueueFree();
            };
            melee.PlayerRenewed += v =>
            {
                // When the melee renews the player, _car moves to the new car's node, provided
                // that node was already made; the node shows the car as it was assembled again.
                if (carNodes.TryGetValue(v, out var renewed))
                {
                    _car = renewed;
                    damageView.Restore(renewed);
                }
            };
            // The handlers are in place before Start, so any car it spawns or removes is already
            // tracked.
            melee.Start();
            MissionBuilder.Trace("spawn: melee started");
            // The melee roster is joined with every node's label, including names the loop above
            // already prewarmed.
            damageView.PrewarmWrecks(
                melee.Roster.Concat(carNodes.Values.Select(n => n.Label)), _car?.Modern ?? true);
        }
        // I76_SPAWN_AT: "x,z,heading" places the player now; "x,z,heading@seconds" queues a stop
        if (session.Options.DebugHooks
            && Environment.GetEnvironmentVariable("I76_SPAWN_AT") is { } spawnAt
            && world.Player is { } spawned)
        {
            // Stops queued by an earlier spawn are dropped before this one's are read.
            _spawnStops.Clear();
            // For "100,200,90;300,400,0@5" the player goes at once to x 100, z 200, heading 90,
            // and (5, [300,400,0]) is queued. A stop without exactly three numbers is skipped;
            // text that is not a number makes float.Parse throw.
            foreach (var stop in spawnAt.Split(';'))
            {
                var parts = stop.Split('@');
                var at = parts[0].Split(',')
                    .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (at.Length == 3)
                {
                    if (parts.Length > 1)
                        _spawnStops.Enqueue((float.Parse(parts[1], CultureInfo.InvariantCulture), at));
                    else
                        PlacePlayer(spawned, setup.Ground, at);
                }
            }
        }
        // the level editor's playtest: the car goes where the editor asked for it
        if (EditorSession.Playtest && EditorSession.PlaytestAt is { } playAt
            && world.Player is { } tester)
        {
            // at holds x, z and heading; a successful ray replaces x and z but keeps the editor's
            // heading.
            var at = playAt;
            float? deck = null;
            // why ends null only when the ray plan succeeds; otherwise it holds the reason the car
            // stays at the pivot.
            var why = EditorSession.PlaytestNoRay;
            if (EditorSession.PlaytestRay is { } ray)
            {
                var doc = EditorSession.Doc;
                // The predicate passed to FromRay rejects points the editor document does not
                // contain.
                var plan = PlaytestSpawn.FromRay(setup.Ground, setup.Statics,
                    (x, z) => doc.Contains(x, z), ray.Item1, ray.Item2, 12000d);
                if (plan.Ok)
                {
                    at = new[] { plan.At.X, plan.At.Z, at[2] };
                    deck = plan.At.Y;
                    why = null;
                }
                else
                {
                    why = plan.Why;
                }
            }
            // PlacePlayer seats the car first; a successful ray then overrides the position with
            // the deck height it found.
            PlacePlayer(tester, setup.Ground, at);
            if (deck is { } deckY)
                tester.Pos = new Double3(at[0], deckY, at[1]);
            // With debug hooks on and I76_PLAYTEST_DECK set, the height is taken again from a
            // ground query at that x and z, overriding the deck.
            if (session.Options.DebugHooks
                && Environment.GetEnvironmentVariable("I76_PLAYTEST_DECK") is { Length: > 0 })
                tester.Pos = new Double3(at[0], setup.Ground.Query(at[0], 10000d, at[1]).Item1, at[1]);
            // origin follows the placed car so the rebase below centres on it.
            origin = tester.Pos.ToVector3();
            _playtestNote = why != null ? "Car at the camera's pivot: " + why : null;
            GD.Print($"editor playtest: car at {at[0]:0}, {at[1]:0} " +
                     $"(ground {setup.Ground.BareHeight(at[0], at[1]):0.00}) heading {at[2]:0} " +
                     $"{(why != null ? "at the pivot (" + why + ")" : "under the cursor")}, " +
                     $"{Time.GetTicksMsec() - EditorSession.SwitchedAtMs} ms after F5");
        }
        // the placeholder chase AI: every other car drives at the player
        if (_opt.Ai == "chase")
        {
            // Each non-player car chases at command speed 35, its target the player's position
            // read afresh on each call, or null once there is no player.
            foreach (var chaser in world.Vehicles.Where(c => c != world.Player))
                world.Ai[chaser] = (new AiBlock { CommandSpeed = 35f },
                    _ => world.Player?.Pos.ToVector3());
        }
        // A resumed checkpoint can move the player, so origin is re-read and play options are
        // applied again.
        if (ResumeCheckpoint(session, setup, damageView))
        {
            origin = world.Player.Pos.ToVector3();
            ApplyPlayOptions(settings);
        }

        yield return null;
        // A sliced build rebases only when the origin has moved; an unsliced build always rebases.
        if (!sliced || origin != _origin) Rebase(origin);
        MissionBuilder.Trace("spawn: rebased on the car");

        yield return null;
        foreach (var step in AddPlayerViewsSteps(world, setup.Combat, sliced))
            yield return step;
        MissionBuilder.Trace("spawn: player's views");

        yield return null;
        ResumeViews();
        // The factory is kept so modern physics can be made later for this world's player; it is
        // enabled now only when options or settings ask for it.
        _modernSetup = () => ModernPhysics.Create(world.Player!, ground);
        if (_opt.ModernPhysics || settings.ModernPhysics) EnableModern(true);
        SetCheckpointPolicy(settings, _resumed);
        // I76_CHECKPOINT_HOLD: a resumed run starts with the modern physics held off
        if (_resumed && _modern != null && Environment.GetEnvironmentVariable("I76_CHECKPOINT_HOLD") == "1") _modern.Enabled = false;
        // For example, two objects with 3 and 5 nodes, one a structure, read "2 colliders (8
        // polygons, 1 drive-on structures)".
        var map = setup.Statics;
        _status += $"\n{map.Objects.Count} colliders ({map.Objects.Sum(o => o.Nodes.Count)} polygons, " +
                   $"{map.Objects.Count(o => o.IsStructure)} drive-on structures)";
        // The AI part names the script with its VM thread count (0 with no VM), the chase
        // placeholder, or "parked".
        _status += $"\n{world.Vehicles.Count} cars simulated; AI: " +
                   (_script != null ? $"the mission script ({_script.Vm?.Threads.Count ?? 0} threads)"
                          : _opt.Ai == "chase" ? "placeholder chase" : "parked");
        // label comes from the car loop; origin is the player's start unless the playtest or a
        // checkpoint moved it.
        _status += $"\ndriving {label} at {origin.X:0},{origin.Y:0.0},{origin.Z:0} " +
                   $"-- keys as Control Configuration has them (input.map; the original drives on the numpad), Ctrl+F5 free camera, C poetry, ` mirror, " +
                   $"Esc menu, Ctrl+Q quit";
    }
}
