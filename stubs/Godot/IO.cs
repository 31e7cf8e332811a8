// Stand-in for the Godot 4 engine (not the engine's code): files, folders, config files, resource
// loading and HTTP requests. res:// is the game folder and user:// the user folder (see StandIn).
// HttpRequest hands its request on to .NET's HttpClient and raises RequestCompleted on the main thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
    FileStream _fs;
    string _path;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        var p = ProjectSettings.GlobalizePath(path);
        try
        {
            var fs = flags switch
            {
                ModeFlags.Read => new FileStream(p, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
                ModeFlags.Write => new FileStream(p, FileMode.Create, System.IO.FileAccess.Write, FileShare.Read),
                ModeFlags.ReadWrite => new FileStream(p, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read),
                _ => new FileStream(p, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.Read),
            };
            return new FileAccess { _fs = fs, _path = path };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public static byte[] GetFileAsBytes(string path) { var p = ProjectSettings.GlobalizePath(path); return File.Exists(p) ? File.ReadAllBytes(p) : Array.Empty<byte>(); }
    public static string GetFileAsString(string path) { var p = ProjectSettings.GlobalizePath(path); return File.Exists(p) ? File.ReadAllText(p) : ""; }

    public string GetPath() => _path;
    public ulong GetLength() => (ulong)(_fs?.Length ?? 0);
    public void Seek(ulong position) => _fs.Position = (long)position;
    public byte[] GetBuffer(long length)
    {
        var b = new byte[Math.Max(0, Math.Min(length, _fs.Length - _fs.Position))];
        int n = _fs.Read(b, 0, b.Length);
        return n == b.Length ? b : b[..n];
    }
    public string GetAsText(bool skipCr = false)
    {
        _fs.Position = 0; var s = new StreamReader(_fs, Encoding.UTF8, true, 4096, true).ReadToEnd();
        return skipCr ? s.Replace("\r", "") : s;
    }
    public bool StoreString(string @string) { var b = Encoding.UTF8.GetBytes(@string); _fs.Write(b); return true; }
    public bool StoreBuffer(byte[] buffer) { _fs.Write(buffer); return true; }
    public void Flush() => _fs?.Flush();
    public void Close() { _fs?.Dispose(); _fs = null; }
    protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
}

public partial class DirAccess : RefCounted
{
    string _dir;
    public static DirAccess Open(string path) { var p = ProjectSettings.GlobalizePath(path); return Directory.Exists(p) ? new DirAccess { _dir = p } : null; }
    public static Error MakeDirRecursiveAbsolute(string path) { try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; } catch (Exception) { return Error.CantCreate; } }
    public static Error RemoveAbsolute(string path)
    {
        var p = ProjectSettings.GlobalizePath(path);
        try { if (File.Exists(p)) File.Delete(p); else if (Directory.Exists(p)) Directory.Delete(p); else return Error.DoesNotExist; return Error.Ok; }
        catch (Exception) { return Error.Failed; }
    }
    public static string[] GetFilesAt(string path)
    {
        var p = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(p) ? Directory.GetFiles(p).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : Array.Empty<string>();
    }
    public string[] GetFiles() => GetFilesAt(_dir);
    public bool FileExists(string path) => File.Exists(Path.Combine(_dir, path));
    public Error Remove(string path) => RemoveAbsolute(Path.Combine(_dir, path));
}

