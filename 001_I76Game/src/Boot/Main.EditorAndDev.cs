using Godot;
using System.IO;
using System.Linq;
using I76.Formats.Vfs;
using I76.Game.Camera;
using I76.Game.Editor;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;

namespace I76.Game.Boot;

/// <summary>
/// First real scene: a rendered I76 scenery mesh from an actual game mission.
/// `--editor` boots the in-engine map editor. This is a bring-up harness, not gameplay UI.
/// </summary>
public partial class Main : Node3D, IDevHost
{
    /// <summary>
    /// Suspends this scene while a playtest scene is up: nodes that process Always are disabled
    /// (the editor's own music is kept playing), the visible 2D layers, items and 3D roots are
    /// hidden, and the environment is taken out of the tree.
    /// </summary>
    private void Suspend()
    {
        // The walk stops at the first visible CanvasLayer or CanvasItem: hiding it hides its
        // subtree, so its children are neither hidden nor restored one by one.
        void Walk(Node n)
        {
            foreach (var c in n.GetChildren())
                if (c is I76.Game.Editor.EditorMusic em)
                {
                    // the editor's own music keeps playing while the world is suspended ...
                    _stashedModes.Add((c, em.ProcessMode));
                    // The music is forced to Always and its own mode is stashed, so it keeps
                    // running while this node's mode is set to Disabled and its previous mode
                    // comes back afterwards.
                    em.ProcessMode = ProcessModeEnum.Always;
                }
                else
                {
                    // Only Always nodes need disabling: Inherit and Pausable nodes follow this
                    // node once it is Disabled.
                    if (c.ProcessMode == ProcessModeEnum.Always)
                    {
                        // ... while the other Always handlers stay down.
                        _stashedModes.Add((c, ProcessModeEnum.Always));
                        c.ProcessMode = ProcessModeEnum.Disabled;
                    }
                    if (c is CanvasLayer cl && cl.Visible) { _stashedLayers.Add(cl); cl.Visible = false; }
                    else if (c is CanvasItem ci && ci.Visible) { _stashedItems.Add(ci); ci.Visible = false; }
                    else
                    {
                        // Only the topmost visible Node3D under a non-3D parent is stashed; its
                        // descendants inherit the hidden state, so restoring just the roots
                        // restores them all.
                        if (c is Node3D n3 && n3.Visible && n is not Node3D)
                        { _stashedRoots.Add(n3); n3.Visible = false; }
                        // Hidden and invisible nodes are still descended into, so Always handlers
                        // below them are found and disabled too.
                        Walk(c);
                    }
                }
        }
        // The lists are cleared before the walk so a second Suspend without an Unsuspend between
        // them does not restore nodes from an earlier walk twice.
        _stashedModes.Clear(); _stashedItems.Clear(); _stashedLayers.Clear(); _stashedRoots.Clear();
        Walk(this);
        _editor?.Suspended();
        // The node's own mode is kept apart from the stashed list because it is restored first in
        // Unsuspend.
        _stashedProcess = ProcessMode;
        // Disabled: this node does not react at all while the playtest runs.
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
        // The environment is taken out of the tree so the playtest scene's environment is the only
        // one in effect; the flag records that Unsuspend has to put it back.
        if (_env is { } e && e.IsInsideTree()) { RemoveChild(e); _stashedEnv = true; }
        // The input that asked to enter the playtest was this scene's; it goes no further.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The editor coming back: everything <see cref="Suspend"/> stopped, restarted.</summary>
    private void Unsuspend()
    {
        ProcessMode = _stashedProcess;
        // Nodes the playtest may have freed are skipped; restoring into a freed object would
        // throw.
        foreach (var (node, mode) in _stashedModes) if (GodotObject.IsInstanceValid(node)) node.ProcessMode = mode;
        foreach (var layer in _stashedLayers) if (GodotObject.IsInstanceValid(layer)) layer.Visible = true;
        foreach (var item in _stashedItems) if (GodotObject.IsInstanceValid(item)) item.Visible = true;
        foreach (var n in _stashedRoots) if (GodotObject.IsInstanceValid(n)) n.Visible = true;
        _stashedModes.Clear(); _stashedItems.Clear(); _stashedLayers.Clear(); _stashedRoots.Clear();
        Visible = true;
        // The environment goes back as the first child, the slot it is put back into when it
        // returns.
        if (_stashedEnv && _env is { } e && !e.IsInsideTree()) { AddChild(e); MoveChild(e, 0); }
        _stashedEnv = false;
        // The playtest scene had its own current camera; without this the viewport keeps rendering
        // through a camera that is being freed.
        _cam!.MakeCurrent();
        I76.Game.Editor.SwitchTimer.Mark("editor scene taken back");
        // Deferred so the rest runs after this call stack unwinds and, through the await, a frame
        // later, when the playtest scene's QueueFree has gone through.
        CallDeferred(nameof(Reassert));
    }

    private async void Reassert()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The scene may have been freed or reloaded during the wait; nothing below may touch it
        // then.
        if (!IsInsideTree()) return;
        // the playtest scene is done with by now; what it left behind is collected
        var s0 = System.Diagnostics.Stopwatch.GetTimestamp();
        HeapTrim.Run();
        Godot.GD.Print($"collected the playtest's leftovers in " +
            $"{(System.Diagnostics.Stopwatch.GetTimestamp() - s0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0} ms");
        var st = I76.Game.Shell.ShellSettings.Load();
        _lookSaved = st.Look1997;
        // Settings may have been changed during the playtest, so the look is read again instead of
        // the value from before the suspend being kept.
        SetMode1997(_opt!.Mode1997 || st.Look1997);
        _veg?.Reassert();
        _editor?.Resumed();
        I76.Game.Editor.SwitchTimer.Mark("editor globals set again", true);
    }

