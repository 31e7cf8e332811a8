using LiteNetLib;

namespace I76.Net;

public sealed partial class MeleeClient
{
    /// <summary>Everything the host sends, by its leading <see cref="MsgType"/>. A message that
    /// does not read as its type throws <see cref="WireException"/>.</summary>
    void Receive(ReadOnlySpan<byte> bytes)
    {
        var r = new NetReader(bytes);
        var type = (MsgType)r.U8();
        switch (type)
        {
            case MsgType.JoinAccept:
                Accepted(JoinAccept.Read(ref r));
                break;
            case MsgType.Snapshot:
                TakeSnapshot(ref r, bytes.Length);
                break;
            case MsgType.SnapshotPart:
                if (_parts.Add(ref r) is { } whole) Receive(whole);
                break;
            case MsgType.Events:
                EventBytes += bytes.Length;
                Take(EventBatch.Read(ref r));
                break;
            case MsgType.Scoreboard:
                Scores = Scoreboard.Read(ref r, _board);
                break;
            case MsgType.CarList:
                foreach (var c in CarList.Read(ref r).Cars) CarAnswers.Enqueue(c);
                break;
            case MsgType.ReconfigureAnswer:
                ReconfigureAnswers.Enqueue(ReconfigureAnswer.Read(ref r));
                break;
            case MsgType.MapOffer:
                Offer = MapOffer.Read(ref r);
                State = ClientState.MapOffered;
                MapOffered?.Invoke(Offer);
                break;
            case MsgType.MapChunk:
                TakeChunk(MapChunk.Read(ref r));
                break;
            case MsgType.Lobby:
                Lobby = LobbyState.Read(ref r);
                if (State is ClientState.Connecting or ClientState.InLobby) State = ClientState.InLobby;
                WaitingForHost = false;
                break;
            case MsgType.LobbyChat:
                LobbyLines.Enqueue(LobbyChat.Read(ref r));
                break;
            case MsgType.VoiceFrame:
                var voice = VoicePacket.ReadDown(ref r);
                if (!CbMuted) VoiceIn.Enqueue(voice);
                break;
            case MsgType.CbMute:
                CbMuted = r.Bool();
                break;
            case MsgType.Waiting:
                // Pointed at a new host that must let this client in first.
                if (State == ClientState.Migrating) { MigrationJoinWait(); State = ClientState.Connecting; }
                WaitingForHost = true;
                break;
            case MsgType.NewRound:
                NextRound(r.Str());
                break;
            case MsgType.Successor:
            case MsgType.MigrationState:
            case MsgType.MigrationLog:
                ReceiveMigration(type, ref r, bytes.Length);
                break;
            default:
                throw new WireException($"unknown message {type}");
        }
    }

    void Accepted(JoinAccept a)
    {
        // After a migration the new host's accept is checked against the game this client was in.
        if (Accept != null && (State == ClientState.Migrating || _rejoining))
        {
            Rejoined(a);
            return;
        }
        Accept = a;
        // A rejoin after a host migration is known by the name this host gave ("Ann 2" when "Ann" was taken).
        if (a.Cars.FirstOrDefault(c => c.Serial == a.CarSerial)?.Name is { Length: > 0 } given) _request = _request with { Name = given };
        State = ClientState.Joined;
        WaitingForHost = false;
        Reason = null;
        _bufferTicks = Protocol.BufferTicks(a.Rate);
        _slackWindow = a.Rate.TicksFor(1f);
        _inputs = new InputHistory(a.Rate);
        _decoder = new SnapshotDecoder(a.Rate);
        _parts.Clear();
        SetMovie(a.Coop?.Movie);
        ResetMigration();
        Joined?.Invoke(a);
    }

    void TakeSnapshot(ref NetReader r, int size)
    {
        SnapshotsReceived++;
        SnapshotBytes += size;
        LastSnapshotSize = size;
        if (Accept == null) return;
        if (_decoder.Read(ref r) is not { } s) return;
        if (s.AckedInput > AckedInput) AckedInput = s.AckedInput;
        TakeSlack(s.Slack);
        Snapshots[s.Tick] = s;
        if (s.Tick >= NewestTick) { NewestTick = s.Tick; NewestAt = Now; }
        while (Snapshots.Count > 0 && Snapshots.Keys[0] + _bufferTicks < NewestTick) Snapshots.RemoveAt(0);
    }

    void TakeChunk(MapChunk c)
    {
        if (State != ClientState.Downloading || Download is not { } d) return;
        try { d.Add(c); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Fail("the map download failed: " + e.Message);
            return;
        }
        if (d.Complete) { MapDir = d.Done; SendReady(); }
    }

    /// <summary>The host moved on to another round: this one's state goes, and the next accept starts it.</summary>
    void NextRound(string arena)
    {
        Rounds++;
        NextArena = arena;
        // The last rejoin's answer is the old round's table, not one for the next round's world to take.
        Accept = null; RejoinAccept = null;
        State = ClientState.Connecting;
        EndTick = null;
        Snapshots.Clear(); Events.Clear(); CarAnswers.Clear();
        NewestTick = 0; NewestAt = 0; AckedInput = 0;
        _parts.Clear(); _decoder.Clear();
        _slack.Clear(); ClockScale = 1.0;
        Offer = null; MapDir = null;
        NewRound?.Invoke(arena);
    }
}
