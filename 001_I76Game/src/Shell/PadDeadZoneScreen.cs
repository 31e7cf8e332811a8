/*
 * Shows and edits the three pad dead zones (left stick, right stick, triggers) held in the shared
 * GodotPads.Zones, with a live preview of the first pad. Enter loads fonts, settles the pad menu
 * and builds the click boxes, while the background itself is loaded on the first Tick. Each click,
 * key, pad action or right-click changes the selected zone through Nudge, which writes
 * GodotPads.Zones at once, so the preview and the game see the new value straight away. Tick
 * redraws only when the string from Live differs from the one saved at the last draw. Back and
 * Escape put back the zones saved at construction, while Done keeps the edited ones, and both
 * return to the ControllerScreen.
 */
using System;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;

namespace I76.Game.Shell
{
    /// <summary>
    /// The viewer for <see cref="PadDeadZones"/>, reached from the Controller page.
    /// Each gauge shows the dead zone as a ring, with the player's raw stick as a
    /// blue dot and the stick answered through the zone as a red dot.
    /// </summary>
    public sealed class PadDeadZoneScreen : OverlayScreen
    {
        /// <summary>
        /// Also picks the background that Tick loads on its first call.
        /// </summary>
        protected override int Record => 16;

        /// <summary>
        /// Indexed like ControllerScreen.Slots; entry 0 stays empty because the drawing loop starts
        /// at 1.
        /// </summary>
        private static readonly string[] SlotText = ["", "RESTORE DEFAULTS", "DONE", "CANCEL"];
        private static readonly string[] Names = ["Left Stick Dead Zone", "Right Stick Dead Zone", "Trigger Dead Zone"];
        private const string Title = "PAD DEAD ZONES";
        private const int GaugeR = 56;
        private const int GaugeY = 236;
        private const int LeftCx = 245;
        private const int RightCx = 395;
        private const int BarY = 334;
        private const int BarW = 100;
        private const int BarH = 8;
        private ShellFont? _f;
        private readonly BindingTable _map;
        private readonly PadMenu _menu = new();
        /// <summary>
        /// The zones as they were when the screen was built, which Back restores.
        /// </summary>
        private readonly PadDeadZones _entered;

        // 0, 1, 2 are the three settings.
        private int _sel;
        /// <summary>
        /// The Live snapshot taken at the end of the last DrawExtra, which Tick compares against.
        /// </summary>
        private string _lastLive = "";
        /// <summary>
        /// Set by Enter so that the first Tick loads the background and redraws instead of handling
        /// input.
        /// </summary>
        private bool _loading;

        public PadDeadZoneScreen(BindingTable map)
        {
            _map = map;
            _entered = GodotPads.Zones;
        }

        /// <summary>
        /// Index 0 is the left stick, 1 the right, and any other value the triggers; Set and Names
        /// use the same order.
        /// </summary>
        private static float Get(int i) => i switch { 0 => GodotPads.Zones.Left, 1 => GodotPads.Zones.Right, _ => GodotPads.Zones.Trigger };
        private static void Set(int i, float v)
        {
            var z = GodotPads.Zones;
            // Replaces the whole Zones value with a copy that differs in one field, so the other
            // two zones are kept.
            GodotPads.Zones = i switch { 0 => z with { Left = v }, 1 => z with { Right = v }, _ => z with { Trigger = v } };
        }
        /// <summary>
        /// Every change plays the click sound and moves the zone one step through
        /// PadDeadZones.Next; only clicks and confirm pass wrap, so the arrow keys do not wrap.
        /// </summary>
        private void Nudge(int i, int dir, bool wrap = false)
        {
            Shell.Sound(82);
            Set(i, PadDeadZones.Next(Get(i), dir, wrap));
        }

        public override void Enter()
        {
            Label = Shell.Db.Font(70);
            Small = Shell.Db.Font(71);
            _f = Shell.Db.Font(68);
            _loading = true;
            _menu.Settle();
            Build();
        }

