using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Formats.Mission;

namespace I76.Game.World
{
	/// <summary>
	/// Which faces of a scenery model lie against the ground, and who draws on a face that is not part
	/// of the tile.
	///
	/// Whether a face is down there is the face's own condition, so "this model, and <i>only</i> those
	/// of its faces" is one test for any model dropped on a tile instead of a short list of part names
	/// for every model that might ever be added.
	/// </summary>
	public static class GroundDecals
	{
		/// <summary>
		/// The height band above the model's lowest point, in engine metres, within which a face
		/// counts as lying on the ground.
		/// </summary>
		public const float Band = 0.08f;

		/// <summary>The model's lowest point, for a caller that judges many faces against one.</summary>
		public static float LowestY(AssembledModel m) => GroundLevel.Of(m);

		/// <summary>
		/// A face that lies against the ground on a model that stands on it: at the model's lowest
		/// level, reaching it by no more than <see cref="Band"/>, with a normal leaning up.
		///
		/// <para>The horizontal band on its own is too loose: a rib or a strut sitting near the lowest
		/// point would be taken for a ground plane. Requiring the normal to lean up drops those.</para>
		/// </summary>
		public static bool IsGroundFace(ModelPart part, GeoFace f, float lowest)
		{
			// Faces with fewer than three vertices or an index past the mesh's vertex array are
			// never ground faces.
			if (f.Vertices.Length < 3
				|| f.Vertices.Any(v => (uint)v.Index >= part.Mesh.Vertices.Length)) return false;

			// The face's plane as placed: the normal takes the part's rotation.
			var n = part.ToModel.Rotate(new System.Numerics.Vector3(f.Plane.X, f.Plane.Y, f.Plane.Z));
			// The stored plane normal counts as pointing up when its negated Y is at least 0.9 of
			// its length, about 26 degrees from vertical at most; normals under length about 0.7
			// are rejected outright.
			if (n.LengthSquared() < 0.5f || -n.Y / n.Length() < 0.9f) return false;

			// Every vertex must sit within the band: with lowest at 0, a vertex at 0.05 passes and
			// one at 0.1 fails.
			return f.Vertices.All(v => part.ToModel.Apply(part.Mesh.Vertices[v.Index]).Y <= lowest + Band);
		}

		/// <summary>
		/// Who gets to draw the ground face of a painted part: the parts of <paramref name="intact"/>
		/// that <b>have such faces</b>, and the ground-lying faces of those.
		///
		/// Judging each face by how low it stands, with no regard for what part it belongs to, would
		/// put up a second plane wherever two parts interpenetrate at their own lowest level; this is
		/// the set of parts that have faces lying against their own ground.
		/// </summary>
		public static System.Func<ModelPart, GeoFace, bool> Painted(AssembledModel intact)
		{
			float lowest = LowestY(intact);
			// Case-blind, so a wrecked part's name, once brought back by Unwrecked, matches its
			// intact part whatever its case.
			var grounded = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			foreach (var part in intact.Parts)
				if (part.Mesh.Faces.Any(f => IsGroundFace(part, f, lowest))) grounded.Add(part.NodeName);
			// Parts are looked up by their unwrecked name, so a wreck's part draws ground faces
			// only where its intact counterpart had them; the faces are still judged against the
			// intact model's lowest point.
			return (part, f) => grounded.Contains(Unwrecked(part.NodeName)) && IsGroundFace(part, f, lowest);
		}

		/// <summary>
		/// Which nodes of <paramref name="intact"/> lose their ground faces under
		/// <paramref name="dead"/>: those the damage touched, where the wreck shows no ground face of
		/// its own, neither under the node's wrecked name nor under its own.
		/// </summary>
		public static System.Func<string, bool> PaintedOut(AssembledModel intact, AssembledModel wreck, System.Func<string, bool> dead)
		{
			// The wreck's faces are judged against the intact model's lowest point, so both models
			// share one ground level.
			float lowest = LowestY(intact);
			return part => dead(part)
				&& !HasSuch(Wrecked(part)) && !HasSuch(part);

			bool HasSuch(string name)
			{
				var w = wreck?.Parts.FirstOrDefault(x => x.NodeName.Equals(name, System.StringComparison.OrdinalIgnoreCase));
				return w != null && w.Mesh.Faces.Any(f => IsGroundFace(w, f, lowest));
			}
		}

		/// <summary>Whether a placed object's model carries such ground decals at all.</summary>
		public static bool Applies(Placement p)
			=> p.Definition is { } d
				&& !d.EndsWith(".vcf", System.StringComparison.OrdinalIgnoreCase)
				&& !RoadPieceObjects.IsRoadPiece(p.Object.ObjectType)
				&& p.Object.ObjectType is not (11 or 12 or 13);

		/// <summary>
		/// Whether a placed object is a lot object, of object type 11 to 13, whose model keeps its
		/// interior ground as its own parts.
		/// </summary>
		public static bool LotsOnly(Placement p)
			=> p.Definition is { } d
				&& !d.EndsWith(".vcf", System.StringComparison.OrdinalIgnoreCase)
				&& p.Object.ObjectType is 11 or 12 or 13;

		/// <summary>
		/// A lot object's own ground part's face. The <b>exact</b> part name, not
		/// <see cref="Painted"/>'s case-blind grouping: a model that names two parts alike in all but
		/// case would otherwise have one part's faces called the other's.
		/// </summary>
		public static bool IsLotFace(AssembledModel m, ModelPart part, GeoFace f, float lowest)
			=> m.Lots.Contains(part.NodeName) && IsGroundFace(part, f, lowest);

		// A node name with its fourth letter, the wreck mark 'A', taken out or put in.
		internal static string Unwrecked(string n)
			=> n.Length > 4 && n[3] is 'A' or 'a' ? n[..3] + "_" + n[4..] : n;
		/// <summary>
		/// Names of four letters or fewer are returned unchanged in both directions.
		/// </summary>
		internal static string Wrecked(string n)
			=> n.Length > 4 ? n[..3] + "A" + n[4..] : n;
	}
}
