using System;
using System.Collections.Generic;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Game.Assets;
using I76.Game.Sim;
using I76.Sim.Terrain;

namespace I76.Game.World
{
	/// <summary>
	/// The ground clutter drawn across the terrain: the cards of the mission's clutter model,
	/// scattered around the camera and turned to face it.
	///
	/// There is one mesh and one multimesh per clutter point and LOD. Every card of a point shares
	/// its LOD's mesh, so each multimesh differs from the others in model alone.
	/// </summary>
	public partial class GroundClutterView : Node3D
	{
		private static readonly StringName CardX = "card_x", CardY = "card_y", CardZ = "card_z";

		/// <summary>
		/// Indexed [LOD, point]: the first index is the detail level less one, the second the
		/// clutter point less one.
		/// </summary>
		private readonly Mesh[,] _meshes = new Mesh[3, GroundClutter.Points.Length];
		private readonly MultiMeshInstance3D[,] _mmi = new MultiMeshInstance3D[3, GroundClutter.Points.Length];
		private readonly List<Transform3D>[,] _at = new List<Transform3D>[3, GroundClutter.Points.Length];
		private MissionWorld _world;
		private System.Numerics.Vector3 _forward;
		private int _turnVersion;
		private TerrainGround _ground;
		/// <summary>
		/// The turn each multimesh last had its card axes written in; it differs from _turnVersion
		/// only after the camera's forward changed.
		/// </summary>
		private readonly int[,] _litVersion = new int[3, GroundClutter.Points.Length];

		/// <summary>Tufts on stage this turn, over all three LODs.</summary>
		public int Drawn { get; private set; }

		/// <summary>False where there is nothing to draw: no clutter model named, or none of its
		/// parts built.</summary>
		public bool Loaded { get; private set; }

		/// <summary>Reads the mission's clutter model and builds the meshes.</summary>
		public void Load(MissionWorld world, ModelAssembler asm, MeshBuilder builder)
		{
			_world = world;
			string name = WorldSettings.Read(world.Mission)?.Scrounge?.Trim('\0', ' ');
			if (string.IsNullOrEmpty(name)) return;      // it has to be named

			for (int d = 0; d < 3; d++)
			{
				// A fresh assembler for each LOD: Assembler.Detail is mutable, and these assemblies
				// are live at once -- sharing one would hand every mesh the last LOD's parts.
				var level = new ModelAssembler(asm.Vfs) { Detail = (char)('1' + d) };
				AssembledModel full = level.Assemble(name);
				if (full == null) continue;
				foreach (ModelPart part in full.Parts)
				{
					// The point's number is the node name's sixth and seventh letters.
					if (part.NodeName.Length < 7 || !int.TryParse(part.NodeName.AsSpan(5, 2), out int p)
						|| p < 1 || p > GroundClutter.Points.Length) continue;
					// One card to a mesh, built from this part alone.
					ArrayMesh mesh = builder.Build(full, true, x => x == part, part.ToModel.T);
					if (mesh == null) continue;
					_meshes[d, p - 1] = mesh;
					// Nine is the most cards a point can show at one LOD; the instance buffer is
					// sized once and only the visible count moves.
					var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = 9 };
					mm.VisibleInstanceCount = 0;
					var mmi = new MultiMeshInstance3D { Multimesh = mm, Name = part.NodeName ?? "",
						CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
					mmi.AddToGroup("i76_no_drop_shadow");
					AddChild(mmi);
					_mmi[d, p - 1] = mmi;
					_at[d, p - 1] = new List<Transform3D>(9);
					Loaded = true;
				}
			}
			// Processing stays off when no part was built, so an empty mission costs nothing each
			// frame.
			SetProcess(Loaded);
		}

