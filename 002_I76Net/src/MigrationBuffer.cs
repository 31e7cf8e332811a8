using System.Buffers.Binary;
using I76.Sim.Session;
namespace I76.Net;

/// <summary>One tick as it was applied: what each car was handed, and whether the original host stamped it.</summary>
public sealed record LoggedTick(uint Tick, CarInput[] Inputs, bool Barrier);

/// <summary>
/// What a peer collects while it listens: the newest savestate the host sent
/// and every tick logged after it, enough to take over as host. A state
/// arrives in pieces, in order; a piece out of order drops the state being
/// built, and a state is complete only when every piece of it is here.
/// </summary>
public sealed class MigrationBuffer
{
	public byte[]? State { get; private set; }
	public uint StateTick { get; private set; }
	public IReadOnlyList<LoggedTick> Log => _log;
	/// <summary>How many complete states have reached this buffer.</summary>
	public int States { get; private set; }
	public long Bytes { get; private set; }

	private readonly List<LoggedTick> _log = new();
	private readonly Dictionary<byte, CarInput> _cur = new();  // who held what
	private uint _id;
	private uint _tick;
	private byte[]? _building;
	private int _have;

	public bool AddState(ref NetReader r, int size)
	{
		Bytes += size;
		uint id = r.U32();
		uint tick = r.U32();
		uint total = r.U32();
		uint at = r.U32();
		// Caps a single savestate at 64 MiB before anything is allocated for it.
		if (total > 64 << 20) throw new WireException($"a savestate of {total} bytes");
		var part = r.Bytes(r.Remaining);
		// A piece at offset zero starts a new state and discards any half-built one, even one with
		// another id.
		if (at == 0) { _id = id; _tick = tick; _building = new byte[total]; _have = 0; }
		// A piece from another state, a gap, a repeat or an overrun drops the whole state; later
		// pieces fail too until the next offset-zero piece.
		if (_building is null || id != _id || at != _have || at + part.Length > total)
		{ _building = null; return false; }
		part.CopyTo(_building.AsSpan(_have));
		_have += part.Length;
		// A state short of its total stays pending; State and StateTick keep the previous complete
		// one.
		if (_have < total) return false;
		State = _building;
		StateTick = _tick;
		States++;
		_building = null;
		// Keeps the log to ticks after the state, so replaying state then log never applies a tick
		// twice.
		_log.RemoveAll(t => t.Tick <= StateTick);  // everything at or before it is inside the state
		return true;
	}

	public void AddLog(ref NetReader r, int size)
	{
		Bytes += size;
		uint first = r.U32();
		byte flags = r.U8();
		int n = r.U8();
		// Without bit 2 the message is a delta: cars not named keep the input they last had.
		if ((flags & 2) != 0) _cur.Clear();  // a complete set: start afresh
		for (int i = 0; i < n; i++)
		{
			byte pid = r.U8();
			_cur[pid] = CarInput.Read(r.Bytes(12));  // exactly what was sent
		}
		// The array is indexed by player id, sized to the highest id seen; ids with no input stay
		// default. For ids 0 and 3, its length is 4.
		CarInput[] inputs = new CarInput[_cur.Count == 0 ? 0 : _cur.Keys.Max() + 1];
		foreach (var (pid, input) in _cur) inputs[pid] = input;
		var t = new LoggedTick(first, inputs, (flags & 1) != 0);
		_log.Add(t);
		Logged?.Invoke(t);
		// Only the newest 1200 ticks are kept.
		if (_log.Count > 1200) _log.RemoveRange(0, _log.Count - 1200);
	}

	public void Clear() { State = null; _building = null; _log.Clear(); _cur.Clear(); }

	internal Action<LoggedTick>? Logged; // sees every logged tick, fired before the trim above

	public static void WriteLog(NetWriter w, uint tick, bool barrier, bool full, IReadOnlyList<(byte Player, CarInput Input)> inputs)
	{
		w.U8((byte)MsgType.MigrationLog);
		w.U32(tick);
		w.U8((byte)((barrier ? 1 : 0) | (full ? 2 : 0)));
		w.U8((byte)inputs.Count);
		Span<byte> b = stackalloc byte[12];
		foreach (var (pid, input) in inputs)
		{
			w.U8(pid);
			input.Write(b);
			w.Bytes(b);
		}
	}

	public static void WriteStatePiece(NetWriter w, uint id, uint tick, byte[] state, int offset, int length)
	{
		w.U8((byte)MsgType.MigrationState);
		w.U32(id);
		w.U32(tick);
		w.U32((uint)state.Length);
		w.U32((uint)offset);
		w.Bytes(state.AsSpan(offset, length));
	}
}

/// <summary>
/// What a candidate successor takes away from the old host: enough to go
/// from sitting there waiting to being the host everyone reconnects to.
/// Lives for the few seconds it takes to run.
/// </summary>
public sealed record MigrationHandoff(byte[] State, IReadOnlyList<LoggedTick> Log, uint NewestSeen, int Port, byte Slot,
	string? Movie = null, ulong GameToken = 0);
