using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace I76.Formats.Imaging;

/// <summary>A colour chosen by the player, as 8-bit display RGB.</summary>
public readonly record struct PaintColour(byte R, byte G, byte B)
{
  public string Hex => $"#{R:x2}{G:x2}{B:x2}";

  public static PaintColour? ParseHex(string? s)
  {
    if (s == null) return null;
    s = s.Trim().TrimStart('#');
    // Six hex digits only; "#" and surrounding spaces are dropped first, so " #FFA500 " reads as
    // 255,165,0.
    if (s.Length != 6 || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) return null;
    // Each byte cast keeps the low eight bits of the shifted value, giving R, G and B in turn.
    return new PaintColour((byte)(v >> 16), (byte)(v >> 8), (byte)v);
  }
}

/// <summary>
/// The paint the owner dresses a car in — one (or two) colours and a finish,
/// carried beside the car as its <see cref="CarSidecar"/>.
/// </summary>
public sealed record CarPaint(PaintColour? Primary, PaintColour? Secondary = null, PaintFinish Finish = PaintFinish.Gloss)
{
  /// <summary>Nothing chosen — the car keeps its own paint.</summary>
  public bool IsNone => Primary == null && Secondary == null;

  /// <summary>
  /// Binary form: version byte (1), a flags byte (bit0 = primary present,
  /// bit1 = secondary present), the finish, then R,G,B per present colour,
  /// primary first.
  /// </summary>
  public static CarPaint? FromBytes(ReadOnlySpan<byte> span)
  {
    var b = span.ToArray();
    if (b.Length < 3 || b[0] != 1) return null;
    // Only the low two flag bits count; colours is how many of them are set, 0 to 2.
    int mask = b[1] & 0b11, colours = (mask & 1) + (mask >> 1);
    // Rejects no colour, a finish above 2 and any length other than 3 header bytes plus 3 per
    // colour, so flags 3 need exactly 9 bytes.
    if (mask == 0 || b[2] > 2 || b.Length != 3 + 3 * colours) return null;
    int p = 3;
    // Advances the shared offset, so primary is read before secondary.
    PaintColour? Next() { var c = new PaintColour(b[p], b[p + 1], b[p + 2]); p += 3; return c; }
    PaintColour? pri = (mask & 1) != 0 ? Next() : null;
    PaintColour? sec = (mask & 2) != 0 ? Next() : null;
    return new CarPaint(pri, sec, (PaintFinish)b[2]);
  }

  /// <summary>The binary form <see cref="FromBytes"/> reads; empty when no colour is chosen.</summary>
  public byte[] ToBytes()
  {
    if (IsNone) return [];
    var b = new List<byte> { 1, (byte)((Primary != null ? 1 : 0) | (Secondary != null ? 2 : 0)), (byte)Finish };
    foreach (var c in new[] { Primary, Secondary })
      if (c is { } v) b.AddRange([v.R, v.G, v.B]);
    return b.ToArray();
  }

  public JsonObject ToJson() => new()
  {
    ["primary"] = Primary?.Hex,
    ["secondary"] = Secondary?.Hex,
    ["finish"] = Finish.ToString().ToLowerInvariant(),
  };

  public static CarPaint? FromJson(JsonNode? n)
  {
    if (n is not JsonObject o) return null;
    // A missing key, a non-string value or bad hex all give null for that colour.
    PaintColour? Get(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? PaintColour.ParseHex(s) : null;
    var paint = new CarPaint(Get("primary"), Get("secondary"),
      o["finish"] is JsonValue f && f.TryGetValue<string>(out var s) && System.Enum.TryParse<PaintFinish>(s, true, out var fin) ? fin : PaintFinish.Gloss);
    // A document with neither colour yields null rather than an empty paint.
    return paint.IsNone ? null : paint;
  }
}

/// <summary>How the paint shines; stored as one byte, 0 to 2.</summary>
public enum PaintFinish : byte { Gloss, Matte, Metallic }
