using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using I76.Game.Boot;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// The aims the garage's orbit camera is set to: the whole car, a wheel from head-on, a gun or a
/// launcher, one side of the car, the engine bay, the underside and the specials.
///
/// Each is a function of what the car turned out to be - its bounds, its <see cref="GarageCar.Fit"/>,
/// its wheel hubs and its hardpoints - so none gets re-taught for another car. The close-ups stand
/// a little nearer on the 1997 stage.
/// </summary>
public static class GarageViews
{
	/// <summary>The longest and the shortest a car's longest axis is shown at, in m.</summary>
	public const float MaxLength = 5.2f, MinLength = 2.6f;

	/// <summary>The factor taking a car's longest axis inside <c>[MinLength, MaxLength]</c>.</summary>
	public static float FitFor(float longest) =>
		longest > MaxLength ? MaxLength / longest
		: longest > 0.01f && longest < MinLength ? MinLength / longest
		: 1f;

	/// <summary>How far back a view of the whole car stands, off the car's longest axis, in m.</summary>
	public static float Reach(GarageCar c, bool mode1997) =>
		Mathf.Clamp(c.Bounds.GetLongestAxisSize() * c.Fit * (mode1997 ? 1.35f : 1.9f), 4.5f, 11.5f);

	/// <summary>The three-quarter view of the whole car.</summary>
	public static FocusSpec Overview(GarageCar c, bool mode1997, float closer = 1f) => new(
		c.Bounds.GetCenter(), false, -135f, 15f, Reach(c, mode1997) * closer);

	/// <summary>A wheel from head-on: aimed at the hub of the axle's first wheel.</summary>
	public static FocusSpec Wheel(GarageCar c, Axle axle, bool mode1997)
	{
		// Each axle's first wheel has the key axle times 2, so Front, if it is 0, gives 0.
		int comp = (int)axle * 2;
		if (!c.Wheels.TryGetValue(comp, out Vector3 hub)) return Overview(c, mode1997);
		float yaw = axle switch { Axle.Front => 128f, Axle.Rear => 52f, _ => 90f };
		return new FocusSpec(hub + new Vector3(0f, 0.05f, 0f), true, yaw, 9f,
			(mode1997 ? 2.6f : 3.4f) * c.Fit);
	}

	/// <summary>A gun, or a launcher: the orbit swings round to the side it sits on and aims at its centre.</summary>
	public static FocusSpec Hardpoint(GarageCar c, int hardpoint, bool mode1997)
	{
		if (!c.Hardpoints.TryGetValue(hardpoint, out (Vector3 Centre, Vector3 Extent) hp))
			return Overview(c, mode1997);

		Vector3 centre = c.Bounds.GetCenter();
		Vector3 flat = new(hp.Centre.X - centre.X, 0f, hp.Centre.Z - centre.Z);
		// A hardpoint within 0.45 m of the centre, seen from above, has no clear side, so it gets
		// a fixed angle; otherwise the camera faces it and is turned 22 degrees toward the car's
		// outer side.
		float yaw = flat.Length() < 0.45f
			? -150f
			: Mathf.RadToDeg(MathF.Atan2(flat.X, flat.Z)) + (hp.Centre.X >= centre.X ? -22f : 22f);

		return new FocusSpec(hp.Centre, true, yaw,
			hp.Centre.Y > c.Bounds.Position.Y + c.Bounds.Size.Y * 0.72f ? 34f : 17f,
			(mode1997 ? 2.7f : 3.6f) * c.Fit);
	}

	/// <summary>The car whole, from one of four sides picked by <paramref name="zone"/>.</summary>
	public static FocusSpec Side(GarageCar c, int zone, bool mode1997)
	{
		float[] yaws = { 162f, 100f, -100f, 18f };
		// Zones outside 0 to 3 are clamped to the nearest side.
		return new FocusSpec(c.Bounds.GetCenter(), true, yaws[Math.Clamp(zone, 0, 3)], 11f,
			Reach(c, mode1997) * 0.85f);
	}

