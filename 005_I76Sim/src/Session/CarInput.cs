namespace I76.Sim.Session;

using System.Buffers.Binary;

/// <summary>
/// The controlled-vehicle command for a tick, final wire order. Buttons is the per-tick driver
/// state (I76.exe+0x3c7cdc); Commands carries one-shot gun/special/widget presses plus the held
/// power-up state.
/// </summary>
public struct CarInput : IEquatable<CarInput>
{
	/// <summary>
	/// Byte count written by Write and read by Read: two 4-byte flag words and two 2-byte axes.
	/// </summary>
	public const int Size = 12;

	public CarButtons Buttons;

	public CarCommands Commands;

	/// <summary>Analog axes, only read when the Analog button bit is set; two's complement through
	/// the slot so stick-down rides the copy slot verbatim.</summary>
	public short Steer;

	public short Throttle;

	public readonly CarInput WhileTyping()
	{
		// Typing window: only the cockpit and arm bits flow straight to the handler; every other
		// bit is held until the window closes, and the analog axes are zeroed.
		return new CarInput
		{
			Buttons = Buttons & (CarButtons.Cockpit | CarButtons.RaiseRightArm | CarButtons.RaiseLeftArm)
		};
	}

	public readonly bool Has(CarButtons b)
	{
		return (Buttons & b) != 0;
	}

	public readonly bool Has(CarCommands c)
	{
		return (Commands & c) != 0;
	}

	/// <summary>Current hardpoint hold, from button bit 6+i.</summary>
	public readonly bool Hardpoint(int i)
	{
		// Bit 6 is hardpoint 0: i = 2 tests 64 << 2 = 256; callers keep i small enough to stay
		// inside the flag word.
		return ((uint)Buttons & (64u << i)) != 0;
	}

	public void Write(Span<byte> b)
	{
		// Little-endian at fixed offsets 0, 4, 8, 10; the span must hold at least Size bytes or
		// this throws.
		BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)Buttons);
		BinaryPrimitives.WriteUInt32LittleEndian(b[4..], (uint)Commands);
		BinaryPrimitives.WriteInt16LittleEndian(b[8..], Steer);
		BinaryPrimitives.WriteInt16LittleEndian(b[10..], Throttle);
	}

	public static CarInput Read(ReadOnlySpan<byte> b)
	{
		return new CarInput
		{
			Buttons = (CarButtons)BinaryPrimitives.ReadUInt32LittleEndian(b),
			Commands = (CarCommands)BinaryPrimitives.ReadUInt32LittleEndian(b[4..]),
			Steer = BinaryPrimitives.ReadInt16LittleEndian(b[8..]),
			Throttle = BinaryPrimitives.ReadInt16LittleEndian(b[10..])
		};
	}

	public readonly bool Equals(CarInput o)
	{
		return Buttons == o.Buttons
			&& Commands == o.Commands
			&& Steer == o.Steer
			&& Throttle == o.Throttle;
	}

	public override readonly bool Equals(object? o)
	{
		return o is CarInput i && Equals(i);
	}

	public override readonly int GetHashCode()
	{
		// Hashes the same four fields Equals compares, keeping equal inputs in the same bucket.
		return HashCode.Combine(Buttons, Commands, Steer, Throttle);
	}

	public static bool operator ==(CarInput a, CarInput b)
	{
		return a.Equals(b);
	}

	public static bool operator !=(CarInput a, CarInput b)
	{
		return !a.Equals(b);
	}

	public override readonly string ToString()
	{
		return $"{Buttons} | {Commands}{(Has(CarButtons.Analog) ? $" steer {Steer} throttle {Throttle}" : "")}";
	}
}
