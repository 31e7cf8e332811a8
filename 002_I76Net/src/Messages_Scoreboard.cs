namespace I76.Net;

/// <summary>
///     One player's row: name, team, the three numbers, ping, and their car.
///     The slot identifies the row on the wire.
/// </summary>
public sealed record PlayerRow(
    byte Slot,
    string Name,
    byte Team,
    int Score,
    int Kills,
    int Deaths,
    ushort Ping,
    int CarSerial,
    bool Alive);

/// <summary>
///     The standings: names and numbers, plus each car's ping and whether it is
///     still alive.
///     <para>
///         Delta-coded against the last view the sender recorded: a full packet
///         carries every row, otherwise only rows with changed fields go out,
///         each with a bit mask of which fields it carries.
///     </para>
/// </summary>
public sealed record Scoreboard(
    uint Tick,
    float Clock,
    IReadOnlyList<PlayerRow> Players)
{
    /// <summary>Ping changes of this much or more are sent.</summary>
    public const int PingStep = 10;

    /// <param name="sent">
    ///     What earlier packets produced, updated as this one is built. Null or
    ///     empty makes this a full packet.
    /// </param>
    public void Write(NetWriter w, Dictionary<byte, PlayerRow>? sent = null)
    {
        // An empty recorded view counts as full, so the first packet for a fresh dictionary always
        // carries every row and clears the view.
        var full = sent is null || sent.Count == 0;

        w.U8((byte)MsgType.Scoreboard);
        w.U32(Tick);
        w.F32(Clock);
        w.U8((byte)(full ? 1 : 0));

        var changed = new List<(PlayerRow row, int bits)>();
        foreach (var p in Players)
        {
            var old = full ? null : sent!.GetValueOrDefault(p.Slot);
            // A row the receiver has never had must carry everything: there is
            // nothing for the bits to say it differs from.
            const int AllFields = 1 | 2 | 4 | 8 | 16 | 32 | 64 | 128;
            var bits = old is null
                ? AllFields
                : (p.Name != old.Name ? 1 : 0)
                  | (p.Team != old.Team ? 2 : 0)
                  | (p.Score != old.Score ? 4 : 0)
                  | (p.Kills != old.Kills ? 8 : 0)
                  | (p.Deaths != old.Deaths ? 16 : 0)
                  | (Math.Abs(p.Ping - old.Ping) >= PingStep ? 32 : 0)
                  | (p.CarSerial != old.CarSerial ? 64 : 0)
                  | (p.Alive != old.Alive ? 128 : 0);
            if (bits != 0)
                changed.Add((p, bits));
        }

        w.VarU((uint)changed.Count);
        foreach (var (p, bits) in changed)
        {
            w.U8(p.Slot);
            // Bit 1 is the name, 2 the team, 4 the score, 8 kills, 16 deaths, 32 ping, 64 the car
            // serial and 128 alive; the reader tests the same bits in the same order.
            w.U8((byte)bits);
            if ((bits & 1) != 0) w.Str(p.Name);
            if ((bits & 2) != 0) w.U8(p.Team);
            // Score is the only field sent as a signed varint, since it can go negative; kills,
            // deaths and the car serial go out as unsigned.
            if ((bits & 4) != 0) w.VarI(p.Score);
            if ((bits & 8) != 0) w.VarU((uint)p.Kills);
            if ((bits & 16) != 0) w.VarU((uint)p.Deaths);
            if ((bits & 32) != 0) w.U16(p.Ping);
            if ((bits & 64) != 0) w.VarU((uint)p.CarSerial);
            if ((bits & 128) != 0) w.Bool(p.Alive);
        }

        // A full packet lists no departures, because the reader clears its board before applying
        // one.
        var gone = full
            ? new List<byte>()
            : sent!.Keys.Where(k => !Players.Any(p => p.Slot == k)).ToList();
        w.VarU((uint)gone.Count);
        foreach (var k in gone) w.U8(k);

        // The recorded view only advances when the caller keeps one.
        if (sent is null) return;
        // A full packet resends every row, so the old view is dropped before the rows are recorded
        // again.
        if (full) sent.Clear();
        foreach (var (p, bits) in changed)
        {
            // A ping the packet did not carry stays what the receiver last got,
            // so the next diff still compares against what was really sent.
            sent[p.Slot] = (bits & 32) == 0 && sent.TryGetValue(p.Slot, out var kept) ? p with { Ping = kept.Ping } : p;
        }
        foreach (var k in gone) sent.Remove(k);
    }

    /// <summary>
    ///     Applies one packet into the caller's standings — the whole thing, or a
    ///     delta against them: only the fields a changed row says changed are taken.
    /// </summary>
    public static Scoreboard Read(ref NetReader r, Dictionary<byte, PlayerRow>? board = null)
    {
        // No standings to delta against: a delta then has rows it cannot name,
        // so it takes the fields it says and zeroes what it never learned.
        board ??= new Dictionary<byte, PlayerRow>();

        var t = r.U32();
        var c = r.F32();
        var full = (r.U8() & 1) != 0;
        if (full) board.Clear();

        // The count is bounded at 256, one entry per possible slot.
        var n = JoinAccept.Count(ref r, 256);
        for (var i = 0; i < n; i++)
        {
            var slot = r.U8();
            var bits = r.U8();
            // A row first seen in a delta starts from empty defaults, so any field its bits do not
            // carry reads as empty or zero.
            var p = board.GetValueOrDefault(slot) ?? new PlayerRow(slot, "", 0, 0, 0, 0, 0, 0, false);
            if ((bits & 1) != 0) p = p with { Name = r.Str() };
            if ((bits & 2) != 0) p = p with { Team = r.U8() };
            if ((bits & 4) != 0) p = p with { Score = r.VarI() };
            if ((bits & 8) != 0) p = p with { Kills = (int)r.VarU() };
            if ((bits & 16) != 0) p = p with { Deaths = (int)r.VarU() };
            if ((bits & 32) != 0) p = p with { Ping = r.U16() };
            if ((bits & 64) != 0) p = p with { CarSerial = (int)r.VarU() };
            if ((bits & 128) != 0) p = p with { Alive = r.Bool() };
            board[slot] = p;
        }

        var gone = JoinAccept.Count(ref r, 256);
        for (var i = 0; i < gone; i++)
            board.Remove(r.U8());

        // Rows are returned ordered by slot whatever order they arrived in; the dictionary passed
        // in keeps the applied state for the next delta.
        return new Scoreboard(t, c, board.Values.OrderBy(p => p.Slot).ToList());
    }
}
