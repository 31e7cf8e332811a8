using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Net;
using I76.Game.World;
using I76.Editor;

namespace I76.Game.Editor;

// The map-style panel: the ground, the sky, the horizon and the time, each
// picked from the installation's own catalogue and shown from its own art.
// A tab per thing; a pick is held until APPLY, REVERT goes back to the map's
// own look.
public partial class MapLookPanel : PanelContainer
{
    public required TerrainDocument Doc { get; init; }
    public required MissionBuilder Builder { get; init; }
    public required float S { get; init; }
    public required Action<MapLook, string> Apply { get; init; }
    public required Action<int> TabChanged { get; init; }
    public int Tab { get; init; }

    private readonly Dictionary<Part, Button> _tabs = new();
    private static readonly string[] TabNames = ["GROUND", "SKY", "HORIZON", "TIME"];

    // The WRLD's times of day: a value, no picture.
    public static readonly (int Hour, string Name)[] Hours =
    {
        (0, "00:00  night, bright moon"),
        (3, "03:00  night, dim moon"),
        (6, "06:00  sunrise, low sun"),
        (9, "09:00  morning"),
        (12, "12:00  noon, sun overhead"),
        (15, "15:00  afternoon"),
        (18, "18:00  evening"),
        (21, "21:00  sunset, low sun"),
    };

    // The rows currently listed, by index: a LookChoice, the <none> row
    // (null), or a time row (null).
    private List<LookChoice?> _shown = new();
    private MapLook _pending;
    private Part _part;
    private ItemList _list = null!;
    private Label _info = null!;
    private Label _note = null!;
    private Button _apply = null!;
    private Button _revert = null!;
    private readonly Queue<(int Index, string Key, Func<Texture2D?> Make)> _jobs = new();
    private static readonly Dictionary<string, Texture2D?> Thumbs = new();
    private static MapLookCatalog? _catalog;
    private static string? _catalogFor;

    private AssetVfs Vfs => Builder.Vfs;

