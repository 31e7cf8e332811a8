using System.Diagnostics;
using System.Globalization;
using System.Net;
using I76.Formats.Shell;
using I76.Net;

namespace I76.ServerTool;

/// <summary>
/// Connects N API clients to a running server and drives them headlessly — for load and
/// latency tests, which need clients but no screen of their own. A bot reports its ready
/// box like a player would, greets the lobby, and drives once the race runs.
/// </summary>
internal sealed class Bots : IDisposable
{
	static readonly string[] Cars = ["vppirna1.vcf", "vcgcour1.vcf", "valepre1.vcf", "vfypony1.vcf", "vdstag1.vcf"];

	sealed class One
	{
		public required MeleeClient Client;
		public required string Name;
		public required BotDriver Driver;
		public double Next, ReadyAt;
		public int Said, Ticks;
	}

	readonly LagProxy? _proxy;
	readonly List<One> _bots = [];
	readonly Thread _thread;
	readonly double _tick;
	volatile bool _stop;

	/// <summary>
	/// Joins a server on the given local port — or, when <paramref name="lag"/> is given,
	/// through a lag proxy in front of it. The bots give the server's password.
	/// </summary>
	public Bots(int port, int n, double tickSeconds, string? lag, Action<string> log, string password)
	{
		_tick = tickSeconds;

		// Order: delay, then loss percentage, then spread. Missing values count as zero.
		if (!string.IsNullOrEmpty(lag))
		{
			string[] parts = lag.Split(',');
			int delay = int.Parse(parts[0]);
			// Spread is the third field even though it is parsed before loss.
			int spread = parts.Length > 2 ? int.Parse(parts[2]) : 0;
			float loss = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 0f;
			_proxy = new(new IPEndPoint(IPAddress.Loopback, port), delay, loss, spread, 0, 11);
			// From here on the bots connect to the proxy's port, not the server's.
			port = _proxy.Port;
			log($"bots: through a lag proxy, {delay} ms each way ±{spread}, {loss}% lost");
		}

		for (int i = 0; i < n; i++)
		{
			One one = new()
			{
				// Headless: no packet layer.
				Client = new(null),
				Name = MeleeDrivers.Bot(i),
				Driver = new(roams: i % 2 == 1, seed: i + 1),
			};
			one.Client.Connect("127.0.0.1", port, one.Name, Cars[i % Cars.Length], password: password);
			_bots.Add(one);
		}

		log($"bots: {n} headless players connecting");

		// Their own thread, polling independently of the caller.
		_thread = new(Run) { Name = "bots", IsBackground = true };
		_thread.Start();
	}

	void Run()
	{
		Stopwatch clock = Stopwatch.StartNew();

		while (!_stop)
		{
			double now = NetClock.Seconds(clock);
			foreach (One one in _bots)
			{
				one.Client.Poll();

				// The bots share the server's install, so an offered add-on map is theirs already.
				if (one.Client.State == ClientState.MapOffered) one.Client.ReadyMap();

				// The joiner half of the ready box: say so, once the lobby has a slot for us.
				if (one.Client.State == ClientState.Lobby && one.Client.Lobby?.Me is { Ready: false } && now - one.ReadyAt > 0.5)
				{
					one.ReadyAt = now;
					one.Client.SendLobbySet(true);
				}

				// Greet the lobby whenever it has grown since the last greeting, so a bot
				// speaks once per new member count rather than on every poll.
				if (one.Client.State == ClientState.Lobby && one.Client.Lobby is { } lobby
					&& lobby.Members.Count > one.Said && now - one.ReadyAt > 0.3)
				{
					one.Said = lobby.Members.Count;
					one.Client.SendChat("Ready when you are.");
				}

				while (one.Client.Events.Count > 0) one.Client.Events.Dequeue();
				while (one.Client.CarAnswers.Count > 0) one.Driver.Learn(one.Client.CarAnswers.Dequeue());

				// Nobody reads these, so do not let them pile up for the whole race.
				while (one.Client.Snapshots.Count > 4) one.Client.Snapshots.RemoveAt(0);

				// Zero means not yet scheduled, so the first tick falls due at once on the first
				// poll.
				if (one.Next == 0) one.Next = now;
				while (now >= one.Next)
				{
					// Advances from the previous due time rather than from now, so a late poll
					// sends the missed ticks back to back and the send rate holds on average.
					// Dividing by ClockScale shortens the step when the clock runs faster.
					one.Next += _tick / one.Client.ClockScale;
					if (one.Client.State == ClientState.Driving)
					{
						one.Client.SendInput(one.Driver.Next(one.Client));
						// Asks about unknown cars only every 20th driving tick, not on every
						// input.
						if (++one.Ticks % 20 == 0 && one.Driver.Unknown(one.Client) is { Count: > 0 } ask) one.Client.AskCars(ask);
					}
				}
			}

			// Keeps the loop from spinning a core; ticks are still driven by the clock, not by
			// this sleep.
			Thread.Sleep(2);
		}
	}

	public void Dispose()
	{
		_stop = true;
		// Waits at most a second; clients are disposed afterwards even if the thread has not
		// finished.
		_thread.Join(1000);
		foreach (One one in _bots) one.Client.Dispose();
		// The goodbyes the proxy still holds are due within its latency: it goes only after them.
		if (_proxy != null) Thread.Sleep(_proxy.LatencyMs + _proxy.JitterMs + 10);
		_proxy?.Dispose();
	}
}
