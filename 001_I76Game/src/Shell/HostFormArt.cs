/*
 * Completes the host form and the label lookups. Lines yields horizontal rule segments, and the
 * label lookups turn a sprite index into a Spec plus a Main flag. A missing table entry gives null
 * rather than an exception.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using I76.Game.Ui;

namespace I76.Game.Shell;

/// <summary>
/// The host screen's form layout.
/// </summary>
public static partial class HostFormArt
{
	public static IEnumerable<(int X0, int X1, int Y)> Lines()
	{
		yield return (277, 420, 72);
		// These are six rules spaced 17 apart, at y 72, 89 and so on up to 157; the next loop
		// places seven rules from 190 to 292.
		for (var k = 0; k < 6; k++) yield return (458, 616, 72 + k * 17);
		for (var k = 0; k < 7; k++) yield return (459, 616, 190 + k * 17);
		yield return (325, 617, 415);
		yield return (288, 444, 435);
	}

	public static string TurretsShort(bool cd1997) => cd1997 ? "1997 CD" : "1998";
}

/// <summary>
/// How a menu label is set.
/// </summary>
public static partial class ImpactLabels
{
	private static bool NitroBanner(int s) => s is >= 22 and <= 27 or >= 42 and <= 44 or >= 47 and <= 49;

	public static (Spec Spec, bool Main)? OfNitro(int sprite)
	{
		if (NitroBanner(sprite))
			return NitroMain.TryGetValue(sprite, out var spec) ? (spec, true) : null;
		// Outside the banner ranges, an even sprite gets Main false and an odd sprite takes
		// sprite-1 with Main true, which is the reverse of Of.
		if (sprite % 2 == 0)
			return NitroMain.TryGetValue(sprite, out var spec) ? (spec, false) : null;
		return NitroMain.TryGetValue(sprite - 1, out var spec1) ? (spec1, true) : null;
	}

	// The odd sprite under the same word.
	public static (Spec Spec, bool Main)? Of(int sprite)
	{
		if (Lit.TryGetValue(sprite, out var spec)) return (spec, true);
		// Sprite 46 has no entry and 45 is itself keyed, so 46 borrows the spec of 45.
		if (sprite == 46 && Lit.TryGetValue(45, out var both)) return (both, false);
		return sprite % 2 == 1 && Lit.TryGetValue(sprite - 1, out var right) ? (right, false) : null;
	}

	public sealed record Spec(string Text, float Size, float Track, float X, float Baseline,
		float WordSpace, string Underline = null, float Slant = ImpactLabels.Slant, bool Strike = false,
		bool Centre = false, int Dim = 0x6d6d6d);
}
