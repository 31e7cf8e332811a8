// Stand-in: runs the small anet listing server (AnetListingServer.cs) on this machine, in place of
// the real service, which can't be had.
//   anet-standin [--port N] [--bind ADDRESS]     (defaults: 21157 on 127.0.0.1)
using System.Net;
using AnetStandIn;

int port = 21157;
var bind = IPAddress.Loopback;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--bind") bind = IPAddress.Parse(args[i + 1]);
}
using var server = new AnetListingServer(port, bind);
server.Log += m => Console.WriteLine(m);
Console.WriteLine($"anet stand-in listening on {bind}:{server.Port}; Enter stops it");
Console.ReadLine();
