using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>Car labels drawn as HD text, placed by the same boxes the indexed cars use. <see cref="ImpactPixels"/>
/// gives the same labels as pixels.
/// <para>Each slant gets its own skewed copy of the face, cut once and cached.</para></summary>
public partial class ImpactLayer : Control
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Nothing is drawn until the face has loaded; turning Enabled on cannot bring back a face that
    /// failed to load.
    /// </summary>
    public bool Available => _impact is not null && Enabled;

    /// <summary>
    /// Keyed by the box's top-left corner, so a second label at the same corner replaces the first
    /// rather than stacking.
    /// </summary>
    private readonly Dictionary<(int X, int Y), (Rect2I box, ImpactLabels.Spec spec, Color colour)> _labels = new();
    /// <summary>
    /// Keyed by the exact slant in degrees; each distinct value gets its own cached variation.
    /// </summary>
    private readonly Dictionary<float, FontVariation> _fonts = [];
    private Font? _impact;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // Antialias on, hinting off.
        if ((_impact = HdAssets.Impact(TextServer.FontAntialiasing.Gray, TextServer.Hinting.None)) is null) Enabled = false;
    }

    /// <summary>A skewed copy of the face, cut once per slant.</summary>
    private FontVariation Slanted(float slant)
    {
        // The shear's second term moves x by tan(slant) times y. A slant of 10 degrees gives about
        // 0.176.
        if (!_fonts.TryGetValue(slant, out var font))
            _fonts[slant] = font = new()
            {
                BaseFont = _impact!,
                VariationTransform = new(1, Mathf.Tan(Mathf.DegToRad(slant)), 0, 1, 0, 0),
            };
        return font;
    }

    /// <summary>Labels the box at (x, y) with the sprite's spec, or drops its label if the sprite has none. A lit
    /// label is white.</summary>
    public void Show(int x, int y, int w, int h, int sprite, bool nitro = false)
    {
        // Nitro sprites are looked up in their own table, and their unlit colour comes from the
        // spec.
        var label = nitro ? ImpactLabels.OfNitro(sprite) : ImpactLabels.Of(sprite);
        if (label is not { } found)
        {
            // A sprite with no label clears whatever label was at that corner.
            _labels.Remove((x, y));
            QueueRedraw();
            return;
        }
        var (spec, lit) = found;
        Put(x, y, w, h, spec, lit ? Colors.White
            : nitro ? Color.Color8((byte)(spec.Dim >> 16), (byte)(spec.Dim >> 8), (byte)spec.Dim)
            : sprite == 46 ? Color.Color8(119, 115, 112)
            : Color.Color8(109, 109, 109));
    }

    /// <summary>Label by a spec rather than a sprite, in the colour handed over.</summary>
    public void Put(int x, int y, int w, int h, ImpactLabels.Spec spec, Color colour)
    {
        _labels[(x, y)] = (new(x, y, w, h), spec, colour);
        QueueRedraw();
    }

    public void Hide(int x, int y)
    {
        if (_labels.Remove((x, y))) QueueRedraw();
    }

    public void Clear()
    {
        _labels.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// Pen offset of character i, meaning the width of everything before it. Kerning is kept by
    /// measuring the prefix through i and subtracting glyph i alone. Track and word spacing are in
    /// 640x480 units, so they scale by s, while font widths scale by k.
    /// </summary>
    private float Advance(ImpactLabels.Spec spec, int i, int px, float k, float s)
    {
        var a = (font: Slanted(spec.Slant), px);
        return (i < spec.Text.Length
            ? Width(spec.Text[..(i + 1)], ref a) - Width(spec.Text[i].ToString(), ref a)
            : Width(spec.Text, ref a)) * k
            + (i * spec.Track
            + spec.Text[..i].Count(c => c == ' ') * spec.WordSpace) * s;
    }

    private static float Width(string t, ref (FontVariation font, int px) a) => a.font.GetStringSize(t, fontSize: a.px).X;

    // Laid out on a 640x480 screen, scaled to fit the viewport and centred in it.
    public override void _Draw()
    {
        if (!Available) return;
        var size = GetViewportRect().Size;
        // Uniform scale that fits the viewport. At 1920x1080, s = min(3, 2.25) = 2.25, and
        // origin.x = (1920 - 1440) / 2 = 240.
        float s = Mathf.Min(size.X / 640, size.Y / 480);
        var origin = (size - new Vector2(640, 480) * s) / 2;

        foreach (var (box, spec, colour) in _labels.Values)
        {
            var at = origin + new Vector2(box.Position.X, box.Position.Y) * s;
            // the box is blacked out before its label is drawn
            DrawRect(new(at, new Vector2(box.Size.X, box.Size.Y) * s), Colors.Black);
            // Fonts take whole pixel sizes. At size 13 and s = 2.25, px = 29 and k = 29.25 / 29 ≈
            // 1.009, which restores the exact scale.
            int px = Mathf.Max(1, Mathf.RoundToInt(spec.Size * s));
            float k = spec.Size * s / px;   // scaled as one, so the gaps scale with the letters
            float w = Advance(spec, spec.Text.Length, px, k, s);
            // A centred label ignores spec.X.
            float x = spec.Centre ? (box.Size.X * s - w) / 2 : spec.X * s;
            float y = at.Y + spec.Baseline * s;
            for (int i = 0; i < spec.Text.Length; i++)
                DrawString(Slanted(spec.Slant), new(at.X + x + Advance(spec, i, px, k, s), y), spec.Text[i].ToString(),
                    fontSize: px, modulate: colour);

            if (spec.Strike)
            {
                // A bar across the whole word at 0.4em, leaned with the slant and tilted slightly.
                float width = Advance(spec, spec.Text.Length, px, k, s);
                float half = spec.Size * 0.4f * s;
                float tilt = half * Mathf.Tan(Mathf.DegToRad(spec.Slant));
                // The nudge lifts the right end above the left, so the bar rises left to right by
                // 0.24em.
                float nudge = spec.Size * 0.12f * s;
                DrawLine(new(at.X + x + tilt - 2 * s, y - half + nudge),
                    new(at.X + x + tilt + width + 2 * s, y - half - nudge), colour, Mathf.Max(1, spec.Size * 0.09f * s),
                    antialiased: true);
            }

            // Only the first ordinal match is underlined. If the word is missing from the text,
            // there is no underline.
            if (spec.Underline is { } word
                && spec.Text.IndexOf(word, System.StringComparison.Ordinal) is var start and >= 0)
                DrawRect(new(at.X + x + Advance(spec, start, px, k, s),
                    y + 1.4f * s,
                    Advance(spec, start + word.Length, px, k, s) - spec.Track * s - Advance(spec, start, px, k, s), 1.2f * s),
                    colour);
        }
    }
}
