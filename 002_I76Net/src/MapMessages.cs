using System.Security.Cryptography;
using I76.Formats.Mission;
using I76.Formats.Vfs;

namespace I76.Net;

/// <summary>The lobby's "start now".</summary>
public sealed record LobbyStart(bool Force)
{
    public void Write(NetWriter w) { w.U8((byte)MsgType.LobbyStart); w.Bool(Force); }
    public static LobbyStart Read(ref NetReader r) => new(r.Bool());
}

/// <summary>A chat line in the lobby.</summary>
public sealed record LobbyChat(string Name, string Text)
{
    public void Write(NetWriter w) { w.U8((byte)MsgType.LobbyChat); w.Str(Name); w.Str(Text); }
    public static LobbyChat Read(ref NetReader r) => new(r.Str(), r.Str());
}

/// <summary>One file of the host's map, and what it must hash to once it is here.</summary>
public sealed record MapOfferFile(string Name, uint Size, byte[] Sha256);

/// <summary>What the host has to offer instead of a map the other side does not have,
/// or has a different copy of.</summary>
/// <param name="Mission">The host's name for the mission, as it reads in the lobby.</param>
/// <param name="Hash">The <b>map's</b> hash, <see cref="MapFileSet.HashOf(string, IEnumerable{(string, long, byte[])})"/>
/// over the files below. It is what the requester asks for and checks: a mission is played
/// under the host's <i>map</i>, not alone, and this stops one copy of the mission file
/// passing for it.</param>
/// <param name="Shared">Whether the host answers a request for it at all.</param>
/// <param name="Reason">Why, when <paramref name="Shared"/> is not, so the lobby shows a
/// reason and not a stall.</param>
/// <param name="Files">Name, size and hash of each. The set may hold nothing, in which case
/// there are no files to fetch.</param>
public sealed record MapOffer(string Mission, byte[] Hash, bool Shared, string Reason,
                              IReadOnlyList<MapOfferFile> Files)
{
    /// <summary>The bytes of every file the offer describes, for a progress bar's total.</summary>
    public long TotalSize => Files.Sum(f => (long)f.Size);

    /// <summary>The map's hash as the cache names it — the cache's directory, and what
    /// the lobby's progress bars keep a finished download under.</summary>
    public string HashHex => Convert.ToHexString(Hash).ToLowerInvariant();

    /// <summary>An offer describing a set.</summary>
    public static MapOffer Of(MapFileSet set, bool shared, string reason) =>
        new(set.Mission, set.Hash, shared, reason,
            [.. set.Files.Select(f => new MapOfferFile(f.Name, (uint)f.Size, f.Sha256))]);

    public void Write(NetWriter w)
    {
        w.U8((byte)MsgType.MapOffer);
        w.Str(Mission);
        w.Bytes(Hash);
        w.Bool(Shared);
        // Only the sent copy is cut to 200 characters; Reason itself is unchanged. This bounds
        // what the lobby shows for an unshared map.
        w.Str(Reason.Length > 200 ? Reason[..200] : Reason);
        w.U8((byte)Files.Count);
        foreach (var f in Files) { w.Str(f.Name); w.VarU(f.Size); w.Bytes(f.Sha256); }
    }

    public static MapOffer Read(ref NetReader r)
    {
        string mission = r.Str();
        byte[] hash = r.Bytes(32).ToArray();
        bool shared = r.Bool();
        string reason = r.Str();
        int n = r.U8();
        // Cap the file count before allocating or reading any names, so a peer cannot make the
        // reader size an array from a hostile count.
        if (n > 16) throw new WireException($"a map of {n} files");
        if (!MapFileSet.IsSafeName(mission))
            throw new WireException($"\"{mission}\" is not a map file name this game takes");
        var files = new MapOfferFile[n];
        // Names that differ only by case count as the same file, because they would land on one
        // path on a case-insensitive file system.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < n; k++)
        {
            string name = r.Str();
            uint size = r.VarU();
            byte[] sha = r.Bytes(32).ToArray();
            // Each name is later joined onto the cache directory, so it must pass IsSafeName
            // first. A duplicate would make the set's hash cover one file twice.
            if (!MapFileSet.IsSafeName(name) || !seen.Add(name))
                throw new WireException($"\"{name}\" is not a map file name this game takes, or comes twice");
            files[k] = new MapOfferFile(name, size, sha);
        }
        // Only a shared offer must include its mission file. An unshared one may describe fewer
        // files, or none.
        if (shared && !seen.Contains(mission))
            throw new WireException("the map's files leave out its mission file");
        // With no files the hash cannot be recomputed, so it is taken as sent. Find and Choose
        // never treat such an offer as cached or downloadable.
        var offer = new MapOffer(mission, hash, shared, reason, files);
        // A map that comes with files must have a hash that covers them.
        if (n > 0 && !offer.Hash.AsSpan().SequenceEqual(MapFileSet.HashOf(mission,
                files.Select(f => (f.Name, (long)f.Size, f.Sha256)))))
            throw new WireException("the map's hash does not cover its files");
        return offer;
    }
}

/// <summary>A request for files, or parts of them, of a map the host shared.</summary>
/// <param name="Hash">The map's hash, as <see cref="MapOffer.Hash"/> gave it.</param>
/// <param name="From">For each file wanted, by its index in the offer, how many of its bytes
/// the cache already has: a cut connection fetches the tail.</param>
public sealed record MapRequest(byte[] Hash, IReadOnlyList<(int File, uint From)> From)
{
    public void Write(NetWriter w)
    {
        w.U8((byte)MsgType.MapRequest);
        w.Bytes(Hash);
        w.U8((byte)From.Count);
        foreach (var (file, from) in From) { w.U8((byte)file); w.VarU(from); }
    }

