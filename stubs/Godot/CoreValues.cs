// Stand-in for the Godot 4 engine (not the engine's code): the value types the game uses
// (vectors, colours, rectangles, bases, transforms, quaternions, planes) computed in plain C#.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    /// <summary>
    /// Any index other than 0 reads or writes Y here, whereas Godot throws
    /// ArgumentOutOfRangeException. A stray index such as 2 therefore quietly hits Y.
    /// </summary>
    public float this[int i] { get => i == 0 ? X : Y; set { if (i == 0) X = value; else Y = value; } }
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l); }
    public readonly float Dot(Vector2 b) => X * b.X + Y * b.Y;
    public readonly float Cross(Vector2 b) => X * b.Y - Y * b.X;
    public readonly float DistanceTo(Vector2 b) => (b - this).Length();
    public readonly float DistanceSquaredTo(Vector2 b) => (b - this).LengthSquared();
    public readonly Vector2 Lerp(Vector2 to, float w) => new(X + (to.X - X) * w, Y + (to.Y - Y) * w);
    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero));
    public readonly Vector2 Sign() => new(MathF.Sign(X), MathF.Sign(Y));
    /// <summary>
    /// Math.Clamp throws ArgumentException when a min component is greater than its max. Godot's
    /// Vector2.Clamp compares each component without that check, so reversed bounds that pass in
    /// Godot throw here.
    /// </summary>
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Min(Vector2 b) => new(MathF.Min(X, b.X), MathF.Min(Y, b.Y));
    public readonly Vector2 Max(Vector2 b) => new(MathF.Max(X, b.X), MathF.Max(Y, b.Y));
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly Vector2 Rotated(float a) { float s = MathF.Sin(a), c = MathF.Cos(a); return new(X * c - Y * s, X * s + Y * c); }
    public readonly Vector2 MoveToward(Vector2 to, float d) { var v = to - this; float l = v.Length(); return l <= d || l < 1e-6f ? to : this + v / l * d; }
    public readonly Vector2 Reflect(Vector2 n) => 2 * n * Dot(n) - this;
    public readonly bool IsEqualApprox(Vector2 b) => Mathf.IsEqualApprox(X, b.X) && Mathf.IsEqualApprox(Y, b.Y);
    public static Vector2 FromAngle(float a) => new(MathF.Cos(a), MathF.Sin(a));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public readonly bool Equals(Vector2 o) => this == o;
    public override readonly bool Equals(object o) => o is Vector2 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static Vector2I One => new(1, 1);
    /// <summary>
    /// As in Vector2, every index other than 0 maps to Y instead of throwing as Godot does.
    /// </summary>
    public int this[int i] { get => i == 0 ? X : Y; set { if (i == 0) X = value; else Y = value; } }
    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator *(Vector2I a, int s) => new(a.X * s, a.Y * s);
    public static Vector2I operator /(Vector2I a, int s) => new(a.X / s, a.Y / s);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public readonly bool Equals(Vector2I o) => this == o;
    public override readonly bool Equals(object o) => o is Vector2I v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public enum Axis { X, Y, Z }
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Right => new(1, 0, 0);
    /// <summary>
    /// Every index other than 0 or 1 (negative ones too) maps to Z here, while Godot throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public float this[int i]
    {
        readonly get => i == 0 ? X : i == 1 ? Y : Z;
        set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
    }
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l, Z / l); }
    public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public readonly float DistanceTo(Vector3 b) => (b - this).Length();
    public readonly float DistanceSquaredTo(Vector3 b) => (b - this).LengthSquared();
    public readonly Vector3 Lerp(Vector3 to, float w) => new(X + (to.X - X) * w, Y + (to.Y - Y) * w, Z + (to.Z - Z) * w);
    public readonly Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
    public readonly Vector3 Floor() => new(MathF.Floor(X), MathF.Floor(Y), MathF.Floor(Z));
    public readonly Vector3 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero), MathF.Round(Z, MidpointRounding.AwayFromZero));
    public readonly Vector3 Sign() => new(MathF.Sign(X), MathF.Sign(Y), MathF.Sign(Z));
    /// <summary>
    /// Like Vector2.Clamp, this throws ArgumentException when any min component exceeds its max,
    /// unlike Godot.
    /// </summary>
    public readonly Vector3 Clamp(Vector3 min, Vector3 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y), Math.Clamp(Z, min.Z, max.Z));
    public readonly Vector3 Min(Vector3 b) => new(MathF.Min(X, b.X), MathF.Min(Y, b.Y), MathF.Min(Z, b.Z));
    public readonly Vector3 Max(Vector3 b) => new(MathF.Max(X, b.X), MathF.Max(Y, b.Y), MathF.Max(Z, b.Z));
    public readonly Vector3 MoveToward(Vector3 to, float d) { var v = to - this; float l = v.Length(); return l <= d || l < 1e-6f ? to : this + v / l * d; }
    /// <summary>
    /// The Basis constructor normalizes the axis, so a non-unit axis still rotates normally here.
    /// Godot's debug builds throw ArgumentException for an axis that is not normalized.
    /// </summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public readonly Vector3 Reflect(Vector3 n) => 2 * n * Dot(n) - this;
    public readonly Vector3 Slide(Vector3 n) => this - n * Dot(n);
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
    public readonly bool IsEqualApprox(Vector3 b) => Mathf.IsEqualApprox(X, b.X) && Mathf.IsEqualApprox(Y, b.Y) && Mathf.IsEqualApprox(Z, b.Z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public readonly bool Equals(Vector3 o) => this == o;
    public override readonly bool Equals(object o) => o is Vector3 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
    public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
    public readonly bool Equals(Vector3I o) => this == o;
    public override readonly bool Equals(object o) => o is Vector3I v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public struct Vector4 : IEquatable<Vector4>
{
    public float X, Y, Z, W;
    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static Vector4 Zero => new(0, 0, 0, 0);
    public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Vector4 operator -(Vector4 a, Vector4 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    /// <summary>
    /// Every index other than 0, 1 or 2 maps to W here, whereas Godot throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public float this[int i] { readonly get => i switch { 0 => X, 1 => Y, 2 => Z, _ => W }; set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else W = value; } }
    public static Vector4 operator *(Vector4 a, float s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    public static bool operator ==(Vector4 a, Vector4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
    public readonly bool Equals(Vector4 o) => this == o;
    public override readonly bool Equals(object o) => o is Vector4 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z}, {W})");
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }
    /// <summary>Parses "#rrggbb", "#rrggbbaa" or a few colour names.</summary>
    public Color(string code) { this = FromHtml(code); }
    public Color(uint rgba) { R = (rgba >> 24 & 0xFF) / 255f; G = (rgba >> 16 & 0xFF) / 255f; B = (rgba >> 8 & 0xFF) / 255f; A = (rgba & 0xFF) / 255f; }
    public int R8 { readonly get => (int)MathF.Round(R * 255f); set => R = value / 255f; }
    public int G8 { readonly get => (int)MathF.Round(G * 255f); set => G = value / 255f; }
    public int B8 { readonly get => (int)MathF.Round(B * 255f); set => B = value / 255f; }
    /// <summary>
    /// A8 is private in this stub but public in Godot, so callers can only read alpha through A.
    /// </summary>
    int A8 { readonly get => (int)MathF.Round(A * 255f); set => A = value / 255f; }
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;
    public static Color Color8(byte r, byte g, byte b, byte a = 255) => new(r / 255f, g / 255f, b / 255f, a / 255f);
    public static Color FromHsv(float h, float s, float v, float a = 1f)
    {
        h = (h % 1f + 1f) % 1f * 6f; int i = (int)h; float f = h - i;
        float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => new(v, t, p, a), 1 => new(q, v, p, a), 2 => new(p, v, t, a), 3 => new(p, q, v, a), 4 => new(t, p, v, a), _ => new(v, p, q, a) };
    }
    static Color FromHtml(string code)
    {
        string s = code.TrimStart('#');
        if (s.Length == 3 || s.Length == 4) s = string.Concat(System.Linq.Enumerable.Select(s, ch => $"{ch}{ch}"));
        // An unrecognised name gives black here, while Godot's Color(string) throws
        // ArgumentOutOfRangeException for an unknown name. Godot also knows far more names than
        // this short list.
        if (s.Length != 6 && s.Length != 8) return code.ToLowerInvariant() switch
        {
            "white" => Colors.White, "black" => Colors.Black, "red" => Colors.Red, "green" => Colors.Green,
            "blue" => Colors.Blue, "yellow" => Colors.Yellow, "gray" or "grey" => Colors.Gray, _ => Colors.Black,
        };
        uint v = uint.Parse(s, NumberStyles.HexNumber);
        return s.Length == 6 ? new Color(v << 8 | 0xFF) : new Color(v);
    }
    public readonly Color SrgbToLinear() => new(ToLin(R), ToLin(G), ToLin(B), A);
    public readonly Color LinearToSrgb() => new(ToSrgb(R), ToSrgb(G), ToSrgb(B), A);
    static float ToLin(float c) => c < 0.04045f ? c * (1f / 12.92f) : MathF.Pow((c + 0.055f) * (1f / 1.055f), 2.4f);
    static float ToSrgb(float c) => c < 0.0031308f ? 12.92f * c : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
    public readonly Color Lerp(Color to, float w) => new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly uint ToRgba32() => (uint)Math.Clamp(R8, 0, 255) << 24 | (uint)Math.Clamp(G8, 0, 255) << 16 | (uint)Math.Clamp(B8, 0, 255) << 8 | (uint)Math.Clamp(A8, 0, 255);
    public readonly string ToHtml(bool withAlpha = true)
    {
        string s = $"{Math.Clamp(R8, 0, 255):x2}{Math.Clamp(G8, 0, 255):x2}{Math.Clamp(B8, 0, 255):x2}";
        return withAlpha ? s + $"{Math.Clamp(A8, 0, 255):x2}" : s;
    }
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
    public static Color operator *(Color a, float s) => new(a.R * s, a.G * s, a.B * s, a.A * s);
    public static Color operator *(float s, Color a) => a * s;
    public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
    public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
    public static Color operator /(Color a, float s) => new(a.R / s, a.G / s, a.B / s, a.A / s);
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public readonly bool Equals(Color o) => this == o;
    public override readonly bool Equals(object o) => o is Color c && this == c;
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color Red => new(1, 0, 0);
    public static Color Green => new(0, 1, 0);
    public static Color Blue => new(0, 0, 1);
    public static Color Yellow => new(1, 1, 0);
    public static Color Gray => new(0.745f, 0.745f, 0.745f);
    public static Color Lime => new(0, 1, 0);
    public static Color Orange => new(1, 0.647059f, 0);
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float w, float h) { Position = new(x, y); Size = new(w, h); }
    public Rect2(Vector2 position, float width, float height) { Position = position; Size = new(width, height); }
    public Rect2(float x, float y, Vector2 size) { Position = new(x, y); Size = size; }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly float Area => Size.X * Size.Y;
    public readonly bool HasArea() => Size.X > 0 && Size.Y > 0;
    public readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2);
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.End.X && b.Position.X <= End.X && Position.Y <= b.End.Y && b.Position.Y <= End.Y
        : Position.X < b.End.X && b.Position.X < End.X && Position.Y < b.End.Y && b.Position.Y < End.Y;
    public readonly Rect2 Merge(Rect2 b) { var p = Position.Min(b.Position); return new(p, End.Max(b.End) - p); }
    /// <summary>
    /// Rectangles that only share an edge give a zero-width rectangle at the shared edge here, not
    /// Godot's all-zero Rect2. For example, (0,0,2,2) with (2,0,2,2) gives p=(2,0) and e=(2,2).
    /// Since e.X&lt;p.X is false, the result is (2,0,0,2).
    /// </summary>
    public readonly Rect2 Intersection(Rect2 b) { var p = Position.Max(b.Position); var e = End.Min(b.End); return e.X < p.X || e.Y < p.Y ? default : new(p, e - p); }
    public readonly Rect2 Expand(Vector2 to) { var p = Position.Min(to); return new(p, End.Max(to) - p); }
    public readonly Rect2 Abs() => new(Position + Size.Min(Vector2.Zero), Size.Abs());
    public static bool operator ==(Rect2 a, Rect2 b) => a.Position == b.Position && a.Size == b.Size;
    public static bool operator !=(Rect2 a, Rect2 b) => !(a == b);
    public readonly bool Equals(Rect2 o) => this == o;
    public override readonly bool Equals(object o) => o is Rect2 r && this == r;
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position, Size;
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int w, int h) { Position = new(x, y); Size = new(w, h); }
    public Rect2I(Vector2I position, int width, int height) { Position = position; Size = new(width, height); }
    public Rect2I(int x, int y, Vector2I size) { Position = new(x, y); Size = size; }
    public Vector2I End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly int Area => Size.X * Size.Y;
    public readonly bool HasArea() => Size.X > 0 && Size.Y > 0;
    public readonly bool HasPoint(Vector2I p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
    public readonly Vector2I GetCenter() => Position + Size / 2;
    public readonly Rect2I Grow(int by) => new(Position - new Vector2I(by, by), Size + new Vector2I(by, by) * 2);
    public readonly bool Intersects(Rect2I b) => Position.X < b.End.X && b.Position.X < End.X && Position.Y < b.End.Y && b.Position.Y < End.Y;
    public readonly Rect2I Intersection(Rect2I b)
    {
        var p = new Vector2I(Math.Max(Position.X, b.Position.X), Math.Max(Position.Y, b.Position.Y));
        var e = new Vector2I(Math.Min(End.X, b.End.X), Math.Min(End.Y, b.End.Y));
        // As in Rect2, touching edges give a zero-width or zero-height rectangle at the contact,
        // not the all-zero Rect2I that Godot returns when the rectangles do not intersect.
        return e.X < p.X || e.Y < p.Y ? default : new(p, e - p);
    }
    public readonly Rect2I Merge(Rect2I b)
    {
        var p = new Vector2I(Math.Min(Position.X, b.Position.X), Math.Min(Position.Y, b.Position.Y));
        var e = new Vector2I(Math.Max(End.X, b.End.X), Math.Max(End.Y, b.End.Y));
        return new(p, e - p);
    }
    public static implicit operator Rect2(Rect2I r) => new(r.Position, r.Size);
    public static bool operator ==(Rect2I a, Rect2I b) => a.Position == b.Position && a.Size == b.Size;
    public static bool operator !=(Rect2I a, Rect2I b) => !(a == b);
    public readonly bool Equals(Rect2I o) => this == o;
    public override readonly bool Equals(object o) => o is Rect2I r && this == r;
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position, Size;
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector3 GetCenter() => Position + Size * 0.5f;
    public readonly float GetLongestAxisSize() => MathF.Max(Size.X, MathF.Max(Size.Y, Size.Z));
    public readonly bool HasPoint(Vector3 p) => p.X >= Position.X && p.Y >= Position.Y && p.Z >= Position.Z && p.X <= End.X && p.Y <= End.Y && p.Z <= End.Z;
    public readonly Aabb Grow(float by) => new(Position - Vector3.One * by, Size + Vector3.One * (2 * by));
    public readonly Aabb Merge(Aabb b) { var p = Position.Min(b.Position); return new(p, End.Max(b.End) - p); }
    public readonly Aabb Expand(Vector3 to) { var p = Position.Min(to); return new(p, End.Max(to) - p); }
    public readonly bool Intersects(Aabb b) => Position.X < b.End.X && b.Position.X < End.X && Position.Y < b.End.Y && b.Position.Y < End.Y && Position.Z < b.End.Z && b.Position.Z < End.Z;
    public static bool operator ==(Aabb a, Aabb b) => a.Position == b.Position && a.Size == b.Size;
    public static bool operator !=(Aabb a, Aabb b) => !(a == b);
    public readonly bool Equals(Aabb o) => this == o;
    public override readonly bool Equals(object o) => o is Aabb r && this == r;
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float X, Y, Z, W;
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    /// <summary>
    /// The axis is normalized here, so any non-zero axis works. Godot's debug builds throw
    /// ArgumentException when the axis is not normalized.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        var n = axis.Normalized(); float s = MathF.Sin(angle * 0.5f);
        X = n.X * s; Y = n.Y * s; Z = n.Z * s; W = MathF.Cos(angle * 0.5f);
    }
    public Quaternion(Basis b) { this = b.GetRotationQuaternion(); }
    public static Quaternion Identity => new(0, 0, 0, 1);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
    public readonly Quaternion Normalized() { float l = Length(); return new(X / l, Y / l, Z / l, W / l); }
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);
    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z); var uv = u.Cross(v);
        return v + ((uv * q.W) + u.Cross(uv)) * 2f;
    }
    public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public readonly bool Equals(Quaternion o) => this == o;
    public override readonly bool Equals(object o) => o is Quaternion q && this == q;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z}, {W})");
}

