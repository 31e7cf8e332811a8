using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>
/// Primitives a plant creator builds its stem, leaves, petals and such out of. Everything is
/// emitted through a <see cref="PlantMesh"/>.
/// </summary>
/// <remarks>
/// <para>An atlas cell cannot be tiled by texture repeat - neighbouring cells would show through
/// (the GPU filters ACROSS the border). So <see cref="Uv"/> maps a cell-local 0..1 coordinate into
/// the cell, keeping a small margin clear of every neighbour.</para>
/// <para>Every primitive takes a sway value for each end, so a stem can sway harder at its top
/// while its leaves hang off it.</para>
/// </remarks>
public static class Shapes
{
	public const int CellsX = 8, CellsY = 4;

	/// <summary>
	/// How far below a <see cref="Blade"/>'s base its shading centre sits, and how far a
	/// <see cref="Tube"/>'s cap stands out, relative to length and radius.
	/// </summary>
	public const float ThinBlade = 0.6f;

	/// <summary>Maps a 0..1 coordinate within a cell into that cell.</summary>
	public static Vector2 Uv(AtlasCell cell, float u, float v)
	{
		// Each cell keeps a 1/128 margin on every side (0.0078125) and maps 0..1 onto the
		// remaining 126/128 (0.984375). For example, cell 9 with u = 0 is column 1, giving (1 +
		// 0.0078125) / 8 ≈ 0.12598. U and v stay inside the cell only while they stay within 0..1.
		float tile = 1f / CellsX;
		return new(((int)cell % CellsX + 0.0078125f + u * 0.984375f) * tile,
			((int)cell / CellsX + 0.0078125f + v * 0.984375f) / CellsY);
	}

