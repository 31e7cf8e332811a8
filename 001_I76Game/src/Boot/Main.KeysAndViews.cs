using I76.Game;
using I76.Game.Camera;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using I76.Formats.Assembly;
using I76.Formats.Input;
using I76.Formats.Installers;
using I76.Sim;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using I76.Server;
using I76.Game.Net;
using I76.Sim.Views;
using Godot;
using System;
using System.Linq;
using Environment = System.Environment;

namespace I76.Game.Boot;

/// <summary>Boot: extract / choose the game, build the mission from it, fly.</summary>
public partial class Main : Node3D, IDevHost
{
    /// <summary>A movie plays here: nothing but skip, menu, the quit code and pause answers.</summary>
    private bool BriefingUp => _net == null && !_inMenu && GetNodeOrNull("Movie") != null;

    /// <summary>
    /// Every mission key is dropped while a menu, loading screen, picture, installer, Reconfigure
    /// screen or briefing movie is up; the checks below assume none of these owns the input.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // the briefing is a movie, not an interactive scene: the mission keys mean nothing yet
        if (_inMenu || _menu != null || _loading || _picture != null || _installerOnly || InstallerScreen.Busy
            || _reconfig != null || BriefingUp)
            return;
        // the keys of the 0x300 page feed the cheat typer
        if (_sim != null && e is InputEventKey cev && cev.Pressed
            && GameKeys.CodeOf(cev) is int cheatKey && (cheatKey & 0xFF00) == 0x300)
            TypedCheat(_typer.Push(cheatKey));
        // debug keys the recompilation wants everywhere
        if (e is InputEventKey dk && DebugKey(dk)) return;
        // A network game that has settled: Enter on the host lets it go on.
        if (e is InputEventKey nk && nk.Pressed && !nk.Echo && (nk.Keycode == Key.Enter || nk.Keycode == Key.KpEnter)
            && _net?.Server is { } nsrv && _netOverAt != null && !_ended)
        { nsrv.SkipPause(); GetViewport().SetInputAsHandled(); return; }
        // Enter on a dead player only opens Reconfigure when the HUD allows a comeback and the
        // game has not ended; otherwise the key falls through to the command mapping below.
        if (e is InputEventKey nr && nr.Pressed && !nr.Echo
            && (nr.Keycode == Key.Enter || nr.Keycode == Key.KpEnter) && _net != null && PlayerDead)
        {
            // A dead player who may come back opens Reconfigure.
            if (_netHud?.CanComeBack == true && !_ended) { OpenReconfigure(); GetViewport().SetInputAsHandled(); return; }
        }
        // The same on a standard pad: Y opens Reconfigure, A brings the player back.
        if (e is InputEventJoypadButton jrx && jrx.Pressed
            && jrx.ButtonIndex is JoyButton.A or JoyButton.Y
            && GodotPads.IsStandard(e.Device) && _net != null && PlayerDead)
        {
            // Y and A are consumed only when a comeback is possible, so on a decided game they
            // still reach the command mapping.
            if (_netHud?.CanComeBack == true && !_ended)
            {
                if (jrx.ButtonIndex == JoyButton.Y) OpenReconfigure();
                else _sim?.RaiseDead();
                GetViewport().SetInputAsHandled(); return;
            }
        }
        // what does this key/button mean in the original?
        GameKey code = e switch { InputEventKey k => GameKeys.CommandOf(k), InputEventJoypadButton j => GameKeys.CommandOf(j), _ => 0 };
        // With no mission running only the quit keys mean anything, so the camera and view code
        // below may assume _sim is set.
        if (_sim == null)
        {
            if (_editor != null) return;          // the editor reads its own keys
            if (code == GameKey.Escape || (e is InputEventKey ek && ek.Pressed && !ek.Echo && ek.Keycode == Key.F10))
                GetTree().Quit();                 // Esc or F10 quits while no mission runs
            return;
        }

