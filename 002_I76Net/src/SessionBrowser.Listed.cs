using I76.Net.Anet;

namespace I76.Net;

public sealed partial class SessionBrowser
{
    /// <summary>Brings the listed games in line with the anet server's list, once it changes: new
    /// ones are added and asked directly, gone ones dropped. A game that already answered keeps
    /// what it said.</summary>
    void SyncListed()
    {
        if (_anet is not { } c || c.Version == _anetSeen) return;
        _anetSeen = c.Version;
        double now = _clock.Elapsed.TotalSeconds;
        var listed = new HashSet<ulong>();
        foreach (var s in c.Sessions.Values)
        {
            // Only this game's listings: a tag of ours, for the same game of the two.
            if (s.Tag is not { } tag || tag.Nitro != Nitro) continue;
            listed.Add(s.Id);
            int i = _found.FindIndex(f => f.Anet is not null && f.Info.Id == s.Id);
            var listing = new AnetListing(c.Host, c.Port, s);
            if (i >= 0)
            {
                // An answer beats the listing's short form; only the listing itself is refreshed.
                var info = _answered.Contains(s.Id) ? _found[i].Info : Info(s, tag);
                _found[i] = _found[i] with { Info = info, Anet = listing };
                continue;
            }
            _found.Add(new(Info(s, tag), s.Master.ToEndPoint(), now, listing));
            _listedAt[s.Id] = now;
            AskAt(s.Master.ToEndPoint());
            if (s.KeyAddress != s.Master) AskAt(s.KeyAddress.ToEndPoint());
        }
        _found.RemoveAll(f => f.Anet is not null && !listed.Contains(f.Info.Id));
        foreach (var id in _listedAt.Keys.Where(k => !listed.Contains(k)).ToList())
        {
            _listedAt.Remove(id);
            _introducedAt.Remove(id);
            _answered.Remove(id);
        }
        Version++;
    }

    /// <summary>What a listing says of its game, until the game answers for itself.</summary>
    static SessionInfo Info(AnetSession s, I26SessionTag t) => new(
        s.Id, t.Protocol, s.Name, t.Arena, s.Players, s.MaxPlayers, t.TeamPlay, t.InviteOnly, 0, 0f, t.Over, [],
        t.Kind, t.Goal, 0, (byte)t.CtfTeams, null, t.MapShared, 0u, t.Locked,
        Hidden: t.Hidden ?? false, HiddenKnown: t.Hidden is not null, Coop: t.Coop, Lobby: t.Lobby);
}

public sealed partial record ServerSource
{
    /// <summary>There is somewhere to ask: a directory or a direct address.</summary>
    public bool Valid => Anet is not null || Direct is not null;
}
