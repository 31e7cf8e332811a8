/*
 * Holds the road tool's settings as static fields, so every RoadTool instance shares one set of
 * values, along with two tables that pair each road end and each drawing mode with its label and
 * help text.
 */
using Godot;
using I76.Editor.Intersections;
using I76.Editor.Roads;

namespace I76.Game.Editor.RoadTools;

public sealed partial class RoadTool : Node
{
	public static uint Kind;
	public static float Width = 10f;
	public static bool Conform = true;
	public static readonly SnapOptions Snap = new SnapOptions { Angle = true, Grid = false };
	public static float MaxGrade = 0.10f;
	public static float Shoulder = 14f;
	public static int Reach = 6;

	/// <summary>End pieces and what each is for.</summary>
	static readonly (RoadEnd End, string Label, string Tip)[] EndButtons =
	{
		(RoadEnd.None, "OPEN", "The road just stops"),
		(RoadEnd.Cap, "CAP", "An end cap: dirt ijd27t1, planks ijw29t1; an asphalt road gets a J strip and a dirt cap beyond it, as the stock maps end one"),
		(RoadEnd.Turn, "TURN", "A turn-around (ica2n_1, 20 x 20) in the map's asphalt look"),
		(RoadEnd.Transition, "TO DIRT", "A J strip (ija2n71): the asphalt turns to dirt; draw a dirt road on from its far edge"),
	};

	/// <summary>
	/// Starts in road-building mode, with no piece name set.
	/// </summary>
	public static BuildMode Build = BuildMode.Road;
	public static string PieceName = "";

	/// <summary>
	/// Each mode carries the key that picks it, its label and a one-line description; the keys are
	/// 7 to 9, 0, U and X.
	/// </summary>
	static readonly (RoadMode Mode, string Key, string Name, string Desc)[] Modes =
	{
		(RoadMode.Straight, "7", "STRAIGHT", "Straight roads, Shift chains"),
		(RoadMode.Curve, "8", "CURVE", "Start, control point, end; 8 again for a cubic"),
		(RoadMode.Freeform, "9", "FREEFORM", "A spline through your clicks"),
		(RoadMode.Select, "0", "SELECT", "Pick a road: drag points, add, delete, split"),
		(RoadMode.Upgrade, "U", "UPGRADE", "Change a road's type"),
		(RoadMode.Bulldoze, "X", "BULLDOZE", "Remove a road"),
	};
}