        // Read once here so the map, notepad and binocular checks further down all see the same
        // answer.
        bool held = CameraHeld;  // the menus and cutscenes own the keyboard
        switch (code)
        {
            case GameKey.Escape:
                // Inside a skippable cutscene Esc only latches the skip.
                if (SkipPolled && SkipsCutscenes) { _sim.SkipLatch = true; return; }
                OpenMenu();
                return;
            case GameKey.Pause:
                // In a single-player mission this is a pause toggle, but not after the mission ended.
                if (_net == null && !_ended) { TogglePause(); return; }
                // In a network game, or once the mission has ended, Pause goes on to the view and
                // HUD handling below.
                break;
            case GameKey.NetAbort:
                if (!_ended)
                {
                    // A single-player abort goes through the same outcome as choosing Abort in the
                    // menu.
                    if (_net == null) { MenuClosed(MenuOutcome.Abort); return; }
                    BackFromNetwork(NetRows(), null);
                    return;
                }
                break;
            case GameKey.Screenshot:
                SaveScreen();
                return;
            case GameKey.CameraShot:
                return;
            case GameKey.ExtInstruments:
                // toggles the external instruments and speedometer
                ToggleExtInstruments();
                return;
            case GameKey.ToggleCourierCut:
                return;
            case GameKey.ReplayHint:
                // a dead player in an undecided network game comes back
                if (_net != null && PlayerDead && !_ended && _netHud?.Decided != true)
                {
                    _sim.RaiseDead();
                    return;
                }
                break;
        }
        // A dead player, or a network game already decided, changes no view.
        if (code != 0 && !PlayerDead && _netHud?.Decided != true)
        {
            int viewCmd = GameKeys.ViewOf(code);
            if (viewCmd > 0) { SelectView(viewCmd); return; }
            switch (code)
            {
                case GameKey.NextRearMirror:
                    _pit?.CycleMirror();
                    return;
                case GameKey.SelfDestruct:
                    _sim.SelfDestruct();
                    return;
                case GameKey.ResetUpright:
                    // only a keyboard press, not its repeats
                    if (e is InputEventKey rk && !rk.Echo) _sim.ResetUpright();
                    return;
                // Only a host's HUD takes missile and weapon keys here; on a client these cases do
                // not match and the keys fall through.
                case GameKey.FireMissile or GameKey.NextMissile or GameKey.PrevMissile when _netHud?.Server != null:
                    _netHud?.HostKey(code, 0);
                    return;
                case >= GameKey.Primary and <= GameKey.Septenary when _netHud?.Server != null:
                    // A host's weapon keys arm their slot through NetHud.
                    _netHud?.HostKey(code, code - GameKey.Primary + 1);
                    return;
            }
        }

        // CTRL+8/CTRL+9 go to a network host's HUD
        if (e is InputEventKey ck && ck.Pressed && !ck.Echo && ck.CtrlPressed
            && !ck.AltPressed && !ck.ShiftPressed && (ck.Keycode == Key.Key8 || ck.Keycode == Key.Key9)
            && _netHud is { Server: { } } nh && !PlayerDead && !nh.Decided)
        { nh.HostKey(0, ck.Keycode == Key.Key8 ? 8 : 9); return; }

