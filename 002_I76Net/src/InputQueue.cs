using System.Runtime.InteropServices;
using I76.Sim.Session;
namespace I76.Net;

/// <summary>
/// One car's inputs waiting to be applied, in tick order: each tick is taken
/// once, checked on arrival, and when too many pile up the oldest are
/// skipped, their commands carried over into the next one.
/// </summary>
public sealed class InputQueue
{
	readonly int _maxQueued, _catchUp;
	CarInput _held;                // the last thing handed over: what a tick with nothing left holds
	uint _dropped;                 // nothing arriving for a tick this old is ever applied: a tick already given up for its input never comes back

	public InputQueue(SimRate? rate = null)  // the rate sizes the queue's limits
	{
		var r = rate ?? SimRate.Default;
		_maxQueued = Protocol.MaxQueuedInputs(r);
		_catchUp = Protocol.CatchUpInputs(r);
	}

	public uint LastReceived { get; private set; }
	public uint LastApplied { get; private set; }
	/// Inputs changed on arrival (see Check)...
	public int Corrected { get; private set; }
	/// ...and ticks that found nothing here.
	public int Starved { get; private set; }
	/// Inputs skipped because the queue held more than it may.
	public int Dropped { get; private set; }
	public int Waiting => _waiting.Count;
	public sbyte Slack { get; private set; } // where the last tick found the queue: -1 when it had nothing to apply, else the ticks left behind it (capped)
	public bool AllowSkip { get; set; } // lets the skip command (0x200) through Check
	public void Add(InputMessage m)
	{
		// a parcel carries the input of its own tick and of the ticks before it
		for (int j = 0; j < m.Inputs.Count && m.Tick >= j; j++)
		{
			var t = m.Tick - (uint)j;  // Inputs[0] carries the tick itself
			// Ticks already applied, given up in a trim, or already queued are ignored, so repeats
			// across parcels are harmless.
			if (t <= LastApplied || t <= _dropped || _waiting.ContainsKey(t)) continue;
			_waiting.Add(t, Check(m.Inputs[j]));
			if (t > LastReceived) LastReceived = t;
		}
		// Trimming runs after adding, so a burst larger than the limit keeps only the newest
		// inputs.
		Trim(_maxQueued);
		// a later parcel overwrites whatever an earlier one wrote into the same slot
		for (int j = 0; j < m.Hashes.Count && m.HashTick >= j; j++)
		{
			var t = m.HashTick - (uint)j;
			// Ring of 64: a tick 64 later reuses the slot, and HashOf checks the stored tick to
			// tell them apart.
			ref var slot = ref _hashes[t % HashRing];
			// A slot already holding this tick from a newer parcel is kept, so a late parcel
			// cannot overwrite a fresher hash.
			if (m.Hashes[j] == 0 || (slot.Tick == t && slot.AppliedAt > m.Tick)) continue;  // a zero hash is no hash
			slot = (t, m.Hashes[j], m.Tick);
		}
		// Ties go to the later call, so of two parcels for the same tick the last one processed
		// wins.
		if (m.Tick >= _needFrom) { _needFrom = m.Tick; NeedExact = m.NeedExact; }  // the newest parcel decides
	}

	/// The hash for a tick, if one was sent for it.
	public uint? HashOf(uint tick) => _hashes[tick % HashRing] is var (t, h, _) && t == tick && h != 0 ? h : null;

	/// Whether the newest parcel asked for exactly what was applied.
	public bool NeedExact { get; private set; }

	void Trim(int keep)
	{
		while (_waiting.Count > keep)
		{
			var held = _waiting.Values[0].Commands;            // what the skipped input asked the session to do counts: a request isn't withdrawn just because the queue is long
			_dropped = _waiting.Keys[0];                      // and we will never apply those, so never ask again
			_waiting.RemoveAt(0);
			// Trim is only called with a limit that leaves at least one entry behind, so this
			// element exists.
			var merged = _waiting.Values[0];
			// Commands of a skipped input are OR-ed into the next one, so a request is delayed but
			// not lost.
			merged.Commands |= held;
			_waiting[_waiting.Keys[0]] = merged;
			Dropped++;
		}
	}

	/// <summary>
	/// What the next tick is handed: the next input if there is one, otherwise
	/// the last one again without its commands (a car whose input didn't arrive
	/// in time goes on as it was).
	/// </summary>
	public CarInput Next()
	{
		if (_waiting.Count == 0)
		{
			Starved++;
			Slack = -1;
			var word = _held; word.Commands = 0;  // keep the buttons: they are held, not pressed
			return word;
		}
		// Only happens once the queue already has something, so the slot handed over is never
		// empty because of the trim.
		Trim(_catchUp);                             // after a burst, get back to where we were as fast as possible: the skip is far less of an annoyance than everything after the burst being late too
		uint at = _waiting.Keys[0];
		var result = _waiting.Values[0];
		_waiting.RemoveAt(0);
		LastApplied = at;
		// Capped at 127 so the cast to sbyte cannot wrap to a negative, which would read as
		// starved.
		Slack = (sbyte)Math.Min(_waiting.Count, sbyte.MaxValue);
		_held = result;
		return result;
	}

	/// <summary>
	/// What is allowed to enter the simulation from a peer: only the known
	/// buttons and commands (the skip command only with AllowSkip), no steer
	/// or throttle at the very bottom of the range, and no steer or throttle
	/// at all without the 0x8000 button. A change counts as Corrected.
	/// </summary>
	public CarInput Check(CarInput i)
	{
		var result = i;
		result.Buttons &= Buttons;
		result.Commands &= Commands | (AllowSkip ? CarCommands.SkipLatch : 0);
		// Clamping the bottom value makes the range symmetric, so negating a steer or throttle
		// cannot overflow.
		if (result.Steer == short.MinValue) result.Steer = -short.MaxValue;
		if (result.Throttle == short.MinValue) result.Throttle = -short.MaxValue;
		// Steer and throttle are zeroed after the clamp, so an input without this button always
		// arrives as zero on both.
		if (!result.Has(CarButtons.Analog))
		{
			result.Steer = 0;
			result.Throttle = 0;
		}
		// Compares against the input as received, so any masking or clamping counts once per
		// input.
		if (result != i) Corrected++;
		return result;
	}

	public const CarButtons Buttons = (CarButtons)0xFFFF;
	public const CarCommands Commands = (CarCommands)0x1E0FFCFF;
	uint _needFrom;  // the tick of the parcel that last set NeedExact: only a parcel at least this new may change it
	readonly SortedList<uint, CarInput> _waiting = new();
	readonly (uint Tick, uint Hash, uint AppliedAt)[] _hashes = new (uint, uint, uint)[HashRing];
	const int HashRing = 64;
}
