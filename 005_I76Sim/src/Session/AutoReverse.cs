namespace I76.Sim.Session;

using Math = System.Math;

/// <summary>
/// S trigger: reverse gear behind a tap from standstill, brake-latched like the auto-box so the end
/// tick chooses. Sets the Reverse command; HoldTicks is the post-apply latch, wall-clock so the
/// contract holds across rates.
/// </summary>
public sealed class AutoReverse
{
	/// <summary>Standstill threshold (m/s): reverse engages from below this speed.</summary>
	public const float StopSpeed = 0.7f;

	/// <summary>Dead zone for the analog throttle axis; keyboard stays on the true button bits.</summary>
	public const short AnalogDead = (short)(short.MaxValue * 0.1f + 0.5f);

	private int _hold;

	private bool _lifted;

	public int HoldTicks { get; }

	public AutoReverse(SimRate? rate = null)
	{
		// At a 1/60 s tick, 0.288 / 0.01667 rounds to 17 ticks; never below one tick, however
		// coarse the rate.
		HoldTicks = Math.Max(1, (int)MathF.Round(AutoReverse.HoldSeconds / (rate ?? SimRate.Default).TickSeconds));
	}

	public const float HoldSeconds = 0.288f;

	/// <summary>Rewrite the trigger tick. reversing = the car already has the command (mid-hold);
	/// forwardSpeed = signed speed along the chassis nose. throttle is the command pedal for the
	/// analog throttle ramp.</summary>
	public CarInput Apply(CarInput input, bool reversing, float forwardSpeed, float throttle = 0f)
	{
		// The latch counts down before anything else, so an early return still ages it.
		if (_hold > 0)
		{
			_hold--;
		}

		// The lift latch lives for exactly one tick: read here, then cleared, and only set again
		// below.
		bool lift = _lifted;
		_lifted = false;
		bool analog = input.Has(CarButtons.Analog);
		bool gas = analog ? input.Throttle > AutoReverse.AnalogDead : input.Has(CarButtons.ThrottleUp);
		bool brake = analog ? input.Throttle < -AutoReverse.AnalogDead : input.Has(CarButtons.ThrottleDown);
		// Both or neither pedal gives no direction, so the tick passes through untouched.
		if (gas == brake)
		{
			return input;
		}

		bool engage = false;
		bool release = false;
		if (!reversing)
		{
			// Fresh tap: engage from standstill only; the hold reads one press, so re-appearance of
			// the button after the flag clears without a release doesn't count.
			if (brake && forwardSpeed < AutoReverse.StopSpeed && _hold == 0)
			{
				engage = release = true;
			}
		}
		else if (brake)
		{
			// Reverse held past a stop: release the button so the brake drives the car backwards.
			if (forwardSpeed <= AutoReverse.StopSpeed)
			{
				release = true;
			}
		}
		else if (forwardSpeed < -AutoReverse.StopSpeed || _hold > 0)
		{
			// Throttle is the natural sign: pressed while relatched, engage or rethrow.
			release = true;
		}
		else
		{
			// Released while relatched: toggle off, the reverse command goes too.
			engage = true;
		}

		// Analog throttle rides along: the stick is mirrored while reversing.
		if (release && analog)
		{
			// The clamp keeps the negation inside short: short.MinValue would overflow on negation
			// and ends up as short.MaxValue.
			input.Throttle = (short)Math.Clamp(-input.Throttle, -short.MaxValue, short.MaxValue);
		}
		else if (!analog && release | engage)
		{
			// A release keeps the brake's direction; an engage-only tick is driven by gas.
			bool up = release ? brake : gas;
			var gear = up ? CarButtons.ThrottleUp : CarButtons.ThrottleDown;
			if (!lift)
			{
				// Only the end tick knows whether the clutch closed: when the command pedal has
				// already crossed the lift threshold, drop the held pose so the box releases and
				// ramps it from zero, and latch the lift for the next tick.
				bool cut = up ? throttle + 0.4f <= 0f : throttle - 0.5f >= 0f;
				if (cut)
				{
					gear = CarButtons.None;
					_lifted = true;
				}
			}

			// The two throttle bits are replaced together so at most one of them survives.
			input.Buttons = input.Buttons & ~(CarButtons.ThrottleUp | CarButtons.ThrottleDown) | gear;
		}

		if (engage)
		{
			input.Commands |= CarCommands.Reverse;
			// Engaging re-arms the latch, which blocks another fresh engage for HoldTicks ticks.
			_hold = HoldTicks;
		}

		return input;
	}
}
