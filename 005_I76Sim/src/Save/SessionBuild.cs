/*
 * Records how a session was built (mission, install identity, car, script flag, melee roster and
 * rules, co-op setup) so that a snapshot can be checked against the session it is loaded into.
 * Write and Read go through SaveWriter and SaveReader in one fixed field order, with each optional
 * part behind a presence bool, so the two methods must change together, field for field.
 * InstallIdentity hashes the install into the value kept in Install. Differs compares two builds
 * and reports the first way they differ, or null.
 */
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Sim.Missions;

namespace I76.Sim.Save;

/// <summary>
/// What the rebuilt session must be, in the order of consequence: the wrong mission first, then the wrong files,
/// then the wrong rules of the wrong game.
///
/// The install identity covers the install's profile, the size of its archive, and the sizes and checksums of
/// the mission and terrain files.
/// </summary>
public sealed record SessionBuild
{
    public required string Mission { get; init; }
    public ulong Install { get; init; }
    public string? Car { get; init; }
    public bool Script { get; init; } = true;
    public IReadOnlyList<string>? Melee { get; init; }
    public MeleeRules? Rules { get; init; }
    public CoopSetup? Coop { get; init; }

    /// <summary>
    /// The hash is 64-bit FNV-1a run over each added value's eight bytes, lowest byte first. Adding
    /// zero still runs eight rounds of multiplying by the prime, so it changes h.
    /// </summary>
    public static ulong InstallIdentity(GameInstall install, string mission)
    {
        //  FNV-1a. An absent archive folds in zero.
        ulong h = 14695981039346656037UL;
        void Add(ulong x) { for (int i = 0; i < 8; i++) { h = (h ^ ((x >> (8 * i)) & 0xFF)) * 1099511628211UL; } }

        Add((ulong)install.Profile);
        // The I76.ZFS archive is preferred, and nitro.zfs is looked up only where I76.ZFS is not
        // found.
        string? zfs = install.FindFile("I76.ZFS") ?? install.FindFile("nitro.zfs");
        Add(zfs == null ? 0UL : (ulong)new FileInfo(zfs).Length);
        try
        {
            var fp = MapFingerprint.Of(install, mission);
            // A null fingerprint adds nothing. The identity is then the profile and archive size
            // alone.
            if (fp != null)
            {
                Add(fp.MissionSize);
                Add(fp.MissionCrc);
                Add(fp.TerrainSize);
                Add(fp.TerrainCrc);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A failed read of the mission or terrain files folds in one marker value in place of
            // the four fingerprint values. The identity is still produced, from different input
            // than a successful read.
            Add(0xDEAD);
        }
        return h;
    }

    internal void Write(SaveWriter w)
    {
        w.Str(Mission);
        w.VarU(Install);
        w.Str(Car);
        w.Bool(Script);

        // The presence bool comes before the count, and Read tests the same bool before it reads
        // the count.
        w.Bool(Melee != null);
        if (Melee != null)
        {
            w.VarU((ulong)Melee.Count);
            foreach (string m in Melee) w.Str(m);
        }

        w.Bool(Rules != null);
        if (Rules is { } r)
        {
            w.Bool(r.Network);
            w.Bool(r.TeamPlay);
            w.Int(r.MaxScore);
            // Both enums are stored as a single byte, and Read casts the byte back in the same
            // position.
            w.U8((byte)r.Kind);
            w.Int(r.CtfTeams);
            w.U8((byte)r.Goal);
            w.Int(r.GoalValue);
            w.F32(r.TimeLimit);
            w.F32(r.RespawnDelay);
            w.Bool(r.IgnitionStaysOn);
        }

        w.Bool(Coop != null);
        if (Coop is { } c)
        {
            w.VarU((ulong)c.Cars.Count);
            foreach (string s in c.Cars) w.Str(s);
            w.F32(c.RespawnDelay);
            w.F32(c.DamageFactor);
            w.Int(c.ExtraEnemies);
            w.Bool(c.RollingStart);
        }
    }

    internal static SessionBuild Read(SaveReader r)
    {
        // A null mission reads back as an empty string. A null melee name also reads back as
        // empty, while a co-op car name stays null.
        string mission = r.Str() ?? "";
        ulong install = r.VarU();
        string? car = r.Str();
        bool script = r.Bool();

        List<string>? melee = null;
        if (r.Bool())
        {
            // Count rejects anything above its default ceiling of 2^24 before the list is filled.
            int n = r.Count();
            melee = new List<string>();
            for (int i = 0; i < n; i++) melee.Add(r.Str() ?? "");
        }

        MeleeRules? rules = null;
        if (r.Bool())
        {
            // Object initializers evaluate in the order written, so this list must match the order
            // in which Write puts the fields.
            rules = new MeleeRules
            {
                Network = r.Bool(), TeamPlay = r.Bool(), MaxScore = r.Int(),
                Kind = (MeleeKind)r.U8(), CtfTeams = r.Int(),
                Goal = (MeleeGoal)r.U8(), GoalValue = r.Int(),
                TimeLimit = r.F32(), RespawnDelay = r.F32(), IgnitionStaysOn = r.Bool(),
            };
        }

        CoopSetup? coop = null;
        if (r.Bool())
        {
            int n = r.Count();
            var cars = new List<string>();
            for (int i = 0; i < n; i++) cars.Add(r.Str()!);
            coop = new CoopSetup(cars)
            {
                RespawnDelay = r.F32(), DamageFactor = r.F32(),
                ExtraEnemies = r.Int(), RollingStart = r.Bool(),
            };
        }

        return new SessionBuild { Mission = mission, Install = install, Car = car, Script = script, Melee = melee, Rules = rules, Coop = coop };
    }

    /// <summary>Null where the two builds match, otherwise the first way in which they differ.</summary>
    internal string? Differs(SessionBuild other)
    {
        // The checks run in order of consequence: mission, then install, then car, script and
        // rules. The mission name is compared ignoring case.
        if (!Mission.Equals(other.Mission, StringComparison.OrdinalIgnoreCase))
            return $"the snapshot is of mission {Mission}, the session is {other.Mission}";
        if (Install != other.Install)
            return $"the snapshot was made with a different install ({Install:x16}) than the session's ({other.Install:x16})";
        // A null car and an empty car name compare as equal, since both mean the mission's own
        // car.
        if (!string.Equals(Car ?? "", other.Car ?? "", StringComparison.OrdinalIgnoreCase))
            return $"the snapshot's car is {Car ?? "the mission's"}, the session's {other.Car ?? "the mission's"}";
        if (Script != other.Script)
            return Script ? "the snapshot runs the mission script, the session does not" : "the session runs the mission script, the snapshot does not";

        if ((Melee == null) != (other.Melee == null)
            || Melee != null && !Melee.SequenceEqual(other.Melee!, StringComparer.OrdinalIgnoreCase))
            return "the snapshot's melee roster is not the session's";
        // Absent rules count as MeleeRules.SinglePlayer, so a null rules value matches one equal
        // to SinglePlayer.
        if ((Rules ?? MeleeRules.SinglePlayer) != (other.Rules ?? MeleeRules.SinglePlayer))
            return "the snapshot's melee rules are not the session's";

        // This check returns when only one build has co-op. Past it, both Coop values are null or
        // both are set, which is what the later checks rely on.
        if ((Coop == null) != (other.Coop == null)
            || Coop is { } c && (c.RespawnDelay != other.Coop!.RespawnDelay
                || !c.Cars.Select(x => x ?? "").SequenceEqual(other.Coop.Cars.Select(x => x ?? ""), StringComparer.OrdinalIgnoreCase)))
            return "the snapshot's co-op seats are not the session's";
        if (Coop is { } c2 && c2.DamageFactor != other.Coop!.DamageFactor)
            return $"the snapshot's co-op damage is x{c2.DamageFactor}, the session's x{other.Coop.DamageFactor}";
        if (Coop is { } c3 && c3.ExtraEnemies != other.Coop!.ExtraEnemies)
            return $"the snapshot's co-op scaling is {c3.ExtraEnemies} extra, the session's {other.Coop.ExtraEnemies}";
        if (Coop is { } c4 && c4.RollingStart != other.Coop!.RollingStart)
            return $"the snapshot's co-op Rolling Start is {(c4.RollingStart ? "on" : "off")}, the session's is not";
        return null;
    }
}