        protected override void Build()
        {
            // The three settings double as the selection: a click raises the
            // value under it by one step, wrapping round.
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                // The copy k gives each lambda its own index. These three boxes are Items[0..2],
                // which the right-click loop in Tick relies on, and their text is empty because
                // DrawExtra writes the labels.
                Add(175, ControllerScreen.RowY(3 + i) + 3, () => "", () => { _sel = k; Nudge(k, 1, wrap: true); }, _f, 290, 13);
            }
            // The same button boxes as the Controller page.
            var slot = ControllerScreen.Slots;
            // Restore Defaults only resets the zones and stays on this page.
            Add(slot[1].Position.X, slot[1].Position.Y, () => "", () => { Shell.Sound(82); GodotPads.Zones = PadDeadZones.Default; }, null, slot[1].Size.X, slot[1].Size.Y);
            Add(slot[2].Position.X, slot[2].Position.Y, () => "", Done, null, slot[2].Size.X, slot[2].Size.Y);
            Add(slot[3].Position.X, slot[3].Position.Y, () => "", Back, null, slot[3].Size.X, slot[3].Size.Y);
        }

        private void Done() => Shell.Overlay(new ControllerScreen(_map));
        private void Back()
        {
            // Restores the snapshot before leaving, which undoes every nudge made here.
            GodotPads.Zones = _entered;
            Shell.Overlay(new ControllerScreen(_map));
        }

        protected override void Escape() => Back();

        /// <summary>
        /// Builds a 256-entry ink table with one colour in every entry, except the font's Key
        /// entry, which is set to 255.
        /// </summary>
        private static byte[] Solid(ShellFont f, byte ink)
        {
            var mask = new byte[256];
            Array.Fill(mask, ink);
            mask[f.Key & 255] = 255;
            return mask;
        }

        protected override void DrawExtra()
        {
            void Notice(string s, int px, int y) => Frame.Text(_f!, px - _f!.Measure(s) / 2, y, s, ShellFrame.OverlayInk);

            var tf = Shell.Db.Font(67);
            var tmask = Solid(tf, Frame.Nearest(ControllerScreen.TitleInk));
            int tx = 320 - tf.Measure(Title) / 2;
            Frame.Text(tf, tx, 12, Title, tmask);
            // Drawing the text again one pixel to the right thickens the strokes.
            Frame.Text(tf, tx + 1, 12, Title, tmask); // bold

            var small = Shell.Db.Font(71);
            var mask = Solid(small, Frame.Nearest(ControllerScreen.TitleInk));
            float W(string t) => small.Measure(t) + 1;
            for (int i = 1; i < ControllerScreen.Slots.Length; i++)
            {
                var s = ControllerScreen.Slots[i];
                // Trims each label to the button width minus 8, measuring one extra pixel per
                // string to match the doubled drawing.
                var txt = ControllerScreen.Fit(SlotText[i], W, s.Size.X - 8);
                int px = s.Position.X + (s.Size.X - small.Measure(txt)) / 2;
                int py = s.Position.Y + (s.Size.Y - small.Height) / 2 + 1;
                Frame.Text(small, px, py, txt, mask);
                Frame.Text(small, px + 1, py, txt, mask);
            }

            int cx = 320;
            var pad = Pad();
            // The top note depends on whether a focused pad is present.
            var lines = pad is null
                ? new[] { "No controller connected" }
                : new[] { "Leave the sticks alone: the dot", "should stay inside its ring" };
            for (int i = 0; i < lines.Length; i++) Notice(lines[i], cx, ControllerScreen.RowY(i) + 3);
            for (int i = 0; i < 3; i++)
                Notice(Names[i] + ": " + (int)MathF.Round(Get(i) * 100) + "%", cx, ControllerScreen.RowY(3 + i) + 3);
            byte pencil = Frame.Nearest(ControllerScreen.RedPencil);
            // A one-pixel underline, 15 pixels below the top of the selected row.
            Frame.Fill(177, ControllerScreen.RowY(3 + _sel) + 17 - 2, 286, 1, pencil);

            var z = GodotPads.Zones;
            // Without a pad, a zeroed PadRaw fills the gauges and okay is false, so only rings and
            // bars are drawn.
            var p = pad ?? new PadRaw();
            Gauge(LeftCx, p.LeftX, p.LeftY, z.Left, "Left stick", okay: pad is not null);
            Gauge(RightCx, p.RightX, p.RightY, z.Right, "Right stick", okay: pad is not null);
            Bar(LeftCx, p.TriggerLeft, z.Trigger, "Left trigger", okay: pad is not null);
            Bar(RightCx, p.TriggerRight, z.Trigger, "Right trigger", okay: pad is not null);

            string[] how =
            {
                "Click a setting to raise it, right-click", "to lower it. Raise a zone until the red",
                "dot stays home with the stick at rest.",
            };
            // Puts the three help lines on rows 20 to 22, so they end just above row 23.
            for (int i = 0; i < how.Length; i++) Notice(how[i], cx, ControllerScreen.RowY(23 - how.Length + i) + 3);
            _lastLive = Live();
        }

