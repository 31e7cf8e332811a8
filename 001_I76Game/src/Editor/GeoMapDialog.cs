/*
 * Runs a full-screen dialog where the user finds a place, boxes an area of it on a tile map, sets
 * a name, game, road detail and hour, and then builds a map from that area on a worker thread.
 * _Ready builds the whole layout once, and every size in it is scaled by _s. A submitted search is
 * only queued; _Process sends it through the rate limiter to the HttpRequest, and OnSearched fills
 * the result list and hands the first place to Pick. StartBuild checks the form and starts
 * GeoMapJob.Run on the thread pool. The worker writes progress and its outcome under _lock, and
 * _Process copies them each frame, then calls Built or shows the error. Environment variables read
 * at fixed frame counts can drive the same steps without input.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using I76.Editor;
using I76.Editor.Geo;
using I76.Formats.Vfs;
using I76.Game.Boot;
using HudStyle = I76.Game.Net.HudStyle;

namespace I76.Game.Editor;

/// <summary>
/// Finds a place, boxes an area of it on the map and builds a drivable map from it
/// off the main thread. The left of the screen is the map; the right carries the form.
/// </summary>
public partial class GeoMapDialog : Control
{
    /// <summary>
    /// The size everything is measured against. The interface ships at 1920x1080 and
    /// every size below is written as that size times <c>S</c>, which stretches in
    /// proportion and samples only once, at the moment an element is made.
    /// </summary>
    private const float RefHeight = 1080f;

    /// <summary>
    /// The map widget. Its BoxChanged event refreshes the area text, and StartBuild reads its Box
    /// and Check.
    /// </summary>
    private GeoMapView _view = null!;
    private LineEdit _search = null!;
    private LineEdit _name = null!;
    private LineEdit _listed = null!;
    private ItemList _results = null!;
    private Label _area = null!;
    private Label _status = null!;
    private Label _error = null!;
    private Label _hourLabel = null!;
    private Button _draw = null!;
    private Button _build = null!;
    private Button _cancel = null!;
    /// <summary>
    /// These start empty and are replaced through Choice's out parameter. Mark uses them to show
    /// the current choice.
    /// </summary>
    private Button[] _games = System.Array.Empty<Button>();
    private Button[] _roads = System.Array.Empty<Button>();
    private HSlider _hour = null!;
    private ProgressBar _bar = null!;
    /// <summary>
    /// Set by casting the pressed button's index, so the order I76, NITRO, BOTH in _Ready must
    /// match the GeoGame values. Mark relies on the same cast in the other direction.
    /// </summary>
    private GeoGame _game;
    private bool _allRoads;
    private HttpRequest _http = null!;
    private List<Place> _places = new();
    /// <summary>
    /// The query waiting for the rate limiter. A later submit overwrites it, so only the newest
    /// query is sent.
    /// </summary>
    private string? _pendingSearch;
    /// <summary>
    /// True from a successful Request call until OnSearched runs. It keeps _Process from starting a
    /// second request while one is in flight.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// Once set, Pick no longer overwrites the two name fields with the picked place.
    /// </summary>
    private bool _nameEdited;
    /// <summary>
    /// The controls that SetBusy locks during a build. Edit, Add and the hour slider register
    /// themselves here.
    /// </summary>
    private readonly List<Control> _form = new();
    private float _s = 1f;
    /// <summary>
    /// Paces the place searches at GeoServices.NominatimInterval.
    /// </summary>
    private readonly RateLimiter _limiter = new(GeoServices.NominatimInterval);

    /// <summary>
    /// A new source is made for each build. Cancelling it asks the running job to stop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards _progress, _failure, _done and _finished, which the worker thread writes and _Process
    /// reads.
    /// </summary>
    private readonly object _lock = new();
    private volatile bool _running;
    private GeoProgress _progress;
    private System.Exception? _failure;
    private string? _done;
    private bool _finished;
    /// <summary>
    /// Counts _Process calls. HookTick uses the count to run its hooks on fixed frames.
    /// </summary>
    private int _frames;

    public required GameInstall Install { get; init; }
    /// <summary>
    /// Receives the string that GeoMapJob.Run returns once a build succeeds.
    /// </summary>
    public required System.Action<string> Built { get; init; }
    public required System.Action Cancelled { get; init; }

    public override void _Ready()
    {
        // The scale follows the viewport height, kept between 0.8 and 2.4. At 720 pixels high
        // 0.667 is raised to 0.8, and at 2160 it is 2.0.
        _s = System.Math.Clamp(GetViewportRect().Size.Y / RefHeight, 0.8f, 2.4f);
        float s = _s;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The whole screen belongs to this: a map that is loading must not be driven, and
        // a stray nudge at the owning editor must not land under the overlay.
        MouseFilter = MouseFilterEnum.Stop;
        AddChild(new ColorRect { Color = new Color(0.05f, 0.03f, 0.02f, 0.9f),
                  AnchorRight = 1f, AnchorBottom = 1f, MouseFilter = MouseFilterEnum.Ignore });

        // Measured from the viewport rather than anchored to it: anchors lose to their
        // own size during the early layout passes while the HBox places the children,
        // which collapsed the box and put it on top of the title.
        var panel = new PanelContainer { AnchorRight = 1f, AnchorBottom = 1f };
        // Margins are 2.5% of the width and 3.5% of the height. At 1920x1080 that is 48 pixels at
        // the sides and about 38 at the top and bottom.
        var v = GetViewportRect().Size;
        panel.OffsetLeft = v.X * 0.025f;
        panel.OffsetRight = -v.X * 0.025f;
        panel.OffsetTop = v.Y * 0.035f;
        panel.OffsetBottom = -v.Y * 0.035f;
        panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        AddChild(panel);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(14 * s));
        panel.AddChild(row);

        var mapHolder = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
        };
        row.AddChild(mapHolder);

        // Tiles are cached under the user folder. The path is made absolute because the view uses
        // it as a plain directory.
        string cache = ProjectSettings.GlobalizePath("user://cache/osm-tiles");
        _view = new GeoMapView
        {
            UserAgent = GeoServices.UserAgent(BuildInfo.Version),
            CacheDir = cache,
            AnchorRight = 1f,
            AnchorBottom = 1f,
        };
        mapHolder.AddChild(_view);

        // The zoom buttons sit over the top-left corner of the map. They are children of the
        // clipped holder, not of the side column.
        var zoom = new VBoxContainer { Position = new Vector2(10 * s, 10 * s) };
        zoom.AddThemeConstantOverride("separation", (int)(4 * s));
        zoom.AddChild(EditorStyle.Button("+", () => _view.ZoomBy(1), s, 22));
        zoom.AddChild(EditorStyle.Button("-", () => _view.ZoomBy(-1), s, 22));
        mapHolder.AddChild(zoom);
        // Subscribed before the OnBox call at the end of _Ready, so both the first state and later
        // changes fill the area label.
        _view.BoxChanged += OnBox;

        var side = new VBoxContainer { CustomMinimumSize = new Vector2(400 * s, 0) };
        side.AddThemeConstantOverride("separation", (int)(8 * s));
        row.AddChild(side);

        var title = new Label { Text = "NEW MAP FROM REAL WORLD" };
        EditorStyle.Title(title, 26 * s);
        side.AddChild(title);

        var intro = new Label { Text = "Find a place, then drag the box over the area. The terrain " +
                                       "and roads of OpenStreetMap become a map you can drive.",
                                AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(intro, 14 * s, dim: true);
        side.AddChild(intro);

        // Enter only queues the text. _Process sends it when the rate limiter allows.
        _search = Edit("", 80, "Search a place, then Enter");
        _search.ClearButtonEnabled = true;
        _search.TextSubmitted += Search;
        side.AddChild(_search);

        _results = new ItemList { CustomMinimumSize = new Vector2(0, 100 * s), Visible = false,
                                  FocusMode = FocusModeEnum.None };
        _results.AddThemeFontOverride("font", HudStyle.Bold);
        _results.AddThemeFontSizeOverride("font_size", (int)(14 * s));
        _results.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _results.AddThemeColorOverride("font_selected_color", HudStyle.Ink);
        _results.AddThemeStyleboxOverride("panel",
            EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.9f), 6, s));
        _results.AddThemeStyleboxOverride("selected",
            EditorStyle.Flat(HudStyle.Amber, 4, s));
        _results.AddThemeStyleboxOverride("selected_focus",
            EditorStyle.Flat(HudStyle.Amber, 4, s));
        // A single click and an activation both move the map, so no double click is needed.
        _results.ItemSelected += i => Pick((int)i);
        _results.ItemActivated += i => Pick((int)i);
        side.AddChild(_results);

        _area = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart,
                            CustomMinimumSize = new Vector2(0, 52 * s) };
        EditorStyle.Body(_area, 15 * s);
        side.AddChild(_area);

        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", (int)(6 * s));
        // SMALLER and BIGGER scale by 0.8 and 1.25. Since 0.8 × 1.25 = 1, one press of each
        // returns the box to its size.
        box.AddChild(Add(EditorStyle.Button("BOX HERE", () => _view.BoxAtCenter(6), s, 18)));
        box.AddChild(Add(EditorStyle.Button("SMALLER", () => _view.ScaleBox(0.8), s, 18)));
        box.AddChild(Add(EditorStyle.Button("BIGGER", () => _view.ScaleBox(1.25), s, 18)));
        // DRAW is a toggle. Its pressed state is copied into the view's DrawMode on each press.
        _draw = Add(EditorStyle.Button("DRAW", () => _view.DrawMode = _draw.ButtonPressed, s, 18, toggle: true));
        _draw.TooltipText = "Drag on the map to draw a new box";
        box.AddChild(_draw);
        side.AddChild(box);

        // MaxLength caps the name at 8 characters and the listed name at 15. StartBuild still
        // checks both with MapSaver.
        side.AddChild(Field("Name (8 letters)", _name = Edit("geomap", 8)));
        side.AddChild(Field("Listed name (15)", _listed = Edit("Real World", 15)));
        _name.TextChanged += _ => _nameEdited = true;

        // Each callback turns a button index into the setting. Defaults are then shown with Mark,
        // which sends no signal, so _game is set directly, while _allRoads keeps false to match
        // MAJOR.
        side.AddChild(Choice("Game", new[] { "I76", "NITRO", "BOTH" }, i => _game = (GeoGame)i, out _games));
        side.AddChild(Choice("Roads", new[] { "MAJOR", "ALL" }, i => _allRoads = i == 1, out _roads));
        _game = Install.IsNitro ? GeoGame.Nitro : GeoGame.I76;
        Mark(_games, (int)_game);
        Mark(_roads, 0);

        var hourRow = new HBoxContainer();
        hourRow.AddThemeConstantOverride("separation", (int)(8 * s));
        _hourLabel = new Label { CustomMinimumSize = new Vector2(150 * s, 0) };
        EditorStyle.Body(_hourLabel, 16 * s);
        // Whole hours 0 to 23, starting at 9. StartBuild passes the value as an int.
        _hour = new HSlider { MinValue = 0, MaxValue = 23, Step = 1, Value = 9, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        EditorStyle.Slider(_hour, s);
        _hour.ValueChanged += _ => SyncHour();
        hourRow.AddChild(_hourLabel);
        hourRow.AddChild(_hour);
        // The hour slider joins the form so that SetBusy() locks it while the map is being made.
        _form.Add(_hour);
        side.AddChild(hourRow);
        // Fills the label once, because ValueChanged fires only on later moves.
        SyncHour();

        // This spacer takes the spare height, pushing the status, bar and buttons to the bottom of
        // the column.
        side.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        // A single space keeps the label's line height before any status is shown.
        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Text = " " };
        EditorStyle.Body(_status, 15 * s, dim: true);
        side.AddChild(_status);

        // The range 0 to 1 matches GeoProgress.Fraction, which _Process copies straight into
        // Value.
        _bar = new ProgressBar { MinValue = 0, MaxValue = 1, ShowPercentage = false, Visible = false,
                                 CustomMinimumSize = new Vector2(0, 12 * s) };
        _bar.AddThemeStyleboxOverride("background",
            EditorStyle.Flat(new Color(0.30f, 0.18f, 0.10f, 0.9f), 3, s));
        _bar.AddThemeStyleboxOverride("fill", EditorStyle.Flat(HudStyle.Amber, 3, s));
        side.AddChild(_bar);

        _error = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Text = "" };
        EditorStyle.Body(_error, 15 * s, false, HudStyle.Danger);
        side.AddChild(_error);

        var controls = new Label { Text = "Drag: pan.  Wheel, + / -, bumpers: zoom.  Arrows or left stick: pan.",
                                    AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(controls, 12 * s, dim: true);
        side.AddChild(controls);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", (int)(10 * s));
        // BUILD and CANCEL are not in _form. SetBusy handles them itself so that CANCEL stays
        // usable as STOP.
        _build = EditorStyle.Button("BUILD", () => StartBuild(), s, 22);
        _cancel = EditorStyle.Button("CANCEL", () => OnCancel(), s, 22);
        actions.AddChild(_build);
        actions.AddChild(_cancel);
        side.AddChild(actions);

        // One request object serves every search, with a 15 second timeout.
        _http = new HttpRequest { Timeout = 15 };
        _http.RequestCompleted += OnSearched;
        AddChild(_http);

        // Opens on a fixed starting view. OnBox then fills the area text for the current box, and
        // focus goes to the map so keys pan it at once.
        _view.SetView(31.93, -103.22, 8);
        OnBox();
        _view.GrabFocus();
    }

    /// <summary>
    /// Makes a styled text field and registers it in _form so that builds lock it.
    /// </summary>
    private LineEdit Edit(string text, int max, string placeholder = "")
    {
        float s = _s;
        var e = new LineEdit { Text = text, MaxLength = max, PlaceholderText = placeholder,
                               SizeFlagsHorizontal = SizeFlags.ExpandFill, SelectAllOnFocus = true };
        e.AddThemeFontOverride("font", HudStyle.Bold);
        e.AddThemeFontSizeOverride("font_size", (int)(17 * s));
        e.AddThemeColorOverride("font_color", HudStyle.Parchment);
        e.AddThemeStyleboxOverride("normal",
            EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s,
                             new Color(HudStyle.Edge, 0.3f), 6));
        e.AddThemeStyleboxOverride("focus",
            EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s,
                             HudStyle.Amber, 6));
        _form.Add(e);
        return e;
    }

    /// <summary>
    /// Registers any control in _form and returns it, so it can wrap a constructor call inline.
    /// </summary>
    private T Add<T>(T c) where T : Control { _form.Add(c); return c; }

    private Control Field(string label, LineEdit e)
    {
        float s = _s;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(8 * s));
        var l = new Label { Text = label, CustomMinimumSize = new Vector2(150 * s, 0) };
        EditorStyle.Body(l, 16 * s);
        row.AddChild(l);
        row.AddChild(e);
        return row;
    }

    /// <summary>
    /// Builds a row of toggle buttons in one ButtonGroup, so only one is pressed at a time. Each
    /// lambda captures its own copy k, so each button passes its own index rather than the final
    /// loop value.
    /// </summary>
    private Control Choice(string label, string[] names, System.Action<int> pick, out Button[] buttons)
    {
        float s = _s;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(6 * s));
        var l = new Label { Text = label, CustomMinimumSize = new Vector2(150 * s, 0) };
        EditorStyle.Body(l, 16 * s);
        row.AddChild(l);
        ButtonGroup group = new();
        buttons = new Button[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            int k = i;
            buttons[i] = Add(EditorStyle.Button(names[i], () => pick(k), s, 18, toggle: true));
            buttons[i].ButtonGroup = group;
            row.AddChild(buttons[i]);
        }
        return row;
    }

    /// <summary>
    /// Presses button i and releases the others without firing their callbacks. An index out of
    /// range releases every button.
    /// </summary>
    private static void Mark(Button[] bs, int i)
    {
        for (int k = 0; k < bs.Length; k++)
            bs[k].SetPressedNoSignal(k == i);
    }

    private void SyncHour() => _hourLabel.Text = $"Hour of day {(int)_hour.Value}:00";

    private void OnBox()
    {
        // A null check means no box has been set. Otherwise the message is shown in parchment when
        // the area fits and in the danger colour when it does not.
        AreaCheck? c = _view.Check;
        if (c == null)
        {
            _area.Text = "No area yet. Press BOX HERE, or turn on DRAW and drag over the map.";
            EditorStyle.Body(_area, 15 * _s, dim: true);
            return;
        }
        _area.Text = c.Message;
        EditorStyle.Body(_area, 15 * _s, false, c.Fits ? HudStyle.Parchment : HudStyle.Danger);
    }

    // ======================================================================
    // Finding a place through Nominatim.
    // ======================================================================

    private void Search(string text)
    {
        // Queries shorter than two characters after trimming are dropped, so " a " does nothing.
        text = text.Trim();
        if (text.Length < 2) return;
        _pendingSearch = text;
        _status.Text = "Searching...";
    }

    private void RunSearch(string q)
    {
        // The request goes out with the user agent and a JSON Accept header. If it cannot start,
        // the query has already left _pendingSearch and is not tried again.
        if (_http.Request(GeoServices.SearchUrl(q),
                new[] { "User-Agent: " + GeoServices.UserAgent(BuildInfo.Version), "Accept: application/json" })
            != Error.Ok)
        { _status.Text = "Could not search."; return; }
        _searching = true;
    }

    private void OnSearched(long result, long code, string[] headers, byte[] body)
    {
        // Cleared first, so every outcome below frees _Process to send the next queued query.
        _searching = false;
        // Transport failures, HTTP errors and unreadable bodies each leave the old result list in
        // place and only change the status line. 429 gets its own wording.
        if (result != (long)HttpRequest.Result.Success) { _status.Text = "The place search could not be reached (offline?). You can still pan the map by hand."; return; }
        if (code != 200) { _status.Text = code == 429 ? "The place search asks us to slow down: try again in a minute." : $"The place search answered HTTP {code}."; return; }
        // Only JSON and data format errors are caught here. Any other exception from Parse is not
        // handled in this method.
        try { _places = Nominatim.Parse(Encoding.UTF8.GetString(body)); }
        catch (System.Exception e) when (e is JsonException or InvalidDataException)
        { _status.Text = "The place search gave an answer that could not be read."; return; }

        _results.Clear();
        foreach (Place p in _places) _results.AddItem(p.Name);
        _results.Visible = _places.Count > 0;
        _status.Text = _places.Count == 0 ? "No such place found."
                     : _places.Count == 1 ? "1 place found."
                     : $"{_places.Count} places found: pick one.";

        // The first result is selected and shown at once, so a single match needs no click.
        if (_places.Count > 0) { _results.Select(0); Pick(0); }
    }

    private void Pick(int i)
    {
        if (i < 0 || i >= _places.Count) return;
        Place p = _places[i];
        // A place whose latitude span is under 0.0001 degrees is treated as a point and shown at
        // zoom 14. Wider places are fitted to their bounds.
        if (p.North - p.South < 0.0001) _view.SetView(p.Lat, p.Lon, 14);
        else _view.FitBounds(p.South, p.West, p.North, p.East);
        if (!_nameEdited)
        {
            // The part before the first comma: "Midland, Midland County, Texas, USA" should
            // not become the file name of the whole state.
            string city = p.Name.Split(',')[0].Trim();
            string stem = GeoMapOutput.StemOf(city);
            if (stem.Length > 0) _name.Text = stem;
            // Only printable ASCII from 32 to 126 is kept, and the result is cut to 15 characters.
            // "São Paulo, Brazil" gives the city "São Paulo" and the listed name "So Paulo"; if
            // nothing is left, "Real World" is used.
            string listed = new string(city.Where(c => c >= 32 && c <= 126).ToArray());
            _listed.Text = listed.Length == 0 ? "Real World"
                         : listed.Length > 15 ? listed[..15] : listed;
        }
    }

    // ======================================================================
    // Building. The fetching and the conversion run off the main thread; what comes
    // back here is the progress and, at the end, the made map or the failure.
    // ======================================================================

    private void StartBuild()
    {
        // Only one build runs at a time. The checks below run in order, and the first one that
        // fails writes its message and stops.
        if (_running) return;
        _error.Text = "";
        string name = _name.Text.Trim();
        string listed = _listed.Text.Trim();
        (double s, double w, double n, double e)? box = _view.Box;
        AreaCheck? area = _view.Check;
        // The pattern unwraps the nullable tuple into r. A missing box or a missing check gives
        // the same message.
        if (box is not { } r || area == null) { _error.Text = "Choose an area first: press BOX HERE, or turn on DRAW and drag over the map."; return; }
        if (!area.Fits) { _error.Text = area.Message; return; }
        if (Install.AddonDir == null) { _error.Text = "The install has no addon folder to save a map to."; return; }
        if (!MapSaver.ValidName(name)) { _error.Text = "The name is 1 to 8 letters, digits and underscores."; return; }
        if (!MapSaver.ValidDisplayName(listed)) { _error.Text = $"The listed name is 1 to {15} characters."; return; }
        // A name already used by a mission in the install is refused here, before any download
        // starts.
        if (Install.FindMission(name) != null) { _error.Text = "A map of that name exists. Pick another name."; return; }

        // The name is lowercased before it goes into the request, after the checks above ran on
        // the typed text.
        GeoMapRequest req = new(r.s, r.w, r.n, r.e, name.ToLowerInvariant(), listed, _game,
                                _allRoads, (int)_hour.Value, Install.AddonDir);
        string geoCache = ProjectSettings.GlobalizePath("user://cache/geo");
        // The client has its own 150 second timeout and belongs to this build alone. The worker
        // disposes of it in its finally block.
        System.Net.Http.HttpClient http = new() { Timeout = System.TimeSpan.FromSeconds(150) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(GeoServices.UserAgent(BuildInfo.Version));
        GeoFetch fetch = new(geoCache, http) { OverpassRounds = 3, Log = s => GD.Print("geo: " + s) };
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // The shared results are reset before the task starts, so a finished flag from the last
        // build cannot be read as this one's.
        _running = true; _finished = false; _failure = null; _done = null;
        SetBusy(true);
        _progress = new GeoProgress(GeoStage.Locate, "Starting", 0);

        Task.Run(() =>
        {
            try
            {
                // Progress reports from the job are stored under the lock. The main thread only
                // reads them during its next _Process.
                string made = GeoMapJob.Run(req, fetch, Install, p => { lock (_lock) _progress = p; }, ct);
                lock (_lock) _done = made;
            }
            catch (System.Exception e)
            {
                lock (_lock) _failure = e;
                if (e is not System.OperationCanceledException) GD.Print($"geo map: {e}");
            }
            finally { http.Dispose(); lock (_lock) _finished = true; }
        });
    }

    /// <summary>
    /// Everything but the cancel button is switched off while the map is being made:
    /// rebuilding or searching half-way through a build would use a name and an extent
    /// that nobody can see any more.
    /// </summary>
    private void SetBusy(bool busy)
    {
        // Buttons are disabled, while text fields and the slider become read-only.
        foreach (Control c in _form) switch (c)
        {
            case Button b: b.Disabled = busy; break;
            case LineEdit e: e.Editable = !busy; break;
            case HSlider h: h.Editable = !busy; break;
        }
        _bar.Visible = busy;
        _build.Disabled = busy;
        _cancel.Text = busy ? "STOP" : "CANCEL";
    }

    private void OnCancel()
    {
        // During a build this only signals the token and keeps the dialog open. _Process closes
        // out the build when the worker reports finished.
        if (_running) { _cts?.Cancel(); _status.Text = "Stopping..."; return; }
        Cancelled();
    }

    public override void _Process(double delta)
    {
        _frames++;
        // A query is sent only when none is in flight, the limiter reports no wait and a slot is
        // taken.
        if (_pendingSearch != null && !_searching && _limiter.Wait(System.DateTime.UtcNow) == System.TimeSpan.Zero
            && _limiter.TryAcquire(System.DateTime.UtcNow))
        {
            string q = _pendingSearch; _pendingSearch = null; RunSearch(q);
        }

        if (_running)
        {
            GeoProgress p; bool fin; System.Exception? fail; string? done;
            // All four values are copied in one lock, so the frame sees one consistent state. The
            // labels are updated after the lock is released.
            lock (_lock) { p = _progress; fin = _finished; fail = _failure; done = _done; }
            _status.Text = p.Text;
            _bar.Value = p.Fraction;
            if (fin)
            {
                _running = false;
                SetBusy(false);
                // A made map goes to Built. A failure is explained in the error label, and the
                // button reads RETRY unless the failure was a cancel.
                if (done != null) Built(done);
                else if (fail != null)
                {
                    _status.Text = " ";
                    _error.Text = GeoMapJob.Explain(fail);
                    _build.Text = fail is System.OperationCanceledException ? "BUILD" : "RETRY";
                }
            }
        }

        HookTick();
    }

    /// <summary>
    /// Controller buttons: Start builds, B leaves, A places the box, X and Y make it
    /// bigger and smaller, and the bumpers zoom.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        // Only presses of controller buttons are handled. Unlisted buttons return before
        // SetInputAsHandled, so they pass on to other nodes.
        if (e is not InputEventJoypadButton b || !b.Pressed) return;
        switch (b.ButtonIndex)
        {
            case JoyButton.Start: StartBuild(); break;
            case JoyButton.B: OnCancel(); break;
            case JoyButton.A: _view.BoxAtCenter(6); break;
            case JoyButton.X: _view.ScaleBox(1.25); break;
            case JoyButton.Y: _view.ScaleBox(0.8); break;
            case JoyButton.LeftShoulder: _view.ZoomBy(-1); break;
            case JoyButton.RightShoulder: _view.ZoomBy(1); break;
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Echo presses are skipped, so holding Escape cancels once.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        { GetViewport().SetInputAsHandled(); OnCancel(); }
    }

    /// <summary>
    /// Cancels a running job when the dialog leaves the tree. The worker may still write to this
    /// object's fields afterwards.
    /// </summary>
    public override void _ExitTree() => _cts?.Cancel();

    /// <summary>
    /// Reads a comma-separated list of numbers from an environment variable, parsed with the
    /// invariant culture. "31.9,-103.2,10" with n = 3 gives three values, while "31.9,x,10" or a
    /// list of the wrong length gives null.
    /// </summary>
    private static double[]? Nums(string name, int n)
    {
        string? raw = OS.GetEnvironment(name);
        if (raw is null or { Length: 0 }) return null;
        double[] v = raw.Split(',').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
        return v.Length == n && v.All(double.IsFinite) ? v : null;
    }

    private void Hooks()
    {
        double[]? view = Nums("I76_GEO_VIEW", 3);
        // The third value is the zoom and is truncated to an int.
        if (view != null) _view.SetView(view[0], view[1], (int)view[2]);
        double[]? box = Nums("I76_GEO_BOX", 4);
        if (box != null)
        {
            // The box is set in the given corner order. The fit uses the minimum and maximum of
            // each axis, so either corner may come first.
            _view.SetBox(box[0], box[1], box[2], box[3]);
            _view.FitBounds(System.Math.Min(box[0], box[2]), System.Math.Min(box[1], box[3]),
                            System.Math.Max(box[0], box[2]), System.Math.Max(box[1], box[3]));
        }
        string? hook = OS.GetEnvironment("I76_GEO_SEARCH");
        // The search goes through Search, so it still waits for the rate limiter like a typed
        // query.
        if (hook is { Length: > 0 }) { _search.Text = hook; Search(hook); }
        string? build = OS.GetEnvironment("I76_GEO_BUILD");
        if (build is { Length: > 0 }) { _name.Text = build; _listed.Text = build; }
    }

    private void HookTick()
    {
        // Hooks run once, on frame 3. At frame 400, if I76_GEO_BUILD is set and no build is
        // running, a build starts with the values those hooks filled in.
        if (_frames == 3) Hooks();
        if (_frames == 400 && !_running && OS.GetEnvironment("I76_GEO_BUILD") is { Length: > 0 })
            StartBuild();
    }
}