/// <summary>INI-style "[section]" / "key=value" files with values in the engine's text form.</summary>
public partial class ConfigFile : RefCounted
{
    readonly Dictionary<string, Dictionary<string, Variant>> _s = new();
    public void SetValue(string section, string key, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) { EraseSectionKey(section, key); return; }
        if (!_s.TryGetValue(section, out var d)) _s[section] = d = new();
        d[key] = value;
    }
    public Variant GetValue(string section, string key, Variant @default = default)
        => _s.TryGetValue(section, out var d) && d.TryGetValue(key, out var v) ? v : @default;
    public bool HasSectionKey(string section, string key) => _s.TryGetValue(section, out var d) && d.ContainsKey(key);
    public string[] GetSections() => _s.Keys.ToArray();
    public void EraseSectionKey(string section, string key) { if (_s.TryGetValue(section, out var d)) { d.Remove(key); if (d.Count == 0) _s.Remove(section); } }
    public void Clear() => _s.Clear();
    public Error Load(string path)
    {
        var p = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(p)) return Error.FileNotFound;
        return Parse(File.ReadAllText(p));
    }
    public Error Parse(string data)
    {
        _s.Clear(); string section = "";
        foreach (var raw in data.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; if (!_s.ContainsKey(section)) _s[section] = new(); continue; }
            int eq = line.IndexOf('='); if (eq < 0) continue;
            SetValue(section, line[..eq].Trim(), ParseValue(line[(eq + 1)..].Trim()));
        }
        // Parse always returns Ok and silently skips lines it cannot read, such as a line without
        // '='. Godot's ConfigFile instead reports a parse error for malformed text.
        return Error.Ok;
    }
    public Error Save(string path)
    {
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), EncodeToText()); return Error.Ok; }
        catch (Exception) { return Error.FileCantWrite; }
    }
    string EncodeToText()
    {
        var sb = new StringBuilder();
        foreach (var (sec, d) in _s)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(sec).Append("]\n\n");
            foreach (var (k, v) in d) sb.Append(k).Append('=').Append(Encode(v)).Append('\n');
        }
        return sb.ToString();
    }

    static string F(double d) => d.ToString("R", CultureInfo.InvariantCulture) is var s && (s.Contains('.') || s.Contains('E') || s.Contains("inf") || s.Contains("NaN")) ? s : s + ".0";
    internal static string Encode(Variant v) => v.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        StringName n => "&" + Encode((string)n),
        float f => f.ToString("R", CultureInfo.InvariantCulture) is var t && (t.Contains('.') || t.Contains('E') || t.Contains("inf") || t.Contains("NaN")) ? t : t + ".0",
        double d => F(d),
        int or long or uint or ulong or short or byte => Convert.ToString(v.Obj, CultureInfo.InvariantCulture),
        Vector2 p => $"Vector2({F(p.X)}, {F(p.Y)})",
        Vector2I p => $"Vector2i({p.X}, {p.Y})",
        Vector3 p => $"Vector3({F(p.X)}, {F(p.Y)}, {F(p.Z)})",
        Color c => $"Color({F(c.R)}, {F(c.G)}, {F(c.B)}, {F(c.A)})",
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(x => Encode(x))) + ")",
        int[] a => "PackedInt32Array(" + string.Join(", ", a) + ")",
        float[] a => "PackedFloat32Array(" + string.Join(", ", a.Select(x => F(x))) + ")",
        byte[] a => "PackedByteArray(" + string.Join(", ", a) + ")",
        Godot.Collections.Array a => "[" + string.Join(", ", a.Select(Encode)) + "]",
        Godot.Collections.Dictionary d => "{\n" + string.Join(",\n", d.Select(kv => Encode(kv.Key) + ": " + Encode(kv.Value))) + "\n}",
        _ => "\"" + v.AsString() + "\"",
    };

    internal static Variant ParseValue(string s)
    {
        int i = 0; var v = ParseAt(s, ref i); return v;
    }
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    static Variant ParseAt(string s, ref int i)
    {
        Ws(s, ref i);
        if (i >= s.Length) return default;
        char c = s[i];
        if (c == '"' || (c == '&' && i + 1 < s.Length && s[i + 1] == '"'))
        {
            if (c == '&') i++;
            var sb = new StringBuilder(); i++;
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', _ => s[i] }); }
                else sb.Append(s[i]);
                i++;
            }
            i++;
            return sb.ToString();
        }
        if (c == '[')
        {
            i++; var a = new Godot.Collections.Array();
            while (true) { Ws(s, ref i); if (i >= s.Length || s[i] == ']') { i++; break; } a.Add(ParseAt(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; }
            return a;
        }
        if (c == '{')
        {
            i++; var d = new Godot.Collections.Dictionary();
            while (true)
            {
                Ws(s, ref i); if (i >= s.Length || s[i] == '}') { i++; break; }
                var k = ParseAt(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ':') i++;
                d[k] = ParseAt(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++;
            }
            return d;
        }
        int start = i;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '.' or '-' or '+' or '_')) i++;
        string word = s[start..i];
        Ws(s, ref i);
        if (i < s.Length && s[i] == '(')
        {
            i++; var args = new List<Variant>();
            while (true) { Ws(s, ref i); if (i >= s.Length || s[i] == ')') { i++; break; } args.Add(ParseAt(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; }
            float A(int k) => k < args.Count ? args[k].AsSingle() : 0;
            // An unknown constructor name gives an Array of its arguments in this stub. Godot's
            // variant parser reports an error for a constructor it does not know.
            return word switch
            {
                "Vector2" => new Vector2(A(0), A(1)),
                "Vector2i" => new Vector2I((int)A(0), (int)A(1)),
                "Vector3" => new Vector3(A(0), A(1), A(2)),
                "Vector4" => new Vector4(A(0), A(1), A(2), A(3)),
                "Transform3D" => new Transform3D(new Vector3(A(0), A(1), A(2)), new Vector3(A(3), A(4), A(5)), new Vector3(A(6), A(7), A(8)), new Vector3(A(9), A(10), A(11))),
                "Projection" => new Projection(new Vector4(A(0), A(1), A(2), A(3)), new Vector4(A(4), A(5), A(6), A(7)), new Vector4(A(8), A(9), A(10), A(11)), new Vector4(A(12), A(13), A(14), A(15))),
                "Color" => new Color(A(0), A(1), A(2), args.Count > 3 ? A(3) : 1),
                "PackedStringArray" => args.Select(a => a.AsString()).ToArray(),
                "PackedInt32Array" => args.Select(a => a.AsInt32()).ToArray(),
                "PackedFloat32Array" => args.Select(a => a.AsSingle()).ToArray(),
                "PackedByteArray" => args.Select(a => (byte)a.AsInt32()).ToArray(),
                _ => new Godot.Collections.Array(args),
            };
        }
        if (word == "true") return true;
        if (word == "false") return false;
        if (word == "null" || word.Length == 0) return default;
        if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var d2)) return d2;
        return word;
    }
}