    public static MapRequest Read(ref NetReader r)
    {
        byte[] hash = r.Bytes(32).ToArray();
        int n = r.U8();
        if (n > 16) throw new WireException($"{n} map files asked for");
        var from = new (int, uint)[n];
        // Each pair is a file index into the offer, followed by the byte count already held. The
        // host sends from that offset on.
        for (int k = 0; k < n; k++) from[k] = (r.U8(), r.VarU());
        return new MapRequest(hash, from);
    }
}

/// <summary>The host's answer to <see cref="MapRequest"/>: a run of one of the wanted files.</summary>
/// <param name="File">Which file the run is of, by its index in the <see cref="MapOffer"/>;
/// <see cref="Offset"/> is where the run starts.</param>
public readonly record struct MapChunk(int File, uint Offset, ReadOnlyMemory<byte> Data)
{
    public static void Write(NetWriter w, int file, uint offset, ReadOnlySpan<byte> data)
    {
        w.U8((byte)MsgType.MapChunk);
        w.U8((byte)file);
        w.VarU(offset);
        // The chunk's length travels as a 16-bit prefix, so one chunk carries at most 65535 bytes.
        w.BlobU16(data);
    }

    public static MapChunk Read(ref NetReader r) =>
        new(r.U8(), r.VarU(), r.BlobU16());
}

/// <summary>
/// A joiner's cache of maps it was given: one directory per set, named by the set's hash, and
/// <b>verified whole</b> — every file, or it is not there.
/// </summary>
public sealed class MapCache
{
    /// <summary>
    /// The root is made absolute once, so every Dir and PartDir path is absolute whatever the
    /// working directory was.
    /// </summary>
    public MapCache(string root) { Root = Path.GetFullPath(root); }

    public string Root { get; }

    /// <summary>Where a set with this hash lives, whether or not it is there.</summary>
    public string Dir(byte[] hash) => Path.Combine(Root, Convert.ToHexString(hash).ToLowerInvariant());

    /// <summary>The set's directory with a ".part" suffix.</summary>
    public string PartDir(byte[] hash) => Dir(hash) + ".part";

    /// <summary>The set with this hash, if it is cached and every file is there with the size
    /// and hash the offer names.</summary>
    public string? Find(MapOffer offer)
    {
        // An empty set is never "cached". Otherwise any existing directory with this hash's name
        // would pass with nothing checked.
        if (offer.Files.Count == 0) return null;
        string dir = Dir(offer.Hash);
        if (!Directory.Exists(dir)) return null;
        foreach (var f in offer.Files)
        {
            string path = Path.Combine(dir, f.Name);
            // The cheap size check comes first, so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != f.Size) return null;
            using var fs = File.OpenRead(path);
            if (!SHA256.HashData(fs).AsSpan().SequenceEqual(f.Sha256)) return null;
        }
        return dir;
    }

    /// <summary>The answers a map may give in the lobby: the install's own copy of it, a cached
    /// copy, one that must be downloaded, or none. A verified copy of the host's set beats
    /// asking: the install's, or else the cache.</summary>
    public MapChoice Choose(GameInstall install, MapOffer offer, long maxBytes,
                            out string? dir)
    {
        dir = null;
        // The install's own copy, if it is the host's map — by the same whole-set hash, so a
        // copy that differs anywhere is not it and the host's goes instead.
        try
        {
            // MapDir is cleared so only the install's own copy is resolved, not one reached
            // through a separate map directory.
            var mine = MapFileSet.Resolve(new GameInstall(install.Root) { MapDir = null },
                offer.Mission, null);
            // The whole-set hash must match. A copy with the same mission name but any differing
            // file falls through to the cache or a download.
            if (mine != null && mine.Hash.AsSpan().SequenceEqual(offer.Hash))
                return MapChoice.Installed;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
        }

        // An unreadable or mismatched install copy ends up here. A verified cached set is used
        // before anything is downloaded.
        if (Find(offer) is { } cached)
        {
            dir = cached;
            return MapChoice.Cached;
        }
        // Not shared, or nothing to move, or too big → Unavailable.
        if (!offer.Shared || offer.Files.Count == 0 || offer.TotalSize > maxBytes)
            return MapChoice.Unavailable;
        return MapChoice.Download;
    }

    /// <summary>The reason to put in the lobby for <see cref="MapChoice.Unavailable"/>, and in
    /// the message log: why the map is not there.</summary>
    public static string WhyNot(GameInstall install, MapOffer offer, long maxBytes)
    {
        // A mission found in the install means a copy exists but its set hash differs; otherwise
        // the map is simply absent.
        string here = install.FindMission(offer.Mission) != null
            ? $"Your copy of the host's map {offer.Mission} differs from the host's"
            : $"The host's map {offer.Mission} is not installed";
        if (!offer.Shared)
            return here + ", and the host does not share maps" + (offer.Reason.Length > 0 ? $" ({offer.Reason})" : "") + ".";
        // Both sizes use integer division by 1024. For example, 3,146,000 bytes shows as 3072 KiB,
        // and a limit of 2,000,000 shows as 1953 KiB.
        return here + $", and at {offer.TotalSize / 1024} KiB it is bigger than the {maxBytes / 1024} KiB you allow.";
    }
}
