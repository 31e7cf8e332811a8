// Stand-in: a small local replacement for the three outside services the map editor's "map from a
// real place" talks to (Terrarium elevation tiles, Overpass, Nominatim). Everything it answers is
// computed: heights from a formula, roads on a regular grid, places from the name typed. It listens
// on 127.0.0.1 only.
//
//   dotnet run --project stubs/GeoServices -- [--port N] [--seconds N]
//
// prints "listening on http://127.0.0.1:PORT"; point I26_GEO_ELEVATION_URL, I26_GEO_OVERPASS_URL and
// I26_GEO_NOMINATIM_URL at that address, and I26_GEO_TILE_URL at http://127.0.0.1:PORT/tiles/{z}/{x}/{y}.png
// for the dialog's map. --port 0 (the default) takes a free port; --seconds stops it after that long,
// Ctrl+C before.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GeoServices;

static class Program
{
    static int Main(string[] args)
    {
        int port = 0, seconds = 0;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
            else if (args[i] == "--seconds") seconds = int.Parse(args[++i], CultureInfo.InvariantCulture);
        }
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}");
        Console.Out.Flush();

        using var stop = new CancellationTokenSource();
        if (seconds > 0) stop.CancelAfter(TimeSpan.FromSeconds(seconds));
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        stop.Token.Register(() => http.Stop());
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
        return 0;
    }

    static readonly Regex TilePath = new(@"^/terrarium/(\d+)/(\d+)/(\d+)\.png$");
    static readonly Regex MapTilePath = new(@"^/tiles/(\d+)/(\d+)/(\d+)\.png$");
    static readonly Regex Box = new(@"\(\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*\)");

    static void Serve(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        try
        {
            if (TilePath.Match(path) is { Success: true } t)
                Reply(ctx, 200, "image/png", Tiles.Png(int.Parse(t.Groups[1].Value), int.Parse(t.Groups[2].Value), int.Parse(t.Groups[3].Value)));
            else if (MapTilePath.Match(path) is { Success: true } mt)
                Reply(ctx, 200, "image/png", Tiles.Map(int.Parse(mt.Groups[1].Value), int.Parse(mt.Groups[2].Value), int.Parse(mt.Groups[3].Value)));
            else if (path == "/api/status")
                Reply(ctx, 200, "text/plain", []);
            else if (path == "/api/interpreter")
                Interpreter(ctx);
            else if (path == "/search")
                Reply(ctx, 200, "application/json", Places.Search(ctx.Request.QueryString["q"] ?? ""));
            else
                Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
        catch (Exception e)
        {
            Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
        }
    }

    static void Interpreter(HttpListenerContext ctx)
    {
        string query = ctx.Request.QueryString["data"] ?? "";
        if (ctx.Request.HttpMethod == "POST")
        {
            using var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var form = r.ReadToEnd();
            foreach (var part in form.Split('&'))
                if (part.StartsWith("data=")) query = WebUtility.UrlDecode(part[5..]);
        }
        if (Box.Match(query) is not { Success: true } m)
        {
            Reply(ctx, 400, "text/plain", Encoding.UTF8.GetBytes("Error: no bounding box in the query"));
            return;
        }
        double D(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        Reply(ctx, 200, "application/json", Roads.Json(D(1), D(2), D(3), D(4)));
    }

    static void Reply(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
        }
        catch (HttpListenerException) { }
    }
}

/// <summary>The stand-in's ground: a smooth formula in metres, with hills a few hundred metres across.</summary>
static class Ground
{
    public static double Height(double lat, double lon)
        => 300 + 80 * Math.Sin(lat * 90) * Math.Cos(lon * 70) + 25 * Math.Sin(lat * 400 + lon * 300);
}

/// <summary>Terrarium tiles of <see cref="Ground"/>: 256 x 256 RGB, height = R*256 + G + B/256 - 32768.</summary>
static class Tiles
{
    public static byte[] Png(int z, int x, int y) => Draw(z, x, y, (lat, lon, h) =>
    {
        double v = Math.Clamp(h + 32768, 0, 65535.99);
        int whole = (int)v;
        return ((byte)(whole >> 8), (byte)whole, (byte)((v - whole) * 256));
    });

    /// <summary>A map tile for the dialog's slippy map: the ground shaded by height, the roads in white.</summary>
    public static byte[] Map(int z, int x, int y) => Draw(z, x, y, (lat, lon, h) =>
    {
        double px = 360 / 256.0 / Math.Pow(2, z);                // about a pixel, in degrees
        bool road = Math.Abs(Math.IEEERemainder(lat, 0.004)) < px || Math.Abs(Math.IEEERemainder(lon, 0.005)) < px;
        byte g = (byte)Math.Clamp(90 + (h - 300) * 1.2, 0, 255);
        return road && z >= 13 ? ((byte)250, (byte)250, (byte)240) : ((byte)(g * 0.8), g, (byte)(g * 0.6));
    });

