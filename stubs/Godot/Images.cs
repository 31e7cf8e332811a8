// Stand-in for the Godot 4 engine (not the engine's code): Image holds real pixels (8-bit and float
// formats; block-compressed data is kept as given), reads and writes PNG with its own small codec,
// and ImageTexture hands the image on. Formats keep the engine's enum values.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Godot;

public partial class Image : Resource
{
    public enum Format : long
    {
        L8, La8, R8, Rg8, Rgb8, Rgba8, Rgba4444, Rgb565, Rf, Rgf, Rgbf, Rgbaf, Rh, Rgh, Rgbh, Rgbah, Rgbe9995,
        Dxt1, Dxt3, Dxt5, RgtcR, RgtcRg, BptcRgba, BptcRgbf, BptcRgbfu, Etc, Etc2R11, Etc2R11S, Etc2Rg11, Etc2Rg11S,
        Etc2Rgb8, Etc2Rgba8, Etc2Rgb8A1, Etc2RaAsRg, Dxt5RaAsRg, Astc4X4, Astc4X4Hdr, Astc8X8, Astc8X8Hdr, Max,
    }
    public enum Interpolation : long { Nearest, Bilinear, Cubic, Trilinear, Lanczos }
    public enum CompressMode : long { S3Tc, Etc, Etc2, Bptc, Astc, Max }
    public enum CompressSource : long { Generic, Srgb, Normal }

    int _w, _h;
    Format _fmt = Format.L8;
    byte[] _data = Array.Empty<byte>();
    bool _mips;

