using System;
using Godot;
using I76.Formats.Imaging;
using I76.Formats.Vfs;
using I76.Game.Shell;

namespace I76.Game.Ui;

/// <summary>
/// The menu over a running mission (Escape), and at its end: go on, try again from the
/// checkpoint or the start, replan the car, the shell's options, or leave. <see cref="Closed"/>
/// gets the choice; Main acts on it.
/// </summary>
public partial class EscapeMenu : Control
{
    public required AssetVfs Vfs { get; init; }
    public Palette? Palette { get; init; }
    public required string InstallDir { get; init; }
    public string Mission { get; init; } = "";
    /// <summary>The mission can't be replanned from here.</summary>
    public bool NoReconfigure { get; init; }
    public bool Faithful { get; init; }
    /// <summary>Set at the mission's end: the failure text (null for none) and whether it was won.</summary>
    public (string? Label, bool Next)? End { get; init; }
    /// <summary>A network game: it runs on under the menu and can't be restarted from here.</summary>
    public bool Net { get; init; }
    /// <summary>Applies changed settings to the running mission.</summary>
    public Action<ShellSettings>? Live { get; init; }
    public Action? CheatsOff { get; init; }
    public bool CanRetry { get; init; }
    public bool Developer { get; init; }
    /// <summary>Saves the checkpoint as a bookmark; null where there is none to save.</summary>
    public Func<bool>? SaveBookmark { get; init; }
    public required Action<MenuOutcome> Closed { get; init; }

    /// <summary>The row the menu opened on last, kept for the next opening.</summary>
    private static int _lastRow;

    internal static void ResetForGameSwitch() => _lastRow = 0;

    private VBoxContainer _rows = null!;
    private I76.Game.Shell.Shell? _options;
    private bool _closed;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.6f), AnchorRight = 1, AnchorBottom = 1 });
        var centre = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        AddChild(centre);
        _rows = new VBoxContainer();
        _rows.AddThemeConstantOverride("separation", 6);
        centre.AddChild(_rows);

        var title = new Label
        {
            Text = End is { } end ? end.Label ?? (end.Next ? "MISSION ACCOMPLISHED" : "MISSION FAILED") : Mission.ToUpperInvariant(),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 24);
        _rows.AddChild(title);

        if (End is null) Row("Resume", () => Close(MenuOutcome.Resume));
        if (CanRetry) Row("Retry from the checkpoint", () => Close(MenuOutcome.RetryCheckpoint));
        if (SaveBookmark is { } save)
            Row("Save the checkpoint as a bookmark", b => b.Text = save() ? "Bookmark saved" : "The bookmark could not be saved");
        if (!Net) Row("Restart the mission", () => Close(MenuOutcome.Replay));
        if (!Net && !NoReconfigure) Row("Reconfigure", () => Close(MenuOutcome.Reconfigure));
        Row("Options", OpenOptions);
        if (Developer && !Net && End is null) Row("Developer tools", () => Close(MenuOutcome.Developer));
        if (CheatMarker.Set && CheatsOff is { } off) Row("Cheats off", b => { off(); b.Disabled = true; });
        Row(Net ? "Leave the game" : "Abort the mission", () => Close(MenuOutcome.Abort));
        Row("Exit", () => Close(MenuOutcome.Exit));

        var buttons = _rows.GetChildren();
        int first = 1 + Math.Clamp(_lastRow, 0, buttons.Count - 2);
        if (buttons[first] is Button focus) focus.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Row(string text, Action click) => Row(text, _ => click());

    private void Row(string text, Action<Button> click)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(320, 34) };
        b.Pressed += () =>
        {
            _lastRow = b.GetIndex() - 1;
            click(b);
        };
        _rows.AddChild(b);
    }

    /// <summary>The shell's own options over the mission; what is changed applies at once.</summary>
    private void OpenOptions()
    {
        if (_options != null) return;
        _rows.Visible = false;
        _options = new I76.Game.Shell.Shell
        {
            Name = "Options", Install = new GameInstall(InstallDir), Faithful = Faithful,
            OnLaunch = _ => { }, Hosted = new OptionsScreen(), HostLayer = 52,
            HostDone = () =>
            {
                _options?.QueueFree();
                _options = null;
                _rows.Visible = true;
                Live?.Invoke(ShellSettings.Load());
            },
        };
        AddChild(_options);
    }

    /// <summary>The options' Done and Esc only close the shell's overlay: the bare host page left
    /// under it hands the menu back.</summary>
    public override void _Process(double delta)
    {
        if (_options is { Current: HostScreen }) _options.HostDone?.Invoke();
    }

    private void Close(MenuOutcome outcome)
    {
        if (_closed) return;
        _closed = true;
        Closed(outcome);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape goes back to the mission, except at its end and while the options are up.
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape } && End is null && _options is null)
        {
            GetViewport().SetInputAsHandled();
            Close(MenuOutcome.Resume);
        }
    }
}