/// <summary>3x3 matrix stored as three columns X, Y, Z (as the engine does).</summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 X, Y, Z;
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }
    public Basis(Vector3 axis, float angle)
    {
        var a = axis.Normalized(); float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        X = new(t * a.X * a.X + c, t * a.X * a.Y + s * a.Z, t * a.X * a.Z - s * a.Y);
        Y = new(t * a.X * a.Y - s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z + s * a.X);
        Z = new(t * a.X * a.Z + s * a.Y, t * a.Y * a.Z - s * a.X, t * a.Z * a.Z + c);
    }
    public Basis(Quaternion q)
    {
        // These factors of 2 treat q as unit length. Godot scales by 2 divided by q's squared
        // length, so a non-unit quaternion still gives a pure rotation there. For q=(2,0,0,0),
        // Godot gives a half turn about X. Here the Y column becomes (0,1-8,0)=(0,-7,0).
        float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z, wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
        X = new(1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy));
        Y = new(2 * (xy - wz), 1 - 2 * (xx + zz), 2 * (yz + wx));
        Z = new(2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (xx + yy));
    }
    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);
    /// <summary>
    /// Every column index other than 0 or 1 maps to Z here, while Godot throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public Vector3 this[int column] { readonly get => column == 0 ? X : column == 1 ? Y : Z; set { if (column == 0) X = value; else if (column == 1) Y = value; else Z = value; } }
    public Vector3 Column0 { readonly get => X; set => X = value; }
    public Vector3 Column1 { readonly get => Y; set => Y = value; }
    public Vector3 Column2 { readonly get => Z; set => Z = value; }
    public Vector3 Scale => GetScale();
    public readonly float Determinant() => X.Dot(Y.Cross(Z));
    internal readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));
    public readonly Basis Inverse()
    {
        // A zero determinant divides by zero here and gives infinite or NaN entries. Godot throws
        // InvalidOperationException for a singular basis.
        float det = Determinant(); var r0 = Y.Cross(Z) / det; var r1 = Z.Cross(X) / det; var r2 = X.Cross(Y) / det;
        return new Basis(r0, r1, r2).Transposed();
    }
    public readonly Basis Orthonormalized()
    {
        var x = X.Normalized(); var y = (Y - x * x.Dot(Y)).Normalized(); var z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new(x, y, z);
    }
    /// <summary>
    /// A singular basis keeps a positive sign here. Godot multiplies the lengths by the sign of the
    /// determinant, which is 0 in that case. For FromScale((2,0,1)), this stub gives (2,0,1) and
    /// Godot gives (0,0,0).
    /// </summary>
    internal readonly Vector3 GetScale() => new Vector3(X.Length(), Y.Length(), Z.Length()) * (Determinant() < 0 ? -1 : 1);
    public readonly Basis Scaled(Vector3 s) => new(new(X.X * s.X, X.Y * s.Y, X.Z * s.Z), new(Y.X * s.X, Y.Y * s.Y, Y.Z * s.Z), new(Z.X * s.X, Z.Y * s.Y, Z.Z * s.Z));
    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public static Basis FromScale(Vector3 s) => new(new(s.X, 0, 0), new(0, s.Y, 0), new(0, 0, s.Z));
    /// <summary>Euler angles applied in Y, X, Z order (the engine's default).</summary>
    public static Basis FromEuler(Vector3 e, EulerOrder order = EulerOrder.Yxz)
        => new Basis(Vector3.Up, e.Y) * new Basis(Vector3.Right, e.X) * new Basis(Vector3.Back, e.Z);
    /// <summary>
    /// The order argument is ignored, and the decomposition is always YXZ, just as FromEuler above
    /// always composes Y, X then Z. Godot honours every EulerOrder in both methods.
    /// </summary>
    internal readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        var m = Orthonormalized(); float m12 = m.Z.Y;
        if (m12 < 1 - 1e-6f && m12 > -1 + 1e-6f)
            return new(MathF.Asin(-m12), MathF.Atan2(m.Z.X, m.Z.Z), MathF.Atan2(m.X.Y, m.Y.Y));
        return m12 >= 1 ? new(-MathF.PI / 2, -MathF.Atan2(m.Y.X, m.X.X), 0) : new(MathF.PI / 2, MathF.Atan2(m.Y.X, m.X.X), 0);
    }
    internal readonly Quaternion GetRotationQuaternion()
    {
        var m = Orthonormalized(); float tr = m.X.X + m.Y.Y + m.Z.Z;
        if (tr > 0) { float s = MathF.Sqrt(tr + 1) * 2; return new((m.Y.Z - m.Z.Y) / s, (m.Z.X - m.X.Z) / s, (m.X.Y - m.Y.X) / s, 0.25f * s); }
        if (m.X.X > m.Y.Y && m.X.X > m.Z.Z) { float s = MathF.Sqrt(1 + m.X.X - m.Y.Y - m.Z.Z) * 2; return new(0.25f * s, (m.Y.X + m.X.Y) / s, (m.Z.X + m.X.Z) / s, (m.Y.Z - m.Z.Y) / s); }
        if (m.Y.Y > m.Z.Z) { float s = MathF.Sqrt(1 + m.Y.Y - m.X.X - m.Z.Z) * 2; return new((m.Y.X + m.X.Y) / s, 0.25f * s, (m.Z.Y + m.Y.Z) / s, (m.Z.X - m.X.Z) / s); }
        { float s = MathF.Sqrt(1 + m.Z.Z - m.X.X - m.Y.Y) * 2; return new((m.Z.X + m.X.Z) / s, (m.Z.Y + m.Y.Z) / s, 0.25f * s, (m.X.Y - m.Y.X) / s); }
    }
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        // A zero target, or one parallel to up, leaves zero columns in the result without any
        // error. Godot's debug builds throw ArgumentException in those cases.
        var z = -target.Normalized(); if (useModelFront) z = -z;
        var x = (up ?? Vector3.Up).Cross(z).Normalized(); var y = z.Cross(x);
        return new(x, y, z);
    }
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    public static Vector3 operator *(Basis m, Vector3 v) => m.X * v.X + m.Y * v.Y + m.Z * v.Z;
    public static Vector3 operator *(Vector3 v, Basis m) => new(m.X.Dot(v), m.Y.Dot(v), m.Z.Dot(v));
    public static bool operator ==(Basis a, Basis b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Basis a, Basis b) => !(a == b);
    public readonly bool Equals(Basis o) => this == o;
    public override readonly bool Equals(object o) => o is Basis b && this == b;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin) { Basis = new(column0, column1, column2); Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    public readonly Transform3D AffineInverse() { var bi = Basis.Inverse(); return new(bi, bi * -Origin); }
    public readonly Transform3D Inverse() { var bt = Basis.Transposed(); return new(bt, bt * -Origin); }
    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public readonly Transform3D Translated(Vector3 o) => new(Basis, Origin + o);
    public readonly Transform3D Scaled(Vector3 s) => new(Basis.Scaled(s), Origin * s);
    public readonly Transform3D Rotated(Vector3 axis, float angle) { var r = new Basis(axis, angle); return new(r * Basis, r * Origin); }
    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) => new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static Vector3 operator *(Vector3 v, Transform3D t) => (v - t.Origin) * t.Basis;
    public static Aabb operator *(Transform3D t, Aabb box)
    {
        var c0 = t * box.Position; var r = new Aabb(c0, Vector3.Zero);
        for (int i = 1; i < 8; i++)
            r = r.Expand(t * (box.Position + new Vector3((i & 1) != 0 ? box.Size.X : 0, (i & 2) != 0 ? box.Size.Y : 0, (i & 4) != 0 ? box.Size.Z : 0)));
        return r;
    }
    public static bool operator ==(Transform3D a, Transform3D b) => a.Basis == b.Basis && a.Origin == b.Origin;
    public static bool operator !=(Transform3D a, Transform3D b) => !(a == b);
    public readonly bool Equals(Transform3D o) => this == o;
    public override readonly bool Equals(object o) => o is Transform3D t && this == t;
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X, Y, Origin;
    public Transform2D(float rotation, Vector2 origin) { float c = MathF.Cos(rotation), s = MathF.Sin(rotation); X = new(c, s); Y = new(-s, c); Origin = origin; }
    public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
    public Transform2D(float xx, float xy, float yx, float yy, float ox, float oy) { X = new(xx, xy); Y = new(yx, yy); Origin = new(ox, oy); }
    public static Transform2D Identity => new(new(1, 0), new(0, 1), Vector2.Zero);
    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
    public static Transform2D operator *(Transform2D a, Transform2D b) => new(a.X * b.X.X + a.Y * b.X.Y, a.X * b.Y.X + a.Y * b.Y.Y, a * b.Origin);
    public static bool operator ==(Transform2D a, Transform2D b) => a.X == b.X && a.Y == b.Y && a.Origin == b.Origin;
    public static bool operator !=(Transform2D a, Transform2D b) => !(a == b);
    public readonly bool Equals(Transform2D o) => this == o;
    public override readonly bool Equals(object o) => o is Transform2D t && this == t;
    /// <summary>
    /// This stub has no ToString override, so printing gives the default struct text, while Godot
    /// prints the X, Y and origin columns.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
}

