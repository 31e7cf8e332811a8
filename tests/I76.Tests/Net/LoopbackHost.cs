using Xunit;
using System.Diagnostics;
using System.Net;
using I76.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace I76.Tests.Net;

/// <summary>A small host on 127.0.0.1 for the client tests, made of the net part's own wire
/// pieces: it admits or refuses join requests, answers LAN queries, keeps what it receives and
/// sends what a test writes.</summary>
sealed class LoopbackHost : IDisposable
{
    readonly EventBasedNetListener _l = new();
    public readonly NetManager Net;
    public NetPeer? Peer;
    public JoinRequest? Request;
    /// <summary>A refusal's reason, or null to let the joiner in.</summary>
    public Func<JoinRequest, string?> Refuse = _ => null;
    /// <summary>What the host does once a joiner is in; by default it sends <see cref="Accept"/>.</summary>
    public Action<JoinRequest>? OnJoin;
    public readonly List<byte[]> Got = [];
    public SessionInfo? Info;
    /// <summary>Sees every connectionless packet first; true takes it.</summary>
    public Func<IPEndPoint, byte[], bool>? Unconnected;
    public readonly I76.Net.Anet.AnetLayer Layer = new();
    public int Port => Net.LocalPort;

    public LoopbackHost(int port = 0)
    {
        Net = new NetManager(_l, Layer) { UnconnectedMessagesEnabled = true, IPv6Enabled = false, AutoRecycle = true };
        _l.ConnectionRequestEvent += req =>
        {
            var r = new NetReader(req.Data.GetRemainingBytes());
            var join = JoinRequest.Read(ref r);
            Request = join;
            if (Refuse(join) is { } why) { var w = new NetDataWriter(); w.Put(why); req.Reject(w); return; }
            Peer = req.Accept();
            (OnJoin ?? (j => Send(w => AcceptOf(j).Write(w))))(join);
        };
        _l.NetworkReceiveEvent += (p, reader, ch, m) => Got.Add(reader.GetRemainingBytes());
        _l.NetworkReceiveUnconnectedEvent += (ep, reader, t) =>
        {
            if (Unconnected?.Invoke(ep, reader.GetRemainingBytes()) == true) return;
            if (Info is null || !Discovery.IsQuery(reader.GetRemainingBytesSpan())) return;
            var w = new NetWriter(SessionInfo.AnswerBytes);
            Info.Write(w);
            Net.SendUnconnectedMessage(w.ToArray(), ep);
        };
        Assert.True(Net.Start(IPAddress.Loopback, IPAddress.IPv6Any, port));
    }

    public static JoinAccept AcceptOf(JoinRequest j, byte slot = 0, int serial = 5) =>
        new(slot, serial, "test.msn", 0, j.Car, false, 10, 0f, 5f, [new CarInfo(serial, j.Car, (sbyte)slot, 0, j.Name)], []);

    public void Send(Action<NetWriter> write, DeliveryMethod how = DeliveryMethod.ReliableOrdered)
    {
        var w = new NetWriter();
        write(w);
        Peer!.Send(w.ToArray(), how);
    }

    /// <summary>The messages of one type received so far, each with the reader past its type byte.</summary>
    public List<byte[]> Of(MsgType type) => Got.Where(b => b.Length > 0 && b[0] == (byte)type).Select(b => b[1..]).ToList();

    public void Poll() => Net.PollEvents();
    public void Dispose() => Net.Stop();
}

static class Loop
{
    /// <summary>Polls until the condition holds, for at most 15 seconds.</summary>
    public static bool Until(Func<bool> done, params Action[] poll)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 15)
        {
            foreach (var p in poll) p();
            if (done()) return true;
            Thread.Sleep(5);
        }
        return false;
    }
}
