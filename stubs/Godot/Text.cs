// Stand-in for the Godot 4 engine (not the engine's code): fonts and the text server. Fonts measure
// text with a fixed advance (0.6 of the size per character, 1.2 of the size per line); no glyphs are
// rasterised, so shaped runs have no glyphs and glyph queries find none.
using System;
using System.Linq;

namespace Godot;

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
    public enum OverrunBehavior : long { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
    public enum Direction : long { Auto, Ltr, Rtl, Inherited }
    public enum Orientation : long { Horizontal, Vertical }
    public enum FontAntialiasing : long { None, Gray, Lcd }
    public enum Hinting : long { None, Light, Normal }
    public enum SubpixelPositioning : long { Disabled, Auto, OneHalf, OneQuarter }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, SkipLastLine = 16, SkipLastLineWithVisibleChars = 32, DoNotSkipSingleLine = 64 }
    [Flags] public enum GraphemeFlag : long { Valid = 1, Rtl = 2, Virtual = 4, Space = 8, BreakHard = 16, BreakSoft = 32, Tab = 64, ElongationBoundary = 128, Punctuation = 256, Underscore = 512, Connected = 1024, SafeToInsertTatweel = 2048, EmbeddedObject = 4096, SoftHyphen = 8192 }
    public Godot.Collections.Array<Godot.Collections.Dictionary> ShapedTextGetGlyphs(Rid shaped) => new();
    public long FontGetGlyphIndex(Rid fontRid, long size, long @char, long variationSelector) => 0;
    public Godot.Collections.Dictionary FontGetGlyphContours(Rid font, long size, long index) => new();
    public long FontGetGlyphTextureIdx(Rid fontRid, Vector2I size, long glyph) => -1;
    public Image FontGetTextureImage(Rid fontRid, Vector2I size, long textureIndex) => Image.CreateEmpty(1, 1, false, Image.Format.L8);
    public Vector2 FontGetGlyphOffset(Rid fontRid, Vector2I size, long glyph) => Vector2.Zero;
    public Rect2 FontGetGlyphUVRect(Rid fontRid, Vector2I size, long glyph) => default;
}

public static partial class TextServerManager
{
    static readonly TextServer _ts = new();
    public static TextServer GetPrimaryInterface() => _ts;
}

public partial class TextLine : RefCounted
{
    readonly Rid _rid = Rid.New();
    string _text = "";
    /// <summary>
    /// Ignores the font, size, language and meta, and GetSize measures as a 16 px font whatever was
    /// passed; Godot's shapes with the given font and size.
    /// </summary>
    public bool AddString(string text, Font font, int fontSize, string language = "", Variant meta = default) { _text += text; return true; }
    public Rid GetRid() => _rid;
    public Vector2 GetSize() => new(_text.Length * 9.6f, 19.2f);
}

public partial class Font : Resource
{
    readonly Rid _face = Rid.New();
    public Godot.Collections.Array<Rid> GetRids() => new() { _face };
    public float GetHeight(int fontSize = 16) => fontSize * 1.2f;
    public float GetAscent(int fontSize = 16) => fontSize * 0.9f;
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => new((text ?? "").Length * fontSize * 0.6f, GetHeight(fontSize));
    /// <summary>
    /// Claims every character; Godot's gives false for one the font lacks.
    /// </summary>
    public bool HasChar(long @char) => true;
    public string GetFontName() => this is SystemFont s && s.FontNames.Length > 0 ? s.FontNames[0] : "";
    public void DrawString(Rid canvasItem, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0f) { }
}

public partial class FontFile : Font
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
    public bool GenerateMipmaps { get; set; }
    public int FixedSize { get; set; }
    public Error LoadDynamicFont(string path)
    {
        var p = ProjectSettings.GlobalizePath(path ?? "");
        if (!System.IO.File.Exists(p)) return Error.FileNotFound;
        Data = System.IO.File.ReadAllBytes(p);
        return Error.Ok;
    }
}

public partial class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public Transform2D VariationTransform { get; set; } = Transform2D.Identity;
}

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = Array.Empty<string>();
    public int FontWeight { get; set; } = 400;
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}
