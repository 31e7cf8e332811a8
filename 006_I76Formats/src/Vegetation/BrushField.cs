using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>
/// A rolling grid of the ground's flattened vegetation layers around the camera. Each texel holds a lay amount
/// with a direction, a shake and a scorch value.
/// </summary>
public sealed class BrushField
{
    public const int Size = 128;
    public const float Cell = 1.5f;
    public const float Recover = 15f;
    public const float ShakeHalf = .3f;
    private const int Step = 16;

    private readonly float[] _lay = new float[Size * Size], _dx = new float[Size * Size], _dz = new float[Size * Size],
        _shake = new float[Size * Size], _scorch = new float[Size * Size], _scratch = new float[Size * Size];
    private readonly byte[] _ang = new byte[Size * Size];
    private int _di0, _dj0, _di1 = Size - 1, _dj1 = Size - 1;
    private bool _placed;

    public int X0 { get; private set; }
    public int Z0 { get; private set; }
    public bool Dirty { get; private set; }

    /// <summary>Bounds of the texels that still carry a layer, a shake or a scorch.</summary>
    private int _bi0 = Size, _bj0 = Size, _bi1 = -1, _bj1 = -1;
    public int Active { get; private set; }
    public float MinX => X0 * Cell;
    public float MinZ => Z0 * Cell;

    /// <summary>Slide the window so it stays centred on the camera, but only in whole steps of
    /// <see cref="Step"/> cells. The stored layers are carried over to their new grid positions.</summary>
    public void Follow(float x, float z)
    {
        // Cell index of the camera minus half the grid, so the camera sits at texel (64, 64).
        // Example: x = 30 gives floor(20) - 64 = -44.
        int nx0 = (int)MathF.Floor(x / Cell) - Size / 2, nz0 = (int)MathF.Floor(z / Cell) - Size / 2;
        // The first call only places the window and marks the whole texture dirty, because nothing
        // is stored yet to carry.
        if (!_placed) { X0 = nx0; Z0 = nz0; _placed = true; Touch(0, 0, Size - 1, Size - 1); return; }
        // Moves of under 16 cells on both axes keep the window still, so layers are not re-copied
        // every frame.
        if (Math.Abs(nx0 - X0) < Step && Math.Abs(nz0 - Z0) < Step) return;

        // Carry the layer through.
        int shx = nx0 - X0, shj = nz0 - Z0;         // old grid co-ords = new + this
        // The copy is skipped when nothing is active, since all layers would be zero anyway.
        // Texels that come in from outside the old window are left cleared.
        if (Active > 0) foreach (var f in new[] { _lay, _dx, _dz, _shake, _scorch })
        {
            Array.Copy(f, _scratch, f.Length); Array.Clear(f);
            for (int j = 0; j < Size; j++)
            {
                // The uint cast rejects negative and too-large old indices in one test.
                int nj = j + shj; if ((uint)nj >= Size) continue;
                for (int i = 0; i < Size; i++)
                {
                    int ni = i + shx; if ((uint)ni >= Size) continue;
                    f[j * Size + i] = _scratch[nj * Size + ni];
                }
            }
        }
        X0 = nx0; Z0 = nz0;
        // Angles are rebuilt from the shifted direction vectors because _ang is not carried with
        // the other arrays.
        if (Active > 0) for (int k = 0; k < _ang.Length; k++) _ang[k] = Angle(_dx[k], _dz[k]);
        // The bounds widen to the whole grid because the shift moves live texels to places the old
        // bounds do not cover. The next Decay narrows them again.
        _bi0 = 0; _bj0 = 0; _bi1 = Size - 1; _bj1 = Size - 1;
        Touch(0, 0, Size - 1, Size - 1);
    }

