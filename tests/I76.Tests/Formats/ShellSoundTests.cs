/*
 * Builds a shell database from literal-only LZSS, a tiny PCX, a sprite bank, a font and a wave
 * record, and checks what each accessor decodes. It also reads a sound from a GPW wrapper found
 * under its .wav name, the length of an Ogg Vorbis stream, and the fallback choice of mission
 * music.
 */
using System.Text;
using I76.Formats.Audio;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Formats;

public class ShellSoundTests
{
    /// <summary>LZSS with every item a literal: a flag byte of 0xFF before each eight bytes.</summary>
    static byte[] Lzss(byte[] plain)
    {
        // For 12 bytes this writes the length 12, then FF and 8 bytes, then FF and the last 4
        // bytes.
        var b = new Bytes().I32(plain.Length);
        for (int i = 0; i < plain.Length; i += 8) b.U8(0xFF).U8(plain[i..Math.Min(plain.Length, i + 8)]);
        return b.ToArray();
    }

    static byte[] Pcx2x1(byte a, byte c)
    {
        // The PCX header gives an 8-bit, RLE image from (0, 0) to (1, 0), so 2 by 1, with one
        // plane of 2 bytes per line. Then come the two pixels and the 12 marker that precedes the
        // palette. Pixel values stay below 0xC0, so they read as literals.
        var b = new Bytes().U8(10, 5, 1, 8).U16(0).U16(0).U16(1).U16(0).Zero(53).U8(1).U16(2).Zero(60)
            .U8(a, c).U8(12);
        // Only entry a is set, to red 255, so a = 5 puts 255 at palette index 15.
        var pal = new byte[768]; pal[a * 3] = 255;
        return [.. b.ToArray(), .. pal];
    }

    static byte[] Database(params byte[][] records)
    {
        // Layout is the count, an offset per record, then the records. With four records the first
        // starts at 4 + 16 = 20.
        var b = new Bytes().I32(records.Length);
        int at = 4 + 4 * records.Length;
        foreach (var r in records) { b.I32(at); at += r.Length; }
        foreach (var r in records) b.U8(r);
        return b.ToArray();
    }

    [Fact] // F8
    public void ShellDatabaseGivesPicturesSpritesFontsAndSounds()
    {
        byte[] bank = new Bytes().I32(0).I32(1).I32(16).I32(0)
            .U16(2).U16(1).I16(3).I16(4).U8(0, 9).ToArray();           // one 2x1 sprite drawn at (3, 4)
        byte[] font = new Bytes().U8(2, 0, (byte)'A', 2).U8(1, 2).U8(7, 0).U8(7, 7, 0, 7).ToArray();
        // The wave record begins "PIFF", and Wave gives it back beginning "RIFF".
        byte[] wave = "PIFF....WAVE"u8.ToArray();
        var db = new ShellDatabase(Database(Lzss(Pcx2x1(5, 7)), bank, font, wave));
        Assert.False(db.IsNitro);
        // Records are numbered from 1, so Background(1) is the first, the compressed PCX.
        var pcx = db.Background(1);
        Assert.Equal((2, 1), (pcx.Width, pcx.Height));
        Assert.Equal([5, 7], pcx.Pixels);
        Assert.Equal(255, pcx.Palette[15]);
        var sprite = db.Bank(2)[0]!;
        Assert.Equal((2, 1, 3, 4, 2), (sprite.Width, sprite.Height, sprite.X0, sprite.Y0, sprite.Bank));
        // Pixel 0 is transparent and 9 is opaque.
        Assert.Equal([false, true], sprite.Opaque);
        var f = db.Font(3);
        Assert.Equal((3, 2, 7), (f.Measure("AB?"), f.Height, f.InkValue));
        // The font has no glyph for C.
        Assert.Null(f.Glyph('C'));
        Assert.Equal("RIFF", Encoding.ASCII.GetString(db.Wave(4), 0, 4));
        // Asking for a record that is not there throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => db.Raw(9));
        // The stream claims 100 output bytes but supplies one, which is rejected.
        Assert.Throws<InvalidDataException>(() => ShellDatabase.Lzss(new Bytes().I32(100).U8(0xFF, 1).ToArray()));
    }

    [Fact] // F9
    public void SoundsComeOutOfGpwAndOgg()
    {
        // A mono, 22050 Hz, 8-bit WAV with 3 data bytes, plus a pad byte that brings the odd chunk
        // to an even length.
        byte[] riff = new Bytes().Raw("RIFF").I32(40).Raw("WAVEfmt ").I32(16).U16(1).U16(1).I32(22050).I32(22050).U16(1).U16(8)
            .Raw("data").I32(3).U8(1, 2, 3, 0).ToArray();
        // The four ints after "GAS0" come back as Limits (80, 5), Loops true and Volume 60, and
        // the RIFF follows after 8 zero bytes.
        byte[] gpw = new Bytes().Raw("GAS0").I32(80).I32(5).I32(1).I32(60).Zero(8).U8(riff).ToArray();
        string dir = TinyFiles.Install(("horn.gpw", gpw));
        try
        {
            var vfs = new AssetVfs(new GameInstall(dir));
            var pcm = SoundFiles.Read(vfs, "horn.wav")!;                 // found under its .gpw name
            Assert.Equal((1, 22050, 8), (pcm.Channels, pcm.Rate, pcm.Bits));
            Assert.Equal([1, 2, 3], pcm.Data);
            Assert.Equal((80, 5), SoundFiles.Limits(vfs, "horn.wav"));
            Assert.True(SoundFiles.Loops(vfs, "horn.wav"));
            Assert.Equal(60, SoundFiles.Volume(vfs, "horn.wav"));
            Assert.Null(SoundFiles.Read(vfs, "none.wav"));
        }
        finally { Directory.Delete(dir, true); }

        // The first page holds the Vorbis identification header with 2 channels at 44100 Hz. The
        // second page's granule position, 88200, is read as the total sample count.
        var ogg = new Bytes().Raw("OggS").U8(0, 2).Zero(20).U8(1, 30).U8(1).Raw("vorbis").I32(0).U8(2).I32(44100).Zero(20)
            .Raw("OggS").U8(0, 4).U32(88200).U32(0).Zero(20).ToArray();
        Assert.Equal(new OggVorbisInfo(2, 44100, 88200), OggVorbisInfo.Read(ogg));
        var music = new MissionMusic(10);
        // Track 5 lies within the 10 tracks and is kept, while 12 lies past them and gives
        // FallbackTrack.
        Assert.Equal((5, MissionMusic.FallbackTrack), (music.First(5), music.First(12)));
    }
}
