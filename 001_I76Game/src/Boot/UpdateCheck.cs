using System.Text.Json;

namespace I76.Game.Boot;

/// <summary>Does the GitHub release look like a newer build than the running one.
/// <para>Nothing here touches the network: the caller asks GitHub and hands the
/// answer in. This file is about <i>reading</i> that answer, which keeps the
/// checking testable.</para></summary>
public static class UpdateCheck
{
	/// <summary>
	/// Numbers holds one to four non-negative core parts in tag order; Pre only records that a
	/// suffix after a dash was present, not what it said.
	/// </summary>
	public readonly record struct Ver(int[] Numbers, bool Pre);

	/// <summary>Tag to a version.
	/// <para>Accepts the shapes releases use: <c>v2.4.1</c>, <c>v2.5.0-rc.1</c>,
	/// and the bare <c>2.4</c> the running build reports. A build identifier after
	/// <c>+</c>, or anything trailing the number like "2.4 (dev)", is noise and is
	/// stripped. Up to four numbers are allowed.</para>
	/// <para><b>No parse</b>, not an exception, for anything that is not a version:
	/// a tag a release got wrong must not take the notice away for good.</para></summary>
	public static Ver? Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		var s = text.Trim();
		// The space is cut before the leading v and the plus, so "v2.5.0+abc (dev)" still reduces
		// to "2.5.0".
		var sp = s.IndexOf(' '); // "2.5.0 (dev)" -> "2.5.0"
		if (sp >= 0) s = s[..sp];
		if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s[1..];
		var plus = s.IndexOf('+'); // build metadata, not part of the version
		if (plus >= 0) s = s[..plus];
		var pre = false;
		var dash = s.IndexOf('-'); // a prerelease suffix
		// The suffix text is dropped, so "2.5.0-rc.1" and "2.5.0-rc.2" parse equal; only the fact
		// of a prerelease survives.
		if (dash >= 0) { pre = true; s = s[..dash]; }
		var parts = s.Split('.');
		// Split never returns zero parts, so the lower bound is always met; an empty string here
		// becomes one empty part and fails TryParse below.
		if (parts.Length is < 1 or > 4) return null;
		var n = new int[parts.Length];
		// NumberStyles.None rejects signs, spaces and thousands separators, so "2.-1" or "2. 4" is
		// no version; a part above int.MaxValue also fails.
		for (var i = 0; i < parts.Length; i++)
			if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out n[i]))
				return null;
		return new Ver(n, pre);
	}

	/// <summary>Three-way version order (<c>-1</c> trails, <c>0</c> equal). A core
	/// number missing from the shorter one counts as 0, so <c>2.4</c> and
	/// <c>2.4.0</c> are the same. Equal cores and one carrying a prerelease trail
	/// the one that does not, which is how "2.4" is newer than "2.4-rc1".</summary>
	public static int Compare(Ver a, Ver b)
	{
		// Example: 2.4 against 2.4.1 compares 2=2, 4=4, then 0 against 1, giving -1.
		var n = System.Math.Max(a.Numbers.Length, b.Numbers.Length);
		for (var i = 0; i < n; i++)
		{
			var x = i < a.Numbers.Length ? a.Numbers[i] : 0;
			var y = i < b.Numbers.Length ? b.Numbers[i] : 0;
			if (x != y) return x < y ? -1 : 1;
		}
		// Both prereleases, or neither, with equal cores count as equal.
		return a.Pre == b.Pre ? 0 : (a.Pre ? -1 : 1);
	}

	/// <summary>Is this release something the running build should tell the player
	/// about. A prerelease tag never is, and neither is anything that does not parse.</summary>
	public static bool IsNewer(string tag, string running)
	{
		var got = Parse(tag);
		var here = Parse(running);
		// An unparseable running version makes every tag not newer, so the notice stays hidden.
		return got is { Pre: false } a && here is { } b
			&& Compare(a, b) > 0;
	}

	/// <summary>Tag as the player reads it. <c>v2.4.1</c> &rarr; <c>2.4.1</c>.
	/// A tag this file cannot read is shown as it is.</summary>
	public static string Display(string tag)
	{
		var v = Parse(tag);
		// A parsed version always has at least one number, so an empty join only happens when
		// Parse failed and the raw tag is shown.
		return "" + string.Join('.', v?.Numbers ?? []) is { Length: > 0 } s
			? s : tag;
	}

	/// <summary>The running version without anything after its first space.</summary>
	public static string Short(string running)
		=> running.Split(' ')[0];

	/// <summary>What a network answer is worth: (tag, page) &mdash; or null for an
	/// answer that is not one.
	/// <para><b>Not a draft and not a prerelease</b>, and the tag has to parse as
	/// a version.</para>
	/// <para>The page address comes from the answer and is kept only if it is one
	/// of GitHub's &mdash; else it is the latest release page a player is taken to.</para>
	/// <para>Only these two fields are read, not the release notes.</para></summary>
	public static (string Tag, string Page)? ParseRelease(string? json)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(json)) return null;
			// JsonDocument holds pooled memory; the using returns it before the tuple is built.
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
			// Checking the tag first means a malformed tag rejects the answer even when it is not
			// a draft.
			if (!doc.RootElement.TryGetProperty("tag_name", out var t) || t.ValueKind != JsonValueKind.String || Parse(t.GetString()) is null) return null;
			if (doc.RootElement.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True) return null;
			if (doc.RootElement.TryGetProperty("prerelease", out var p) && p.ValueKind == JsonValueKind.True) return null;
			var page = doc.RootElement.TryGetProperty("html_url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
			if (!page.StartsWith(PagePrefix, System.StringComparison.Ordinal))
				page = "https://github.com/jalranex/I26/releases/latest";
			return (t.GetString()!, page);
		} catch (System.Text.Json.JsonException)
		{
			// Only malformed JSON is caught; wrong value kinds are already turned away by the
			// ValueKind checks above.
			return null;
		}
	}

	/// <summary>GitHub's REST endpoint for a repository's latest non-prerelease,
	/// non-draft release.</summary>
	public const string Url = "https://api.github.com/repos/jalranex/I26/releases/latest";

	/// <summary>Header value that asks for GitHub's current JSON layout.</summary>
	public const string Accept =
		"application/vnd.github+json";

	/// <summary>Give up after this long &mdash; a check that can sit for a minute
	/// is a check that waits behind a dead network.</summary>
	public const double TimeoutSeconds = 5;

	private const string PagePrefix = "https://github.com/";
}
