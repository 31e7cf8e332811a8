/*
 * Paints the Garage screen by fitting a 640×480 design area into the viewport and passing a
 * GarageUi built for that fit to the Painter callback. The paper sheets that callback records are
 * handed to a child canvas behind this control, which shades them with a procedural paper shader,
 * so the ink drawn here lands on top. A resize or a Redraw call repeats the whole pass.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace I76.Game.Shell;

/// <summary>The Garage's sheet and the drawing surface its chrome is built onto.</summary>
public partial class GarageUiLayer : Control
{
    private PaperCanvas _paper;
    public Action<GarageUi> Painter { get; set; }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        // Drawn behind this control, so the frames and text the Painter draws appear over the
        // sheets.
        _paper = new PaperCanvas { ShowBehindParent = true };
        AddChild(_paper);
    }

    private Vector2 _lastSize;
    public void Redraw() => QueueRedraw();
    public override void _Process(double delta)
    {
        // Redraw whenever the viewport is resized.
        var s = GetViewportRect().Size;
        // _lastSize starts at zero, so the first frame with a real viewport size also queues a
        // draw.
        if (s != _lastSize)
        {
            _lastSize = s;
            QueueRedraw();
        }
    }
    public override void _Draw()
    {
        var size = GetViewportRect().Size;
        // The scale is uniform, which keeps the aspect ratio: a 1280×720 viewport gives min(2,
        // 1.5) = 1.5, and the origin (160, 0) centres the 960×720 area with bars at the sides.
        float scale = Mathf.Min(size.X / 640f, size.Y / 480f);
        var origin = (size - new Vector2(640, 480) * scale) / 2f;
        var ui = new GarageUi(this, scale, origin);
        // Painter must run before Set, because sheets are only collected while it draws; with no
        // Painter the sheet list stays empty.
        Painter?.Invoke(ui);
        _paper.Set(ui.PaperRects, scale);
    }

    /// <summary>Fills the paper sheets' rectangles, shaded by a procedural paper texture.</summary>
    private partial class PaperCanvas : Control
    {
        private List<Rect2> _rects = new();
        private readonly ShaderMaterial _mat = new()
        {
            Shader = new Shader { Code = Code },
        };

        public override void _Ready()
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Ignore;
            Material = _mat;
        }
        public void Set(List<Rect2> rects, float unit)
        {
            _rects = rects;
            // The shader divides by this scale, which ties the texture to design units, so its
            // pattern grows with the layout rather than with window pixels.
            _mat.SetShaderParameter("unit", unit);
            QueueRedraw();
        }
        public override void _Draw()
        {
            foreach (var r in _rects)
                DrawRect(r, Colors.White);
        }

        /// <summary>A warm paper tone with broad tonal variation, soft stains, fibres and a fine mottle.</summary>
        private const string Code = @"shader_type canvas_item;
uniform float unit = 1.0;
varying vec2 wp;
float h(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float n(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(h(i), h(i + vec2(1, 0)), f.x), mix(h(i + vec2(0, 1)), h(i + vec2(1, 1)), f.x), f.y);
}
float fbm(vec2 p) {
    float a = 0.5, s = 0.0;
    for (int i = 0; i < 5; i++) { s += a * n(p); p = p * 2.03 + 7.1; a *= 0.5; }
    return s;
}
void vertex() { wp = VERTEX; }
void fragment() {
    vec2 p = wp / unit;
    vec3 base = vec3(0.937, 0.741, 0.353);
    float tone = fbm(p * 0.03 + 3.0);
    float stain = smoothstep(0.55, 0.72, fbm(p * 0.011 + 11.0));
    float edge = smoothstep(0.0, 0.1, abs(fbm(p * 0.011 + 11.0) - 0.62));
    float fibre = n(vec2(p.x * 0.9, p.y * 0.11)) * n(vec2(p.x * 0.1 + 20.0, p.y * 0.8)) + n(vec2(p.x * 0.13, p.y * 1.0 + 9.0)) * n(vec2(p.x * 1.1, p.y * 0.1 + 5.0));
    float mottle = n(p * 0.55) - 0.5;
    vec3 c = base * (0.9 + 0.2 * tone);
    c = mix(c, vec3(0.80, 0.56, 0.22), stain * (0.30 + 0.25 * (1.0 - edge)));
    c -= vec3(0.05, 0.055, 0.035) * smoothstep(0.35, 0.8, fibre);
    c += vec3(0.018) * mottle;
    COLOR = vec4(c, 1.0);
}";
    }
}
