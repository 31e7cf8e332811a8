using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Bwd2;
using I76.Formats.Geo;
using I76.Formats.Imaging;
using I76.Game.Assets;
using I76.Game.World;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

// A cached billboarded quad per mesh node — shared by racing bursts (BWD2 records) and
// bwvehic spray nodes; the look is the node's own geometry plus its first textured face.
public sealed class EffectSprites
{
    public sealed record Look(float Size, Texture2D[] Frames, bool FlipV = false, float Lift = 0f)
    {
        public Sprite3D Sprite(Godot.Vector3 at)
        {
            var tex = Frames[0];
            // World size spread over the texture width, so the sprite spans Size units; width
            // below 1 is treated as 1.
            var pixel = Size / MathF.Max(1f, tex.GetWidth());
            var s = new Sprite3D
            {
                Texture = tex, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Shaded = false,
                DoubleSided = true, AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
                PixelSize = pixel, FlipV = FlipV,
                Offset = new Godot.Vector2(0f, Lift / pixel),   // addressed in world units, not pixel-space
                Position = at, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            return s;
        }
    }
    private MissionBuilder _builder;
    private readonly Dictionary<string, Look?> _cache;

    public EffectSprites(MissionBuilder builder) { _builder = builder; _cache = new(StringComparer.OrdinalIgnoreCase); }

    public Look? Get(EffectDef e) => Get(e.File, e.Geometry.Select(n => n.Name), (int)e.Frames);

    public Look? Get(string key, IEnumerable<string> nodes, int frames)
    {
        // Misses are cached as null too, so a key that finds no look is not rebuilt.
        if (_cache.TryGetValue(key, out var hit)) return hit;
        Look? look = null;
        foreach (var nodeName in nodes)
        {
            if (_builder.Assembler?.Geo(nodeName) is not { Vertices.Length: > 0 } mesh) continue;
            // Size is the largest bounding-box side, so a flat quad takes its larger edge.
            var extent = mesh.Vertices.Aggregate(Vector3.Max) - mesh.Vertices.Aggregate(Vector3.Min);
            var size = MathF.Max(extent.X, MathF.Max(extent.Y, extent.Z));
            var tex = mesh.Faces.Select(f => f.Texture).FirstOrDefault(t => t.Length > 0);
            if (tex is null) continue;
            // A .tmt material carries a whole frame stack; anything else (or an unreadable .tmt)
            // is used by its bare stem.
            string[] names = tex.EndsWith(".tmt", StringComparison.OrdinalIgnoreCase)
                             && _builder.Vfs.TryRead(tex) is { } tmtBytes
                ? new TmtMaterial(tmtBytes).Names
                : [Path.GetFileNameWithoutExtension(tex)];
            // Frame counts: a positive count takes that many frames; zero or less takes the
            // material's whole stack.
            var textures = new List<Godot.Texture2D>();
            // Unresolved frame names are skipped, so the look may hold fewer frames than asked.
            foreach (var name in names.Take(frames > 0 ? frames : names.Length))
            {
                if (_builder.Resolver?.FindByStem(name) is not { } canon) continue;
                if (_builder.Textures?.Get(canon) is not { } entry) continue;
                textures.Add(entry.Texture);
            }
            var (flat, lift) = EffectQuad.Of(mesh);
            // A node only wins if at least one frame resolved; otherwise the next node is tried.
            if (textures.Count > 0)
            {
                look = new Look(size, [.. textures], flat, lift);
                break;
            }
        }
        return _cache[key] = look;
    }
}