        /// <summary>A stick ringed by its dead zone, with the dot where the stick reads through it.</summary>
        private void Gauge(int cx, float vx, float vy, float zone, string name, bool okay)
        {
            int cy = GaugeY;
            byte ink = Frame.Nearest(ControllerScreen.RuleColor);
            byte blue = Frame.Nearest(ControllerScreen.TitleInk);
            byte red = Frame.Nearest(ControllerScreen.Marker);
            byte amber = Frame.Nearest(Color.Color8(226, 168, 78, 255));
            // The zone radius in pixels, at least 1: for zone 0.15, 0.15 × 56 = 8.4, which rounds
            // to 8.
            Disc(cx, cy, Math.Max(1, (int)MathF.Round(zone * GaugeR)), amber);
            Ring(cx, cy, GaugeR, ink);
            Ring(cx, cy, Math.Max(1, (int)MathF.Round(zone * GaugeR)), red);
            // Cross hairs through the centre, spanning the full outer ring.
            Frame.Fill(cx - GaugeR, cy, GaugeR * 2 + 1, 1, ink);
            Frame.Fill(cx, cy - GaugeR, 1, GaugeR * 2 + 1, ink);

            var f = _f!;
            Frame.Text(f, cx - f.Measure(name) / 2, GaugeY + GaugeR + 6, name, ShellFrame.OverlayInk);
            if (!okay) return;
            // The blue dot is the raw stick and the red dot is the same reading after
            // PadDeadZones.Stick applies the zone.
            var (sx, sy) = PadDeadZones.Stick(vx, vy, zone);
            Dot(cx + (int)MathF.Round(vx * GaugeR), cy + (int)MathF.Round(vy * GaugeR), 2, blue);
            Dot(cx + (int)MathF.Round(sx * GaugeR), cy + (int)MathF.Round(sy * GaugeR), 1, Frame.Nearest(ControllerScreen.RedPencil));
            // Distance from centre as a percentage: vx 0.3 and vy 0.4 give 0.5, shown as 50%.
            int pct = (int)MathF.Round(MathF.Sqrt(vx * vx + vy * vy) * 100);
            string s = pct + "% off centre";
            Frame.Text(f, cx - f.Measure(s) / 2, GaugeY + GaugeR + 6 + f.Height + 3, s, ShellFrame.OverlayInk);
        }

        /// <summary>A trigger: its dead zone as a bar, the pull drawn over it.</summary>
        private void Bar(int cx, float v, float zone, string name, bool okay)
        {
            byte ink = Frame.Nearest(ControllerScreen.RuleColor);
            byte blue = Frame.Nearest(ControllerScreen.TitleInk);
            byte red = Frame.Nearest(ControllerScreen.Marker);
            int x = cx - BarW / 2;
            Frame.Fill(x - 1, BarY - 1, BarW + 2, BarH + 2, ink);
            Frame.Fill(x, BarY, BarW, BarH, Frame.Nearest(Color.Color8(240, 190, BarW, 255)));
            // Zone width in pixels: 0.1 gives 10 of the bar's 100, and the red marker sits at x +
            // z.
            int z = (int)MathF.Round(zone * BarW);
            if (z > 0) Frame.Fill(x, BarY, z, BarH, Frame.Nearest(Color.Color8(226, 168, 78, 255)));
            Frame.Fill(x + z, BarY - 3, 1, BarH + 6, red);
            if (okay)
            {
                // The pull is clamped to 0..1 so the blue strip never runs past the bar.
                int len = (int)MathF.Round(Math.Clamp(v, 0, 1) * BarW);
                if (len > 0) Frame.Fill(x, BarY + 2, len, BarH / 2, blue);
            }
            var f = _f!;
            Frame.Text(f, cx - f.Measure(name) / 2, BarY + 13, name, ShellFrame.OverlayInk);
        }