public struct Plane : IEquatable<Plane>
{
    public Vector3 Normal;
    public float D;
    public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
    public Plane(Vector3 normal, Vector3 point) { Normal = normal; D = normal.Dot(point); }
    public Plane(Vector3 a, Vector3 b, Vector3 c) { Normal = (a - c).Cross(a - b).Normalized(); D = Normal.Dot(a); }
    public readonly float DistanceTo(Vector3 p) => Normal.Dot(p) - D;
    public static bool operator ==(Plane a, Plane b) => a.Normal == b.Normal && a.D == b.D;
    public static bool operator !=(Plane a, Plane b) => !(a == b);
    public readonly bool Equals(Plane o) => this == o;
    public override readonly bool Equals(object o) => o is Plane p && this == p;
    /// <summary>
    /// Like Transform2D, this stub does not override ToString, unlike Godot, so logging shows the
    /// type name rather than the normal and distance.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(Normal, D);
}

/// <summary>4x4 matrix as four columns.</summary>
public struct Projection : IEquatable<Projection>
{
    public Vector4 X, Y, Z, W;
    public Projection(Vector4 x, Vector4 y, Vector4 z, Vector4 w) { X = x; Y = y; Z = z; W = w; }
    public Projection(Transform3D t) { X = new(t.Basis.X.X, t.Basis.X.Y, t.Basis.X.Z, 0); Y = new(t.Basis.Y.X, t.Basis.Y.Y, t.Basis.Y.Z, 0); Z = new(t.Basis.Z.X, t.Basis.Z.Y, t.Basis.Z.Z, 0); W = new(t.Origin.X, t.Origin.Y, t.Origin.Z, 1); }
    /// <summary>The inverse matrix (Gauss-Jordan on the 4x4).</summary>
    public readonly Projection Inverse()
    {
        var m = new float[4, 8];
        var cols = new[] { X, Y, Z, W };
        for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) { m[r, c] = cols[c][r]; m[r, c + 4] = r == c ? 1 : 0; }
        for (int c = 0; c < 4; c++)
        {
            int piv = c;
            for (int r = c + 1; r < 4; r++) if (MathF.Abs(m[r, c]) > MathF.Abs(m[piv, c])) piv = r;
            for (int k = 0; k < 8; k++) (m[c, k], m[piv, k]) = (m[piv, k], m[c, k]);
            float d = m[c, c]; if (d == 0) return default;
            for (int k = 0; k < 8; k++) m[c, k] /= d;
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                float f = m[r, c];
                for (int k = 0; k < 8; k++) m[r, k] -= f * m[c, k];
            }
        }
        Vector4 Col(int c) => new(m[0, c + 4], m[1, c + 4], m[2, c + 4], m[3, c + 4]);
        return new(Col(0), Col(1), Col(2), Col(3));
    }
    public static Vector4 operator *(Projection p, Vector4 v) => p.X * v.X + p.Y * v.Y + p.Z * v.Z + p.W * v.W;
    public static Projection Identity => new(new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0), new(0, 0, 0, 1));
    public static bool operator ==(Projection a, Projection b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Projection a, Projection b) => !(a == b);
    public readonly bool Equals(Projection o) => this == o;
    public override readonly bool Equals(object o) => o is Projection p && this == p;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
}