    static int Channels(Format f) => f switch
    {
        Format.L8 or Format.R8 or Format.Rf or Format.Rh => 1,
        Format.La8 or Format.Rg8 or Format.Rgf or Format.Rgh => 2,
        Format.Rgb8 or Format.Rgbf or Format.Rgbh => 3,
        _ => 4,
    };
    static int ChannelBytes(Format f) => f is Format.Rf or Format.Rgf or Format.Rgbf or Format.Rgbaf ? 4 : f is Format.Rh or Format.Rgh or Format.Rgbh or Format.Rgbah ? 2 : 1;
    static bool Compressed(Format f) => f >= Format.Dxt1;
    static int Bpp(Format f) => f is Format.Rgba4444 or Format.Rgb565 ? 2 : f == Format.Rgbe9995 ? 4 : Channels(f) * ChannelBytes(f);
    static int LevelSize(int w, int h, Format f) => Compressed(f)
        ? ((w + 3) / 4) * ((h + 3) / 4) * (f is Format.Dxt1 or Format.RgtcR or Format.Etc or Format.Etc2R11 or Format.Etc2Rgb8 or Format.Etc2Rgb8A1 ? 8 : 16)
        : w * h * Bpp(f);
    /// <summary>Levels after the first, halving down to 1x1 (the engine's count).</summary>
    static int Levels(int w, int h) { int n = 0; while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; } return n; }
    static int DataSize(int w, int h, Format f, bool mips = false)
    {
        int n = LevelSize(w, h, f);
        if (mips) for (int l = 1; l <= Levels(w, h); l++) n += LevelSize(Math.Max(1, w >> l), Math.Max(1, h >> l), f);
        return n;
    }

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var img = new Image(); img.SetData(width, height, useMipmaps, format, new byte[DataSize(width, height, format, useMipmaps)]); return img;
    }
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var img = new Image(); img.SetData(width, height, useMipmaps, format, data); return img;
    }
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        _w = width; _h = height; _fmt = format; _mips = useMipmaps;
        int n = DataSize(width, height, format, useMipmaps);
        _data = new byte[n];
        Array.Copy(data, _data, Math.Min(n, data.Length));
    }
    public static Image LoadFromFile(string path) { var img = new Image(); return img.Load(path) == Error.Ok ? img : null; }
    public Error Load(string path)
    {
        var p = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(p)) return Error.FileNotFound;
        var bytes = File.ReadAllBytes(p);
        // Any extension other than .tga goes to the PNG decoder here, so a JPEG or WebP path fails
        // as a corrupt PNG. The engine picks its loader by the file's extension and decodes those
        // formats.
        return Path.GetExtension(p).Equals(".tga", StringComparison.OrdinalIgnoreCase) ? LoadTgaFromBuffer(bytes) : LoadPngFromBuffer(bytes);
    }

    public int GetWidth() => _w;
    public int GetHeight() => _h;
    public Vector2I GetSize() => new(_w, _h);
    public Format GetFormat() => _fmt;
    public byte[] GetData() => (byte[])_data.Clone();
    public bool IsEmpty() => _w == 0 || _h == 0;
    public bool HasMipmaps() => _mips;
    /// <summary>Builds the chain by averaging 2x2 blocks, each level from the one before.</summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        if (Compressed(_fmt)) return Error.Unavailable;
        var data = new byte[DataSize(_w, _h, _fmt, true)];
        Array.Copy(_data, data, LevelSize(_w, _h, _fmt));
        var prev = new Image(); prev.SetData(_w, _h, false, _fmt, _data);
        int off = LevelSize(_w, _h, _fmt);
        for (int l = 1; l <= Levels(_w, _h); l++)
        {
            int w = Math.Max(1, _w >> l), h = Math.Max(1, _h >> l);
            var next = CreateEmpty(w, h, false, _fmt);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Min(2 * x, prev._w - 1), x1 = Math.Min(2 * x + 1, prev._w - 1), y0 = Math.Min(2 * y, prev._h - 1), y1 = Math.Min(2 * y + 1, prev._h - 1);
                    var c = (prev.GetPixel(x0, y0) + prev.GetPixel(x1, y0) + prev.GetPixel(x0, y1) + prev.GetPixel(x1, y1)) / 4f;
                    if (renormalize) { var v = new Vector3(c.R * 2 - 1, c.G * 2 - 1, c.B * 2 - 1).Normalized(); c = new Color(v.X * 0.5f + 0.5f, v.Y * 0.5f + 0.5f, v.Z * 0.5f + 0.5f, c.A); }
                    next.SetPixel(x, y, c);
                }
            Array.Copy(next._data, 0, data, off, next._data.Length);
            off += next._data.Length; prev = next;
        }
        _data = data; _mips = true;
        return Error.Ok;
    }
    public void ClearMipmaps() { if (_mips) Array.Resize(ref _data, LevelSize(_w, _h, _fmt)); _mips = false; }
    public int GetMipmapCount() => _mips ? Levels(_w, _h) : 0;
    public long GetMipmapOffset(int mipmap)
    {
        long off = 0;
        for (int l = 0; l < mipmap; l++) off += LevelSize(Math.Max(1, _w >> l), Math.Max(1, _h >> l), _fmt);
        return off;
    }
    /// <summary>After the first level changes, a held chain is made again from it.</summary>
    void Remip() { if (_mips) GenerateMipmaps(); }
    public bool IsCompressed() => Compressed(_fmt);
    /// <summary>Block compression is not performed here: the pixels stay as they are.</summary>
    public Error Compress(CompressMode mode, CompressSource source = CompressSource.Generic, AstcFormat astcFormat = AstcFormat.Format4X4) => Error.Ok;
    public enum AstcFormat : long { Format4X4, Format8X8 }
    public Error Decompress()
    {
        if (!Compressed(_fmt)) return Error.Ok;
        // Only DXT1 and DXT5 blocks are decoded here. Every other compressed format, DXT3
        // included, returns Unavailable and keeps its data, while the engine also decodes DXT3.
        if (_fmt is not (Format.Dxt1 or Format.Dxt5)) return Error.Unavailable;
        var outp = new byte[DataSize(_w, _h, Format.Rgba8, _mips)];
        int bs = _fmt == Format.Dxt1 ? 8 : 16, src = 0, dst = 0;
        for (int l = 0; l <= GetMipmapCount(); l++)
        {
            int w = Math.Max(1, _w >> l), h = Math.Max(1, _h >> l), bw = (w + 3) / 4, bh = (h + 3) / 4;
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                    DecodeBlock(_data.AsSpan(src + (by * bw + bx) * bs, bs), _fmt == Format.Dxt5, outp, dst, w, h, bx * 4, by * 4);
            src += bw * bh * bs; dst += w * h * 4;
        }
        _fmt = Format.Rgba8; _data = outp; return Error.Ok;
    }
    static void DecodeBlock(ReadOnlySpan<byte> b, bool dxt5, byte[] outp, int at, int w, int h, int x0, int y0)
    {
        var alpha = new byte[16];
        int c = 0;
        if (dxt5)
        {
            int a0 = b[0], a1 = b[1]; ulong bits = 0; for (int i = 0; i < 6; i++) bits |= (ulong)b[2 + i] << (8 * i);
            for (int i = 0; i < 16; i++)
            {
                int k = (int)(bits >> (3 * i) & 7);
                alpha[i] = (byte)(k == 0 ? a0 : k == 1 ? a1 : a0 > a1 ? ((8 - k) * a0 + (k - 1) * a1) / 7 : k == 6 ? 0 : k == 7 ? 255 : ((6 - k) * a0 + (k - 1) * a1) / 5);
            }
            c = 8;
        }
        else Array.Fill(alpha, (byte)255);
        int c0 = b[c] | b[c + 1] << 8, c1 = b[c + 2] | b[c + 3] << 8;
        uint idx = BinaryPrimitives.ReadUInt32LittleEndian(b[(c + 4)..]);
        (int r, int g, int bl) U(int v) => ((v >> 11 & 31) * 255 / 31, (v >> 5 & 63) * 255 / 63, (v & 31) * 255 / 31);
        var p0 = U(c0); var p1 = U(c1);
        var pal = new (int r, int g, int b, int a)[4];
        pal[0] = (p0.r, p0.g, p0.bl, 255); pal[1] = (p1.r, p1.g, p1.bl, 255);
        if (c0 > c1 || dxt5) { pal[2] = ((2 * p0.r + p1.r) / 3, (2 * p0.g + p1.g) / 3, (2 * p0.bl + p1.bl) / 3, 255); pal[3] = ((p0.r + 2 * p1.r) / 3, (p0.g + 2 * p1.g) / 3, (p0.bl + 2 * p1.bl) / 3, 255); }
        else { pal[2] = ((p0.r + p1.r) / 2, (p0.g + p1.g) / 2, (p0.bl + p1.bl) / 2, 255); pal[3] = (0, 0, 0, 0); }
        for (int i = 0; i < 16; i++)
        {
            int x = x0 + i % 4, y = y0 + i / 4; if (x >= w || y >= h) continue;
            var p = pal[idx >> (2 * i) & 3]; int o = at + (y * w + x) * 4;
            outp[o] = (byte)p.r; outp[o + 1] = (byte)p.g; outp[o + 2] = (byte)p.b; outp[o + 3] = (byte)(dxt5 ? alpha[i] : p.a);
        }
    }

    public Color GetPixel(int x, int y)
    {
        if (Compressed(_fmt)) return default;
        int o = (y * _w + x) * Bpp(_fmt), n = Channels(_fmt);
        float Ch(int i) => ChannelBytes(_fmt) switch
        {
            4 => BitConverter.ToSingle(_data, o + i * 4),
            2 => (float)BitConverter.ToHalf(_data, o + i * 2),
            _ => _data[o + i] / 255f,
        };
        return _fmt switch
        {
            Format.L8 => new(Ch(0), Ch(0), Ch(0)),
            Format.La8 => new(Ch(0), Ch(0), Ch(0), Ch(1)),
            Format.Rgba4444 => new((_data[o + 1] >> 4) / 15f, (_data[o + 1] & 15) / 15f, (_data[o] >> 4) / 15f, (_data[o] & 15) / 15f),
            Format.Rgb565 => new((_data[o + 1] >> 3) / 31f, (((_data[o + 1] & 7) << 3) | (_data[o] >> 5)) / 63f, (_data[o] & 31) / 31f),
            _ => new(Ch(0), n > 1 ? Ch(1) : 0, n > 2 ? Ch(2) : 0, n > 3 ? Ch(3) : 1),
        };
    }
    public void SetPixel(int x, int y, Color color)
    {
        if (Compressed(_fmt) || x < 0 || y < 0 || x >= _w || y >= _h) return;
        int o = (y * _w + x) * Bpp(_fmt);
        float[] ch = _fmt is Format.L8 or Format.La8 ? new[] { color.Luminance, color.A } : new[] { color.R, color.G, color.B, color.A };
        if (_fmt == Format.Rgba4444 || _fmt == Format.Rgb565)
        {
            int v = _fmt == Format.Rgba4444
                ? B(color.R, 15) << 12 | B(color.G, 15) << 8 | B(color.B, 15) << 4 | B(color.A, 15)
                : B(color.R, 31) << 11 | B(color.G, 63) << 5 | B(color.B, 31);
            _data[o] = (byte)v; _data[o + 1] = (byte)(v >> 8); return;
        }
        for (int i = 0; i < Channels(_fmt); i++)
            switch (ChannelBytes(_fmt))
            {
                case 4: BitConverter.TryWriteBytes(_data.AsSpan(o + i * 4), ch[i]); break;
                case 2: BitConverter.TryWriteBytes(_data.AsSpan(o + i * 2), (Half)ch[i]); break;
                default: _data[o + i] = (byte)B(ch[i], 255); break;
            }
    }
    static int B(float v, int max) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * max);
    public void Fill(Color color) { for (int y = 0; y < _h; y++) for (int x = 0; x < _w; x++) SetPixel(x, y, color); Remip(); }
    public void FillRect(Rect2I rect, Color color)
    {
        var r = rect.Intersection(new Rect2I(0, 0, _w, _h));
        for (int y = r.Position.Y; y < r.End.Y; y++) for (int x = r.Position.X; x < r.End.X; x++) SetPixel(x, y, color);
    }
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        var r = srcRect.Intersection(new Rect2I(0, 0, src._w, src._h));
        bool raw = src._fmt == _fmt && !Compressed(_fmt);
        int bpp = Bpp(_fmt);
        for (int y = 0; y < r.Size.Y; y++)
        {
            int ty = dst.Y + y + (r.Position.Y - srcRect.Position.Y); if (ty < 0 || ty >= _h) continue;
            for (int x = 0; x < r.Size.X; x++)
            {
                int tx = dst.X + x + (r.Position.X - srcRect.Position.X); if (tx < 0 || tx >= _w) continue;
                if (raw) Buffer.BlockCopy(src._data, ((r.Position.Y + y) * src._w + r.Position.X + x) * bpp, _data, (ty * _w + tx) * bpp, bpp);
                else SetPixel(tx, ty, src.GetPixel(r.Position.X + x, r.Position.Y + y));
            }
        }
    }
    public void BlendRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        for (int y = 0; y < srcRect.Size.Y; y++)
            for (int x = 0; x < srcRect.Size.X; x++)
            {
                int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, tx = dst.X + x, ty = dst.Y + y;
                if (sx < 0 || sy < 0 || sx >= src._w || sy >= src._h || tx < 0 || ty < 0 || tx >= _w || ty >= _h) continue;
                Color s = src.GetPixel(sx, sy), d = GetPixel(tx, ty);
                float a = s.A + d.A * (1 - s.A);
                SetPixel(tx, ty, a <= 0 ? default : new Color((s.R * s.A + d.R * d.A * (1 - s.A)) / a, (s.G * s.A + d.G * d.A * (1 - s.A)) / a, (s.B * s.A + d.B * d.A * (1 - s.A)) / a, a));
            }
    }
    public void Convert(Format format)
    {
        if (format == _fmt) return;
        if (Compressed(_fmt)) Decompress();
        var old = new Image(); old.SetData(_w, _h, false, _fmt, _data);
        _fmt = format; _data = new byte[DataSize(_w, _h, format, _mips)];
        if (Compressed(format)) return;
        for (int y = 0; y < _h; y++) for (int x = 0; x < _w; x++) SetPixel(x, y, old.GetPixel(x, y));
        Remip();
    }
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (Compressed(_fmt)) return;
        var old = new Image(); old.SetData(_w, _h, false, _fmt, _data);
        int ow = _w, oh = _h;
        _w = width; _h = height; _data = new byte[DataSize(width, height, _fmt)];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Only Nearest is treated on its own here. Cubic, Trilinear and Lanczos all fall
                // through to the bilinear path below, unlike the engine, which has a separate
                // filter for each.
                if (interpolation == Interpolation.Nearest) { SetPixel(x, y, old.GetPixel(x * ow / width, y * oh / height)); continue; }
                float fx = Math.Clamp((x + 0.5f) * ow / width - 0.5f, 0, ow - 1), fy = Math.Clamp((y + 0.5f) * oh / height - 0.5f, 0, oh - 1);
                int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, ow - 1), y1 = Math.Min(y0 + 1, oh - 1);
                float tx = fx - x0, ty = fy - y0;
                var top = old.GetPixel(x0, y0).Lerp(old.GetPixel(x1, y0), tx);
                var bot = old.GetPixel(x0, y1).Lerp(old.GetPixel(x1, y1), tx);
                SetPixel(x, y, top.Lerp(bot, ty));
            }
        Remip();
    }
    public void Crop(int width, int height)
    {
        var old = new Image(); old.SetData(_w, _h, false, _fmt, _data);
        _w = width; _h = height; _data = new byte[DataSize(width, height, _fmt)];
        BlitRect(old, new Rect2I(0, 0, width, height), Vector2I.Zero);
        Remip();
    }
    public Image GetRegion(Rect2I region)
    {
        var img = CreateEmpty(region.Size.X, region.Size.Y, false, _fmt);
        img.BlitRect(this, region, Vector2I.Zero);
        return img;
    }
    public void FlipY() { var c = (Image)Duplicate(); for (int y = 0; y < _h; y++) for (int x = 0; x < _w; x++) SetPixel(x, y, c.GetPixel(x, _h - 1 - y)); }
    public override Resource Duplicate(bool subresources = false) { var i = new Image(); i.SetData(_w, _h, _mips, _fmt, _data); return i; }

    // PNG: 8-bit RGBA out; 1-16 bit grey, RGB, palette, grey+alpha and RGBA in (no interlace).
    public Error SavePng(string path)
    {
        try { File.WriteAllBytes(ProjectSettings.GlobalizePath(path), SavePngToBuffer()); return Error.Ok; }
        catch (Exception) { return Error.FileCantWrite; }
    }
    byte[] SavePngToBuffer()
    {
        var src = this;
        // Every format is turned into Rgba8 before writing, so grey or RGB images are saved as
        // 8-bit RGBA here. The engine's saver keeps a grey or RGB layout for those formats.
        if (_fmt != Format.Rgba8) { src = (Image)Duplicate(); src.Convert(Format.Rgba8); }
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < _h; y++) { z.WriteByte(0); z.Write(src._data, y * _w * 4, _w * 4); }
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var hdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(hdr, _w); BinaryPrimitives.WriteInt32BigEndian(hdr.AsSpan(4), _h);
        hdr[8] = 8; hdr[9] = 6;
        Chunk(ms, "IHDR", hdr); Chunk(ms, "IDAT", raw.ToArray()); Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }
    static uint[] _crc;
    static void Chunk(Stream s, string type, byte[] data)
    {
        if (_crc == null) { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; } _crc = t; }
        var len = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(len, data.Length); s.Write(len);
        var td = System.Text.Encoding.ASCII.GetBytes(type);
        uint crc = 0xFFFFFFFF;
        foreach (var b in td) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        s.Write(td); s.Write(data);
        var cb = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(cb, ~crc); s.Write(cb);
    }
    /// <summary>TGA: true-colour (24/32-bit) and grey, plain or run-length coded.</summary>
    internal Error LoadTgaFromBuffer(byte[] buffer)
    {
        if (buffer == null || buffer.Length < 18) return Error.FileCorrupt;
        int idLen = buffer[0], type = buffer[2], w = buffer[12] | buffer[13] << 8, h = buffer[14] | buffer[15] << 8, bits = buffer[16], desc = buffer[17];
        bool rle = type >= 9, grey = (type & 7) == 3;
        // Colour-mapped TGA files are rejected here as unrecognised, while the engine's TGA loader
        // reads them.
        if (buffer[1] != 0 || (type & 7) is not (2 or 3) || w == 0 || h == 0 || bits % 8 != 0) return Error.FileUnrecognized;
        int bpp = bits / 8, p = 18 + idLen;
        var px = new byte[w * h * bpp];
        for (int i = 0; i < px.Length;)
        {
            if (!rle) { int n = Math.Min(px.Length - i, buffer.Length - p); if (n <= 0) return Error.FileCorrupt; Array.Copy(buffer, p, px, i, n); p += n; i += n; continue; }
            if (p >= buffer.Length) return Error.FileCorrupt;
            int head = buffer[p++], count = (head & 127) + 1;
            for (int k = 0; k < count && i < px.Length; k++)
            {
                if (p + bpp > buffer.Length) return Error.FileCorrupt;
                Array.Copy(buffer, p, px, i, bpp); i += bpp;
                if ((head & 128) == 0) p += bpp;
            }
            if ((head & 128) != 0) p += bpp;
        }
        var outp = new byte[w * h * 4];
        bool top = (desc & 32) != 0, right = (desc & 16) != 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int sx = right ? w - 1 - x : x, sy = top ? y : h - 1 - y, o = (sy * w + sx) * bpp, d = (y * w + x) * 4;
                if (grey) { outp[d] = outp[d + 1] = outp[d + 2] = px[o]; outp[d + 3] = bpp > 1 ? px[o + 1] : (byte)255; }
                else { outp[d] = px[o + 2]; outp[d + 1] = px[o + 1]; outp[d + 2] = px[o]; outp[d + 3] = bpp > 3 ? px[o + 3] : (byte)255; }
            }
        SetData(w, h, false, Format.Rgba8, outp);
        return Error.Ok;
    }
    /// <summary>Only PNG and TGA are decoded here.</summary>
    public Error LoadJpgFromBuffer(byte[] buffer) => Error.Unavailable;
    public Error LoadWebpFromBuffer(byte[] buffer) => Error.Unavailable;
    static int Paeth(int a, int b, int c)
    {
        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
    public Error LoadPngFromBuffer(byte[] buffer)
    {
        if (buffer == null || buffer.Length < 8 || buffer[0] != 137 || buffer[1] != 80) return Error.FileCorrupt;
        int w = 0, h = 0, depth = 8, type = 0, inter = 0; byte[] pal = null, trns = null;
        var idat = new MemoryStream();
        for (int p = 8; p + 8 <= buffer.Length;)
        {
            int len = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(p)); string t = System.Text.Encoding.ASCII.GetString(buffer, p + 4, 4);
            var d = buffer.AsSpan(p + 8, len);
            switch (t)
            {
                case "IHDR": w = BinaryPrimitives.ReadInt32BigEndian(d); h = BinaryPrimitives.ReadInt32BigEndian(d[4..]); depth = d[8]; type = d[9]; inter = d[12]; break;
                case "PLTE": pal = d.ToArray(); break;
                case "tRNS": trns = d.ToArray(); break;
                case "IDAT": idat.Write(d); break;
            }
            p += 12 + len;
            if (t == "IEND") break;
        }
        // Interlaced PNGs are refused here, while the engine decodes them.
        if (w <= 0 || h <= 0 || inter != 0) return Error.FileUnrecognized;
        int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (ch == 0) return Error.FileUnrecognized;
        int bitsPx = ch * depth, stride = (w * bitsPx + 7) / 8, bpp = Math.Max(1, bitsPx / 8);
        var raw = new MemoryStream();
        idat.Position = 0;
        try { using var z = new ZLibStream(idat, CompressionMode.Decompress); z.CopyTo(raw); } catch (InvalidDataException) { return Error.FileCorrupt; }
        var src = raw.ToArray();
        if (src.Length < h * (stride + 1)) return Error.FileCorrupt;
        var cur = new byte[stride]; var prev = new byte[stride];
        var outp = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            int f = src[y * (stride + 1)]; Array.Copy(src, y * (stride + 1) + 1, cur, 0, stride);
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                cur[i] = (byte)(cur[i] + f switch
                {
                    1 => a, 2 => b, 3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => 0,
                });
            }
            for (int x = 0; x < w; x++)
            {
                int S(int k) // sample k of pixel x, scaled to 0..255
                {
                    if (depth == 8) return cur[x * ch + k];
                    if (depth == 16) return cur[(x * ch + k) * 2];
                    int bit = (x * ch + k) * depth, v = cur[bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1);
                    return type == 3 ? v : v * 255 / ((1 << depth) - 1);
                }
                int o = (y * w + x) * 4;
                switch (type)
                {
                    case 0: outp[o] = outp[o + 1] = outp[o + 2] = (byte)S(0); outp[o + 3] = 255; break;
                    case 2: outp[o] = (byte)S(0); outp[o + 1] = (byte)S(1); outp[o + 2] = (byte)S(2); outp[o + 3] = 255; break;
                    case 3: int pi = S(0); outp[o] = pal[pi * 3]; outp[o + 1] = pal[pi * 3 + 1]; outp[o + 2] = pal[pi * 3 + 2]; outp[o + 3] = trns != null && pi < trns.Length ? trns[pi] : (byte)255; break;
                    case 4: outp[o] = outp[o + 1] = outp[o + 2] = (byte)S(0); outp[o + 3] = (byte)S(1); break;
                    default: outp[o] = (byte)S(0); outp[o + 1] = (byte)S(1); outp[o + 2] = (byte)S(2); outp[o + 3] = (byte)S(3); break;
                }
            }
            (cur, prev) = (prev, cur);
        }
        // The result is always Rgba8 here, even for grey or RGB files. The engine's loader keeps
        // L8, La8, Rgb8 or Rgba8 to match the file.
        SetData(w, h, false, Format.Rgba8, outp);
        return Error.Ok;
    }
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    public virtual Image GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
    Image _img;
    /// <summary>
    /// A null image gives a texture holding no image here. The engine reports an error and returns
    /// null for a null or empty image.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) { var t = new ImageTexture(); t.SetImage(image); return t; }
    internal void SetImage(Image image) => _img = image == null ? null : (Image)image.Duplicate();
    /// <summary>
    /// Any image is taken here, whatever its size or format. The engine requires the new image to
    /// match the texture's current size, format and mipmap setting.
    /// </summary>
    public void Update(Image image) => SetImage(image);
    public override int GetWidth() => _img?.GetWidth() ?? 0;
    public override int GetHeight() => _img?.GetHeight() ?? 0;
    public override Image GetImage() => _img == null ? null : (Image)_img.Duplicate();
    public Image.Format GetFormat() => _img?.GetFormat() ?? Image.Format.L8;
}

