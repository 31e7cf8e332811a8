using Godot;
using System;

namespace I76.Game.Ui
{
    /// <summary>
    /// Renders the Nitro card text lines (mission-briefing title cards, the
    /// loading banner) in white, each at its own size, slant, rotation and
    /// horizontal stretch, in the 640x480 play space centred in the viewport.
    /// Draws nothing when the card font is not available.
    /// </summary>
    public partial class NitroCardLayer : Control
    {
        /// <summary>
        /// Defaults to empty so _Draw can loop before any card is assigned.
        /// </summary>
        public NitroCards.Line[] Lines { get; set; } = System.Array.Empty<NitroCards.Line>();
        private Font _impact;

        public bool Available { get { return _impact != null; } }

        public override void _Ready()
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
            // Ignores the mouse so clicks reach the controls and skip handling beneath.
            MouseFilter = MouseFilterEnum.Ignore;
            _impact = Shell.HdAssets.Impact(
                TextServer.FontAntialiasing.Gray, TextServer.Hinting.None);
            QueueRedraw();
        }

        // Whether the card font can be loaded.
        public static bool HasImpact()
        {
            return Shell.HdAssets.Impact(
                TextServer.FontAntialiasing.Gray, TextServer.Hinting.Light) != null;
        }

        /// <summary>
        /// The 640x480 space is fitted by the smaller axis scale and centred. For a 1920x1080
        /// viewport, s = min(3, 2.25) = 2.25 and off = (240, 0), leaving side bars.
        /// </summary>
        public override void _Draw()
        {
            if (_impact == null) { return; }
            Vector2 spacePx = GetViewportRect().Size;
            float s = Mathf.Min(spacePx.X / 640f, spacePx.Y / 480f);
            Vector2 off = (spacePx - new Vector2(640f, 480f) * s) / 2f;
            foreach (var l in Lines)
            {
                // Raise the size to the raster resolution: DrawString scales bitmap
                // glyphs to the size args, so a small size past the viewport scale
                // magnifies the raster instead of spawning more glyph detail — the
                // same size, rotation, slant and Sx placement either way.
                int sz = Mathf.Max(1, Mathf.RoundToInt(l.Size * s));
                // Positive Slant leans the vertical axis sideways. At about 18.5 degrees this
                // gives a shear of about 0.33.
                float tan = Mathf.Tan(Mathf.DegToRad(l.Slant));
                float rot = Mathf.DegToRad(l.Rot);
                float c = Mathf.Cos(rot), sn = Mathf.Sin(rot);
                // Stretched, slanted, rotated frame at the line's play-space position.
                Transform2D Frame(float px)
                {
                    // The x axis is rotated and stretched by Sx, the y axis is sheared by the
                    // slant and then rotated, and the origin is the line's scaled position. A
                    // uniform px scales both axes.
                    return new Transform2D(
                        new Vector2(c * l.Sx, -sn * l.Sx) * px,
                        new Vector2(-c * tan + sn, sn * tan + c) * px,
                        off + new Vector2(l.X, l.Y) * s);
                }
                // The scale is Size/sz*s, so the glyphs shaped at sz come out at Size*s on screen.
                // Example: Size 28.22 at s 2.25 gives sz 63, so the scale is about 1.008.
                DrawSetTransformMatrix(Frame(l.Size / sz * s));
                DrawString(_impact, Vector2.Zero, l.Text,
                    HorizontalAlignment.Left, -1, sz, Colors.White,
                    TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
                // Underline: a thin rule just below the baseline, as wide as the text.
                if (l.Underline)
                {
                    // The width is measured at sz, then rescaled to play-space units at Size,
                    // because Frame(s) applies the viewport scale again below.
                    float w = _impact.GetStringSize(l.Text, HorizontalAlignment.Left,
                        -1, sz, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X * l.Size / sz;
                    DrawSetTransformMatrix(Frame(s));
                    // The offset and thickness are in play-space units, so the rule thickens with
                    // the viewport: 1.5 becomes about 3.4 px at s 2.25.
                    DrawRect(new Rect2(0, 2f, w, 1.5f), Colors.White);
                }
            }
            // Resets the canvas transform so later drawing on this control is not slanted or
            // rotated.
            DrawSetTransform(Vector2.Zero);
        }
    }
}
