using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Game.Shell;               // Shell, ShellLaunch, GameKind
using I76.Formats.Installers;       // GogGame
using I76.Formats.Vfs;              // AssetVfs, GameInstall
using Environment = System.Environment;

namespace I76.Game.Boot;

/// <summary>End-to-end test of a game switch, on when I76_SWITCH_TEST names a folder for its screenshots: opens
/// the base game from the chooser and runs a mission, switches back to the chooser and checks that the addon
/// overlay, Controls and the extracted install were forgotten and the tree is not paused, opens the expansion and
/// runs one of its missions, then switches back to the base game once more. Quits with 0 on a pass and 1 on the
/// first failure.</summary>
public partial class SwitchProbe : Node
{
    /// <summary>
    /// Static so a second Install call, for example after a scene reload, never adds a second
    /// probe.
    /// </summary>
    private static bool _installed;
    private string _dir = "";
    private int _step;
    private int _wait;
    private string _baseDir;   // the two tiles' install folders, read off the chooser's game list
    private string _nitroDir;
    private readonly List<string> _fails = new List<string>();

    public static void Install(SceneTree tree)
    {
        if (_installed) return;
        _installed = true;
        string dir = Environment.GetEnvironmentVariable("I76_SWITCH_TEST");
        if (string.IsNullOrEmpty(dir)) return;
        Directory.CreateDirectory(dir);
        // Always keeps the probe stepping while the tree is paused, and the switch checks look for
        // exactly that state.
        var probe = new SwitchProbe { Name = nameof(SwitchProbe), ProcessMode = ProcessModeEnum.Always, _dir = dir };
        // Deferred, since the root may be busy setting up children when Install runs.
        tree.Root.CallDeferred(Node.MethodName.AddChild, probe);
    }

    private void Check(bool ok, string what) { GD.Print("switch-test: " + (ok ? "ok  " : "FAIL") + " " + what); if (!ok) _fails.Add(what); }
    private void Shot(string name) { GetViewport().GetTexture().GetImage().SavePng(Path.Combine(_dir, name + ".png")); GD.Print("switch-test: shot " + name); }
    private void Finish()
    {
        GD.Print(_fails.Count == 0 ? "switch-test: PASS" : "switch-test: FAIL: " + string.Join("; ", _fails));
        GetTree().Quit(_fails.Count == 0 ? 0 : 1);
    }

    /// <summary>Filesystem equality for two install paths, compared as full paths without a trailing slash.</summary>
    private static bool Same(string a, string b) =>
        a != null && b != null && Path.GetFullPath(a).TrimEnd('/') == Path.GetFullPath(b).TrimEnd('/');
    private Main M => GetTree().CurrentScene as Main;
    private Shell.Shell Sh => M?.GetNodeOrNull<Shell.Shell>("Shell");
    private GameChooser Ch => M?.GetNodeOrNull<GameChooser>("Chooser");
    /// <summary>
    /// Counts frames and returns true once per n calls, resetting the counter through the
    /// assignment inside the expression.
    /// </summary>
    private bool Wait(int n) => ++_wait >= n && (_wait = 0) == 0;
    private void Next() { _step++; _wait = 0; }

