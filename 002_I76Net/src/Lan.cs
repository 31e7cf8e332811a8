namespace I76.Net;

/// <summary>Settings shared by everything that runs on the game's own link.</summary>
public static class Lan
{
    /// <summary>CB voice: 20 ms Opus frames of 8 kHz mono speech.</summary>
    public static class Voice
    {
        public const int SampleRate = 8000;
        public const int Channels = 1;
        public const int FrameMs = 20;
        public const int FrameSamples = SampleRate * FrameMs / 1000;
        /// <summary>The largest Opus payload one frame may carry.</summary>
        public const int PayloadMax = 200;
        public const int Bitrate = 12000;
        public const int ExpectedLossPercent = 10;
        public const int Complexity = 5;
        /// <summary>Silence after which a talker's stream is taken to have ended.</summary>
        public const int HoldMs = 400;
    }
}

/// <summary>What takes the game over on this machine when the host goes: readied with each complete
/// savestate, then asked to become the host.</summary>
public interface IHostSuccessor
{
    /// <summary>Checks and loads a savestate ahead of need; throws if it cannot be used.</summary>
    void Prepare(byte[] state);
    /// <summary>Becomes the host from the handoff, listening on its port; completes once it listens.</summary>
    Task TakeOver(MigrationHandoff handoff);
}

/// <summary>Players' names by slot, as the host announced them.</summary>
public sealed class NameTable
{
    readonly Dictionary<byte, string> _names = new();

    public void Clear() => _names.Clear();
}
