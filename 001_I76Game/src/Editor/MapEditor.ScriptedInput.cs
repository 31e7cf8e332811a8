using System;
using System.Globalization;
using Godot;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Mission;
using I76.Game.Shell;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

public partial class MapEditor
{
    // --- scripted input and the state dump -----------------------------------------------------
    // Environment-driven, checked once per frame before input: lets a build be exercised and read
    // without a mouse.

    /// <summary>I76_EDITOR_SCRIPT: "frame:command:args;frame:command;..." - frame numbers count from
    /// 1 at the first _Process.</summary>
    private void HookStart()
    {
        string spec = OS.GetEnvironment("I76_EDITOR_SCRIPT");
        if (string.IsNullOrEmpty(spec)) return;
        foreach (string part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] t = part.Split(':', 3);
            if (t.Length >= 2 && int.TryParse(t[0], out int f)) _script.Add((f, t[1..]));
        }
    }

    /// <summary>newmap,name,description,tiles,metres - the scripted form's Enter, through the same
    /// creation the form's button runs. Exceptions are the harness's.</summary>
    private void OpenNewMapScripted(string[] a)
    {
        if (EditorSession.Mission.Equals(a[0], StringComparison.OrdinalIgnoreCase)) return;
        NewMap.CreateFlat(Install.AddonDir, a[0], a[1], int.Parse(a[2]),
                          double.Parse(a[3], CultureInfo.InvariantCulture), Install.IsNitro);
        OpenMap(a[0].ToLowerInvariant());
    }

    /// <summary>mapstyle,ground,D,sky,F,... - exactly the tab's pickers.</summary>
    private void MapStyleScripted(string[] a)
    {
        // Keys and values are read in pairs; a trailing key without a value is ignored. Any
        // unknown key throws.
        var look = Doc.Look ?? throw new InvalidOperationException("no WRLD look");
        bool hasPalette = false;
        for (int i = 0; i + 1 < a.Length; i += 2)
        {
            string v = a[i + 1];
            hasPalette |= a[i].Equals("palette", StringComparison.OrdinalIgnoreCase);
            look = a[i].ToLowerInvariant() switch
            {
                "ground" => look with { Ground = v.Contains('.') ? v : v + ".map" },
                "sky" => look with { Sky = v.Contains('.') ? v : v + ".map" },
                "horizon" => look with { Horizon = v == "none" ? "" : v.Contains('.') ? v : v + ".hzd" },
                "palette" => look with { Palette = v.Contains('.') ? v : v + ".act" },
                "hour" => look with { Hour = int.Parse(v) },
                var k => throw new ArgumentException($"mapstyle: ground, sky, horizon, palette or hour, not '{k}'"),
            };
        }
        // Without an explicit palette the stock one suited to the look is picked.
        if (!hasPalette) look = MapLookPanel.CatalogFor(Builder.Vfs).Suited(look);
        ApplyLook(look, "map style");
    }

    private void SaveAsScripted(string[] a) => DoSave(a[0], a[1]);

    private void HookFrame()
    {
        // Iterates over a copy because commands such as newmap or exit can reload the editor while
        // the loop runs.
        foreach (var s in _script.ToArray())
        {
            if (s.Frame != _frame) continue;
            var args = s.A.Length > 1 ? s.A[1].Split(',') : Array.Empty<string>();
            float F(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (s.A[0])
            {
                case "cursor":
                    _hookCursor = true;
                    // Ground height is taken at the given x, z, so the cursor always sits on the
                    // terrain.
                    _hit = new Vector3(F(0), (float)GroundH(F(0), F(1)), F(1));
                    break;
                case "stroke":
                    // kind,x,z,radius,strength,seconds[,falloff[,height[,vx,vz]]]: falloff and height
                    // default from the current state (so a level stroke needs its height), and a
                    // mouse drag is what vx,vz makes of it: the cursor moves at that speed for the
                    // stroke's frames.
                    Enum.TryParse<BrushKind>(args[0], true, out var scriptKind);
                    Brush.Kind = scriptKind;
                    Brush.Radius = F(3); Brush.Strength = F(4);
                    if (args.Length > 6 && Enum.TryParse<Falloff>(args[6], true, out var scriptFall))
                        Brush.Falloff = scriptFall;
                    if (args.Length > 7) Brush.TargetHeight = F(7);
                    _hookCursor = true;
                    _hit = new Vector3(F(1), (float)GroundH(F(1), F(2)), F(2));
                    // Duration is counted in 30-frame seconds, with at least one frame. For
                    // example, 0.5 s gives 15 frames.
                    _scriptStrokeFrames = Math.Max(1, (int)Math.Round(F(5) * 30));
                    _scriptStrokeEnd = _frame + _scriptStrokeFrames;
                    _scriptPos = (F(1), F(2));
                    _scriptVel = args.Length > 9 ? (F(8), F(9)) : (0f, 0f);
                    BeginStroke();
                    SyncUi();
                    break;
                case "cam":                         // x,z,yaw_deg,pitch_deg,distance
                    var camCentre = new Vector3(F(0), (float)GroundH(F(0), F(1)), F(1));
                    Cam.Set(camCentre, Mathf.DegToRad(F(2)), Mathf.DegToRad(F(3)), F(4));
                    Rebase(camCentre);
                    break;
                case "height":                      // x,z - prints the ground there
                    GD.Print($"editor height at {F(0):0}, {F(1):0}: {GroundH(F(0), F(1)):0.00} "
                             + $"(modified {Doc.Modified}, revision {Doc.Revision}, undo {Undo.CanUndo})");
                    break;
                case "undo":
                    DoUndo();
                    break;
                case "redo":
                    DoRedo();
                    break;
                case "exit":                        // the menu's Exit, for the front-end flow test
                    Exit();
                    break;
                case "saveform":                    // the form's own path, including its collision check
                    SaveAs();
                    break;
                case "newform":                     // the menu's entries, through their own checks
                    NewFlatMap();
                    break;
                case "geoform":
                    NewGeoMap();
                    break;
                case "newmap":                      // name,description,tiles,metres - the button's work
                    OpenNewMapScripted(args);
                    break;
                case "saveas":                      // name,listedname - the button's work
                    SaveAsScripted(args);
                    break;
                case "brush":                       // kind,radius,strength,falloff[,target]
                    if (Enum.TryParse<BrushKind>(args[0], true, out var k)) Brush.Kind = k;
                    Brush.Radius = F(1);
                    Brush.Strength = F(2);
                    if (Enum.TryParse<Falloff>(args[3], true, out var f)) Brush.Falloff = f;
                    if (args.Length > 4) Brush.TargetHeight = F(4);
                    SyncUi();
                    break;
                case "surface":                     // id[,overlay] - the Surface brush kind
                    // The id is clamped to the eight surface types, 0–7.
                    Brush.SurfaceId = Math.Clamp((int)F(0), 0, 7);
                    if (args.Length > 1) _overlayOn = F(1) != 0;
                    SyncUi();
                    break;
                case "tool":
                    if (Enum.TryParse<BrushKind>(args[0], true, out var kind)) SetTool(kind);
                    break;
                case "look":
                    ToggleLook();
                    break;
                case "music":
                    ToggleMusic();
                    break;
                case "key":                          // a key press, routed through input
                    if (!Enum.TryParse<Key>(args[0], true, out var key)) break;
                    // The key goes through Input, so it reaches _UnhandledInput like a real key
                    // press. Only a press is sent; no release follows.
                    Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                    break;
                case "playtest":                    // fromBar: where the map-bar button stands
                    Playtest(args.Length > 0 && args[0] == "bar");
                    break;
                case "help":
                    ToggleHelp();
                    break;
                case "style":                       // tab: the Style panel, on this tab
                    OpenStyle(args.Length > 0 && int.TryParse(args[0], out int tabHint) ? tabHint : 0);
                    break;
                case "mapstyle":                    // ground,wrld,sky,... - the tab's pickers
                    MapStyleScripted(args);
                    break;
                case "menu":
                    ToggleMenu();
                    break;
                case "pick":
                    OpenPicker();
                    break;
                case "save":
                    Save();
                    break;
                case "road":                       // the road tool's scripted gestures
                    RoadsTool.Script(s.A.Length > 1 ? s.A[1] : "");
                    break;
                case "path":
                    PathsTool.Script(s.A.Length > 1 ? s.A[1] : "");
                    break;
                default:
                    // place, select, drag, offset, addpoint, delpoint, pickpt, bulldoze - the
                    // object editor's scripted gestures, each a click or a drag at the cursor.
                    Objects.Script(s.A[0], args);
                    break;
            }
        }

        // A moving stroke advances by velocity / 30 each frame. For example, vx = 60 moves the
        // cursor 2 m per frame.
        if (_scriptStrokeEnd >= 0 && _scriptVel != (0f, 0f))
        {
            _scriptPos = (_scriptPos.X + _scriptVel.X / 30f, _scriptPos.Z + _scriptVel.Z / 30f);
            _hit = new Vector3(_scriptPos.X, (float)GroundH(_scriptPos.X, _scriptPos.Z), _scriptPos.Z);
        }
        // The stroke ends once its frame budget is spent, and -1 marks that no scripted stroke is
        // active.
        if (_scriptStrokeEnd >= 0 && _frame >= _scriptStrokeEnd)
        {
            EndStroke();
            _scriptStrokeEnd = -1;
        }
    }
}