    /// <summary>
    /// k is computed even when the point lies outside, so callers must check the return value
    /// before using it.
    /// </summary>
    private bool Index(float x, float z, out int k)
    {
        int i = (int)MathF.Floor(x / Cell) - X0, j = (int)MathF.Floor(z / Cell) - Z0;
        k = j * Size + i;
        return (uint)i < Size && (uint)j < Size;
    }
    public float Lay(float x, float z) => Index(x, z, out var k) ? _lay[k] : 0;
    public float Shake(float x, float z) => Index(x, z, out var k) ? _shake[k] : 0;
    public float Scorch(float x, float z) => Index(x, z, out var k) ? _scorch[k] : 0;
    public Vector2 Direction(float x, float z) => Index(x, z, out var k) ? new(_dx[k], _dz[k]) : Vector2.Zero;

    /// <summary>Stamp one blob. With <paramref name="way"/> the direction follows that travel, turned by up to
    /// <paramref name="sweep"/> toward the side the texel lies on; without it the direction points away from the
    /// blob's centre.</summary>
    public void Stamp(float x, float z, float radius, float lay, float shake, float scorch = 0,
        Vector2? way = null, float sweep = 0)
    {
        int i0 = (int)MathF.Floor((x - radius) / Cell) - X0, i1 = (int)MathF.Floor((x + radius) / Cell) - X0;
        int j0 = (int)MathF.Floor((z - radius) / Cell) - Z0, j1 = (int)MathF.Floor((z + radius) / Cell) - Z0;
        for (int j = Math.Max(j0, 0); j <= Math.Min(j1, Size - 1); j++)
            for (int i = Math.Max(i0, 0); i <= Math.Min(i1, Size - 1); i++)
            {
                var off = new Vector2((X0 + i + .5f) * Cell - x, (Z0 + j + .5f) * Cell - z);
                float d = off.Length(); if (d > radius + .75f) continue;
                // Full weight out to 0.75 plus 0.375 of the radius, then a linear fall to zero at
                // radius + 0.75. Example: with radius 2 and d = 2, w = (1 - 0.625) * 1.6 = 0.6.
                float w = Math.Clamp((1 - MathF.Max(0, d - .75f) / radius) * 1.6f, 0, 1);
                int k = j * Size + i;
                // With a travel direction, p is the part of the offset across that direction. The
                // texel is bent toward its own side by up to sweep, reaching the full amount at
                // half the radius out.
                var dir = way is { } wy
                    ? off - Vector2.Dot(off, wy) * wy is var p && p.Length() is var l and > .001f
                        ? wy + p / l * sweep * MathF.Min(l / radius * 2, 1)
                        : wy
                    : d > .001f ? off / d : Vector2.Zero;

                float dl = dir.Length();
                float a = lay * w;
                if (a > 0 && dl > .001f)
                {
                    // Direction is overwritten only when the new lay is at least 80% of the
                    // existing one, so a weak pass does not turn grass that is already flattened
                    // harder.
                    if (a >= _lay[k] * .8f) { _dx[k] = dir.X / dl; _dz[k] = dir.Y / dl; _ang[k] = Angle(_dx[k], _dz[k]); }
                    _lay[k] = MathF.Max(_lay[k], a);
                }
                else if (shake > 0 && _lay[k] <= 0 && dl > .001f)
                { _dx[k] = dir.X / dl; _dz[k] = dir.Y / dl; _ang[k] = Angle(_dx[k], _dz[k]); }
                if (shake > 0) _shake[k] = MathF.Max(_shake[k], shake * w);
                if (scorch > 0) _scorch[k] = MathF.Max(_scorch[k], scorch * w);
            }
        // Same clamped range as the loop. It is empty when the blob lies entirely outside the
        // window, and then neither the bounds nor the dirty rectangle change.
        int sx0 = Math.Max(i0, 0), sj0 = Math.Max(j0, 0), sx1 = Math.Min(i1, Size - 1), sj1 = Math.Min(j1, Size - 1);
        if (sx1 >= sx0 && sj1 >= sj0)
        {
            _bi0 = Math.Min(_bi0, sx0); _bj0 = Math.Min(_bj0, sj0); _bi1 = Math.Max(_bi1, sx1); _bj1 = Math.Max(_bj1, sj1);
            Touch(sx0, sj0, sx1, sj1);
            // This only marks the field as live. Decay works out the true count.
            Active = Math.Max(Active, 1);
        }
    }
    private void Touch(int i0, int j0, int i1, int j1)
    {
        (_di0, _dj0, _di1, _dj1) = Dirty
            ? (Math.Min(_di0, i0), Math.Min(_dj0, j0), Math.Max(_di1, i1), Math.Max(_dj1, j1))
            : (i0, j0, i1, j1);
        Dirty = true;
    }
    private static byte Angle(float dx, float dz)
    { float a = MathF.Atan2(dz, dx) / (MathF.PI * 2); if (a < 0) a += 1; return (byte)((int)(a * 256 + .5f) & 255); }