	/// <summary>Any unit vector perpendicular to <paramref name="d"/>.</summary>
	public static Vector3 AnyPerpendicular(Vector3 d)
	{
		// Crossing with a seed nearly parallel to d would give a near-zero vector, so the seed
		// switches to X once d is mostly vertical. d must not be zero.
		Vector3 seed = MathF.Abs(d.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
		return Vector3.Normalize(Vector3.Cross(d, seed));
	}

	/// <summary>
	/// A tapered cylinder: the trunk, a branch, a stem, a tendril. It closes at the tip only when
	/// <paramref name="cap"/> is set.
	/// </summary>
	/// <remarks>
	/// With <paramref name="from"/>, the tube continues an earlier one: its first ring is the ring
	/// starting at that index, so chained sections share their vertices. The result is the index of
	/// the last ring, or -1 for a tube of no length.</remarks>
	public static int Tube(PlantMesh m, Vector3 a, Vector3 b, float ra, float rb, int sides,
		Vector3 side, Vector4 colA, Vector4 colB, float swayA, float swayB, AtlasCell cell,
		float vRepeat = 1f, int rings = 1, float bulge = 0f, bool cap = false, float wobble = 0f,
		ulong seed = 0, int from = -1)
	{
		Vector3 axis = b - a;
		float len = axis.Length();
		if (len < 1e-5f)
			return -1;
		Vector3 ax = axis / len;
		// Removes the part of side that runs along the axis, so the rings always lie square to the
		// tube. If side is parallel to the axis, any perpendicular is used instead.
		Vector3 round = side - ax * Vector3.Dot(side, ax);
		round = round.LengthSquared() < 1e-8f ? AnyPerpendicular(ax) : Vector3.Normalize(round);
		Vector3 binormal = Vector3.Cross(ax, round);

		int start = m.VertexCount;
		// Per-vertex noise so the bark is not a perfect cylinder.
		VegRng rng = new(seed);
		// A chained section does not restate the ring it meets.
		for (int k = from >= 0 ? 1 : 0; k <= rings; k++)
		{
			// Rings must be at least 1, because k is divided by it.
			float along = (float)k / rings;
			// A bulge swells the rings towards the middle of the tube.
			float r = (ra + (rb - ra) * along) * (1f + bulge * MathF.Sin(MathF.PI * along));
			Vector3 oval = a + axis * along;
			Vector4 colour = Vector4.Lerp(colA, colB, along);
			float sway = swayA + (swayB - swayA) * along;
			// Runs to sides inclusive, so the seam has a duplicate vertex with u = 1 and the
			// texture does not wrap back to 0 across the last face.
			float seamWander = 0f;
			for (int s = 0; s <= sides; s++)
			{
				float theta = s * (MathF.PI * 2f) / sides;
				Vector3 outward = round * MathF.Cos(theta) + binormal * MathF.Sin(theta);
				float wander = s == sides ? seamWander : wobble > 0 ? wobble * rng.Bell() : 0f;
				if (s == 0)
					seamWander = wander;
				float radius = r * (1 + wander);
				// The normal leans along the axis by the taper slope. With ra = 0.2, rb = 0.1 and
				// len = 1, it tilts 0.1 toward the tip, so a narrowing tube shades as a cone.
				m.Vertex(oval + outward * radius, Vector3.Normalize(outward - ax * ((rb - ra) / len)),
					colour, Uv(cell, s / (float)sides, MathF.Min(1f, along * vRepeat)), sway, 0, default);
			}
		}
		// A chained section's first ring is the one it was given; its own rings follow.
		int first = from >= 0 ? m.VertexCount - rings * (sides + 1) : start;
		// Maps ring number to its first vertex index. Ring 0 of a chained tube is from; later
		// rings follow on from first.
		int Ring(int v) => from >= 0
			? v == 0 ? from : first + (v - 1) * (sides + 1)
			: start + v * (sides + 1);
		for (int k = 0; k < rings; k++)
			for (int s = 0; s < sides; s++)
			{
				int p = Ring(k) + s, q = p + 1, pb = Ring(k + 1) + s, qb = pb + 1;
				m.Quad(p, pb, qb, q);
			}
		// The returned index can be passed as from to the next section, which makes the sections
		// share this ring.
		int final = Ring(rings);
		if (cap)
		{
			Vector2 cap0 = Uv(cell, 0.5f, 1f);
			// The tip stands a little beyond the end, so the cap is a shallow cone.
			int tip = m.Vertex(b + ax * rb * ThinBlade, ax, colB, cap0, swayB, 0, default);
			// Going up to final + sides uses the seam duplicate, so the cap closes without
			// wrapping back to index 0.
			for (int s = 0; s < sides; s++)
				m.Tri(final + s, tip, final + s + 1);
		}
		return final;
	}

	/// <summary>
	/// A clump of cards in the X-impostor style. Each plane is a quad of two triangles; the normals
	/// are pulled away from <paramref name="crown"/> so the cards read as round foliage.
	/// </summary>
	/// <remarks>
	/// Each corner's normal is the card's normal on the side facing away from the crown, blended
	/// toward the direction from the crown to the corner by <paramref name="roundness"/>.
	/// </remarks>
	public static void Cards(PlantMesh m, Vector3 pos, Vector3 dir, Vector3 up, float size, AtlasCell cell,
		Vector4 col, float sway, Vector3 crown, int planes = 2, float lift = 0.35f, float roundness = 0.75f, bool cap = false)
	{
		dir = dir.LengthSquared() < 1e-8f ? Vector3.UnitY : Vector3.Normalize(dir);
		Vector3 across = Vector3.Cross(dir, up);
		// Falls back when dir is parallel to up, where the cross product vanishes.
		across = across.LengthSquared() < 1e-6f ? AnyPerpendicular(dir) : Vector3.Normalize(across);

		Vector3 centre = pos + dir * (size * lift);
		for (int plane = 0; plane < planes; plane++)
		{
			// The planes are spread over half a turn, because each card is two-sided. Two planes
			// sit 90° apart; three sit 60° apart.
			Vector3 width = Turtle.Rotate(across, dir, plane * MathF.PI / planes);
			Vector3 along = Vector3.Normalize(Vector3.Cross(width, dir));
			Vector3 corner = centre - width * (size * 0.5f) - dir * (size * 0.5f);
			Vector3[] quad = [corner, corner + width * size, corner + width * size + dir * size, corner + dir * size];
			Vector2[] uv = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)];
			int start = m.VertexCount;
			for (int i = 0; i < 4; i++)
			{
				Vector3 radial = quad[i] - crown;
				radial = radial.LengthSquared() < 1e-8f ? along : Vector3.Normalize(radial);
				// Picks the side of the card that points away from the crown, so the blend toward
				// radial never cancels out.
				Vector3 facing = Vector3.Dot(along, radial) >= 0 ? along : -along;
				Vector3 n = Vector3.Normalize(Vector3.Lerp(facing, radial, roundness));
				// The upper corners sway a little further than the lower ones.
				m.Vertex(quad[i], n, col, Uv(cell, uv[i].X, uv[i].Y), sway * (i >= 2 ? 1.15f : 1f), 1, default);
			}
			m.Quad(start, start + 1, start + 2, start + 3);
		}