public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }
    internal static readonly Dictionary<string, Resource> Cache = new();
    public static bool Exists(string path, string typeHint = "") => Cache.ContainsKey(path) || File.Exists(ProjectSettings.GlobalizePath(path));
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => Load(path, typeHint, cacheMode) as T;
    /// <summary>Loads by extension: shaders (text), PNG images (as textures), fonts, audio; scenes only once packed in.
    /// A missing shader is art the stand-in does without: a blank shader stands in.</summary>
    public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Load never adds anything to Cache, so a Reuse load finds a hit only if Cache was filled
        // elsewhere; otherwise each call builds a new object. Godot returns the same cached
        // instance when a path is loaded twice.
        if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var hit)) return hit;
        var p = ProjectSettings.GlobalizePath(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool exists = File.Exists(p);
        Resource r = null;
        // Extensions not listed here, such as .tres or .res, fall through to the null-with-error
        // path. Godot loads those resource files.
        switch (ext)
        {
            case ".gdshader":
                if (!exists) GD.PushWarning($"(stand-in) shader {path} is missing; a blank one stands in.");
                r = new Shader { Code = exists ? File.ReadAllText(p) : "" };
                break;
            case ".png" or ".jpg" or ".webp" or ".tga" when exists:
                var img = new Image();
                if (img.Load(path) != Error.Ok) img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                r = new CompressedTexture2D(); ((ImageTexture)r).SetImage(img);
                break;
            case ".ttf" or ".otf" when exists:
                r = new FontFile { Data = File.ReadAllBytes(p) };
                break;
            case ".tscn" when exists: r = PackedScene.FromText(File.ReadAllText(p)); break;
            case ".mp3" when exists: r = new AudioStreamMP3 { Data = File.ReadAllBytes(p) }; break;
            case ".ogg" when exists: r = AudioStreamOggVorbis.LoadFromFile(path); break;
            case ".wav" when exists: r = new AudioStreamWav { Data = File.ReadAllBytes(p) }; break;
        }
        if (r == null) { GD.PushError($"Cannot open file '{path}'."); return null; }
        if (cacheMode != CacheMode.Ignore) r.ResourcePath = path;
        return r;
    }
}


