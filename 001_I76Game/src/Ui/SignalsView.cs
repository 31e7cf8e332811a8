using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Ui;

/// <summary>The signal-trace drawing, as a control -- used standalone in the docked window and inside
/// the overlay. It fills its parent's width; a trace's value and unit go at its left, and a small plot
/// scrolling right to left at its right (3 seconds on screen).</summary>
public partial class SignalsView : Control
{
    private readonly List<(Kind Kind, string Text, SignalTrace? Trace, string Unit)> _rows = [];

    public override void _Ready()
    {
        // Keeps redrawing while the game is paused.
        ProcessMode = ProcessModeEnum.Always;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // the pad's rumble, then the telemetry: the rate, the posture,
        // and the specific forces.
        _rows.Add((Kind.Header, "rumble: the pad's motors", null, ""));
        _rows.Add((Kind.Trace, "", DevSignals.PadLow, "%"));
        _rows.Add((Kind.Trace, "", DevSignals.PadHigh, "%"));
        // This header's text is a marker, swapped for TelemetryLine at draw time so the feed
        // target stays current.
        _rows.Add((Kind.Header, Telemetry, null, ""));
        _rows.Add((Kind.Trace, "", DevSignals.TelRate, "/s"));
        _rows.Add((Kind.Trace, "", DevSignals.TelPitch, "°"));
        _rows.Add((Kind.Trace, "", DevSignals.TelRoll, "°"));
        _rows.Add((Kind.Trace, "", DevSignals.TelSurge, "m/s²"));
        _rows.Add((Kind.Trace, "", DevSignals.TelSway, "m/s²"));
        _rows.Add((Kind.Trace, "", DevSignals.TelHeave, "m/s²"));
        UpdateMinimumSize();
    }

    // the header row that is drawn as TelemetryLine.
    private const string Telemetry = "telemetry";

    /// <summary>Whether it is feeding, and where.</summary>
    private static string TelemetryLine =>
        DevSignals.TelemetryTargets is string t ? "telemetry: " + t : "telemetry: no feed ([port] telemetry or I76_TELEMETRY_UDP)";

    private Font F => GetThemeFont("font", "Label");
    private int FontPx => Math.Max(8, GetThemeFontSize("font_size", "Label") - 2);
    private float RowH => FontPx * 1.45f;

    /// <summary>
    /// Height grows with the row count, so rows added in _Ready need UpdateMinimumSize afterwards.
    /// </summary>
    public override Vector2 _GetMinimumSize() =>
        new(FontPx * 26, RowH * _rows.Count + 2);

