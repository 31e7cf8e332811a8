using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace I76.Formats.Imaging;

/// <summary>
/// Reading and writing the car sidecar (<c>.i26</c>): a small JSON document
/// beside a car's vcf that carries the owner's <see cref="CarPaint"/>.
/// </summary>
public static class CarSidecar
{
  public const string Extension = ".i26";

  /// <summary>Sibling of the vcf, same stem, <c>.i26</c>.</summary>
  public static string NameOf(string vcf) => Path.ChangeExtension(vcf, Extension);

  public static byte[] Write(CarPaint? paint)
  {
    // The version key is written even when no paint is stored.
    var root = new JsonObject { ["i26"] = 1 };
    // Empty paint is left out, so reading the file back gives null.
    if (paint != null && !paint.IsNone)
      root["paint"] = paint.ToJson();
    return Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
  }

  public static CarPaint? Read(byte[]? data)
  {
    // Empty or missing data means no paint rather than a parse error.
    if (data == null || data.Length <= 0) return null;
    try
    {
      var root = JsonNode.Parse((ReadOnlySpan<byte>)data) as JsonObject;
      return CarPaint.FromJson(root?["paint"]);
    }
    catch (JsonException)
    {
      return null;
    }
  }

  public static CarPaint? ReadFile(string dir, string vcf)
  {
    try
    {
      // Only the file name of the vcf is kept, so the sidecar is always looked for in dir.
      var path = Path.Combine(dir, NameOf(Path.GetFileName(vcf)));
      return File.Exists(path) ? Read(File.ReadAllBytes(path)) : null;
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    {
      return null;
    }
  }
}