/// <summary>A texture loaded from res:// (a PNG read into an Image).</summary>
public partial class CompressedTexture2D : ImageTexture { }


public partial class TextureLayered : Texture { }

public partial class ImageTextureLayered : TextureLayered
{
    readonly List<Image> _layers = new();
    /// <summary>
    /// Layers of any size or format are accepted here and Ok is always returned. The engine checks
    /// that the images match each other and are not empty.
    /// </summary>
    public Error CreateFromImages(Godot.Collections.Array<Image> images) { _layers.Clear(); foreach (var i in images) _layers.Add((Image)i.Duplicate()); return Error.Ok; }
    public int GetWidth() => _layers.Count > 0 ? _layers[0].GetWidth() : 0;
    public int GetHeight() => _layers.Count > 0 ? _layers[0].GetHeight() : 0;
}
public partial class Texture2DArray : ImageTextureLayered { }

/// <summary>A texture over a RenderingDevice texture id; nothing is held.</summary>
public partial class Texture2Drd : Texture2D { public Rid TextureRdRid { get; set; } }

public partial class Gradient : Resource
{
    public float[] Offsets { get; set; } = { 0, 1 };
    public Color[] Colors { get; set; } = { new(0, 0, 0), new(1, 1, 1) };
    public void AddPoint(float offset, Color color)
    {
        var l = new List<(float, Color)>(); for (int i = 0; i < Offsets.Length; i++) l.Add((Offsets[i], Colors[i]));
        l.Add((offset, color)); l.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        Offsets = l.ConvertAll(p => p.Item1).ToArray(); Colors = l.ConvertAll(p => p.Item2).ToArray();
    }
    public void SetColor(int point, Color color) { var c = (Color[])Colors.Clone(); c[point] = color; Colors = c; }
    public Color Sample(float offset)
    {
        if (Offsets.Length == 0) return default;
        if (offset <= Offsets[0]) return Colors[0];
        for (int i = 1; i < Offsets.Length; i++)
            if (offset <= Offsets[i]) return Colors[i - 1].Lerp(Colors[i], (offset - Offsets[i - 1]) / Math.Max(1e-6f, Offsets[i] - Offsets[i - 1]));
        return Colors[^1];
    }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Linear, Radial, Square }
    public enum RepeatEnum : long { None, Repeat, Mirror }
    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public RepeatEnum Repeat { get; set; }
    /// <summary>
    /// Only the size is reported here and no pixels are made, so GetImage gives null. The engine
    /// renders the gradient into an image.
    /// </summary>
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 256;
    /// <summary>
    /// As with the 2D gradient, no pixels are made and GetImage gives null here, while the engine
    /// bakes the gradient into a one-pixel-high image.
    /// </summary>
    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
}