		// A flat cap laid across the head of the clump, so that seen from above it reads as a disc.
		// The quad sits a little above the card centre and faces along dir.
		if (cap)
		{
			Vector3 right = across * (size * 0.5f);
			// Fore is perpendicular to both dir and across, so the cap lies flat across dir.
			Vector3 fore = Vector3.Cross(dir, across) * (size * 0.5f);
			Vector3 head = centre + dir * (size * 0.1f);
			Vector3[] quad = [head - right - fore, head + right - fore, head + right + fore, head - right + fore];
			// The UVs run around the perimeter in the same order as the corners.
			Vector2[] uv = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)];
			int start = m.VertexCount;
			for (int i = 0; i < 4; i++)
			{
				Vector3 radial = quad[i] - crown;
				radial = radial.LengthSquared() < 1e-8f ? dir : Vector3.Normalize(radial);
				Vector3 facing = Vector3.Dot(dir, radial) >= 0 ? dir : -dir;
				m.Vertex(quad[i], Vector3.Normalize(Vector3.Lerp(facing, radial, roundness)),
					col, Uv(cell, uv[i].X, uv[i].Y), sway * 1.1f, 1, default);
			}
			m.Quad(start, start + 1, start + 2, start + 3);
		}
	}

	/// <summary>One upright card of a fan or clump, as two triangles.</summary>
	public static void Card(PlantMesh m, Vector3 pos, Vector3 side, Vector3 up, float width, float height,
		AtlasCell cell, Vector4 col, float sway, Vector3 crown, float roundness = 0.6f)
	{
		side = Vector3.Normalize(side);
		up = Vector3.Normalize(up);
		Vector3 across = Vector3.Cross(side, up);
		across = across.LengthSquared() < 1e-8f ? AnyPerpendicular(up) : Vector3.Normalize(across);
		Vector3 corner = pos - side * (width * 0.5f);
		Vector3[] quad = [corner, corner + side * width, corner + side * width + up * height, corner + up * height];
		Vector2[] uv = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)];
		int start = m.VertexCount;
		for (int i = 0; i < 4; i++)
		{
			Vector3 radial = quad[i] - crown;
			radial = radial.LengthSquared() < 1e-8f ? across : Vector3.Normalize(radial);
			Vector3 facing = Vector3.Dot(across, radial) >= 0 ? across : -across;
			m.Vertex(quad[i], Vector3.Normalize(Vector3.Lerp(facing, radial, roundness)), col,
				Uv(cell, uv[i].X, uv[i].Y), i >= 2 ? sway : 0f, 1, default);
		}
		m.Quad(start, start + 1, start + 2, start + 3);
	}

	/// <summary>
	/// A <see cref="Card"/> split down the middle into two quads, so its centre line gets a normal
	/// of its own.
	/// </summary>
	/// <remarks>
	/// The two lower outer corners are shaded as if they stood at <paramref name="pos"/>.
	/// </remarks>
	public static void SplitCard(PlantMesh m, Vector3 pos, Vector3 side, Vector3 up, float width,
		float height, AtlasCell cell, Vector4 col, float sway, Vector3 crown, float roundness = 0.6f)
	{
		side = Vector3.Normalize(side);
		up = Vector3.Normalize(up);
		Vector3 across = Vector3.Cross(side, up);
		across = across.LengthSquared() < 1e-8f ? AnyPerpendicular(up) : Vector3.Normalize(across);

		int start = m.VertexCount;
		// Two rows of three vertices - left, middle and right - at the base and at the top.
		for (int side2 = 0; side2 < 2; side2++)
			for (int c = 0; c < 3; c++)
			{
				// C = 0, 1, 2 gives offsets of −½, 0 and +½ of the width. Vertex index = start +
				// row × 3 + c.
				Vector3 p = pos + side * (width * (c * 0.5f - 0.5f)) + up * (height * side2);
				Vector3 radial = p - crown;
				radial = radial.LengthSquared() < 1e-8f ? across : Vector3.Normalize(radial);
				Vector3 facing = Vector3.Dot(across, radial) >= 0 ? across : -across;
				int v = m.Vertex(p, Vector3.Normalize(Vector3.Lerp(facing, radial, roundness)), col, Uv(cell, c * 0.5f, 1 - side2),
					// The top row sways; the base stays with the stalk.
					side2 == 1 ? sway : 0f, 1, default);
				if (side2 == 0 && c != 1)
					m.ShadeAt[v] = pos;
			}
		// Start + 3..5 is the top row, so each quad spans one column between the base row and the
		// top row.
		m.Quad(start, start + 1, start + 4, start + 3);
		m.Quad(start + 1, start + 2, start + 5, start + 4);
	}

	/// <summary>
	/// An axis-squashed sphere: radius <paramref name="ra"/> along <paramref name="a"/>,
	/// <paramref name="rb"/> along <paramref name="b"/> and <paramref name="rc"/> across both.
	/// <para>The normal is the exact gradient <c>(x/a², y/b², z/c²)</c>, not the position normalised.</para>
	/// <para>With <paramref name="swayTop"/> at zero or above, the sway runs from
	/// <paramref name="sway"/> at the bottom to <paramref name="swayTop"/> at the top; below zero the
	/// whole ellipsoid sways as one.</para></summary>
	public static void Ellipsoid(PlantMesh m, Vector3 centre, Vector3 a, Vector3 b,
		float ra, float rb, float rc, int rings, int sectors, Vector4 col, float sway, AtlasCell cell, float swayTop = -1f)
	{
		a = Vector3.Normalize(a);
		// Removes the part of b along a, so a, b and c form an orthonormal frame even when the b
		// passed in is not square to a.
		b = Vector3.Normalize(b - a * Vector3.Dot(b, a));
		Vector3 c = Vector3.Cross(a, b);
		int start = m.VertexCount;
		for (int i = 0; i <= rings; i++)
		{
			float phi = MathF.PI * i / rings;
			// AlongA runs from −1 at the first ring to +1 at the last. The sway blend uses alongA
			// × 0.5 + 0.5, which is 0 at the bottom and 1 at the top.
			float alongA = -MathF.Cos(phi), across = MathF.Sin(phi);
			for (int j = 0; j <= sectors; j++)
			{
				float theta = MathF.PI * 2f * j / sectors;
				float x = MathF.Cos(theta), y = MathF.Sin(theta);
				Vector3 p = centre + a * (ra * alongA) + b * (rb * across * x) + c * (rc * across * y);
				// Dividing by the radii, not multiplying, gives the surface gradient, so normals
				// stay correct on squashed shapes.
				Vector3 n = Vector3.Normalize(a * (alongA / ra) + b * (across * x / rb) + c * (across * y / rc));
				m.Vertex(p, n, col, Uv(cell, (float)j / sectors, (float)i / rings),
					swayTop < 0 ? sway : sway + (swayTop - sway) * (alongA * 0.5f + 0.5f), 0, default);
			}
		}
		for (int i = 0; i < rings; i++)
			for (int j = 0; j < sectors; j++)
			{
				// Each ring holds sectors + 1 vertices, because of the seam duplicate, so the next
				// ring is that far on.
				int p = start + i * (sectors + 1) + j, q = p + 1, pb = p + (sectors + 1), qb = pb + 1;
				m.Quad(p, q, qb, pb);
			}
	}

	/// <summary>
	/// A leaf blade: a strip along a drooping curve, two columns wide, or three with a raised
	/// <paramref name="keel"/> along its midrib.
	/// </summary>
	/// <remarks>
	/// The width runs from <paramref name="width"/> at the base to <paramref name="tipWidth"/> at the
	/// tip, swelled by <paramref name="belly"/> and pinched near the base. Normals face away from
	/// <paramref name="crown"/> (by default a point below the base) and lean toward it by
	/// <paramref name="roundness"/>. With a <paramref name="bladeId"/> of zero or more, each vertex
	/// also carries its offset from the midrib together with the packed half-width and id.
	/// </remarks>
	public static void Blade(PlantMesh m, Vector3 basePos, Vector3 dir, Vector3 droop, float length, float width,
		int segments, Vector4 colBase, Vector4 colTip, float swayBase, float swayTip, AtlasCell cell,
		float keel = 0f, float twist = 0f, float tipWidth = 0f, float belly = 0f, Vector3? crown = null,
		float roundness = 0.6f, float foliage = 0f, float bladeId = -1f)
	{
		Vector3 centre = crown ?? basePos - new Vector3(0, length * ThinBlade, 0);
		// Packs the half-width × 10000, rounded, into the whole part and the id into the fraction.
		// The id is clamped below 1 so it cannot carry into the width. For example, width 0.03 and
		// id 0.25 pack to 150.25. Large packed values lose fractional precision in a float.
		float packed = bladeId >= 0 ? MathF.Round(width * 0.5f * 10000f) + Math.Clamp(bladeId, 0f, 0.999f) : 0f;
		dir = Vector3.Normalize(dir);
		Vector3 flat = Vector3.Cross(dir, Vector3.UnitY);
		flat = flat.LengthSquared() < 1e-6f ? AnyPerpendicular(dir) : Vector3.Normalize(flat);
		int columns = keel > 0 ? 3 : 2;

		int start = m.VertexCount;
		for (int k = 0; k <= segments; k++)
		{
			float t = (float)k / segments;
			Vector3 spine = Point(t);
			// The tangent is the derivative of Point, dir + 2·droop·t. The tiny offset keeps it
			// from normalising a zero vector when droop cancels dir.
			Vector3 tangent = Vector3.Normalize(dir + droop * (2f * t) + new Vector3(1e-5f));
			Vector3 across = Turtle.Rotate(flat, tangent, twist * t);
			across = Vector3.Normalize(across - tangent * Vector3.Dot(across, tangent));
			Vector3 face = Vector3.Normalize(Vector3.Cross(across, tangent));
			// The blade face is always taken on its upper side before being turned away from the
			// crown, so shading does not flip where the blade twists past vertical.
			if (face.Y < 0)
				face = -face;
			float facing = Vector3.Dot(face, spine - centre) >= 0 ? 1 : -1;
			Vector3 normal = face * facing;
			float w = (width * (1f - t) + tipWidth * t) * (1f + belly * MathF.Sin(MathF.PI * t));
			// Pinches the base to 55% width, growing back to full width by t = 0.15.
			w *= MathF.Min(1f, 0.55f + 3f * t);
			Vector4 colour = Vector4.Lerp(colBase, colTip, t);
			// Sway grows with t², so the blade stays stiff near its base and bends mostly at the
			// tip.
			float sway = swayBase + (swayTip - swayBase) * t * t;
			Vector3 half = across * (w * 0.5f);
			if (columns == 2)
			{
				m.Vertex(spine - half, Shade(normal, spine), colour, Uv(cell, 0, t), sway, foliage, Offset(-half));
				m.Vertex(spine + half, Shade(normal, spine), colour, Uv(cell, 1, t), sway, foliage, Offset(half));
			}
			else
			{
				// The edges rise above the midrib by the keel.
				Vector3 rise = face * (keel * w);
				m.Vertex(spine - half + rise, Shade(Vector3.Normalize(face - across * 0.5f) * facing, spine),
					colour, Uv(cell, 0, t), sway, foliage, Offset(-half));
				m.Vertex(spine, Shade(normal, spine), colour * 1.04f, Uv(cell, 0.5f, t), sway, foliage, Offset(Vector3.Zero));
				m.Vertex(spine + half + rise, Shade(Vector3.Normalize(face + across * 0.5f) * facing, spine),
					colour, Uv(cell, 1, t), sway, foliage, Offset(half));
			}
		}
		for (int k = 0; k < segments; k++)
			for (int c = 0; c < columns - 1; c++)
			{
				// Vertices are laid out row by row with columns vertices per segment, so the row
				// above is columns further on.
				int p = start + k * columns + c, q = p + 1, pb = p + columns, qb = pb + 1;
				m.Quad(p, q, qb, pb);
			}

		Vector3 Point(float t) => basePos + dir * (length * t) + droop * (length * t * t);

		Vector3 Shade(Vector3 n, Vector3 p)
		{
			Vector3 radial = p - centre;
			if (radial.LengthSquared() < 1e-8f)
				return n;
			radial = Vector3.Normalize(radial);
			return Vector3.Normalize(Vector3.Lerp(n, radial, roundness));
		}

		Vector4 Offset(Vector3 off) => bladeId >= 0 ? new Vector4(off, packed) : default;
	}
}