    public override void _Ready()
    {
        float s = S;
        // The panel needs the map's WRLD look both as the start of the pending look and as the
        // REVERT target.
        _pending = Doc.Look ?? throw new InvalidOperationException("the map has no WRLD look");
        // An out-of-range Tab is clamped to a real tab rather than rejected.
        _part = (Part)Math.Clamp(Tab, 0, TabNames.Length - 1);

        Name = "MapStyle";
        OffsetLeft = 232 * s;
        OffsetTop = 70 * s;
        AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));

        var col = new VBoxContainer { CustomMinimumSize = new Vector2(500 * s, 0) };
        col.AddThemeConstantOverride("separation", (int)(6 * s));
        AddChild(col);

        var title = new Label { Text = "MAP STYLE" };
        EditorStyle.Title(title, 18 * s);
        col.AddChild(title);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", (int)(5 * s));
        var group = new ButtonGroup();
        foreach (Part part in Enum.GetValues<Part>())
        {
            var b = EditorStyle.Button(TabNames[(int)part], () => Show(part), s, 18, toggle: true);
            b.ButtonGroup = group;
            b.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            tabs.AddChild(b);
            _tabs[part] = b;
        }
        col.AddChild(tabs);

        _info = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 40 * s) };
        EditorStyle.Body(_info, 15 * s);
        col.AddChild(_info);

        _list = new ItemList
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 400 * s),
            SameColumnWidth = true,
            MaxTextLines = 2,
            AllowReselect = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _list.AddThemeFontOverride("font", HudStyle.Bold);
        _list.AddThemeFontSizeOverride("font_size", (int)(14 * s));
        _list.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _list.AddThemeColorOverride("font_selected_color", HudStyle.Ink);
        _list.AddThemeColorOverride("font_hovered_color", HudStyle.Amber);
        _list.AddThemeStyleboxOverride("panel", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.6f), 5, s, margin: 4));
        _list.AddThemeStyleboxOverride("selected", EditorStyle.Flat(HudStyle.Amber, 5, s));
        _list.AddThemeStyleboxOverride("selected_focus", EditorStyle.Flat(HudStyle.Amber, 5, s));
        _list.AddThemeStyleboxOverride("hovered", EditorStyle.Flat(new Color(0.34f, 0.18f, 0.09f, 0.9f), 5, s));
        _list.AddThemeConstantOverride("icon_margin", (int)(4 * s));
        // Both events lead to Pick, and AllowReselect lets a click on the marked row run again.
        // That re-run does nothing harmful, as Pick only sets values.
        _list.ItemClicked += (i, _, _) => Pick((int)i);
        _list.ItemSelected += i => Pick((int)i);
        col.AddChild(_list);

        _note = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_note, 13 * s);
        col.AddChild(_note);

        var foot = new HBoxContainer();
        foot.AddThemeConstantOverride("separation", (int)(8 * s));
        _apply = EditorStyle.Button("APPLY", () => Apply(_pending, Summary()), s, 20);
        // REVERT sets the pending look back to the map's own look and changes nothing in the map
        // itself.
        _revert = EditorStyle.Button("REVERT", () => { _pending = Doc.Look!; Refresh(); }, s, 20);
        foot.AddChild(_apply);
        foot.AddChild(_revert);
        col.AddChild(foot);

        Show(_part);
        MouseFilter = MouseFilterEnum.Stop;
    }

    private MapLookCatalog Catalog => CatalogFor(Vfs);

    // The catalogue of grounds, skies and horizons, scanned once per
    // installation root and shared.
    public static MapLookCatalog CatalogFor(AssetVfs vfs)
    {
        // The cached catalogue is reused only for the same install root. A different root scans
        // again and replaces it for every panel.
        if (_catalog is not null && _catalogFor == vfs.Install.Root)
            return _catalog;
        _catalog = MapLookCatalog.Scan(vfs);
        _catalogFor = vfs.Install.Root;
        return _catalog;
    }

    // Guarantees: the names of the parts the pending look changes against the
    // map's own look.
    private string Summary()
    {
        MapLook from = Doc.Look!, to = _pending;
        var parts = new List<string>();
        if (!to.Ground.Equals(from.Ground, StringComparison.OrdinalIgnoreCase)) parts.Add("ground");
        if (!to.Sky.Equals(from.Sky, StringComparison.OrdinalIgnoreCase)) parts.Add("sky");
        if (!to.Horizon.Equals(from.Horizon, StringComparison.OrdinalIgnoreCase)) parts.Add("horizon");
        if (to.Hour != from.Hour) parts.Add("time of day");
        return "map style: " + string.Join(", ", parts);
    }

    // Expects: p a real Part. Guarantees: its tab pressed, its rows listed
    // with their thumbnails queued, its info and note lines set and the
    // current pick marked.
    private void Show(Part p)
    {
        _part = p;
        foreach (var (part, b) in _tabs)
            b.SetPressedNoSignal(part == p);
        TabChanged((int)p);
        // Queued jobs hold row indices into the list being cleared, so they are dropped before the
        // new rows go in.
        _jobs.Clear();
        float s = S;
        MapLookCatalog c = Catalog;
        _list.Clear();
        _shown = new List<LookChoice?>();

        switch (p)
        {
            case Part.Ground:
                Fill(c.Grounds, new Vector2I((int)(88 * s), (int)(88 * s)), 112, ch => GroundPic(ch, PaletteOf(ch)));
                break;
            case Part.Sky:
                Fill(c.Skies, new Vector2I((int)(120 * s), (int)(72 * s)), 142, ch => SkyPic(ch, PaletteOf(ch)));
                break;
            case Part.Horizon:
                // None first (the sky alone), then the .hzd rows, each a
                // strip of its mountain panels
                _shown.Add(null);
                Fill(c.Horizons, new Vector2I((int)(380 * s), (int)(50 * s)), 0, ch => HorizonPic(ch, PaletteOf(ch)), none: true);
                break;
            case Part.Time:
                FillTime();
                break;
        }
        // The tab's own line
        _info.Text = p switch
        {
            Part.Ground => "The ground family the terrain is drawn with (the WRLD's ground field; the engine takes its largest member and the nearer ones' mips).",
            Part.Sky => "The cloud texture on the sky dome. The modern look's sky colours, fog and the haze of the distant ground are taken from it.",
            Part.Horizon => "The 16 mountain panels round the horizon (an .hzd list). The modern look builds its 3D distant terrain from their skyline.",
            _ => "The time of day: which sun or moon, at what angle and strength. Night also gives the cars headlights.",
        };
        _note.Text = p == Part.Horizon && !Doc.HorizonEditable
            ? "This level is an old WREV 8 file: it has no horizon field."
            : "Click to choose, APPLY to put it in the map (one undo step; the map is rebuilt, a few seconds, every edit kept).";
        Refresh();
    }

    private static string Short(string name) => Path.GetFileNameWithoutExtension(name);

    // Expects: choices the tab's rows, icon/column their own way of listing, a
    //   thumbnail factory. Guarantees: the <none> row first when asked, then
    //   one row per choice (short name + tooltip); a cached thumbnail is shown
    //   at once, an unbuilt one is queued.
    private void Fill(IReadOnlyList<LookChoice> choices, Vector2I icon, int column, Func<LookChoice, Func<Texture2D?>> make,
        bool none = false)
    {
        _list.IconMode = ItemList.IconModeEnum.Top;
        _list.FixedIconSize = icon;
        // A column of 0 means one row per line at its natural width, which horizon strips use;
        // otherwise the width is scaled by S, e.g. 112 at S=1.5 gives 168.
        _list.FixedColumnWidth = column == 0 ? 0 : (int)(column * S);
        _list.MaxColumns = column == 0 ? 1 : 0;
        if (none)
        {
            int none0 = _list.AddItem("none", Placeholder(icon));
            _list.SetItemTooltip(none0, "no horizon panels: the sky alone");
        }
        foreach (LookChoice c in choices)
        {
            _shown.Add(c);
            int i = _list.AddItem(Short(c.Name), Placeholder(icon));
            _list.SetItemTooltip(i, c.Tip);
            // The key carries the tab and the palette as well as the name, so one texture shown in
            // two palettes, or under two tabs, gets a thumbnail for each.
            string key = _part + ":" + c.Name + ":" + PaletteOf(c);
            // A key stored with null is a thumbnail that failed to build. It keeps the placeholder
            // and is not queued again.
            if (Thumbs.TryGetValue(key, out Texture2D? tex))
            {
                if (tex is not null) _list.SetItemIcon(i, tex);
            }
            else if (!Thumbs.ContainsKey(key))
                _jobs.Enqueue((i, key, make(c)));
        }
    }

    private void FillTime()
    {
        _list.IconMode = ItemList.IconModeEnum.Left;
        // A 1×1 icon size keeps the text-only time rows from reserving icon space left over from
        // the previous tab.
        _list.FixedIconSize = new Vector2I(1, 1);
        _list.FixedColumnWidth = 0;
        _list.MaxColumns = 1;
        foreach ((int hour, string name) in Hours)
        {
            _shown.Add(null);
            int i = _list.AddItem(name);
            _list.SetItemTooltip(i, $"WRLD hour {hour}");
        }
    }

    // A flat colour, the row's draw size (all that is ever seen)
    private static Texture2D Placeholder(Vector2I size)
    {
        // Sizes are clamped to at least 1 because a small S can round the icon size down to 0.
        var img = Image.CreateEmpty(Math.Max(1, size.X), Math.Max(1, size.Y), false, Image.Format.Rgba8);
        img.Fill(new Color(0.14f, 0.09f, 0.06f, 1));
        return ImageTexture.CreateFromImage(img);
    }

    // The row showing the pending look's value, -1 when none does
    private int IndexOfPending()
    {
        string want = _part switch
        {
            Part.Ground => _pending.Ground,
            Part.Sky => _pending.Sky,
            Part.Horizon => _pending.Horizon,
            _ => "",
        };
        if (_part == Part.Time)
        {
            // the first hour lit the same way as the pending hour
            for (int k = 0; k < Hours.Length; k++)
            {
                if (Lighting.ForHour(Hours[k].Hour).Index == Lighting.ForHour(_pending.Hour).Index)
                    return k;
            }
            return -1;
        }
        // An empty horizon is shown by row 0, which Show always adds first on this tab.
        if (_part == Part.Horizon && want.Length == 0) return 0; // the <none> row
        for (int i = 0; i < _shown.Count; i++)
        {
            LookChoice? choice = _shown[i];
            if (choice is null) continue;
            // The name and each of its Same aliases count as a match, case ignored, so a map
            // naming a choice by another spelling still marks its row.
            bool same = choice.Name.Equals(want, StringComparison.OrdinalIgnoreCase) ||
                (choice.Same?.Contains(want, StringComparer.OrdinalIgnoreCase) ?? false);
            if (same) return i;
        }
        return -1;
    }

    // Expects: a shown row of the tab. Guarantees: the pending look takes the
    //   value that row names (the <none> row is an empty horizon, a time row
    //   an hour), suited by the catalogue unless it is a time; the marks and
    //   footer updated.
    private void Pick(int i)
    {
        if (i < 0 || i >= _list.ItemCount) return;
        MapLook look = _pending;
        switch (_part)
        {
            case Part.Ground:
                LookChoice? g = _shown[i];
                if (g is not null) look = look with { Ground = g.Name };
                break;
            case Part.Sky:
                LookChoice? s = _shown[i];
                if (s is not null) look = look with { Sky = s.Name };
                break;
            case Part.Horizon:
                if (!Doc.HorizonEditable) break;
                look = look with { Horizon = _shown[i]?.Name ?? "" };
                break;
            case Part.Time:
                // An hour lit the same way as the pending one is left as it stands, so clicking
                // the first row of its lighting does not swap the map's exact hour for the listed
                // one.
                if (Lighting.ForHour(Hours[i].Hour).Index != Lighting.ForHour(look.Hour).Index)
                    look = look with { Hour = Hours[i].Hour };
                break;
        }
        // A ground, sky or horizon pick goes through Suited, which can change the look's other
        // fields to match; a time pick is kept exactly as set.
        _pending = _part == Part.Time ? look : Catalog.Suited(look);
        Refresh();
    }

    // Guarantees: the marked row and the footer show the pending look
    //   (ItemSelected does not fire for a programmed select).
    private void Refresh()
    {
        if (!GodotObject.IsInstanceValid(_list)) return;
        int marked = IndexOfPending();
        _list.DeselectAll();
        if (marked >= 0 && marked < _list.ItemCount)
        {
            _list.Select(marked);
            _list.EnsureCurrentIsVisible();
        }
        // Doc.Look is compared by value, so picking a choice back to the map's own value turns
        // APPLY and REVERT off again.
        bool changed = !_pending.Equals(Doc.Look);
        _apply.Disabled = !changed;
        _revert.Disabled = !changed;
        _apply.Text = changed ? "APPLY" : "APPLIED";
    }

    // Guarantees: the queued thumbnails get built, two a frame, so the panel
    //   opens at once and the pictures fill in behind it.
    public override void _Process(double delta)
    {
        // Two builds a frame keeps each frame short. A tab of n choices fills in over about n/2
        // frames.
        for (int n = 0; n < 2 && _jobs.Count > 0; n++)
        {
            (int i, string key, var make) = _jobs.Dequeue();
            Texture2D? tex = null;
            try { tex = make(); }
            // Always: a half-installed game is not an error.
            catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or KeyNotFoundException)
            { GD.Print("map style: " + key + ": " + e.Message); }
            // The result is stored even when it is null, so a missing or broken texture is tried
            // only once in all panels, because the cache is static.
            Thumbs[key] = tex;
            // Only the job's own row index is checked against the list. The list is rebuilt only
            // by Show, and Show clears the queue first.
            if (tex is not null && i < _list.ItemCount) _list.SetItemIcon(i, tex);
        }
    }

    // A 768-byte palette file by its name, null when it is missing or not one
    private Palette? PaletteFor(string name)
    {
        byte[]? data = Vfs.TryRead(name);
        // Only a file of exactly 768 bytes is taken as a palette, 256 colours of three bytes each.
        // Anything else gives null, and the texture is then converted without a palette.
        if (data is null || data.Length != 768)
            return null;
        return new Palette(data);
    }

    // The palette a choice is shown with: its own first palette, else the
    // pending look's palette
    private string PaletteOf(LookChoice c) =>
        c.Palettes is { Count: > 0 } pals ? pals[0] : _pending.Palette;

    // A texture by its stem, as RGBA in the given palette; null when the
    // installation has none.
    private Image? Load(string stem, string palette)
    {
        TextureResolver res = Builder.Resolver;
        string? leaf = res.FindByStem(stem);
        if (leaf is null)
            return null;
        IndexedTexture? tex = res.Load(leaf);
        if (tex is null)
            return null;
        byte[] rgba = TextureReader.ToRgba(tex, PaletteFor(palette), true);
        return Image.CreateFromData(tex.Width, tex.Height, false, Image.Format.Rgba8, rgba);
    }

    private Func<Texture2D?> GroundPic(LookChoice c, string pal) => () =>
        Scaled(Load(c.Name, pal), 88, 88);

    private Func<Texture2D?> SkyPic(LookChoice c, string pal) => () =>
        Scaled(Load(c.Name, pal), 120, 72);

    private Func<Texture2D?> HorizonPic(LookChoice c, string pal) => () =>
    {
        var strip = Image.CreateEmpty(380, 50, false, Image.Format.Rgba8);
        // Sky blue shows wherever no panel covers the strip, and fills the whole strip when no
        // panel loads.
        strip.Fill(new Color(0.55f, 0.72f, 0.9f, 1));
        for (int i = 0; i < c.Panels.Length; i++)
        {
            Image? panel = Load(c.Panels[i], pal);
            if (panel is null) continue;
            panel.FlipY(); // the mountains stand on the horizon
            // Each panel is one share of the 380-pixel width plus one pixel, e.g. 16 panels give
            // 24 pixels each at steps of 23 or 24, so rounding leaves no gaps between them.
            panel.Resize(380 / c.Panels.Length + 1, 50, Image.Interpolation.Bilinear);
            strip.BlendRect(panel, new Rect2I(0, 0, panel.GetWidth(), panel.GetHeight()),
                new Vector2I(i * 380 / c.Panels.Length, 0));
        }
        return ImageTexture.CreateFromImage(strip);
    };

    private static Texture2D? Scaled(Image? img, int w, int h)
    {
        if (img is null) return null;
        // Resize needs an uncompressed image, so a compressed one is unpacked first.
        if (img.IsCompressed()) img.Decompress();
        img.Resize(w, h, Image.Interpolation.Bilinear);
        return ImageTexture.CreateFromImage(img);
    }

    private enum Part { Ground, Sky, Horizon, Time }
}
