namespace I76.Net;

/// <summary>LAN discovery, both client and server side.
/// A client broadcasts "I76Q" to every server in its port range; each server answers
/// with an "I76S" describing itself, from the port it heard the query on. How a browser
/// joins the found game is the same as joining by address.</summary>
public static class Discovery
{
    public const int PortsSearched = 4; // how many ports, from the base port up, a search covers
    public const string QueryMagic = "I76Q";
    public const string InfoMagic = "I76S";

    /// <summary>The query is deliberately fixed: a server only ever answers it, and never
    /// fills in anything its requester asks for.</summary>
    public static byte[] Query()
    {
        var w = new NetWriter(16);
        w.Str(QueryMagic);
        // The version number written here is the same 26 that SessionBrowser requires in every
        // answer, so both sides have to change together.
        w.U16(Protocol.Version);
        return w.ToArray();
    }

    /// <summary>Is <paramref name="data"/> a discovery query at all.</summary>
    public static bool IsQuery(ReadOnlySpan<byte> data)
    {
        // A short or malformed datagram throws while it is read, and any such read counts as not a
        // query rather than as an error.
        try
        {
            var r = new NetReader(data);
            return r.Str() == QueryMagic;
        }
        catch (Exception e) when (e is WireException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        { return false; }
    }

    /// <summary>Parse "host" or "host:port", "127.0.0.1:7677" or "[::1]:7677". An
    /// address without a port gets the given default. Returns false for anything else.</summary>
    public static bool TryParseAddress(string text, out string host, out int port)
    {
        text = text.Trim();
        host = text;
        port = Protocol.DefaultPort;
        if (text.Length == 0) return false;

        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']');
            if (close < 0) return false;
            host = text[1..close];
            string rest = text[(close + 1)..];
            return rest.Length == 0 || (rest[0] == ':'
                && int.TryParse(rest[1..], out port) && port is > 0 and < 65536);
        }

        int colon = text.LastIndexOf(':');
        // Only a single colon is read as host:port. Text with several colons and no brackets, such
        // as a bare IPv6 address, is kept whole as the host with the default port.
        if (colon >= 0 && text.IndexOf(':') == colon)
        {
            host = text[..colon];
            if (!int.TryParse(text[(colon + 1)..], out port) || port is <= 0 or >= 65536)
                return false;
        }
        // An empty host, as in ":7677", or a host containing whitespace is rejected.
        return host.Length > 0 && !host.Any(char.IsWhiteSpace);
    }
}