public struct Rid : IEquatable<Rid>
{
    static ulong _next = 1;
    public ulong Id { get; }
    public Rid(ulong id) { Id = id; }
    internal static Rid New() => new(System.Threading.Interlocked.Increment(ref _next));
    public readonly bool IsValid => Id != 0;
    public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
    public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
    public readonly bool Equals(Rid o) => Id == o.Id;
    public override readonly bool Equals(object o) => o is Rid r && r.Id == Id;
    public override readonly int GetHashCode() => Id.GetHashCode();
    public override readonly string ToString() => $"RID({Id})";
}

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = MathF.PI * 2, NaN = float.NaN, Epsilon = 1e-06f;
    public static float Abs(float s) => MathF.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static float Atan(float s) => MathF.Atan(s);
    public static double Atan(double s) => Math.Atan(s);
    public static float Asin(float s) => MathF.Asin(Math.Clamp(s, -1f, 1f));
    public static double Asin(double s) => Math.Asin(Math.Clamp(s, -1.0, 1.0));
    public static float Acos(float s) => MathF.Acos(Math.Clamp(s, -1f, 1f));
    public static double Acos(double s) => Math.Acos(Math.Clamp(s, -1.0, 1.0));
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Log(float s) => MathF.Log(s);
    public static double Log(double s) => Math.Log(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static float Sign(float s) => MathF.Sign(s);
    public static int Sign(double s) => Math.Sign(s);
    public static int Sign(int s) => Math.Sign(s);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static double Min(double a, double b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static double Max(double a, double b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Lerp(float from, float to, float w) => from + (to - from) * w;
    public static double Lerp(double from, double to, double w) => from + (to - from) * w;
    public static float LerpAngle(float from, float to, float w) { float d = (to - from) % Tau; return from + (2 * d % Tau - d) * w; }
    public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static double MoveToward(double from, double to, double delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static float SmoothStep(float from, float to, float s) { if (from == to) return from; float t = Clamp((s - from) / (to - from), 0f, 1f); return t * t * (3 - 2 * t); }
    public static double SmoothStep(double from, double to, double s) { if (from == to) return from; double t = Clamp((s - from) / (to - from), 0.0, 1.0); return t * t * (3 - 2 * t); }
    public static float DegToRad(float d) => d * (Pi / 180f);
    public static double DegToRad(double d) => d * (Math.PI / 180.0);
    public static float RadToDeg(float r) => r * (180f / Pi);
    public static double RadToDeg(double r) => r * (180.0 / Math.PI);
    static float PosMod(float a, float b) { float c = a % b; return c < 0 && b > 0 || c > 0 && b < 0 ? c + b : c; }
    static int PosMod(int a, int b) { int c = a % b; return c < 0 && b > 0 || c > 0 && b < 0 ? c + b : c; }
    public static float Wrap(float v, float min, float max) { float r = max - min; return r == 0 ? min : min + PosMod(v - min, r); }
    public static int Wrap(int v, int min, int max) { int r = max - min; return r == 0 ? min : min + PosMod(v - min, r); }
    public static float Snapped(float s, float step) => step != 0 ? MathF.Floor(s / step + 0.5f) * step : s;
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
    public static bool IsFinite(float s) => float.IsFinite(s);
}