    static byte[] Draw(int z, int x, int y, Func<double, double, double, (byte R, byte G, byte B)> colour)
    {
        const int n = 256;
        var rgb = new byte[n * n * 3];
        double scale = Math.Pow(2, z);
        for (int py = 0; py < n; py++)
        {
            double ty = y + (py + 0.5) / n;
            double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * ty / scale))) * 180 / Math.PI;
            for (int px = 0; px < n; px++)
            {
                double lon = (x + (px + 0.5) / n) / scale * 360 - 180;
                var (r, g, b) = colour(lat, lon, Ground.Height(lat, lon));
                int i = (py * n + px) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
            }
        }
        return I76.Formats.Export.PngWriter.Encode(n, n, rgb, alpha: false);
    }
}

/// <summary>
/// Roads on a regular grid: east-west ways every 0.004 degrees of latitude and north-south ways every
/// 0.005 degrees of longitude, each way one 0.02-degree stretch of its line. A query gets every way
/// that crosses its box, whole, as Overpass gives them with <c>out geom tags</c>.
/// </summary>
static class Roads
{
    const double LatStep = 0.004, LonStep = 0.005, Piece = 0.02, PointStep = 0.0005;

    public static byte[] Json(double s, double w, double n, double e)
    {
        using var ms = new MemoryStream();
        using (var j = new Utf8JsonWriter(ms))
        {
            j.WriteStartObject();
            j.WriteNumber("version", 0.6);
            j.WriteString("generator", "i26 geo stand-in");
            j.WriteStartArray("elements");
            // East-west ways: line k at latitude k * LatStep, piece m from longitude m * Piece.
            for (long k = (long)Math.Ceiling(s / LatStep); k * LatStep <= n; k++)
                for (long m = (long)Math.Floor(w / Piece); m * Piece <= e; m++)
                    Way(j, 1_000_000_000 + k * 100_000 + m, k % 3 == 0 ? "primary" : "tertiary", null,
                        i => (k * LatStep, m * Piece + i * PointStep));
            // North-south ways: line k at longitude k * LonStep, piece m from latitude m * Piece.
            for (long k = (long)Math.Ceiling(w / LonStep); k * LonStep <= e; k++)
                for (long m = (long)Math.Floor(s / Piece); m * Piece <= n; m++)
                    Way(j, 2_000_000_000 + k * 100_000 + m, k % 4 == 0 ? "track" : "secondary", k % 4 == 0 ? "gravel" : null,
                        i => (m * Piece + i * PointStep, k * LonStep));
            j.WriteEndArray();
            j.WriteEndObject();
        }
        return ms.ToArray();
    }

    static void Way(Utf8JsonWriter j, long id, string highway, string? surface, Func<int, (double Lat, double Lon)> at)
    {
        j.WriteStartObject();
        j.WriteString("type", "way");
        j.WriteNumber("id", id);
        j.WriteStartArray("geometry");
        for (int i = 0; i <= (int)Math.Round(Piece / PointStep); i++)
        {
            var (lat, lon) = at(i);
            j.WriteStartObject();
            j.WriteNumber("lat", Math.Round(lat, 7));
            j.WriteNumber("lon", Math.Round(lon, 7));
            j.WriteEndObject();
        }
        j.WriteEndArray();
        j.WriteStartObject("tags");
        j.WriteString("highway", highway);
        if (surface != null) j.WriteString("surface", surface);
        j.WriteEndObject();
        j.WriteEndObject();
    }
}

/// <summary>Place search: any name is found, at a spot the name itself picks.</summary>
static class Places
{
    public static byte[] Search(string q)
    {
        q = q.Trim();
        using var ms = new MemoryStream();
        using (var j = new Utf8JsonWriter(ms))
        {
            j.WriteStartArray();
            if (q.Length > 0)
            {
                uint h = 2166136261;
                foreach (char c in q.ToLowerInvariant()) h = (h ^ c) * 16777619;
                double lat = Math.Round(-50 + h % 10000 / 100.0, 4), lon = Math.Round(-170 + (h / 10000) % 34000 / 100.0, 4);
                string F(double v) => v.ToString("0.0000000", CultureInfo.InvariantCulture);
                j.WriteStartObject();
                j.WriteNumber("place_id", h);
                j.WriteString("lat", F(lat));
                j.WriteString("lon", F(lon));
                j.WriteString("display_name", q + ", Stand-in County");
                j.WriteString("type", "town");
                j.WriteStartArray("boundingbox");
                foreach (var v in new[] { lat - 0.01, lat + 0.01, lon - 0.01, lon + 0.01 }) j.WriteStringValue(F(v));
                j.WriteEndArray();
                j.WriteEndObject();
            }
            j.WriteEndArray();
        }
        return ms.ToArray();
    }
}
