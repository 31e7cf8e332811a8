using I76.Formats.Assembly;
using I76.Formats.Mission;

namespace I76.Game.World
{
	/// <summary>
	/// What scenery placements share: the model they show and the decals drawn onto them.
	///
	/// Tiles whose decals differ are different objects and stay as separate nodes.
	/// </summary>
	public static class SceneryGroup
	{
		/// <summary>
		/// Suffixes appended to the definition in Key. Each starts with '|' so a grouped key does
		/// not equal the bare definition of an ungrouped placement.
		/// </summary>
		public const string Piece = "|piece";
		public const string Ground = "|ground";
		/// <summary>A lot object, which carries its interior ground as its own parts.</summary>
		public const string Lots = "|lots";

		/// <summary>
		/// The model a scenery placement shows, together with the decal faces drawn on top of it: a
		/// copy of a model whose faces differ from another copy's is a different model, not a
		/// transform of it.
		/// </summary>
		public static string Key(Placement p)
			=> p.Definition + (RoadPieceObjects.IsRoadPiece(p.Object.ObjectType) ? Piece : GroundDecals.Applies(p) ? Ground
				: GroundDecals.LotsOnly(p) ? Lots : "");
	}
}
