/*
 * Keeps the options that last between sessions in a Godot ConfigFile and moves them between that
 * file, this object and a few static switches. Load starts from a default instance and reads each
 * key over it, applying version gates, clamps and parsers, then copies three values into static
 * switches. Save builds a fresh ConfigFile that always holds some keys and holds others only when
 * they differ from their defaults, then overwrites the file. Play options and difficulty are kept
 * per game, under "shell" or "nitro" as chosen by the static Nitro flag, so Nitro must be set
 * before Load or Save is called. ApplyTo copies the play option bits, difficulty and turret slew
 * into a Combat.
 */
using System;
using Godot;
using I76.Formats.Imaging;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Game.Boot;
using I76.Game.Assets;
using I76.Game.Sim;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Views;
using I76.Sim.Weapons;
using Environment = System.Environment;

namespace I76.Game.Shell;

/// <summary>The options that outlive a session, kept in a ConfigFile: a missing key keeps its
/// default, and most keys are only written when they differ from it.</summary>
public sealed class ShellSettings
{
    const string Path = "user://shell.cfg";

    /// <summary>The settings file's format version; older files are upgraded on load.</summary>
    public const int Version = 13;

    /// <summary>Whether the nitro pack is the loaded game: its play options are kept under their
    /// own section.</summary>
    public static bool Nitro { get; set; }

    /// <summary>
    /// Cloned so that the version upgrades in Load, which write slots 8, 13 and 14, never change
    /// the shared DefaultGraphics array.
    /// </summary>
    public byte[] Graphics { get; } = (byte[])DefaultGraphics.Clone();

    /// <summary>
    /// Four slider levels, saved and loaded only as a whole array of exactly four; slot 0 drives
    /// MusicDb.
    /// </summary>
    public byte[] Audio { get; } = { 8, 8, 8, 8 };

    /// <summary>The Play Options bits, recorded under the main shell or the nitro pack, so switching
    /// packs shows each game its own.</summary>
    public int PlayOptions { get; set; }
    /// <summary>The difficulty, per game and saved with the play options; clamped to 0 - 2.</summary>
    public int Difficulty { get; set; }

    public bool ModernPhysics { get; set; }

    public bool HdMenuArt { get; set; } = true;
    public bool HiFiAudio { get; set; } = true;
    public bool AssistedSteering { get; set; } = true;
    public bool ForceFeedback { get; set; } = true;
    public RumbleMode RumbleMode { get; set; }
    public int RumbleStrength { get; set; } = 100;
    /// <summary>
    /// Holds the rate's label rather than an index. Load passes a stored label through
    /// SimRate.FromLabel before keeping its Label.
    /// </summary>
    public int SimRate { get; set; } = I76.Sim.Session.SimRate.Default.Label;

    public bool SimRateWarned { get; set; }

    public bool AutoReverse { get; set; }

    /// <summary>Only a stored "true" turns it on; a file without the key reads as off.</summary>
    public static bool AutoReverseFrom(bool? stored) => stored == true;

    public bool Look1997 { get; set; }

    public bool Checkpoints { get; set; }
    public bool DeveloperTools { get; set; }
    public bool DevFps { get; set; }
    /// <summary>"1"/"true"/"on"/"yes" - the words that turn a switch on.</summary>
    public static bool DeveloperWord(string word)
    {
        // A null word trims to null, matches none of the patterns and gives false. Bool values
        // stored in the file reach here through ToString and are lowercased before the match.
        string w = word?.Trim().ToLowerInvariant();
        return w is "true" or "1" or "on" or "yes";
    }
    public bool SoftwareRenderer { get; set; }
    public bool PaletteGrade { get; set; }
    /// <summary>
    /// Save writes this through CrashBlurMode.Word and omits it when the value is 1.
    /// </summary>
    public int CrashBlur { get; set; } = 1;
    public bool HiddenContent { get; set; }
    public bool MouseInvertY { get; set; }
    public bool MouseCockpit { get; set; }

    public bool ChaseCrosshair { get; set; }

    public bool Turrets1997 { get; set; }

    public bool SkipIntro { get; set; }
    /// <summary>A file written before the current version reads as off; otherwise only a stored
    /// "true" turns it on.</summary>
    public static bool SkipIntroFrom(int version, bool? stored) =>
        version >= Version && stored == true;

