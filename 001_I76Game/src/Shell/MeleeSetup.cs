using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Shell
{
    /// <summary>The melee picker's choices, remembered between visits — the world's and
    /// car's.</summary>
    public sealed class MeleeSetup
    {
        private const string Path = "user://melee.cfg";
        public int Area { get; set; }
        public int Model { get; set; }
        public int Variant { get; set; } = 1;
        public int Drivers { get; set; } = 2;
        public string Game { get; set; } = "Unnamed";
        public string Driver { get; set; } = "Unnamed";
        public int NitroKind { get; set; }
        public string NitroArena { get; set; } = "";
        public string CoopArena { get; set; } = "";
        /// <summary>Whether to host a co-op server.</summary>
        public bool CoopHost { get; set; }
        public int Bots { get; set; }
        public List<string> BotCars { get; set; } = new();
        public int BotSkill { get; set; } = 1;
        /// <summary>The host's tick rate (0 = the default).</summary>
        public int HostRate { get; set; }
        /// <summary>The host's turret switch.</summary>
        public bool HostTurrets { get; set; }
        /// <summary>The host's number of drivers.</summary>
        public int HostDrivers { get; set; } = DefaultHostDrivers;
        /// <summary>The host's drivers when nothing was stored.</summary>
        public const int DefaultHostDrivers = 4;
        /// <summary>The stored count clamped to 1-32, or the default when none was
        /// stored.</summary>
        public static int HostDriversFrom(int? stored)
            => Math.Clamp(stored ?? DefaultHostDrivers, 1, 32);
        /// <summary>The nitro driver count.</summary>
        public int NitroDrivers { get; set; }

        /// <summary>The count alone, without the rest of the setup.</summary>
        public static void SaveNitroDrivers(int drivers)
        {
            var c = new ConfigFile();
            // The existing file is loaded first so its other keys survive the save; if that load
            // fails, the saved file holds only this key.
            c.Load(Path);
            c.SetValue("melee", "nitro_drivers", drivers);
            c.Save(Path);
        }

        public static MeleeSetup Load()
        {
            var s = new MeleeSetup();
            var c = new ConfigFile();
            // A missing or unreadable file leaves every property at its initializer value.
            if (c.Load(Path) != Error.Ok) return s;
            s.Area = (int)c.GetValue("melee", "area", 0);
            s.Model = (int)c.GetValue("melee", "model", 0);
            s.Variant = (int)c.GetValue("melee", "variant", 1);
            s.Drivers = (int)c.GetValue("melee", "drivers", 2);
            s.Game = (string)c.GetValue("melee", "game", "Unnamed");
            s.Driver = (string)c.GetValue("melee", "driver", "Unnamed");
            s.NitroKind = (int)c.GetValue("melee", "nitro_kind", 0);
            s.NitroArena = (string)c.GetValue("melee", "nitro_arena", "");
            s.CoopArena = (string)c.GetValue("melee", "coop_arena", "");
            s.CoopHost = (bool)c.GetValue("melee", "coop_host", false);
            // Bots is clamped to 0–63, the same cap that Take(63) puts on BotCars.
            s.Bots = Math.Clamp((int)c.GetValue("melee", "bots", 0), 0, 63);
            // The stored string is comma-joined, so "a.vcf,,b.vcf," becomes ["a.vcf","","b.vcf"]:
            // inner blanks stay as empty slots and only trailing blanks are dropped. An absent key
            // gives [""], which the loop below empties.
            s.BotCars = ((string)c.GetValue("melee", "bot_cars", "")).Split(',')
                .Select(x => x.Trim()).Take(63).ToList();
            while (s.BotCars.Count > 0 && s.BotCars[^1].Length == 0) s.BotCars.RemoveAt(s.BotCars.Count - 1);
            // Out-of-range skills snap to the nearest end, so 5 becomes 2 and -1 becomes 0.
            s.BotSkill = Math.Clamp((int)c.GetValue("melee", "bot_skill", 1), 0, 2);
            s.NitroDrivers = Math.Max(0, (int)c.GetValue("melee", "nitro_drivers", 0));
            // A stored rate is kept only when SimRate.IsOffered accepts it; otherwise it falls
            // back to 0, the default.
            s.HostRate = I76.Sim.Session.SimRate.IsOffered((int)c.GetValue("melee", "host_rate", 0))
                ? (int)c.GetValue("melee", "host_rate", 0) : 0;
            s.HostTurrets = (bool)c.GetValue("melee", "host_turrets", false);
            // HasSectionKey tells an absent key from a stored one. Absent gives 4, a stored 0
            // clamps to 1, and 50 clamps to 32.
            s.HostDrivers = HostDriversFrom(
                c.HasSectionKey("melee", "host_drivers") ? (int)c.GetValue("melee", "host_drivers") : null);
            return s;
        }

        public void Save()
        {
            // Because the file is new, a key skipped below disappears from disk, and Load then
            // supplies that key's default.
            var c = new ConfigFile();
            c.SetValue("melee", "area", Area);
            c.SetValue("melee", "model", Model);
            c.SetValue("melee", "variant", Variant);
            c.SetValue("melee", "drivers", Drivers);
            c.SetValue("melee", "game", Game);
            c.SetValue("melee", "driver", Driver);
            c.SetValue("melee", "nitro_kind", NitroKind);
            c.SetValue("melee", "nitro_arena", NitroArena);
            if (CoopArena.Length > 0) c.SetValue("melee", "coop_arena", CoopArena);
            if (CoopHost) c.SetValue("melee", "coop_host", true);
            if (Bots > 0) c.SetValue("melee", "bots", Bots);
            if (BotCars.Any(x => x.Length > 0)) c.SetValue("melee", "bot_cars", string.Join(",", BotCars));
            // Skill 1 is left out because Load's fallback for a missing key is 1.
            if (BotSkill != 1) c.SetValue("melee", "bot_skill", BotSkill);
            if (HostRate > 0) c.SetValue("melee", "host_rate", HostRate);
            if (HostTurrets) c.SetValue("melee", "host_turrets", true);
            // Always written, even at its default.
            c.SetValue("melee", "host_drivers", HostDrivers);
            // A count of 0 is left out, and Load reads the missing key back as 0.
            if (NitroDrivers > 0) c.SetValue("melee", "nitro_drivers", NitroDrivers);
            c.Save(Path);
        }
    }
}
