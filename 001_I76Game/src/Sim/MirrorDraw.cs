/*
 * Draws smoke billboards a second time for the mirror camera, through a MultiMesh of its own that
 * only render layer 9 sees. Update takes a source array of 16-float instance records and first
 * checks that the mirror camera exists and its SubViewport is updating; otherwise it hides every
 * instance. It then sorts the records far to near for that camera, copies them into the private
 * buffer and thins them with SmokeLayer.Thin. Finally it sets the material's light parameters and
 * uploads the buffer, with a directional light looked up lazily and cached.
 */
using Godot;
using System.Linq;

namespace I76.Game.Sim;

/// <summary>Smoke the mirror view can see from where IT stands, drawn
/// through its own <see cref="MultiMesh"/>, sorted and thinned for the
/// mirror camera.</summary>
public sealed class MirrorDraw
{
    /// <param name="parent">The node the mirror billboards are attached
    /// to.</param>
    public MirrorDraw(Node parent, int capacity, System.Numerics.Vector3 tint)
    {
        // Each instance takes 16 floats: 12 for the Transform3D and 4 for the custom data.
        _buf = new float[capacity * 16];
        _mat = new ShaderMaterial {
            Shader = GD.Load<Shader>("res://Shaders/damage_smoke_modern.gdshader"),
        };
        _mat.SetShaderParameter("noise_tex", DamageSmoke.Noise);
        _mat.SetShaderParameter("tint", new Vector3(tint.X, tint.Y, tint.Z));
        _mat.SetShaderParameter("a_cap", .35f);
        _mm = new MultiMesh {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One, Material = _mat },
            InstanceCount = capacity,
            VisibleInstanceCount = 0,
        };
        _node = new MultiMeshInstance3D {
            Multimesh = _mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1000f, Name = "MirrorBillows",
            // Layer 9 only.
            Layers = 1u << 8,
        };
        // The parent owns the node from here, so the billboards live and die with it.
        parent.AddChild(_node);
    }

    private readonly MultiMesh _mm;
    private readonly ShaderMaterial _mat;
    private readonly float[] _buf;
    private readonly Node3D _node;
    private DirectionalLight3D _sun;

    public void Update(float[] src, int count, float sceneLight)
    {
        var cam = SmokeLayer.MirrorCamera;
        if (cam == null || !GodotObject.IsInstanceValid(cam) || count == 0
            || cam.GetViewport() is SubViewport vp
            && vp.RenderTargetUpdateMode == SubViewport.UpdateMode.Disabled) {
            // Zeroing the visible count hides the instances without touching the buffer.
            _mm.VisibleInstanceCount = 0;
            return;
        }
        // Records beyond capacity are dropped before sorting, so only the first capacity records
        // in src can show.
        count = System.Math.Min(count, _buf.Length / 16);

        // Far to near along the mirror camera's view axis.
        var xf = cam.GlobalTransform;
        var depth = new float[count];
        var order = new int[count];
        for (var i = 0; i < count; i++) {
            // Floats 3, 7 and 11 are the origin in the row-major 3x4 layout. Basis.Z points
            // against the view direction, so points in front get negative values, and the
            // ascending sort puts the farthest first.
            depth[i] = xf.Basis.Z.Dot(new Vector3(
                src[i * 16 + 3], src[i * 16 + 7], src[i * 16 + 11]) - xf.Origin);
            order[i] = i;
        }
        System.Array.Sort(depth, order);
        for (var i = 0; i < count; i++) {
            System.Array.Copy(src, order[i] * 16, _buf, i * 16, 16);
        }
        SmokeLayer.Thin(_buf, count, cam);
        _mat.SetShaderParameter("scene_light", sceneLight);
        // Light dir for the particles, in the mirror's own view space.
        if (_sun == null) {
            // If no light is found, _sun stays null and the search runs again on every Update.
            _sun = _node.GetTree().Root
                .FindChildren("*", "DirectionalLight3D", true, false)
                .OfType<DirectionalLight3D>().FirstOrDefault();
        }
        var worldZ = _sun != null
            ? _sun.GlobalTransform.Basis.Z : new Vector3(.3f, .8f, .5f);
        // The inverse basis turns the world direction into the mirror camera's space.
        _mat.SetShaderParameter("sun_view", xf.Basis.Inverse() * worldZ);

        SmokeLayer.Lights(_mat);
        _mm.Buffer = _buf;
        // Slots past count keep older data but are not drawn.
        _mm.VisibleInstanceCount = count;
    }
}
