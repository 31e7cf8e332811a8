using System;
using System.Collections.Generic;
using Godot;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Sim;

/// <summary>Oil slicks on the ground. Each oil round leaves a filled oval where it lies. When it lands close enough
/// to the same shooter's previous round to read as one run, it leaves a streak back to that round instead. Each
/// slick is its own ground mark, drawn from a capped pool, so two slicks may overlap. A slick fades out over its
/// round's last seconds of life.</summary>
public partial class OilSlicks : Node3D
{
    // The hard cap: a spill is never unbounded over a route or a hot lap.
    public const int MaxDecals = 160;

    // A round this close to the shooter's previous one, and near it in time, is a duplicate and lays nothing.
    const float MinSpacing = 2f;

    // The connection reach and how long back along the shooter's previous round it may look.
    const float Reach = 8f, Within = 1.5f;
    /// <summary>
    /// Unused here.
    /// </summary>
    const float Spread = 0.5f;
    // A round's slick fades out over its last FadeOut seconds of life.
    const float FadeOut = 4f;

    // The slick's nominal width, scaled per slick by its seed so the slicks in a run don't all come out identical.
    const float EffectWidth = 4f;
    // How many ribbon textures are baked.
    const int Variants = 3;

    // Baked once per process rather than per slick: the ribbon variants, the puddle, and the ORM and normal maps
    // every mark shares.
    static Texture2D[] _ribbonS;
    static Texture2D _puddleS;
    static Texture2D _ormS, _normalS;
    // The instance's own references to the baked textures.
    Texture2D[] _ribbon;
    Texture2D _puddle;
    Texture2D _orm, _normal;

    /// <summary>The ground height under a point, passed on to every mark; required (init-only).</summary>
    public required Func<Vector3, float> GroundAt { get; init; }

    // The shooter's previous round this frame, for the auto-connect.
    readonly Dictionary<Vehicle, Round> _last = new();
    readonly Stack<GroundMark> _free = new();
    readonly Dictionary<Round, Link> _links = new();
    readonly List<Round> _dead = new();
    int _made;
    int _gen;

    // One round's slick: where it lies, where its streak starts, its mark, and the frame it was last seen.
    sealed class Link
    {
        public Godot.Vector3 Pos;
        public Godot.Vector3 From;
        public bool Joined, Skip;
        public int Variant, Born, Gen;
        public GroundMark Decal;
        public bool Settled;
        public float Width;
    }

    // Bakes the shared textures if no one has yet, and takes this instance's references to them.
    public override void _Ready()
    {
        Prebake();
        (_ribbon, _puddle, _orm, _normal) = (_ribbonS, _puddleS, _ormS, _normalS);
    }

    // Bakes the ribbon variants, the puddle and the shared ORM and normal maps, once.
    public static void Prebake()
    {
        // Only the first caller bakes; a partially baked set is rebaked whole.
        if (_ribbonS != null && _puddleS != null && _ormS != null && _normalS != null) return;
        // A fixed seed, so every process bakes the same textures.
        var rng = new Random(7601);
        var ribbons = new Texture2D[Variants];
        for (int i = 0; i < Variants; i++) ribbons[i] = Bake(false, rng.Next(), out _, out _);
        _puddleS = Bake(true, rng.Next(), out _, out _);
        // Only this call's ORM and normal maps are kept, shared by every mark. Its albedo is
        // thrown away.
        Bake(false, seed: 1, out _ormS, out _normalS);
        // Assigned last, so the early-out check only passes once all four are set.
        _ribbonS = ribbons;
    }

    // Deterministic value noise: hash the lattice, smooth-interpolate between.
    static float Hash(int x, int y, int s)
    {
        int h = x * 374761393 + y * 668265263 + s * 144665;
        // Integer multiplications wrap without a checked context; the shifts are done unsigned so
        // no sign bits are smeared in.
        int b = (int)((uint)(h ^ (int)((uint)h >> 13)) * 1274126177);
        // The low 16 bits map to 0..1 inclusive.
        return (uint)((b ^ (int)((uint)b >> 16)) & 0xFFFF) / 65535f;
    }

    static float Noise(float x, float y, int s)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        // Smoothstep weighting, so the gradient is zero at lattice points and cells join without
        // creases.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        float a = Hash(x0, y0, s), b = Hash(x0 + 1, y0, s), c = Hash(x0, y0 + 1, s), d = Hash(x0 + 1, y0 + 1, s);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    /// <summary>
    /// Weights sum to 1, so the result stays within 0..1.
    /// </summary>
    static float Fbm(float x, float y, int s) =>
        Noise(x, y, s) * .55f + Noise(x * 2.1f, y * 2.1f, s + 1) * .3f + Noise(x * 4.3f, y * 4.3f, s + 2) * .15f;