        private void Dot(int x, int y, int r, byte c) => Frame.Fill(x - r, y - r, r * 2 + 1, r * 2 + 1, c);
        private void Disc(int cx, int cy, int r, byte c)
        {
            for (int dy = -r; dy <= r; dy++)
            {
                // Half-width of each scan line from the circle equation: r 8 and dy 4 give √48 ≈
                // 6.93, which rounds to 7.
                int dx = (int)MathF.Round(MathF.Sqrt(r * r - dy * dy));
                Frame.Fill(cx - dx, cy + dy, dx * 2 + 1, 1, c);
            }
        }
        private void Ring(int cx, int cy, int r, byte c)
        {
            // At least 24 sample points and eight per pixel of radius, so a 56-pixel ring gets 448
            // points and shows no gaps.
            int n = Math.Max(24, r * 8);
            for (int i = 0; i < n; i++)
            {
                float a = i * MathF.PI * 2 / n;
                int x = cx + (int)MathF.Round(MathF.Cos(a) * r), y = cy + (int)MathF.Round(MathF.Sin(a) * r);
                Frame.Fill(x, y, 1, 1, c);
            }
        }

        public override void Tick()
        {
            // The first Tick after Enter loads the background, draws and skips input for that
            // frame.
            if (_loading) { _loading = false; Frame.LoadBackground(PaperSheet.Make(Shell.Db.Background(Record), true), 0, 0, false); Redraw(); return; }
            var pads = Controls.PadSource.Read();
            // Only the first pad is read, and only while the window has focus; otherwise a default
            // reading goes to the menu.
            var raw = pads.Count > 0 && Controls.Focused() ? pads[0] : default;
            var act = _menu.Update(ref raw);
            // Adding 2 mod 3 moves up with wrap-around: 0 goes to 2.
            if ((act & PadMenu.Act.Up) != 0) _sel = (_sel + 2) % 3;
            if ((act & PadMenu.Act.Down) != 0) _sel = (_sel + 1) % 3;
            if ((act & PadMenu.Act.Left) != 0) Nudge(_sel, -1);
            if ((act & PadMenu.Act.Right) != 0) Nudge(_sel, +1);
            if ((act & PadMenu.Act.Confirm) != 0) Nudge(_sel, +1, wrap: true);
            // Returns at once after leaving so nothing else acts on the old screen.
            if ((act & PadMenu.Act.Close) != 0) { Back(); return; }
            if ((act & PadMenu.Act.Save) != 0) { Done(); return; }
            foreach (var k in Shell.Keys)
            {
                if (k == Key.Up) { _sel = (_sel + 2) % 3; Shell.Sound(82); continue; }
                if (k == Key.Down) { _sel = (_sel + 1) % 3; Shell.Sound(82); continue; }
                if (k == Key.Left) { Nudge(_sel, -1); continue; }
                if (k == Key.Right) { Nudge(_sel, +1); continue; }
                if (k is Key.Space or Key.Enter or Key.KpEnter) Nudge(_sel, +1, wrap: true);
            }
            if (Shell.RightClicked)
                for (int i = 0; i < 3; i++) if (Items[i].Hit(Shell.Mouse)) { _sel = i; Nudge(i, -1, wrap: true); Redraw(); return; }
            // Redraw only when what the screen shows has changed.
            if (Live() != _lastLive) Redraw();
            base.Tick();
        }

        // The values the screen shows right now: sticks, triggers, selection and zones.
        private string Live()
        {
            // Sticks are stored as gauge pixels and triggers as truncated percent, so jitter
            // smaller than that does not cause a redraw. A dash stands for no pad, and the zones
            // appear in their string form.
            var p = Pad() is { } v ? $"{Px(v.LeftX)},{Px(v.LeftY)},{Px(v.RightX)},{Px(v.RightY)},{(int)(v.TriggerLeft * 100)},{(int)(v.TriggerRight * 100)}" : "-";
            return $"{p}|{_sel}|{GodotPads.Zones}";
        }
        private static int Px(float v) => (int)MathF.Round(v * GaugeR);
        /// <summary>
        /// Null whenever the window lacks focus, so both the preview and the prompt treat that as
        /// no controller.
        /// </summary>
        private static PadRaw? Pad() => Controls.Focused() ? GodotPads.FirstUnfiltered() : null;
    }
}
