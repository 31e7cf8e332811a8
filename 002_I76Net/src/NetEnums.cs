namespace I76.Net
{
    /// <summary>Where a <see cref="MeleeClient"/> stands with its host. Several members are one
    /// value under the names callers use.</summary>
    public enum ClientState : byte
    {
        /// <summary>The connection is over: lost, refused on the way or left.</summary>
        Disconnected,
        /// <summary>The host's game is over and no round follows.</summary>
        GameOver,
        Won,
        Connecting,
        /// <summary>The host offered a map this client must answer (<see cref="MeleeClient.ReadyMap"/>, <see cref="MeleeClient.DownloadMap"/>).</summary>
        MapOffered, MapOffer = MapOffered, AwaitingMap = MapOffered,
        Downloading,
        InLobby, Lobby = InLobby,
        Joined, InGame = Joined, Driving = Joined,
        Migrating,
        Rejected,
    }

    [Flags]
    public enum VoiceFlags : byte { None = 0, Talking = 1, End = 2 }

    /// <summary>What follows a <see cref="CameraState"/>'s eye on the wire.</summary>
    [Flags]
    public enum CameraFlags : byte { None = 0, Car = 1, Frozen = 2 }

    /// <summary>How a joiner can have the host's map.</summary>
    public enum MapChoice : byte { Installed, Cached, Download, Unavailable, Refused = Unavailable }

    /// <summary>Where an anet client stands with its listing server.</summary>
    public enum AnetState : byte { Idle, Resolving, Connecting, Online, Offline }
}

namespace I76.Net.Hud
{
    public enum FeedKind : byte { Info, System, Chat, Cb, Join, Leave, Link = Leave, Kill, YouDied, YourKill }

    public enum ScoreLineKind : byte { Team, Player, Driver = Player, Entry = Player }

    /// <summary>By slot, or ranked by the mode's metric.</summary>
    public enum ScoreOrder : byte { Port, Stats = Port, Ranked, Score = Ranked, Panel = Ranked }

    /// <summary>What a click on a board row does to that player.</summary>
    public enum BootPick : byte { None, Ask, Boot, Kick = Boot }
}