    private void NetLobby()
    {
        var c = _net!.Client!;
        // The lobby screen is built once, on the first call, and each later call only polls; an
        // install is needed to load the shell's assets.
        if (_lobbyShell is null && _opt!.Install is not null)
        {
            // The car the developer started the game in, or the mission's own.
            var car = _opt.Car ?? "*mission";
            var lobby = new CoopLobbyScreen { State = () => c.Lobby, TakeChat = () => c.LobbyLines.TryDequeue(out var l) ? l : null,
                Send = (ready, car, cfg) => { if (car is not null) GD.Print("network: lobby: asking for " + car + (cfg is null ? "" : " (our own variant)")); c.SendLobbySet(ready, car, cfg, car is null ? null : PaintBytes(car)); },
                Start = force => { var why = _net.Server?.StartLobby(force); if (why is not null) GD.Print("network: lobby: cannot start: " + why); },
                Chat = c.SendChat,
                Boot = who => _net.Server?.Kick(who),
                Quit = () => { _lobbyLeft = true; c.Leave(); },
                FallbackModel = _launch?.ModelIndex ?? -1 };
            GD.Print($"network: lobby: {c.Lobby?.Members.Count} players, the car is {car}");
            _lobbyScreen = lobby;
            _lobbyShell = new I76.Game.Shell.Shell { Install = new I76.Formats.Vfs.GameInstall(_opt.Install),
                OnLaunch = _ => {},
                Faithful = _mode1997, Name = "Lobby", Hosted = lobby, HostLayer = 101,
                HostDone = () => { _lobbyLeft = true; c.Leave(); } };
            AddChild(_lobbyShell);
        }
        // Screenshot harness: once the lobby has at least Item1 members, the Item2-th frame is
        // saved and the application quits. The prefix increment means the counter only moves while
        // the member count holds.
        if (LobbyShot is { } ls && _opt!.Screenshot is not null && (c.Lobby?.Members.Count ?? 0) >= ls.Item1 && ++_lobbyFrames == ls.Item2)
        { GetViewport().GetTexture().GetImage().SavePng(_opt.Screenshot); GD.Print("screenshot: " + _opt.Screenshot); GetTree().Quit(); }
        // One answer per request, shown on the lobby screen.
        while (c.ReconfigureAnswers.TryDequeue(out var ra))
        { GD.Print("network: lobby: the car was " + (ra.Taken ? "taken" : "refused: " + ra.Text)); _lobbyScreen?.Answer(ra); }
    }

    /// <summary>
    /// The fields are nulled along with the free, so the next NetLobby call builds a fresh screen.
    /// </summary>
    private void CloseLobby() { _lobbyShell?.QueueFree(); _lobbyShell = null; _lobbyScreen = null; }

    /// <summary>A car's optional paint bytes; null means "use the one the mission ships".</summary>
    private static byte[]? PaintBytes(string car) => car is null or "*mission" ? null : PaintOfCar?.Invoke(car)?.ToBytes() is { Length: > 0 } b ? b : null;

    // ---- the developer's terms for the world and its state ----

