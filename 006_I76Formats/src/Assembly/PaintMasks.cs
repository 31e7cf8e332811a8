using I76.Formats.Geo;
using I76.Formats.Imaging;

namespace I76.Formats.Assembly;

/// <summary>
/// Per-paint coverage for an assembled model's body textures. The paint scheme (a primary colour and an
/// optional secondary colour) is measured from the non-window body textures. Each member texture then
/// yields a two-channel luminance mask (R = Primary, G = Secondary). Masks are built on demand and cached.
/// </summary>
public sealed class PaintMasks
{
    /// <summary>Two-channel mask at the source texture's resolution: <c>Rg</c> holds one (R, G) byte pair per texel.</summary>
    public sealed record Mask(int Width, int Height, byte[] Rg);

    public ResprayPaint.PaintRef Primary { get; }
    public ResprayPaint.PaintRef? Secondary { get; }
    private readonly HashSet<string> _members;
    public IReadOnlySet<string> Members => _members;
    public float PrimaryLuma => Primary.Y;
    /// <summary>
    /// Without a secondary paint this property returns 0.5, so callers always get a luma value,
    /// even when the green mask channel stays empty.
    /// </summary>
    public float SecondaryLuma => Secondary?.Y ?? 0.5f;
    /// <summary>Body-texture resolver used to build each member's mask.</summary>
    private readonly TextureSource _source;
    public delegate (int W, int H, byte[] Rgba)? TextureSource(string member);

    private PaintMasks(ResprayPaint.PaintRef primary, ResprayPaint.PaintRef? secondary, IReadOnlySet<string> members, TextureSource source)
    { Primary = primary; Secondary = secondary; _members = new(members, StringComparer.OrdinalIgnoreCase); _source = source; }

    /// <summary>Lists the resolved body textures used by the model's own-code parts for one animation frame.
    /// The most-used textures come first. Each entry carries a flag that is set when any of its faces has the
    /// semi-transparent bit (0x4) of Unk_0x20 set. Faces with no texture or with Unk_0x20 == 0 are skipped.</summary>
    public static List<(string Name, bool WindowOnly)> BodyTextures(AssembledModel model, TextureResolver res, int frame = 0)
    {
        string code = model.ObjectCode ?? "";
        var raw = new Dictionary<string, (int W, bool Win)>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in model.Parts)
        {
            // A part belongs to the model only when its node name starts with the object code. A
            // null code becomes "", and every part then matches.
            if (!part.NodeName.StartsWith(code, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var face in part.Mesh.Faces)
                if (face.Texture.Length > 0 && face.Unk_0x20 != 0)
                {
                    // An unseen texture defaults to (0, false), so the first face seen sets the
                    // count to 1.
                    var (w, win) = raw.GetValueOrDefault(face.Texture);
                    raw[face.Texture] = (w + 1, win || (face.Unk_0x20 & 0x4) != 0);
                }
        }
        var list = new List<(string, bool)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The order is use count, highest first, with ties broken by ordinal name, so the list
        // comes out the same on every run.
        foreach (var (name, (_, win)) in raw.OrderByDescending(k => k.Value.W).ThenBy(k => k.Key, StringComparer.Ordinal))
        {
            var repr = res.ResolveFace(name, model.ObjectCode, model.TmtNames, '1', model.VtfMaps, frame);
            if (repr == null) continue;
            // Several raw names can resolve to one texture. Only the first (most-used) keeps its
            // window flag, and later duplicates are dropped.
            if (seen.Add(repr)) list.Add((repr, win));
        }
        return list;
    }

    /// <summary>Distinct non-window body textures used across animation frames 0–3.</summary>
    public static SortedSet<string> MembersOf(AssembledModel model, TextureResolver res)
    {
        var members = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Members are collected over four frames, so textures that only appear in animation still
        // get masks. The paint scheme itself is measured from frame 0 only.
        for (int frame = 0; frame < 4; frame++)
            foreach (var (name, win) in BodyTextures(model, res, frame))
                if (!win) members.Add(name);
        return members;
    }

    public static string KeyOf(IEnumerable<string> members)
    {
        uint h = 2166136261; // FNV-1a 32 over lowercased names, each followed by '|' — stable across runs (string.GetHashCode isn't)
        foreach (var m in members)
        {
            foreach (char c in m.ToLowerInvariant()) h = (h ^ c) * 16777619;
            h = (h ^ '|') * 16777619;
        }
        return $"{h:x8}";
    }

    public static PaintMasks Compute(AssembledModel model, TextureResolver res, TextureSource source)
    {
        var stats = new ResprayPaint.Stats();
        foreach (var (name, win) in BodyTextures(model, res))
            if (!win)
                if (source(name) is var (w, h, rgba)) stats.Add(Rgb(rgba, w * h), w * h);
        var (p, s) = ResprayPaint.Scheme(stats);
        return new PaintMasks(p, s, MembersOf(model, res), source);
    }

    private static byte[] Rgb(byte[] rgba, int n)
    {
        var rgb = new byte[n * 3];
        for (int i = 0; i < n; i++) { rgb[i*3] = rgba[i*4]; rgb[i*3+1] = rgba[i*4+1]; rgb[i*3+2] = rgba[i*4+2]; }
        return rgb;
    }

    /// <summary>Extend the member set with further members.</summary>
    public void AddMembers(IEnumerable<string> members)
    {
        // This takes the same lock as MaskOf, so members can be added while masks are being built
        // on other threads.
        lock (_masks) { foreach (var m in members) _members.Add(m); }
    }

    /// <summary>Luminance mask for one member at its source resolution: R = Primary, G = Secondary.</summary>
    public Mask? MaskOf(string member)
    {
        lock (_masks) { if (!_members.Contains(member)) return null; } // not a body member
        // A null result is cached too, so a missing texture is not looked up again.
        lock (_masks) return _masks.TryGetValue(member, out var m) ? m : _masks[member] = Make(member);
    }
    private readonly Dictionary<string, Mask?> _masks = new(StringComparer.OrdinalIgnoreCase);

    private Mask? Make(string member)
    {
        if (_source(member) is not var (w, h, rgba)) return null;
        int n = w * h;
        var rgb = Rgb(rgba, n);
        var mp = ResprayPaint.Mask(rgb, n, Primary, 0.35f, 2.6f);
        var ms = Secondary != null ? ResprayPaint.Mask(rgb, n, Secondary.Value, 0.35f, 2.6f) : null;
        var rg = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            float a = mp[i], b = ms?[i] ?? 0;
            // Each texel goes to a single paint. For example, a=0.7 and b=0.4 give R=179 and G=0.
            if (a < b) { a = 0; } else { b = 0; } // winner-take-all per pixel; ties go to Primary
            // The +0.5 rounds to the nearest byte, and the clamp keeps values outside 0..1 within
            // the byte range.
            rg[i * 2] = (byte)Math.Clamp(a * 255 + 0.5f, 0, 255);
            rg[i * 2 + 1] = (byte)Math.Clamp(b * 255 + 0.5f, 0, 255);
        }
        return new Mask(w, h, rg);
    }
}
