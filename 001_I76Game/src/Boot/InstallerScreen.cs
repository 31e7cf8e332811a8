/*
 * Runs a full-screen overlay that lets the player pick an offline installer, confirm a target
 * folder and extract the game data into it, or quit. _Ready either starts at once from
 * AutoInstaller and AutoTarget or shows the offer; Pick opens the installer and leads to Confirm
 * or Extract. Extract runs the extraction on a worker task whose callback stores progress in
 * _progress under _lock. _Process polls that each frame, drives the bar and, once the task ends,
 * calls Done or Fail. Done checks the folder and hands it to OnInstalled, while Fail shows the
 * reason with buttons chosen by how the screen was opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Installers;
using I76.Formats.Vfs;
using Environment = System.Environment;

namespace I76.Game.Boot;

/// <summary>
/// Offers to take the game data out of a GOG offline installer (the game's or the Nitro Pack's) into a folder,
/// with a progress bar, or to quit.</summary>
public partial class InstallerScreen : CanvasLayer
{
    /// <summary>True once an installer command-line option was handled, so it runs once.</summary>
    public static bool CommandLineHandled;

    /// <summary>
    /// Replaces the opening line of the offer text when set; Fail also uses it being null to decide
    /// whether to offer another installer.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Invoked deferred by Done with the checked folder, after LaunchOptions.Extracted is set.
    /// </summary>
    public Action<string>? OnInstalled { get; init; }

    /// <summary>Back to the games.</summary>
    public Action? OnBack { get; init; }

    /// <summary>
    /// When set, _Ready skips the offer and opens this installer straight away, extracting unless
    /// the target already holds its data.
    /// </summary>
    public string? AutoInstaller { get; init; }

    /// <summary>
    /// Target folder kept as is for AutoInstaller; when null, Pick uses the default extraction
    /// folder.
    /// </summary>
    public string? AutoTarget { get; init; }


    /// <summary>
    /// True from the start of an extraction until _Process sees the task end or the node leaves the
    /// tree.
    /// </summary>
    public static bool Busy { get; private set; }

    private Label _text = null!;

    private ProgressBar _bar = null!;

    private HBoxContainer _buttons = null!;

    private GogInstaller? _installer;

    private string? _target;

    /// <summary>
    /// Stops Pick from replacing a folder the user chose, or AutoTarget gave, with the default.
    /// </summary>
    private bool _targetChosen;

    /// <summary>
    /// Guards _progress, which the extraction thread writes through its callback and _Process reads
    /// on the main thread.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Non-null only while an extraction is pending; _Process clears it on completion so the result
    /// is handled once.
    /// </summary>
    private Task<GogExtractResult>? _task;

    private CancellationTokenSource? _cancel;

    private InnoProgress _progress;

    /// <summary>
    /// Fraction last logged. Starting at -1 makes the first reading log, then a line is logged only
    /// after a 0.1 rise: at 0.05 it logs, and the next one comes at 0.15 or more.
    /// </summary>
    private double _printed = -1;

    public override void _Ready()
    {
        // Draws above lower canvas layers so the black backdrop covers the scene behind.
        Layer = 100;

        var back = new ColorRect { Color = Colors.Black };
        back.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(back);

        var box = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        box.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Insets the box 48 pixels from each edge of its full-rect anchors.
        box.OffsetLeft = box.OffsetTop = 48;
        box.OffsetRight = box.OffsetBottom = -48;
        box.AddThemeConstantOverride("separation", 18);
        AddChild(box);

        _text = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center };
        box.AddChild(_text);

        // Range 0 to 1 with Step 0, so _Process can set the raw byte fraction without it snapping
        // to steps.
        _bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Step = 0,
            Visible = false,
            CustomMinimumSize = new Vector2(560, 24),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        box.AddChild(_bar);

        _buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        _buttons.AddThemeConstantOverride("separation", 16);
        box.AddChild(_buttons);

        // A given AutoTarget counts as chosen, so Pick keeps it instead of computing the default.
        if (AutoInstaller is not null)
        {
            _target = AutoTarget;
            _targetChosen = AutoTarget is not null;
            Pick(AutoInstaller, start: true);
            return;
        }

        Offer();
    }


    /// <summary>
    /// Replaces the button row: the old buttons are queued for freeing, and the first new one grabs
    /// focus deferred, after the current call returns.
    /// </summary>
    private void Buttons(params (string Text, Action Do)[] list)
    {
        foreach (var child in _buttons.GetChildren()) child.QueueFree();

        Button? first = null;

        foreach (var (text, action) in list)
        {
            var button = new Button { Text = text, CustomMinimumSize = new Vector2(160, 36) };
            button.Pressed += action;
            _buttons.AddChild(button);
            first ??= button;
        }

        first?.CallDeferred(Control.MethodName.GrabFocus);
    }


    private void Offer()
    {
        _bar.Visible = false;

        _text.Text = (Message ?? "I26 could not find Interstate '76.")
            + "\n\nNo installed copy? Point I26 at the GOG offline installer (setup_interstate76_....exe, or the Nitro Pack's):"
            + "\nit takes the game data out of it into its own folder, once.";

        Buttons(
            ("Use a GOG installer…", ChooseInstaller),
            ("Quit", () => GetTree().Quit()));
    }


    private void ChooseInstaller()
    {
        var dlg = new FileDialog
        {
            Title = "The GOG offline installer of Interstate '76 or the Nitro Pack",
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Filters = ["setup_*.exe ; GOG offline installers", "*.exe ; Programs"],
        };

        // Starts the dialog in the user's Downloads folder when it exists; otherwise CurrentDir is
        // left empty.
        var downloads = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        dlg.CurrentDir = downloads is { Length: > 0 } && Directory.Exists(Path.Combine(downloads, "Downloads"))
            ? Path.Combine(downloads, "Downloads") : "";

        // Each dialog frees itself on either outcome; choosing a file only leads to Confirm, never
        // straight to extraction.
        dlg.FileSelected += path => { dlg.QueueFree(); Pick(path, start: false); };
        dlg.Canceled += () => dlg.QueueFree();

        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(960, 600));
    }


    private void ChooseFolder()
    {
        var dlg = new FileDialog
        {
            Title = "Where to put the game data",
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            CurrentDir = Path.GetDirectoryName(_target ?? "") ?? "",
        };

        dlg.DirSelected += d =>
        {
            dlg.QueueFree();
            // The picked folder goes through GogInstaller.TargetIn with the installer's game, so
            // _target may differ from the folder picked.
            _target = GogInstaller.TargetIn(d, _installer!.Game);
            _targetChosen = true;
            Confirm();
        };
        dlg.Canceled += () => dlg.QueueFree();

        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(960, 600));
    }


    /// <summary>
    /// Open errors of the three caught kinds go to Fail, with a missing file reported by its path.
    /// With start true it skips confirmation: if AlreadyIn reports that the target already holds
    /// this installer's data it goes to Done without extracting, else to Extract. Otherwise it
    /// shows Confirm.
    /// </summary>
    private void Pick(string exe, bool start)
    {
        try
        {
            _installer = GogInstaller.Open(exe);
        }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException)
        {
            Fail(ex is FileNotFoundException ? $"{exe} doesn't exist." : ex.Message);
            return;
        }

        if (!_targetChosen)
        {
            // The default folder depends on the game and its wanted byte count.
            _target = LaunchOptions.DefaultExtractFolder(_installer.Game, _installer.WantedBytes);
        }

        if (start)
        {
            if (_installer.AlreadyIn(_target!))
            {
                GD.Print($"installer: {_target} already holds {_installer.Title} from {Path.GetFileName(exe)}");
                Done(_target!);
            }
            else
            {
                Extract();
            }
        }
        else
        {
            Confirm();
        }
    }


    private void Confirm()
    {
        var installer = _installer!;

        _bar.Visible = false;
        _text.Text = $"{installer.Title}\n{Path.GetFileName(installer.Setup.Path)} (Inno Setup {installer.Setup.Version})\n\n"
                     + $"{installer.Wanted.Count()} files, {GogInstaller.Mb(installer.WantedBytes)} of game data, into:\n{_target}";

        Buttons(
            ("Extract", Extract),
            ("Choose folder…", ChooseFolder),
            ("Back", Offer));
    }


    private void Extract()
    {
        var installer = _installer!;
        var dir = _target!;

        // A new token source for each run; the Cancel button and _ExitTree cancel it.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;

        _bar.Visible = true;
        _bar.Value = 0;
        _text.Text = "Extracting " + installer.Title + "…";
        GD.Print($"installer: extracting {installer.Title} from {installer.Setup.Path} into {dir} "
                 + $"({installer.Wanted.Count()} files, {GogInstaller.Mb(installer.WantedBytes)})");

        Buttons(("Cancel", () => _cancel?.Cancel()));

        Busy = true;
        // The callback runs on the worker thread, so it only stores the latest progress under the
        // lock; all UI updates happen in _Process.
        _task = Task.Run(() => installer.ExtractTo(dir, p => { lock (_lock) _progress = p; }, token));
    }


    public override void _Process(double delta)
    {
        if (_task is null) return;

        InnoProgress p;

        lock (_lock) { p = _progress; }

        // Nothing updates until a report with a nonzero total arrives, which also avoids dividing
        // by zero; 300 of 1200 bytes puts the bar at 0.25.
        if (p.BytesTotal > 0)
        {
            var fraction = p.Bytes / (double)p.BytesTotal;
            _bar.Value = fraction;
            _text.Text = $"Extracting {_installer!.Title}…\n\n"
                         + $"{p.Files} / {p.FilesTotal} files, {GogInstaller.Mb(p.Bytes)} / {GogInstaller.Mb(p.BytesTotal)}\n{p.Current}";

            if (fraction - _printed >= 0.1)
            {
                _printed = fraction;
                GD.Print($"installer: {fraction * 100:0}% ({p.Files}/{p.FilesTotal} files)");
            }
        }

        if (!_task.IsCompleted) return;

        // Clearing _task before handling the result makes later frames return at the top, so Done
        // or Fail runs only once.
        var task = _task;
        _task = null;
        Busy = false;

        if (task.IsCompletedSuccessfully)
        {
            var result = task.Result;
            GD.Print($"installer: {result.Files} files, {GogInstaller.Mb(result.Bytes)} in {result.Elapsed.TotalSeconds:0.0} s into {result.Folder}");
            Done(result.Folder);
            return;
        }

        // GetBaseException unwraps the task's aggregate exception so that cancellation, installer
        // errors and write errors each get their own message.
        var why = task.Exception?.GetBaseException();
        var message = why switch
        {
            OperationCanceledException => "Cancelled. The folder holds a partial copy; extracting again replaces it.",
            InstallerException ie => ie.Message,
            IOException or UnauthorizedAccessException => $"Couldn't write to {_target}: {why.Message}",
            _ => "Extraction failed: " + why?.Message,
        };

        Fail(message);
        // Full traces go to the error log only for unexpected failures, since cancellation and
        // installer errors are already explained by the message.
        if (why is not (OperationCanceledException or InstallerException)) GD.PrintErr(why?.ToString());
    }


    private void Done(string dir)
    {
        // The folder must pass InstallSearch.IsInstall before it is recorded; OnInstalled is
        // called deferred, outside the current callback.
        if (!InstallSearch.IsInstall(dir))
        {
            Fail(dir + " isn't an Interstate '76 install after extracting.");
            return;
        }

        LaunchOptions.Extracted = dir;
        Callable.From(() => OnInstalled?.Invoke(dir)).CallDeferred();
    }


    private void Fail(string why)
    {
        GD.PrintErr("installer: " + why);

        // Without a display nobody can press a button, so a failure ends the process with exit
        // code 1.
        if (DisplayServer.GetName() == "headless")
        {
            GetTree().Quit(1);
            return;
        }

        _bar.Visible = false;
        _text.Text = why;

        // The buttons follow how the screen was entered: with OnBack it offers a return, an auto
        // run without a Message offers another installer, and otherwise Back returns to the offer.
        if (OnBack is not null)
        {
            Buttons(("Back to the games", OnBack), ("Quit", () => GetTree().Quit()));
        }
        else if (AutoInstaller is not null && Message is null)
        {
            Buttons(("Use another installer…", ChooseInstaller), ("Quit", () => GetTree().Quit()));
        }
        else
        {
            Buttons(("Back", Offer), ("Quit", () => GetTree().Quit()));
        }
    }


    public override void _ExitTree()
    {
        // Leaving the tree cancels a running extraction and clears Busy without waiting for the
        // worker task.
        _cancel?.Cancel();
        Busy = false;
    }
}
