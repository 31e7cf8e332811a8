/*
 * Turns the command line into a ServerOptions record, finds and checks the game install and its
 * arenas, builds a NetMeleeServer, and runs it until Ctrl+C, SIGTERM, SIGHUP, a server fault, or
 * the end of a game that does not carry on. A separate --bots-to mode skips all of that and only
 * runs benchmark clients against a port that is already open. While the server runs, a background
 * task reads console lines as admin commands or chat, and the main thread checks the server once a
 * second. FindGame and FirstArena supply the install folder and the starting arena when the flags
 * leave them out.
 */
using I76.Formats.Installers;
using I76.Formats.Vfs;
using I76.Net.Anet;
using I76.ServerTool;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Server;
using System.Globalization;
using System.Runtime.InteropServices;

// I26-server: an I76 melee or co-op game with no GUI, run from a console.
// The game comes from --install, from I76_INSTALL, or from the places I26 looks for it.
// --help lists the flags.

class Program
{
    static int Main(string[] args) => Run(args);

    static int Run(string[] args)
    {
        List<string> rv = [.. args];
        // Gives the word after the first occurrence of flag n. It gives null if the flag is
        // missing or is the last word, so a repeated flag only counts once here.
        string? V(string n) => rv.IndexOf(n) is >= 0 and int r && r + 1 < rv.Count ? rv[r + 1] : null;
        // A flag that is present but not a whole number makes int.Parse throw, which ends the
        // program. Only an absent flag falls back to the default d.
        int Num(string n, int d) => V(n) is { } v ? int.Parse(v, CultureInfo.InvariantCulture) : d;
        if (rv.Contains("--help") || rv.Contains("-h"))
        {
            Console.WriteLine("i26-server [--install DIR] [--game i76|nitro] [--coop MISSION] [--arena m05] [--port 7676] [--max 32] [--autostart] [--start-when N] [--ai N] [--teams] [--max-score S] [--time-limit SECONDS] [--name NAME] [--kind combat|race|ctf] [--goal laps|captures|points|kills] [--goal-value N|unlimited] [--ctf-teams 2-4] [--rate 20|24|25|28|30|40|60] [--upload MBIT] [--seed N] [--password WORD] [--restrict a,b,c] [--hidden] [--bot-car N=MODEL[:VARIANT]]... [--bot-cars-file PATH] [--invite-only] [--rotate a,b,c] [--once] [--round-pause 15] [--anet HOST[:PORT]]... [--share-maps|--no-share-maps] [--no-car-reset] [--no-cb] [--crosshair] [--coop-damage F] [--coop-scale N] [--coop-rolling-start] [--no-ignition-off] [--turrets] [--turrets-1997] [--map-max-mb 16] [--map-rate 256] [--bots N] [--bots-ai N] [--bot-skill easy|normal|vigilante] [--bots-to PORT] [--bots-lag MS[,LOSS[,SPREAD]]]");
            return 0;
        }

        // --bots-to PORT: only benchmark clients, against a server already listening on that port.
        if (V("--bots-to") is { } endpoint)
        {
            // --rate is read here as well as in the options below, so these clients tick at the
            // same rate the server would use. With no --bots, eight clients are started.
            SimRate rate = SimRate.FromLabel(Num("--rate", SimRate.Default.Label));
            using Bots bots = new(int.Parse(endpoint, CultureInfo.InvariantCulture), Num("--bots", 8), rate.TickSeconds, V("--bots-lag"), l => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {l}"), V("--password") ?? "");
            using ManualResetEventSlim stop = new();
            // Setting Cancel keeps the runtime from killing the process, so stop is set and the
            // using declarations dispose the bots before Run returns.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();
            return 0;
        }

        // --install wins over I76_INSTALL. A path that names no folder is an error, not a cue to
        // search.
        string? install = V("--install") ?? Environment.GetEnvironmentVariable("I76_INSTALL");
        if (install == null || !Directory.Exists(install))
        {
            if (install != null) { Console.Error.WriteLine("no such folder: " + install); return 2; }
            // Only when neither --install nor I76_INSTALL is given is the game searched for. Any
            // --game value other than i76 or nitro throws, and a failed search exits with 2.
            if ((install = FindGame(V("--game")?.ToLowerInvariant() switch { "i76" => GogGame.I76, "nitro" => GogGame.Nitro, null => null, _ => throw new ArgumentException("--game is i76 or nitro") })) is null) return 2;
        }
        // --coop names the mission, which is played in place of an arena.
        string? coop = V("--coop") is { } co ? RoundPlan.Normalize(co).ToLowerInvariant() : null;
        // Precedence: a --coop mission, then --arena, then the install's default from FirstArena.
        string arena = coop ?? V("--arena") ?? FirstArena(install);
        string? coopRotate = V("--rotate");
        IReadOnlyList<string> rotate = coopRotate == null ? Array.Empty<string>() : RoundPlan.ParseRotation(coopRotate);
        // --rotate with no --arena starts on the rotation's first round rather than on the default one; a co-op game has no rounds.
        if (V("--arena") == null && coop == null && rotate.Count > 0) arena = rotate[0];
        // The arena goes by its file name, as the check below and the rotation's entries do.
        arena = RoundPlan.Normalize(arena);
        // Every rotation entry and the starting arena must exist in the install before anything is
        // built. One missing name exits with code 2 and names the entry as it was typed.
        GameInstall check = new(install);
        foreach (string a in rotate.Append(arena))
            if (check.FindMission(RoundPlan.Normalize(a)) == null)
            { Console.Error.WriteLine("no arena " + a + " in " + install); return 2; }

        (MeleeKind knownKind, int knownTeams) = ServerOptions.KindOf(arena);
        WeaponRestrictions restrict = WeaponRestrictions.None;
        if (V("--restrict") is { } restrictFlag)
        {
            // Parse gives null and a reason when the list does not check out against the game's
            // assets. The reason is printed after "--restrict: ".
            if (WeaponRestrictions.Parse(restrictFlag, new AssetVfs(check), out string problem) is not { } parsed)
            { Console.Error.WriteLine("--restrict: " + problem); return 2; }
            restrict = parsed;
        }
        // --bot-car and the lines of --bot-cars-file: the car for bot N, held in bot order.
        List<string> botChoices = new();
        // Collects the word after every --bot-car, unlike V, which would keep only the first.
        IEnumerable<string> botCars = rv.Select((x, i) => (x, i)).Where(t => t.x == "--bot-car" && t.i + 1 < rv.Count).Select(t => rv[t.i + 1]);
        // Text after # on each file line is a comment and is dropped before parsing.
        IEnumerable<string> fileCars = V("--bot-cars-file") is { } file ? File.ReadAllLines(file).Select(l => l.Split('#')[0]) : Array.Empty<string>();
        foreach (string line in botCars.Concat(fileCars))
        {
            if (line.Trim().Length == 0) continue;
            string[] f = line.Split('=', 2);
            // N must be 1 to 64. The right side must either parse as a car spec or be one of the
            // placeholders "-", empty, or "random". Because && binds tighter than ||, a line fails
            // only when both of those tests fail.
            if (f.Length != 2 || !int.TryParse(f[0].Trim(), out int n) || n < 1 || n > 64
                || MeleeHost.ParseCarSpec(f[1]) == null && f[1].Trim().ToLowerInvariant() is not ("-" or "" or "random"))
            { Console.Error.WriteLine($"--bot-car: \"{line.Trim()}\" is not N=MODEL[:VARIANT] (N from 1 to 64)"); return 2; }
            while (botChoices.Count < n) botChoices.Add("");
            botChoices[n - 1] = f[1].Trim();
        }

        // Flags that pick an enum are matched without regard to case, and an unknown name throws.
        // Co-op and melee get different defaults: co-op uses a lobby unless --autostart, ignores
        // the rotation, and defaults to 4 seats. Melee runs repeated rounds unless --once and
        // defaults to 32 seats. --upload is in megabits, so 10 gives 10 × 1,000,000 / 8 =
        // 1,250,000 bytes per second. The map limits are in MiB and KiB: the defaults give
        // 16,777,216 bytes and 262,144 bytes per second.
        ServerOptions o = new()
        {
            Kind = V("--kind") is { } kind ? Enum.Parse<MeleeKind>(kind, true) : knownKind,
            Goal = V("--goal") is { } goal ? Enum.Parse<MeleeGoal>(goal, true) : MeleeGoal.None,
            GoalValue = V("--goal-value") is "unlimited" or "none" ? 0 : Num("--goal-value", 0),
            CtfTeams = int.Clamp(Num("--ctf-teams", knownTeams), 2, 4),
            Install = install, Arena = arena, Coop = coop,
            Lobby = coop != null && !rv.Contains("--autostart"),
            LobbyMinPlayers = int.Clamp(Num("--start-when", 1), 1, 8),
            Rotation = coop != null ? Array.Empty<string>() : rotate,
            Rounds = coop == null && !rv.Contains("--once"),
            RoundPause = int.Clamp(Num("--round-pause", 15), 1, 255),
            Port = Num("--port", I76.Net.Protocol.DefaultPort),
            MaxPlayers = coop != null ? int.Clamp(Num("--max", 4), 1, I76.Net.Protocol.MaxCoopSeats) : int.Clamp(Num("--max", 32), 1, I76.Net.Protocol.MaxSeats),
            UploadBytesPerSecond = (long)(Math.Max(0d, double.Parse(V("--upload") ?? "0", CultureInfo.InvariantCulture)) * 1_000_000 / 8),
            Ai = int.Max(0, Num("--ai", 0)),
            Bots = int.Clamp(Num("--bots-ai", 0), 0, 64),
            BotChoices = botChoices,
            BotSkill = V("--bot-skill") is { } skill ? Enum.Parse<BotSkill>(skill, true) : BotSkill.Normal,
            TeamPlay = rv.Contains("--teams"),
            MaxScore = Num("--max-score", 0), TimeLimit = Num("--time-limit", 0),
            Seed = Num("--seed", (int)RandSeed.FromClock()),
            Name = V("--name") ?? (coop != null ? "I76 co-op " + coop : "I76 melee"),
            Password = V("--password") ?? "",
            Restrictions = restrict,
            AllowHidden = rv.Contains("--hidden"),
            AllowTurrets = rv.Contains("--turrets"),
            AllowCarReset = !rv.Contains("--no-car-reset"),
            AllowCb = !rv.Contains("--no-cb"),
            AllowCrosshair = rv.Contains("--crosshair"),
            CoopDamage = V("--coop-damage") is { } df
                ? CoopSetup.ParseDamageFactor(df) ?? throw new ArgumentException("--coop-damage " + df + ": one of 0.5, 0.75, 1, 1.5")
                : 1f,
            CoopScale = int.Clamp(Num("--coop-scale", 0), 0, 3),
            CoopRollingStart = rv.Contains("--coop-rolling-start"),
            IgnitionStaysOn = rv.Contains("--no-ignition-off"),
            Turrets1997 = rv.Contains("--turrets-1997"),
            InviteOnly = rv.Contains("--invite-only"),
            Rate = SimRate.FromLabel(Num("--rate", SimRate.Default.Label)),
            ShareMaps = !rv.Contains("--no-share-maps"),
            MapMaxBytes = int.Clamp(Num("--map-max-mb", 16), 1, 256) * 1024L * 1024L,
            MapBytesPerSecond = int.Clamp(Num("--map-rate", 256), 8, 100000) * 1024,
        };
        // The total map rate is at least 1,048,576 bytes per second, or the per-transfer rate if
        // that is higher. For example, --map-rate 2048 gives 2,097,152.
        o = o with { MapTotalBytesPerSecond = Math.Max(o.MapBytesPerSecond, 2 * 512 * 1024) };

        Say($"{o.Name}: building {o.Arena} from {o.Install}, seed {o.Seed}");
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        // Building the server builds the arena world, and that is the time reported in the ready
        // message below.
        NetMeleeServer server = new(o);
        // The finally disposes the server on every way out, including the early return for a bad
        // --anet address.
        try
        {
            server.Log += Say;
            if (o.Rotation.Count > 0) Say("rounds rotate through " + string.Join(", ", rotate));
            // In melee, bots are among the world's vehicles, so the AI car count subtracts them.
            Say(o.Coop != null
                ? $"co-op mission {o.Coop} ready in {timer.ElapsedMilliseconds} ms: {server.Host.Setup.World.Vehicles.Count} cars; listening on UDP {server.Port}, up to {o.MaxPlayers} players{(o.Password.Length > 0 ? ", password-protected" : "")}; " +
                  (o.Lobby ? "the lobby starts the mission when " + (o.LobbyMinPlayers <= 1 ? "the players here are" : $"{o.LobbyMinPlayers} or more players are") + " all ready (the console's start forces it)" : "the mission starts with the first player")
                : $"{o.Arena} ready in {timer.ElapsedMilliseconds} ms: {server.Host.Setup.World.Vehicles.Count - server.Host.Bots.Count} AI cars{(server.Host.Bots.Count > 0 ? $", {server.Host.Bots.Count} bots" : "")}, {server.Host.Game.Spawns.Count} spawn points; " +
                  $"listening on UDP {server.Port}, up to {o.MaxPlayers} players{(o.TeamPlay ? ", teams" : "")}{(o.MaxScore > 0 ? $", to {o.MaxScore} points" : "")}{(o.TimeLimit > 0 ? $", {o.TimeLimit} s" : "")}{(o.Password.Length > 0 ? ", password-protected" : "")}{(o.Restrictions.IsEmpty ? "" : $", restricted {o.Restrictions}")}{(o.AllowHidden ? ", hidden weapons and cars allowed" : "")}");
            if (server.MapNote is { } mapNote) Say(mapNote);

            // --anet: the listings the game is announced on.
            List<(string host, int port)> where = [];
            // Stops one short of the end so that rv[k+1] always exists. Every --anet occurrence is
            // collected, not just the first.
            for (int k = 0; k < rv.Count - 1; k++)
                if (rv[k] == "--anet")
                {
                    if (!AnetClient.TryParse(rv[k + 1], out string anetHost, out int anetPort)) { Console.Error.WriteLine("--anet: no address: " + rv[k + 1]); return 2; }
                    where.Add((anetHost, anetPort));
                }
            // A listing on the default listing port is shown by host name alone.
            if (where.Count > 0) { server.ListOn(where); Say("listing the game on " + string.Join(", ", where.Select(x => x.Item2 == AnetWire.ServerPort ? x.Item1 : $"{x.Item1}:{x.Item2}"))); }

            using ManualResetEventSlim done = new();
            // All three handlers cancel the default termination and only set done. The wait loop
            // then ends, and the using declarations and the finally clean up.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            using var hup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, c => { c.Cancel = true; done.Set(); });
            // The benchmark clients are created after Start and use the port the server actually
            // holds.
            server.Start();
            // --bots N: N benchmark clients playing on this server.
            int bot = Num("--bots", 0);
            using Bots? bots = bot > 0
                ? new(server.Port, bot, server.Host.Session.TickSeconds, V("--bots-lag"), Say, o.Password)
                : null;
            if (o.InviteOnly) Say("invite only: each join is asked about here; answer y (let in), n (turn away) or s (ask about the next first)");
            server.InviteAsked += name => Say($"*** Let {name} join the game? (y / n / s; turned away in 30 s)");
            // Lines read from the console are commands, or else chat.
            Task.Run(() => { while (!done.IsSet && Console.ReadLine() is { } line) if (line.Trim() is { Length: > 0 } t && !RunCommand(t)) server.Chat(t); });
            bool RunCommand(string t)
            {
                // Leading slashes are stripped, so "kick Bob" and "/kick Bob" are the same
                // command. Everything after the first space is the argument, trimmed.
                string[] words = t.TrimStart('/').Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "", rest = words.Length > 1 ? words[1].Trim() : "";
                switch (verb)
                {
                    // The server call's result, when not null, is printed in place of the success
                    // text. The same pattern holds for ban, unban, the CB mute commands and start.
                    case "kick" or "boot" when rest.Length > 0: Say(server.Kick(rest) ?? "booted " + rest); return true;

                    case "ban" when rest.Length > 0:
                        Say(server.Ban(rest) ?? "banned " + rest + " for the rest of the game"); return true;

                    // A bare "ban" lists the bans just as "bans" does. "bans" with an argument
                    // matches no case and goes to chat unless it starts with a slash.
                    case "ban" or "bans" when rest.Length == 0:
                        Say(server.Banned.Count == 0 ? "nobody is banned" : "banned: " + string.Join(", ", server.Banned)); return true;

                    case "unban" when rest.Length > 0: Say(server.Unban(rest) ?? "lifted the ban on " + rest); return true;

                    case "cbmute" or "cbunmute" when rest.Length > 0:
                        Say(server.CbMute(rest, verb == "cbmute") ?? (verb == "cbmute" ? "muted " + rest + " on the CB for everyone" : "unmuted " + rest + " on the CB")); return true;

                    case "cbmute" when rest.Length == 0:
                        Say(server.CbMuted.Count == 0 ? "nobody is muted on the CB" : "muted on the CB: " + string.Join(", ", server.CbMuted)); return true;

                    case "who" or "players" when rest.Length == 0:
                        foreach ((string n, string name, bool ready) in server.LobbyPlayers) Say($"  lobby  {n}  {name}{(ready ? "  ready" : "")}");
                        // The seat and bot lines are built into a list inside server.Invoke, and
                        // only then printed. Players come first, then bots.
                        foreach (string line in server.Invoke(h => h.Seats.Select(x => $"  {x.Slot,2}  {x.Name}  {x.Actor.Score} points, {x.Actor.Kills} kills, {x.Actor.Deaths} deaths, {x.Rtt} ms{(x.Actor.Destroyed ? ", dead" : "")}").Concat(h.Bots.Select(b => $"  {b.Slot,2}  {b.Name}  {b.Player.Score} points, {b.Player.Kills} kills, {b.Player.Deaths} deaths, bot{(b.Player.Destroyed ? ", dead" : "")}")).ToList())) Say(line);
                        return true;

                    // These answers are commands only while a join is waiting. Otherwise a plain
                    // "y" or "no" is sent as chat.
                    case "skip" or "yes" or "no" or "n" or "s" or "y" when rest.Length == 0 && server.InvitesWaiting > 0:
                        // The first letter decides: y and yes allow, n and no refuse, s and skip
                        // hold.
                        InviteAnswer a = char.ToLowerInvariant(verb[0]) == 'y' ? InviteAnswer.Allow : char.ToLowerInvariant(verb[0]) == 'n' ? InviteAnswer.Refuse : InviteAnswer.Hold;
                        if (server.AnswerInvite(a) == null) Say("nobody is waiting to join");
                        return true;

                    // Outside a co-op lobby, "start" is sent as chat.
                    case "start" when rest.Length == 0 && server.InLobby: Say(server.StartLobby(true) ?? "the mission starts"); return true;

                    case "say" when rest.Length > 0: server.Chat(rest); return true;

                    // "/help" with anything after it, or a bare "help", shows the list. "help me"
                    // without a slash is chat.
                    case "help" when t.StartsWith('/') || (rest.Length == 0 && words.Length == 1): Say("commands: kick NAME|SLOT, ban NAME|SLOT / unban NAME / bans (refused rejoins for the rest of the game), cbmute NAME / cbunmute NAME (a player's CB voice, for everyone), start (a co-op lobby), players, y / n / s (an invite-only join), say TEXT; any other line is chat"); return true;

                    default:
                        // Lines that start with a slash are never sent as chat, even when unknown.
                        if (t.StartsWith('/')) { Say("unknown command " + t + "; /help lists them"); return true; }
                        return false;
                }
            }
            string? anetNote = null;
            // Wakes once a second to check the server until a signal sets done.
            while (!done.Wait(1000))
            {
                // A server fault exits with code 1, so a supervising process can tell it from a
                // normal stop.
                if (server.Fault is { } fault) { Say("the server stopped on an error (above)"); return 1; }
                // The listing's status is reported each time it changes.
                if (server.AnetStatus is { } anetNow && anetNow != anetNote) { Say("anet: " + anetNow); anetNote = anetNow; }
                // When the server will not carry on and OverAt is set, the process exits 20
                // seconds after that time. OverAt is compared in Stopwatch seconds.
                if (!server.CarriesOn && server.OverAt is { } over && System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency - over > 20) break;
            }
            // Returning 0 here still runs the finally, after the bot clients and the signal
            // registrations are disposed.
            Say("stopping");
            return 0;
        }
        finally { (server as IDisposable)?.Dispose(); }
    }

    /// <summary>
    /// Every server message, including those from server.Log, gets the local time as HH:mm:ss.
    /// </summary>
    static void Say(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

    /// <summary>Finds the game in the places I26 looks, unpacking a GOG installer once if that is all there is; null if there is none.</summary>
    static string? FindGame(GogGame? want)
    {
        string? exeDir = Environment.ProcessPath;
        // Started through the dotnet host, the process is the host: the program is i26-server in its own folder.
        exeDir = Path.Combine(AppContext.BaseDirectory, "i26-server");
        // Installers unpacked earlier, and candidates for new unpacks, are kept under the local
        // application data folder in I26.
        string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "I26");
        (List<string> extracted, List<string> known) = GameDiscovery.Places(exeDir, cacheDir);
        // Adds game folders that the GOG library helper finds on this machine, and prints its
        // messages to stderr.
        extracted.AddRange(GogLibrary.FindOnSystem(m => Console.Error.WriteLine(m)));
        List<AvailableGame> found = GameDiscovery.Discover(extracted, known);
        // When nothing suits the wanted game, miss holds the reason, and every searched place is
        // printed once, without blanks, so the user knows where to put the game.
        AvailableGame? chosen = GameDiscovery.Pick(found, want, out string miss);
        if (chosen == null)
        {
            Console.Error.WriteLine(miss + ". Give --install DIR or set I76_INSTALL, or put the game where I26 looks:");
            foreach (string p in extracted.Where(f => !string.IsNullOrEmpty(f)).Distinct()) Console.Error.WriteLine("  " + p);
            foreach (string p in known.Where(f => !string.IsNullOrEmpty(f)).Distinct()) Console.Error.WriteLine("  " + p + "  (GOG installers: setup_*.exe)");
            return null;
        }
        // When both games are found and no --game is given, the line adds a note on choosing the
        // other one.
        Say("game: " + chosen.Title + (found.Count > 1 && want == null ? " (both found; --game nitro for the Nitro Pack)" : ""));
        // An installed folder is used as it is, after ExeRepair.Repair has been run on it with the
        // known places.
        if (chosen.InstallDir != null) { ExeRepair.Repair(chosen.InstallDir, known, m => Console.WriteLine(m)); return chosen.InstallDir; }
        try
        {
            GogInstaller installer = GogInstaller.Open(chosen.InstallerPath!);
            // Only an installer was found, so it is unpacked into a place chosen from the game,
            // the program folder, the cache, and the installer's size.
            string dest = ExtractionPlaces.Choose(chosen.Game, exeDir, cacheDir, chosen.InstallerBytes);
            Say("unpacking " + Path.GetFileName(chosen.InstallerPath!) + " into " + dest + " (once)");
            long last = 0;
            // Progress callbacks print "unpacking ..." at most once every 5000 ms of TickCount64.
            installer.ExtractTo(dest, p => { long now = Environment.TickCount64; if (now - last < 5000) return; last = now; Console.WriteLine($"{DateTime.Now:HH:mm:ss} unpacking ..."); });
            return dest;
        }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException)
        { Console.Error.WriteLine($"could not unpack {chosen.InstallerPath}: {ex.Message}\nRun I26 once to unpack it, or give --install DIR."); return null; }
    }

    /// <summary>The arena to start on: m05 if the game has it, else the first mission it lists, else m05.</summary>
    static string FirstArena(string install)
    {
        // Opened again here because FirstArena runs before the check object in Run exists.
        GameInstall gi = new(install);
        if (gi.FindMission("m05") != null) return "m05";
        // Falls back to the file name of the first .cbt mission listed. When there is none, it
        // returns m05 anyway, and the arena check in Run then reports it as missing.
        return gi.ListMissions(".cbt").Select(Path.GetFileName).FirstOrDefault() ?? "m05";
    }
}
