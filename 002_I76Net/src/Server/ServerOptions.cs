using I76.Formats.Imaging;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Trip;

namespace I76.Server;

/// <summary>How a hosted game is set up: the arena or co-op mission, the seats, the rules and
/// what the host allows. Every field has the dedicated server's default.</summary>
public sealed record ServerOptions
{
    public string Install { get; init; } = "";
    public string Arena { get; init; } = "m05";
    /// <summary>The co-op mission, played in place of an arena; null for a melee.</summary>
    public string? Coop { get; init; }
    /// <summary>A co-op game waits in a lobby until its players are ready.</summary>
    public bool Lobby { get; init; }
    public int LobbyMinPlayers { get; init; } = 1;
    public IReadOnlyList<string> Rotation { get; init; } = [];
    /// <summary>Rounds repeat: a finished round is followed by the next after <see cref="RoundPause"/> seconds.</summary>
    public bool Rounds { get; init; } = true;
    public int RoundPause { get; init; } = 15;
    public MeleeKind Kind { get; init; }
    public MeleeGoal Goal { get; init; }
    public int GoalValue { get; init; }
    public int CtfTeams { get; init; } = 2;
    public int Port { get; init; } = Net.Protocol.DefaultPort;
    /// <summary>The server runs inside a game that plays on it (a listen server).</summary>
    public bool ListenHost { get; init; }
    public int MaxPlayers { get; init; } = 32;
    public long UploadBytesPerSecond { get; init; }
    /// <summary>Computer-driven cars of the arena's own roster.</summary>
    public int Ai { get; init; }
    /// <summary>Bots: computer players that hold a seat and score like a player.</summary>
    public int Bots { get; init; }
    /// <summary>The car of bot N at index N-1: a car spec, or "", "-" or "random" for a car of <see cref="BotCars"/>.</summary>
    public IReadOnlyList<string> BotChoices { get; init; } = [];
    public BotSkill BotSkill { get; init; } = BotSkill.Normal;
    /// <summary>The cars bots drive when none is chosen for them.</summary>
    public IReadOnlyList<string> BotCars { get; init; } = ["vppirna1.vcf", "vcgcour1.vcf", "valepre1.vcf", "vfypony1.vcf", "vdstag1.vcf"];
    /// <summary>The cars the arena's AI drivers take.</summary>
    public IReadOnlyList<string> AiCars { get; init; } = ["vppirna1.vcf", "vcgcour1.vcf", "vdstag1.vcf"];
    /// <summary>A car's paint when its driver sent none; null leaves it unpainted.</summary>
    public Func<string, CarPaint?>? PaintOfCar { get; init; }
    public bool TeamPlay { get; init; }
    public int MaxScore { get; init; }
    public float TimeLimit { get; init; }
    public int Seed { get; init; } = 1;
    public string Name { get; init; } = "I76 melee";
    public string Password { get; init; } = "";
    public WeaponRestrictions Restrictions { get; init; } = WeaponRestrictions.None;
    public bool AllowHidden { get; init; }
    public bool AllowTurrets { get; init; }
    public bool AllowCarReset { get; init; } = true;
    public bool AllowCb { get; init; } = true;
    public bool AllowCrosshair { get; init; }
    public float CoopDamage { get; init; } = 1f;
    public int CoopScale { get; init; }
    public bool CoopRollingStart { get; init; }
    public bool IgnitionStaysOn { get; init; }
    public bool Turrets1997 { get; init; }
    public bool InviteOnly { get; init; }
    /// <summary>The players may name a successor that carries the game on when this host leaves.</summary>
    public bool HostMigration { get; init; }
    public SimRate Rate { get; init; } = SimRate.Default;
    public bool ShareMaps { get; init; } = true;
    public long MapMaxBytes { get; init; } = 16L * 1024 * 1024;
    public long MapBytesPerSecond { get; init; } = 256 * 1024;
    public long MapTotalBytesPerSecond { get; init; } = 1024 * 1024;

    /// <summary>The kind of game an arena's file makes, and its team count: .rac races, .cf2 to .cf4
    /// capture the flag with that many teams, anything else is a combat melee.</summary>
    public static (MeleeKind Kind, int Teams) KindOf(string arena) =>
        Path.GetExtension(arena ?? "").ToLowerInvariant() switch
        {
            ".rac" => (MeleeKind.Race, 2),
            ".cf2" => (MeleeKind.Ctf, 2),
            ".cf3" => (MeleeKind.Ctf, 3),
            ".cf4" => (MeleeKind.Ctf, 4),
            _ => (default, 2),
        };
}