    /// <summary>
    /// Restores the developer's stored state: the player's weapons are put back to the stored
    /// loadout, the session is restored, and the car nodes follow the cars it dropped and made.
    /// </summary>
    public string DevRestore()
    {
        var sess = _sim?.Session; if (sess is null) return "no mission";
        // A stored state is compared only against the mission by name; the snapshot itself is
        // checked by Restore, which throws SnapshotMismatchException when it does not fit.
        var pending = _devStore; if (pending is null) return "nothing stored";
        // a stored state belongs to one mission; its name is what can be compared
        if (!pending.Mission.Equals(_opt!.Mission ?? "", System.StringComparison.OrdinalIgnoreCase))
            return $"the stored state is of {pending.Mission}";
        var pl = sess.World.Player;
        // The player's weapons first, so the restored state finds the stored gizmos on their hardpoints.
        if (pl?.Armory is { } ar)
            foreach (var (hp, file) in pending.Loadout)
                if (ar.LoadOrder.FirstOrDefault(w => w.Hardpoint.Id == hp) is { } w && !w.Def.File.Equals(file, System.StringComparison.OrdinalIgnoreCase)
                    && _builder?.Vfs is { } vfs && vfs.TryRead(file) is { } gb && I76.Formats.Bwd2.GizmoDef.Read(file, gb) is { } def)
                    I76.Sim.Session.DevTools.SwapWeapon(sess, pl, hp, def);
        I76.Sim.Session.RestoreResult r;
        try { r = sess.Restore(pending.Snapshot); }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr("developer: the restore failed: " + ex.Message);
            // A mismatch leaves the session untouched and is only refused; any other exception may
            // have left it half-restored, hence the advice to replay.
            return ex is I76.Sim.Save.SnapshotMismatchException ? "refused: " + ex.Message : "FAILED: " + ex.Message + " (replay the mission)";
        }
        // The nodes follow the sim: the dropped cars lose theirs, the made ones get new ones.
        foreach (var v in r.Dropped)
            if (_carNodes.Remove(v, out var cn)) { _sim!.Cars.Remove(cn); cn.QueueFree(); }
        // New car nodes need the world ground. Without it, cars the restore created stay without
        // nodes until the mission is replayed.
        if (_builder?.World is { } dw && _sim!.Session.World.Ground is I76.Sim.Collision.WorldGround dgnd)
            foreach (var v in r.Created)
                if (v.Definition is { } df) MakeCarNode(v, df, dgnd);
        if (pending.Salvage is { } sv) _salvage?.Load(sv);
        if (_damageView is not null) { foreach (var cn in _carNodes.Values) _damageView.Restore(cn); _damageView.Resync(); }
        // God mode is part of the developer's state, not of the snapshot, so it is applied again
        // after the restore.
        if (_devGod) I76.Sim.Session.DevTools.SetGodMode(sess, true);
        // Tells the sim the clock jumped, so it does not carry over state from the ticks before
        // the restore.
        _sim!.Jumped();
        return Cheat($"restored tick {pending.Tick}" +
                     $"{(r.Created.Count + r.Dropped.Count > 0 ? $" ({r.Created.Count} cars made, {r.Dropped.Count} dropped)" : "")}");
    }

    /// <summary>The mission the bench is running, upper-cased.</summary>
    public string DevMission => (_opt!.Mission ?? "").ToUpperInvariant();

    /// <summary>Every mission this install has, each arena labelled with its name where it has one.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Id, string Label)> DevMissions()
    {
        if (_opt!.Install is not { } path) return System.Array.Empty<(string, string)>();
        var install = new I76.Formats.Vfs.GameInstall(path);
        return I76.Game.Ui.MainMenu.MissionIds(install).Select(id =>
            (id, I76.Game.Ui.MainMenu.IsTrip(id) ? id : I76.Game.Ui.MainMenu.ArenaName(install, id) is { } name ? id + "  " + name : id)).ToList();
    }

    /// <summary>The definition of the player's car.</summary>
    public string DevCurrentCar => _sim?.World.Player?.Definition;

    /// <summary>Every .vcf the game ships, lower-cased and sorted.</summary>
    public System.Collections.Generic.IReadOnlyList<string> DevCars()
    {
        if (_builder?.Vfs is not { } vfs) return new System.Collections.Generic.List<string>();
        return vfs.Names.Where(n => n.EndsWith(".vcf", System.StringComparison.OrdinalIgnoreCase))
            .Select(n => n.ToLowerInvariant()).Distinct().OrderBy(n => n, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Starts a mission from the developer: this scene's tools are closed, the next scene is told
    /// which mission and car to open, and the scene is reloaded.
    /// </summary>
    public string DevStart(string mission, string car)
    {
        // A networked session cannot reload the scene alone, so starting a mission is refused
        // while one is up.
        if (_opt!.Install is null || _net is not null) return "no install";
        Godot.GD.Print("developer: start " + mission + " in " + (car.Length > 0 ? car : "the mission's own car"));
        DevClose();
        _ended = true;
        _checkpoint = null;
        _launch = null;                 // the pick the last scene ran must not be read for this one
        DevCar = car;                   // the next boot's car; empty keeps whatever the mission ships
        NextMission = mission;
        // The reload must not bring the tree up paused, because the scene tree's pause flag
        // carries across the reload.
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
        return "starting " + mission;
    }

    /// <summary>Each hardpoint of a car's armory with the gizmo file it carries.</summary>
    private static (uint Hp, string File)[] DevLoadoutOf(I76.Sim.Vehicles.Vehicle? v)
    {
        if (v?.Armory is not { } ar) return System.Array.Empty<(uint, string)>();
        var r = new System.Collections.Generic.List<(uint, string)>();
        foreach (var (hp, w) in ar.LoadOrder.Select(w => (w.Hardpoint.Id, w.Def))) r.Add((hp, w.File));
        return r.ToArray();
    }

    /// <summary>A gdf's file name from a stem, the extension added where it is missing.</summary>
    private static string GdfFile(string stem) => stem.EndsWith(".gdf", System.StringComparison.OrdinalIgnoreCase) ? stem : stem + ".gdf";

    /// <summary>
    /// Each of the player's mount points: where it faces, what it carries and what the chassis
    /// accepts there; the gizmo it carries now is always among the options.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<I76.Game.Ui.DevMount> DevMounts()
    {
        // The mounts come from the chassis: the car's .vcf names a .vdf, whose Bwd2 hardpoint
        // records give each slot's style.
        if (_car?.Sim is not { Armory: { } ar } p || p.Definition is not { } def ||
            _builder?.Vfs is not { } vfs) return System.Array.Empty<I76.Game.Ui.DevMount>();
        try
        {
            // The parts database is built once and reused by every later call.
            _devParts ??= I76.Sim.Trip.PartsDatabase.Build(vfs);
            var hps = I76.Formats.Bwd2.Hardpoint.Read(
                new I76.Formats.Bwd2.Bwd2File(vfs.Read(I76.Sim.Trip.TripCar.FromVcf(vfs.Read(def)).Vdf)));
            var list = new System.Collections.Generic.List<I76.Game.Ui.DevMount>();
            foreach (var w in ar.LoadOrder)
            {
                var slot = I76.Sim.Trip.ChassisRules.WeaponSlot((int)w.Hardpoint.Id,
                    hps.FirstOrDefault(h => h.Id == w.Hardpoint.Id));
                // Every part this chassis accepts at the mount, and the mount's own gizmo always among them.
                var options = I76.Sim.Trip.ChassisRules.WeaponsFor(_devParts, slot, I76.Game.Shell.ShellSettings.Nitro, false)
                    .Select(p => (File: GdfFile(p.Stem).ToLowerInvariant(), Name: I76.Sim.Trip.HiddenContent.WeaponName(vfs, p.Stem))).ToList();
                // Keeps the current gizmo selectable even when the chassis rules would not offer
                // it, for example after a developer swap.
                if (!options.Any(o => o.File.Equals(w.Def.File, System.StringComparison.OrdinalIgnoreCase)))
                    options.Insert(0, (w.Def.File.ToLowerInvariant(), I76.Sim.Trip.HiddenContent.WeaponName(vfs, w.Def.File)));
                // Mount style 4 is reported as "dropper" and style 1 as "roof" whatever their
                // facing; otherwise facing 2, 3 and 4 map to rear, right and left, and any other
                // value to front.
                var facing = slot.MountStyle == 4 ? "dropper"
                    : slot.MountStyle == 1 ? "roof"
                    : w.Hardpoint.Facing switch { 2 => "rear", 3 => "right", 4 => "left", _ => "front" };
                list.Add(new I76.Game.Ui.DevMount(w.Hardpoint.Id, $"HP {w.Hardpoint.Id} {facing}", w.Def.File.ToLowerInvariant(), options));
            }
            return list;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.ArgumentException or System.IndexOutOfRangeException)
        { Godot.GD.PrintErr("developer: the car's mounts: " + ex.Message); return System.Array.Empty<I76.Game.Ui.DevMount>(); }
    }

    /// <summary>Puts a different gizmo on one of the player's hardpoints, in the running sim.</summary>
    public string DevSwap(uint hardpoint, string file)
    {
        if (_sim?.Session is not { } sess || sess.World.Player is not { } p || _builder?.Vfs is not { } vfs)
            return "no car";
        if (vfs.TryRead(file) is not { } def || I76.Formats.Bwd2.GizmoDef.Read(file, def) is not { } gd)
            return file + ": no such weapon";
        if (I76.Sim.Session.DevTools.SwapWeapon(sess, p, hardpoint, gd) is not { } wp) return "not swapped: the car is dead or has no weapon there";
        return Cheat($"HP {hardpoint}: {wp.Def.File} for {gd.File}, loaded ({gd.Ammo} rounds; " +
                     $"the car is still drawn with its old guns)");
    }

    /// <summary>Tops the player's car up: every gun's rounds and each special's charge, the armour and the fuel left untouched.</summary>
    public string DevRefill()
    {
        if (_sim?.Session is not { } sess || sess.World.Player is not { } p) return "no car";
        if (!I76.Sim.Session.DevTools.RefillAmmo(sess, p)) return "not refilled: the car is dead";
        return Cheat("refilled: every weapon's ammunition and the specials' charges, nothing repaired");
    }

    /// <summary>
    /// Freezes the mission's clock for the developer; <see cref="DevStep"/> advances it tick by
    /// tick and <see cref="DevScale"/> sets how fast it runs.
    /// </summary>
    public bool DevFrozen
    {
        get => _sim?.DevFrozen ?? false;
        set { if (_sim is not null) _sim.DevFrozen = value; }
    }

    public string DevStep(int ticks)
    {
        if (_sim?.Session is not { } sess) return "no mission";
        // The step count is not checked: zero or a negative count steps nothing and only reports
        // the current tick.
        for (var i = 0; i < ticks; i++) _sim!.DevStep();
        return $"stepped {ticks} tick{(ticks == 1 ? "" : "s")}: now tick {sess.Ticks}";
    }

    public double DevScale
    {
        get => _sim?.DevTimeScale ?? 1;
        set { if (_sim is not null) _sim.DevTimeScale = value; }
    }

    // ---- the map editor, run in-engine ----
    private void StartEditor()
    {
        var editorCam = (EditorCamera)_cam!;
        editorCam.Origin = () => _origin;
        editorCam.Rebase = Rebase;
        editorCam.MakeCurrent();
        _editor = new MapEditor
        {
            Name = "MapEditor", Builder = _builder, Doc = EditorSession.Doc, Cam = editorCam, Undo = EditorSession.Undo,
            Origin = () => _origin, ToggleLook = ToggleLook, Is1997 = () => _mode1997,
            VegetationOf = () => _veg, Reload = () => { ReleaseCursor(); GetTree().ReloadCurrentScene(); },
            EnterPlaytest = EnterPlaytest, Leave = LeaveEditor,
            // the game's own install path
            Install = new I76.Formats.Vfs.GameInstall(_opt!.Install!),
        };
        AddChild(_editor);
        GD.Print("map editor: " + _opt!.Mission);
    }

    /// <summary>Leaves the editor: booted from the command line it quits the application,
    /// otherwise the scene is reloaded on its way back to the menu.</summary>
    private void LeaveEditor()
    {
        ReleaseCursor();
        if (_cmdLine) { GetTree().Quit(); return; }
        _backToMenu = true;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// An on/off switch from an environment variable: "1" or "0" decides, anything else
    /// leaves the caller's own default standing.
    /// </summary>
    private static bool? EnvSwitch(string name) => System.Environment.GetEnvironmentVariable(name) switch
    {
        "1" => true,
        "0" => false,
        _ => null,
    };

    /// <summary>Builds the software look for the mission's world and applies the current settings to it.</summary>
    private void AddSoftwareLook(I76.Formats.Vfs.GameInstall install, I76.Formats.Vfs.AssetVfs vfs)
    {
        if (_builder?.World is not { } world || _builder.Resolver is null) return;
        _software = new SoftwareLook { Name = "SoftwareLook" };
        AddChild(_software);
        _software.Load(install, vfs, _builder.Resolver, world.Mission.Name, world.PaletteName, _builder.Settings?.Luminance);
        // The objects' light ramp outside software mode: the mission's luminance table.
        _cardRamp = LumaRamp();
        ApplySoftware();
    }

    /// <summary>Applies the software renderer, palette grade and crash blur settings, environment
    /// variables overriding the saved ones.</summary>
    private void ApplySoftware(I76.Game.Shell.ShellSettings? s = null)
    {
        s ??= I76.Game.Shell.ShellSettings.Load();
        var soft = EnvSwitch("I76_SOFTWARE") ?? s.SoftwareRenderer;
        var blur = EnvSwitch("I76_CRASH_BLUR") ?? I76.Sim.Views.CrashBlurMode.Resolve(s.CrashBlur);
        I76.Game.Ui.Wiggle.CrashBlur = blur;
        I76.Game.Ui.Wiggle.Exact = _mode1997;
        if (_software is null || _cardRamp is null) return;
        var grade = EnvSwitch("I76_PALETTE_GRADE") ?? s.PaletteGrade;
        _software.Apply(_mode1997, soft, grade, _cardRamp, _sky1997, _builder?.SkyTexture, _env1997,
                CardCurve(s.Graphics[12]), s.Graphics[12]);
    }

    /// <summary>Keeps the software look's horizon band in step with the camera, measuring the
    /// ground under it again once the camera has moved 60 units.</summary>
    private void UpdateSoftwareBand()
    {
        if (!I76.Game.World.SoftwareLook.Active || _sky1997 is null || _builder?.World is not { } w)
        { _bandAt = new System.Numerics.Vector2(float.NaN, float.NaN); return; }
        var cam = CameraGame();
        var fwd = -ActiveCamera.GlobalBasis.Z;
        var at = new System.Numerics.Vector2(cam.X, cam.Z);
        // NaN marks "not measured": the first active frame, or the first after the look was off,
        // always measures.
        if (float.IsNaN(_bandAt.X) || System.Numerics.Vector2.Distance(at, _bandAt) >= 60.0f)
        {
            _bandAt = at;
            // Measuring is costly, so it runs again only after a 60-unit move on the ground plane.
            // For example, a move from (0,0) to (36,48) is exactly 60 and measures again.
            _bandGround = I76.Formats.Assembly.HorizonEdge.Lowest(w, cam.X, cam.Z, Far1997);
        }
        I76.Game.World.SoftwareLook.UpdateBand(_sky1997, fwd, _bandGround);
    }

    /// <summary>Whether the editor can be stashed for a playtest rather than reloaded.</summary>
    private bool CanStash => !StashOff && _editor is not null && _builder?.World is { Terrain.Huge: false } && EditorSession.Doc is not null;

    private void EnterPlaytest(bool musicFading)
    {
        ReleaseCursor();
        // Huge terrain or a missing document cannot be stashed, so those cases fall back to a full
        // reload and lose the editor's live state.
        if (!CanStash)
        {
            // let the music fade out and then switch, so the end is an ending and not a cut
            if (musicFading) GetTree().CreateTimer(0.4).Timeout += () => GetTree().ReloadCurrentScene();
            else GetTree().ReloadCurrentScene();
            return;
        }
        // The stash is keyed by install and mission and tagged with the document revision, so only
        // a matching return can take it.
        Stash.Hold(this, StashKey, I76.Game.Editor.EditorSession.Doc!.Revision);
        Suspend();
        // A fresh copy of this scene becomes the current one.
        var scene = ResourceLoader.Load<PackedScene>(SceneFilePath, null, ResourceLoader.CacheMode.Reuse)
                        .Instantiate(PackedScene.GenEditState.Disabled);
        GetTree().Root.AddChild(scene);
        GetTree().CurrentScene = scene;
        I76.Game.Editor.SwitchTimer.Mark("playtest scene added");
    }

    /// <summary>The editor's task identity, which the switch back has to match before it takes the stash.</summary>
    private string StashKey => _opt!.Install + "|" + EditorSession.Mission;

    /// <summary>The switch back from a playtest: the stashed editor returns as it was left.
    /// True when the stash answered, i.e. the caller should NOT reload the scene.</summary>
    private bool ReturnToStashedEditor()
    {
        // No document, or a different key or revision, means no stash: the caller reloads instead.
        if (EditorSession.Doc is not { } doc || Stash.Take(StashKey, doc.Revision) is not { } stashed) return false;
        GetTree().Paused = false; ReleaseCursor();
        stashed.Unsuspend();
        GetTree().CurrentScene = stashed;
        // this playtest scene goes away
        _loading = true; ProcessMode = ProcessModeEnum.Disabled; Visible = false;
        QueueFree();
        return true;
    }

}