	/// <summary>The engine bay: from above, aimed a little in from the end of the car.</summary>
	public static FocusSpec Engine(GarageCar c, bool mode1997)
	{
		Aabb bounds = c.Bounds;
		return new FocusSpec(
			new Vector3(0f, bounds.Position.Y + bounds.Size.Y * 0.55f, bounds.Position.Z + 0.9f),
			true, 158f, 24f, (mode1997 ? 3.6f : 4.8f) * c.Fit);
	}

	/// <summary>The underside, from low down beside the first wheel.</summary>
	public static FocusSpec Underside(GarageCar c, bool mode1997)
	{
		if (!c.Wheels.TryGetValue(0, out Vector3 hub)) return Overview(c, mode1997);

		return new FocusSpec(hub + new Vector3(-0.5f, 0.1f, 0.2f),
			true, 112f, 3f, (mode1997 ? 3.2f : 4.2f) * c.Fit);
	}

	/// <summary>Specials: the whole car from above, a little nearer than the overview.</summary>
	public static FocusSpec Specials(GarageCar c, bool mode1997) => new(
		c.Bounds.GetCenter() + new Vector3(0f, c.Bounds.Size.Y * 0.2f, c.Bounds.Size.Z * 0.12f),
		true, 38f, 30f, Reach(c, mode1997) * 0.75f);
}

/// <summary>
/// The garage's warm-up, run while the main menu is on screen: the last chosen car is built on a
/// background thread and then drawn for a few frames on an invisible stage, so the work of the
/// garage's first frame is already done when the player opens it.
///
/// It gives up, to be tried again later, as soon as the shell leaves the menu it was started on.
/// </summary>
public static class GarageWarmup
{
	/// <summary>How many frames the menu gets to itself before the warm-up starts.</summary>
	public const int Delay = 45;

	/// <summary>How many frames the warmed stage draws before it is freed.</summary>
	public const int DrawFrames = 3;

	/// <summary>How long input has to be quiet, in ms, before the warmed stage goes in.</summary>
	public const ulong RestMs = 1000;

	static AssetsKey? _done;
	static Task? _thread;   // the last job; the next one queues behind it

	/// <summary>True while the last warm-up job has not finished.</summary>
	public static bool Busy => _thread is { IsCompleted: false };

	/// <summary>Waits for the last warm-up job, which a left menu lets run on, to end.</summary>
	public static void Finish() => _thread?.Wait();

	// ---- scheduling ----

	/// <summary>Whether a warm-up is wanted: not hosted, the 3D garage on, and neither
	/// <c>I76_GARAGE_2D</c> nor <c>I76_NO_WARMUP</c> set to 1.</summary>
	public static bool Wanted(Shell shell) =>
		shell.Hosted is null
		&& shell.Settings.Garage3D
		&& System.Environment.GetEnvironmentVariable("I76_GARAGE_2D") != "1"
		&& System.Environment.GetEnvironmentVariable("I76_NO_WARMUP") != "1";

