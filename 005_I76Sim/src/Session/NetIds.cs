namespace I76.Sim.Session;

using I76.Sim.Save;

/// <summary>
/// Per-session entity-id allocator: each id carries its kind in the top byte over a 24-bit
/// serial. Ids never roll (an exhausted kind throws) and the counters ride save/load.
/// </summary>
public sealed class NetIds
{
	/// <summary>
	/// One counter per NetKind value, indexed by the kind's integer; a kind of 4 or more is out of
	/// range here.
	/// </summary>
	private readonly int[] _next = new int[4];

	internal void Save(SaveWriter w)
	{
		foreach (int c in _next)
		{
			w.Int(c);
		}
	}

	internal void Load(SaveReader r)
	{
		for (int i = 0; i < _next.Length; i++)
		{
			_next[i] = r.Int();
		}
	}

	public int Next(NetKind kind)
	{
		ref int slot = ref _next[(int)kind];
		int serial = ++slot;
		if (serial > 0xFFFFFF)
		{
			throw new InvalidOperationException($"{kind} ids exhausted");
		}

		// Kind 2, third id: 2 << 24 | 3 = 0x02000003; serial 0 is never issued because the counter
		// is pre-incremented.
		return (int)kind << 24 | serial;
	}

	public static NetKind KindOf(int id)
	{
		// Unsigned shift, so a kind with the top bit set comes back intact instead of
		// sign-extended.
		return (NetKind)(id >>> 24);
	}

	public static int SerialOf(int id)
	{
		return id & 0xFFFFFF;
	}
}
