/*
 * Encodes and decodes the lobby listing for one hosted game, sized to fit a single datagram. Write
 * emits a fixed head, then the driver names and cars, the rules tail, the driver models and
 * finally an extra block. It builds the tail and extra block in their own writers first, so that
 * Shown can trim the driver list to whatever bytes remain under AnswerBytes. TryRead reads in the
 * same order and checks Remaining before each later field, so a shorter listing decodes with
 * defaults. It returns null on a wrong tag, an oversized count or a reader exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using I76.Sim.Missions;
using I76.Sim.Trip;

namespace I76.Net;

/// <summary>
/// One hosted game as advertised to the lobby: the fixed head every build understands, followed by
/// optional tails that older readers stop before and newer readers fill with defaults when absent.
/// </summary>
public sealed record SessionInfo(
    ulong Id,
    ushort Version,
    string Name,
    string Arena,
    int Players,
    int MaxPlayers,
    bool TeamPlay,
    bool InviteOnly,
    int MaxScore,
    float TimeLimit,
    bool Over,
    IReadOnlyList<SessionDriver> Drivers,
    MeleeKind Kind = default,
    MeleeGoal Goal = default,
    int GoalValue = 0,
    byte Teams = 2,
    byte[]? MapHash = null,
    bool MapShared = false,
    uint MapSize = 0u,
    bool Locked = false,
    WeaponRestrictions? Restrictions = null,
    bool Hidden = false,
    bool HiddenKnown = true,
    bool Coop = false,
    byte RateHz = 0,
    bool Lobby = false,
    bool Turrets = false,
    bool CarReset = false,
    bool Cb = true,
    bool Crosshair = false,
    string ArenaName = "",
    float CoopDamage = 1f,
    int CoopScale = 0,
    bool RollingStart = false,
    bool IgnitionStaysOn = false,
    bool Turrets1997 = false)
{
    /// <summary>
    /// Character caps applied through Clip to the arena display name and to each driver model
    /// before writing and before measuring.
    /// </summary>
    private const int MaxArenaName = 32;
    private const int MaxModel = 32;

    /// <summary>The most bytes a whole listing may take, so it fits a single datagram.</summary>
    public const int AnswerBytes = 1300;

    /// <summary>Whether a joiner may have to expect hidden weapons: either set, or not told.</summary>
    public bool MayBringHidden => Hidden || !HiddenKnown;

    /// <summary>The weapon restrictions in force, never null.</summary>
    public WeaponRestrictions Restricted => Restrictions ?? WeaponRestrictions.None;

    /// <summary>Whether the game runs on a custom map identified by its hash.</summary>
    public bool CustomMap => MapHash is { Length: 32 };

    /// <summary>Whether no one else can join: the game is over or every seat is taken.</summary>
    public bool Full => Over || !(Players < MaxPlayers);

    /// <summary>
    /// Field order here must match TryRead exactly, because the reader has no field tags and
    /// decodes purely by position.
    /// </summary>
    public void Write(NetWriter w)
    {
        // TryRead compares the first string against this tag and rejects anything else.
        w.Str("I76S");
        w.U16(Version);
        // The 64-bit Id goes low word first; TryRead rebuilds it as low | high << 32.
        w.U32((uint)Id);
        w.U32((uint)(Id >> 32));
        w.Str(Clip(Name, 24));
        w.Str(Arena);
        w.U8((byte)Players);
        w.U8((byte)MaxPlayers);
        w.Bool(TeamPlay);
        w.Bool(InviteOnly);
        // A negative MaxScore is sent as 0, because VarU takes an unsigned value.
        w.VarU((uint)Math.Max(0, MaxScore));
        w.F32(TimeLimit);
        w.Bool(Over);

        // The rules tail, built first so the driver list can be trimmed to what still fits.
        var tail = new NetWriter(512);
        tail.U8((byte)Kind);
        tail.U8((byte)Goal);
        tail.VarU((uint)Math.Max(0, GoalValue));
        tail.U8(Teams);
        // A length byte of 32 or 0; the reader reads hash, shared flag and size only when this
        // byte is exactly 32.
        tail.U8((byte)(CustomMap ? 32 : 0));
        if (CustomMap)
        {
            tail.Bytes(MapHash!);
            tail.Bool(MapShared);
            tail.VarU(MapSize);
        }
        tail.Bool(Locked);
        var restricted = Restricted;
        // Flag bits: 1 is Hidden, 2 means every weapon is restricted, 4 is Turrets; TryRead tests
        // the same bits.
        tail.U8((byte)((Hidden ? 1 : 0) | (restricted.All ? 2 : 0) | (Turrets ? 4 : 0)));
        // With the all bit set no pairs are sent; otherwise at most 64 go out, matching the
        // reader, which rejects a count above 64.
        var pairs = restricted.All ? new List<(int, int)>() : restricted.Pairs.Take(64).ToList();
        tail.U8((byte)pairs.Count);
        foreach (var (weapon, limit) in pairs)
        {
            tail.I8((sbyte)weapon);
            tail.I16((short)limit);
        }
        tail.Bool(Coop);
        tail.U8(RateHz);
        tail.Bool(Lobby);
        tail.Bool(CarReset);
        tail.Bool(Cb);
        tail.Bool(Crosshair);
        tail.Str(Clip(ArenaName, MaxArenaName));

        var extra = new NetWriter(64);
        // CoopDamage is sent as a percentage in one byte: 1.5 becomes 150, while 3.0 clamps to 255
        // and reads back as 2.55.
        extra.U8((byte)Math.Clamp((int)MathF.Round(CoopDamage * 100f), 0, 255));
        extra.U8((byte)Math.Clamp(CoopScale, 0, 255));
        extra.Bool(RollingStart);
        extra.Bool(IgnitionStaysOn);
        extra.Bool(Turrets1997);
        // Specials are capped at MaxSpecial because TryRead rejects a longer list outright.
        var specials = restricted.Specials.Take(WeaponRestrictions.MaxSpecial).ToList();
        extra.U8((byte)specials.Count);
        foreach (var special in specials)
            extra.U8((byte)special);

        // Budget is the datagram cap minus the head so far, the driver count byte, the tail, the
        // model count byte and the extra block; a 40-byte head, 20-byte tail and 6-byte extra
        // leave 1300-40-1-20-1-6 = 1232.
        var shown = Shown(AnswerBytes - w.Length - 1 - tail.Length - 1 - extra.Length);
        // The count is written again before the models, because models travel after the tail,
        // separately from names and cars.
        w.U8((byte)shown.Count);
        foreach (var driver in shown)
        {
            w.Str(Clip(driver.Name, 24));
            w.Str(Clip(driver.Car, 32));
            w.U8(driver.Team);
        }
        w.Bytes(tail.ToArray());
        w.U8((byte)shown.Count);
        foreach (var driver in shown)
            w.Str(Clip(driver.Model, MaxModel));
        w.Bytes(extra.ToArray());
    }

    /// <summary>Reads a listing, or null when the datagram is not one or is malformed.</summary>
    public static SessionInfo? TryRead(ReadOnlySpan<byte> data)
    {
        try
        {
            var reader = new NetReader(data);
            if (reader.Str() != "I76S")
                return null;
            ushort version = reader.U16();
            // Both reads run left to right, so the first U32 is the low word, as Write sends it.
            ulong id = reader.U32() | (ulong)reader.U32() << 32;
            string name = reader.Str();
            string arena = reader.Str();
            int players = reader.U8();
            int maxPlayers = reader.U8();
            bool teamPlay = reader.Bool();
            bool inviteOnly = reader.Bool();
            int maxScore = (int)reader.VarU();
            float timeLimit = reader.F32();
            bool over = reader.Bool();
            var drivers = new SessionDriver[reader.U8()];
            for (int i = 0; i < drivers.Length; i++)
                drivers[i] = new SessionDriver(reader.Str(), reader.Str(), reader.U8(), "");

            MeleeKind kind = default;
            MeleeGoal goal = default;
            int goalValue = 0;
            byte teams = 2;
            // Four bytes is the least this block can take: kind, goal, a one-byte VarU and teams.
            // Out-of-range kind or goal bytes are still consumed but discarded, which keeps the
            // defaults.
            if (reader.Remaining >= 4)
            {
                byte kindByte = reader.U8();
                byte goalByte = reader.U8();
                int value = (int)reader.VarU();
                byte teamCount = reader.U8();
                if (kindByte <= 2 && goalByte <= 4)
                {
                    kind = (MeleeKind)kindByte;
                    goal = (MeleeGoal)goalByte;
                    goalValue = value;
                    teams = teamCount;
                }
            }

            byte[]? mapHash = null;
            bool mapShared = false;
            uint mapSize = 0u;
            // The length byte is consumed even when it is not 32, leaving the reader positioned at
            // the locked flag.
            if (reader.Remaining >= 1 && reader.U8() == 32)
            {
                mapHash = reader.Bytes(32).ToArray();
                mapShared = reader.Bool();
                mapSize = reader.VarU();
            }

            // Each later field is read only if bytes remain, so a listing that ends earlier gets
            // the defaults shown here.
            bool locked = reader.Remaining >= 1 && reader.Bool();
            bool hidden = false;
            bool turrets = false;
            var restrictions = WeaponRestrictions.None;
            if (reader.Remaining >= 2)
            {
                byte flags = reader.U8();
                int count = reader.U8();
                if (count > 64)
                    return null;
                var pairs = new List<(int, int)>();
                for (int i = 0; i < count; i++)
                {
                    int weapon = reader.I8();
                    int limit = reader.I16();
                    pairs.Add((weapon, limit));
                }
                hidden = (flags & 1) != 0;
                turrets = (flags & 4) != 0;
                // Normalize merges the all-restricted bit with the explicit pairs into one
                // restrictions value.
                restrictions = WeaponRestrictions.Normalize((flags & 2) != 0, pairs);
            }

            bool coop = reader.Remaining >= 1 && reader.Bool();
            byte rateHz = reader.Remaining >= 1 ? reader.U8() : (byte)0;
            // A rate that SimRate does not offer is treated the same as an absent one.
            if (!I76.Sim.Session.SimRate.IsOffered(rateHz))
                rateHz = 0;
            bool lobby = reader.Remaining >= 1 && reader.Bool();
            bool carReset = reader.Remaining >= 1 && reader.Bool();
            // Cb defaults to true when absent, unlike the other flags.
            bool cb = reader.Remaining < 1 || reader.Bool();
            bool crosshair = reader.Remaining >= 1 && reader.Bool();
            string arenaName = reader.Remaining >= 1 ? reader.Str() : "";
            // The model count may differ from the driver count: surplus models are read and
            // dropped, and drivers without one keep the empty model.
            if (reader.Remaining >= 1)
            {
                int models = reader.U8();
                for (int i = 0; i < models; i++)
                {
                    string model = reader.Str();
                    if (i < drivers.Length)
                        drivers[i] = drivers[i] with { Model = model };
                }
            }

            float coopDamage = reader.Remaining >= 1 ? reader.U8() / 100f : 1f;
            int coopScale = reader.Remaining >= 1 ? reader.U8() : 0;
            bool rollingStart = reader.Remaining >= 1 && reader.Bool();
            bool ignitionStaysOn = reader.Remaining >= 1 && reader.Bool();
            bool turrets1997 = reader.Remaining >= 1 && reader.Bool();
            if (reader.Remaining >= 1)
            {
                int count = reader.U8();
                // A special count above MaxSpecial makes the whole listing invalid rather than
                // truncated.
                if (count > WeaponRestrictions.MaxSpecial)
                    return null;
                var specials = new int[count];
                for (int i = 0; i < count; i++)
                    specials[i] = reader.U8();
                restrictions = restrictions.WithSpecials(specials);
            }

            // HiddenKnown is always true on this path. Empty restrictions are stored as null,
            // which Restricted maps back to None.
            return new SessionInfo(id, version, name, arena, players, maxPlayers, teamPlay, inviteOnly,
                maxScore, timeLimit, over, drivers, kind, goal, goalValue, teams, mapHash, mapShared, mapSize,
                locked, restrictions.IsEmpty ? null : restrictions, hidden, true, coop, rateHz, lobby, turrets,
                carReset, cb, crosshair, arenaName, coopDamage, coopScale, rollingStart, ignitionStaysOn, turrets1997);
        }
        catch (WireException)
        {
            // Reader overruns and bad values surface as these exceptions and become a null
            // listing.
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The leading drivers whose names, cars and models fit in the given number of bytes.</summary>
    private List<SessionDriver> Shown(int budget)
    {
        // Drivers are taken in order and the loop stops at the first one that does not fit, so the
        // result is always a leading prefix of at most 64 drivers.
        var shown = new List<SessionDriver>();
        int used = 0;
        foreach (var driver in Drivers.Take(64))
        {
            // Each driver costs 4 bytes beyond its UTF-8 text; a name "Ace", car "Dart" and empty
            // model give 4+3+4+0 = 11.
            int size = 4
                + Encoding.UTF8.GetByteCount(Clip(driver.Name, 24))
                + Encoding.UTF8.GetByteCount(Clip(driver.Car, 32))
                + Encoding.UTF8.GetByteCount(Clip(driver.Model, MaxModel));
            if (used + size > budget)
                break;
            used += size;
            shown.Add(driver);
        }
        return shown;
    }

    /// <summary>
    /// The limit counts UTF-16 chars, not bytes, which is why Shown measures the clipped strings in
    /// UTF-8 separately.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s.Substring(0, n);
}