    public bool WheelCycleWeapon { get; set; }

    /// <summary>
    /// An index into RenderScale.Percents rather than a percentage; Save writes nothing when it is
    /// 0.
    /// </summary>
    public int RenderScale { get; set; }

    /// <summary>
    /// An index into ViewFov.Across; Save skips index 0, and Load turns the stored value back into
    /// an index with ViewFov.Parse.
    /// </summary>
    public int FieldOfView { get; set; }
    public bool KeepMouseInWindow { get; set; }
    /// <summary>
    /// Indexes MapDownloadNames; Load clamps it to 0 - 2.
    /// </summary>
    public int MapDownloads { get; set; }

    public bool IgnitionStaysOn { get; set; }
    public bool HostCrosshair { get; set; }
    public bool HostTurrets1997 { get; set; }

    public bool UnlimTurrets { get; set; }
    public bool LogFile { get; set; }

    public bool CbRadio { get; set; } = true;
    public bool CbVoice { get; set; } = true;
    public string CbMic { get; set; } = "";
    /// <summary>
    /// Clamped to 0 - 2 on load, and forced to 1 for files before version 10.
    /// </summary>
    public int Vegetation { get; set; } = 1;
    public int DrawDistance { get; set; } = 1;

    /// <summary>
    /// One name for each value of MapDownloads, so the array length must stay in step with the
    /// clamp in Load.
    /// </summary>
    public static readonly string[] MapDownloadNames = { "Ask", "Always", "Never" };

    /// <summary>
    /// Slots 13 and 14 are restored from here for files before version 2, and slot 8 for files
    /// before version 3.
    /// </summary>
    public static readonly byte[] DefaultGraphics = { 5, 1, 0, 1, 1, 1, 1, 2, 2, 1, 1, 1, 3, 2, 1, 1 };

    public bool ShareMaps { get; set; } = true;
    public bool CarReset { get; set; } = true;
    public bool LampRamp { get; set; } = true;
    public int LampHalo { get; set; } = 65;

    public RendererChoice Renderer { get; set; }
    public string Resolution { get; set; } = "";
    /// <summary>
    /// A level passed through FrameLimit rather than a frame count: Save writes
    /// FrameLimit.Fps(MaxFps), and Load maps the stored number back with FrameLimit.Parse.
    /// </summary>
    public int MaxFps { get; set; } = 7;
    public bool VSync { get; set; } = true;
    public bool Dash3D { get; set; } = true;
    public int MuzzleReach { get; set; } = 100;
    /// <summary>
    /// A level clamped to the range of MouseLook.Names. When the file has no mouse_sensitivity key,
    /// it also sets the sensitivity.
    /// </summary>
    public int MouseCamera { get; set; } = 2;
    public float MouseSensitivity { get; set; } = 1f;
    public bool BriefingWhileLoading { get; set; } = true;
    public bool UpdateCheck { get; set; } = true;
    public bool CoopOwnCar { get; set; } = true;
    public bool BrushImpacts { get; set; } = true;
    public bool CarInteriors { get; set; } = true;
    public bool CameraReturn { get; set; } = true;
    public bool ZoomReset { get; set; } = true;
    public bool NetNames { get; set; } = true;
    public int CoopScale { get; set; }
    public bool CoopRollingStart { get; set; }
    public bool EditorMusic { get; set; } = true;

    /// <summary>
    /// On load this must match one of CoopSetup.DamageFactors exactly, or it falls back to 1.
    /// </summary>
    public float CoopDamage { get; set; } = 1f;

    public bool Garage3D { get; set; } = true;

    /// <summary>
    /// Null means no seed is stored. Save writes it as a long, and Load reads it back through a
    /// long cast before narrowing to uint, so the full unsigned range survives the round trip.
    /// </summary>
    public uint? Seed { get; set; }
    public string Telemetry { get; set; }
    public string TelemetryFormat { get; set; }

    /// <summary>The music level in decibels from the first sound slider; below 2 it is silent.</summary>
    public float MusicDb => Audio[0] >= 2 ? -8f + (Audio[0] - 8) * 2f : -80f;

