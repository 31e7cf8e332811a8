using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Editor;
using I76.Formats;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Formats.Vfs;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using I76.Net;
using I76.Net.Anet;
using I76.Server;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using FileAccess = Godot.FileAccess;
using System.Runtime.Versioning;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
	/// <summary>
	/// Brings the game online and returns true once the server has accepted this client. It reuses
	/// a session carried over from the last round, or hosts a listen server, or finds the server to
	/// join. It then polls the client state once per frame until an accept arrives or the wait
	/// ends. On success it writes the arena and car into _opt for the build that follows.
	/// </summary>
	private async Task<bool> ConnectNetwork(LoadingScreen loading)
	{
		// A carried session means the next round of a game already joined, so the reconfigure
		// answers survive; only a fresh connect clears them.
		bool carried = _carriedNet is not null;
		if (!carried)
		{
			_reconfigAsked = null;
			_reconfigPick = null;
		}
		_net = _carriedNet ?? new NetSession { Name = "Net" };
		// The carried session is taken only once; clearing the field stops a later call from
		// reusing it.
		_carriedNet = null;
		_net.Carrying = false;
		AddChild(_net);
		_loading = true;
		// On the carried path these placeholders stay as they are and JoinServer is skipped, so
		// they only appear in messages.
		string host = "the server";
		int port = 0;
		if (carried)
		{
			GD.Print($"network: round {_net.Client.Rounds + 1}: {_net.Client.NextArena}");
		}
		else if (_opt.HostListen)
		{
			// KindOf derives a default game kind and team count from the arena; an explicitly
			// given kind or more than two CTF teams take precedence.
			var (kind, teams) = ServerOptions.KindOf(_opt.Arena);
			ServerOptions options = new ServerOptions
			{
				Install = _opt.Install,
				Arena = _opt.Arena,
				Port = _opt.Port,
				Ai = _opt.Fill,
				TeamPlay = _opt.Teams,
				Bots = Math.Max(0, Math.Min(_opt.Bots, _opt.MaxPlayers - 1)),
				BotSkill = _opt.BotSkill,
				BotChoices = _opt.BotCars,
				PaintOfCar = CarPaints.Of,
				MaxScore = _opt.MaxScore,
				TimeLimit = _opt.TimeLimit,
				Kind = _opt.MeleeKindGiven ? _opt.MeleeKind : kind,
				Goal = _opt.MeleeGoal,
				GoalValue = _opt.GoalValue,
				CtfTeams = _opt.CtfTeams > 2 ? _opt.CtfTeams : teams,
				Seed = (int)RandSeed.Pick(_opt.FixedSeed, null),
				Rounds = true,
				HostMigration = true,
				Rate = SimRate.FromLabel(_opt.Rate > 0 ? _opt.Rate : ShellSettings.Load().SimRate),
				MaxPlayers = _opt.MaxPlayers,
				UploadBytesPerSecond = (long)(_opt.Upload * 1e6 / 8),
				Name = _opt.GameName ?? "I76 melee",
				InviteOnly = _opt.InviteOnly,
				ListenHost = true,
				Password = _opt.Password ?? "",
				ShareMaps = _opt.ShareMaps ?? ShellSettings.Load().ShareMaps,
				AllowHidden = _opt.Hidden ?? ShellSettings.Load().HiddenContent,
				AllowTurrets = _opt.Turrets ?? MeleeSetup.Load().HostTurrets,
				AllowCarReset = _opt.CarReset ?? ShellSettings.Load().CarReset,
				AllowCb = _opt.Cb ?? ShellSettings.Load().CbRadio,
				AllowCrosshair = _opt.Crosshair ?? ShellSettings.Load().HostCrosshair,
				Turrets1997 = _opt.Turrets1997 ?? ShellSettings.Load().HostTurrets1997,
				IgnitionStaysOn = _opt.IgnitionStaysOn ?? ShellSettings.Load().IgnitionStaysOn,
			};
			// If parsing fails the error is printed and hosting continues with the options'
			// default restrictions.
			string restrict = _opt.Restrict;
			if (!string.IsNullOrEmpty(restrict))
			{
				WeaponRestrictions restrictions = WeaponRestrictions.Parse(restrict, new AssetVfs(new GameInstall(_opt.Install)), out string error);
				if (restrictions is not null)
					options = options with { Restrictions = restrictions };
				else
					GD.PrintErr($"--restrict: {error}");
			}
			if (NetTest is { } test && test.Item2 > 0)
				options = options with { TimeLimit = test.Item2 };
			// Co-op replaces the melee setup: no rounds, AI, bots or time limit, and seats clamped
			// to 1..8.
			string coop = _opt.Coop;
			if (!string.IsNullOrEmpty(coop))
			{
				options = options with
				{
					Arena = coop.ToLowerInvariant(),
					Coop = coop.ToLowerInvariant(),
					MaxPlayers = Math.Clamp(_opt.MaxPlayers, 1, 8),
					Rounds = false,
					Ai = 0,
					Bots = 0,
					TimeLimit = 0f,
					Name = _opt.GameName ?? $"I76 co-op {coop.ToLowerInvariant()}",
					Lobby = _opt.CoopLobby,
					CoopDamage = _opt.CoopDamage ?? ShellSettings.Load().CoopDamage,
					CoopScale = _opt.CoopScale ?? ShellSettings.Load().CoopScale,
					CoopRollingStart = _opt.CoopRollingStart ?? ShellSettings.Load().CoopRollingStart,
				};
			}
			GD.Print($"listen server: {options.Arena}, {options.MaxPlayers} seats (about {MeleeScreen.UploadMbit(options.MaxPlayers):0.#} Mbit/s up when full), rand seed {(uint)options.Seed}"
				+ $"{(_opt.FixedSeed.HasValue ? "" : " (clock)")}"
				+ $"{(options.Restrictions.IsEmpty ? "" : $", restricted {options.Restrictions}")}"
				+ $"{(options.AllowHidden ? ", hidden weapons and cars allowed" : "")}"
				+ $"{(options.AllowTurrets ? ", several turrets allowed" : "")}");
			// Any exception from hosting ends the connect here, with a message naming the port.
			try
			{
				await _net.Host(options);
			}
			catch (Exception e)
			{
				NetFailed($"the listen server failed: {e.Message}", $"Could not host on port {_opt.Port}.");
				return false;
			}
			// The local client then joins its own server over loopback, on the port the server
			// actually bound.
			port = _net.Server.Port;
			host = "127.0.0.1";
			string mapNote = _net.Server.MapNote;
			if (mapNote != null)
				GD.Print($"listen server: {mapNote}");
			var listings = new List<(string, int)>();
			// Addresses that don't parse are reported and skipped; the game is listed only if at
			// least one parses.
			foreach (string anet in _opt.AnetServers)
			{
				if (AnetClient.TryParse(anet, out string listHost, out int listPort))
					listings.Add((listHost, listPort));
				else
					GD.PrintErr($"network: --anet {anet}: no address");
			}
			if (listings.Count > 0)
			{
				_net.Server.ListOn(listings, null);
				GD.Print($"listen server: listing the game on {string.Join(", ", _opt.AnetServers)}");
			}
		}
		else
		{
			string joinAnet = _opt.JoinAnet;
			if (joinAnet != null)
			{
				if (!AnetClient.TryParse(joinAnet, out host, out port))
				{
					NetFailed($"--join-anet {joinAnet}: no address", $"\"{joinAnet}\" is no address.");
					return false;
				}
				// A game already chosen is kept; otherwise the listing is searched, by session
				// name when one is given.
				_opt.AnetGame ??= await FindListed(host, port, _opt.SessionName, loading);
				if (_opt.AnetGame is null)
				{
					string sessionName = _opt.SessionName;
					string why = sessionName != null
						? $"no game named \"{sessionName}\" is listed on {joinAnet}"
						: $"no game is listed on {joinAnet}";
					NetFailed(why, $"Could not join: {why}.");
					return false;
				}
			}
			else
			{
				string connect = _opt.Connect;
				// Without a colon the whole string is the host and port 7676 is used, e.g.
				// "myhost:9000" gives port 9000.
				int colon = connect.LastIndexOf(':');
				if (colon <= 0)
				{
					host = connect;
					port = 7676;
				}
				else
				{
					host = connect.Substring(0, colon);
					port = int.Parse(connect.Substring(colon + 1));
				}
			}
		}

		// Migration and the join request happen only for a fresh session; a carried one is already
		// connected.
		if (!carried)
			_net.EnableMigration(_opt.Install);
		if (!carried)
			JoinServer(host, port);
		ulong since = Time.GetTicksMsec();
		string stage = null;
		// Joins through a listing wait up to 40 s, all others 20 s; the loop restarts this window
		// whenever progress is seen.
		ulong timeout = _opt.AnetGame is not null && !_opt.HostListen ? 40000UL : 20000UL;
		// Cleared so a map dir from an earlier session is not used unless this join sets one.
		GameInstall.SessionMapDir = null;
		bool offerAnswered = false;
		int hostWaits = 0;
		bool sawLobby = false;
		while (Time.GetTicksMsec() - since < timeout)
		{
			ClientState state = _net.Client.State;
			if (state == ClientState.MapOffer)
			{
				// The offer is answered only once, even though the state can stay MapOffer for
				// several frames.
				if (!offerAnswered)
				{
					offerAnswered = true;
					await DownloadHostMap(loading);
				}
				since = Time.GetTicksMsec();
			}
			else if (state == ClientState.Downloading)
			{
				MapDownload download = _net.Client.Download;
				if (download is not null && loading is not null)
				{
					// A zero total shows 100% rather than dividing by zero, e.g. 512 KiB received
					// of 1024 shows 50%.
					loading.Status = $"Downloading the host's map {download.Offer.Mission}: {(download.Total == 0 ? 100 : download.Received * 100 / download.Total)}% ({download.Received / 1024} of {download.Total / 1024} KiB). Esc cancels.";
				}
				if (Godot.Input.IsKeyPressed(Key.Escape))
					_net.Client.Fail("the map download was cancelled");
				since = Time.GetTicksMsec();
			}
			else if (state == ClientState.Lobby)
			{
				// The lobby keeps resetting the timer, so waiting there never times out; sawLobby
				// later decides whether the co-op briefing plays.
				sawLobby = true;
				if (loading is not null)
					loading.Status = null;
				NetLobby();
				since = Time.GetTicksMsec();
			}
			else if (state != ClientState.Connecting)
			{
				// Any state other than Connecting, MapOffer, Downloading or Lobby ends the wait;
				// the accept check below tells success from failure.
				break;
			}
			// hostWaits only increases while WaitingForHost is true, so waiting for the host can
			// reset the timer at most 2400 times.
			if (state == ClientState.Connecting && _net.Client.WaitingForHost && hostWaits++ < 2400)
				since = Time.GetTicksMsec();
			// Only stage changes are printed, so each stage is logged once rather than every
			// frame.
			if (state == ClientState.Connecting && _net.Client.Stage != stage)
			{
				stage = _net.Client.Stage;
				if (stage != null)
					GD.Print($"network: {stage}");
				if (loading is not null)
					loading.Status = stage;
			}
			// Yields one frame so the network and UI keep running while this method polls.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		CloseLobby();
		if (loading is not null)
			loading.Status = null;
		JoinAccept accept = _net.Client.Accept;
		if (accept is null)
		{
			// Leaving from the lobby returns to the network screen with empty standings instead of
			// reporting a failure.
			if (_lobbyLeft)
			{
				_lobbyLeft = false;
				BackFromNetwork(Array.Empty<StandingRow>(), null);
				return false;
			}
			string reason = (_net.Client.Reason ?? "no answer").TrimEnd('.');
			// A password refusal marks this address, and listing id when there is one, as locked
			// for the melee screen.
			if (_net.Client.Reason is "This game needs a password" or "Wrong password")
				MeleeScreen.NoteLocked($"{host}:{port}", _opt.AnetGame?.Id ?? 0);
			NetFailed($"could not join {host}:{port}: {reason}", $"Could not join: {reason}.");
			return false;
		}
		string mapDir = _net.Client.MapDir;
		if (mapDir != null)
		{
			GameInstall.SessionMapDir = mapDir;
			GD.Print($"network: playing the host's map from {mapDir}");
		}
		// A map mismatch makes the client leave the server it has already joined before reporting.
		string mismatch = accept.MapMismatch(new GameInstall(_opt.Install));
		if (mismatch != null)
		{
			_net.Client.Leave();
			NetFailed($"could not join {host}:{port}: {mismatch}", mismatch);
			return false;
		}
		// Cars carrying VCF bytes are registered in the add-on table under their definition, so
		// building this game can load cars the local install lacks.
		foreach (CarInfo car in accept.Cars)
		{
			byte[] vcf = car.Vcf;
			if (vcf != null)
				AssetVfs.Addon[car.Def] = vcf;
		}
		_netAccept = accept;
		// Records the round count the scene is built for.
		_roundsAtBuild = _net.Client.Rounds;
		NetMeleeServer server = _net.Server;
		// On a listen server the migration owner becomes the slot this client was given.
		if (server is not null)
			server.MigrationOwner = accept.Slot;
		MigrationStandby standby = _net.Standby;
		if (standby is not null)
			standby.MapDir = _net.Client.MapDir;
		GD.Print($"network: joined as slot {accept.Slot} in {accept.Car}, arena {accept.Arena}, server tick {accept.ServerTick}, {accept.Cars.Count} cars");
		// The accepted arena and car override whatever was chosen locally, so the build that
		// follows uses the server's choice.
		_opt.Mission = accept.Arena;
		_opt.MissionGiven = true;
		_opt.Drive = accept.Car;
		CoopInfo coopInfo = accept.Coop;
		if (coopInfo is not null)
		{
			GD.Print($"network: the game is the co-op mission {accept.Arena}, seat {coopInfo.Seat} of {coopInfo.SeatCars.Count}");
			// The briefing plays only after a lobby was seen and when movies are not skipped.
			if (sawLobby && !_opt.SkipMovies)
				await CoopBriefing(accept.Arena);
			_opt.Melee = false;
			return true;
		}
		GD.Print($"network: the game is {accept.Kind}, goal {accept.Goal} {accept.GoalValue}, {accept.Teams} teams");
		_opt.Melee = true;
		return true;
	}
}
