/*
 * Relays UDP datagrams on loopback between clients and one server, holding each back by a fixed
 * latency plus optional random jitter and dropping a random share. Datagrams from clients arrive
 * on the listening socket. Each client endpoint gets its own upstream socket, whose replies go
 * back to that client through the listening socket. Every datagram waits in a queue ordered by due
 * time, which a background thread drains. The queue, the upstream map, the counters and the random
 * generator are shared under one lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace I76.Net;

/// <summary>
/// A man-in-the-middle that adds latency and loss, so the lag tests have
/// something real to measure instead of asserting the system is fast.
/// Datagrams go out of order once jitter is on.
/// </summary>
public sealed class LagProxy : IDisposable
{
	readonly UdpClient _listen;
	readonly Dictionary<IPEndPoint, UdpClient> _upstream = new();
	readonly IPEndPoint _server;
	readonly Random _rng;
	readonly object _lock = new();
	/// <summary>
	/// Priority is the due time in milliseconds on _clock, so with jitter a later datagram can fall
	/// due before an earlier one.
	/// </summary>
	readonly PriorityQueue<(UdpClient Via, byte[] Data, IPEndPoint To), double> _due = new();
	readonly Stopwatch _clock = Stopwatch.StartNew();
	readonly CancellationTokenSource _stop = new();
	readonly Thread _sender;

	public long Forwarded, Dropped;

	public LagProxy(IPEndPoint server, int latencyMs, float lossPercent, int jitterMs = 0, int listenPort = 0, int seed = 1)
	{
		_server = server;
		LatencyMs = latencyMs;
		JitterMs = jitterMs;
		LossPercent = lossPercent;
		_rng = new Random(seed);

		_listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, listenPort));
		// A null client marks this pump as the one facing clients.
		_ = Pump(_listen, null);
		_sender = new Thread(Send) { IsBackground = true, Name = "lag proxy" };
		_sender.Start();
	}

	public int LatencyMs { get; }
	public int JitterMs { get; }
	public float LossPercent { get; set; }
	public int Port => ((IPEndPoint)_listen.Client.LocalEndPoint!).Port;

	async Task Pump(UdpClient sock, IPEndPoint? client)
	{
		while (!_stop.IsCancellationRequested)
		{
			UdpReceiveResult r;
			try { r = await sock.ReceiveAsync(_stop.Token); }
			catch (OperationCanceledException) { break; }
			catch (ObjectDisposedException) { break; }
			catch (SocketException) { continue; }

			if (client == null)
			{
				// From a client: open a fresh upstream socket for it, so the
				// server can see a distinct source endpoint per client.
				UdpClient up;
				lock (_lock)
				{
					if (!_upstream.TryGetValue(r.RemoteEndPoint, out up!))
					{
						up = new(new IPEndPoint(IPAddress.Loopback, 0));
						_upstream[r.RemoteEndPoint] = up;
						_ = Pump(up, r.RemoteEndPoint);
					}
				}
				Queue(up, r.Buffer, _server);
			}
			else Queue(_listen, r.Buffer, client);
		}
	}

	void Queue(UdpClient via, byte[] data, IPEndPoint to)
	{
		lock (_lock)
		{
			// LossPercent runs from 0 to 100; at 5, roughly one datagram in twenty is dropped.
			if (_rng.NextDouble() * 100 < LossPercent) { Dropped++; return; }
			var jitter = JitterMs > 0 ? _rng.Next(-JitterMs, JitterMs + 1) : 0;
			_due.Enqueue((via, data, to), _clock.Elapsed.TotalMilliseconds + LatencyMs + jitter);
		}
	}

	void Send()
	{
		while (!_stop.IsCancellationRequested)
		{
			var now = _clock.Elapsed.TotalMilliseconds;
			while (true)
			{
				(UdpClient Via, byte[] Data, IPEndPoint To) pkt;
				lock (_lock)
				{
					// The queue yields the earliest due time first, so the first datagram that is
					// not yet due ends this pass.
					if (!_due.TryPeek(out pkt, out var at) || at > now) break;
					_due.Dequeue();
					Forwarded++;
				}
				// Sent outside the lock so a slow send does not stall the pumps.
				try { pkt.Via.Send(pkt.Data, pkt.Data.Length, pkt.To); }
				catch (SocketException) { } catch (ObjectDisposedException) { }
			}
			Thread.Sleep(1);
		}
	}

	public void Dispose()
	{
		_stop.Cancel();
		// Waits at most half a second for the sender thread before the sockets are closed.
		_sender.Join(500);
		_listen.Dispose();
		lock (_lock) foreach (var u in _upstream.Values) u.Dispose();
	}
}
