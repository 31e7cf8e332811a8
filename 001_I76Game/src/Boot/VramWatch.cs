namespace I76.Game.Boot;

/// <summary>Periodic GPU-memory and object-count figures in the log, for
/// comparisons across builds: every <c>I76_VRAM</c> seconds while a game runs.
/// <para>Read from Godot's Performance counters.</para></summary>
public partial class VramWatch : Godot.Node
{
	/// <summary>
	/// Seconds between log lines, from I76_VRAM.
	/// </summary>
	private double _every;
	/// <summary>
	/// Starts at zero, so the first frame logs at once and then every _every seconds.
	/// </summary>
	private double _next;

	/// <summary>Whether the line saying which compressed texture formats the GPU
	/// takes (s3tc, astc &hellip;) has been printed; it goes out once, and shows
	/// whether a compressed build can be hardware-decoded.</summary>
	private bool _said;

	/// <summary>No-op without the variable, or with one that is not a positive
	/// number of seconds; only the first call adds the watcher.</summary>
	public static void Install(Godot.SceneTree tree)
	{
		// Parsed with the current culture, and a missing variable fails TryParse, leaving the
		// watcher off.
		if (_added || !double.TryParse(
				System.Environment.GetEnvironmentVariable("I76_VRAM"), out var per)
				|| per <= 0)
			return;
		_added = true;
		tree.Root.CallDeferred(Godot.Node.MethodName.AddChild,
			new VramWatch { Name = "VramWatch", _every = per });
	}

	/// <summary>Set once the watcher has been added.</summary>
	private static bool _added;

	public override void _Process(double delta)
	{
		// Byte counters to MiB: 1048576 bytes each, so 52428800 reads as 50.0.
		static double M(Godot.Performance.Monitor m)
			=> Godot.Performance.GetMonitor(m) / 1048576.0;
		_next -= delta;
		// Counts down by frame time; a long frame that overshoots does not add a catch-up line.
		if (_next > 0) return;
		_next = _every;
		if (!_said) { _said = true; Godot.GD.Print(
				$"vram: GPU takes s3tc {Godot.RenderingServer.HasOsFeature("s3tc")}, bptc {Godot.RenderingServer.HasOsFeature("bptc")}"
				+ $", etc2 {Godot.RenderingServer.HasOsFeature("etc2")}, astc {Godot.RenderingServer.HasOsFeature("astc")}"); }
		Godot.GD.Print($"vram: t={Godot.Time.GetTicksMsec() / 1000.0:0}"
			+ $" tex {M(Godot.Performance.Monitor.RenderTextureMemUsed):0.0} MiB,"
			+ " buf " + $"{M(Godot.Performance.Monitor.RenderBufferMemUsed):0.0}, video {M(Godot.Performance.Monitor.RenderVideoMemUsed):0.0};"
			+ $" objects {Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectCount):0},"
			+ $" resources {Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectResourceCount):0},"
			+ $" nodes {Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectNodeCount):0},"
			+ $" draw calls {Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalDrawCallsInFrame):0}");
	}
}