		public override void _Process(double delta)
		{
			if (!Visible || _world == null) return;
			Camera3D cam = GetViewport()?.GetCamera3D();
			if (cam == null) return;

			// Into this node's own frame, so the view lands in the space the cards' transforms are
			// written in.
			Basis into = GlobalBasis.Inverse();
			System.Numerics.Vector3 Axis(Vector3 a) => (into * a).ToGame();
			Vector3 at = ToLocal(cam.GlobalPosition);
			Vector2 st = GetViewport().GetVisibleRect().Size;
			// A viewport of zero height falls back to a 4:3 aspect rather than dividing by zero.
			float aspect = st.Y > 0f ? st.X / st.Y : 1.333f;
			float ty = Mathf.Tan(Mathf.DegToRad(cam.Fov) * 0.5f);
			System.Numerics.Vector3 forward = Axis(-cam.GlobalBasis.Z);
			// With KeepAspect on height the FOV is vertical, so the horizontal half-tangent is ty
			// times the aspect; otherwise the FOV is horizontal and the vertical one is ty over
			// the aspect. For 60 degrees at 16:9 on height, ty is about 0.577 and the horizontal
			// about 1.026.
			GroundClutter.View view = new GroundClutter.View(at.ToGame(), Axis(cam.GlobalBasis.X),
				Axis(cam.GlobalBasis.Y), forward,
				cam.KeepAspect == Camera3D.KeepAspectEnum.Height ? ty * aspect : ty,
				cam.KeepAspect == Camera3D.KeepAspectEnum.Height ? ty : ty / aspect);

			List<GroundClutter.Card> cards = GroundClutter.Place(view, Height, Surface);

			// Every card faces the camera, so the rows are one basis down the lot; where it changed
			// and where it didn't gets its own turn.
			Basis one = Coords.ToGodot(Billboard.EngineRows(forward));
			// The version starts at zero, so the first frame always counts as a turn and every
			// multimesh gets its axes written once.
			if (forward != _forward || _turnVersion == 0) { _forward = forward; _turnVersion++; }

			for (int d = 0; d < 3; d++)
				for (int p = 0; p < GroundClutter.Points.Length; p++) _at[d, p]?.Clear();
			foreach (GroundClutter.Card c in cards)
				_at[c.Detail - 1, c.Point]?.Add(new Transform3D(one, c.Position.ToGodot()));

			// Only the view's own box: the cross's build AABB is its models' three metres, which
			// would put the culling inside the card.
			var span = new Vector3(300f, 300f, 300f);
			// A cube 600 metres on a side centred on the camera, the same for every multimesh.
			var box = new Aabb(at - span, span * 2f);
			Drawn = 0;
			for (int d = 0; d < 3; d++)
				for (int p = 0; p < GroundClutter.Points.Length; p++)
				{
					MultiMeshInstance3D node = _mmi[d, p]; if (node == null) continue;
					List<Transform3D> xs = _at[d, p];
					node.Visible = xs.Count > 0;
					if (xs.Count == 0) continue;
					MultiMesh mm = node.Multimesh;
					// Only the first Count slots are written; slots past VisibleInstanceCount keep
					// stale transforms but are not drawn.
					for (int i = 0; i < xs.Count; i++) mm.SetInstanceTransform(i, xs[i]);
					mm.VisibleInstanceCount = xs.Count;
					mm.CustomAabb = box;
					Drawn += xs.Count;
					// SetInstanceShaderParameter marks the instance buffer dirty even on an identical
					// write, so only a changed basis may touch it.
					if (_litVersion[d, p] != _turnVersion) { _litVersion[d, p] = _turnVersion;
						node.SetInstanceShaderParameter(CardX, one.Column0); node.SetInstanceShaderParameter(CardY, one.Column1);
						node.SetInstanceShaderParameter(CardZ, one.Column2); }
				}
		}

		/// <summary>The terrain's height under (x, z).</summary>
		private double Height(double x, double z) => _world.Outside is null ? _world.BilinearHeight(x, z)
			: (_ground ??= new TerrainGround(_world.Terrain, new Surface[8], _world.Outside)).Height(x, z);

		/// <summary>The surface at (x, z).</summary>
		private int Surface(double x, double z) => TerrainGround.SurfaceAt(_world.Terrain, x, z);
	}
}