        // The map and the notepad: single player or a cooperative network game only.
        bool single = !held && !_ended && (_net == null || NetCoop);
        if (single && Controls.Pressed(e, "SHOW_MAP"))
        { OpenPicture(MissionPicture.Kind.Map); return; }
        if (single && Controls.Pressed(e, "SHOW_NOTEPAD"))
        { OpenPicture(MissionPicture.Kind.Notepad); return; }
        if (!held && Controls.Pressed(e, "TOGGLE_BINOCULARS") && !PlayerDead)
        { SelectView(13); return; }  // binoculars
        if (!held && Controls.Pressed(e, "toggle_cmbt_view") && _car != null && _chase != null)
        {
            // Toggling back returns to the last external preset, not to the chase camera.
            if (_cockpitFlag) SelectView(_lastPreset);   // the view the toggle hid
            else SelectView(14);
        }
    }

    private void TogglePause()
    {
        // This pause covers single player only; network games never reach this method.
        _gamePaused = !_gamePaused;
        // The whole tree freezes, and the music pauses with it.
        GetTree().Paused = _gamePaused;
        if (GetNodeOrNull<AudioStreamPlayer>("Music") is { } m) m.StreamPaused = _gamePaused;
    }

    /// <summary>Saves the screen to the next free SCRnnnn.png slot.</summary>
    private void SaveScreen()
    {
        Godot.DirAccess.MakeDirRecursiveAbsolute("user://screenshots");
        while (Godot.FileAccess.FileExists($"user://screenshots/SCR{_shotCounter:0000}.png")) _shotCounter++;
        string name = $"user://screenshots/SCR{_shotCounter++:0000}.png";
        GetViewport().GetTexture().GetImage().SavePng(name);
        GD.Print("screen saved: " + name);
    }

    /// <summary>Toggles the instruments and speedometer on an external view; the setting is remembered.</summary>
    private void ToggleExtInstruments()
    {
        var st = ShellSettings.Load();
        // Slot 14 of the graphics settings holds this flag; XOR with 1 flips it between 0 and 1,
        // and the save keeps it across sessions.
        st.Graphics[14] ^= 1;
        st.Save();
        _extInstruments = st.Graphics[14] != 0;
    }

    /// <summary>The view commands: 13 the binoculars, 14 the cockpit, 18/24/25 the target views,
    /// the rest the external views.</summary>
    private void SelectView(int cmd)
    {
        // A held camera, or a missing car or chase camera, ignores every view command, including
        // the target views.
        if (CameraHeld || _car == null || _chase == null) return;
        // the target views keep their own return list
        if (cmd is 18 or 24 or 25) { EnterFollowView(cmd); return; }
        // a car without an interior falls back to the chase camera
        if (cmd is 13 or 14 && !_car.HasInterior) cmd = 15;
        // A radar-target view (mode 4) or a round-following view (mode 8) pushed an entry when it
        // opened; leaving it for a new view drops that entry so the list does not grow.
        if (_tvMode is 4 or 8 && _viewStack.Count > 0) _viewStack.RemoveAt(_viewStack.Count - 1);
        _tvMode = 0;
        if (cmd == 13)  // binoculars
        {
            _cockpitFlag = false;
            _lastPreset = 13;
            // the command toggles the magnification, but only from a live cockpit
            if (_pit != null && _car.CockpitCamera?.Current == true && !_car.Wrecked)
                _pit.SetBinoculars(!_pit.Binoculars);
            return;
        }
        if (cmd == 14)  // cockpit
        {
            _cockpitFlag = true;
            // The first cockpit press from binoculars only leaves binoculars, and the dash mode
            // stays as it was.
            if (_pit?.Binoculars == true && !_car.Wrecked) { _pit.SetBinoculars(false); return; }
            if (_car.Wrecked) return;
            bool cockpit = _car.CockpitCamera is { Current: true };
            // The cockpit command may switch between the 2D and 3D dash, and the choice is saved
            // when it changes.
            bool d3 = DashToggle.OnF1(cockpit, _car.Dash3D);
            if (d3 != _car.Dash3D)
            {
                _car.Dash3D = d3;
                var st = ShellSettings.Load(); st.Dash3D = d3; st.Save();
            }
            if (!cockpit) _car.SetCockpit(true);
            return;
        }
        // Only a repeated plain chase view toggles the instruments; fixed chase angles and the
        // cockpit fall through to a normal switch.
        if (cmd == 15 && _lastPreset == 15 && _chase!.Current && _chase.Fixed == null)
        {
            // a second chase press toggles the instrument overlay
            if (_car.CockpitCamera?.Current != true) { ToggleExtInstruments(); return; }
        }
        _cockpitFlag = false;
        _lastPreset = cmd;
        _car.SetCockpit(false);
        _chase!.Fixed = null;
        ApplyExternalView(cmd);
    }

    /// <summary>The view currently asked for, as a dashboard command.</summary>
    private int CurrentViewCmd()
    {
        if (_car is { CockpitCamera.Current: true })
            return _pit?.Binoculars == true ? 13 : 14;
        if (_tv?.Current == true)
            return _tv.Mode switch { TargetViewCamera.View.Target => 25, TargetViewCamera.View.Reverse => 24, _ => 18 };
        if (_preset?.Current == true)
            return _preset.Mode switch
            {
                PresetCamera.View.Orbit => 17, PresetCamera.View.Side => 19, PresetCamera.View.SideBack => 20,
                _ => 23,
            };
        var f = _chase?.Fixed;
        if (f != null)
        {
            // the fixed chase views by their yaw: 180 degrees is 16, 30 degrees is 22, any other 21
            if (Mathf.Abs(f.Value.Item2 - MathF.PI) >= 0.01f)
                return Mathf.Abs(f.Value.Item2 - Mathf.DegToRad(30f)) < 0.01f ? 22 : 21;
            return 16;
        }
        return 15;
    }

    /// <summary>The target views (18, 24, 25): the view we leave is remembered for the way back;
    /// with no round fired or no radar target the command does nothing, and a full return list ends it.</summary>
    private void EnterFollowView(int cmd)
    {
        if (_car == null || _chase == null || _tv == null) return;
        int from = CurrentViewCmd();
        _cockpitFlag = false;
        _lastPreset = cmd;
        // 18 needs a round fired by the player and is not entered again while already following it
        // (mode 8); 24 and 25 need a live radar target.
        if ((cmd == 18 ? _latestRound == null || _tvMode == 8 : RadarTargetNow() == null)) return;
        // Moving between the radar views (mode 4) swaps the view without pushing again; the list
        // is capped at 8 entries.
        if (cmd == 18 || _tvMode != 4)
        {
            if (_viewStack.Count >= 8) return;
            _viewStack.Add(from);
        }
        _car.SetCockpit(false);
        _chase.Fixed = null;
        _tvMode = cmd == 18 ? 8 : 4;
        _tv.Start(cmd == 24 ? TargetViewCamera.View.Reverse
            : cmd == 25 ? TargetViewCamera.View.Target : TargetViewCamera.View.Projectile,
            cmd == 18 ? _latestRound : null);
        _tv.MakeCurrent();
    }

    /// <summary>Back to the view remembered last, the chase camera when there is none.</summary>
    private void PopViewStack()
    {
        int back = 15;
        if (_viewStack.Count > 0)
        {
            back = _viewStack[_viewStack.Count - 1];
            _viewStack.RemoveAt(_viewStack.Count - 1);
        }
        _tvMode = 0;
        if (_car == null || _chase == null) return;
        // A wrecked car cannot return to the cockpit or binoculars; those, like the target views,
        // fall back to the chase view.
        if (back is 13 or 14 && !_car.Wrecked)
        {
            _car.SetCockpit(true);
            if (back == 13) _pit?.SetBinoculars(true);
            return;
        }
        _car.SetCockpit(false);
        _chase.Fixed = null;
        ApplyExternalView(back is 13 or 14 or 18 or 24 or 25 ? 15 : back);
    }

    /// <summary>The radar contact right now, None once it is destroyed.</summary>
    private Vehicle? RadarTargetNow()
    {
        if (_car is not { } mine) return null;
        var combat = _sim?.Combat;
        var v = combat?.RadarTarget.GetValueOrDefault(mine.Sim);
        return v != null && !Combat.IsDead(v) ? v : null;
    }

    /// <summary>The newest followable round fired by the player, kept while it is still in flight.</summary>
    private void TrackLatestRound()
    {
        var combat = _sim?.Combat;
        if (combat == null || _car == null) return;
        var rounds = combat.Rounds;
        var preview = combat.PredictedRounds;
        // A round no longer in flight or predicted is forgotten, so view 18 refuses to open.
        if (_latestRound != null && !rounds.Contains(_latestRound) && !preview.Contains(_latestRound))
            _latestRound = null;
        // With nothing in flight and nothing seen there is no work, so the loop below is skipped.
        if (rounds.Count == 0 && preview.Count == 0 && _seenRounds.Count == 0) return;
        foreach (var round in rounds.Concat(preview))
            if (_seenRounds.Add(round) && ReferenceEquals(round.Shooter, _car.Sim)
                && TargetViews.Followable(round.Kind))
                _latestRound = round;
        // Past 256 entries the seen set is cut back to the rounds in flight and predicted, so it
        // stays bounded while old rounds are not counted again.
        if (_seenRounds.Count > 256) { _seenRounds.IntersectWith(rounds); _seenRounds.UnionWith(preview); }
    }

    /// <summary>The external views: the chase camera, its fixed angles and the preset cameras.</summary>
    private void ApplyExternalView(int cmd)
    {
        // fixed chase views, pitched 15 degrees
        void FixedFront(float pitchDeg, float yawDeg)
        {
            // The tuple is pitch, yaw in radians and a distance of 2; CurrentViewCmd reads the yaw
            // back to name the view.
            _chase!.Fixed = (Mathf.DegToRad(pitchDeg), Mathf.DegToRad(yawDeg), 2f);
            _chase.MakeCurrent();
        }
        // the preset cameras
        void Preset(PresetCamera.View v)
        {
            _preset!.Start(v);
            _preset.MakeCurrent();
        }
        if (_car == null || _chase == null) return;
        switch (cmd)
        {
            case 15: _chase.MakeCurrent(); break;
            case 16: FixedFront(15f, 180f); break;
            case 21: FixedFront(15f, 150f); break;
            case 22: FixedFront(15f, 30f); break;
            case 17: Preset(PresetCamera.View.Orbit); break;
            case 19: Preset(PresetCamera.View.Side); break;
            case 20: Preset(PresetCamera.View.SideBack); break;
            case 23: Preset(PresetCamera.View.Overhead); break;
            default:
                // Each view without an implementation is logged once, and the chase camera is
                // shown in its place.
                if (_loggedViews.Add(cmd)) GD.Print($"view 0x{cmd:x} is not implemented; showing the chase camera");
                _chase.MakeCurrent();
                break;
        }
    }

    private string OverlayText()
    {
        var pos = CameraGame();
        string t = _status
            + $"\nmode: {(_mode1997 ? "1997 (F12)" : "modern (F12)")}"
            + $"  physics: {(_modern is { Enabled: true } m ? (m.Active ? "modern (Ctrl+F7)" : "modern, the script drives (Ctrl+F7)") : "original (Ctrl+F7)")}"
            + $"  hour {_builder?.Settings?.Hour} (preset {_builder?.Light.Index}, intensity {_builder?.Light.Intensity:0.###})"
            + $"\ncamera (game): {pos.X:0.0} {pos.Y:0.0} {pos.Z:0.0}";
        if (_car != null)
        {
            var v = _car.Sim;
            // 2.237 turns metres per second into mph, so 10 u/s shows as 22 mph when a unit is a
            // metre.
            t += $"\ncar: {v.Speed:0.0} u/s ({v.Speed * 2.237f:0} mph if units are metres)  {(v.Gear < 0 ? "R" : v.Engine.Gear.ToString())} {v.Engine.Rpm:0} rpm  flags 0x{(uint)v.Flags:x}  surface {v.Surface}  mass {v.P.Mass:0}";
        }
        if (_builder?.World is { } w)
        {
            t += $"  ground {w.GroundHeight(pos.X, pos.Z):0.00}";
            t += "\nground texture: " + (_builder.GroundTexture ?? "none");
            if (_builder.Meshes.Unresolved.Count > 0)
                t += "\nunresolved textures: " + string.Join(" ", _builder.Meshes.Unresolved.Take(8));
            if (_builder.Scenery.FailedNames.Count > 0)
                t += "\nunresolved objects: " + string.Join(" ", _builder.Scenery.FailedNames.Take(8));
        }
        return t;
    }
    /// <summary>Devkit: park the nearest cars around the player in the frame of the
    /// first call, so two builds face the same ahead and the same right when measured.</summary>
    private void ApplySpawnAi()
    {
        // Runs only in a session with debug hooks and with I76_SPAWN_AI_AT set.
        if (_sim?.Session is not { Options.DebugHooks: true } session) return;
        SimWorld sim = session.World;
        if (Environment.GetEnvironmentVariable("I76_SPAWN_AI_AT") is not { } spec
            || sim.Player is not { } player) return;
        // Anything after an '@' is cut off.
        if (spec.Split('@') is [var core, _]) spec = core;
        // The frame and the car order are fixed on the first call, so later calls place the same
        // cars in the same frame.
        var (at, right, fwd) = _spawnAiFrame ??= (player.Pos.ToVector3(), player.Rot.Right, player.Rot.Forward);
        var cars = (_spawnAiCars ??= sim.Vehicles.Where(v => !ReferenceEquals(v, player) && !v.IsEmplacement)
            .OrderBy(v => System.Numerics.Vector3.Distance(v.Pos.ToVector3(), at)).ToList());
        // Each ';' entry is "right,ahead[,yaw degrees[,speed]]" for the next nearest car; for
        // example "5,20,90" puts a car 5 right and 20 ahead, facing the player's right.
        var pairs = spec.Split(';', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < pairs.Length && i < cars.Count; i++)
        {
            if (pairs[i].Split(',').Select(t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray()
                is not [var a, var d, .. var rest]) continue;
            var v = cars[i];
            var p = at + right * a + fwd * d;
            float yaw = rest.Length > 0 ? Mathf.DegToRad(rest[0]) : 0f;
            var f = fwd * MathF.Cos(yaw) + right * MathF.Sin(yaw);
            // The heading is flattened to the ground plane, so the car stands upright whatever the
            // player's pitch.
            f = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(f.X, 0, f.Z));
            // Height comes from the bare ground under the point, not from the player's height.
            v.Pos = new I76.Sim.Math.Double3(p.X, sim.Ground.BareHeight(p.X, p.Z), p.Z);
            v.Rot = new I76.Sim.Math.Rows(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, f), System.Numerics.Vector3.UnitY, f);
            float speed = rest.Length > 1 ? rest[1] : 0f;
            v.Vel = f * speed; v.Speed = speed;
        }
    }

    private void ApplyCapCam()
    {
        // With I76_CAP_CAM_ON set (devkit only) the camera is placed relative to the first car
        // whose definition starts with it; otherwise relative to the player.
        CarNode? onto = Environment.GetEnvironmentVariable("I76_CAP_CAM_ON") is { Length: > 0 } pre
            ? _sim?.Cars.FirstOrDefault(c => c.Definition.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) : null;
        // If no car's definition starts with the prefix, the camera is placed relative to the
        // player's car.
        onto ??= _car;
        if (onto == null) return;
        // I76_CAP_CAM (devkit only): the camera's offset from the car, its yaw and pitch.
        if (Environment.GetEnvironmentVariable("I76_CAP_CAM") is not { } spec
            || spec.Split(',').Select(t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray()
            is not [var ox, var oy, var oz, var yaw, var pitch]) return;
        _cam.Position = new Vector3(ox, oy, oz) + onto.Position;
        _cam.SetYawPitch(yaw, pitch);
        // Leaving the cockpit keeps its camera from taking the frame back from the free camera.
        _car?.SetCockpit(false);
        if (!_cam.Current) _cam.MakeCurrent();
    }

    /// <summary>
    /// Adding the world origin turns the camera into absolute game coordinates, as the overlay
    /// shows.
    /// </summary>
    private System.Numerics.Vector3 CameraGame() => _origin + Coords.ToGame(ActiveCamera.GlobalPosition);

    /// <summary>The camera currently rendering; the free camera when no other is current.</summary>
    private Camera3D ActiveCamera => _scriptCam is { Current: true } ? _scriptCam
        : _car?.CockpitCamera is { Current: true } pit ? pit
        : _preset is { Current: true } preset ? preset
        : _tv is { Current: true } target ? target
        : _chase is { Current: true } chase ? chase
        : _cam;

    /// <summary>Back to the game-choice menu after an install.</summary>
    private void ShowChooser()
    {
        GetNodeOrNull("Installer")?.QueueFree();
        AddChild(new GameChooser { Name = "Chooser", Games = _opt.Games.ToList(),
            OnChosen = g => { GetNodeOrNull("Chooser")?.QueueFree();
                // An installed game is launched by reloading the scene with its folder; otherwise
                // the installer opens, and Back returns to this chooser.
                if (g.InstallDir is { } dir) { LaunchOptions.Extracted = dir; GetTree().ReloadCurrentScene(); }
                else AddChild(new InstallerScreen { Name = "Installer", AutoInstaller = g.InstallerPath,
                    OnInstalled = _ => GetTree().ReloadCurrentScene(), OnBack = ShowChooser }); } });
    }
}
