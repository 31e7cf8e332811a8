namespace I76.Net.Anet;

/// <summary>
/// What we publish about ourselves: a game hosted here. <c>User</c> is carried over whole and unchanged.
/// </summary>
public sealed record AnetGame(string Name, int MaxPlayers, int Players, bool Open, byte[] User);
