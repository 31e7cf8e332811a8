using System.Text;

namespace I76.Game.Sim;

/// <summary>
/// A .tmt material: a stack of texture frames. The file holds the frames' names as
/// NUL-terminated text amid its binary fields; <see cref="Names"/> lists them in order, each a
/// texture stem (".map" dropped).
/// </summary>
public sealed class TmtMaterial
{
    public string[] Names { get; }

    public TmtMaterial(byte[] data)
    {
        var names = new List<string>();
        int start = -1;
        for (int i = 0; i <= data.Length; i++)
        {
            bool text = i < data.Length && data[i] is >= 0x21 and < 0x7F;
            if (text) { if (start < 0) start = i; continue; }
            // A name ends at a NUL (or the end); shorter runs and runs not ended by a NUL are other fields.
            if (start >= 0 && i - start >= 3 && (i == data.Length || data[i] == 0))
            {
                var s = Encoding.ASCII.GetString(data, start, i - start);
                if (s.Any(char.IsLetter)) names.Add(Path.GetFileNameWithoutExtension(s));
            }
            start = -1;
        }
        Names = [.. names];
    }
}