    // re-measured when the theme, and so the font size, changes.
    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged)
            UpdateMinimumSize();
    }

    public override void _Process(double delta) => QueueRedraw();

    // text, dimmed text, the headers, the plot, its zero line and the plot's background.
    private static readonly Color Ink = new(0.85f, 0.88f, 0.9f, 1f);
    private static readonly Color Dim = new(0.55f, 0.6f, 0.65f, 1f);
    private static readonly Color Group = new(0.95f, 0.65f, 0.25f, 1f);
    private static readonly Color Plot = new(0.4f, 0.85f, 0.5f, 1f);
    private static readonly Color Axis = new(1, 1, 1, 0.15f);
    private static readonly Color Back = new(0, 0, 0, 0.35f);

    public override void _Draw()
    {
        var font = F;
        int px = FontPx;
        float rowH = RowH;
        float w = Size.X;
        float valueX = px * 9;          // the value's right edge
        float unitW = px * 5;           // room for "100%" and "/s"
        float plotX = valueX + unitW;   // the scope's left edge
        // Keeps at least a 20 px plot when the control is narrower than the label and value
        // columns.
        float scope = Math.Max(20, w - plotX);
        // The plot window is anchored to the newest sample across all traces, not the wall clock,
        // so graphs hold still while nothing is fed; e.g. a latest time of 12.0 shows samples from
        // 9.0 to 12.0. All must hold at least one trace, since Max throws on an empty sequence.
        double now = DevSignals.All.Max(t => t.LastTime) - 3;

        float y = 0;
        foreach (var (kind, text, trace, unit) in _rows)
        {
            float baseline = y + rowH * 0.75f;
            if (kind == Kind.Header)
                DrawString(font, new Vector2(0, baseline), text == Telemetry ? TelemetryLine : text,
                    HorizontalAlignment.Left, w, px, Group);
            else if (trace is not null)
            {
                DrawString(font, new Vector2(px * 0.5f, baseline), trace.Name, HorizontalAlignment.Left, valueX - px * 0.5f, px, Ink);
                DrawString(font, new Vector2(valueX, baseline), Value(trace, unit), HorizontalAlignment.Right, unitW - px * 0.5f, px, Ink);
                var box = new Rect2(plotX, y + 2, scope, rowH - 4);
                // Values are clamped to the trace's range before scaling, so spikes pin to the box
                // edge instead of drawing outside it; a Max equal to Min would divide by zero.
                float Yof(float v) => box.End.Y - (Math.Clamp(v, trace.Min, trace.Max) - trace.Min) / (trace.Max - trace.Min) * box.Size.Y;
                DrawRect(box, Back);
                // The zero line is drawn only when the range straddles zero, as for pitch, roll
                // and the forces.
                if (trace.Min < 0 && trace.Max > 0)
                    DrawLine(new Vector2(box.Position.X, Yof(0)), new Vector2(box.End.X, Yof(0)), Axis);
                // Points are joined only after the first one, so a single sample draws no line.
                Vector2? prev = null;
                foreach (var (time, v) in trace.Since(now))
                {
                    // Maps a sample's age to x: time equal to now lands on the left edge, now + 3
                    // on the right, so a sample 1.5 s before the newest sits mid-plot.
                    var p = new Vector2(box.Position.X + (float)((time - now) / 3) * box.Size.X, Yof(v));
                    if (prev is { } a)
                        DrawLine(a, p, Plot, Math.Max(1f, px / 8f));
                    prev = p;
                }

                if (trace.Count == 0)
                    DrawString(font, new Vector2(box.Position.X + px * 0.5f, baseline), "no data", HorizontalAlignment.Left, -1, px, Dim);
            }

            y += rowH;
        }
    }

    private static string Value(SignalTrace t, string unit)
    {
        float v = t.Last;
        return unit switch
        {
            "%" => $"{v * 100:0}%",
            "°" => $"{Mathf.RadToDeg(v):0.0}°",
            "/s" => $"{v:0}/s",
            "m/s²" => $"{v:0.0}",
            _ => $"{v:0}",
        };
    }

    private enum Kind { Header, Trace, Note }
}

/// <summary>The signals in a panel at the top right <i>during play</i>, scaled like the Developer panel.</summary>
public partial class SignalsOverlay : Control
{
    private Action _rescale;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // This theme is passed to DevScale, which scales it with the viewport height.
        var theme = new Theme { DefaultFontSize = 15 };
        var bg = new StyleBoxFlat { BgColor = new Color(0.08f, 0.09f, 0.1f, 0.8f), BorderColor = new Color(0.85f, 0.6f, 0.2f, 1f) };
        var (panel, scroll, col) = DevScale.Frame(theme, bg);
        // The panel ignores the mouse so the overlay never takes clicks from the game underneath.
        panel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(panel);
        var title = new Label { Text = "Signals (Ctrl+F2: the Developer panel)" };
        title.AddThemeColorOverride("font_color", new Color(0.95f, 0.65f, 0.25f, 1f));
        col.AddChild(title);
        col.AddChild(new SignalsView());
        _rescale = () =>
        {
            int f = DevScale.Factor(GetViewportRect().Size.Y);
            DevScale.Apply(panel, scroll, col, theme, bg, f, () => new Vector2(GetViewportRect().Size.X - panel.Size.X - 16 * f, 16 * f));
        };
        GetViewport().SizeChanged += _rescale;
        // Unhooks from the viewport so it doesn't call into a freed node.
        TreeExiting += () => GetViewport().SizeChanged -= _rescale;
        _rescale();
    }
}
