/*
 * Builds the garage backdrop as a detached Godot node tree: floor, ceiling and walls, a roll-up
 * door, a rotating turntable pit, props, a boombox and lights. Texture pixels come from pure noise
 * functions and run as one worker-thread task shared by every room (Prepare); T later turns each
 * image into a cached ImageTexture on the calling thread. Each material is made through Mat, which
 * records it so SetLook can later swap every material's shader at once. The shaders are loaded in
 * the constructor before Build runs, because Mat hands the modern shader to each new material.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace I76.Game.Shell.Garage3D
{
	/// <summary>
	/// The back-of-shop diorama: concrete, rolled plating, a roll-up shutter, a round turntable pit and
	/// lighting — built from Godot primitives and dressed with procedurally generated textures.
	/// </summary>
	public sealed class GarageRoom
	{
		/// <summary>
		/// Half extents of the floor: the 16 by 18 floor quad in Build spans x from -8 to 8 and z
		/// from -9 to 9; Height is the ceiling and wall height.
		/// </summary>
		public const float HalfX = 8f;
		public const float HalfZ = 9f;
		public const float Height = 5.4f;
		public const float TurntableRadius = 3.1f;
		public const float TurntableHeight = 0.14f;

		/// <summary>
		/// Build hangs every surface, prop and light under this node; the constructor never
		/// attaches it to a scene tree.
		/// </summary>
		public Node3D Root { get; } = new() { Name = "Room" };

		/// <summary>Rotated about Y by the carousel — everything that spins with it parents here.</summary>
		public Node3D Turntable { get; } = new() { Name = "Turntable" };

		/// <summary>Where the boombox stands in the room.</summary>
		public static readonly Vector3 Boombox = new(-7.45f, 1.01f, -4.2f);

		/// <summary>
		/// Static, so the two shaders load once and are shared by every room instance.
		/// </summary>
		private static Shader _modern, _faithful;
		/// <summary>
		/// A single task for the whole process; its result maps each texture name to its finished
		/// Image.
		/// </summary>
		private static Task<Dictionary<string, Image>> _images;
		/// <summary>
		/// Every material this room created, paired with whether it is the lamp material; SetLook
		/// walks this list.
		/// </summary>
		private readonly List<(ShaderMaterial Mat, bool Lamp)> _materials = new();
		/// <summary>
		/// Static texture cache filled by T, so later rooms reuse the uploaded textures instead of
		/// creating new ones.
		/// </summary>
		private static readonly Dictionary<string, ImageTexture> _textures = new();

		/// <summary>
		/// Holds nine lights after Build: six ceiling spots, then the key light and the two corner
		/// fills.
		/// </summary>
		public List<Light3D> Lamps { get; } = new();

		public GarageRoom()
		{
			// Must run before Build, because Mat gives each new material _modern as its starting
			// shader.
			_modern ??= GD.Load<Shader>("res://Shaders/object_back.gdshader");
			_faithful ??= GD.Load<Shader>("res://Shaders/object_back_1997.gdshader");
			Build();
		}

		/// <summary>Switches every material in the room between the modern shader and the 1997-faithful one.</summary>
		public void SetLook(bool mode1997)
		{
			// Only the Shader is replaced; the parameters Mat set on each material are left as
			// they are.
			foreach (var d in _materials)
				d.Mat.Shader = mode1997 ? _faithful : _modern;
		}

		/// <summary>
		/// Integer lattice hash returning a pseudo-random value in [0, 1] for a cell and seed; the
		/// same inputs always give the same value.
		/// </summary>
		static float Hash(int x, int y, int seed)
		{
			// Relies on wrapping int arithmetic; the cast to uint keeps the bit pattern for the
			// shifts below.
			uint h = (uint)(x * 374761393 + y * 668265263 + seed * 0x7FFFFFFF);
			h = (h ^ (h >> 13)) * 1274126177u;
			// Keeps the low 16 bits, so 0 maps to 0 and 0xFFFF maps to exactly 1.
			return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
		}

		/// <summary>Smooth, periodic value noise (so the textures tile).</summary>
		static float Noise(float x, float y, int period, int seed)
		{
			// True modulo for negative values: P(-1, 8) = ((-1 % 8) + 8) % 8 = 7, so lattice cell
			// -1 reuses cell 7 and the noise repeats every period cells.
			static int P(int v, int p) => ((v % p) + p) % p;
			int x0 = (int)Mathf.Floor(x), y0 = (int)Mathf.Floor(y);
			float tx = x - x0, ty = y - y0;
			// Smoothstep easing of the cell fraction: tx = 0.25 becomes 0.0625 × 2.5 = 0.15625,
			// and 0.5 stays 0.5, so slopes flatten at cell edges.
			tx = tx * tx * (3 - 2 * tx);
			ty = ty * ty * (3 - 2 * ty);
			// Hashes the four wrapped corners of the cell, then blends them bilinearly with the
			// eased weights.
			float a = Hash(P(x0, period), P(y0, period), seed), b = Hash(P(x0 + 1, period), P(y0, period), seed);
			float c = Hash(P(x0, period), P(y0 + 1, period), seed), d = Hash(P(x0 + 1, period), P(y0 + 1, period), seed);
			return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
		}

		/// <summary>
		/// Three octaves whose weights sum to 1, so the result stays in [0, 1]. Each octave's
		/// period equals its cell count, so u and v from 0 to 1 cover whole periods and the pattern
		/// tiles.
		/// </summary>
		static float Fbm(float u, float v, int cells, int seed)
			=> 0.55f * Noise(u * cells, v * cells, cells, seed)
			 + 0.30f * Noise(u * cells * 2, v * cells * 2, cells * 2, seed + 1)
			 + 0.15f * Noise(u * cells * 4, v * cells * 4, cells * 4, seed + 2);

		/// <summary>
		/// Fills a square RGBA image by calling px once per pixel with the UV of the pixel centre
		/// plus its integer coordinates.
		/// </summary>
		static Image Tex(int size, System.Func<float, float, int, int, Color> px)
		{
			// The true argument makes the image carry mipmap storage, which GenerateMipmaps fills
			// once the pixels are set.
			var img = Image.CreateEmpty(size, size, true, Image.Format.Rgba8);
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
					img.SetPixel(x, y, px((x + .5f) / size, (y + .5f) / size, x, y));
			img.GenerateMipmaps();
			return img;
		}

		/// <summary>The pixels are the expensive bit and pure, so make them on a worker thread ahead of time
		/// and only the (cheap, but GPU-bound) upload is left on the main thread.</summary>
		public static void Prepare() => _images ??= Task.Run(() => Images.ToDictionary(i => i.Name, i => i.Make()));

		/// <summary>
		/// Waits for the image task if needed and creates every texture up front, so later T calls
		/// only hit the cache.
		/// </summary>
		public static void MakeTextures()
		{
			foreach (var (name, _) in Images) T(name);
		}

		static ImageTexture T(string name)
		{
			// A cache hit needs no image data, so it never waits on the task.
			if (_textures.TryGetValue(name, out var t)) return t;
			// Starts the worker task if nothing has yet; the Result below blocks until every image
			// exists, and rethrows if generation failed.
			Prepare();
			return _textures[name] = ImageTexture.CreateFromImage(_images.Result[name]);
		}

		/// <summary>
		/// Scales a grey level by a per-channel tint and clamps each channel to [0, 1], with opaque
		/// alpha; 0.38 with tint (1, .99, .96) gives (0.38, 0.376, 0.365).
		/// </summary>
		static Color Grey(float v, float r = 1, float g = 1, float b = 1)
			=> new(Mathf.Clamp(v * r, 0, 1), Mathf.Clamp(v * g, 0, 1), Mathf.Clamp(v * b, 0, 1), 1);

		/// <summary>Concrete floor: large slab mottle, specks and dark hairline joints at the tile edges.</summary>
		static Image Concrete() => Tex(256, (u, v, x, y) =>
		{
			// Roughly 1.5% of pixels pass the 0.985 hash test and get a bright speck.
			float n = Fbm(u, v, 8, 3), speck = Hash(x, y, 9) > 0.985f ? .12f : 0;
			// Distance in pixels from the nearest image edge: pixel 0 gives 0.5 and pixel 1 gives
			// 1.5.
			float border = System.MathF.Min(System.MathF.Min(u, 1 - u), System.MathF.Min(v, 1 - v)) * 256;
			// Only the outermost pixel on each side falls under 1.5, so tiled copies meet in a
			// dark line two pixels wide.
			float edge = border < 1.5f ? .55f : 1;
			// A coarse 3-cell octave darkens broad patches to 72% so neighbouring slabs differ.
			float slab = Fbm(u, v, 3, 21) > 0.68f ? .72f : 1f;   // large slab variation
			return Grey((0.30f + 0.16f * n + speck) * edge * slab, 1f, 0.99f, 0.96f);
		});

		/// <summary>Breeze-block wall (BlokksA/BlokksB): staggered courses, darker mortar joints, with a
		/// decal stencilled over part of it.</summary>
		static Image Blocks(Color paint) => Tex(256, (u, v, x, y) =>
		{
			// Courses are 32 pixels tall and blocks 64 wide, giving 8 courses of 4 blocks; both
			// divide 256, so the pattern tiles.
			int row = y / 32;
			// Odd courses shift by half a block: in course 1, x = 0 gives bx = 32, which is
			// mid-block.
			int bx = (x + (row % 2) * 32) % (64);
			// Mortar is the first 2 pixel rows of each course and the first 2 columns of each
			// block.
			bool joint = (y % 32) < 2 || bx < 2;
			float n = Fbm(u, v, 8, 5);
			float decal = Fbm(u, v, 12, 33) > .72f ? 1f : 0f;
			var col = paint * (0.82f + 0.30f * n);
			if (decal > 0) col = col.Lerp(new Color(0.45f, 0.43f, 0.40f), 0.55f); // stencilled marks
			// Applied after the decal so the mortar lines stay dark through the stencilled marks.
			if (joint) col = col.Lerp(new Color(0.25f, 0.25f, 0.24f), 0.7f);
			return new Color(col.R, col.G, col.B, 1);
		});

		/// <summary>Roll-up shutter: horizontal ribs with a highlight and a shadow edge, plus the odd glint.</summary>
		static Image RollerDoor() => Tex(256, (u, v, x, y) =>
		{
			// A 16-pixel rib repeats 16 times down the image: rows 0–1 are the dark groove, 2–4
			// the highlight, 14–15 the shadow edge and the rest flat.
			int rib = y % 16;
			float highlight = rib < 2 ? .55f : rib < 5 ? 1.12f : rib > 13 ? 0.80f : 1f;
			float n = Fbm(u, v, 6, 8);
			// Dividing x by 3 makes each glint a short horizontal dash three pixels long.
			float glint = Hash(x / 3, y, 4) > .97f ? .82f : 1f;
			return Grey((0.30f + 0.10f * n) * highlight * glint, .82f, .95f, .88f);
		});

		static Image Hazard() => Tex(128, (u, v, x, y) =>
		{
			// Diagonal bands 16 pixels wide along x + y; the 32-pixel repeat divides 128, so the
			// stripes continue across tile seams.
			bool stripe = (((x + y) / 16) % 2) == 0;
			float n = Fbm(u, v, 4, 11);
			if (!stripe) return new Color(.07f, .07f, .07f) * (0.8f + 0.4f * n);
			var ochre = new Color(.82f, .62f, .06f);
			// Noise varies only red and green, so the ochre shifts in brightness and hue while
			// blue stays fixed.
			return new Color(ochre.R * (.75f + .25f * n), ochre.G * (.75f + .25f * n), ochre.B);
		});

		/// <summary>Machined metal family: blue steel / dark steel / ceiling.</summary>
		static Image Metal(Color c, float grain) => Tex(128, (u, v, x, y) =>
		{
			// Grain sets how much per-pixel speckle adds to the smooth noise; n stays in [0, 1],
			// so each channel ends between 0.8 and 1.2 times the base colour.
			float n = Fbm(u, v, 4, 14) * 0.6f + Hash(x, y, 2) * 0.4f * grain;
			return new Color(c.R * (0.8f + 0.4f * n), c.G * (0.8f + 0.4f * n), c.B * (0.8f + 0.4f * n));
		});

		/// <summary>
		/// An 8 by 8 image of one colour, for materials that need no pattern.
		/// </summary>
		static Image Plain(Color c) => Tex(8, (_, _, _, _) => c);

		/// <summary>Rubber — black, faintly worn.</summary>
		static Image Rubber() => Tex(64, (u, v, x, y) => Grey(0.10f + 0.04f * Hash(x, y, 6) + ((y % 16) < 3 ? 0.03f : 0)));

		/// <summary>Wall-shelf timber.</summary>
		static Image Wood() => Tex(128, (u, v, x, y) =>
		{
			// Nine sine rings across v, bent by noise; since v × 9 changes by whole cycles from 0
			// to 1 and the noise tiles, the grain tiles too.
			float grain = 0.5f + 0.5f * System.MathF.Sin((v * 9 + Fbm(u, v, 4, 40) * 3) * System.MathF.PI * 2);
			return new Color(0.42f + 0.10f * grain, 0.28f + 0.07f * grain, 0.15f + 0.04f * grain);
		});

		/// <summary>Ahead of time and off the main thread: every texture the room wears, by name.</summary>
		static readonly (string Name, System.Func<Image> Make)[] Images =
		{
			("concrete", Concrete),
			("blockA", () => Blocks(new Color(.62f, .64f, .60f))),
			("blockB", () => Blocks(new Color(.42f, .47f, .50f))),
			("door", RollerDoor),
			("hazard", Hazard),
			("steel", () => Metal(new Color(.34f, .35f, .37f), .6f)),
			("darkSteel", () => Metal(new Color(.12f, .12f, .13f), .4f)),
			("ceiling", () => Plain(new Color(.16f, .16f, .17f))),
			("lamp", () => Plain(new Color(1f, .97f, .88f))),
			("rubber", Rubber),
			("wood", Wood),
			("red", () => Metal(new Color(.60f, .10f, .08f), .3f)),
			("blue", () => Metal(new Color(.10f, .22f, .50f), .3f)),
			("yellow", () => Plain(new Color(.85f, .65f, .08f))),
			("cabinet", () => Metal(new Color(.07f, .07f, .075f), .5f)),
			("cone", () => Metal(new Color(.20f, .20f, .21f), .8f)),
			("chrome", () => Metal(new Color(.65f, .66f, .68f), .3f)),
		};

		/// <summary>
		/// Builds a material on the modern shader with the given surface values and records it in
		/// _materials so SetLook can reach it.
		/// </summary>
		ShaderMaterial Mat(Texture2D tex, float roughness = .9f, float metallic = 0, float specular = .3f, bool lamp = false)
		{
			var mat = new ShaderMaterial { Shader = _modern };
			mat.SetShaderParameter("albedo_tex", tex);
			mat.SetShaderParameter("use_texture", true);
			mat.SetShaderParameter("base_roughness", roughness);
			mat.SetShaderParameter("base_metallic", metallic);
			mat.SetShaderParameter("base_specular", specular);
			// The lamp material also passes its texture as albedo_cockpit and sets prelit.
			if (lamp) { mat.SetShaderParameter("prelit", true); mat.SetShaderParameter("albedo_cockpit", tex); }
			_materials.Add((mat, lamp));
			return mat;
		}

		/// <summary>A Godot QuadMesh stretches one texture across its whole face and will not tile.
		/// Make the quad by hand so the UVs can run past 1.</summary>
		static ArrayMesh Quad(Vector2 size, Vector2 repeat)
		{
			// Builds one quad in the XY plane, centred on the origin, with its normal along +Z.
			var st = new SurfaceTool();
			st.Begin(Mesh.PrimitiveType.Triangles);
			float hx = size.X / 2, hy = size.Y / 2;
			var p = new[] { new Vector3(-hx, -hy, 0), new Vector3(hx, -hy, 0), new Vector3(hx, hy, 0), new Vector3(-hx, hy, 0) };
			// V runs from repeat.Y at the bottom edge to 0 at the top, so the image stays upright;
			// repeat 4 tiles it four times across.
			var uv = new[] { new Vector2(0, repeat.Y), new Vector2(repeat.X, repeat.Y), new Vector2(repeat.X, 0), new Vector2(0, 0) };
			// Two triangles, 0-2-1 and 0-3-2, wound clockwise as seen from +Z, the side Godot
			// treats as front.
			foreach (int i in new[] { 0, 2, 1, 0, 3, 2 })
			{
				st.SetNormal(Vector3.Back);
				st.SetUV(uv[i]);
				st.AddVertex(p[i]);
			}
			return st.Commit();
		}

		/// <summary>Quad with its face pointing along <c>facing</c>.</summary>
		MeshInstance3D Wall(Node3D parent, Vector3 at, Vector3 facing, Vector2 size, Vector2 repeat, Material mat, string name, bool shadow = false)
		{
			// Places a tiling quad at a point, turned so its front faces the given direction, and
			// parents it.
			var mi = new MeshInstance3D
			{
				Mesh = Quad(size, repeat),
				MaterialOverride = mat,
				Name = name,
				CastShadow = shadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
			};
			// For a vertical facing, Up would be parallel to it and the cross product zero, so a
			// horizontal up is used: facing Up gives up = Back, right = (-1, 0, 0), trueUp = (0,
			// 0, 1).
			Vector3 up = Mathf.Abs(facing.Y) > 0.99f ? Vector3.Forward * System.MathF.Sign(facing.Y) * -1 : Vector3.Up;
			var f = facing.Normalized();
			var right = up.Cross(f).Normalized();
			var trueUp = f.Cross(right);
			// The basis columns carry the quad's +Z onto facing; facing Back gives right = X and
			// trueUp = Y, the identity.
			mi.Transform = new Transform3D(new Basis(right, trueUp, f), at);
			parent.AddChild(mi);
			return mi;
		}

		/// <summary>
		/// Adds a mesh at a local position with one material; casts shadows unless told not to.
		/// </summary>
		MeshInstance3D Solid(Node3D parent, Mesh mesh, Vector3 at, Material mat, string name, bool shadow = true)
		{
			var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = at, Name = name, CastShadow = shadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off };
			parent.AddChild(mi);
			return mi;
		}

		void Build()
		{
			// Each call registers one material, so all of these follow SetLook.
			var concrete = Mat(T("concrete"), .42f, 0, .5f);
			var blockA = Mat(T("blockA"), .95f);
			var blockB = Mat(T("blockB"), .95f);
			var door = Mat(T("door"), .55f, .5f);
			var hazard = Mat(T("hazard"), .6f);
			var steel = Mat(T("steel"), .4f, .8f);
			var darkSteel = Mat(T("darkSteel"), .5f, .7f);
			var ceiling = Mat(T("ceiling"), 1f);
			var lamp = Mat(T("lamp"), .9f, 0, .3f, lamp: true);
			var rubber = Mat(T("rubber"), .95f);
			var wood = Mat(T("wood"), .8f);
			var red = Mat(T("red"), .45f, .3f);
			var blue = Mat(T("blue"), .45f, .3f);
			var yellow = Mat(T("yellow"), .6f);

			// Floor, ceiling, four walls.
			Wall(Root, new Vector3(0, 0, 0), Vector3.Up, new Vector2(16, 18), new Vector2(4, 4.5f), concrete, "Floor");
			// The floor's repeat gives 4-unit concrete tiles (16/4 and 18/4.5), and the walls'
			// 1.35 vertical repeat on 5.4 height keeps their blocks 4 units square too.
			Wall(Root, new Vector3(0, Height, 0), Vector3.Down, new Vector2(16, 18), Vector2.One, ceiling, "Ceiling");
			Wall(Root, new Vector3(0, 2.7f, -9), Vector3.Back, new Vector2(16, Height), new Vector2(4, 1.35f), blockA, "BackWall");
			Wall(Root, new Vector3(0, 2.7f, 9), Vector3.Forward, new Vector2(16, Height), new Vector2(4, 1.35f), blockA, "FrontWall");
			Wall(Root, new Vector3(-8, 2.7f, 0), Vector3.Right, new Vector2(18, Height), new Vector2(4.5f, 1.35f), blockB, "LeftWall");
			Wall(Root, new Vector3(8, 2.7f, 0), Vector3.Left, new Vector2(18, Height), new Vector2(4.5f, 1.35f), blockB, "RightWall");

			// The roll-up door in the back wall, with its steel frame and the hazard sill in front of it.
			Wall(Root, new Vector3(0, 1.85f, -8.96f), Vector3.Back, new Vector2(6.4f, 3.7f), new Vector2(2, 1.15625f), door, "Door");
			// The door quad above sits 4 cm in front of the back wall so the two faces do not
			// share a plane; its repeat gives square 3.2-unit tiles (6.4/2 and 3.7/1.15625).
			Solid(Root, new BoxMesh { Size = new Vector3(6.8f, .22f, .3f) }, new Vector3(0, 3.78f, -8.85f), steel, "DoorBox");
			Solid(Root, new BoxMesh { Size = new Vector3(.22f, 3.8f, .3f) }, new Vector3(-3.4f, 1.9f, -8.85f), steel, "DoorJambL");
			Solid(Root, new BoxMesh { Size = new Vector3(.22f, 3.8f, .3f) }, new Vector3(3.4f, 1.9f, -8.85f), steel, "DoorJambR");
			Wall(Root, new Vector3(0, .01f, -8), Vector3.Up, new Vector2(7, 0.4f), new Vector2(14, .8f), hazard, "Sill");

			// Hazard ring around the pit, flush with the floor.
			Solid(Root, new CylinderMesh { TopRadius = 3.95f, BottomRadius = 3.95f, Height = .012f, RadialSegments = 64 }, new Vector3(0, .006f, 0), hazard, "Ring", shadow: false);

			// Low steel wainscot along the foot of each wall.
			foreach (var (at, size) in new[]
			{
				(new Vector3(0, .5f, -8.97f), new Vector3(16, 1, .06f)),
				(new Vector3(0, .5f, 8.97f), new Vector3(16, 1, .06f)),
				(new Vector3(-7.97f, .5f, 0), new Vector3(.06f, 1, 18)),
				(new Vector3(7.97f, .5f, 0), new Vector3(.06f, 1, 18)),
			})
				Solid(Root, new BoxMesh { Size = size }, at, darkSteel, "Wainscot", shadow: false);

			// Ceiling beams and a grid of fluorescent strip lights in their housings.
			for (int z = -2; z <= 2; z++)
				Solid(Root, new BoxMesh { Size = new Vector3(16, .3f, .18f) }, new Vector3(0, 5.25f, z * 3.6f), steel, "Beam", shadow: false);
			foreach (float x in new[] { -4.5f, 0f, 4.5f })
				foreach (float z in new[] { -Height, -1.8f, 1.8f, Height })
				{
					// Three columns by four rows make 12 strips, each with a slightly larger
					// housing just above it.
					Solid(Root, new BoxMesh { Size = new Vector3(.22f, .07f, 3f) }, new Vector3(x, 5.0f, z), lamp, "Strip", shadow: false);
					Solid(Root, new BoxMesh { Size = new Vector3(.30f, .05f, 3.1f) }, new Vector3(x, 5.06f, z), darkSteel, "StripHousing", shadow: false);
				}

			// ── Turntable pit: round stone, rolled-plate steel, hazard surround. ──
			Root.AddChild(Turntable);
			// The disc is 0.14 tall and centred at 0.07, so it rests on the floor. The plate spans
			// 0.135 to 0.155, covering the disc top. The rim spans 0.095 to 0.145, 2 cm wider so
			// it shows as a yellow band. Each of the eight bars crosses the centre at 22.5° steps,
			// giving sixteen spokes.
			Solid(Turntable, new CylinderMesh { TopRadius = TurntableRadius, BottomRadius = TurntableRadius, Height = TurntableHeight, RadialSegments = 72 }, new Vector3(0, .07f, 0), darkSteel, "Disc");
			Solid(Turntable, new CylinderMesh { TopRadius = TurntableRadius, BottomRadius = TurntableRadius, Height = .02f, RadialSegments = 72 }, new Vector3(0, .145f, 0), steel, "Plate", shadow: false);
			Solid(Turntable, new CylinderMesh { TopRadius = TurntableRadius + .02f, BottomRadius = TurntableRadius + .02f, Height = .05f, RadialSegments = 72 }, new Vector3(0, .12f, 0), yellow, "Rim", shadow: false);
			// Alignment bars across the plate.
			for (int i = 0; i < 8; i++)
				Solid(Turntable, new BoxMesh { Size = new Vector3(.12f, .012f, TurntableRadius * 1.7f) }, new Vector3(0, .158f, 0), darkSteel, "Bar", shadow: false)
					.RotationDegrees = new Vector3(0, i * 22.5f, 0);

			// Tyre stacks and oil drums along the east wall.
			for (int lvl = 0; lvl < 3; lvl++)
			{
				// Three stacks at z -5, -3.75 and -2.5; the middle stack has five tyres, the
				// others four.
				float tz = -5f + lvl * 1.25f;
				for (int k = 0; k < 4 + (lvl % 2); k++)
					Solid(Root, new TorusMesh { InnerRadius = .20f, OuterRadius = .42f, Rings = 24, RingSegments = 12 },
						new Vector3(7.25f, TurntableHeight + k * .26f, tz), rubber, "Tyre")
						.RotationDegrees = new Vector3(0, lvl * 20 + k * 11, 0);
			}
			for (int i = 0; i < 4; i++)
			{
				// i / 2 picks the column and i % 2 the row: i = 3 gives x 6.78 and z 2.14, a blue
				// drum. Height 0.9 centred at 0.45 stands it on the floor.
				Solid(Root, new CylinderMesh { TopRadius = .29f, BottomRadius = .29f, Height = .9f, RadialSegments = 24 },
					new Vector3(7.4f - (i / 2) * .62f, .45f, 1.5f + (i % 2) * .64f), i % 2 == 0 ? red : blue, "Drum");
			}

			// Workbench and tool chest along one side wall.
			Solid(Root, new BoxMesh { Size = new Vector3(.8f, .95f, 3.2f) }, new Vector3(-7.5f, .475f, -3.4f), wood, "Bench");
			// The top spans 0.95 to 1.01, so 1.01 is the work surface the toolbox and boombox
			// stand on.
			Solid(Root, new BoxMesh { Size = new Vector3(.9f, .06f, 3.3f) }, new Vector3(-7.5f, .98f, -3.4f), steel, "BenchTop");
			Solid(Root, new BoxMesh { Size = new Vector3(.36f, .22f, .7f) }, new Vector3(-7.5f, 1.12f, -3f), red, "Toolbox");
			Solid(Root, new BoxMesh { Size = new Vector3(.5f, 1.5f, 1.1f) }, new Vector3(-7.6f, .75f, .6f), red, "ToolChest");

			// Shelves + crates against the west wall.
			for (int i = 0; i < 3; i++)
				Solid(Root, new BoxMesh { Size = new Vector3(.45f, .05f, 3.2f) }, new Vector3(-7.7f, 1.7f + i * .7f, -3.4f), steel, "Shelf", shadow: false);
			for (int i = 0; i < 6; i++)
				Solid(Root, new BoxMesh { Size = new Vector3(.30f, .32f, .45f) }, new Vector3(-7.68f, 1.9f + (i % 3) * .7f, -4.6f + i * .55f), i % 2 == 0 ? yellow : blue, "Crate", shadow: false);

			// ── The boombox: a cabinet with two speakers, a dial, a handle and an antenna. ──
			var box = new Node3D { Name = "Boombox", Position = Boombox };
			// Boombox sits at y 1.01 on the bench top, within the bench's z range of -5.0 to -1.8;
			// its child parts are laid out from that origin.
			Root.AddChild(box);
			var cabinet = Mat(T("cabinet"), .55f, .2f);
			var cone = Mat(T("cone"), .8f);
			var chrome = Mat(T("chrome"), .25f, .9f);
			// Centred at half its 0.26 height, so the cabinet's base sits on the box origin.
			Solid(box, new BoxMesh { Size = new Vector3(.22f, .26f, .62f) }, new Vector3(0, .13f, 0), cabinet, "Cabinet");
			foreach (float dz in new[] { -.17f, .17f })
			{
				// Speakers sit on the +X face, which looks into the room; a 90° roll about Z turns
				// the cylinder axis from Y to X.
				Solid(box, new CylinderMesh { TopRadius = .085f, BottomRadius = .085f, Height = .02f, RadialSegments = 24 }, new Vector3(.115f, .115f, dz), cone, "Cone", shadow: false)
					.RotationDegrees = new Vector3(0, 0, 90);
				Solid(box, new TorusMesh { InnerRadius = .085f, OuterRadius = .10f, Rings = 24, RingSegments = 6 }, new Vector3(.118f, .115f, dz), chrome, "Rim", shadow: false)
					.RotationDegrees = new Vector3(0, 0, 90);
			}
			Solid(box, new BoxMesh { Size = new Vector3(.012f, .05f, .2f) }, new Vector3(.115f, .225f, 0), chrome, "Dial", shadow: false);
			Solid(box, new BoxMesh { Size = new Vector3(.03f, .03f, .4f) }, new Vector3(0, .29f, 0), chrome, "Handle", shadow: false);
			// Tilted 18° about Z and placed near one end of the cabinet top.
			Solid(box, new CylinderMesh { TopRadius = .004f, BottomRadius = .006f, Height = .5f, RadialSegments = 6 }, new Vector3(-.06f, .50f, .27f), chrome, "Antenna", shadow: false)
				.RotationDegrees = new Vector3(0, 0, -18);

			// Downward spots under the strip lights, plus a shadow-casting key light.
			foreach (float x in new[] { -4.5f, 0f, 4.5f })
				foreach (float z in new[] { -3.6f, 3.6f })
				{
					// Godot spots shine along local -Z; pitching -90° about X turns that to
					// straight down.
					var sp = new SpotLight3D { Position = new Vector3(x, 4.9f, z), RotationDegrees = new Vector3(-90, 0, 0), SpotAngle = 62, SpotRange = 9, LightEnergy = 3.4f, LightColor = new Color(1f, .95f, .86f), SpotAttenuation = .8f, ShadowEnabled = false };
					Root.AddChild(sp);
					Lamps.Add(sp);
				}
			var key = new SpotLight3D { Position = new Vector3(2.5f, 4.6f, 5.5f), SpotAngle = 38, SpotRange = 16, LightEnergy = 9f, LightColor = new Color(1f, .96f, .9f), ShadowEnabled = true, Name = "Key" };
			Root.AddChild(key);
			// Aims the key light at the turntable centre, 0.6 above the floor.
			key.LookAtFromPosition(key.Position, new Vector3(0, .6f, 0));
			// Cool and warm fill lights in the back corners.
			var fill = new OmniLight3D { Position = new Vector3(-5.5f, 1.8f, -6f), OmniRange = 12, LightEnergy = 2.4f, LightColor = new Color(.45f, .62f, 1f), Name = "RimCool" };
			var warm = new OmniLight3D { Position = new Vector3(5.5f, 1.6f, -6f), OmniRange = 12, LightEnergy = 2.2f, LightColor = new Color(1f, .6f, .3f), Name = "RimWarm" };
			Root.AddChild(fill);
			Root.AddChild(warm);
			// Adds the three remaining lights after the six spots, so Lamps ends with nine
			// entries.
			Lamps.AddRange(new Light3D[] { key, fill, warm });
		}
	}
}