    public override void _Process(double delta)
    {
        // A failure jumps straight to the finish step. The failing step has already run Next, so
        // no later step's checks get to run.
        if (_fails.Count > 0 && _step < 100) _step = 100;   // abort the rest of the run on the first failure

        switch (_step)
        {
            case 0:
                if (Ch is not { } ch || GameChooser.Loading || !Wait(10)) break;
                // First throws if the chooser lists no tile of that kind, which ends the test with
                // an exception, not a FAIL line.
                _baseDir = ch.Games.First(g => g.Game == GogGame.I76).InstallDir;
                _nitroDir = ch.Games.First(g => g.Game == GogGame.Nitro).InstallDir;
                Check(_baseDir != null && _nitroDir != null, "both games installed");
                Shot("0_chooser_start");
                ch.Pick(GogGame.I76);
                Next(); break;

            case 1:                                         // the base game's menus
                if (Sh is not { } b || !Wait(60)) break;
                Check(!b.Install.IsNitro && Same(M.InstallPath, _baseDir), "base menu runs on the base install");
                Check(Same(Controls.InstallDir, _baseDir), "Controls.InstallDir is the base install");
                Shot("1_base_menu");
                // Leave something in the addon overlay for the switch below to clear: a mission's stock car.
                b.Trip.New(); b.Trip.Mission = 1;
                // A mission has to be running here so that the overlay holds a car, which the
                // switch must then clear.
                b.LaunchTrip(b.Trip.StockCar(b, "vppirna1.vcf"));
                Next(); break;

            case 2:                                         // the base mission, in the overlay
                if (M is not { } m0 || !m0.MissionRunning || !Wait(30)) break;
                // The ?? "" keeps FindMission from getting null when the mission name is unset.
                Check(Same(m0.InstallPath, _baseDir) && new GameInstall(_baseDir).FindMission(m0.MissionName ?? "") != null, "base mission " + m0.MissionName + " built from the base install");
                Check(AssetVfs.Addon.ContainsKey("vehscn.vcf"), "the base trip car is in the addon overlay");
                Shot("2_base_mission");
                GameSwitch.ToChooser(GetTree());
                Next(); break;

            case 3:                                         // opening the Nitro tile from the chooser
                // The chooser must be back and done loading before the forgotten state is checked.
                if (Ch is not { } ch2 || GameChooser.Loading || !Wait(20)) break;
                Check(AssetVfs.Addon.IsEmpty, "addon overlay empty after the switch");
                Check(Controls.InstallDir == null && LaunchOptions.Extracted == null, "Controls and the extracted install forgotten");
                Check(GetTree().Root.GetNodeOrNull("CarriedMusic") == null, "no carried music");
                Check(!GetTree().Paused, "tree not paused");
                Shot("3_chooser_after_switch");
                ch2.Pick(GogGame.Nitro);
                Next(); break;

            case 4:                                         // the Nitro menus
                if (Sh is not { } n || !Wait(60)) break;
                Check(n.Install.IsNitro && Same(M.InstallPath, _nitroDir), "Nitro menu runs on the Nitro install");
                Check(Same(Controls.InstallDir, _nitroDir), "Controls.InstallDir is the Nitro install");
                Check(!AssetVfs.Addon.ContainsKey("vehscn.vcf"), "no base trip car in the Nitro overlay");
                Shot("4_nitro_menu");
                string nMission = n.Install.DefaultMission();
                n.Launch(new ShellLaunch(nMission, GameKind.Scenario, "vppirna1.vcf") { Driver = "Capture" });
                Next(); break;

            case 5:                                         // the Nitro mission
                if (M is not { } m1 || !m1.MissionRunning || !Wait(30)) break;
                // Checks the install both as Nitro and as the one holding this mission, so a base
                // mission run on the Nitro tile fails.
                Check(Same(m1.InstallPath, _nitroDir) && new GameInstall(_nitroDir).IsNitro && new GameInstall(_nitroDir).FindMission(m1.MissionName ?? "") != null, "Nitro mission " + m1.MissionName + " built from the Nitro install");
                Shot("5_nitro_mission");
                GameSwitch.ToChooser(GetTree());
                Next(); break;

            case 6:                                         // back to the chooser, Base this time
                if (Ch is not { } ch3 || GameChooser.Loading || !Wait(20)) break;
                Shot("6_chooser_after_second_switch");
                ch3.Pick(GogGame.I76);
                Next(); break;

            case 7:                                         // the base menus again — Controls back on Base
                if (Sh is not { } b2 || !Wait(60)) break;
                Check(!b2.Install.IsNitro && Same(M.InstallPath, _baseDir) && Same(Controls.InstallDir, _baseDir), "base menu again on the base install");
                Shot("7_base_menu_again");
                // Step 200 matches no case, so the probe idles while Quit takes effect.
                Finish(); _step = 200; break;

            case 100: Finish(); _step = 200; break;
        }
    }
}
