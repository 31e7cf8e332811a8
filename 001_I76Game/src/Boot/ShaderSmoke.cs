using Godot;

namespace I76.Game.Boot;

/// <summary>Compile-checks every .gdshader in res://Shaders by putting each one on a node of the matching kind:
/// assigned to a material, the compile only happens once something draws with it. Spatial ones go on quads in
/// front of a camera, canvas_item ones on colour rects. Godot prints a shader parse error as a plain error, not
/// a failure exit. This only counts the shaders by kind and quits after 1.5 s, it never decides anything.
/// Turn it on with I76_SHADER_SMOKE=1, which is the place to check whether a new shader parses rather than
/// trying the real scenes one at a time and loading everything.</summary>
public partial class ShaderSmoke : Node3D
{
    /// <summary>
    /// Only the exact string "1" turns the smoke test on; "true" or "yes" leave it off.
    /// </summary>
    public static bool Requested => System.Environment.GetEnvironmentVariable("I76_SHADER_SMOKE") == "1";

    public override void _Ready()
    {
        var cam = new Camera3D { Current = true };
        AddChild(cam);
        AddChild(new DirectionalLight3D());
        int spatial = 0, canvas = 0, other = 0;
        foreach (string file in DirAccess.GetFilesAt("res://Shaders"))
        {
            if (!file.EndsWith(".gdshader")) continue;
            var shader = GD.Load<Shader>("res://Shaders/" + file);
            // A file with no shader_type line gives an empty group value and so is counted under
            // other, not compiled.
            string type = System.Text.RegularExpressions.Regex.Match(shader.Code, @"shader_type\s+(\w+)").Groups[1].Value;
            switch (type)
            {
                case "spatial":
                    var quad = new MeshInstance3D
                    {
                        Mesh = new QuadMesh { Size = new Vector2(0.2f, 0.2f) },
                        MaterialOverride = new ShaderMaterial { Shader = shader },
                        Position = new Vector3(((spatial % 8) - 4) * 0.25f, (spatial / 8 - 2) * 0.25f, -2),
                    };
                    AddChild(quad);
                    spatial++;
                    break;
                case "canvas_item":
                    var ci = new CanvasLayer();
                    // Each canvas shader gets its own layer, offset 16 right and 8 down per
                    // shader, so the rects overlap but none hides another fully.
                    ci.AddChild(new ColorRect { Material = new ShaderMaterial { Shader = shader }, Size = new Vector2(64, 64), Position = new Vector2(canvas * 16, canvas * 8) });
                    AddChild(ci);
                    canvas++;
                    break;
                default:
                    other++;
                    break;
            }
        }
        // The delay leaves a few frames for everything to draw, which is when the compile errors
        // get printed. The exit code is 0 whatever happened.
        GetTree().CreateTimer(1.5).Timeout += () => GetTree().Quit(0);
        GD.Print($"shader smoke: {spatial} spatial, {canvas} canvas_item, {other} left out ({RenderBackend.Method})");
    }
}