	/// <summary>
	/// Starts the warm-up once the menu has drawn <see cref="Delay"/> frames, at most once for the
	/// same assets and look. If the shell leaves <paramref name="menu"/> during a wait, it stops and
	/// may be started again.
	/// </summary>
	public static async void Start(Shell shell, ShellScreen menu)
	{
		if (!Wanted(shell)) return;

		AssetsKey key = new(shell.Vfs, shell.Faithful);
		if (_done == key) return;
		// The key is set before any await, so a second call during the wait returns instead of
		// starting another warm-up.
		_done = key;
		GarageRoom.Prepare();
		long start = Stopwatch.GetTimestamp();
		GarageStage? stage = null;

		try
		{
			SceneTree tree = shell.GetTree();

			// True while the frames awaited are the menu's: the shell is still there and still on it.
			async Task<bool> FramesAsync(int n)
			{
				for (int i = 0; i < n; i++)
					await shell.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				return GodotObject.IsInstanceValid(shell) && shell.Current == menu;
			}

			// Clearing the key lets a later return to the menu try again; every early exit after a
			// wait does the same.
			if (!await FramesAsync(Delay)) { _done = null; return; }

			MeleeData melee = shell.Melee;
			// With no models there is nothing to build, and the key stays set, so this assets and
			// look are not tried again.
			if (melee.Models.Count == 0) return;
			MeleeSetup setup = MeleeSetup.Load();
			int model = Math.Clamp(setup.Model, 0, melee.Models.Count - 1);
			// Variants count from 1 here, so the clamp keeps the index within 1 to the variant
			// count.
			int variant = Math.Clamp(setup.Variant, 1, melee.Models[model].Variants.Count);

			// Everything the background job reads, captured here on the main thread.
			var vfs = shell.Vfs;
			string vcf = melee.Vcf(model, variant);
			var paint = melee.Colours(model, variant);

			(GarageAssets, TripCar)? built = null;
			// The new job waits on the previous one, so two builds never run at once even when a
			// warm-up is restarted before the last thread has ended.
			Task job = _thread = OnThread(_thread, () =>
			{
				GarageRoom.MakeTextures();
				if (EngineThreads.Quitting) return;
				GarageAssets assets = GarageAssets.Held(vfs);
				assets.Materials.HoldFlush = true;
				TripCar trip = TripCar.FromVcf(vfs.Read(vcf),
					comp => VehicleFactory.EngineCompId(vfs, comp));
				if (EngineThreads.Quitting) return;
				GarageCar.Prepare(assets, trip);
				built = (assets, trip);
			});
			// The wait polls frame by frame rather than awaiting the job, so leaving the menu ends
			// this method at once while the thread runs on; the next start queues behind it.
			while (!job.IsCompleted)
				if (!await FramesAsync(1)) { _done = null; return; }

			// Empty when the job stopped for quitting or threw; the warning has already been
			// pushed on its thread.
			if (!built.HasValue) return;
			var (handle, made) = built.Value;
			// Called on the main thread once the job is done, before the assets are given to a
			// stage.
			handle.TakeBack();
			double thread = Stopwatch.GetElapsedTime(start).TotalMilliseconds;

			// Waits for a second of no input so the stage's first frames do not stall the menu
			// while the player is using it.
			while (shell.SinceInput < RestMs)
				if (!await FramesAsync(1)) { _done = null; return; }

			stage = new GarageStage
			{
				Assets = handle,
				Name = "GarageWarmup",
				DrawUnseen = true,
				Modulate = new Color(1f, 1f, 1f, 0f),
			};
			shell.AddLayer(stage, underFrame: true);
			stage.SetLook(shell.Faithful);
			stage.SetCar(made, paint);

			await FramesAsync(DrawFrames);
			GD.Print($"garage warmed up in {Stopwatch.GetElapsedTime(start).TotalMilliseconds:0} ms from the main menu's first frame (its thread done at {thread:0} ms)");
		}
		catch (Exception error)
		{
			GD.PushWarning("garage warm-up: " + error.Message);
		}
		finally
		{
			// The stage is freed however the method ends, after its frames, a failure or leaving
			// the menu.
			if (stage is not null && GodotObject.IsInstanceValid(stage)) stage.QueueFree();
		}
	}

	// ---- between the frames ----

	/// <summary>Runs work on its own background thread once the previous job, if any, has finished.</summary>
	static Task OnThread(Task? before, Action work)
	{
		// Continuations run asynchronously, so whatever awaits this task does not carry on inside
		// the warm-up thread when SetResult is called.
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var thread = new Thread(() =>
		{
			MainThread.OwnsItsScene = true;
			try
			{
				// A fault in the earlier job is caught below like one from this job, and this
				// job's own work is then skipped.
				before?.Wait();
				if (!EngineThreads.Quitting) work();
			}
			catch (Exception error) when (!EngineThreads.Quitting)
			{
				GD.PushWarning("garage warm-up: " + error.Message);
			}
			// while quitting, whatever the work throws is dropped
			catch (Exception) { }
			// Always reached, because every exception is caught above, so the task completes and a
			// job queued behind it is never left waiting.
			done.SetResult();
		}, 64 << 20) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "garage-warmup" };

		EngineThreads.Start(thread);
		return done.Task;
	}

	/// <summary>What a warm-up was run for: the asset source and the look. A record, so it compares by value.</summary>
	private sealed record AssetsKey(object Vfs, bool Faithful);
}