    /// <summary>The lay recovers linearly over <see cref="Recover"/> seconds and the shake halves every
    /// <see cref="ShakeHalf"/> seconds. Only the texels inside the tracked bounds are visited.</summary>
    public void Decay(float dt)
    {
        if (Active == 0 || _bi1 < _bi0) { Active = 0; return; }
        // f is the lay lost per call, with full lay recovering in 15 s. g is the shake factor:
        // after 0.3 s it is 0.5.
        float f = dt / Recover, g = MathF.Pow(.5f, dt / ShakeHalf); int active = 0; bool dirty = false;
        int bi0 = Size, bj0 = Size, bi1 = -1, bj1 = -1;
        for (int j = _bj0; j <= _bj1; j++)
            for (int i = _bi0; i <= _bi1; i++)
            {
                int k = j * Size + i;
                bool live = false;
                if (_lay[k] > 0) { _lay[k] = MathF.Max(0, _lay[k] - f); dirty = true; live = true; }
                // Shake below 0.01 drops straight to zero so the decay ends instead of getting
                // smaller forever.
                if (_shake[k] > 0) { _shake[k] = _shake[k] < .01f ? 0 : _shake[k] * g; dirty = true; live = true; }
                // Scorch never fades here, but it keeps the texel within the tracked bounds.
                if (_scorch[k] > 0) live = true;
                if (!live) continue;
                active++; bi0 = Math.Min(bi0, i); bj0 = Math.Min(bj0, j); bi1 = Math.Max(bi1, i); bj1 = Math.Max(bj1, j);
            }
        // Marks the old bounds as dirty, so texels that just reached zero are still written out.
        if (dirty) Touch(_bi0, _bj0, _bi1, _bj1);
        _bi0 = bi0; _bj0 = bj0; _bi1 = bi1; _bj1 = bj1;
        Active = active;
    }

    /// <summary>Pack four bytes per texel: lay, angle, scorch, shake.</summary>
    public void Encode(byte[] into)
    {
        if (Dirty)
            for (int j = _dj0; j <= _dj1; j++)
                for (int i = _di0; i <= _di1; i++)
                {
                    int k = j * Size + i;
                    // Each channel is clamped to 0–1, scaled to 255 and rounded. into must hold at
                    // least 4 × 128 × 128 bytes.
                    into[k * 4] = (byte)(Math.Clamp(_lay[k], 0, 1) * 255 + .5f);
                    into[k * 4 + 1] = _ang[k];
                    into[k * 4 + 2] = (byte)(Math.Clamp(_scorch[k], 0, 1) * 255 + .5f);
                    into[k * 4 + 3] = (byte)(Math.Clamp(_shake[k], 0, 1) * 255 + .5f);
                }
        Dirty = false;
    }

    public void Clear()
    {
        foreach (var f in new[] { _lay, _dx, _dz, _shake, _scorch }) Array.Clear(f);
        Array.Clear(_ang);
        Active = 0; _bi0 = Size; _bj0 = Size; _bi1 = -1; _bj1 = -1;
        // Marks the whole grid dirty so the next Encode writes zeros everywhere.
        Touch(0, 0, Size - 1, Size - 1);
    }
}
