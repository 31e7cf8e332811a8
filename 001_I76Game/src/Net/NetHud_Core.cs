using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using I76.Net;
using I76.Net.Hud;
using I76.Server;
using I76.Sim.Missions;

namespace I76.Game.Net;

public partial class NetHud
{
    /// <summary>
    /// The burst size and window are exposed for the feed to use.
    /// </summary>
    public const int FeedBurst = 4;
    public const double FeedWindow = 2d;

    readonly HudFeed _feed = new();
    readonly Dictionary<int, string> _slotNames = new();
    readonly HashSet<int> _gone = new();
    readonly BoardLock _lock = new();
    readonly NetHudDemo _demo = NetHudDemo.FromEnvironment();

    /// <summary>
    /// The HUD's clock, in seconds.
    /// </summary>
    double _t;
    /// <summary>
    /// The board page shown.
    /// </summary>
    int _boardPage;
    /// <summary>
    /// The scoreboard is up this frame.
    /// </summary>
    bool _boardUp;
    /// <summary>
    /// The slot the board cursor points at, -1 for none.
    /// </summary>
    int _cursor = -1;
    /// <summary>Whether the board has been seen at all.</summary>
    bool _boardSeen;
    /// <summary>
    /// When we died on the HUD clock; null while alive.
    /// </summary>
    double? _deadAt;
    (string Name, int Team, bool Suicide)? _killer;
    NetHudFrame.EndInfo _end;
    /// <summary>The driver picked for booting, waiting on the host's answer.</summary>
    (byte Slot, string Name)? _boot;

    /// <summary>
    /// Required so the HUD can never run without a client or world, which nearly every path reads.
    /// </summary>
    public required MeleeClient Client { get; init; }
    public required ClientWorld World { get; init; }
    /// <summary>The world's prediction, read for the debug line.</summary>
    public OwnCarPredictor Predictor { get; init; }
    /// <summary>The server's view of the host game, printed once on a change;
    /// null away from a host.</summary>
    public Func<string> HostStatus { get; init; }
}
