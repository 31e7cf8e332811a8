using Godot;

namespace I76.Game.Shell;

// the trip screens' shared helpers: hit tests in screen space, launching the stock car, saving a bookmark
public abstract class TripScreen : ShellScreen
{
	/// <summary>
	/// The bounds are exclusive, so a point on an edge does not hit.
	/// </summary>
	protected static bool In(Vector2I m, int x0, int x1, int y0, int y1) =>
		x0 < m.X && m.X < x1 && y0 < m.Y && m.Y < y1;

	/// <summary>
	/// The mission number is padded to two digits, so mission 3 gives vppt03.vcf.
	/// </summary>
	protected void LaunchStock() => Shell.LaunchTrip(Shell.Trip.StockCar(Shell, $"vppt{Shell.Trip.Mission:00}.vcf"));
	protected void SaveBookmark() => Shell.Overlay(new SaveBookmarkScreen { Direct = true });
}