    // A slick texture, with its ORM and normal maps. U runs across the travel direction, V along it. Alpha is the
    // mask every consumer reads. The normal map comes from a separate fBm field, tilted at a slope of 1.4.
    // Two sizes and two shapes:
    //
    // RIBBON - a band along V with ragged rims, thinning out towards both ends.
    //
    // PUDDLE - filled oval with ragged rim.
    static Texture2D Bake(bool puddle, int seed, out Texture2D orm, out Texture2D normal)
    {
        const int W = 128;
        int H = puddle ? 128 : 256;
        var img = Image.CreateEmpty(W, H, true, Image.Format.Rgba8);
        var nrm = Image.CreateEmpty(W, H, true, Image.Format.Rgba8);
        var orm8 = Image.CreateEmpty(W, H, true, Image.Format.Rgba8);
        int s = seed & 0xFFFF; float[] edge = new float[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // u spans -1..1 across the texture from centre, v spans 0..1 along it, sampled at
                // pixel centres.
                float u = (x + .5f) / W * 2 - 1, v = (y + .5f) / H;
                float d; float patch = 1;
                if (puddle)
                {
                    float w = v * 2 - 1, th = MathF.Atan2(w, u);
                    // The radius wobbles with angle, about 0.58 to 1.02, giving the ragged rim.
                    // Sampling cos and sin keeps it seamless round the full turn.
                    d = MathF.Sqrt(u * u + w * w) / (.8f + .14f * (Fbm(MathF.Cos(th) * 1.6f + 3, MathF.Sin(th) * 1.6f + 3, s) - .5f) * 3.2f);
                    d += (Fbm(u * 5 + 9, w * 5 + 9, s + 5) - .5f) * .22f;
                }
                else
                {
                    // A ribbon: a band along V with ragged rims, fading out towards both ends.
                    float tip = .74f + .2f * (Fbm(v * 3, .5f, s) - .5f) * 2f;
                    d = MathF.Abs(u) / tip + (Fbm(u * 2 + 4, v * 5, s + 3) - .5f) * .62f;
                    float ev = MathF.Min(v, 1 - v);
                    // Fades to nothing within about 0.17 of either end of the ribbon.
                    patch = Mathf.SmoothStep(0f, .17f, ev + (Fbm(u * 3, v * 9, s + 8) - .5f) * .10f);
                }
                // Alpha is full inside d 0.74 and gone past 1. The final 0.98 keeps even the core
                // slightly see-through.
                float a = Mathf.SmoothStep(1f, .74f, d) * patch;
                float core = Mathf.SmoothStep(.25f, .65f, d) * (1 - Mathf.SmoothStep(.85f, 1f, d));
                // Near-black oil with a faint iridescent tint in its core.
                var full = Color.FromHsv(((d * 1.6f) + Fbm(u * 2 + 20, v * 4, s + 11) * 1.2f) % 1f, .50f, .50f, 1f);
                var marsh = new Godot.Color(0.016f, 0.012f, 0.009f, 1.0f);
                var baked = marsh.Lerp(full, 0.20f * core);
                img.SetPixel(x, y, new Color(baked.R, baked.G, baked.B, a * .98f));
                edge[y * W + x] = Fbm(u * 6 + 40, v * (puddle ? 6 : 12) + 40, s + 21);
                // Full occlusion, low roughness where the oil lies and a little higher outside it, some metallic.
                orm8.SetPixel(x, y, new Color(1, 0.05f + 0.1f * (1 - a), 0.35f, 1));
            }
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Central differences wrap at the edges, so edge pixels read the opposite side.
                float dx = edge[y * W + (x + 1) % W] - edge[y * W + (x + W - 1) % W];
                float dy = edge[(y + 1) % H * W + x] - edge[(y + H - 1) % H * W + x];
                // The 1.4 sets how steep the bumps look.
                var n = new Vector3(-dx * 1.4f, -dy * 1.4f, 1).Normalized();
                nrm.SetPixel(x, y, new Color(n.X * .5f + .5f, n.Y * .5f + .5f, n.Z * .5f + .5f));
            }
        img.GenerateMipmaps(); nrm.GenerateMipmaps(); orm8.GenerateMipmaps();
        orm = ImageTexture.CreateFromImage(orm8);
        normal = ImageTexture.CreateFromImage(nrm);
        return ImageTexture.CreateFromImage(img);
    }

    // A mark from the pool. Below the cap it makes a new one; at the cap it takes the oldest slick's mark.
    GroundMark Take()
    {
        if (_free.Count > 0) return _free.Pop();
        // A free mark is always reused before the cap is checked, so _made counts marks ever
        // created, not marks in use.
        if (_made >= MaxDecals)
        {
            Link oldest = null;
            foreach (var l in _links.Values)
                if (l.Decal != null && (oldest == null || l.Born < oldest.Born)) oldest = l;
            var d = oldest?.Decal;
            if (d == null) return null;
            // Take the mark without pooling its Link: the Link stays so the round is skipped,
            // rather than handed a new mark on its next frame.
            oldest.Decal = null; oldest.Skip = true; // its round still lives, so it mustn't be re-landed elsewhere
            d.Visible = false; d.Modulate = Colors.White;
            return d;
        }
        _made++;
        // Each mark is created once and stays a child; pooling only hides it and resets its
        // colour.
        var m = new GroundMark { GroundAt = GroundAt, NormalFade = 0.2f, FadeBegin = 90f, FadeLength = 30f };
        AddChild(m);
        m.TextureOrm = _orm;
        // A draped mark gets no normal map.
        if (!m.Draped) m.TextureNormal = _normal;
        return m;
    }

    /// <summary>Called once a frame with the live rounds. Each oil round leaves its own slick. A round that lands
    /// within reach of the same shooter's previous round, and close to it in time, joins it as a streak. Slicks
    /// fade out over their round's last seconds. A slick whose round has gone goes back to the pool. Nothing is
    /// laid unless <paramref name="modern"/> is set.</summary>
    public void Frame(IReadOnlyList<Round> rounds, bool modern, Func<System.Numerics.Vector3, Godot.Vector3> toGodot)
    {
        // _last is rebuilt each frame from the rounds' order, so "previous" means the shooter's
        // preceding round in this list.
        _last.Clear();
        // Every Link still seen this frame gets this Gen; anything left with an older one is
        // reaped below.
        _gen++;
        if (modern)
            for (int i = 0; i < rounds.Count; i++)
            {
                var r = rounds[i];
                if (r.Kind != (uint)PylonKind.Oil) continue;
                _last.TryGetValue(r.Shooter, out var prev);

                // A round marked Skip, whether a duplicate or robbed of its mark by the cap, is
                // only kept alive by Gen and never lays or re-takes a mark.
                if (_links.TryGetValue(r, out var kept) && kept.Skip) { kept.Gen = _gen; continue; }
                if (!_links.TryGetValue(r, out var l))
                {
                    // A round this close to the shooter's previous one, and near it in time, is a duplicate: it
                    // lays nothing.
                    if (prev != null && (r.Pos - prev.Pos).Length() < MinSpacing && prev.Age - r.Age <= Within)
                    { _links[r] = new Link { Skip = true, Gen = _gen }; continue; }
                    _links[r] = l = new Link { Pos = toGodot(r.Pos), Born = _gen };
                    // A per-slick seed from where the round lies.
                    l.Variant = (int)(uint)(r.Pos.X * 7 + r.Pos.Z * 13) & 0x7FFFFFFF;
                    // Hash is in 0 to 1, so widths run 3.2 to 4.
                    l.Width = EffectWidth * (.8f + .2f * Hash(l.Variant, 5, 3));
                    if (prev != null && (r.Pos - prev.Pos).Length() <= Reach && prev.Age - r.Age <= Within)
                    {
                        var from = toGodot(prev.Pos);
                        if ((from - l.Pos).Length() > .05f) { l.Joined = true; l.From = from; }
                    }
                }
                // Set only for rounds that keep a slick, so a skipped duplicate never becomes the
                // next round's anchor.
                _last[r.Shooter] = r;
                l.Gen = _gen;
                bool dying = r.Life < FadeOut;
                // A settled slick needs no re-placing; only its fade changes once its round is
                // dying.
                if (l.Settled && !dying) continue;
                l.Decal ??= Take();
                // Null only when at the cap with every Link's mark already taken. The round is
                // retried next frame.
                if (l.Decal == null) continue;
                var m = l.Decal;
                // Growth over the first half second: at Age 0.25, e is 0.9, so a 4-wide slick is
                // placed 3.6 wide.
                float e = Mathf.Lerp(.8f, 1f, Mathf.Clamp(r.Age / .5f, 0f, 1f));
                float width = l.Width * e;
                if (!l.Settled)
                {
                    int v = l.Variant;
                    if (l.Joined)
                    {
                        // Y is zeroed so the streak lies flat; len is never zero because Joined
                        // requires more than 0.05 between the points.
                        var d = l.Pos - l.From; d.Y = 0; float len = d.Length(); var dir = d / len;
                        m.TextureAlbedo = _ribbon[v % Variants];
                        m.Place(new Basis(dir.Cross(Vector3.Up), Vector3.Up, dir),
                            (l.From + l.Pos) / 2f, width, (len + 4f) * (.9f + .1f * e));   // past the tails
                    }
                    else
                    {
                        m.TextureAlbedo = _puddle;
                        m.Place(Basis.FromEuler(new Vector3(0, Hash(v, 9, 4) * MathF.PI * 2, 0)), l.Pos, width, width);
                    }
                    m.Visible = true;
                    // Placement repeats for the first half second while the width grows from 0.8
                    // to 1 times its base, then freezes.
                    l.Settled = r.Age >= .5f;
                }
                // Over the round's last FadeOut seconds its slick fades out.
                if (dying) m.Modulate = new Color(1, 1, 1, Mathf.Clamp(r.Life / FadeOut, 0, 1));
            }

        // A vanished round's slick goes back to the pool. Its colour is reset first, so that the pool's next Take
        // does not inherit a fade.
        foreach (var kv in _links)
            if (kv.Value.Gen != _gen) _dead.Add(kv.Key);
        foreach (var r in _dead)
        {
            var m = _links[r].Decal;
            if (m != null) { m.Visible = false; m.Modulate = Colors.White; _free.Push(m); }
            _links.Remove(r);
        }
        _dead.Clear();
    }
}
