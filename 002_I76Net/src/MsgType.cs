namespace I76.Net;

/// <summary>
/// The first byte of every message on the game connection: one name per id, shared by the
/// side that writes it and the side that reads it.
/// </summary>
public enum MsgType : byte
{
    /// <summary>Host → client: <see cref="I76.Net.JoinAccept"/>.</summary>
    JoinAccept = 1,
    /// <summary>Client → host: <see cref="InputMessage"/>.</summary>
    Input = 2,
    /// <summary>Host → client: one whole snapshot (<see cref="SnapshotCodec"/>).</summary>
    Snapshot = 3,
    /// <summary>Host → client: <see cref="EventBatch"/>.</summary>
    Events = 4,
    /// <summary>Host → client: a piece of a snapshot too big for one packet (<see cref="SnapshotParts"/>).</summary>
    SnapshotPart = 5,
    /// <summary>Host → client: <see cref="I76.Net.Scoreboard"/>.</summary>
    Scoreboard = 6,
    /// <summary>Client → host: a chat line (Str).</summary>
    Chat = 7,
    /// <summary>Client → host: a polite leave (no body).</summary>
    Disconnect = 8,
    /// <summary>Client → host: this client's movie has finished (Str name).</summary>
    MovieDone = 9,
    MapOffer = 10,
    MapRequest = 11,
    MapChunk = 12,
    /// <summary>Client → host: the offered map is loaded (32-byte hash).</summary>
    MapReady = 13,
    CarQuery = 14,
    CarList = 15,
    Reconfigure = 16,
    ReconfigureAnswer = 17,
    /// <summary>Host → client: <see cref="LobbyState"/>.</summary>
    Lobby = 18,
    LobbySet = 19,
    LobbyStart = 20,
    LobbyChat = 21,
    /// <summary>Client → host: <see cref="VoicePacket.WriteUp"/>.</summary>
    VoiceAudio = 22,
    /// <summary>Host → client: <see cref="VoicePacket.WriteDown"/>.</summary>
    VoiceFrame = 23,
    /// <summary>Client → host: <see cref="I76.Net.VoiceIgnore"/>.</summary>
    VoiceIgnore = 24,
    HostCandidate = 25,
    Successor = 26,
    /// <summary>Host → successor: a piece of a savestate (<see cref="MigrationBuffer.WriteStatePiece"/>).</summary>
    MigrationState = 27,
    /// <summary>Host → successor: one logged tick (<see cref="MigrationBuffer.WriteLog"/>).</summary>
    MigrationLog = 28,
    /// <summary>Host → client: voice muted or not (Bool).</summary>
    CbMute = 29,
    /// <summary>Host → client: the join waits for the host to answer an invite (no body).</summary>
    Waiting = 30,
    /// <summary>Host → client: a new round starts on this arena (Str).</summary>
    NewRound = 31,
}
