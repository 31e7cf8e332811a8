namespace I76.Game.Boot;

/// <summary>One quiet check for a newer release, aimed at every screen that has a
/// corner: the check is started once, somewhere, and every per-scene notice reads
/// what it said.
/// <para>The point is that it announces itself: a line dimmed in the corner that
/// opens the release in the player's web browser, and nothing else. There is no
/// download here, no pause, and no modal; this game has no updater and the page
/// already holds the executables.</para></summary>
public static class UpdateNotice
{
	/// <summary>
	/// Static for the process, so the check runs at most once however many scenes call Start.
	/// </summary>
	static bool _started;
	static string? _tag, _url;

	/// <summary>The notice's text once a release newer than the running build has
	/// been found; null until then. Read by the corner control to show or hide itself.</summary>
	public static string? Line => _tag is null ? null : $"version {UpdateCheck.Display(_tag)} available";

	public static event System.Action? Changed;

	/// <summary>How the game names itself this build; an environment variable lets
	/// a test point this at another version.</summary>
	private static string Running =>
		System.Environment.GetEnvironmentVariable("I76_UPDATE_VERSION") is { Length: > 0 } r
			? r : BuildInfo.Version;

	/// <summary>Ask GitHub once, without waiting for any screen to exist. Does
	/// nothing when the running build has no version to compare or the settings
	/// turn <c>update_check</c> off. Silent when the network says nothing or the
	/// answer is old. A second call does nothing.</summary>
	public static void Start(Godot.Node anywhere)
	{
		if (_started) return;
		var running = Running;
		var fake = System.Environment.GetEnvironmentVariable("I76_UPDATE_FAKE");
		// Returns before _started is set, so a later call after the setting is turned on can still
		// start the check.
		if (UpdateCheck.Parse(running) is null || !I76.Game.Shell.ShellSettings.Load().UpdateCheck)
			return;
		// Set before the request exists: a second call while the first request is pending returns
		// at once.
		_started = true;
		if (!string.IsNullOrEmpty(fake))
		{
			// The environment variable holds an answer as the network would give it,
			// so the notice can be tried without a network.
			Found(UpdateCheck.ParseRelease(fake), running);
			return;
		}
		var http = new Godot.HttpRequest { Timeout = UpdateCheck.TimeoutSeconds, Name = "UpdateCheck" };
		// Deferred because Start may run while the tree is busy setting up nodes; the request is
		// sent from Ready, once the node is really in the tree.
		anywhere.GetTree().Root.CallDeferred(Godot.Node.MethodName.AddChild, http);
		http.RequestCompleted += delegate (long result, long code, string[] _, byte[] body)
		{
			// Any transport failure or non-200 status is only logged; the notice stays hidden.
			if (result != (long)Godot.HttpRequest.Result.Success || code != 200)
				Godot.GD.Print($"update check: no answer ({(Godot.HttpRequest.Result)result}, HTTP {code})");
			else
				Found(UpdateCheck.ParseRelease(System.Text.Encoding.UTF8.GetString(body)), running);
			// Freed on every completion path, so the request node does not outlive its one answer.
			http.QueueFree();
		};
		http.Ready += delegate
		{
			var err = http.Request(UpdateCheck.Url,
				[
					// GitHub rejects requests without a User-Agent; it also identifies
					// the game to the people who see the traffic.
					"User-Agent: I26/" + UpdateCheck.Short(running),
					"Accept: " + UpdateCheck.Accept,
				]);
			if (err != Godot.Error.Ok)
			{
				Godot.GD.Print("update check: could not start (" + err + ")");
				// The completion handler never fires when Request fails to start, so the node is
				// freed here instead.
				http.QueueFree();
			}
		};
	}

	private static void Found((string Tag, string Page)? release, string running)
	{
		// An older, equal, prerelease or unreadable release leaves the previous state and raises
		// no event.
		if (release is not { } r || !UpdateCheck.IsNewer(r.Tag, running))
			return;
		_tag = r.Tag;
		_url = r.Page;
		// Raised after both fields are set, so a listener reading Line or pressing the link sees a
		// consistent pair.
		Changed?.Invoke();
	}

	/// <summary>The corner control. Grey, small, in the same place on every screen
	/// that uses it; hidden while there is nothing to say, until a newer build
	/// really has been found. Opens the release page on left-click, with a
	/// pointing-hand cursor &mdash; the only thing Godot has close to a hyperlink.</summary>
	public static Godot.LinkButton Link()
	{
		// Built from the current state, so a control made after the answer arrived shows at once
		// without waiting for Changed.
		var l = new Godot.LinkButton { Name = "Update", Visible = Line is not null, Text = Line ?? "" };
		l.AddThemeFontSizeOverride("font_size", 11);
		// Dimmer than the rest of the screen: this is the quietest line there is,
		// and still a place a player is asked to go.
		l.Modulate = new Godot.Color(1, 1, 1, 0.5f);
		// No focus keeps keyboard and gamepad navigation from landing on the notice.
		l.FocusMode = Godot.Control.FocusModeEnum.None;
		l.MouseDefaultCursorShape = Godot.Control.CursorShape.PointingHand;
		l.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.BottomRight);
		// Growing toward the start keeps the right and bottom edges pinned to the corner as the
		// text widens.
		l.GrowHorizontal = Godot.Control.GrowDirection.Begin;
		l.GrowVertical = Godot.Control.GrowDirection.Begin;
		// After anchoring sets them: an inset off the screen corner, six across and
		// 22 up from the bottom.
		l.OffsetRight = -6; l.OffsetBottom = -22;
		l.Pressed += delegate { if (_url is not null) Godot.OS.ShellOpen(_url); };
		void Refresh() { l.Visible = Line is not null; l.Text = Line ?? ""; }
		Changed += Refresh;
		// The event is static and outlives every scene change: the notice must be
		// let go of or each scene that built one stays reachable from it.
		l.TreeExiting += delegate { Changed -= Refresh; };
		return l;
	}
}
