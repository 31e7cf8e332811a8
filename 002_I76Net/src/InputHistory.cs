using I76.Sim;
using I76.Sim.Session;

namespace I76.Net;

/// Sent every tick and unreliable: if one drops, the next one still carries the
/// rest.
public sealed class InputHistory
{
	readonly int _history;
	readonly CarInput[] _ring = new CarInput[64];

	/// <summary>
	/// The history length is capped at the ring size, so a batch never reaches back past inputs the
	/// ring has already overwritten.
	/// </summary>
	public InputHistory(SimRate? rate = null) => _history = Math.Min(Protocol.InputHistory(rate ?? SimRate.Default), _ring.Length);

	public uint Tick { get; private set; }

	public InputMessage Push(CarInput i)
	{
		Tick++;
		_ring[Tick % (uint)_ring.Length] = i;

		// Early on, fewer than the history length exist: at tick 3 the batch holds 3 inputs,
		// newest first.
		var n = (int)Math.Min(Tick, (uint)_history);
		var batch = new CarInput[n];
		for (var j = 0; j < n; j++) batch[j] = _ring[(Tick - (uint)j) % (uint)_ring.Length];
		return new InputMessage(Tick, batch);
	}

	/// <summary>The input pushed for a given tick, while it is still in the ring.</summary>
	public CarInput this[uint tick] => _ring[tick % (uint)_ring.Length];
}