    /// <summary>
    /// Reads bit 4 for unlimited ammo, bit 8 for unlimited armour and bit 16 for unlimited chassis.
    /// Armour and chassis are set only when the Combat's damage object is a DamageModel.
    /// </summary>
    public void ApplyTo(Combat c)
    {
        // Unlimited ammo stays off in a net session whatever the bit says.
        c.UnlimitedAmmo = (PlayOptions & 4) != 0 && !c.NetSession;
        if (c.Damage is DamageModel model)
        {
            model.UnlimitedArmour = (PlayOptions & 8) != 0;
            model.UnlimitedChassis = (PlayOptions & 16) != 0;
        }
        // A net session always gets difficulty 1. Otherwise a stored 5 becomes 2 and a stored -1
        // becomes 0.
        c.Difficulty = c.NetSession ? 1 : Math.Clamp(Difficulty, 0, 2);
        // In a net session or a remote simulation, TurretSlew1997 is left as the Combat already
        // has it.
        if (!c.NetSession && !c.RemoteSim)
            c.TurretSlew1997 = Turrets1997;
    }

    /// <summary>
    /// Every key is read with a fallback default, so a file that lacks any key still loads. Some
    /// keys also depend on the file's version, which picks which upgrade gates apply.
    /// </summary>
    public static ShellSettings Load()
    {
        var s = new ShellSettings();
        var c = new ConfigFile();
        // With a missing or unreadable file the defaults are returned at once, and the static
        // switches set at the end of Load are not touched.
        if (c.Load(Path) != Error.Ok)
            return s;

        // An array of any other length is ignored and the default graphics stay in place.
        byte[] graphics = (byte[])c.GetValue("shell", "graphics", s.Graphics);
        if (graphics.Length == 16)
            Array.Copy(graphics, s.Graphics, 16);
        // A file without a version reads as 1, so every gate below applies: slots 13, 14 and 8 are
        // reset, HdMenuArt and ForceFeedback are forced on, and Look1997 and Checkpoints are
        // forced off.
        int version = (int)c.GetValue("shell", "version", 1);
        if (version < 2)
        {
            s.Graphics[13] = DefaultGraphics[13];
            s.Graphics[14] = DefaultGraphics[14];
        }
        if (version < 3)
            s.Graphics[8] = DefaultGraphics[8];
        byte[] audio = (byte[])c.GetValue("shell", "audio", s.Audio);
        if (audio.Length == 4)
            Array.Copy(audio, s.Audio, 4);

        (s.PlayOptions, s.Difficulty) = PlayProfile.Resolve(Nitro, ReadPlay(Nitro ? "nitro" : "shell"), ReadPlay("shell"));
        // The remaining port keys mostly read with the same default their property starts with.
        // This way a key that Save left out because it held its default reads back unchanged.
        s.ModernPhysics = (bool)c.GetValue("port", "modern_physics", false);
        // Files before version 4 turn HD menu art on whatever they store.
        s.HdMenuArt = version < 4 || (bool)c.GetValue("port", "hd_menu_art", true);
        // Null is passed when the key is absent, and AutoReverseFrom turns only a stored true into
        // on.
        s.AutoReverse = AutoReverseFrom(c.HasSectionKey("port", "auto_reverse")
            ? (bool)c.GetValue("port", "auto_reverse") : null);
        s.Look1997 = version >= 6 && (bool)c.GetValue("port", "look_1997", false);
        s.ForceFeedback = version < 7 || (bool)c.GetValue("port", "force_feedback", true);
        // The parse ignores case because Save writes the name in lowercase. An unknown word falls
        // back to default(RumbleMode).
        s.RumbleMode = Enum.TryParse((string)c.GetValue("port", "rumble", "original"), true, out RumbleMode rumble)
            ? rumble : default;
        s.RumbleStrength = I76.Formats.Input.RumbleStrength.Clamp((int)c.GetValue("port", "rumble_strength", 100));
        // Files before version 8 get the default rate even if they store one.
        s.SimRate = version >= 8
            ? I76.Sim.Session.SimRate.FromLabel((int)c.GetValue("port", "sim_rate", I76.Sim.Session.SimRate.Default.Label)).Label
            : I76.Sim.Session.SimRate.Default.Label;
        s.SimRateWarned = (bool)c.GetValue("port", "sim_rate_warned", false);
        s.Checkpoints = version >= 9 && (bool)c.GetValue("port", "checkpoints", false);
        s.Vegetation = version < 10 ? 1 : Math.Clamp((int)c.GetValue("port", "vegetation", 1), 0, 2);
        s.Dash3D = (bool)c.GetValue("port", "dash_3d", true);
        // Null is passed when the key is absent, so DrawDistance.Parse chooses the value for a
        // file that lacks the key.
        s.DrawDistance = I76.Formats.Imaging.DrawDistance.Parse(c.HasSectionKey("port", "draw_distance")
            ? (int)c.GetValue("port", "draw_distance") : null);
        s.SoftwareRenderer = (bool)c.GetValue("port", "software_renderer", false);
        s.PaletteGrade = (bool)c.GetValue("port", "palette_grade", false);
        s.CrashBlur = CrashBlurMode.Parse((string)c.GetValue("port", "crash_blur", "on"));
        // Read before the sensitivity, because a file with no mouse_sensitivity key derives the
        // sensitivity from this level.
        s.MouseCamera = Math.Clamp((int)c.GetValue("port", "mouse_camera", 2), 0, MouseLook.Names.Length - 1);
        s.MouseSensitivity = c.HasSectionKey("port", "mouse_sensitivity")
            ? MouseLook.ClampSensitivity((float)c.GetValue("port", "mouse_sensitivity", 1f))
            : MouseLook.SensitivityFromLevel(s.MouseCamera);
        s.MouseInvertY = (bool)c.GetValue("port", "mouse_invert_y", false);
        s.MouseCockpit = (bool)c.GetValue("port", "mouse_cockpit", false);
        s.ChaseCrosshair = (bool)c.GetValue("port", "chase_crosshair", false);
        s.BriefingWhileLoading = (bool)c.GetValue("port", "briefing_while_loading", true);
        s.WheelCycleWeapon = (bool)c.GetValue("port", "wheel_cycle_weapon", false);
        // For a file older than Version, SkipIntroFrom reads the switch as off even when the file
        // stores true.
        s.SkipIntro = SkipIntroFrom(version, c.HasSectionKey("port", "skip_intro")
            ? (bool)c.GetValue("port", "skip_intro") : null);
        // Without an assisted_steering key, the value is worked out from the keyboard_steering
        // key, read as a string.
        s.AssistedSteering = c.HasSectionKey("port", "assisted_steering")
            ? (bool)c.GetValue("port", "assisted_steering", true)
            : KeyStick.AssistedFromKeyboardSteering(c.GetValue("port", "keyboard_steering", "").ToString());
        (int, int)? size = WindowSizes.Parse((string)c.GetValue("port", "resolution", ""));
        // A resolution that WindowSizes cannot parse becomes an empty string. A parsed one is
        // formatted again, so the stored text always comes out in WindowSizes' own format.
        s.Resolution = size is { } wh ? WindowSizes.Format(wh.Item1, wh.Item2) : "";
        // The file holds a percentage, defaulting to 100, which Parse turns into the index that
        // Save converts back.
        s.RenderScale = I76.Game.Boot.RenderScale.Parse((int)c.GetValue("port", "render_scale", 100));
        s.FieldOfView = ViewFov.Parse((int)c.GetValue("port", "fov", 90));
        s.MaxFps = FrameLimit.Parse(c.HasSectionKey("port", "max_fps")
            ? (int)c.GetValue("port", "max_fps") : null);
        s.VSync = (bool)c.GetValue("port", "vsync", true);
        s.KeepMouseInWindow = (bool)c.GetValue("port", "keep_mouse_in_window", false);
        // The seed and telemetry values stay null unless their keys are present, and Save writes
        // them only when they are set.
        if (c.HasSectionKey("port", "seed"))
            s.Seed = (uint)(long)c.GetValue("port", "seed");
        if (c.HasSectionKey("port", "telemetry"))
            s.Telemetry = (string)c.GetValue("port", "telemetry");
        if (c.HasSectionKey("port", "telemetry_format"))
            s.TelemetryFormat = (string)c.GetValue("port", "telemetry_format");
        s.MapDownloads = Math.Clamp((int)c.GetValue("port", "map_downloads", 0), 0, 2);
        s.ShareMaps = (bool)c.GetValue("port", "share_maps", true);
        s.CarReset = (bool)c.GetValue("port", "car_reset", true);
        s.IgnitionStaysOn = (bool)c.GetValue("port", "ignition_stays_on", false);
        s.CbRadio = (bool)c.GetValue("port", "cb_radio", true);
        s.HostCrosshair = (bool)c.GetValue("port", "host_crosshair", false);
        // The slew is stored as a year number. Only 1997 selects it, and any other number,
        // including a missing key read as 1998, turns it off.
        s.Turrets1997 = (int)c.GetValue("port", "turret_slew", 1998) == 1997;
        s.HostTurrets1997 = (int)c.GetValue("port", "host_turret_slew", 1998) == 1997;
        s.CbVoice = (bool)c.GetValue("port", "cb_voice", true);
        s.CbMic = (string)c.GetValue("port", "cb_mic", "");
        s.HiddenContent = (bool)c.GetValue("port", "hidden_content", false);
        // The environment variable set to "1" turns this on whatever the file says, and the next
        // Save then writes it to the file.
        s.UnlimTurrets = (bool)c.GetValue("port", "unlim_turrets", false)
            || Environment.GetEnvironmentVariable("I76_UNLIM_TURRETS") == "1";
        s.UpdateCheck = (bool)c.GetValue("port", "update_check", true);
        s.CoopOwnCar = (bool)c.GetValue("port", "coop_own_car", true);
        // Godot returns floating-point values as double, so the value is narrowed to float before
        // the exact match against CoopSetup.DamageFactors.
        float damage = (float)(double)c.GetValue("port", "coop_damage", 1d);
        s.CoopDamage = Array.IndexOf(CoopSetup.DamageFactors, damage) >= 0 ? damage : 1f;
        // Clamped to 0 - 3; for example, a stored 7 becomes 3.
        s.CoopScale = Math.Clamp((int)c.GetValue("port", "coop_scale", 0), 0, 3);
        s.CoopRollingStart = (bool)c.GetValue("port", "coop_rolling_start", false);
        s.Garage3D = (bool)c.GetValue("port", "garage_3d", true);
        // Any stored value except "off", in any case, leaves impacts on. ToString lets either a
        // bool or a string stored under the key be read.
        s.BrushImpacts = !string.Equals(c.GetValue("port", "brush_impacts", "on").ToString(), "off",
            StringComparison.OrdinalIgnoreCase);
        // The environment variable set to "0" forces interiors off, and the next Save then writes
        // false.
        s.CarInteriors = (bool)c.GetValue("port", "car_interiors", true)
            && Environment.GetEnvironmentVariable("I76_CAR_INTERIORS") != "0";
        s.CameraReturn = (bool)c.GetValue("port", "camera_return", true);
        s.ZoomReset = (bool)c.GetValue("port", "zoom_reset", true);
        s.NetNames = (bool)c.GetValue("port", "net_names", true);
        s.EditorMusic = (bool)c.GetValue("port", "editor_music", true);
        s.LogFile = (bool)c.GetValue("port", "log_file", false);
        // Either key can turn the tools on with any word that DeveloperWord accepts. Save writes
        // only the "developer" key.
        s.DeveloperTools = DeveloperWord(c.GetValue("port", "developer", false).ToString())
            || DeveloperWord(c.GetValue("port", "developer_tools", false).ToString());
        s.DevFps = (bool)c.GetValue("port", "dev_fps", false);
        s.MuzzleReach = I76.Game.Sim.MuzzleReach.Parse(c.GetValue("port", "muzzle_reach", "").ToString());
        s.LampRamp = !string.Equals(c.GetValue("port", "lamp_ramp", "on").ToString(), "off",
            StringComparison.OrdinalIgnoreCase);
        s.LampHalo = I76.Game.Sim.LampHalo.Parse(c.GetValue("port", "lamp_halo", "").ToString());
        s.Renderer = Enum.TryParse((string)c.GetValue("port", "renderer", "Auto"), true, out RendererChoice renderer)
            ? renderer : default;
        // The file key is hd_sounds, not a name matching the property.
        s.HiFiAudio = (bool)c.GetValue("port", "hd_sounds", true);

        // These static switches carry the loaded choices to their subsystems. They are set only
        // when a file was loaded.
        HdAssets.Enabled = s.HdMenuArt;
        I76.Game.Assets.HiFiAudio.Enabled = s.HiFiAudio;
        SimDriver.AssistedSteering = s.AssistedSteering;
        return s;

        (int, int)? ReadPlay(string section)
        {
            // Null means the section has neither key. If only one of the pair is present, the
            // other reads as 0.
            if (!c.HasSectionKey(section, "play") && !c.HasSectionKey(section, "difficulty"))
                return null;
            return ((int)c.GetValue(section, "play", 0), (int)c.GetValue(section, "difficulty", 0));
        }
    }

