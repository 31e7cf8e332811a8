using Godot;
using I76.Editor;

namespace I76.Game.Editor;

/// <summary>
/// Surface types as a colour veil (the stock editor's "Surface Layer"):
/// disposable, subordinate to the edit. A window of the mission's own
/// spatial index, sampled on the same chunk grid and at the same resolution
/// as the exporter's terrain painter raster, laid in world around the camera
/// so far terrain is still textured.
/// </summary>
public sealed class SurfaceOverlay
{
    /// <summary>
    /// Side of the square sample window; 768 samples at five world units each span 3840 units
    /// around the camera.
    /// </summary>
    public const int Size = 768;
    private const float Alpha = 0.62f;

    private readonly IMapDocument _doc;
    private ImageTexture _texture;
    private SampleRect? _dirty;
    private bool _shown;
    private readonly byte[] _pixels = new byte[Size * Size * 4];
    private int _x0 = int.MinValue, _z0 = int.MinValue;

    public SurfaceOverlay(IMapDocument doc) { _doc = doc; }

    /// <summary>Mark repainted types. Unseen while off: reuploaded on the
    /// view.</summary>
    public void Touch(SampleRect r) => _dirty = _dirty is SampleRect d ? d.Union(r) : r;

    /// <summary>`sampleX/Z` are the camera's scroll-plane position in sample
    /// coordinates (fractional).</summary>
    public void Update(bool on, double sampleX, double sampleZ)
    {
        if (!on)
        {
            if (_shown) RenderingServer.GlobalShaderParameterSet("i76_surface_on", Vector4.Zero);
            _shown = false;
            return;
        }
        int cx = (int)sampleX, cz = (int)sampleZ;
        // Recentre only after the camera drifts more than Size/6 (128 samples) from the window
        // centre, so small moves reuse the uploaded texture.
        bool moved = _x0 == int.MinValue || System.Math.Abs(cx - (_x0 + Size / 2)) > Size / 6
            || System.Math.Abs(cz - (_z0 + Size / 2)) > Size / 6;
        if (moved || !_shown)
        {
            // The window starts half a Size before the camera sample, e.g. camera at 1000 gives
            // _x0 = 616 and a last column of 1383.
            _x0 = cx - Size / 2; _z0 = cz - Size / 2;
            Fill(_x0, _z0, _x0 + Size - 1, _z0 + Size - 1);
            // A full refill already covers every pending dirty rect, so it is dropped rather than
            // repainted twice.
            _dirty = null;
            Upload(rect: true);
        }
        else if (_dirty is SampleRect dd)
        {
            _dirty = null;
            // Dirty rects are clipped to the window; parts outside it are refilled when the window
            // later moves over them.
            Fill(System.Math.Max(dd.X0, _x0), System.Math.Max(dd.Z0, _z0),
                 System.Math.Min(dd.X1, _x0 + Size - 1), System.Math.Min(dd.Z1, _z0 + Size - 1));
            Upload(rect: false);
        }
        _shown = true;
        RenderingServer.GlobalShaderParameterSet("i76_surface_on", new Vector4(1, 0, 0, 0));
    }

    private void Fill(int x0, int z0, int x1, int z1)
    {
        for (int sz = z0; sz <= z1; sz++)
        for (int sx = x0; sx <= x1; sx++)
        {
            // RGBA byte offset relative to the window origin, four bytes per sample.
            int o = ((sz - _z0) * Size + (sx - _x0)) * 4;
            // Samples outside the map get zero alpha so the veil shows nothing there.
            if (!_doc.Locate(sx, sz, out int chunk, out int inChunk))
            { _pixels[o + 3] = 0; continue; }
            int t = SurfaceTypes.Of(_doc.GetSample(chunk, inChunk));
            var i = SurfaceTypes.All[t];
            _pixels[o] = i.R; _pixels[o + 1] = i.G; _pixels[o + 2] = i.B;
            _pixels[o + 3] = (byte)(Alpha * 255);
        }
    }

    private void Upload(bool rect)
    {
        var img = Image.CreateFromData(Size, Size, false, Image.Format.Rgba8, _pixels);
        if (_texture == null)
        {
            _texture = ImageTexture.CreateFromImage(img);
            RenderingServer.GlobalShaderParameterSet("i76_surface", _texture);
        }
        else _texture.Update(img);
        // The world placement changes only when the window moves; a partial repaint keeps the same
        // rect.
        if (rect)
        {
            // Sample → world: five world units per sample, grid offset in
            // samples (x − ½).
            const float S = 5f;
            // Half a sample is subtracted so sample centres land on grid points; the last two
            // terms are reciprocals that map world to 0..1 texture coordinates.
            RenderingServer.GlobalShaderParameterSet("i76_surface_rect",
                new Vector4((_x0 - 0.5f) * S, (_z0 - 0.5f) * S, 1f / (Size * S), 1f / (Size * S)));
        }
    }
}