public partial class Curve : Resource
{
    readonly List<Vector2> _pts = new();
    public float MinValue { get; set; }
    public float MaxValue { get; set; } = 1;
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int i = _pts.FindIndex(p => p.X > position.X); if (i < 0) i = _pts.Count; _pts.Insert(i, position); return i;
    }
    public enum TangentMode : long { Free, Linear, ModeCount }
    /// <summary>
    /// Points are joined by straight lines here, and the tangents and tangent modes passed to
    /// AddPoint are dropped. The engine interpolates between points along curves shaped by those
    /// tangents.
    /// </summary>
    public float Sample(float offset)
    {
        if (_pts.Count == 0) return 0;
        if (offset <= _pts[0].X) return _pts[0].Y;
        for (int i = 1; i < _pts.Count; i++)
            if (offset <= _pts[i].X) return Mathf.Lerp(_pts[i - 1].Y, _pts[i].Y, (offset - _pts[i - 1].X) / Math.Max(1e-6f, _pts[i].X - _pts[i - 1].X));
        return _pts[^1].Y;
    }
}

public partial class CurveTexture : Texture2D
{
    public Curve Curve { get; set; }
    public int Width { get; set; } = 256;
    /// <summary>
    /// Only the size is reported here and GetImage gives null, while the engine bakes the curve's
    /// samples into an image.
    /// </summary>
    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
}