    /// <summary>
    /// A new ConfigFile is built, so any key this method does not write disappears from the file
    /// when it is saved. The only keys carried over are the other game's play and difficulty.
    /// </summary>
    public void Save()
    {
        var c = new ConfigFile();
        // Stamps the current Version, so the next Load skips every upgrade gate and trusts the
        // stored values.
        c.SetValue("shell", "version", Version);
        // Vegetation, draw distance, checkpoints, force feedback, sim rate, auto reverse, mouse
        // settings, max fps, vsync, HD menu art and the sound and graphics arrays are always
        // written. Most other keys are written only when they differ from their defaults.
        c.SetValue("port", "vegetation", Vegetation);
        c.SetValue("port", "draw_distance", DrawDistance);
        c.SetValue("port", "checkpoints", Checkpoints);
        c.SetValue("port", "force_feedback", ForceFeedback);
        if (RumbleMode != default)
            c.SetValue("port", "rumble", RumbleMode.ToString().ToLowerInvariant());
        if (RumbleStrength != 100)
            c.SetValue("port", "rumble_strength", RumbleStrength);
        c.SetValue("port", "sim_rate", SimRate);
        if (SimRateWarned)
            c.SetValue("port", "sim_rate_warned", true);
        c.SetValue("port", "auto_reverse", AutoReverse);
        if (Look1997)
            c.SetValue("port", "look_1997", true);
        if (!Dash3D)
            c.SetValue("port", "dash_3d", false);
        if (SoftwareRenderer)
            c.SetValue("port", "software_renderer", true);
        if (PaletteGrade)
            c.SetValue("port", "palette_grade", true);
        if (CrashBlur != 1)
            c.SetValue("port", "crash_blur", CrashBlurMode.Word(CrashBlur));
        c.SetValue("port", "mouse_camera", MouseCamera);
        // Clamped before writing, so an out-of-range value set at run time is never stored.
        c.SetValue("port", "mouse_sensitivity", MouseLook.ClampSensitivity(MouseSensitivity));
        if (MouseInvertY)
            c.SetValue("port", "mouse_invert_y", true);
        if (MouseCockpit)
            c.SetValue("port", "mouse_cockpit", true);
        if (ChaseCrosshair)
            c.SetValue("port", "chase_crosshair", true);
        if (!BriefingWhileLoading)
            c.SetValue("port", "briefing_while_loading", false);
        if (WheelCycleWeapon)
            c.SetValue("port", "wheel_cycle_weapon", true);
        if (SkipIntro)
            c.SetValue("port", "skip_intro", true);
        if (!AssistedSteering)
            c.SetValue("port", "assisted_steering", false);
        if (Resolution.Length > 0)
            c.SetValue("port", "resolution", Resolution);
        // The index is clamped before it is used to look up the percentage, so an out-of-range
        // index writes the nearest end of RenderScale.Percents instead of failing.
        if (RenderScale != 0)
        {
            int[] percents = I76.Game.Boot.RenderScale.Percents;
            c.SetValue("port", "render_scale", percents[Math.Clamp(RenderScale, 0, percents.Length - 1)]);
        }
        if (FieldOfView != 0)
            c.SetValue("port", "fov", ViewFov.Across[Math.Clamp(FieldOfView, 0, ViewFov.Across.Length - 1)]);
        c.SetValue("port", "max_fps", FrameLimit.Fps(MaxFps));
        c.SetValue("port", "vsync", VSync);
        if (KeepMouseInWindow)
            c.SetValue("port", "keep_mouse_in_window", true);
        if (DeveloperTools)
            c.SetValue("port", "developer", true);
        if (DevFps)
            c.SetValue("port", "dev_fps", true);
        if (MuzzleReach != 100)
            c.SetValue("port", "muzzle_reach", MuzzleReach);
        if (!LampRamp)
            c.SetValue("port", "lamp_ramp", "off");
        if (LampHalo != 65)
            c.SetValue("port", "lamp_halo", LampHalo);
        c.SetValue("port", "hd_menu_art", HdMenuArt);
        if (!HiFiAudio)
            c.SetValue("port", "hd_sounds", false);
        c.SetValue("shell", "graphics", Graphics);
        c.SetValue("shell", "audio", Audio);

        // The other game's play options are carried over from the file as it stands.
        var old = new ConfigFile();
        // If no readable file exists yet, the other game has no play options to carry, and its
        // section is not written.
        if (old.Load(Path) == Error.Ok)
        {
            string other = Nitro ? "shell" : "nitro";
            foreach (string key in new[] { "play", "difficulty" })
            {
                if (old.HasSectionKey(other, key))
                    c.SetValue(other, key, old.GetValue(other, key));
            }
        }
        string section = Nitro ? "nitro" : "shell";
        // The current game's bits go through PlayProfile.Mask before they are stored under its own
        // section.
        c.SetValue(section, "play", PlayProfile.Mask(Nitro, PlayOptions));
        c.SetValue(section, "difficulty", Difficulty);
        if (ModernPhysics)
            c.SetValue("port", "modern_physics", true);
        if (Seed is uint seed)
            c.SetValue("port", "seed", (long)seed);
        if (!string.IsNullOrEmpty(Telemetry))
            c.SetValue("port", "telemetry", Telemetry);
        if (!string.IsNullOrEmpty(TelemetryFormat))
            c.SetValue("port", "telemetry_format", TelemetryFormat);
        if (MapDownloads != 0)
            c.SetValue("port", "map_downloads", MapDownloads);
        if (!ShareMaps)
            c.SetValue("port", "share_maps", false);
        if (!CarReset)
            c.SetValue("port", "car_reset", false);
        if (IgnitionStaysOn)
            c.SetValue("port", "ignition_stays_on", true);
        if (!CbRadio)
            c.SetValue("port", "cb_radio", false);
        if (HostCrosshair)
            c.SetValue("port", "host_crosshair", true);
        if (Turrets1997)
            c.SetValue("port", "turret_slew", 1997);
        if (HostTurrets1997)
            c.SetValue("port", "host_turret_slew", 1997);
        if (!CbVoice)
            c.SetValue("port", "cb_voice", false);
        if (CbMic.Length > 0)
            c.SetValue("port", "cb_mic", CbMic);
        if (HiddenContent)
            c.SetValue("port", "hidden_content", true);
        if (UnlimTurrets)
            c.SetValue("port", "unlim_turrets", true);
        if (!UpdateCheck)
            c.SetValue("port", "update_check", false);
        if (!CoopOwnCar)
            c.SetValue("port", "coop_own_car", false);
        // Written as a double, which is the type Load reads back before the exact factor check.
        if (CoopDamage != 1f)
            c.SetValue("port", "coop_damage", (double)CoopDamage);
        if (CoopScale != 0)
            c.SetValue("port", "coop_scale", CoopScale);
        if (CoopRollingStart)
            c.SetValue("port", "coop_rolling_start", true);
        if (!Garage3D)
            c.SetValue("port", "garage_3d", false);
        if (!BrushImpacts)
            c.SetValue("port", "brush_impacts", "off");
        if (!CarInteriors)
            c.SetValue("port", "car_interiors", false);
        if (!CameraReturn)
            c.SetValue("port", "camera_return", false);
        if (!ZoomReset)
            c.SetValue("port", "zoom_reset", false);
        if (!NetNames)
            c.SetValue("port", "net_names", false);
        if (!EditorMusic)
            c.SetValue("port", "editor_music", false);
        if (LogFile)
            c.SetValue("port", "log_file", true);
        if (Renderer != default)
            c.SetValue("port", "renderer", Renderer.ToString());
        c.Save(Path);
        StartupSettings.Write(LogFile, Renderer, MicNames.OpensInput(CbMic));
    }
}
