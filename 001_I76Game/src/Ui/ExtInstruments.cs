using Godot;
using I76.Formats;
using I76.Game.Sim;

namespace I76.Game.Ui;

/// <summary>The external-cam cockpit instruments (`*.map` 2-D panels) drawn over the 3-D view,
/// with no background. The reticle is drawn in cockpit only.</summary>
public partial class ExtInstruments : Control
{
    // (panel, x, y, w, h) (y counted from the panel top).
    private static readonly (string? Name, int X, int Y, int W, int H)[] Slots =
    [
        (null,              0, 0, 174, 119),  // radar (the cockpit's radar texture — it isn't a .map)
        ("zsy_.map",      392, 0, 241, 123),
        ("zcm_.map",       15, 433, 64, 64),  // compass
        ("zspeedo6.map",  220, 373, 80, 80),  // speedometer
        ("ztach6.map",    350, 373, 80, 80),  // tachometer
        ("zgear101.map",  220, 452, 213, 30), // gear
        ("zbks_.map",     458, 404, 183, 79),
        ("zbk_.map",      190, 0, 183, 127),
    ];

    /// <summary>Where the instrument panels stand on a picture of this size, laid out as
    /// <see cref="_Draw"/> lays them (the 480-line layout, centred); none while the driver looks
    /// away from them.</summary>
    public static I76.Net.Hud.HudRect[] Blocks(float width, float height, bool lookingAway)
    {
        if (lookingAway) return [];
        float s = height / 480f;
        float left = (width - 640 * s) / 2;
        var blocks = new I76.Net.Hud.HudRect[Slots.Length];
        for (int i = 0; i < Slots.Length; i++)
        {
            var (_, x, y, w, h) = Slots[i];
            blocks[i] = new I76.Net.Hud.HudRect(left + x * s, y * s, w * s, h * s);
        }
        return blocks;
    }

    public required System.Func<Cockpit?> Pit { get; init; }
    public required System.Func<bool> InCockpit { get; init; }

    // The mirror quad and its shader material.
    private ColorRect _mirror = null!;
    private ShaderMaterial _mirrorMat = null!;

    /// <summary>Publishes the live instance while it is in the tree.</summary>
    public override void _EnterTree() => _live = this;
    public override void _ExitTree() { if (_live == this) _live = null; }
    private static ExtInstruments? _live;

    public override void _Ready()
    {
        // Stretches over the whole viewport so _Draw can place panels anywhere on it.
        base.AnchorRight = 1;
        base.AnchorBottom = 1;
        base.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Nearest filtering keeps the scaled panel pixels sharp.
        base.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        _mirrorMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/mirror_2d.gdshader") };
        // The mirror quad, a direct child of the panel, hidden until shown.
        AddChild(_mirror = new ColorRect { Name = "Mirror", Material = _mirrorMat, MouseFilter = MouseFilterEnum.Ignore, Visible = false });
    }

    public override void _Draw()
    {
        // Without a cockpit nothing is drawn, reticle included.
        if (Pit() is not { } p) return;
        var sz = GetViewportRect().Size;
        // At 1080 lines s = 2.25, so the 640x480 layout becomes 1440x1080 and is centred with a
        // 240 px pivot on a 1920 screen.
        float s = sz.Y / 480f;  // scale of the 480-line layout
        // Pivot of the whole HUD (panel AND reticle) — the pillarbox of the 640-wide layout,
        // so the HUD stays centred: > 0 when wider than 4:3.
        var pivot = new Vector2((sz.X - 640 * s) / 2, 0);
        bool cockpit = InCockpit();
        foreach (var (nm, x, y, w, h) in Slots)
        {
            // Leaves the loop for every slot at once; the reticle check below is separate.
            if (cockpit && p.LookingAway) break;  // no panels while looking away (I76 f_eye)
            var tex = nm is null ? p.RadarTexture : p.Panels.Texture(nm);
            if (tex is not null)
            {
                int texH = tex.GetHeight();
                // Flips y (-s) and puts the origin at the slot's bottom edge, so the panel
                // textures, stored bottom-up, draw upright. A slot at y=0, h=119 lands its origin
                // at 119*s.
                DrawSetTransformMatrix(new Transform2D(new Vector2(s, 0), new Vector2(0, -s), pivot + new Vector2(x, y + h) * s));
                // Takes the bottom h rows of the texture, since with y flipped the texture's last
                // rows land at the slot's top.
                DrawTextureRectRegion(tex, new Rect2(0, 0, w, h), new Rect2(0, texH - h, w, h));
            }
        }
        // Resets the transform so the reticle is drawn unflipped, in screen pixels.
        DrawSetTransformMatrix(Transform2D.Identity);
        if (cockpit && p.Reticle() is { } r)
            DrawTextureRect(r.tex, new Rect2(pivot + new Vector2(r.sx, r.sy) * s, new Vector2(32, 32) * s), false);
    }
}
