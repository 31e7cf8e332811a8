using Godot;

namespace I76.Game.Ui;

/// <summary>FPS counter over a 1 s (configurable) window. A fixed-size ring buffer of frame
/// times, so the per-frame tick allocates nothing.</summary>
public sealed class FrameStats
{
    private readonly double[] _ring;   // frame dts, oldest at _head
    private int _head, _count;          // window: up to the ring's capacity
    private double _sum;

    /// <summary>Window length in seconds.</summary>
    public double Window { get; }

    public FrameStats(double windowSeconds = 1.0, int capacity = 4096)
    {
        Window = windowSeconds;
        _ring = new double[capacity];
    }

    /// <summary>Frames currently held in the window.</summary>
    public int Count => _count;

    public void Add(double dt)
    {
        // Guard against dt <= 0 and NaN/∞ — both would poison _sum and produce a
        // non-monotonic or non-finite FPS readout. Dropping a bad sample keeps the window coherent.
        if (dt <= 0 || double.IsNaN(dt) || double.IsInfinity(dt)) return;
        // A full ring drops the oldest frame first, so at capacity 4096 the window covers fewer
        // than Window seconds.
        if (_count == _ring.Length) Drop();
        // Writes the slot just past the newest frame, wrapping modulo the capacity.
        _ring[(_head + _count++) % _ring.Length] = dt;
        _sum += dt;
        while (_count > 1 && _sum > Window) Drop();
    }

    private void Drop()
    {
        _sum -= _ring[_head];
        _head = (_head + 1) % _ring.Length;
        _count--;
    }

    private double At(int i) => _ring[(_head + i) % _ring.Length];

    /// <summary>FPS over the trailing `seconds` (capped at the window): frames ÷ their own dt.
    /// Walks back from the newest frame and stops once `seconds` are covered.</summary>
    public double Fps(double seconds)
    {
        double sum = 0; int n = 0;
        // Always takes the newest frame even if it alone exceeds `seconds`, so one long frame
        // still gives a reading.
        for (int i = _count - 1; i >= 0 && (n == 0 || sum < seconds); i--) { sum += At(i); n++; }
        // An empty window gives 0, which Text shows as "FPS --".
        return sum > 0 ? n / sum : 0;
    }

    public string Text()
    {
        double fps = Fps(Window);
        return fps > 0 ? $"FPS {fps:0}" : "FPS --";
    }
}

public partial class FpsOverlay : Control
{
    private readonly FrameStats _stats = new(1.0);
    private Label _label = null!;
    private ulong _last;
    private double _since;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;  // keep counting while paused
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        _label = new Label { Text = "FPS --", MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(8, 6) };
        _label.AddThemeColorOverride("font_color", new Color(0.7f, 1f, 0.7f, 1f));
        _label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        _label.AddThemeConstantOverride("outline_size", 4);
        AddChild(_label);
        // DevScale + corner inset follow the viewport size.
        GetViewport().SizeChanged += Rescale;
        // Unsubscribes on exit so the viewport holds no handler into a freed node.
        TreeExiting += () => GetViewport().SizeChanged -= Rescale;
        Rescale();
        // Seeds the clock here so the first _Process measures from ready, not from zero.
        _last = Time.GetTicksUsec();
    }

    private void Rescale()
    {
        int s = DevScale.Factor(GetViewportRect().Size.Y);
        _label.AddThemeFontSizeOverride("font_size", 15 * s);
        _label.Position = new Vector2(8 * s, 6 * s);
    }

    public override void _Process(double delta)
    {
        // Real clock, not `delta`: the frame time is measured between calls.
        ulong now = Time.GetTicksUsec();
        // Microseconds to seconds; 16667 us gives 0.016667 s.
        double dt = (now - _last) / 1e6;
        _last = now;
        _stats.Add(dt);
        _since += dt;
        // Updates the label at most twice a second so the digits stay readable.
        if (_since < 0.5) return;
        _since = 0;
        _label.Text = _stats.Text();
    }
}