public partial class HttpClient : RefCounted
{
    public enum Method : long { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch, Max }
    public enum Status : long { Disconnected, Resolving, CantResolve, Connecting, CantConnect, Connected, Requesting, Body, ConnectionError, TlsHandshakeError }
}

public partial class HttpRequest : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName RequestCompleted = "request_completed";
    }
    public enum Result : long
    {
        Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse,
        BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError, RedirectLimitReached, Timeout,
    }
    static readonly System.Net.Http.HttpClient _client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    System.Threading.CancellationTokenSource _cancel;
    public double Timeout { get; set; }
    /// <summary>
    /// DownloadChunkSize is stored but never read in this stub, which reads the whole body at once.
    /// Godot reads the response body in chunks of this size.
    /// </summary>
    public int DownloadChunkSize { get; set; } = 65536;
    public event Action<long, long, string[], byte[]> RequestCompleted { add => On(SignalName.RequestCompleted, value); remove => Off(SignalName.RequestCompleted, value); }
    public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
    {
        // Godot also refuses a request from a node that is not inside the scene tree, returning
        // ERR_UNCONFIGURED. This stub makes no such check.
        if (_cancel != null) return Error.Busy;
        var msg = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method.ToString().ToUpperInvariant()), url);
        if (!string.IsNullOrEmpty(requestData)) msg.Content = new System.Net.Http.ByteArrayContent(Encoding.UTF8.GetBytes(requestData));
        foreach (var h in customHeaders ?? Array.Empty<string>())
            if (h.IndexOf(':') is var i and > 0 && !msg.Headers.TryAddWithoutValidation(h[..i].Trim(), h[(i + 1)..].Trim()))
                msg.Content?.Headers.TryAddWithoutValidation(h[..i].Trim(), h[(i + 1)..].Trim());
        var cancel = _cancel = new System.Threading.CancellationTokenSource();
        if (Timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(Timeout));
        System.Threading.Tasks.Task.Run(async () =>
        {
            var r = (Result: Result.Success, Code: 0L, Headers: Array.Empty<string>(), Body: Array.Empty<byte>());
            try
            {
                using var res = await _client.SendAsync(msg, cancel.Token);
                r.Code = (long)res.StatusCode;
                r.Headers = res.Headers.Concat(res.Content.Headers).Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToArray();
                r.Body = await res.Content.ReadAsByteArrayAsync(cancel.Token);
            }
            catch (OperationCanceledException) { r = (Result.Timeout, 0, Array.Empty<string>(), Array.Empty<byte>()); }
            catch (System.Net.Http.HttpRequestException e)
            {
                bool name = e.HttpRequestError == System.Net.Http.HttpRequestError.NameResolutionError;
                r = (name ? Result.CantResolve : Result.CantConnect, 0, Array.Empty<string>(), Array.Empty<byte>());
            }
            // A cancelled request, or a freed node, hears nothing.
            SceneTree.Deferred(() =>
            {
                if (_cancel != cancel || !IsInstanceValid(this)) return;
                _cancel = null;
                EmitSignal(SignalName.RequestCompleted, (long)r.Result, r.Code, r.Headers, r.Body);
            });
        });
        return Error.Ok;
    }
    public void CancelRequest() { _cancel?.Cancel(); _cancel = null; }
}
