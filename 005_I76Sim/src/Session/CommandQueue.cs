namespace I76.Sim.Session;

/// <summary>
/// Per-commander one-shot queue: a press latched on a stuttered tick is served on the next.
/// Each tick serves at most one instance of every flag; repeated presses of the same flag wait
/// for later ticks in arrival order.
/// </summary>
public sealed class CommandQueue
{
	private readonly List<CarCommands> _pending = new List<CarCommands>();

	public void Push(CarCommands c)
	{
		// Flags may be OR'd; enqueue in ascending flag order so the drain begins with the
		// lowest set flag.
		for (CarCommands bit = CarCommands.Reverse; bit != 0 && (uint)bit <= (uint)c; bit = (CarCommands)((uint)bit << 1))
		{
			if ((c & bit) != 0)
			{
				_pending.Add(bit);
			}
		}
	}

	// One instance of each flag per command tick; duplicates stay queued so every click is
	// served on its own tick.
	public CarCommands Take()
	{
		CarCommands served = CarCommands.None;
		// The scan takes the first pending copy of each flag; later copies of a flag already
		// served stay in order for later ticks.
		for (int i = 0; i < _pending.Count; i++)
		{
			if ((served & _pending[i]) == 0)
			{
				served |= _pending[i];
				// Steps i back after removal so the element that moves into this index is not
				// skipped.
				_pending.RemoveAt(i--);
			}
		}

		return served;
	}

	public void Clear()
	{
		_pending.Clear();
	}
}
